/*
 * Plays mead-themed visual and sound cues. Play and Mist pack a cue, a position, a direction, a
 * size and one integer payload, and send them through a routed RPC to every peer, the sender
 * included; each peer's handler calls Show locally. Show drops cues on headless builds, cues
 * beyond this client's hearing range, and near-duplicates. It then draws procedural bursts, halos,
 * rings, glows or a mist cloud, and spawns one prefab per step of that cue's recipe. Shown, Seen,
 * Received and LastMistColour record what reached this client. Harmony postfixes reset the
 * registration when networking or the game restarts, and register and pre-warm prefabs when the
 * local player spawns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Visual and sound cues for the mead Jarl. Every cue is routed to all peers, and each peer
    // spawns the effects locally.
    public static class MeadJarlFx
    {
        /// <summary>
        /// The integer value of a cue travels over the RPC, so every peer must share this order.
        /// Count is not a cue: it sizes Shown and Seen and bounds the check in Show, so new cues
        /// belong before it.
        /// </summary>
        public enum Cue
        {
            Take, Throw, Shatter, Brew, Gift, LastDrop, Blend, BlendFull, Revel, Toast, Feast,
            BarrelFill, BarrelEmpty, AuraEnter, Aged, Mist, Count,
        }

        static readonly Color Honey  = new Color(1.00f, 0.68f, 0.18f);
        static readonly Color Venom  = new Color(0.42f, 0.95f, 0.22f);
        static readonly Color Gold   = new Color(1.00f, 0.86f, 0.50f);
        /// <summary>
        /// Indexed by the family's integer value in ColourOf, which falls back to Honey outside the
        /// array. Feast reads index 1 directly, whatever family was sent.
        /// </summary>
        static readonly Color[] FamilyColour =
        {
            new Color(1.00f, 0.30f, 0.25f),
            new Color(1.00f, 0.85f, 0.25f),
            new Color(0.40f, 0.65f, 1.00f),
            new Color(0.75f, 0.45f, 1.00f),
            Honey,
        };

        /// <summary>
        /// Each entry of Steps is a list of alternative prefab names, and Show spawns at most one
        /// of them. Tint applies only to names not starting with "sfx_". A Volume or Scale of 1
        /// leaves the spawned object untouched.
        /// </summary>
        sealed class Recipe
        {
            public string[][] Steps;
            public Color? Tint;
            public float Volume = 1f;
            public float Scale = 1f;
        }

        /// <summary>
        /// Every cue except Count has an entry. AuraEnter has no steps, so it is purely procedural,
        /// while Throw has no case in Show's switch and is purely recipe-driven. Prewarm walks this
        /// table to load the same prefabs Show would pick.
        /// </summary>
        static readonly Dictionary<Cue, Recipe> recipes = new Dictionary<Cue, Recipe>
        {
            { Cue.Take,     new Recipe { Steps = new[] { new[] { "sfx_pickup" } }, Volume = 0.6f } },
            { Cue.Throw,    new Recipe { Steps = new[] { new[] { "sfx_bomb_throw", "sfx_spear_poke" } }, Volume = 0.8f } },
            { Cue.Shatter,  new Recipe { Steps = new[] { new[] { "vfx_MeadSplash", "fx_egg_splash" }, new[] { "sfx_clay_pot_break", "sfx_wood_break" } }, Volume = 0.85f } },
            { Cue.Brew,     new Recipe { Steps = new[] { new[] { "vfx_MeadSplash", "fx_egg_splash" }, new[] { "sfx_clay_pot_break", "sfx_wood_break" }, new[] { "sfx_Poison_Start" } }, Volume = 0.65f, Tint = new Color(1f, 0.66f, 0.16f) } },
            { Cue.Gift,     new Recipe { Steps = new[] { new[] { "sfx_Potion_health_Start", "sfx_drink" } }, Volume = 0.7f } },
            { Cue.LastDrop, new Recipe { Steps = new[] { new[] { "sfx_fermenter_tap", "sfx_drink" } }, Volume = 0.7f } },
            { Cue.Blend,    new Recipe { Steps = new[] { new[] { "sfx_Potion_eitr_minor", "sfx_pickup" } }, Volume = 0.5f } },
            { Cue.BlendFull,new Recipe { Steps = new[] { new[] { "sfx_Potion_stamina_Start", "sfx_Potion_eitr_minor" } }, Volume = 0.7f } },
            { Cue.Revel,    new Recipe { Steps = new[] { new[] { "sfx_MeadBurp", "sfx_drink" } }, Volume = 0.7f } },
            { Cue.Toast,    new Recipe { Steps = new[] { new[] { "sfx_Potion_health_Start", "sfx_drink" } }, Volume = 0.6f } },
            { Cue.Feast,    new Recipe { Steps = new[] { new[] { "sfx_Potion_stamina_Start_lingering", "sfx_Potion_stamina_Start" } }, Volume = 0.45f } },
            { Cue.BarrelFill,  new Recipe { Steps = new[] { new[] { "vfx_fermenter_add" }, new[] { "sfx_fermenter_add", "sfx_pickup" } }, Volume = 0.8f, Scale = 0.6f } },
            { Cue.BarrelEmpty, new Recipe { Steps = new[] { new[] { "vfx_fermenter_tap" }, new[] { "sfx_fermenter_tap", "sfx_pickup" } }, Volume = 0.8f, Scale = 0.6f } },
            { Cue.AuraEnter,   new Recipe { Steps = System.Array.Empty<string[]>() } },
            { Cue.Aged,        new Recipe { Steps = new[] { new[] { "sfx_fermenter_tap", "sfx_Potion_eitr_minor" } }, Volume = 0.45f } },
            { Cue.Mist,        new Recipe { Steps = new[] { new[] { "vfx_BombBlob_explode_poison", "vfx_blob_hit" } }, Scale = 0.6f } },
        };

        public static Color ColourOf(MeadJarl.Family f)
        {
            // Mist passes family -1 and so gets Honey here; Show then replaces that colour with
            // the unpacked one.
            return (int)f < 0 || (int)f >= FamilyColour.Length ? Honey : FamilyColour[(int)f];
        }

        // What actually reached this client.
        public static readonly int[] Shown = new int[(int)Cue.Count];
        /// <summary>
        /// One set per cue. Each holds the names of the procedural objects and recipe prefabs that
        /// cue has produced on this client.
        /// </summary>
        public static readonly HashSet<string>[] Seen = MakeSeen();
        /// <summary>
        /// Counts only RPC calls that arrived from another peer, because the handler skips this
        /// client's own id.
        /// </summary>
        public static int Received;
        /// <summary>
        /// Updated by every Mist cue that passes the range and headless checks; it stays clear
        /// until the first one arrives.
        /// </summary>
        public static Color LastMistColour = Color.clear;

        /// <summary>
        /// Keyed by cue index and always written together with lastPos, so the lastPos lookup after
        /// a successful TryGetValue on lastAt cannot miss.
        /// </summary>
        static readonly Dictionary<int, float> lastAt = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector3> lastPos = new Dictionary<int, Vector3>();

        /// <summary>
        /// Fills every slot so Seen[(int)cue] is never null inside Show.
        /// </summary>
        static HashSet<string>[] MakeSeen()
        {
            var s = new HashSet<string>[(int)Cue.Count];
            for (int i = 0; i < s.Length; i++) s[i] = new HashSet<string>();
            return s;
        }

        // ---------------------------------------------------------------- remote routing
        const string Rpc = "PT_MeadJarlFx";
        /// <summary>
        /// The routed-RPC instance the handler was last registered on. Register compares against it
        /// so each instance gets the handler once.
        /// </summary>
        static ZRoutedRpc registered;

        /// <summary>
        /// Same path as Play, but the payload carries a packed colour instead of a family, and the
        /// direction is always up.
        /// </summary>
        public static void Mist(Vector3 at, Color c, float size)
        {
            Send(Cue.Mist, at, Vector3.up, size, Pack(c));
        }

        /// <summary>
        /// Each channel is clamped to 0..1 and rounded to a byte. For example, Color(1, 0.2, 0)
        /// gives r=255, g=51, b=0, which yields (1&lt;&lt;30) | 0xFF3300. Alpha is not sent.
        /// </summary>
        static int Pack(Color c)
        {
            int r = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f);
            int g = Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f);
            int b = Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
            return (1 << 30) | (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Reads only the low 24 bits, so the high flag bit set by Pack is ignored. Alpha always
        /// comes back as 1.
        /// </summary>
        static Color Unpack(int v)
        {
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f);
        }

        // ZRoutedRpc.instance can be recreated between joins, so registering again on a fresh
        // instance keeps this working.
        static void Register()
        {
            // Returns early when there is no session or when the current instance already has the
            // handler, so every Send can call this cheaply.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float, int>(Rpc,
                (sender, cue, at, dir, size, data) =>
                {
                    // Own echoes still reach Show but are not counted, so Received reflects only
                    // traffic from other peers.
                    if (sender != ZRoutedRpc.instance.m_id) Received++;
                    // The cue integer is cast unchecked here; Show rejects values outside
                    // 0..Count-1.
                    Show((Cue)cue, at, dir, size, data);
                });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// The family's integer value becomes the payload, and Show converts it back with ColourOf.
        /// </summary>
        public static void Play(Cue cue, Vector3 at, Vector3 dir, float size, MeadJarl.Family fam)
        {
            Send(cue, at, dir, size, (int)fam);
        }

        // Everyone, including here. Falls back to doing it locally when there is no
        // network session at all.
        static void Send(Cue cue, Vector3 at, Vector3 dir, float size, int data)
        {
            // Registering before invoking ensures the echo back to this client finds a handler,
            // even on the first cue after a fresh instance appears.
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, (int)cue, at, dir, size, data);
            else
                Show(cue, at, dir, size, data);
        }

        /// <summary>
        /// Uses the right-hand bone when visible equipment has one, otherwise the body centre, then
        /// moves 0.2 units along the player's facing. A null player gives the world origin.
        /// </summary>
        public static Vector3 Hand(Player p)
        {
            if (p == null) return Vector3.zero;
            var rh = p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
            return (rh != null ? rh.position : p.GetCenterPoint()) + p.transform.forward * 0.2f;
        }

        // ---------------------------------------------------------------- playing a cue

        static void Show(Cue cue, Vector3 at, Vector3 dir, float size, int data)
        {
            // the mist carries a colour instead of a family
            var fam = cue == Cue.Mist ? (MeadJarl.Family)(-1) : (MeadJarl.Family)data;
            // The family is worked out before this check, but it is only used after the cue is
            // known to be valid.
            if ((int)cue < 0 || (int)cue >= (int)Cue.Count) return;
            // Headless processes draw nothing, so they return before touching counters, the dedupe
            // state or any objects.
            if (Env.Headless) return;

            // hearing range is the distance to this client's camera
            var cam = GameCamera.instance;
            // Compared squared to avoid a square root. With fx.audible at 40, anything farther
            // than 1600 in squared distance is dropped. Without a camera, no range check is made.
            float audible = Tunables.Of("fx.audible");
            if (cam != null && (cam.transform.position - at).sqrMagnitude > audible * audible) return;
            int ci = (int)cue;
            // Sub-metre repeats of the same cue within the repeat window collapse into one.
            if (cue != Cue.Shatter && cue != Cue.Brew && cue != Cue.Throw && cue != Cue.Mist
                && lastAt.TryGetValue(ci, out float t0)
                && Time.time - t0 < Mathf.Max(0.15f, Tunables.Of("fx.repeat"))
                && (lastPos[ci] - at).sqrMagnitude < 1f) return;
            // Reached only by cues that are shown, so a dropped repeat does not restart the
            // window. Thrown, shattered, brewed and mist cues bypass the check but still record
            // their time and position. Example: two Take cues 0.1 s and 0.5 m apart with fx.repeat
            // at 0.1 use a window of max(0.15, 0.1) = 0.15, so the second one is dropped.
            lastAt[ci] = Time.time; lastPos[ci] = at;

            // Counted before anything is drawn, so this number also includes cues whose glow
            // material or prefabs turn out to be missing.
            Shown[(int)cue]++;
            var seen = Seen[(int)cue];
            Color col = ColourOf(fam);
            Vector3 up = Vector3.up;
            // A zero direction points Shatter's sparks straight up instead of producing NaN from
            // normalizing.
            Vector3 fwd = dir.sqrMagnitude > 0.0001f ? dir.normalized : up;

            // This procedural layer uses the family colour unless a case picks a fixed one. Throw
            // has no case here and only plays its recipe sounds.
            switch (cue)
            {
                case Cue.AuraEnter:
                    // Burst arguments are core radius, spark count, aim, top speed and gravity. A
                    // negative gravity, as here, lets the sparks float upward.
                    Burst(at, col, 0.34f, 8, up, 1.2f, -0.2f);
                    Halo(at, Honey, 0.8f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;
                case Cue.Take:
                    Burst(at, col, 0.18f, 6, up, 1.4f, 0.35f);
                    seen.Add("PT_MeadFlash");
                    break;

                case Cue.Shatter:
                    // Offset 5 cm along the throw so the sparks spray forward from the impact
                    // instead of straight up.
                    Burst(at + fwd * 0.05f, col, 0.30f, 16, fwd, 3.2f, 0.9f);
                    Burst(at, Honey, 0.12f, 8, up, 2.2f, 1.2f);
                    seen.Add("PT_MeadFlash");
                    break;

                case Cue.Brew:
                    // The same clamped size drives three grounded rings: full, 85% and 55% of it.
                    // For example, size 20 becomes 12, 10.2 and 6.6.
                    Ring.Make(Ground(at), Honey, Mathf.Clamp(size, 0.5f,12f), 0.9f);
                    Ring.Make(Ground(at), Honey, Mathf.Clamp(size, 0.5f,12f) * 0.85f, 0.7f);
                    Ring.Make(Ground(at), Venom, Mathf.Clamp(size, 0.5f,12f) * 0.55f, 0.6f);
                    Burst(at + up * 0.35f, Honey, 0.8f, 26, up, 4f, 1f);
                    Burst(at + up * 0.2f,  Venom, 0.24f, 8, up, 1.8f, 0.4f);
                    Glow(at + up * 0.6f, Honey, 7f, 3.2f, 0.6f);
                    seen.Add("PT_MeadRing"); seen.Add("PT_MeadFlash");
                    break;

                case Cue.Gift:
                    Burst(at, Gold, 0.32f, 14, up, 1.7f, -0.25f);
                    Burst(at + up * 0.45f, col, 0.14f, 8, up, 1.1f, -0.35f);
                    Halo(at, Gold, 0.9f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;
                case Cue.LastDrop:
                    // The only burst aimed downward, so its sparks drip from the point.
                    Burst(at, Honey, 0.4f, 12, Vector3.down, 1.4f, 0.8f);
                    Halo(at, Honey, 1.1f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;

                case Cue.Blend:
                    Burst(at, col, 0.16f, 6, up, 1.5f, 0.35f);
                    Burst(at, Honey, 0.08f, 4, up, 1f, 0.35f);
                    seen.Add("PT_MeadFlash");
                    break;

                case Cue.BlendFull:
                    Burst(at, col, 0.22f, 10, up, 2f, 0.35f);
                    Burst(at, Gold, 0.12f, 6, up, 1.4f, 0.35f);
                    Ring.Make(at, Gold, 0.55f, 0.4f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;

                case Cue.Revel:
                    Burst(at, Honey, 0.45f, 14, up, 2f, 0.35f);
                    Halo(at, Gold, 1.4f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;

                case Cue.Toast:
                    // The ring is clamped between 1 and 20 and snapped to the ground, while the
                    // burst sits 1.4 units above the given point.
                    Ring.Make(Ground(at), Gold, Mathf.Clamp(size, 1f, 20f), 0.9f);
                    Burst(at + up * 1.4f, Gold, 0.22f, 10, up, 1.4f, -0.2f);
                    seen.Add("PT_MeadRing"); seen.Add("PT_MeadFlash");
                    break;

                case Cue.Feast:
                    // Uses a fixed palette entry, so every Feast looks the same whatever family
                    // was sent.
                    Burst(at, FamilyColour[1], 0.36f, 10, up, 1.3f, -0.1f);
                    Halo(at, Honey, 0.9f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;

                case Cue.BarrelFill:
                case Cue.BarrelEmpty:
                    Burst(at, col, 0.22f, 8, up, 1.2f, 0.35f);
                    seen.Add("PT_MeadFlash");
                    break;

                case Cue.Aged:
                    Burst(at, Gold, 0.4f, 12, up, 1.5f, -0.25f);
                    Burst(at, col, 0.16f, 6, up, 1f, 0.35f);
                    Halo(at, Gold, 1.0f);
                    seen.Add("PT_MeadFlash"); seen.Add("PT_MeadRing");
                    break;

                case Cue.Mist:
                    // Overwriting col makes the recipe pass below tint the mist prefabs with the
                    // sent colour as well.
                    var col2 = Unpack(data); col = col2; LastMistColour = col2;
                    Cloud(at, col2, Mathf.Clamp(size, 0.6f, 6f));
                    seen.Add("PT_MeadMist");
                    break;
            }

            Recipe r;
            // Every cue listed in the table has an entry, so this return is reached only for cues
            // added to the enum without a recipe.
            if (!recipes.TryGetValue(cue, out r)) return;

            // Prefabs face the cue direction. With no direction they keep the prefab's own
            // orientation.
            Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;

            // For each step, the first name whose prefab resolves is spawned and the inner loop
            // breaks. If spawning that prefab returns null, the step ends without trying its later
            // alternatives.
            foreach (var step in r.Steps)
            {
                foreach (var name in step)
                {
                    var prefab = WaveFx.Resolve(name);
                    if (prefab == null) continue;
                    // Splash and poison-blob effects are always spawned upright, ignoring the
                    // direction.
                    var go = Fx.Local(prefab, at,
                                      name.StartsWith("vfx_BombBlob") || name.StartsWith("vfx_MeadSplash")
                                          ? Quaternion.identity : rot, null);
                    if (go == null) break;

                    // Only Brew and Mist effects grow with size. A Brew of size 3.3 gives 3.3/1.1
                    // = 3. A Mist of size 6 clamps 5.45 down to 5, then times Scale 0.6 gives 3.
                    // Sounds keep just the recipe Scale.
                    float scale = r.Scale * ((cue == Cue.Brew || cue == Cue.Mist) && name.StartsWith("vfx_")
                                                 ? Mathf.Clamp(size / 1.1f, 1f, 5f) : 1f);

                    // Sounds are never tinted.
                    Color? tint = cue == Cue.Mist ? col : r.Tint;
                    // Mist always tints, with its own colour; other cues tint only when their
                    // recipe sets Tint.
                    if (tint.HasValue && !name.StartsWith("sfx_"))
                        Smite.Tint(go, tint.Value);
                    // Mist effects are silenced. Their Volume is 1, so the volume pass below never
                    // undoes this.
                    if (cue == Cue.Mist)
                        foreach (var s in go.GetComponentsInChildren<ZSFX>(true)) s.SetVolumeModifier(0f);
                    // Scaling the transform alone would not resize the particles. Hierarchy
                    // scaling mode makes every child system follow the new scale.
                    if (!Mathf.Approximately(scale, 1f))
                    {
                        go.transform.localScale *= scale;
                        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }

                    if (!Mathf.Approximately(r.Volume, 1f))
                        foreach (var s in go.GetComponentsInChildren<ZSFX>(true)) s.SetVolumeModifier(r.Volume);

                    // Records the name actually chosen, so the set shows which alternative
                    // resolved on this client.
                    seen.Add(name);
                    // Each spawned prefab lives six seconds, whatever its own duration.
                    UnityEngine.Object.Destroy(go, 6f);
                    break;
                }
            }
        }

        // ---------------------------------------------------------------- ground for rings
        //
        // Sits a position on the ground when the ground is close below or above it.
        static Vector3 Ground(Vector3 at)
        {
            // Example: at y=10 with ground at 9, the gap is 1, which is under 1.5, so the point
            // drops to y=9.08. At y=12 the gap is 3, so it only lifts by 0.05. Points up to 0.5
            // below the ground are raised onto it.
            var zs = ZoneSystem.instance;
            float h;
            if (zs != null && zs.GetGroundHeight(at, out h) && at.y - h < 1.5f && at.y - h > -0.5f)
                return new Vector3(at.x, h + 0.08f, at.z);
            return at + Vector3.up * 0.05f;
        }

        // ---------------------------------------------------------------- held vessel

        // A copy of the item prefab's visible meshes, without colliders, trailing a ribbon in
        // the family's colour.
        public static GameObject FlightModel(string prefab, global::PassiveTree.MeadJarl.Family fam)
        {
            // Headless processes get null, so callers must handle a missing model.
            if (Env.Headless) return null;
            // A missing item database or unknown item leaves an empty object, and that falls
            // through to the fallback flash.
            var src = ObjectDB.instance?.GetItemPrefab(prefab);
            var go = new GameObject("PT_MeadBottle");
            if (src != null)
            {
                // Meshes are laid out relative to the "attach" child when the prefab has one,
                // otherwise relative to the prefab root.
                var at = src.transform.Find("attach") ?? src.transform;
                foreach (var f in at.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = f.GetComponent<MeshRenderer>();
                    if (mr == null || f.sharedMesh == null) continue;
                    // Skipping the lower detail levels keeps a single copy of each mesh instead of
                    // overlapping versions.
                    if (f.name.Contains("LOD1") || f.name.Contains("LOD2")) continue;
                    var part = new GameObject("m");
                    part.transform.SetParent(go.transform, false);
                    // The position and rotation are expressed in the attach transform's frame, so
                    // the copy keeps its layout around the point where the item is held. The world
                    // scale becomes the part's local scale.
                    part.transform.localPosition = Quaternion.Inverse(at.rotation) * (f.transform.position - at.position);
                    part.transform.localRotation = Quaternion.Inverse(at.rotation) * f.transform.rotation;
                    part.transform.localScale = f.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                    var m = (Renderer)part.AddComponent<MeshRenderer>();
                    m.sharedMaterials = mr.sharedMaterials;
                    m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            // No mesh found: fall back to a small flash so the cue is never nothing.
            if (go.transform.childCount == 0)
            {
                // A zero-spark burst still gives the core flash and the fading light. It is made
                // once the caller has placed the vessel, so it appears where the vessel is.
                go.AddComponent<FallbackFlash>().Col = ColourOf(fam);
            }
            // The trail is added only when the glow material loads. It uses the soft line material
            // when that can be built, otherwise the glow material itself.
            var mat = InfusionLook.Glow();
            if (mat != null)
            {
                var tr = go.AddComponent<TrailRenderer>();
                tr.time = 0.22f; tr.minVertexDistance = 0.05f;
                tr.startWidth = 0.07f; tr.endWidth = 0f;
                var c = ColourOf(fam);
                tr.startColor = new Color(c.r, c.g, c.b, 0.55f);
                tr.endColor = new Color(c.r, c.g, c.b, 0f);
                tr.sharedMaterial = Ring.LineMat() ?? mat;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
            }
            // The model removes itself after six seconds even if the caller still holds it.
            UnityEngine.Object.Destroy(go, 6f);
            return go;
        }

        /// <summary>
        /// Col must be set right after AddComponent. Start runs on a later frame, when the colour
        /// and the caller's position are both in place.
        /// </summary>
        sealed class FallbackFlash : MonoBehaviour
        {
            public Color Col;
            /// <summary>
            /// Zero sparks makes Burst skip the spark system, and zero speed leaves just the core
            /// and the light.
            /// </summary>
            void Start() { Burst(transform.position, Col, 0.10f, 0, Vector3.up, 0f, 0.35f); }
        }

        // ---------------------------------------------------------------- primitives

        static void Halo(Vector3 at, Color c, float radius)
        {
            // The rings sit on the ground, but the glow stays at the original point.
            var g = Ground(at);
            // Example: radius 0.8 becomes 1.08, giving rings of 1.08, about 0.67 and about 0.32,
            // with the middle ring lightened towards white.
            radius *= 1.35f;
            Ring.Make(g, c,                                               radius,        0.8f);
            Ring.Make(g, Color.Lerp(c, Color.white, 0.35f),              radius * 0.62f, 0.6f);
            Ring.Make(g, c,                                              radius * 0.3f,  0.45f);
            Glow(at, c, 5.5f, 3.2f, 0.65f);
        }

        static void Glow(Vector3 at, Color c, float range, float intensity, float seconds)
        {
            var go = new GameObject("PT_MeadGlow") { transform = { position = at } };
            var lt = go.AddComponent<Light>();
            lt.type = LightType.Point; lt.shadows = LightShadows.None;
            lt.color = c; lt.range = range; lt.intensity = intensity;
            // Fade rather than vanish.
            go.AddComponent<Fade>().Set(lt, seconds);
            // Outlives the fade by 0.2 s, so the light reaches zero before the object is removed.
            UnityEngine.Object.Destroy(go, seconds + 0.2f);
        }

        /// <summary>
        /// Fades a light linearly from its intensity at Set time down to zero over the given
        /// seconds. Halfway through, it is at half intensity.
        /// </summary>
        sealed class Fade : MonoBehaviour
        {
            Light light; float from, born, life;
            /// <summary>
            /// Captures the current intensity as the starting point, so the caller must set the
            /// intensity before calling this. Until Set runs, Update does nothing.
            /// </summary>
            public void Set(Light l, float seconds) { light = l; from = l.intensity; born = Time.time; life = seconds; }
            void Update()
            {
                if (light != null) light.intensity = from * Mathf.Clamp01(1f - (Time.time - born) / life);
            }
        }

        // One burst = stretched sparks along their velocity, a billboard core that shrinks
        // and fades over its life, and a short fading point light.
        static void Burst(Vector3 at, Color col, float radius, int sparks, Vector3 aim,
                          float speed, float gravity = 0.35f)
        {
            // Nothing is drawn without the glow material, which also leaves FallbackFlash empty.
            var mat = InfusionLook.Glow();
            if (mat == null) return;
            var go = new GameObject("PT_MeadFlash") { transform = { position = at } };
            // The spark cone opens along the object's forward axis, so this rotation aims the
            // spray. A zero aim falls back to up.
            go.transform.rotation = Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim : Vector3.up);

            // A white gradient with alpha going from 1 to 0 keeps each particle's start colour
            // while fading it out over its life.
            var grey = new Gradient();
            grey.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });

            if (sparks > 0)
            {
                var sp = go.AddComponent<ParticleSystem>();
                // Unity rejects changes to duration while a system is playing, so the system is
                // stopped and cleared before it is configured.
                sp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var sm = sp.main;
                sm.loop = false; sm.duration = 0.1f; sm.playOnAwake = false;
                sm.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.55f);
                sm.startSpeed    = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
                sm.startSize     = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
                sm.startColor    = new Color(col.r, col.g, col.b, 1f);
                sm.gravityModifier = gravity;
                // One burst of exactly the spark count is emitted, so one slot of headroom is
                // enough.
                sm.maxParticles  = sparks + 1;
                // World simulation leaves the sparks where they were emitted, independent of the
                // parent object.
                sm.simulationSpace = ParticleSystemSimulationSpace.World;
                var se = sp.emission;
                se.rateOverTime = 0f;
                se.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)sparks) });
                var shp = sp.shape;
                shp.enabled = true; shp.shapeType = ParticleSystemShapeType.Cone;
                shp.angle = 50f; shp.radius = 0.03f;
                var col_ = sp.colorOverLifetime;
                col_.enabled = true; col_.color = new ParticleSystem.MinMaxGradient(grey);
                var spr = go.GetComponent<ParticleSystemRenderer>();
                spr.renderMode = ParticleSystemRenderMode.Stretch;
                // Stretch mode draws each spark as a streak along its velocity, so faster sparks
                // leave longer lines.
                spr.velocityScale = 0.07f; spr.lengthScale = 2.2f;
                spr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                spr.receiveShadows = false;
                spr.sharedMaterial = mat;
                sp.Play();
            }

            var co = new GameObject("PT_MeadCore");
            co.transform.SetParent(go.transform, false);
            var cp = co.AddComponent<ParticleSystem>();
            cp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var cm = cp.main;
            cm.loop = false; cm.duration = 0.1f; cm.playOnAwake = false;
            cm.startLifetime = 0.32f;
            cm.startSpeed    = 0f;
            // One billboard with a diameter of twice the radius that shrinks to a quarter over
            // 0.32 s. A radius of 0.3 goes from 0.6 down to 0.15.
            cm.startSize     = radius * 2f;
            cm.maxParticles  = 1;
            cm.startColor = new Color(col.r, col.g, col.b, 0.75f);
            cm.simulationSpace = ParticleSystemSimulationSpace.World;
            var ce = cp.emission;
            ce.rateOverTime = 0f;
            ce.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            var ch = cp.shape; ch.enabled = false;
            var cs = cp.sizeOverLifetime; cs.enabled = true;
            cs.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.25f));
            var cco = cp.colorOverLifetime; cco.enabled = true;
            cco.color = new ParticleSystem.MinMaxGradient(grey);
            var cr = co.GetComponent<ParticleSystemRenderer>();
            cr.renderMode = ParticleSystemRenderMode.Billboard;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.receiveShadows = false;
            cr.sharedMaterial = mat;
            cp.Play();

            var lg = new GameObject("PT_MeadLight"); lg.transform.SetParent(go.transform, false);
            var lt = lg.AddComponent<Light>();
            lt.type = LightType.Point; lt.shadows = LightShadows.None; lt.color = col;
            // Example: radius 0.12 gives 0.72, which is raised to 1.2; radius 0.8 gives 4.8, which
            // is capped at 4.5.
            lt.range = Mathf.Clamp(radius * 6f, 1.2f, 4.5f); lt.intensity = 1.6f;
            lg.AddComponent<Fade>().Set(lt, 0.35f);

            // 1.2 s covers the longest spark life of 0.55 s and the 0.35 s light fade.
            UnityEngine.Object.Destroy(go, 1.2f);
        }

        // A soft cloud of billboard puffs that drift out, grow and fade.
        static void Cloud(Vector3 at, Color col, float radius)
        {
            // Draws nothing without the glow material. Twelve puffs burst at once, within a cap of
            // 14.
            var mat = InfusionLook.Glow();
            if (mat == null) return;
            var go = new GameObject("PT_MeadMist");
            go.transform.position = at + Vector3.up * 0.25f;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = false; m.duration = 0.2f; m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
            // Speed, size, spread and velocity limit all scale with radius. At radius 2, puffs
            // leave at 0.5 to 1.2, are 1.4 to 2.6 wide, and are capped at 0.8.
            m.startSpeed    = new ParticleSystem.MinMaxCurve(radius * 0.25f, radius * 0.6f);
            m.startSize     = new ParticleSystem.MinMaxCurve(radius * 0.7f, radius * 1.3f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor    = new Color(col.r, col.g, col.b, 0.32f);
            // a gentle fall as the mist thins
            m.gravityModifier = new ParticleSystem.MinMaxCurve(-0.03f);
            m.maxParticles = 14;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission;
            e.rateOverTime = 0f; e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)12) });
            var sh = ps.shape;
            sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Hemisphere;
            // Keeps a minimum spread of 0.2 so small clouds don't start as a single point.
            sh.radius = Mathf.Max(0.2f, radius * 0.35f);
            var vl = ps.limitVelocityOverLifetime; vl.enabled = true;
            vl.limit = new ParticleSystem.MinMaxCurve(radius * 0.4f); vl.dampen = 0.25f;
            var ss = ps.sizeOverLifetime; ss.enabled = true;
            ss.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.5f));
            // The alpha ramps in over the first 15% of each puff's life, eases to 0.6 by 60%, and
            // reaches zero at the end, on top of the 0.32 start alpha.
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
            var co2 = ps.colorOverLifetime; co2.enabled = true; co2.color = new ParticleSystem.MinMaxGradient(grad);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            r.sharedMaterial = mat;
            ps.Play();
            // Three seconds covers the 0.2 s emission plus the longest puff life of 2.2 s.
            UnityEngine.Object.Destroy(go, 3f);
        }

        // ---------------------------------------------------------------- ring

        sealed class Ring : MonoBehaviour
        {
            LineRenderer line;
            Color col; float radius, born, life;
            /// <summary>
            /// Built once and shared by every ring and by the trails from FlightModel.
            /// </summary>
            static Material lineMat;

            // The glow material with a generated texture that is soft across the line's width.
            public static Material LineMat()
            {
                if (lineMat != null) return lineMat;
                var src = InfusionLook.Glow();
                if (src == null) return null;
                // Four columns by 32 rows. The rows run across the line's width, so only the
                // vertical profile matters.
                var t = new Texture2D(4, 32, TextureFormat.RGBA32, false) { name = "PT_MeadLine" };
                t.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[32 * 4];
                for (int y = 0; y < 32; y++)
                {
                    // soft edges on both sides; never hard-clip the ribbon
                    float d = Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);
                    // The value falls off linearly from the centre and is then smoothed. The edge
                    // row gives about 0.003, which becomes byte 0, and the centre rows give about
                    // 0.997, which becomes 254.
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);
                    byte v = (byte)(a * 255f);
                    for (int x = 0; x < 4; x++) px[y * 4 + x] = new Color32(v, v, v, v);
                }
                // Built without mipmaps and marked unreadable once uploaded.
                t.SetPixels32(px); t.Apply(false, true);
                // Marked to survive scene loads, matching the static cache that holds the
                // material.
                UnityEngine.Object.DontDestroyOnLoad(t);
                lineMat = new Material(src) { name = "PT_MeadLine", mainTexture = t };
                // Sets the texture under whichever of the two common main-texture property names
                // the source shader has.
                foreach (var prop in new[] { "_MainTex", "_BaseMap" })
                    if (lineMat.HasProperty(prop)) lineMat.SetTexture(prop, t);
                UnityEngine.Object.DontDestroyOnLoad(lineMat);
                return lineMat;
            }

            public static void Make(Vector3 at, Color c, float r, float seconds)
            {
                var mat = LineMat();
                if (mat == null) return;
                var go = new GameObject("PT_MeadRing");
                var ring = go.AddComponent<Ring>();
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true; lr.loop = true;
                lr.positionCount = Points; lr.alignment = LineAlignment.View;
                // The width stays between 0.11 and 0.2. A radius of 1 gets 0.11 and a radius of 10
                // gets 0.2.
                lr.widthMultiplier = Mathf.Clamp(r * 0.05f, 0.11f, 0.10f * 2f);
                lr.numCapVertices = 0;
                lr.sharedMaterial = mat; lr.textureMode = LineTextureMode.Stretch;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // The centre must be set before the first Step, which reads it.
                ring.line = lr; ring.col = c; ring.radius = r; ring.born = Time.time; ring.centre = at;
                // Lifetimes under 0.2 s are raised to keep Step's division and the animation
                // meaningful.
                ring.life = Mathf.Max(0.2f, seconds);
                // Runs once right away so the ring has valid positions on its first rendered
                // frame, before any Update.
                ring.Step();
                UnityEngine.Object.Destroy(go, ring.life + 0.1f);
            }

            const int Points = 56;
            Vector3 centre;
            void Update() { Step(); }
            void Step()
            {
                float t = Mathf.Clamp01((Time.time - born) / life);
                // Eases out from 30% of the radius to the full radius. At t=0.5 the factor is
                // 0.75, giving 0.825 of the radius, while the alpha below is 0.9 × 0.75 = 0.675.
                float rr = Mathf.Lerp(radius * 0.3f, radius, 1f - (1f - t) * (1f - t));
                for (int i = 0; i < Points; i++)
                {
                    // 56 evenly spaced points in the horizontal plane, and the line's loop setting
                    // closes the circle.
                    float a = i * Mathf.PI * 2f / Points;
                    line.SetPosition(i, centre + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr));
                }
                var c = new Color(col.r, col.g, col.b, 0.9f * (1f - t * t));
                line.startColor = c; line.endColor = c;
            }
        }
        // ---------------------------------------------------------------- lifecycle

        // Registers the RPC and pre-warms the cue prefabs once the local player spawns.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Prewarm
        {
            /// <summary>
            /// Always true, so the patch is always applied.
            /// </summary>
            static bool Prepare() { return true; }
            static void Postfix(Player __instance)
            {
                // Other players spawning on this client must not trigger registration or
                // pre-warming.
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                Register();
                try
                {
                    var pool = new List<GameObject>();
                    // Adds the first resolvable name from each step, the same choice Show makes,
                    // so the prefabs pre-warmed are the ones that will be spawned.
                    foreach (var kv in recipes)
                        foreach (var step in kv.Value.Steps)
                            foreach (var name in step)
                            {
                                var pfb = WaveFx.Resolve(name);
                                if (pfb != null) { pool.Add(pfb); break; }
                            }
                    // Failures only log a warning, so a problem here never interrupts the player's
                    // spawn.
                    Fx.Prewarm(pool);
                    InfusionLook.Glow();
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[MeadJarlFx] prewarm: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class HookNet
        {
            static bool Prepare() { return true; }
            /// <summary>
            /// A new network object may come with a new routed-RPC instance. Clearing this makes
            /// the next Register bind to it.
            /// </summary>
            static void Postfix() { registered = null; }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class HookGame
        {
            static bool Prepare() { return true; }
            static void Postfix()
            {
                // Clears the registration first so it is forced onto the current instance even if
                // the reference happens to match.
                registered = null;
                Register();
            }
        }
    }
}
