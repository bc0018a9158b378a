/*
 * Replaces the game's title logo images with a sprite loaded from the embedded resource
 * "PassiveTree.logo.png". Apply runs after FejdStartup.Start and after Game.Start, but never on a
 * headless server. It finds title images by matching lowercase substrings of sprite or texture
 * names, and it swaps both Image sprites and RawImage textures.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class GameLogo
    {
        /// <summary>
        /// Caches the loaded sprite; if loading returns null, each Apply tries to load it again.
        /// </summary>
        static Sprite ours;

        // Части имён спрайтов и текстур, которыми показано название игры.
        static readonly string[] Titles = { "logo2_menu", "valheim_logo", "valheim_deepnorth_logo", "ashlands_logo", "mistlands_logo", "fejd_logo", "hnhlogo" };

        static Sprite Ours()
        {
            if (ours != null)
                return ours;
            ours = UiKit.LoadSprite("PassiveTree.logo.png", 100f);
            return ours;
        }

        static bool IsTitle(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            var have = name.ToLowerInvariant();
            // Checked before the title list, so any name containing "irongate" is never replaced,
            // even if it also contains a title part.
            if (have.Contains("irongate"))
                return false;
            foreach (var t in Titles)
                if (have.Contains(t))
                    return true;
            return false;
        }

        // Меняет ванильное название на найденных в сцене Image и RawImage.
        public static void Apply()
        {
            var sprite = Ours();
            if (sprite == null)
                return;
            var done = 0;
            // FindObjectsOfTypeAll also returns inactive objects, so hidden menu logos are
            // replaced too.
            foreach (var image in Resources.FindObjectsOfTypeAll<Image>())
            {
                if (image == null || image.sprite == null || !IsTitle(image.sprite.name))
                    continue;
                image.sprite = sprite;
                image.preserveAspect = true;
                image.color = Color.white;
                done++;
            }
            foreach (var raw in Resources.FindObjectsOfTypeAll<RawImage>())
            {
                if (raw == null || raw.texture == null || !IsTitle(raw.texture.name))
                    continue;
                // RawImage cannot hold a sprite, so it gets the sprite's whole texture instead.
                raw.texture = sprite.texture;
                raw.color = Color.white;
                done++;
            }
            if (done > 0)
                Plugin.Log?.LogInfo("[Логотип] заменено: " + done);
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class FejdStartup_Start_Logo
        {
            private static void Postfix()
            {
                // Headless servers have no UI to change.
                if (Env.Headless)
                    return;
                try
                {
                    Apply();
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[Логотип] не заменён: " + e.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start_Logo
        {
            private static void Postfix()
            {
                if (Env.Headless)
                    return;
                try
                {
                    Apply();
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[Логотип] не заменён: " + e.Message);
                }
            }
        }
    }
}
