/*
 * Keeps the presets for the far side's looks and applies them. Apply copies one preset's colours
 * and numbers into MirrorRoom's static settings, recolours the shared shroud material, the
 * fighters' copy and the boss's shroud, and then reworks every far-side body already present.
 * Ensure applies the default once. Dress and Boss give bodies made later the current look, which
 * is recorded in Current. DevLooks is a development coroutine that crosses a glass, stages bodies
 * and photographs every preset from two distances.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// The Looking-Glass's own weather, as a set of presets. Nothing in this file adds a property or a stat, it
    /// only chooses colours: the fog itself, the tint laid over the scene, the far side's wall, how the fog and
    /// the tint are applied, and the shroud the far side's bodies wear.
    /// </summary>
    public static class MirrorLooks
    {
        /// <summary>
        /// These are indexes into All: 6 is "blight" and 5 is "negative", and Ensure applies 5.
        /// </summary>
        public const int Blight = 6;
        public const int Chosen = 5;

        public struct Preset
        {
            public string Name;
            public Color Fog;          // the mist's own colour
            public Color Tint;         // the scene's colour, laid over what the fog keeps
            public Color Wall;         // the far side's wall
            /// <summary>
            /// Apply copies each of these into the MirrorRoom field of the same name, except
            /// Density, which goes to MirrorRoom.Fog.
            /// </summary>
            public float Density, Clear, Desat, Keep, Expose, Contrast, Vignette, Ground;
            // The shroud worn by the far side's ordinary bodies, and the boss's own.
            public Color Body, Boss;
            /// <summary>
            /// For presets other than 0, Wisps is used for the boss's shroud as well.
            /// </summary>
            public float Veil, Wisps, BossVeil;
        }

        /// <summary>
        /// Builds an opaque colour, with alpha 1.
        /// </summary>
        static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        // name, fog, tint, wall, density, clear, desat, keep, expose, contrast, vignette, ground,
        // shroud tint, shroud veil, wisps, boss tint, boss veil
        //
        // "before" is the original look; Apply treats its shroud specially.
        public static readonly Preset[] All = new Preset[]
        {
            new Preset { Name = "before",     Fog = C(.24f,.27f,.32f), Tint = C(.82f,.87f,.96f), Wall = C(.012f,.012f,.016f), Density = .055f, Clear = 8f, Desat = .8f,  Keep = .85f, Expose = .52f, Contrast = 1.32f, Vignette = .30f, Ground = .26f, Body = new Color(.47f,.51f,.56f,0f), Veil = .62f, Wisps = .75f, Boss = C(.26f,.27f,.31f), BossVeil = .12f },
            new Preset { Name = "white mist", Fog = C(.80f,.81f,.83f), Tint = C(1f,1f,1.02f),  Wall = C(.86f,.87f,.89f), Density = .075f,Clear = 4f, Desat = 1f,  Keep = .00f, Expose = 1f,   Contrast = .95f,  Vignette = .12f, Ground = .55f, Body = C(.02f,.02f,.025f), Veil = .97f, Wisps = .30f, Boss = C(.02f,.02f,.025f), BossVeil = .97f },
            new Preset { Name = "delirium",   Fog = C(.58f,.58f,.57f), Tint = C(.97f,.96f,.95f), Wall = C(.30f,.30f,.30f), Density = .06f, Clear = 6f, Desat = .92f, Keep = 1f,   Expose = .8f,  Contrast = 1.15f, Vignette = .35f, Ground = .45f, Body = C(.10f,.10f,.11f), Veil = .78f, Wisps = .60f, Boss = C(.30f,.03f,.05f), BossVeil = .80f },
            new Preset { Name = "ash and ink",Fog = C(.66f,.63f,.58f), Tint = C(1f,.97f,.92f),  Wall = C(.12f,.11f,.10f), Density = .05f, Clear = 8f, Desat = .97f, Keep = .4f,  Expose = .9f,  Contrast = 1.25f, Vignette = .45f, Ground = .35f, Body = C(.03f,.03f,.03f), Veil = .88f, Wisps = .95f, Boss = C(.03f,.03f,.03f), BossVeil = .90f },
            new Preset { Name = "cold deep",  Fog = C(.40f,.44f,.50f), Tint = C(.85f,.90f,1f),   Wall = C(.02f,.02f,.03f), Density = .065f,Clear = 5f, Desat = .90f, Keep = .8f,  Expose = .6f,  Contrast = 1.30f, Vignette = .50f, Ground = .40f, Body = C(.02f,.03f,.06f), Veil = .92f, Wisps = .50f, Boss = C(.16f,.05f,.24f), BossVeil = .88f },
            new Preset { Name = "negative",   Fog = C(.70f,.71f,.73f), Tint = C(.97f,.98f,1f),   Wall = C(.74f,.74f,.76f), Density = .065f,Clear = 5f, Desat = 1f,  Keep = .9f,  Expose = .95f, Contrast = 1.1f,  Vignette = .10f, Ground = .45f, Body = C(0f,0f,0f),       Veil = 1f,   Wisps = 0f,   Boss = C(.22f,0f,.02f),    BossVeil = 1f },
            new Preset { Name = "blight",     Fog = C(.46f,.10f,.09f), Tint = C(1f,.53f,.47f),   Wall = C(.16f,.015f,.02f),Density = .07f, Clear = 5f, Desat = .9f,  Keep = 1f,   Expose = .85f, Contrast = 1.22f, Vignette = .45f, Ground = .42f, Body = C(.22f,.02f,.02f), Veil = .85f, Wisps = .70f, Boss = C(.32f,0f,.03f),    BossVeil = .90f },
        };

        /// <summary>
        /// The ensured flag is static, so Ensure applies its preset only once per process. Current
        /// stays 0 until Apply succeeds.
        /// </summary>
        static bool ensured;
        public static int Current { get; private set; }

        /// <summary>Once: apply the chosen look.</summary>
        public static void Ensure()
        {
            if (ensured) return;
            ensured = true;
            Apply(5);
        }

        /// <summary>
        /// The fighters' copy is cached. While MirrorShroud.Look is null, the getter returns null
        /// and tries again on the next read.
        /// </summary>
        static Material fighters;

        /// <summary>
        /// A copy of the shared shroud material for the far side's ordinary bodies, made once the shared one exists.
        /// </summary>
        public static Material Fighters
        {
            get
            {
                if (fighters != null) return fighters;
                Material l = MirrorShroud.Look; if (l == null) return null;
                fighters = new Material(l) { name = "PoV_MirrorShroud (fighters)" };
                return fighters;
            }
        }

        /// <summary>
        /// Ignores a null material. The rim is always zeroed here, and preset 0's special paths are
        /// the only ones that set a rim.
        /// </summary>
        static void Veil(Material m, Color c, float veil, float wisps)
        {
            if (m == null) return;
            m.SetColor("_Color", c);
            m.SetFloat("_Veil", veil);
            m.SetFloat("_Wisps", wisps);
            m.SetFloat("_Rim", 0f);
        }

        public static string Apply(int n)
        {
            // An out-of-range index changes nothing and returns a usage line instead, for example
            // "look 0-6: 0 before, 1 white mist, …".
            if (n < 0 || n >= All.Length) return "look 0-" + (All.Length - 1) + ": " + Names();
            var p = All[n];
            Current = n;
            MirrorRoom.FogColor = p.Fog; MirrorRoom.Tint = p.Tint; MirrorRoom.Wall = p.Wall;
            MirrorRoom.Fog = p.Density; MirrorRoom.Clear = p.Clear; MirrorRoom.Desat = p.Desat;
            MirrorRoom.Keep = p.Keep; MirrorRoom.Expose = p.Expose; MirrorRoom.Contrast = p.Contrast;
            MirrorRoom.Vignette = p.Vignette; MirrorRoom.Ground = p.Ground;
            // Only preset 0 keeps a rim on the room.
            MirrorRoom.Rim = n == 0 ? .8f : 0f;

            // The shared shroud material, the fighters' copy and the boss's shroud follow the preset too.
            Material l = MirrorShroud.Look;
            if (n == 0)
            {
                // Preset 0 writes fixed values with a rim into the shared material, while the
                // fighters' copy below still goes through Veil with the preset's Body.
                if (l != null) { l.SetColor("_Color", new Color(.47f,.51f,.56f,1f)); l.SetFloat("_Veil", .62f); l.SetFloat("_Wisps", .75f); l.SetFloat("_Rim", .9f); }       // the original look, keeping its rim
            }
            else Veil(l, p.Body, p.Veil, p.Wisps);
            Veil(Fighters, p.Body, p.Veil, p.Wisps);

            Material bm = MirrorBoss.ShroudMade;
            // For preset 0 the boss's shroud keeps a rim and fixed wisps of .6. Other presets
            // reuse the body wisps.
            if (n == 0) { if (bm != null) { bm.SetColor("_Color", p.Boss); bm.SetFloat("_Veil", p.BossVeil); bm.SetFloat("_Wisps", .6f); bm.SetFloat("_Rim", .8f); } }
            else Veil(bm, p.Boss, p.BossVeil, p.Wisps);
            // The bodies already standing on the far side wear it from here as well: the boss's shroud renderers
            // are re-tinted, every other body is dressed again.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || !MirrorRules.OfMirror(c)) continue;
                if (c.GetComponent<MirrorBoss.Body>() != null)
                {
                    // Inactive renderers are included. The shared materials are changed in place,
                    // so every renderer using them changes too.
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true))
                        if (r.gameObject.name == "PoV_MirrorShroud")
                            foreach (Material m in r.sharedMaterials)
                            {
                                if (n == 0) { m.SetColor("_Color", p.Boss); m.SetFloat("_Veil", p.BossVeil); m.SetFloat("_Rim", .8f); }
                                else Veil(m, p.Boss, p.BossVeil, p.Wisps);
                            }
                    // The continue keeps the boss from being wrapped in the fighters' material by
                    // Dress.
                    continue;
                }
                Dress(c.gameObject);
            }
            // Returns a status line for the caller to show.
            return "the far side's look " + n + ": " + p.Name;
        }

        /// <summary>
        /// Give a far-side body the Looking-Glass's current shroud: every body but the boss is wrapped with the
        /// fighters material. The boss keeps its own.
        /// </summary>
        public static void Dress(GameObject go)
        {
            if (go == null || go.GetComponent<MirrorBoss.Body>() != null) return;
            // Until the shared shroud exists, Fighters is null and the body is left as it is.
            if (Fighters == null) return;
            MirrorShroud.Wrap(go, null, Fighters);                 // no boss material, Fighters everywhere
        }

        /// <summary>
        /// Gives a boss shroud made later the current preset. Under preset 0 the material keeps
        /// whatever it was made with.
        /// </summary>
        public static void Boss(Material m) { if (m == null || Current == 0) return; var p = All[Current]; Veil(m, p.Boss, p.BossVeil, p.Wisps); }

        public static string Names()
        {
            // Produces, for example, "0 before, 1 white mist, 2 delirium".
            var l = new List<string>(); for (int i = 0; i < All.Length; i++) l.Add(i + " " + All[i].Name);
            return string.Join(", ", l.ToArray());
        }

        /// <summary>
        /// Development only: walk the local player up to the nearest glass, across it, place the boss and six
        /// dwellers of the room's biome, then cycle every preset with a screenshot of each, from afar and up close.
        /// Destroys its own object when it is done.
        /// </summary>
        public sealed class DevLooks : MonoBehaviour
        {
            /// <summary>
            /// The folder that screenshots are written to, created on demand.
            /// </summary>
            public string Shots;

            void Shot(string name)
            {
                // Any failure is swallowed, so one bad frame does not stop the run.
                try
                {
                    System.IO.Directory.CreateDirectory(Shots);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Shots, name + ".png"));
                    Plugin.Log?.LogInfo("[Mirror] looks: frame " + name);
                }
                catch { }
            }

            /// <summary>
            /// Unity runs an IEnumerator Start as a coroutine, so each yield lets frames pass
            /// between steps.
            /// </summary>
            IEnumerator Start()
            {
                // God mode keeps the player alive for the whole sequence.
                Player p = Player.m_localPlayer; p.SetGodMode(true);
                yield return new WaitForSeconds(4f);
                MirrorGlass g = MirrorGlass.Nearest(p.transform.position);
                MirrorPassage port = g != null ? g.GetComponent<MirrorPassage>() : null;
                if (port == null) { Plugin.Log?.LogInfo("[Mirror] looks: no mirror"); Destroy(gameObject); yield break; }
                // The player is placed 1.2 m out along the glass's normal, and the physics sync
                // makes the move visible before the crossing.
                p.transform.position = g.transform.position + g.Normal * 1.2f; Physics.SyncTransforms();
                yield return new WaitForSeconds(.3f);
                port.Cross(p);
                yield return new WaitForSeconds(1.2f);
                MirrorRoom room = MirrorRoom.Active;
                if (room == null) { Plugin.Log?.LogInfo("[Mirror] looks: the far side did not open"); Destroy(gameObject); yield break; }
                // The fight component is turned off so the staging is left alone.
                var fight = room.GetComponent<MirrorFight>(); if (fight != null) fight.enabled = false;
                // The inward direction points away from the glass, flattened to horizontal. When
                // there is no glass, the player's facing is used.
                Vector3 inward = room.Glass != null ? -room.Glass.Normal : p.transform.forward; inward.y = 0f; inward.Normalize();
                // This gives the horizontal direction at right angles to inward, used to spread
                // the line sideways.
                Vector3 right = Vector3.Cross(Vector3.up, inward);
                var stand = room.Centre + inward * 3f;
                float gh; if (ZoneSystem.instance.GetGroundHeight(stand, out gh)) stand.y = gh;
                p.transform.position = stand; p.transform.rotation = Quaternion.LookRotation(inward); p.SetLookDir(inward + Vector3.up * .02f, 0f);
                var rb = p.GetComponent<Rigidbody>(); if (rb != null) { rb.position = stand; rb.velocity = Vector3.zero; }
                Physics.SyncTransforms();
                var scene = ZNetScene.instance;
                var bodies = new List<GameObject>();
                string[] kin = MirrorDwellers.Of(Heightmap.FindBiome(room.Centre));
                Vector3 bossAt = stand + inward * 11f;
                Place("PoV_MirrorBoss", bossAt, true);
                for (int i = 0; i < 6; i++)
                {
                    // The sideways offsets are -6.5, -3.9, -1.3, 1.3, 3.9 and 6.5 m. The depths
                    // repeat 6.5, 10 and 13.5 m, and the kinds are reused in a cycle when fewer
                    // than six are listed.
                    float lat = (i - 2.5f) * 2.6f;
                    float dep = 6.5f + (i % 3) * 3.5f;
                    Place(kin[i % kin.Length], stand + inward * dep + right * lat, false);
                }
                yield return new WaitForSeconds(3f);
                for (int i = 0; i < All.Length; i++)
                {
                    Apply(i);
                    yield return new WaitForSeconds(1.4f);
                    Shot("look-" + i);
                    // The two frames let the requested capture complete before the next preset is
                    // applied.
                    yield return null;
                    yield return null;
                }
                // This is the close-up pass, with the player moved 4 m further in.
                float oy; Vector3 o = stand + inward * 4f;
                if (ZoneSystem.instance.GetGroundHeight(o, out oy)) o.y = oy;
                p.transform.position = o; if (rb != null) { rb.position = o; rb.velocity = Vector3.zero; }
                Physics.SyncTransforms();
                // Writes GameCamera's non-public m_playerPos to the new spot, so the camera's
                // recorded player position matches the jump.
                var cam = GameCamera.instance; if (cam != null) Traverse.Create(cam).Field("m_playerPos").SetValue(o);
                yield return new WaitForSeconds(1.5f);
                for (int i = 0; i < All.Length; i++)
                {
                    Apply(i);
                    yield return new WaitForSeconds(1.2f);
                    Shot("look-" + i + "-near");
                    yield return null;
                    yield return null;
                }
                // Puts back preset 5, the same one Ensure applies.
                Apply(5);
                foreach (GameObject go in bodies)
                    if (go != null) { var nv = go.GetComponent<ZNetView>(); if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(go); } }
                Plugin.Log?.LogInfo("[Mirror] looks: done");
                Destroy(gameObject);

                // This local function uses scene, stand and bodies from the coroutine. It drops
                // the body to the ground, lifts it slightly and turns it towards the player.
                GameObject Place(string id, Vector3 at, bool boss)
                {
                    var prefab = scene.GetPrefab(id); if (prefab == null) return null;
                    float gy; if (ZoneSystem.instance.GetGroundHeight(at, out gy)) at.y = gy;
                    Vector3 d = stand - at; d.y = 0f;
                    var body = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * .2f, Quaternion.LookRotation(d.normalized));
                    // A body without a Character is returned before it is added to bodies.
                    var ch = body.GetComponent<Character>(); if (ch == null) return body;
                    ch.m_nview.GetZDO().Set("pt.mirror.of", 1); ch.m_group = "pov-mirror";
                    var ai = body.GetComponent<MonsterAI>(); if (ai != null) ai.enabled = false;                 // still, this is a photograph
                    if (boss)
                    {
                        // keep the boss still too
                        var bm = body.GetComponent<MirrorBossMind>(); if (bm != null) bm.Manual = true;
                    }
                    bodies.Add(body);
                    return body;
                }
            }
        }
    }
}
