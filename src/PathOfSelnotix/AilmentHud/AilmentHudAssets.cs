/*
 * Loads the ailment HUD's textures and overlay shader from a Unity asset bundle and builds sprites
 * for the icons, ring and disc. LoadBundle turns a stream into a bundle. The bundle overload of
 * Load maps short texture names to lowercased bundle paths and passes them to the delegate-based
 * Load, which does the actual assembly. If any required texture is missing, the partly built
 * object is disposed and the exception is rethrown. The caller must call Dispose to destroy the
 * created sprites.
 */
using System;
using System.IO;
using UnityEngine;

namespace PathOfSelnotix.AilmentHud
{
    public sealed class AilmentHudAssets : IDisposable
    {
        public static readonly string[] IconNames = { "fire", "poison", "frost", "shock", "bleed", "impale", "corrosion", "stagger" };
        public static readonly string[] LayerNames = { "fire", "frost", "shock", "bleed", "corrosion", "white" };
        public const string AssetRoot = "assets/pathofselnotix/ailmenthud/";

        public readonly Texture2D[] FrameParts = new Texture2D[4];
        public Texture2D Frame, White;
        public readonly Texture2D[] Layers = new Texture2D[6];
        public readonly Sprite[] Icons = new Sprite[8];
        public Sprite Ring, Disc;
        public Shader Shader;

        public static AssetBundle LoadBundle(Stream source)
        {
            if (source == null) throw new ArgumentNullException("source");
            using (MemoryStream ms = new MemoryStream())
            {
                // LoadFromMemory needs the whole byte array, so the stream is copied into memory
                // from its current position first. The caller's stream is not closed here.
                source.CopyTo(ms);
                return AssetBundle.LoadFromMemory(ms.ToArray());
            }
        }

        public static AilmentHudAssets Load(AssetBundle bundle)
        {
            if (bundle == null) throw new ArgumentNullException("bundle");
            // For example, the name "Icons/fire" becomes
            // "assets/pathofselnotix/ailmenthud/textures/icons/fire.png" after lowercasing.
            return Load(delegate(string path) { return bundle.LoadAsset<Texture2D>((AssetRoot + "textures/" + path + ".png").ToLowerInvariant()); },
                bundle.LoadAsset<Shader>(AssetRoot + "shaders/ailmentoverlay.shader"));
        }

        public static AilmentHudAssets Load(Func<string, Texture2D> texture, Shader shader)
        {
            // The shader is checked before any sprite exists, so this throw needs no cleanup.
            if (shader == null) throw new InvalidOperationException("AilmentOverlay shader is missing; load it from the platform bundle.");
            AilmentHudAssets assets = new AilmentHudAssets { Shader = shader };
            // Any throw below disposes the sprites made so far before the exception is rethrown.
            try
            {
                assets.Frame = Require(texture("Layers/frame"));
                assets.White = Require(texture("Layers/white"));
                string[] sides = { "top", "bottom", "left", "right" };
                // The side textures are optional, and each missing one falls back to Frame. The
                // indices follow the order top, bottom, left, right.
                for (int i = 0; i < 4; i++) assets.FrameParts[i] = texture("Layers/frame-" + sides[i]) ?? assets.Frame;
                for (int i = 0; i < 6; i++) assets.Layers[i] = Require(texture("Layers/" + LayerNames[i]));
                // Icons[i] lines up with IconNames[i], and Layers[i] lines up with LayerNames[i].
                for (int i = 0; i < 8; i++) assets.Icons[i] = SpriteOf(Require(texture("Icons/" + IconNames[i])));
                assets.Ring = SpriteOf(Require(texture("Layers/ring"))); assets.Disc = SpriteOf(Require(texture("Layers/disc")));
                return assets;
            }
            catch { assets.Dispose(); throw; }
        }

        private static Texture2D Require(Texture2D t)
        {
            if (t == null) throw new InvalidOperationException("Missing ailment HUD texture");
            return t;
        }

        private static Sprite SpriteOf(Texture2D t)
        {
            // The sprite covers the full texture, with its pivot at the centre and 100 pixels per
            // unit.
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        public void Dispose()
        {
            // Only the sprites made by SpriteOf are destroyed. The textures and the shader are not
            // released here.
            foreach (Sprite s in Icons) Release(s);
            Release(Ring); Release(Disc);
        }

        internal static void Release(UnityEngine.Object o)
        {
            if (o == null) return;
            // Destroy only works in play mode, so edit-mode code needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
