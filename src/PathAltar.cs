/*
 * Keeps one oath witness standing near the start temple and lets the local player swear or break a
 * tree oath at it. On the server, a per-frame Game.Update hook runs a periodic ZDO sweep. When
 * that sweep finds no witness within 40 units of the temple, it creates a persistent ZDO for the
 * prefab built in the ZNetScene.Awake hook. A separate host-player hook moves already placed
 * witnesses once, tracked by two global keys. On a client that is not the server, a two-second
 * hook spawns a local Altar with no network view after 15 seconds near the temple without a
 * networked witness, and drops it when one appears or the player leaves. Each Altar builds its
 * body from a stripped, re-textured copy of the "odin" prefab kept under an inactive shelf object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>
    /// The Oath Witness, the world-spawning witness of Path of Selnotix.
    /// One stands beside the Star Temple: Odin, stripped of his behaviour
    /// and draped in the gold of the tree window's artwork, with an idle
    /// animation that makes it a witness rather than a statue.
    ///
    /// The server places a persistent networked witness the first time
    /// someone arrives near the Temple. A client that sees no networked
    /// witness there after a while builds a local one with no network view,
    /// so the witness is always there to swear or break an oath.
    /// </summary>
    public static class PathAltar
    {
        /// <summary>
        /// Its stable hash is the prefab id Check writes into new ZDOs, and Register gives the
        /// prefab object this same name.
        /// </summary>
        public const string Name = "pov_path_altar";
        /// <summary>
        /// Global key set once a witness is known at the temple, whether found by a sweep or
        /// created by Check; Place moves witnesses only after it is set.
        /// </summary>
        private const string PlacedKey = "pt_path_altar";

        /// <summary>Coins taken for breaking an oath.</summary>
        public const int Cost = 500;

        /// <summary>
        /// Multiplying by 2.2 lifts the colour to about (2.2, 1.72, 0.17), past 1, so it works as
        /// an emission strength rather than a plain tint.
        /// </summary>
        private static readonly Color Gold = new Color(1.00f, 0.78f, 0.075f) * 2.2f;
        /// <summary>
        /// The networked prefab built by Register; Ready, StandInStep and Place all do nothing
        /// while it is null.
        /// </summary>
        private static GameObject prefab;

        /// <summary>
        /// Where the placed witness stands, relative to the start temple.
        /// </summary>
        private static readonly Vector3 Offset = new Vector3(3.6f, 0f, 5.4f);
        /// <summary>
        /// Built lazily by Shelf and kept across scene loads.
        /// </summary>
        static Transform shelf;

        /// <summary>The fader altar's look, stripped to a template.</summary>
        static GameObject fader;
        /// <summary>
        /// Set before the search, so the fader lookup runs at most once even when it finds nothing;
        /// while ZoneSystem is missing it stays false and a later call retries.
        /// </summary>
        static bool faderLooked;

        /// <summary>
        /// Cached witness template from WitnessLook, with the same one-shot flag pattern as the
        /// fader.
        /// </summary>
        static GameObject look;
        static bool looked;

        /// <summary>
        /// Builds the stand's look template once: the "offeraltar_fader" child of the FaderLocation
        /// prefab, stripped, or else a runed or oak table. Place hands it to
        /// RoofSweep.LooksUnderARoof before moving a witness.
        /// </summary>
        internal static GameObject Look()
        {
            if (faderLooked) return fader;
            var z = ZoneSystem.instance;
            if (z == null || z.m_locations == null) return null;
            faderLooked = true;
            try
            {
                foreach (var loc in z.m_locations)
                {
                    // Only the first location with this prefab name is examined; both exits below
                    // end the loop whether or not its altar was found.
                    if (loc == null || loc.m_prefabName != "FaderLocation") continue;
                    // The location prefab is loaded before Asset is read, so Asset refers to the
                    // loaded object.
                    loc.m_prefab.Load();
                    var root = loc.m_prefab.Asset;
                    var altar = root != null ? Find(root.transform, "offeraltar_fader") : null;
                    if (altar == null) break;
                    // Parenting the copy under the inactive shelf keeps it out of the visible
                    // world.
                    fader = Strip(UnityEngine.Object.Instantiate(altar.gameObject, Shelf()));
                    break;
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[PathAltar] fader altar: " + e.Message); }

            // Never null if the world has a table at all.
            if (fader == null)
            {
                var table = ZNetScene.instance?.GetPrefab("piece_table_runed")
                         ?? ZNetScene.instance?.GetPrefab("piece_table_oak");
                if (table != null)
                    fader = Strip(UnityEngine.Object.Instantiate(table, Shelf()));
            }
            // Zeroing the local pose makes every later copy sit at its parent's origin.
            if (fader != null)
            {
                fader.name = "PT_PathAltar_Look";
                fader.transform.localPosition = Vector3.zero;
                fader.transform.localRotation = Quaternion.identity;
            }
            return fader;
        }

        /// <summary>
        /// Depth-first search that tests the node itself before its children and returns the first
        /// whose name starts with prefix, compared ordinally; null when nothing matches.
        /// </summary>
        static Transform Find(Transform t, string prefix)
        {
            if (t.name.StartsWith(prefix, StringComparison.Ordinal)) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = Find(t.GetChild(i), prefix);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>The witness's look: Odin, set down to be seen.</summary>
        internal static GameObject WitnessLook()
        {
            if (looked) return look;
            // Returning before looked is set lets a call made before ZNetScene exists try again
            // later.
            var z = ZNetScene.instance; if (z == null) return null;
            looked = true;

            try
            {
                var odin = z.GetPrefab("odin");
                if (odin != null)
                {
                    // Instantiated under the inactive shelf, the copy's components never run Awake
                    // before Strip removes them.
                    look = Strip(UnityEngine.Object.Instantiate(odin, Shelf()));
                    // Robe runs after Strip, so only the look's renderers are left to dress.
                    Robe(look);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[OathWitness] odin: " + e.Message); look = null; }

            // Anything that fails still shows a table rather than nothing.
            if (look == null)
            {
                var plain = z.GetPrefab("piece_table_runed") ?? z.GetPrefab("piece_table_oak");
                if (plain != null) look = Strip(UnityEngine.Object.Instantiate(plain, Shelf()));
                // This warning is logged whenever the odin copy failed, even when neither table
                // exists and look stays null.
                Plugin.Log?.LogWarning("[OathWitness] odin not found - the runed table stands in");
            }
            if (look != null)
            {
                // Altar.Start checks for this name to avoid giving a witness a second body.
                look.name = LookName;
                look.transform.localPosition = Vector3.zero;
                look.transform.localRotation = Quaternion.identity;
            }
            return look;
        }

        /// <summary>
        /// One inactive, scene-persistent parent for every template and for the prefab; anything
        /// under it stays inactive in the hierarchy, so it neither shows nor updates.
        /// </summary>
        static Transform Shelf()
        {
            if (shelf == null)
            {
                var holder = new GameObject("PT_OathWitness_Template");
                holder.SetActive(false);  // a template, never a body
                UnityEngine.Object.DontDestroyOnLoad(holder);
                shelf = holder.transform;
            }
            return shelf;
        }

        /// <summary>
        /// Name of the body both on the template and on the copy each Altar makes.
        /// </summary>
        const string LookName = "PT_OathWitness_Look";

        /// <summary>Removes the gameplay, physics and network components, leaving only the look.</summary>
        static GameObject Strip(GameObject go)
        {
            // DestroyImmediate removes each component at once, so a template copied later in the
            // same frame carries none of them; the true argument reaches inactive children too.
            foreach (var m in go.GetComponentsInChildren<Odin>(true))
                UnityEngine.Object.DestroyImmediate(m);
            foreach (var bowl in go.GetComponentsInChildren<OfferingBowl>(true))
                UnityEngine.Object.DestroyImmediate(bowl);
            foreach (var w in go.GetComponentsInChildren<WearNTear>(true))
                UnityEngine.Object.DestroyImmediate(w);
            foreach (var p in go.GetComponentsInChildren<Piece>(true))
                UnityEngine.Object.DestroyImmediate(p);
            foreach (var s in go.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(s);
            foreach (var v in go.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(v);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            return go;
        }

        /// <summary>
        /// The raiment on Odin. Every material whose name starts with "odin"
        /// is copied and given the witness textures; the eye only glows gold.
        /// Copies are used because changing a shared material would change
        /// Odin wherever else he stands in the world.
        /// </summary>
        static void Robe(GameObject go)
        {
            if (Env.Headless) return;  // no textures, and the renderer does not exist
            var albedo = Texture("oath-witness-albedo", false);
            var emission = Texture("oath-witness-emission", true);
            if (albedo == null) return;  // absent beats a grey stand-in

            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particles keep their own materials.
                if (r is ParticleSystemRenderer) continue;
                // The array from sharedMaterials is edited in place and only takes effect when
                // assigned back below.
                var mats = r.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null || !m.name.StartsWith("odin", StringComparison.Ordinal)) continue;
                    // Each matching material is copied and the copy renamed, leaving the original
                    // untouched.
                    var c = new Material(m) { name = "PT_OathWitness_" + m.name };

                    // Eye materials also pass the "odin" filter above; they keep their own texture
                    // and only get the gold emission colour.
                    if (m.name.StartsWith("odin_eye", StringComparison.Ordinal))
                    {
                        c.SetColor("_EmissionColor", Gold);
                    }
                    else
                    {
                        c.SetTexture("_MainTex", albedo);
                        // A white tint lets the albedo texture show with its own colours.
                        if (c.HasProperty("_Color")) c.color = Color.white;
                        // Without the emission texture the body still gets its albedo but no glow.
                        if (emission != null)
                        {
                            c.SetTexture("_EmissionMap", emission);
                            c.SetColor("_EmissionColor", Gold);
                            // Unity's standard-style shaders skip emission unless this keyword is
                            // on.
                            c.EnableKeyword("_EMISSION");
                            c.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                    }
                    // The copies persist across scene loads, like the templates that use them.
                    UnityEngine.Object.DontDestroyOnLoad(c);
                    mats[i] = c;
                    touched = true;
                }
                if (touched) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Loads the embedded PNG "PassiveTree.model.&lt;name&gt;.png" into a mipmapped texture,
        /// read without sRGB conversion when linear is true. Returns null when the resource is
        /// missing or UiKit.LoadPng reports failure.
        /// </summary>
        static Texture2D Texture(string name, bool linear)
        {
            using (var s = typeof(PathAltar).Assembly
                .GetManifestResourceStream("PassiveTree.model." + name + ".png"))
            {
                if (s == null) { Plugin.Log?.LogWarning("[OathWitness] no texture " + name); return null; }
                var buf = new byte[s.Length];
                int at = 0, n;
                while (at < buf.Length && (n = s.Read(buf, at, buf.Length - at)) > 0) at += n;
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "PT_" + name };
                // A texture that fails to decode is destroyed rather than returned half-built.
                if (!UiKit.LoadPng(t, buf, false)) { UnityEngine.Object.Destroy(t); return null; }
                t.filterMode = FilterMode.Point;  // the model's own pixels
                t.wrapMode = TextureWrapMode.Repeat;
                UnityEngine.Object.DontDestroyOnLoad(t);
                return t;
            }
        }

        /// <summary>
        /// Called every frame by ServerPlace. While a sweep runs, it takes one Step per frame and,
        /// on the frame Step returns true, hands the found ZDOs to Check. Otherwise a new sweep
        /// starts at most every StandInWait (15) seconds of unscaled time, and only when Ready
        /// holds. Check can push that wait to 120 seconds.
        /// </summary>
        static void ServerTick()
        {
            if (sweep != null && sweep.Running)
            {
                if (sweep.Step()) Check(sweep.Found);
                return;
            }
            if (Time.unscaledTime < nextServer) return;
            // The clock moves before Ready is checked, so a server that isn't ready retries every
            // 15 seconds rather than every frame.
            nextServer = Time.unscaledTime + StandInWait;
            if (!Ready(out var zs, out _)) return;
            if (sweep == null) sweep = new ZdoSweep(Name);
            sweep.Begin();
        }

        /// <summary>
        /// True only on the server with ZoneSystem, ZDOMan, the registered prefab, at least one
        /// location instance and a known start temple; start receives the temple position.
        /// </summary>
        static bool Ready(out ZoneSystem zs, out Vector3 start)
        {
            var z = ZNet.instance; zs = ZoneSystem.instance; start = Vector3.zero;
            if (z == null || !z.IsServer() || zs == null || ZDOMan.instance == null
                || prefab == null) return false;
            return zs.m_locationInstances != null && zs.m_locationInstances.Count > 0
                && StartOf(zs, out start);
        }

        /// <summary>
        /// The ZDO sweep came back: if a witness already stands at the Temple,
        /// only the placed key is set; otherwise the server creates one.
        /// </summary>
        static void Check(List<ZDO> list)
        {
            if (!Ready(out var zs, out var start)) return;
            int id = StringExtensionMethods.GetStableHashCode(Name);
            foreach (var zdo in list)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                // Witness ZDOs 40 units or more from the temple, measured horizontally, don't
                // count as standing there.
                if (Utils.DistanceXZ(zdo.GetPosition(), start) >= 40f) continue;
                // A witness already stands there, so only the key is set, once, and the next sweep
                // waits 120 seconds.
                if (!zs.GetGlobalKey(PlacedKey)) zs.SetGlobalKey(PlacedKey);
                nextServer = Time.unscaledTime + 120f;
                return;
            }

            // No ground height is sampled here, so the witness takes the temple's own height. With
            // the temple at (100, 30, 200), pos is (103.6, 30, 205.4) and it faces along (-3.6, 0,
            // -5.4), back toward the temple.
            var pos = start + Offset; pos.y = start.y;
            var rot = Quaternion.LookRotation(new Vector3(start.x - pos.x, 0f, start.z - pos.z));

            var zdo2 = ZDOMan.instance.CreateNewZDO(pos, id);
            if (zdo2 == null) return;
            // The ZDO takes its object type from the prefab's ZNetView, and SetPrefab ties it to
            // the same id it was created with.
            zdo2.Persistent = true;
            zdo2.Type = prefab.GetComponent<ZNetView>().m_type;
            zdo2.Distant = false;
            zdo2.SetPrefab(id);
            zdo2.SetRotation(rot);
            // MovedKey too, so the new witness is not moved again.
            zs.SetGlobalKey(PlacedKey);
            zs.SetGlobalKey(MovedKey);
            Plugin.Log?.LogInfo("[OathWitness] placed by the server at " + pos);
        }

        /// <summary>
        /// The local witness decision. A stand-in stands while this client is
        /// near the Temple, is not the server, and has seen no networked
        /// witness for StandInWait seconds of being near. A networked witness
        /// that arrives later takes its place.
        /// </summary>
        internal static void StandInStep(Vector3 pos, bool isServer, bool? networked, float now)
        {
            // Passing null for networked makes NetworkedNear decide; tests can pass a value.
            // Trace: the first tick near the temple sets nearSince to 100; StandIn ticks every 2
            // seconds, so ticks at 102 to 114 wait and the tick at 116 spawns (116 - 100 >= 15).
            var z = ZNet.instance; var zs = ZoneSystem.instance;
            if (z == null || zs == null || isServer || prefab == null
                || !StartOf(zs, out var start))
            {
                // Losing a prerequisite resets the near clock, so the full wait starts again on
                // the next approach.
                DropStandIn(); nearSince = -1f; return;
            }
            if (Utils.DistanceXZ(pos, start) > StandInReach) { DropStandIn(); nearSince = -1f; return; }
            if (networked ?? NetworkedNear(start)) { DropStandIn(); return; }  // the real one wins

            if (nearSince < 0f) nearSince = now;
            if (standIn != null) return;
            if (now - nearSince < StandInWait) return;  // the server still gets its first word
            SpawnStandIn(start);
        }

        static bool NetworkedNear(Vector3 start)
        {
            foreach (var a in Altar.Live)
            {
                if (a == null || a.gameObject == standIn) continue;
                var v = a.GetComponent<ZNetView>();
                if (v != null && v.IsValid() && Utils.DistanceXZ(a.transform.position, start) < 40f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Without a known ground height it returns without spawning; nearSince stays set, so the
        /// next StandInStep tick tries again. The object carries only an Altar, with no ZNetView,
        /// so it exists on this client alone, and Altar.Start gives it its body.
        /// </summary>
        static void SpawnStandIn(Vector3 start)
        {
            var pos = start + Offset;
            if (!ZoneSystem.instance.GetGroundHeight(pos, out var h)) return;  // the floor is not up yet
            pos.y = h;
            var rot = Quaternion.LookRotation(new Vector3(start.x - pos.x, 0f, start.z - pos.z));

            var go = new GameObject("PT_OathWitness_Local");
            go.transform.SetPositionAndRotation(pos, rot);
            go.AddComponent<Altar>();
            standIn = go;
            Plugin.Log?.LogInfo("[OathWitness] no witness from the server here - a local one stands at " + pos);
        }

        /// <summary>Test harness: the stand-in, and a handle on taking it down.</summary>
        internal static GameObject StandInForTest => standIn;
        /// <summary>
        /// Exposes StartOf for tests; false when there is no ZoneSystem.
        /// </summary>
        internal static bool StartForTest(out Vector3 start)
        {
            start = Vector3.zero;
            var zs = ZoneSystem.instance;
            return zs != null && StartOf(zs, out start);
        }

        internal static void ResetStandInForTest() { DropStandIn(); nearSince = -1f; }

        static void DropStandIn()
        {
            if (standIn != null) { UnityEngine.Object.Destroy(standIn); standIn = null; }
        }

        /// <summary>The start temple's position, from its map icon or its location instance.</summary>
        static bool StartOf(ZoneSystem zs, out Vector3 start)
        {
            // The map icon is tried first; otherwise location instances are matched by prefab name
            // or by asset name, and false comes back when neither matches.
            start = Vector3.zero;
            if (zs.GetLocationIcon("StartTemple", out start)) return true;
            if (zs.m_locationInstances == null) return false;
            foreach (var inst in zs.m_locationInstances.Values)
            {
                var loc = inst.m_location;
                if (loc == null) continue;
                if (loc.m_prefabName == "StartTemple"
                    || (loc.m_prefab.IsValid && loc.m_prefab.Name == "StartTemple"))
                {
                    start = inst.m_position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// -1 means not near the temple; otherwise it holds the time passed in when the current
        /// spell near the temple began.
        /// </summary>
        static float nearSince = -1f;

        // ---- placement ----------------------------------------------------

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Register
        {
            /// <summary>
            /// The prefab object is built once, under the inactive shelf, so its ZNetView never
            /// runs Awake on the template; it is still passed to Content.Prefab on every
            /// ZNetScene.Awake.
            /// </summary>
            static void Postfix(ZNetScene __instance)
            {
                try
                {
                    if (prefab == null)
                    {
                        var go = new GameObject(Name);
                        go.transform.SetParent(Shelf(), false);
                        var view = go.AddComponent<ZNetView>();
                        view.m_persistent = true;
                        go.AddComponent<Altar>();
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[OathWitness] " + e.Message); }
            }
        }

        /// <summary>
        /// Set after Place has moved witnesses, or by Check alongside PlacedKey for a witness it
        /// created; Place stops for good once both keys are set.
        /// </summary>
        const string MovedKey = "pt_path_altar_moved1";
        /// <summary>
        /// Place's five-second clock, in Time.time.
        /// </summary>
        static float nextTry;
        /// <summary>The server's find-or-place, on its own clock and its own list.</summary>
        static float nextServer;
        /// <summary>
        /// Created on first use and reused by every later sweep.
        /// </summary>
        static ZdoSweep sweep;

        /// <summary>The stand-in's own clock.</summary>
        static float standInNext;
        static GameObject standIn;
        const float StandInReach = 70f;
        const float StandInWait = 15f;

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Place
        {
            /// <summary>
            /// Does anything only for the local player of a server, at most every 5 seconds, and
            /// only within 80 units of the temple in 3D distance.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < nextTry || prefab == null) return;
                nextTry = Time.time + 5f;

                var z = ZNet.instance; var zs = ZoneSystem.instance;
                if (z == null || !z.IsServer() || zs == null
                    || (zs.GetGlobalKey(MovedKey) && zs.GetGlobalKey(PlacedKey))) return;
                if (!StartOf(zs, out var start) || Vector3.Distance(__instance.transform.position, start) > 80f) return;

                var pos = start + Offset;
                // When the terrain height is unknown, the temple's height is used instead.
                if (zs.GetGroundHeight(pos, out var h)) pos.y = h; else pos.y = start.y;
                // Toward the temple, so the face of the stand meets you rather
                // than its back.
                var rot = Quaternion.LookRotation(new Vector3(start.x - pos.x, 0f, start.z - pos.z));

                var look = Look();
                // Each of the RoofSweep checks can return early here; the move is tried again 5
                // seconds later.
                if (look != null && RoofSweep.LooksUnderARoof(look)) return;

                if (RoofSweep.WouldMoveAPlacedAltar(zs, pos, PlacedKey)) return;

                // Only a placed witness is moved.
                if (!zs.GetGlobalKey(PlacedKey)) return;

                int moved = 0;
                foreach (var a in UnityEngine.Object.FindObjectsOfType<Altar>())
                {
                    if (Vector3.Distance(a.transform.position, start) > 30f) continue;
                    var view = a.GetComponent<ZNetView>();
                    var zdo = view != null ? view.GetZDO() : null;
                    if (zdo == null) continue;
                    // Ownership is claimed before the ZDO is written.
                    if (!view.IsOwner()) view.ClaimOwnership();
                    a.transform.SetPositionAndRotation(pos, rot);
                    // Transform and ZDO are both updated, so the move shows at once and is kept in
                    // the ZDO.
                    zdo.SetPosition(pos); zdo.SetRotation(rot);
                    moved++;
                }
                if (moved == 0) return;  // no stand stood in range: ask again later
                zs.SetGlobalKey(MovedKey);
                Plugin.Log?.LogInfo("[OathWitness] moved to " + pos + " (" + moved + ")");
            }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        static class ServerPlace
        {
            static void Postfix()
            {
                // Runs every frame; failures are reported through LogOnce under a fixed key.
                try { ServerTick(); }
                catch (Exception e) { LogOnce.Say("oath-witness", "[OathWitness] " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class StandIn
        {
            static void Postfix(Player __instance)
            {
                // Throttled to one decision every 2 seconds of Time.time, for the local player
                // only.
                if (__instance != Player.m_localPlayer || Time.time < standInNext) return;
                standInNext = Time.time + 2f;
                try
                {
                    StandInStep(__instance.transform.position,
                        ZNet.instance != null && ZNet.instance.IsServer(), null, Time.time);
                }
                catch (Exception e) { LogOnce.Say("oath-witness-local", "[OathWitness] local: " + e.Message); }
            }
        }

        /// <summary>
        /// The witness itself: hovering names it, interacting swears an oath
        /// or breaks the one sworn.
        /// </summary>
        public sealed class Altar : MonoBehaviour, Hoverable, Interactable
        {
            /// <summary>The staged look, which turns toward the player.</summary>
            Transform body;

            /// <summary>The live witnesses, used to find a networked one near the temple.</summary>
            internal static readonly List<Altar> Live = new List<Altar>();
            /// <summary>
            /// The Contains check keeps an object that is enabled again from being listed twice.
            /// </summary>
            private void OnEnable() { if (!Live.Contains(this)) Live.Add(this); }
            private void OnDisable() { Live.Remove(this); }

            /// <summary>
            /// Replaces an old table look with the witness look, at local zero.
            /// </summary>
            void Start()
            {
                // Removes an older table body named as Look's template before adding the witness
                // body.
                var old = transform.Find("PT_PathAltar_Look");
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                var src = WitnessLook();
                // No body is added when there is no template or one is already present.
                if (src == null || transform.Find(LookName) != null) return;
                var go = UnityEngine.Object.Instantiate(src, transform, false);
                go.name = LookName;
                go.SetActive(true);  // the source is an inactive template
                body = go.transform;
                // The idle animation is added only when Env.Headless is false.
                if (!Env.Headless) go.AddComponent<WitnessIdle>();
            }

            /// <summary>
            /// Faces the player - the body only: the piece itself stays where
            /// it was placed, and yaw is flattened so the body never leans.
            /// </summary>
            void Update()
            {
                // Turning is capped at 120 degrees per second, which is 2 degrees per frame at 60
                // fps. Players beyond 15 units or within 0.1 units are ignored; the near limit
                // keeps LookRotation away from a zero vector.
                var player = Player.m_localPlayer;
                if (body == null || player == null) return;
                var to = player.transform.position - body.position; to.y = 0f;
                if (to.sqrMagnitude > 15f * 15f || to.sqrMagnitude < 0.01f) return;
                body.rotation = Quaternion.RotateTowards(body.rotation,
                    Quaternion.LookRotation(to), 120f * Time.deltaTime);
            }

            public string GetHoverName() { return L.Id("ui.oath.name", "Oath Witness"); }
            public float GetHoverOffset() { return 0f; }
            /// <summary>
            /// The localized use-key prompt placed before each action line.
            /// </summary>
            static string Key => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ");

            public string GetHoverText()
            {
                // Without a chosen path the text offers swearing. With one, it offers breaking at
                // Cost coins, and warns when ascendancy nodes are still spent.
                var chosen = TreePaths.Chosen;
                if (chosen == null)
                    return GetHoverName() + "\n" + Key
                        + L.Id("ui.oath.swear", "Swear an oath");
                return GetHoverName() + "\n" + Key
                    + string.Format(L.Id("ui.oath.break", "Break the oath of {0} ({1} coins)"),
                        "<color=#" + chosen.Hex + ">" + chosen.Of + "</color>", Cost)
                    + "\n" + L.Id("ui.oath.break-hint", "All tree points come back, and you may swear a new oath")
                    + (ClassTrees.SpentNow(Player.m_localPlayer) > 0
                        ? "\n<color=#f08269>"
                          + L.Id("ui.oath.class-first", "Give back every node of your ascendancy class first")
                          + "</color>" : "");
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Held, alternate and non-local interactions are refused.
                if (hold || alt || user != Player.m_localPlayer) return false;
                var player = (Player)user;
                var chosen = TreePaths.Chosen;

                // No oath yet: the witness opens the tree for the first choice.
                if (chosen == null)
                {
                    TreeWindow.Instance?.OpenForOath();
                    return true;
                }

                // Spent class nodes block breaking before any coins are checked.
                if (ClassTrees.SpentNow(player) > 0)
                {
                    player.Message(MessageHud.MessageType.Center,
                        L.Id("ui.oath.class-first", "Give back every node of your ascendancy class first"));
                    return true;
                }

                var inv = player.GetInventory();
                // Coins are checked before anything is taken, so a failed attempt costs nothing.
                if (inv.CountItems("$item_coins") < Cost)
                {
                    player.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("ui.oath.poor", "Breaking the oath costs {0} coins"), Cost));
                    return true;
                }

                // Coins are removed only after both checks pass; progress, paths and class are
                // then reset in that order, and Progress is skipped when null.
                inv.RemoveItem("$item_coins", Cost);
                Progress.Current?.ResetForNewPath();
                TreePaths.Reset();
                ClassTrees.Forget(player);

                var vfx = WaveFx.Resolve("vfx_offering");
                if (vfx != null) UnityEngine.Object.Instantiate(vfx, transform.position + Vector3.up, Quaternion.identity);
                var sfx = WaveFx.Resolve("sfx_offering");
                if (sfx != null) UnityEngine.Object.Instantiate(sfx, transform.position, Quaternion.identity);

                var says = string.Format(
                    L.Id("ui.oath.broken", "You broke the oath of {0}. Your tree points are back - swear a new oath to choose a path."),
                    chosen.Of);
                // The extra line appears when the player has hall points or knows any hall map
                // altar.
                if (Encounters.Halls.HallsPoints.Granted(player) > 0
                    || Encounters.HallMaps.HallMapAltars.Known(player).Count > 0)
                    says += "\n" + L.Id("ui.oath.class-again",
                        "Your ascension points stay: choose a class again at the altar of halls you have won, in their lobby");
                player.Message(MessageHud.MessageType.Center, says);
                Plugin.Log?.LogInfo("[OathWitness] broke the oath of " + chosen.Key);
                TreeWindow.Instance?.Refresh();
                return true;
            }

            /// <summary>
            /// Items can't be used on the witness.
            /// </summary>
            public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        }

        /// <summary>
        /// The witness breathing and glancing around: a slight lean of the
        /// spine and arms with each breath, and a slow glance of the head.
        /// </summary>
        public sealed class WitnessIdle : MonoBehaviour
        {
            /// <summary>
            /// Periods, in seconds, of the breath and the main glance wave.
            /// </summary>
            const float Breath = 4.2f, Glance = 9.5f;
            Transform spine1, spine2, head, armL, armR;
            /// <summary>
            /// Rest local rotations, and spine2's rest scale, taken in Awake.
            /// </summary>
            Quaternion b1, b2, bh, bl, br; Vector3 s2;
            float phase;

            void Awake()
            {
                // Bones are matched by exact name; any not found stay null and are skipped later.
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    switch (t.name)
                    {
                        case "Spine1": spine1 = t; break;
                        case "Spine2": spine2 = t; break;
                        case "Head": head = t; break;
                        case "LeftArm": armL = t; break;
                        case "RightArm": armR = t; break;
                    }
                if (spine1 != null) b1 = spine1.localRotation;
                if (spine2 != null) { b2 = spine2.localRotation; s2 = spine2.localScale; }
                if (head != null) bh = head.localRotation;
                if (armL != null) bl = armL.localRotation;
                if (armR != null) br = armR.localRotation;
                // A random offset of 0 to 10 seconds keeps several witnesses from breathing in
                // step.
                phase = UnityEngine.Random.value * 10f;
            }

            void LateUpdate()
            {
                // Each bone starts from its stored rest pose and gets a small world-space rotation
                // about the witness's own axes, so nothing builds up from frame to frame. The
                // glance sum stays within ±1.35, so the head turns at most about 5.4 degrees.
                float t = Time.time + phase;
                float breath = Mathf.Sin(t * Mathf.PI * 2f / Breath);
                float glance = Mathf.Sin(t * Mathf.PI * 2f / Glance)
                    + 0.35f * Mathf.Sin(t * Mathf.PI * 2f / 4.085f);

                var x = transform.right; var y = transform.up; var z = transform.forward;
                Lean(spine1, b1, x, -0.6f * breath);
                Lean(spine2, b2, x, -1.1f * breath);
                if (spine2 != null)
                    spine2.localScale = s2 * (1f + 0.012f * (breath + 1f) * 0.5f);
                if (head != null)
                {
                    head.localRotation = bh;
                    head.rotation = Quaternion.AngleAxis(4f * glance, y) * Quaternion.AngleAxis(1.4f * breath, x) * head.rotation;
                }
                // Opposite signs make the two arms lean as mirror images.
                Lean(armL, bl, z, 1.3f * breath);
                Lean(armR, br, z, -1.3f * breath);
            }

            /// <summary>
            /// Does nothing for a missing bone; otherwise it restores the rest rotation, then turns
            /// the bone by degrees about a world axis.
            /// </summary>
            static void Lean(Transform bone, Quaternion local, Vector3 axis, float degrees)
            {
                if (bone == null) return;
                bone.localRotation = local;
                bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
            }
        }
    }
}
