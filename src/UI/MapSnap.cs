/*
 * Merges the player's own nearby map pins of the same icon kind into one aggregate pin labelled
 * with a count, and keeps those aggregates out of saved and shared map data. The Update postfix
 * runs at most once a second and calls Recompute only when a fingerprint of every input has
 * changed. Recompute clusters the pins, creates or moves the aggregates, and records which members
 * to hide. The UpdatePins prefix pulls the hidden members out of m_pins for the game's draw pass
 * and its finalizer restores them. The GetMapData and GetSharedMapData brackets do the same for
 * the aggregates. The groups, merged and hidden sets are shared by every patch and are cleared
 * when the world scene is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
    /// <summary>
    /// Snap your OWN map markers (Quick-Mark markers and the mod's own pins) that sit within
    /// MapSnapDistance of each other into one representative pin with a "×N" affix.
    ///
    /// Only pins that QuickMark gives an icon, or that MapSight / SalvageFloat own, take part;
    /// every other pin is left alone.
    ///
    /// The representative is added to m_pins and its members are taken out of the array while
    /// the game's UpdatePins runs, then put back. Save and share paths lift the representatives
    /// out and put them back in a finalizer, so they are never serialised. Removing a
    /// representative removes its members through the game's own RemovePin.
    /// </summary>
    public static class MapSnap
    {
        /// <summary>
        /// One aggregate per cluster signature. A signature that reappears on the next pass reuses
        /// the same representative pin, so the game keeps the same marker instead of getting a new
        /// one every second.
        /// </summary>
        private static readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();
        /// <summary>
        /// The representative pins currently in m_pins. Clustering and fingerprinting skip them,
        /// and Lift pulls them out before a save or a share.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> merged = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Members whose markers were destroyed and which UpdatePins must not see. The whole set is
        /// replaced from nowHidden at the end of every Recompute.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> hidden = new HashSet<Minimap.PinData>();

        private sealed class Group { public Minimap.PinData Pin; public List<Minimap.PinData> Members; }

        /// <summary>
        /// Time.time before which Update does nothing. Refresh sets it to zero so the very next
        /// frame runs a pass.
        /// </summary>
        private static float next;              // throttle: one pass a second
        private static long seen;               // input fingerprint; recompute only on change
        /// <summary>
        /// While this is false, the next pass recomputes whatever the fingerprint says.
        /// </summary>
        private static bool seenValid;
        internal static int Passes;             // diagnostic

        /// <summary>
        /// A negative or missing setting gives 0. At 0 the byKind lists stay empty, so no cluster
        /// forms and every existing group is dissolved on the next pass.
        /// </summary>
        public static float Radius => Mathf.Max(0f, Plugin.MapSnapDistance?.Value ?? 0f);

        // Path-independent icon identity: Quick-Mark pins merge by their Quick-Mark icon,
        // our own pins by sprite instance and checked state.
        private static string Kind(Minimap.PinData p, HashSet<Minimap.PinData> ours)
        {
            // A Quick-Mark icon takes precedence. Pins that are neither Quick-Mark nor ours get
            // null and never merge. The checked flag is part of the key, so a checked and an
            // unchecked pin with the same sprite stay apart.
            var q = QuickMark.IconAt(p);
            if (q != null) return "q:" + q;
            if (!ours.Contains(p)) return null;
            return "s:" + (p.m_icon != null ? p.m_icon.GetInstanceID() : 0) + (p.m_checked ? "x" : "");
        }

        /// <summary>
        /// Names are shown when the setting is missing.
        /// </summary>
        public static bool Names => Plugin.MapMarkNames?.Value ?? true;

        // Clusters are sorted by hash so the same members always give the same signature.
        private static readonly Dictionary<string, List<Minimap.PinData>> byKind = new Dictionary<string, List<Minimap.PinData>>();
        private static readonly List<Minimap.PinData> left = new List<Minimap.PinData>();
        private static readonly HashSet<string> live = new HashSet<string>();
        private static readonly HashSet<Minimap.PinData> ours = new HashSet<Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> named = new HashSet<Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> nowHidden = new HashSet<Minimap.PinData>();
        private static readonly List<string> gone = new List<string>();
        private static readonly StringBuilder sigBuf = new StringBuilder();
        /// <summary>
        /// Ordering by hash code makes the signature independent of where the members sit in
        /// m_pins.
        /// </summary>
        private static readonly Comparison<Minimap.PinData> byHash = (a, b) => a.GetHashCode().CompareTo(b.GetHashCode());

        private static void Recompute(Minimap map)
        {
            // Rebuilt every pass, because MapSight and SalvageFloat can add or drop pins at any
            // time.
            ours.Clear();
            foreach (var p in MapSight.Pins) ours.Add(p);
            foreach (var p in SalvageFloat.Pins) ours.Add(p);
            // Marker-name suppression covers our own pins and the Quick-Mark pins.
            named.Clear();
            named.UnionWith(ours);
            // Aggregates are left out, so the name-hiding postfix only touches members and our own
            // pins.
            foreach (var pin in map.m_pins)
                if (pin != null && !merged.Contains(pin) && QuickMark.IconAt(pin) != null) named.Add(pin);

            float r = Radius;
            // The lists are reused across passes and only emptied. A kind with no pins this pass
            // keeps an empty list, which yields no cluster.
            foreach (var l in byKind.Values) l.Clear();
            if (r > 0f)
                foreach (var pin in map.m_pins)
                {
                    // Aggregates are skipped so they can never cluster with their own members.
                    if (pin == null || merged.Contains(pin)) continue;
                    var kind = Kind(pin, ours);
                    if (kind == null) continue;
                    if (!byKind.TryGetValue(kind, out var list)) byKind[kind] = list = new List<Minimap.PinData>();
                    list.Add(pin);
                }

            live.Clear();
            nowHidden.Clear();
            foreach (var kv in byKind)
            {
                left.Clear();
                left.AddRange(kv.Value);
                while (left.Count > 0)
                {
                    // Grows the cluster transitively: any pin within r of any member joins. So A,
                    // B and C spaced r apart in a line merge, even though A and C are 2r apart.
                    // Walking j downward keeps RemoveAt from shifting entries not yet tested.
                    var cluster = new List<Minimap.PinData> { left[0] }; left.RemoveAt(0);
                    for (int i = 0; i < cluster.Count; i++)
                        for (int j = left.Count - 1; j >= 0; j--)
                            if (Utils.DistanceXZ(cluster[i].m_pos, left[j].m_pos) <= r)
                            { cluster.Add(left[j]); left.RemoveAt(j); }
                    // A lone pin keeps its own marker and is not hidden.
                    if (cluster.Count < 2) continue;
                    cluster.Sort(byHash);
                    // The signature is the kind, a bar, then the comma-joined member hashes. For
                    // example, kind "q:a" with hashes 9 and 5 gives "q:a|5,9" after sorting.
                    sigBuf.Clear().Append(kv.Key).Append('|');
                    for (int i = 0; i < cluster.Count; i++) { if (i > 0) sigBuf.Append(','); sigBuf.Append(cluster[i].GetHashCode()); }
                    string sig = sigBuf.ToString();
                    live.Add(sig);

                    // The representative sits at the centroid. Members at x=0 and x=10 put it at
                    // x=5.
                    Vector3 c = Vector3.zero;
                    foreach (var p in cluster) c += p.m_pos;
                    c /= cluster.Count;

                    if (!groups.TryGetValue(sig, out var g))
                    {
                        // A new representative copies its type and icon from the lowest-hash
                        // member. It is saved if any member is saved, and checked only if every
                        // member is checked.
                        var anchor = cluster[0];
                        bool save = false, done = true;
                        foreach (var p in cluster) { save |= p.m_save; done &= p.m_checked; }
                        var rep = new Minimap.PinData
                        {
                            m_type = anchor.m_type,
                            m_icon = anchor.m_icon,
                            m_pos = c,
                            m_name = NameOf(cluster),
                            m_save = save,
                            m_checked = done,
                        };
                        if (!string.IsNullOrEmpty(rep.m_name)) rep.m_NamePinData = new Minimap.PinNameData(rep);
                        // A representative lives in m_pins like any other pin. Registering it in
                        // merged is what keeps it out of clustering, the fingerprint and saving.
                        map.m_pins.Add(rep);
                        merged.Add(rep);
                        groups[sig] = new Group { Pin = rep, Members = cluster };
                    }
                    else
                    {
                        // The same members can still have moved, so the position and icon are
                        // refreshed each pass. The label text is edited in place rather than
                        // rebuilding the marker.
                        g.Pin.m_pos = c;
                        g.Pin.m_icon = cluster[0].m_icon;
                        if (g.Pin.m_iconElement != null) g.Pin.m_iconElement.sprite = g.Pin.m_icon;
                        string name = NameOf(cluster);
                        if (g.Pin.m_name != name)
                        {
                            g.Pin.m_name = name;
                            if (g.Pin.m_NamePinData?.PinNameText != null)
                                g.Pin.m_NamePinData.PinNameText.text = Localization.instance.Localize(name);
                        }
                    }
                    foreach (var p in cluster) nowHidden.Add(p);
                }
            }

            // Dissolve groups no cluster reproduces — a member moved out of range or is gone.
            gone.Clear();
            // Any change of membership changes the signature. A pin joining, leaving or moving out
            // of range therefore dissolves the old aggregate, and the new signature creates a
            // fresh one.
            foreach (var kv in groups) if (!live.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (var sig in gone)
            {
                var g = groups[sig];
                // The marker is destroyed before the pin leaves the list, while the representative
                // is still reachable.
                map.DestroyPinMarker(g.Pin);
                map.m_pins.Remove(g.Pin);
                merged.Remove(g.Pin);
                groups.Remove(sig);
            }

            // Newly hidden members lose their markers once; already hidden ones are left alone.
            foreach (var p in nowHidden) if (!hidden.Contains(p)) map.DestroyPinMarker(p);
            hidden.Clear();
            hidden.UnionWith(nowHidden);
            // Asks the game to rebuild the pin markers after the aggregates changed.
            map.m_pinUpdateRequired = true;
        }

        /// <summary>
        /// Yields the float's hash code as an int, so it can be mixed into the fingerprint.
        /// </summary>
        private static int Bits(float f) => f.GetHashCode();

        /// <summary>A content fingerprint of every input Recompute can read: marker list, pin
        /// references and values, radius, names. RuntimeHelpers.GetHashCode gives the
        /// reference identity, the other fields give the contents.</summary>
        private static long Mix(long h, long v) { return (h ^ v) * 1099511628211L; }
        /// <summary>
        /// Covers the radius, the names setting, the list sizes and the identity and visible state
        /// of every non-aggregate pin. Update recomputes only when this value differs from the one
        /// stored after the previous pass.
        /// </summary>
        private static long Fingerprint(Minimap map)
        {
            long h = unchecked((long)0xcbf29ce484222325);
            h = Mix(h, BitConverter.DoubleToInt64Bits(Radius));
            h = Mix(h, Names ? 1 : 0);
            h = Mix(h, map.m_pins.Count);
            h = Mix(h, merged.Count);
            foreach (var p in MapSight.Pins) h = Mix(h, RuntimeHelpers.GetHashCode(p));
            // Without this separator, a pin moving from the end of MapSight's list to the start of
            // SalvageFloat's list would leave the hash unchanged.
            h = Mix(h, 7);                                 // separator
            foreach (var p in SalvageFloat.Pins) h = Mix(h, RuntimeHelpers.GetHashCode(p));
            foreach (var p in map.m_pins)
            {
                if (p == null) { h = Mix(h, 0); continue; }
                // Aggregates are skipped because their position and name are rewritten every pass.
                // Their number still counts through merged.Count above.
                if (merged.Contains(p)) continue;          // our aggregates change every pass
                h = Mix(h, RuntimeHelpers.GetHashCode(p));
                // Packs x into the high 32 bits and z into the low 32 bits of a single mixed
                // value.
                h = Mix(h, (((long)Bits(p.m_pos.x)) << 32) ^ (uint)Bits(p.m_pos.z));
                h = Mix(h, Bits(p.m_pos.y));
                h = Mix(h, (p.m_icon != null ? p.m_icon.GetInstanceID() : 0));
                // The flag bits sit above the pin type's value, so each flag shifts the hash on
                // its own.
                h = Mix(h, ((int)p.m_type) | (p.m_checked ? 1 << 20 : 0) | (p.m_save ? 1 << 21 : 0) | (p.m_doubleSize ? 1 << 22 : 0) | (p.m_animate ? 1 << 23 : 0) | (p.m_NamePinData != null ? 1 << 24 : 0));
                h = Mix(h, p.m_ownerID);
                h = Mix(h, Bits(p.m_worldSize));
                h = Mix(h, p.m_name != null ? p.m_name.GetHashCode() : 0);
                h = Mix(h, QuickMark.IconAt(p)?.GetHashCode() ?? 0);
                h = Mix(h, QuickMark.BaseNameAt(p)?.GetHashCode() ?? 0);
                h = Mix(h, QuickMark.CountAt(p));
            }
            return h;
        }

        /// <summary>The unit a pin represents for naming: the Quick-Mark base name, else the
        /// pin's own name.</summary>
        private static string BaseOf(Minimap.PinData p) => QuickMark.BaseNameAt(p) ?? p.m_name ?? "";

        /// <summary>"alpha ×7" — the count always, the name only where all members agree
        /// and names are shown.</summary>
        private static string NameOf(List<Minimap.PinData> group)
        {
            // Sums QuickMark.CountAt over all members. Members counting 2, 3 and 2 with base
            // "alpha" give "alpha ×7". If one member's base is "beta", or names are off, the
            // result is "×7".
            var name = BaseOf(group[0]);
            var shared = Names ? name : "";
            int total = 0;
            foreach (var p in group)
            {
                if (BaseOf(p) != name) shared = "";
                total += QuickMark.CountAt(p);
            }
            return (shared.Length > 0 ? shared + " " : "") + "×" + total;
        }

        /// <summary>The aggregate that shows a hidden member, else the pin itself.</summary>
        internal static Minimap.PinData DisplayOf(Minimap.PinData pin)
        {
            // Scans every group. A hidden pin found in no group is returned unchanged.
            if (pin == null || !hidden.Contains(pin)) return pin;
            foreach (var g in groups.Values)
                if (g.Members.Contains(pin)) return g.Pin;
            return pin;
        }

        /// <summary>The members behind an aggregate, else the pin alone.</summary>
        internal static IEnumerable<Minimap.PinData> MembersOf(Minimap.PinData pin)
        {
            // Returns the group's live member list, not a copy. A pin that is not an aggregate
            // comes back as a single-element array.
            foreach (var g in groups.Values)
                if (g.Pin == pin) return g.Members;
            return new[] { pin };
        }

        /// <summary>
        /// Forces the next Update to run a full Recompute, whatever the throttle or fingerprint
        /// says.
        /// </summary>
        public static void Refresh() { next = 0; seenValid = false; }

        /// <summary>Prefix/Finalizer bracket: aggregates are taken out of the array so they are
        /// never serialised, and go back even if the save throws.</summary>
        private static List<Minimap.PinData> Lift(Minimap map)
        {
            // Returns null when there are no aggregates; the finalizers read null as nothing to
            // restore.
            if (merged.Count == 0) return null;
            var lifted = new List<Minimap.PinData>(merged);
            foreach (var p in lifted) map.m_pins.Remove(p);
            return lifted;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
        private static class Minimap_Update
        {
            private static void Postfix(Minimap __instance)
            {
                // At most one pass per second of game time.
                if (Time.time < next || __instance.m_pins == null) return;
                next = Time.time + 1f;
                try
                {
                    long fp = Fingerprint(__instance);
                    // An unchanged fingerprint ends the pass before any work is done.
                    if (seenValid && fp == seen) return;   // unchanged since the last pass
                    Recompute(__instance);
                    Passes++;
                    // Taken again after Recompute, because adding and removing representatives
                    // changes m_pins. Otherwise those changes would trigger another pass on the
                    // next second.
                    seen = Fingerprint(__instance);        // our own adds/removals change it
                    seenValid = true;
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Map] pin merge: " + e.Message); }
            }
        }

        /// <summary>Hidden members are out of the array for the whole of UpdatePins and go
        /// back in the finalizer.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class Minimap_UpdatePins
        {
            /// <summary>
            /// Runs first, so other prefixes on UpdatePins already see the array without the hidden
            /// members.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Minimap __instance, out List<Minimap.PinData> __state)
            {
                __state = null;
                if (hidden.Count == 0) return;
                __state = new List<Minimap.PinData>();
                foreach (var p in hidden)
                    if (__instance.m_pins.Remove(p)) __state.Add(p);
            }
            /// <summary>
            /// A finalizer runs even when UpdatePins throws. The members are restored at the end of
            /// the array rather than at their old positions.
            /// </summary>
            private static void Finalizer(Minimap __instance, List<Minimap.PinData> __state)
            {
                if (__state != null) __instance.m_pins.AddRange(__state);
            }

            /// <summary>Hides the names of our own and Quick-Mark pins while names are off.</summary>
            private static void Postfix()
            {
                // While names are shown, the game's own name labels are left as they are.
                if (Names) return;
                foreach (var p in named)
                {
                    var go = p != null && p.m_NamePinData != null ? p.m_NamePinData.PinNameGameObject : null;
                    if (go != null && go.activeSelf) go.SetActive(false);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
        private static class Shared
        {
            /// <summary>
            /// Aggregates are lifted so they never reach the shared map data. The finalizer puts
            /// them back even if the call throws.
            /// </summary>
            private static void Prefix(Minimap __instance, out List<Minimap.PinData> __state) { __state = Lift(__instance); }
            private static void Finalizer(Minimap __instance, List<Minimap.PinData> __state)
            { if (__state != null) __instance.m_pins.AddRange(__state); }
        }
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetMapData))]
        private static class Saved
        {
            /// <summary>
            /// Same bracket as for sharing, applied to the saved map data.
            /// </summary>
            private static void Prefix(Minimap __instance, out List<Minimap.PinData> __state) { __state = Lift(__instance); }
            private static void Finalizer(Minimap __instance, List<Minimap.PinData> __state)
            { if (__state != null) __instance.m_pins.AddRange(__state); }
        }

        // Removing a representative removes its members through the game's own RemovePin.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
        private static class Removed
        {
            // Runs after the game has removed the representative itself.
            private static void Postfix(Minimap __instance, Minimap.PinData pin)
            {
                if (pin == null || !merged.Contains(pin)) return;
                merged.Remove(pin);
                string dead = null;
                // Linear search for the group whose representative was removed.
                foreach (var kv in groups) if (kv.Value.Pin == pin) { dead = kv.Key; break; }
                if (dead == null) return;
                var members = groups[dead].Members;
                groups.Remove(dead);
                foreach (var p in members)
                {
                    hidden.Remove(p);
                    // This re-enters this postfix, but members are never in merged, so the nested
                    // call returns at once.
                    __instance.RemovePin(p);             // members' own removal
                }
            }
        }
        // Leaving the world clears the snap state; markers are not touched here.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class Exit
        {
            private static void Prefix()
            {
                // Only the tracking state is reset. Representatives left in m_pins and markers are
                // not touched here.
                groups.Clear(); merged.Clear(); hidden.Clear();
                seenValid = false;       // a static class outlives the world: the last one's
                                         // fingerprint must not suppress the next one's first pass
            }
        }
    }
}
