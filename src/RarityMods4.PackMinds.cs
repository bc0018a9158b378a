/*
 * Gives enemy pack fusions their per-creature state and their on-screen signs. A Mind for each
 * character caches which of the fusions listed here it carries, re-checked every half second from
 * its rarity mods and recipes. It also mirrors the horn and gaze lists that are stored as packed
 * bytes on the creature's ZDO. ShowGaze, ShowTotems and Grove run per Mind to draw gaze threads
 * and eye marks, to ring and thread a bearer's totems, and to schedule, raise and wither root
 * strikes. Hydra parts, Stormlink mates and grove roots point back to their source through ZDOIDs
 * stored under keys on their own ZDO. Harmony postfixes register on game start, prewarm effects on
 * scene wake, drop every Mind's visuals on scene end and turn a marked rime hit on the local
 * player into rime.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Packs
        {
            // the colours the pack's rings and threads are drawn in
            internal static readonly Color Blood = new Color(1f, 0.10f, 0.12f, 1f);
            internal static readonly Color HornRed = new Color(1f, 0.32f, 0.2f, 1f);
            internal static readonly Color Stone = new Color(0.84f, 0.68f, 0.42f, 1f);
            internal static readonly Color Leaf = new Color(0.56f, 0.9f, 0.3f, 1f);
            internal static readonly Color Rime = new Color(0.52f, 0.84f, 1f, 1f);
            internal static readonly Color Storm = new Color(0.74f, 0.66f, 1f, 1f);

            /// <summary>
            /// Redraws a Hexeye's gaze on each call. Eye signs are pooled in m.Eyes: `used` counts
            /// those shown this call, and every sign past it is hidden at the end rather than
            /// destroyed, so the pool only ever grows.
            /// </summary>
            private static void ShowGaze(Mind m, ZDO zdo)
            {
                // A creature without the fusion clears leftovers only when there are any, so one
                // that never had it costs a single check per call.
                if (!m.Has(RarityFusion.Fuse.Hexeye)) { if (m.Eyes.Count > 0 || m.GazeShown.Count > 0) m.ForgetGaze(); return; }
                m.ReadGaze(zdo);
                List<GazeSeen> seen = m.GazeShown; List<EyeSign> eyes = m.Eyes;
                Camera cam = Utils.GetMainCamera();
                // Compares squared distances, so the 90 m limit is tested against 8100 without a
                // square root; when the camera is missing or farther away, nothing is drawn and
                // every sign is hidden.
                bool near = cam != null && (cam.transform.position - m.Me.transform.position).sqrMagnitude < 90f * 90f;
                int used = 0;
                if (near && seen.Count > 0)
                {
                    Character me = m.Me;
                    Vector3 eye = me.m_eye != null ? me.m_eye.position : me.GetCenterPoint();
                    // The gaze time is floored at 0.1 s so the progress below never divides by
                    // zero or by a negative tunable.
                    float wait = Mathf.Max(0.1f, (float)Tunables.Of("hexeye.gaze"));
                    long now = RarityMods3.NetMs();
                    for (int i = 0; i < seen.Count; i++)
                    {
                        GazeSeen g = seen[i];
                        if (g.P == null || g.P.IsDead()) continue;
                        // Progress toward the curse, measured against network time in
                        // milliseconds: with a 1.5 s gaze that began 750 ms ago, t = 750 / 1500 =
                        // 0.5. A locked gaze always counts as complete.
                        float t = g.Locked ? 1f : Mathf.Clamp01((now - g.SinceMs) / (wait * 1000f));
                        // A locked thread holds steady at 0.95 alpha. An unlocked one rises from
                        // 0.12 to 0.52 as t grows and flickers between 75% and 100% of that at 18
                        // rad/s; at t = 0.5 its base is 0.32.
                        float a = g.Locked ? 0.95f : (0.12f + 0.40f * t) * (0.75f + 0.25f * Mathf.Sin(Time.time * 18f));
                        Vector3 from = g.P.GetCenterPoint();
                        // The thread id mixes the bearer's instance id with a per-index offset, so
                        // each gazed player in list order has its own slot. If the list reorders,
                        // a slot is reused for a different player.
                        RarityMods3.ForPacks.Thread(me.GetInstanceID() ^ (0x6E00 + i), eye, from, RarityMods3.Hex, a, 0.12f);
                        // A new sign is created only when this call needs more than the pool has
                        // ever held.
                        if (used >= eyes.Count) eyes.Add(new EyeSign());
                        // The sign floats 0.45 m above the top of the gazed player.
                        Vector3 at = g.P.transform.position + Vector3.up * (g.P.GetHeight() + 0.45f);
                        // Size grows from 0.5 to 0.85 with t, and a locked eye pulses by ±6% at 5
                        // rad/s. Brightness runs from 0.25 to 0.75 with t, or full when locked,
                        // and is scaled by the warning glow at that spot.
                        eyes[used++].Show(at, cam, (0.5f + 0.35f * t) * (g.Locked ? 1f + 0.06f * Mathf.Sin(Time.time * 5f) : 1f),
                            (g.Locked ? 1f : 0.25f + 0.50f * t) * ModGlow.Of(at, GlowKind.Warn, 1f, 0.2f));
                    }
                }
                // Hides pooled signs left over from earlier calls; when nothing was drawn, this
                // hides all of them.
                for (int i = used; i < eyes.Count; i++) eyes[i].Hide();
            }

            // the parts a fall makes: at least two, at most eight
            internal static int HydraParts(int halves)
                => Mathf.Clamp(Mathf.Max(halves, Mathf.RoundToInt((float)Tunables.Of("hydra.parts"))), 2, 8);

            // mark a part as belonging to its body, and put its own body's LOOK (one
            // component per object, added once)
            internal static void HydraPart(Character parent, Character part)
            {
                var nv = part != null ? part.m_nview : null;
                if (parent == null || nv == null || !nv.IsValid()) return;
                // The parent's ZDOID is written under HydraKey on the part's own ZDO, which is
                // exactly what HydraOf and IsHydraPart read back.
                nv.GetZDO().Set(HydraKey, parent.GetZDOID());
                // The look component is added only when absent, so marking the same part twice
                // leaves a single one.
                if (part.GetComponent<HydraLook>() == null) part.gameObject.AddComponent<HydraLook>();
            }

            // what a part belongs to (ZDOID.None when it does not)
            internal static ZDOID HydraOf(Character c)
            {
                var nv = c != null ? c.m_nview : null;
                // A character with no valid net view is treated as belonging to no body.
                if (nv == null || !nv.IsValid()) return ZDOID.None;
                return nv.GetZDO().GetZDOID(HydraKey);
            }

            // is a thing out of Hydra's fall
            internal static bool IsHydraPart(Character c) => HydraOf(c) != ZDOID.None;

            // the other half of a Stormlink, in this world (null when there is none)
            internal static Character StormMate(Character c)
            {
                var nv = c != null ? c.m_nview : null;
                if (nv == null || !nv.IsValid()) return null;
                // The Stormlink id lives on this character's own ZDO under StormKey; Find turns it
                // into a loaded character.
                return Find(nv.GetZDO().GetZDOID(StormKey));
            }

            // a totem's ID
            private static ZDOID IdOf(RarityMods3.Totem t)
            {
                var nv = t != null ? t.GetComponent<ZNetView>() : null;
                // A destroyed or invalid totem yields ZDOID.None, which never matches a stored
                // root id, so callers treat such totems as gone.
                return nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
            }

            // a stable ring id for a stone
            private static long RingOf(RarityMods3.Totem t) { unchecked { return 0x4E_0000_0000L ^ (uint)t.GetInstanceID(); } }
            // Bastion's own totems only: the bearer's own, within Stone Mason's reach
            internal static bool TotemAura(Character bearer, Character c)
            {
                // Only totems whose Of equals the bearer's ZDOID count, so another pack's stones
                // never grant the aura.
                var m = Of(bearer);
                if (m == null || c == null || !m.Has(RarityFusion.Fuse.Bastion)) return false;
                float reach = (float)ModifierTuning.StoneReach.Value;
                var who = bearer.GetZDOID();
                var at = c.transform.position;
                foreach (var t in RarityMods3.Totem.All)
                {
                    if (t == null || t.Of != who) continue;
                    // Full 3D distance compared squared: with a reach of 6 m, anything within a
                    // squared distance of 36 passes.
                    if ((t.transform.position - at).sqrMagnitude <= reach * reach) return true;
                }
                return false;
            }

            // the rings of a Bastion's totems and the threads of a Grovewarden's roots
            private static void ShowTotems(Mind m)
            {
                bool bastion = m.Has(RarityFusion.Fuse.Bastion), grove = m.Has(RarityFusion.Fuse.Grovewarden);
                // With neither fusion, the cached totems and their rings are released once and the
                // method returns.
                if (!bastion && !grove) { if (m.TotemRings.Count > 0 || m.Totems.Count > 0) m.ForgetTotems(); return; }
                // The scan of every totem and every character runs at most twice a second; the
                // drawing below runs on each call from the cached lists.
                if (Time.time >= m.NextTotemLook)
                {
                    m.NextTotemLook = Time.time + 0.5f;
                    var who = m.Me.GetZDOID();
                    // The cache is rebuilt from scratch, so a totem that was destroyed or changed
                    // hands drops out at the next scan.
                    m.Totems.Clear();
                    foreach (var t in RarityMods3.Totem.All)
                        if (t != null && t.Of == who) m.Totems.Add(t);
                    // rings of stones now gone
                    for (int i = m.TotemRings.Count - 1; i >= 0; i--)
                    {
                        // A ring survives only if the bearer is a Bastion and one of its current
                        // totems still maps to that ring id. The backward loop keeps RemoveAt from
                        // skipping entries.
                        bool stands = false;
                        if (bastion)
                            foreach (var t in m.Totems)
                                if (RingOf(t) == m.TotemRings[i]) { stands = true; break; }
                        // The drawn ring is released through AuraFx before its id is dropped, so
                        // no orphan ring stays on screen.
                        if (!stands) { AuraFx.Forget(m.TotemRings[i]); m.TotemRings.RemoveAt(i); }
                    }
                    // Ties are rebuilt on each scan and capped at eight threads.
                    m.Ties.Clear();
                    if (grove && m.Totems.Count > 0)
                        foreach (var c in Character.GetAllCharacters())
                        {
                            if (m.Ties.Count >= 8) break;
                            // A minion is tied only if it is rooted, alive and mastered by this
                            // bearer. It is linked to the first cached totem whose id matches its
                            // root.
                            var g = GroveOf(c); if (g.IsNone() || c.IsDead() || RarityMods3.ForPacks.MasterOf(c) != who) continue;
                            foreach (var t in m.Totems) if (IdOf(t) == g) { m.Ties.Add(new GroveTie { Root = c, Totem = t }); break; }
                        }
                }
                // Without a camera nothing is drawn, but the cache above has still been refreshed.
                Camera cam = Utils.GetMainCamera(); if (cam == null) return;
                if (bastion && RarityMods3.ShowAuraRadius)
                {
                    float reach = (float)ModifierTuning.StoneReach.Value;
                    foreach (var t in m.Totems)
                    {
                        if (t == null) continue;
                        var at = t.transform.position;
                        // Rings are drawn only for totems within 80 m of the camera, and only
                        // while the aura radius display is on.
                        if ((cam.transform.position - at).sqrMagnitude > 80f * 80f) continue;
                        long ring = RingOf(t);
                        // The ring id is recorded once so a later scan or ForgetTotems can release
                        // it.
                        if (!m.TotemRings.Contains(ring)) m.TotemRings.Add(ring);
                        AuraFx.Ring(ring, at, reach, Stone, ModGlow.Of(at, GlowKind.Effect, reach, 0.25f));
                    }
                }
                // the Grovewarden's threads: each totem to one of its rooted minions
                if (grove)
                {
                    // A bearer that also has Frostroot draws its root threads in the rime colour
                    // instead of leaf.
                    var col = m.Has(RarityFusion.Fuse.Frostroot) ? Rime : Leaf;
                    foreach (var tie in m.Ties)
                    {
                        if (tie.Root == null || tie.Totem == null || tie.Root.IsDead()) continue;
                        // Each thread runs from 1.4 m above the totem's base to the rooted
                        // minion's centre.
                        RarityMods3.ForPacks.Thread(tie.Root.GetInstanceID() ^ 0x6700,
                            tie.Totem.transform.position + Vector3.up * 1.4f, tie.Root.GetCenterPoint(), col, 0.5f, 0.12f);
                    }
                }
            }

            // the totem a minion is rooted to, if any
            internal static ZDOID GroveOf(Character c)
            {
                var nv = c != null ? c.m_nview : null;
                return nv != null && nv.IsValid() ? nv.GetZDO().GetZDOID(GroveKey) : ZDOID.None;
            }

            // is a minion rooted to a stone
            internal static bool GroveRoot(Character c) => GroveOf(c) != ZDOID.None;

            // the Grovewarden's strikes: roots rise under foes near its stones after a
            // warning, the rooted wither when their stone is gone, and at most a set
            // number stand at once
            private static void Grove(Mind m)
            {
                // Each call first raises every strike whose warning has run out. Then, at most
                // twice a second, it withers stray roots and may schedule new strikes. The loop
                // runs backwards because it removes entries as it goes.
                var me = m.Me; var due = m.Due;
                for (int i = due.Count - 1; i >= 0; i--)
                {
                    if (Time.time < due[i].When) continue;
                    var d = due[i]; due.RemoveAt(i);
                    // A due strike is dropped without effect if its totem fell during the warning.
                    if (!Stands(d.Totem)) continue;
                    var r = RarityMods3.ForPacks.RaiseRoot(me, d.At, (float)ModifierTuning.RootStrikeLife.Value);
                    // The root carries its totem's ZDOID under GroveKey, which both the wither
                    // check and the grove threads read. A null root raises nothing and is not
                    // counted.
                    if (r != null) { r.m_nview.GetZDO().Set(GroveKey, d.Totem); GroveStrikes++; }
                }
                if (Time.time < m.NextGroveLook) return;
                m.NextGroveLook = Time.time + 0.5f;
                // A tamed bearer still raises strikes already due, but it neither withers roots
                // nor schedules more.
                if (me.IsTamed()) return;
                // wither the minions whose totems are gone
                var who = me.GetZDOID();
                // Pending strikes count toward the cap from the start, so warned spots are
                // reserved before their roots rise.
                int standing = due.Count;
                foreach (var c in Character.GetAllCharacters())
                {
                    var tid = GroveOf(c); if (tid.IsNone() || c.IsDead()) continue;
                    if (RarityMods3.ForPacks.MasterOf(c) != who) continue;
                    // A root whose totem is gone is ended only where RarityMods2.Owner(c) holds.
                    // Either way it does not count as standing.
                    if (!Stands(tid)) { if (RarityMods2.Owner(c)) { RarityMods3.ForPacks.EndRoot(c); GroveWithered++; } }
                    else standing++;
                }
                // NextGrove is the cooldown between scheduling rounds.
                if (Time.time < m.NextGrove) return;
                int most = Mathf.RoundToInt((float)Tunables.Of("grovewarden.most"));
                // With a most of 4, one pending strike and two standing roots, standing is 3, so
                // this round can add only one more strike.
                if (standing >= most) return;
                float reach = (float)Tunables.Of("grovewarden.reach"), delay = (float)ModifierTuning.RootDelay.Value;
                var wat = RarityMods2.Side.Of(me);
                bool set = false;
                // groveTaken is a shared scratch list cleared each round. Spots within 1 m of each
                // other (squared distance below 1) count as one, so two totems near the same
                // player yield a single root.
                groveTaken.Clear();
                foreach (var t in RarityMods3.Totem.All)
                {
                    if (standing >= most) break;
                    if (t == null || t.Of != who) continue;
                    var tid = IdOf(t); if (tid.IsNone()) continue;
                    // Each totem schedules at most one strike per round: the first living player
                    // that the bearer's side can hurt within reach.
                    foreach (var p in Player.GetAllPlayers())
                    {
                        if (p == null || p.IsDead() || !wat.Hurts(p)) continue;
                        // Horizontal distance only, so a player above or below a totem still
                        // counts if within reach on the ground plane.
                        if (Utils.DistanceXZ(p.transform.position, t.transform.position) > reach) continue;
                        var at = p.transform.position;
                        bool taken = false; foreach (var g in groveTaken) if ((g - at).sqrMagnitude < 1f) { taken = true; break; }
                        if (taken) continue;      // one root per spot
                        groveTaken.Add(at);
                        // The strike lands where the player stood at the moment of warning,
                        // `delay` seconds later.
                        m.Due.Add(new GroveDue { At = at, When = Time.time + delay, Totem = tid });
                        // The warning circle is 1.6 m wide and lasts exactly as long as the delay
                        // before the root rises.
                        RarityMods2.Visual.Warn(me, at, 1.6f, delay, RootElement(me));
                        standing++; set = true; break;
                    }
                }
                // The cooldown, adjusted through RarityMods3.Cd, starts only when something was
                // scheduled; a round with no target retries at the next half-second look.
                if (set) m.NextGrove = Time.time + RarityMods3.Cd(me, Tunables.Of("grovewarden.every"));
            }

            // is a stone still standing (any pack's)
            private static bool Stands(ZDOID totem)
            {
                // Scans every totem of every owner and compares ids, so it costs a linear pass per
                // call.
                foreach (var t in RarityMods3.Totem.All) if (t != null && IdOf(t) == totem) return true;
                return false;
            }

            /// <summary>
            /// Keys are hashed with GetStableHashCode so the same string maps to the same ZDO key
            /// on every client.
            /// </summary>
            private static readonly int HornedKey = "pt.m4.horned".GetStableHashCode();
            private static readonly int HornUntilKey = "pt.m4.horn.until".GetStableHashCode();
            private static readonly List<ZDOID> called = new List<ZDOID>();

            /// <summary>
            /// Refresh tests only these fusions, so a fusion missing from this list never sets a
            /// bit on any Mind.
            /// </summary>
            internal static readonly RarityFusion.Fuse[] BuiltHere =
            {
                RarityFusion.Fuse.Broodeater, RarityFusion.Fuse.Warhorn,
                RarityFusion.Fuse.Warlord,
                RarityFusion.Fuse.Hydra, RarityFusion.Fuse.Hexeye, RarityFusion.Fuse.Bastion, RarityFusion.Fuse.Grovewarden, RarityFusion.Fuse.Frostroot, RarityFusion.Fuse.Stormlink,
            };

            // the pack's stat knobs the values box shows
            internal static readonly Tunables.Knob[] Knobs =
            {
                new Tunables.Knob("broodeater.below", Stat.Thorns, "Enemy Broodeater: share of its health below which it eats a minion", 0.5f, true),
                new Tunables.Knob("broodeater.heal", Stat.Thorns, "Enemy Broodeater: share of its health a meal gives back", 0.25f, true),
                new Tunables.Knob("broodeater.reach", Stat.Thorns, "Enemy Broodeater: how far its red thread reaches for a minion", 20f, false, "m"),
                new Tunables.Knob("broodeater.pull", Stat.Thorns, "Enemy Broodeater: how long the minion is dragged before it is eaten", 1.4f, false, "s"),
                new Tunables.Knob("warhorn.lasts", Stat.Thorns, "Enemy Warhorn: how long the called carry its aura", 8f, false, "s"),
                new Tunables.Knob("warhorn.windup", Stat.Thorns, "Enemy Warhorn: from raising the horn to the signal", 2f, false, "s"),
                new Tunables.Knob("warhorn.reach", Stat.Thorns, "Enemy Warhorn: the farthest the horn calls (never past its sight)", 40f, false, "m"),
                new Tunables.Knob("warhorn.every", Stat.Thorns, "Enemy Warhorn: the least time between two signals", 60f, false, "s"),
                new Tunables.Knob("hydra.parts", Stat.Thorns, "Enemy Hydra: parts it falls apart into", 4f, false),
                new Tunables.Knob("hexeye.reach", Stat.Thorns, "Enemy Hexeye: how far its gaze curses", 25f, false, "m"),
                new Tunables.Knob("hexeye.gaze", Stat.Thorns, "Enemy Hexeye: how long it has to look before the curse lands", 1.5f, false, "s"),
                new Tunables.Knob("hexeye.falls", Stat.Thorns, "Enemy Hexeye: out of its sight the far curse falls off after", 2f, false, "s"),
                new Tunables.Knob("grovewarden.every", Stat.Thorns, "Enemy Grovewarden: between the roots of its totems", 5f, false, "s"),
                new Tunables.Knob("grovewarden.reach", Stat.Thorns, "Enemy Grovewarden: how near a totem a foe is struck", 5f, false, "m"),
                new Tunables.Knob("grovewarden.most", Stat.Thorns, "Enemy Grovewarden: most roots of its totems at once", 4f, false),
                new Tunables.Knob("frostroot.slow", Stat.Thorns, "Enemy Frostroot: how much slower the rimed attack", 0.3f, true),
                new Tunables.Knob("frostroot.lasts", Stat.Thorns, "Enemy Frostroot: how long the rime lasts", 6f, false, "s"),
                new Tunables.Knob("stormlink.share", Stat.Thorns, "Enemy Stormlink: the thread's strike, as a share of its blow", 0.6f, true),
                new Tunables.Knob("stormlink.width", Stat.Thorns, "Enemy Stormlink: how near the thread strikes", 0.9f, false, "m"),
                new Tunables.Knob("stormlink.every", Stat.Thorns, "Enemy Stormlink: the least time between two strikes on one foe", 1f, false, "s"),
            };

            /// <summary>
            /// One Mind per character; on scene end each Mind releases its visuals before the
            /// dictionary is cleared.
            /// </summary>
            private static readonly Dictionary<Character, Mind> minds = new Dictionary<Character, Mind>();
            private static readonly List<Character> goneMinds = new List<Character>();
            internal static readonly int[] Seen = new int[12];

            /// <summary>
            /// Per-character cache with throttled reads: the fused set and the horn list every half
            /// second, the gaze list every quarter second. Its Forget methods release drawn rings
            /// and signs so nothing outlives the creature's entry.
            /// </summary>
            internal sealed class Mind
            {
                public Character Prey;
                public Vector3 PreyFrom;
                public float PreyStart, PreyFor;
                public float NextBrood, NextBroodLook;
                public Character PullPrey;
                public float PullUntil;
                public float HornDue, NextHorn, NextHornLook;
                public float LastSeen;
                public bool Noticed;
                /// <summary>
                /// Filled from the ZDO by ReadHorn and capped at MostHorned entries.
                /// </summary>
                public readonly HashSet<ZDOID> Horned = new HashSet<ZDOID>();
                public long HornUntil;
                private float nextHornRead;
                private byte[] hornBytes;
                public readonly List<Character> HornShown = new List<Character>();
                public readonly List<long> HornRings = new List<long>();
                public float NextHornShown;
                public Character Me;
                // the fused set, cached on the mind and re-read when more than half a
                // second old
                private float nextFused;
                /// <summary>
                /// Bit mask with one Bit(f) per fusion from BuiltHere that passed the last Refresh.
                /// </summary>
                private int fused;
                public float NextGazeLook;
                private float nextGazeRead;
                private byte[] gazeBytes;
                private readonly List<GazeHold> gazes = new List<GazeHold>();
                private readonly List<GazeSeen> gazeShown = new List<GazeSeen>();
                private readonly List<EyeSign> eyes = new List<EyeSign>();
                public float NextTotemLook;
                public readonly List<RarityMods3.Totem> Totems = new List<RarityMods3.Totem>();
                public readonly List<long> TotemRings = new List<long>();
                private readonly List<GroveTie> ties = new List<GroveTie>();
                private readonly List<GroveDue> due = new List<GroveDue>();
                public float NextGrove, NextGroveLook;

                // the horn's called set, as written on the mind's own object
                public void ReadHorn()
                {
                    // Throttled to twice a second; HornWritten zeroes the timer so the next call
                    // reads right away.
                    if (Time.time < nextHornRead) return;
                    nextHornRead = Time.time + 0.5f;
                    var nv = Me != null ? Me.m_nview : null;
                    ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                    // Without a valid ZDO everything is cleared, cached bytes included, so the
                    // next valid read rebuilds the set.
                    if (zdo == null) { HornUntil = 0L; Horned.Clear(); hornBytes = null; return; }
                    HornUntil = zdo.GetLong(HornUntilKey, 0L);
                    byte[] bytes = zdo.GetByteArray(HornedKey, null);
                    // Rebuilding is skipped when the same array reference comes back as last time;
                    // any other array rebuilds the set.
                    if (bytes == hornBytes) return;
                    hornBytes = bytes;
                    Horned.Clear();
                    if (bytes == null || bytes.Length == 0) return;
                    var pkg = new ZPackage(bytes);
                    // Layout: an int count followed by that many ZDOIDs. The count is capped at
                    // MostHorned, so any entries past the cap are left unread.
                    for (int n = Mathf.Min(pkg.ReadInt(), MostHorned); n > 0; n--) Horned.Add(pkg.ReadZDOID());
                }

                /// <summary>
                /// Zeroes both timers so the next ReadHorn and the next horn display act
                /// immediately after a write.
                /// </summary>
                public void HornWritten() { nextHornRead = 0f; NextHornShown = 0f; }

                public void ForgetHorn()
                {
                    foreach (long ring in HornRings) AuraFx.Forget(ring);
                    HornRings.Clear();
                    HornShown.Clear();
                }

                public bool Has(RarityFusion.Fuse f)
                {
                    // Has and Any refresh first, so the answer is at most half a second old unless
                    // Stale forced a re-read.
                    Refresh();
                    return (fused & Bit(f)) != 0;
                }
                public bool Any { get { Refresh(); return fused != 0; } }
                // the next look reads again
                public void Stale() { nextFused = 0f; }
                private void Refresh()
                {
                    if (Time.time < nextFused) return;
                    nextFused = Time.time + 0.5f;
                    // The mask is reset before the validity check, so a creature without a valid
                    // view reads as having no fusions.
                    fused = 0;
                    if (Me == null || Me.m_nview == null || !Me.m_nview.IsValid()) return;
                    RarityMods.Mod ps = RarityMods.On(Me);
                    if (ps == 0) return;
                    foreach (RarityFusion.Fuse f in BuiltHere)
                    {
                        RarityFusion.Recipe rec = RarityFusion.Of(f);
                        // The mask test needs every recipe part among the creature's mods. With
                        // parts A|B, mods A|B|C pass and A alone fails; RarityFusion.Has must also
                        // hold.
                        if (rec != null && (ps & rec.Parts) == rec.Parts && RarityFusion.Has(Me, f)) fused |= Bit(f);
                    }
                }
                /// <summary>
                /// Releases horn rings, eye signs and totem rings together; scene end calls this
                /// for every Mind.
                /// </summary>
                public void Forget() { ForgetHorn(); ForgetGaze(); ForgetTotems(); }

                internal List<GazeHold> Gazes => gazes;
                internal List<GazeSeen> GazeShown => gazeShown;
                internal List<EyeSign> Eyes => eyes;

                // the gazed, as written on the mind's object: re-read when the bytes
                // change or one of the shown is gone
                public void ReadGaze(ZDO zdo)
                {
                    if (Time.time < nextGazeRead) return;
                    // Throttled to four times a second.
                    nextGazeRead = Time.time + 0.25f;
                    byte[] bytes = zdo != null ? zdo.GetByteArray(GazeListKey, null) : null;
                    // Also rebuilds when a shown player's reference has become null, as destroyed
                    // Unity objects compare equal to null.
                    if (bytes == gazeBytes && !Stray()) return;
                    gazeBytes = bytes;
                    gazeShown.Clear();
                    if (bytes == null || bytes.Length == 0) return;
                    var pkg = new ZPackage(bytes);
                    // Each entry is a ZDOID, a locked flag and a start time in milliseconds. At
                    // most 16 are read, and ids Find cannot resolve are skipped.
                    for (int n = Mathf.Min(pkg.ReadInt(), 16); n > 0; n--)
                    {
                        ZDOID id = pkg.ReadZDOID();
                        bool locked = pkg.ReadBool();
                        long since = pkg.ReadLong();
                        Character p = Find(id);
                        if (p != null) gazeShown.Add(new GazeSeen { P = p, Locked = locked, SinceMs = since });
                    }
                }

                private bool Stray()
                {
                    foreach (var g in gazeShown) if (g.P == null) return true;
                    return false;
                }

                public void ForgetGaze()
                {
                    // Each pooled sign is told it is Gone before the pool is cleared. Nulling the
                    // cached bytes forces the next ReadGaze to rebuild.
                    foreach (var e in eyes) e.Gone();
                    eyes.Clear();
                    gazeShown.Clear();
                    gazeBytes = null;
                }

                internal List<GroveTie> Ties => ties;
                internal List<GroveDue> Due => due;

                public void ForgetTotems()
                {
                    // Releases each drawn ring id through AuraFx before the lists are emptied.
                    foreach (long ring in TotemRings) AuraFx.Forget(ring);
                    TotemRings.Clear();
                    Totems.Clear();
                    ties.Clear();
                }
            }

            [HarmonyPatch(typeof(Game), "Start")]
            private static class WorldStart
            {
                /// <summary>
                /// Registration runs each time Game.Start finishes.
                /// </summary>
                private static void Postfix() => Register();
            }

            [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            private static class SceneEnd
            {
                private static void Postfix()
                {
                    // Clears all static pack state when the net scene is destroyed, so the next
                    // world starts with no minds, no RPC state and no rime.
                    foreach (var m in minds.Values) m.Forget();
                    minds.Clear();
                    rpcOn = null;
                    RimeUntil = 0f;
                }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            private static class Scene_Awake_Packs
            {
                private static void Postfix()
                {
                    // Prefabs are prewarmed by name whenever a net scene wakes.
                    Fx.Prewarm(new[]
                    {
                        "vfx_corpse_destruction_small", "sfx_creature_consume", "vfx_HealthUpgrade", "sfx_troll_alerted",
                        "sfx_gjall_alerted", "fx_eikthyr_stomp", "fx_chainlightning_hit", "sfx_weapons_lightning_impact",
                        "vfx_blob_frost_hit", "sfx_Frost_Start", "sfx_StaffLightning_charge", "vfx_Frost",
                        "sfx_ice_destroyed", "sfx_bear_bite_attack_impact", "vfx_BloodHit", "sfx_wraith_alerted",
                    });
                }
            }

            // a ring that spreads out over the ground from a point and fades
            private sealed class Shockring : MonoBehaviour
            {
                private const int Points = 72;
                /// <summary>
                /// One point buffer is shared by all rings: each Update fills it and copies it into
                /// both lines within the same call.
                /// </summary>
                private static readonly Vector3[] ring = new Vector3[Points];
                private LineRenderer rim, soft;
                private Vector3 at;
                private float reach, born, life;
                private Color hue;
                private bool flat;

                public static void Put(Vector3 at, float reach, float life, Color hue)
                {
                    // Nothing is made without a line material or when the reach is 0.5 m or less.
                    if (Lines.Material == null || reach <= 0.5f) return;
                    var go = new GameObject("PT_PacksShockring");
                    var s = go.AddComponent<Shockring>();
                    s.at = at; s.reach = reach; s.life = life; s.hue = hue;
                    s.born = Time.time;
                    // A flat ring is used indoors or without a zone system; otherwise the points
                    // follow the ground.
                    s.flat = Character.InInterior(at) || ZoneSystem.instance == null;
                    s.rim = Line(go.transform, "rim", true);
                    s.soft = Line(go.transform, "soft", true);
                    // The object removes itself 0.2 s after its life ends.
                    Destroy(go, life + 0.2f);
                }

                private void Update()
                {
                    // Life is floored at 0.05 s so t, running from 0 to 1, never divides by zero.
                    float t = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.05f, life));
                    // Ease-out growth, r = reach·(1 − (1 − t)²): at t = 0.5 the ring is at 0.75 of
                    // reach. It is floored at 0.3 m.
                    float r = Mathf.Max(0.3f, reach * (1f - (1f - t) * (1f - t)));
                    for (int i = 0; i < Points; i++)
                    {
                        float ang = i / (float)Points * Mathf.PI * 2f;
                        Vector3 p = at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                        // Ground height is used only within 8 m of the centre's height, so a cliff
                        // edge does not drag points far off.
                        if (!flat && ZoneSystem.instance.GetGroundHeight(p, out float h) && Mathf.Abs(h - at.y) < 8f) p.y = h;
                        p.y += 0.35f;
                        ring[i] = p;
                    }
                    // The glow fades linearly to zero as t reaches 1.
                    float glow = ModGlow.Of(at, GlowKind.Warn, r, 0.3f) * (1f - t);
                    // The sharp rim thins from 0.46 m to 0.16 m wide while the soft band widens
                    // from 1.2 m to 2.8 m.
                    Paint(rim, 0.16f + 0.3f * (1f - t), 0.9f * glow);
                    Paint(soft, 1.2f + 1.6f * t, 0.22f * glow);
                }

                private void Paint(LineRenderer l, float width, float alpha)
                {
                    if (l == null) return;
                    Color c = hue;
                    c.a = Mathf.Clamp01(alpha);
                    l.positionCount = Points;
                    l.SetPositions(ring);
                    l.startWidth = l.endWidth = width;
                    l.startColor = l.endColor = c;
                }
            }

            // the rimed hit, landed on the local player and neither avoided nor blocked
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static class Character_RPC_Damage_Rime
            {
                private static void Postfix(Character __instance, HitData hit)
                {
                    // Only the hit object stored in rimeHit qualifies, compared by reference, and
                    // it is cleared at its first match.
                    if (rimeHit == null || hit != rimeHit) return;
                    rimeHit = null;
                    var p = __instance as Player;
                    // Only the living local player takes rime.
                    if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
                    if (IncomingHit.Avoided) return;
                    // A blocked hit with no frost damage (0.01 or less) is not rimed; a hit that
                    // carries frost rimes even through a block.
                    if (hit.m_blockable && p.IsBlocking() && hit.m_damage.m_frost <= 0.01f) return;
                    TakeRime(p);
                }
            }

            private sealed partial class Rimed : TimedStatus.SE_TreeTimed
            {
                private float look;
            }

            // the clock a Frostroot chains hangs from
            private static readonly int FrostKey = "pt.m4.frost".GetStableHashCode();

            /// <summary>
            /// ReadGaze reads the packed gaze list from under this key.
            /// </summary>
            private static readonly int GazeListKey = "pt.m4.gaze".GetStableHashCode();

            private static readonly List<UnityEngine.Vector3> groveTaken = new List<UnityEngine.Vector3>();
        }
    }
}
