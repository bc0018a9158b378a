using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{    
    public static class Tracks
    {
        static readonly Color Glow = new Color(1f, 0.62f, 0.26f, 1f);
        const float TrailReach = 3f; // on the trail only while a fresh print is this close under your feet
        const float Radius    = 80f;
        const float Stride    = 0.85f;
        const float Life      = 40f;
        const float Scan      = 0.2f;
        const int MaxPrints   = 700;
        const float Bright    = 0.3f;
        const float Scale     = 3.1f; // how far out of scale prints are drawn, so they read from a distance

        // print size per species
        static readonly Dictionary<string, float> PrintSize = new Dictionary<string, float>
            {
                { "Deer", 0.09f }, { "Boar", 0.08f }, { "Lox", 0.22f }, { "Asksvin", 0.14f },
                { "Wolf", 0.11f }, { "Hare", 0.06f }, { "Fox", 0.07f }, { "Bjorn", 0.2f }, { "Unbjorn", 0.2f },
                { "Neck", 0.08f }, { "Chicken", 0.06f }, { "Hen", 0.06f }
            };
        static readonly Dictionary<string, Foot> Beasts = new Dictionary<string, Foot>
            {
                { "Deer", Foot.Hoof }, { "Boar", Foot.Hoof }, { "Lox", Foot.Hoof }, { "Asksvin", Foot.Hoof },
                { "Wolf", Foot.Paw }, { "Hare", Foot.Paw }, { "Fox", Foot.Paw }, { "Bjorn", Foot.Paw }, { "Unbjorn", Foot.Paw },
                { "Neck", Foot.Claw }, { "Chicken", Foot.Claw }, { "Hen", Foot.Claw }
            };
        static int colorId = -1;

        public static bool Forced
        {
            get => Plugin.HuntTracksForced?.Value ?? false;
            set { if (Plugin.HuntTracksForced != null) Plugin.HuntTracksForced.Value = value; }
        }

        public static bool OnTrail { get; private set; } // walking over a fresh print: the run bonus is on
        public static bool Active => Forced || (Progress.Current?.Stats?.Has(Stat.HuntTracks) == true);

        // prints shine brighter by day; the boost eases in and out rather than switching in a frame
        internal static float DayBoost
        {
            get
            {
                // The day boost never drops below 1, whatever the tunable says, so daylight never
                // dims prints.
                float target = EnvMan.IsDay() ? Mathf.Max(1f, Tunables.Of("tracks.day")) : 1f;
                // Moves 0.5 per second toward the target; this getter has to be read once per
                // frame for the easing to keep pace.
                dayBoost = Mathf.MoveTowards(dayBoost, target, Time.deltaTime * 0.5f);
                return dayBoost;
            }
        } static float dayBoost = 1f;

        // young ones leave their parent's kind of print
        static string ParentKind(string prefab)
            => prefab switch
                { "Boar_piggy" => "Boar", "Wolf_cub" => "Wolf", "Lox_Calf" => "Lox", "Asksvin_hatchling" => "Asksvin", _ => prefab };

        enum Foot { Hoof, Paw, Claw }

        sealed class Walker { public Vector3 Last; public bool Left; public float Seen; }
        struct Blob // an oval in a finished print: X/Y its place, Rx/Ry its size, Rot its tilt, degrees
        {
            public Blob(float x, float y, float rx, float ry, float rot = 0f) { X = x; Y = y; Rx = rx; Ry = ry; Rot = rot; }
            public float X, Y, Rx, Ry, Rot;
        }
        static readonly Dictionary<int, Walker> walkers = new Dictionary<int, Walker>();
        sealed class Print { public GameObject Go; public MeshRenderer R; public float Born, Size, Shown; }
        static readonly List<Print> prints = new List<Print>();
        static readonly List<int> gone = new List<int>();
        static readonly Dictionary<Foot, Material> mats = new Dictionary<Foot, Material>();
        static Mesh quad;
        static int groundMask;

        // the foot and print size for a creature: known kinds from the tables, other passive animals guessed from the name
        static bool FootOf(Character c, string prefab, out Foot foot, out float size)
        {
            string pk = ParentKind(prefab);
            if (Beasts.TryGetValue(pk, out foot))
            {
                size = PrintSize.TryGetValue(pk, out float s) ? s : 0.1f;
                return true;
            }
            // Unknown kinds get a print only if they are passive animals; anything else is
            // skipped.
            if (c == null || c.m_faction != Character.Faction.AnimalsVeg) { size = 0; return false; }
            string name = (prefab ?? "").ToLowerInvariant();
            foot = name.Contains("bird") || name.Contains("chick") || name.Contains("hen")
                ? Foot.Claw
                : name.Contains("wolf") || name.Contains("fox") || name.Contains("bear") || name.Contains("hare") ? Foot.Paw : Foot.Hoof;
            // Size follows radius: radius 1 gives 0.12, and the clamp holds it between 0.06 and
            // 0.24.
            size = Mathf.Clamp(c.GetRadius() * 0.12f, 0.06f, 0.24f);
            return true;
        }

        public static void Tick()
        {
            float now = Time.time;
            Player p = Player.m_localPlayer;
            if (!Active || p == null)
            {
                if (prints.Count > 0) Clear();
                SetTrail(p, false);
                return;
            }

            // fading: brightness follows the print's age
            float day = DayBoost;
            // Walked backwards because Kill removes from the list while it is being iterated.
            for (int i = prints.Count - 1; i >= 0; i--)
            {
                Print pr = prints[i];
                // k is the print's age as a fraction of Life: at 20 s of a 40 s life k is 0.5; at
                // 1 or more, or once its object or renderer is gone, the print is removed.
                float k = (now - pr.Born) / Life;
                if (k >= 1f || pr.Go == null || pr.R == null) { Kill(i); continue; }
                // Brightness falls off faster than linearly with age: at k 0.5 and no day boost,
                // 0.3 * 0.5^1.4 gives about 0.11; the cap keeps alpha at most 1 however large the
                // day boost gets.
                float fresh = Mathf.Min(1f, Bright * day * Mathf.Pow(1f - k, 1.4f));
                // Changes under 0.01 are skipped so most prints touch no property block on most
                // frames.
                if (Mathf.Abs(fresh - pr.Shown) < 0.01f) continue;
                pr.Shown = fresh;
                Color col = Glow; col.a = fresh;
                // One property block is shared by every print; each renderer's own block is read
                // back before the color is set, so other values in it survive.
                if (block == null) { block = new MaterialPropertyBlock(); colorId = Shader.PropertyToID("_Color"); }
                pr.R.GetPropertyBlock(block);
                block.SetColor(colorId, col);
                pr.R.SetPropertyBlock(block);
            }

            // Everything below runs at most once per Scan seconds; the fading above runs every
            // tick.
            if (now < nextScan) return;
            nextScan = now + Scan;
            Vector3 me = p.transform.position;

            // the trail
            bool trail = false;
            foreach (Print pr in prints)
                if (pr.Go != null && now - pr.Born < 30f && (pr.Go.transform.position - me).sqrMagnitude < TrailReach * TrailReach)
                { trail = true; break; }
            SetTrail(p, trail);

            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue; // tame ones leave no tracks
                string kind = RunicBiomeKin.Species(c.gameObject);
                if (!FootOf(c, kind, out Foot foot, out float size)) continue;
                Vector3 at = c.transform.position;
                if ((at - me).sqrMagnitude > Radius * Radius) continue;

                int id = c.GetInstanceID();
                // The first sighting only records a starting point and drops no print, so a
                // creature newly in range never prints at the spot it was first seen.
                if (!walkers.TryGetValue(id, out Walker w)) { walkers[id] = new Walker { Last = at, Seen = now }; continue; }
                w.Seen = now;
                Vector3 d = at - w.Last; d.y = 0f;
                // a full stride from the last print, scaled by the creature's size
                float need = Stride * Mathf.Clamp(c.GetRadius() * 1.6f, 0.6f, 1.8f);
                if (d.sqrMagnitude < need * need) continue;
                // swimming or airborne leaves nothing
                if (c.IsSwimming() || !c.IsOnGround()) continue;

                Vector3 dir = d.normalized;
                // Prints alternate left and right of the path; the side offset reuses Bright, so
                // it lies between 0.06 and 0.3 m.
                Vector3 side = Vector3.Cross(Vector3.up, dir) * (w.Left ? -1f : 1f) * Mathf.Clamp(c.GetRadius() * Bright, 0.06f, Bright);
                // bigger creatures make bigger impressions, drawn well out of scale
                Place(at + side, dir, foot, size * 1.6f * Scale);
                w.Left = !w.Left;
                w.Last = at;
            }

            gone.Clear();
            // Walkers not seen for 10 s are dropped so the table does not keep every creature ever
            // met; the keys are gathered first because the dictionary cannot be changed while
            // enumerated.
            foreach (KeyValuePair<int, Walker> pair in walkers)
                if (now - pair.Value.Seen > 10f) gone.Add(pair.Key);
            foreach (int id in gone) walkers.Remove(id);
        }

        static void SetTrail(Player p, bool on)
        {
            StatSet rec = Progress.Current?.Stats;
            // say so while the bonus is on
            if (on && p != null && rec != null && (rec.Get(Stat.TrackRunSpeedPct) > 0f || rec.HasRule(Condition.OnTrail)))
                TimedStatus.Show("OnTrail", "On the Trail", "You are on a fresh trail: you move faster.", "hunt", 1.2f, false, null, true, false,
                    StatusIcons.Stats(Stat.TrackRunSpeedPct));
            // Effects.Refresh runs only on a change, not once per scan.
            if (on == OnTrail) return;
            OnTrail = on;
            if (p != null) Effects.Refresh(p);
        }

        static void Place(Vector3 pos, Vector3 dir, Foot foot, float size)
        {
            // The mask is resolved once; a zero value means it has not been looked up yet.
            if (groundMask == 0)
                groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // Casting from 1.5 m above down 4 m reaches ground up to 2.5 m below the creature;
            // with no ground hit, no print is made.
            if (!Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f, groundMask)) return;
            Material mat = Mat(foot);
            if (mat == null) return;

            // At the cap the oldest print goes first; prints are appended in birth order, so index
            // 0 is the oldest.
            if (prints.Count >= MaxPrints) Kill(0);
            var go = new GameObject("PT_Track");
            // Lifted 3 cm along the normal so the quad does not flicker into the ground.
            go.transform.position = hit.point + hit.normal * 0.03f;
            // flat on the ground, heel-to-toe along the walk: a sloped footing tilts it, never stands it up
            go.transform.rotation = Quaternion.LookRotation(-hit.normal, Vector3.ProjectOnPlane(dir, hit.normal));
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Size is recorded but not read in this file.
            prints.Add(new Print { Go = go, R = mr, Born = Time.time, Size = size, Shown = -1f }); // -1: the first fade pass always lands
        }

        static void Kill(int i)
        {
            Print pr = prints[i];
            if (pr.Go != null) Object.Destroy(pr.Go);
            prints.RemoveAt(i);
        }

        public static void Clear()
        {
            // Destroying the prints and forgetting walkers means the next scan starts every
            // creature fresh.
            for (int i = prints.Count - 1; i >= 0; i--) Kill(i);
            walkers.Clear();
            OnTrail = false;
        }

        static float nextScan;
        static MaterialPropertyBlock block;

        // one flat quad; the picture comes from the material, so there is no art file anywhere for this mod to lose
        static Mesh Quad()
        {
            if (quad != null) return quad;
            var m = new Mesh { name = "PT_TrackQuad" };
            m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // The winding faces the quad toward -Z, which LookRotation(-normal) turns toward the
            // sky.
            m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            quad = m;
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            return quad;
        }

        static Material Mat(Foot foot)
        {
            // Materials are cached per foot; a destroyed material fails the null check and is
            // built again.
            if (mats.TryGetValue(foot, out Material m) && m != null) return m;
            Shader shader = GameShaders.Find("Sprites/Default", "UI/Default", "Legacy Shaders/Particles/Additive");
            if (shader == null)
            {
                LogOnce.Say("[Следы]", "нет шейдера для следов", true);
                return null;
            }
            // Render queue 3000 draws prints with transparent geometry, after the opaque ground
            // they lie on.
            m = new Material(shader) { name = "PT_Track_" + foot, mainTexture = Texture(foot), color = Glow, renderQueue = 3000 };
            return mats[foot] = m;
        }

        // the print's picture, built from ovals
        static Texture2D Texture(Foot foot)
        {
            const int S = 96; // CPU-built, once per kind of foot
            Blob[] claw =
            {
                new Blob(0f, 0.12f, 0.035f, 0.30f),                              // the long center toe
                new Blob(-0.17f, 0.08f, 0.035f, 0.26f, 35f),
                new Blob(0.17f, 0.08f, 0.035f, 0.26f, -35f),
                new Blob(0f, -0.30f, 0.035f, 0.14f)                              // the back toe
            };
            Blob[] hoof =
            {
                new Blob(-0.10f, -0.02f, 0.085f, 0.16f, -10f),                   // a cloven hoof: each half heel-to-toe along the walk
                new Blob(-0.07f, 0.14f, 0.05f, 0.10f, -16f),
                new Blob(0.10f, -0.02f, 0.085f, 0.16f, 10f),
                new Blob(0.07f, 0.14f, 0.05f, 0.10f, 16f),
                new Blob(-0.15f, -0.30f, 0.035f, 0.04f),
                new Blob(0.15f, -0.30f, 0.035f, 0.04f)
            };
            Blob[] paw =
            {
                new Blob(0f, -0.14f, 0.2f, 0.16f),                               // the round main pad
                new Blob(-0.25f, 0.12f, 0.07f, 0.10f, 20f),
                new Blob(-0.09f, 0.26f, 0.07f, 0.10f, 6f),
                new Blob(0.09f, 0.26f, 0.07f, 0.10f, -6f),
                new Blob(0.25f, 0.12f, 0.07f, 0.10f, -20f)
            };
            Blob[] blobs = foot == Foot.Hoof ? hoof : foot == Foot.Paw ? paw : claw;

            var t = new Texture2D(S, S, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "PT_Track_" + foot
            };
            var px = new UnityEngine.Color32[S * S];
            for (int j = 0; j < S; j++)
                for (int i = 0; i < S; i++)
                {
                    // texture space: the print points up the track, -0.5..0.5
                    float x = (i + 0.5f) / S - 0.5f, y = (j + 0.5f) / S - 0.5f;
                    float dist = 99f;
                    foreach (Blob b in blobs)
                    {
                        // each pad turned about its own center first: every mark comes out oval, with no circle anywhere
                        float cs = Mathf.Cos(b.Rot * Mathf.Deg2Rad), sn = Mathf.Sin(b.Rot * Mathf.Deg2Rad);
                        float dx = (x - b.X) * cs + (y - b.Y) * sn, dy = -(x - b.X) * sn + (y - b.Y) * cs;
                        // The distance is in units of each oval's own radii: under 1 is inside the
                        // nearest pad, 1 is its edge.
                        dist = Mathf.Min(dist, Mathf.Sqrt(dx / b.Rx * (dx / b.Rx) + dy / b.Ry * (dy / b.Ry)));
                    }
                    // The pad fades out from distance 0.63 to 1.08, full inside and soft past the
                    // rim.
                    float pad = Mathf.Clamp01((1.08f - dist) / 0.45f);
                    // The noise is offset by foot kind so the three textures do not share one wear
                    // pattern.
                    pad *= 0.55f + 0.45f * Mathf.PerlinNoise(i * 0.35f + (int)foot * 17f, j * 0.35f); // worn, not a stamp
                    // a soft glow around the pads
                    float trail = dist > 1f ? 0.12f * Mathf.Exp(-(dist - 1f) * 4f) : 0.12f;
                    // Alpha is faded to zero over the outer 0.12 of the square, so clamped edges
                    // show no hard border.
                    float holder = Mathf.Clamp01((0.5f - Mathf.Max(Mathf.Abs(x), Mathf.Abs(y))) / 0.12f);
                    float a = Mathf.Max(pad, trail) * holder;
                    // only the alpha carries it: the color is the material's, darkened in the file a touch
                    byte v = (byte)(Mathf.Lerp(0.75f, 1f, pad) * 255f);
                    px[j * S + i] = new UnityEngine.Color32(v, v, v, (byte)(Mathf.Clamp01(a) * 255f));
                }
            t.SetPixels32(px);
            // Apply(true) builds the mipmaps the texture was created with, so small distant prints
            // do not shimmer.
            t.Apply(true);
            return t;
        }

        // prints go with the scene
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class Unload { static void Prefix() => Clear(); }
    }
}
