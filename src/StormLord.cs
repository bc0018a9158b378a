/*
 * Runs a lightning-themed passive set for the local player, keeping all of its state in static
 * fields. A timer in the Player.Update postfix rolls a chance to strike one random wet hostile
 * within the presence radius with a lightning hit; a non-bolt hit that newly shocks a wet target
 * can trigger an extra roll, routed by RPC to the attacking player's client. Other branches give
 * adrenaline for killing shocked enemies, cut damage from wet attackers while the player is wet,
 * and open a chance-raising echo window after a trinket activates. While levitating, height above
 * ground is turned into an area bonus that is layered onto the live stat set as incremental More
 * mods. Spawn, death, shutdown and game-start patches reset the timers and references.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class StormLord
    {
        public const string Key = "asc-storm-lord";

        static StatSet S
        {
            // Null when no progress is loaded, and most checks below read a null set as "no
            // passive held".
            get => Progress.Current?.Stats;
        }

        /// <summary>
        /// Diagnostic counters; the code here only increments them.
        /// </summary>
        public static int Rolls, ExtraRolls, Hits, Misses, Empty, Discharges, FleshReports,
            FleshChecks, FleshLimited, Splits, Victories, Echoes, Warded, SelfSoaks, Takeoffs,
            FullRecomputes, DeltaUpdates;

        /// <summary>
        /// The most recent bolt damage, adrenaline gained, ward fraction and split buildup, kept
        /// for inspection.
        /// </summary>
        public static float LastDamage, LastAdrenaline, LastWard, LastSplit;
        public static Character LastTarget;
        public static string Last = "";

        /// <summary>
        /// Test overrides; a negative value means unset, and Chance and Clearance use them only
        /// when they are zero or more.
        /// </summary>
        public static float TestChance = -1f, TestClearance = -1f;

        /// <summary>
        /// ZDO key holding whether a player is riding the cloud; DeclareCloud writes it on the
        /// owner and CloudOf reads it for any player.
        /// </summary>
        const string CloudKey = "pt.stormcloud";

        /// <summary>
        /// How many correction mods UpdateReach may stack onto one stat set before it asks for a
        /// full recompute instead.
        /// </summary>
        const int OverlayBudget = 24;

        /// <summary>
        /// For each stat set, the reach bonus currently baked into it and how many delta mods were
        /// added since AddStats last set a baseline. The weak table lets an entry go when its stat
        /// set is discarded.
        /// </summary>
        static readonly ConditionalWeakTable<StatSet, Overlay> overlays = new ConditionalWeakTable<StatSet, Overlay>();
        sealed class Overlay
        {
            public float Applied;
            public int Deltas;
        }

        /// <summary>
        /// echoUntil is the Time.time at which the echo window ends, or -1 when it is off; nextWill
        /// is the next scheduled roll time, where 0 means not scheduled.
        /// </summary>
        static float echoUntil = -1f, nextWill;
        /// <summary>
        /// Scratch buffer for area queries, cleared before and after each Pick so it holds no
        /// references between calls.
        /// </summary>
        static readonly List<Character> near = new List<Character>();

        static bool Flag(Stat st) => S?.Has(st) ?? false;
        static float T(string id) => Tunables.Of(id);

        public static bool Wet(Character c)
        {
            // Reads the wet status through DamageNet, so the same check is used for local and
            // remote characters.
            return c != null && DamageNet.Has(c, SEMan.s_statusEffectWet);
        }

        public static bool Shocked(Character c)
        {
            return c != null && (DamageNet.Has(c, SEMan.s_statusEffectLightning) || ShockAilment.Current(c) > 0f);
        }

        // Радиус присутствия: один для покрова и волеизъявления.
        public static float Presence(StatSet s)
        {
            // With no stat set the base tunable is used unscaled; either way the radius never
            // drops below 1.
            return Mathf.Max(1f, s == null
                ? T("storm.presence")
                : s.Apply(Stat.RangePct, T("storm.presence"), Subjects.Of(new[] { Subject.VsNear })));
        }

        public static bool InPresence(Character me, Character c, float radius)
        {
            // Tests a vertical cylinder rather than a sphere: the height gap must be within
            // presence-height (at least 0.5), then horizontal distance is compared squared.
            // Example: radius 10, offset (6, 1, 8), height limit 2 gives 36 + 64 = 100 <= 100, so
            // the target is inside.
            if (me == null || c == null)
            {
                return false;
            }
            Vector3 delta = c.transform.position - me.transform.position;
            if (Mathf.Abs(delta.y) > Mathf.Max(0.5f, T("storm.presence-height")))
            {
                return false;
            }
            delta.y = 0f;
            return delta.sqrMagnitude <= radius * radius;
        }

        static bool Riding(Player p, StatSet set)
        {
            // Only the living local player counts, and only while Levitate is active and the set
            // holds StormRide.
            return p != null && p == Player.m_localPlayer && !p.IsDead()
                && Levitate.Active && set != null && set.Has(Stat.StormRide);
        }

        public static bool Riding(Player p)
        {
            return Riding(p, S);
        }

        public static float CloudRadius(Player p)
        {
            StatSet set = S;
            if (!Riding(p, set))
            {
                return 0f;
            }
            // Zero when not riding; otherwise the tunable scaled by AreaPct and clamped to
            // 0.5..40.
            return Mathf.Clamp(set.Apply(Stat.AreaPct, T("storm.cloud-radius"), Subjects.None), 0.5f, 40f);
        }

        public static bool CloudOf(Player p)
        {
            ZNetView net = p != null ? p.m_nview : null;
            // Reads the flag from the ZDO, so this also works for remote players whose cloud state
            // came over the network.
            return net != null && net.IsValid() && net.GetZDO().GetBool(CloudKey, false);
        }

        static void DeclareCloud(Player p, bool on)
        {
            ZNetView net = p != null ? p.m_nview : null;
            // Only the ZDO owner writes, and the write is skipped when the stored value already
            // matches.
            if (net == null || !net.IsValid() || !net.IsOwner())
            {
                return;
            }
            ZDO zdo = net.GetZDO();
            if (zdo.GetBool(CloudKey, false) != on)
            {
                zdo.Set(CloudKey, on);
            }
        }

        internal static void SoakSelf(Player p)
        {
            if (p == null || p.IsDead())
            {
                return;
            }
            // Puts the wet status on the player themself, for use with the Wet-based checks in
            // this class.
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
            SelfSoaks++;
        }

        /// <summary>
        /// Zero when there is no stat set or no overlay has been created for it yet.
        /// </summary>
        static float reachApplied => S != null && overlays.TryGetValue(S, out Overlay o) ? o.Applied : 0f;

        public static float Clearance(Player p)
        {
            // Height above the ground found by Floor.Below within 1000 units, clamped to
            // 0..reach-height; if no floor is found the player counts as fully high. A test
            // override is returned as is.
            float scale = Mathf.Max(0.1f, T("storm.reach-height"));
            if (TestClearance >= 0f)
            {
                return TestClearance;
            }
            if (p == null)
            {
                return 0f;
            }
            Vector3 foot = p.transform.position;
            return Floor.Below(foot, 1000f, out float ground)
                ? Mathf.Clamp(foot.y - ground, 0f, scale)
                : scale;
        }

        public static float ReachAt(float clearance)
        {
            float max = Mathf.Max(0f, T("storm.reach-max"));
            // Clearance as a fraction of reach-height, times reach-max, rounded to the nearest
            // 0.05. Example: height 10, max 0.5, clearance 6.3 gives 0.315, times 20 is 6.3, which
            // rounds to 6, so 0.30. Because of this rounding, small altitude changes inside one
            // step leave the value unchanged, and UpdateReach does nothing.
            return Mathf.Round(Mathf.Clamp01(clearance / Mathf.Max(0.1f, T("storm.reach-height"))) * max * 20f) / 20f;
        }

        static float ReachWanted(Player p, StatSet set)
        {
            // A bonus is wanted only with SkyReach while riding; otherwise the wanted value is 0,
            // which makes UpdateReach remove an existing bonus.
            return set != null && set.Has(Stat.SkyReach) && Riding(p, set) ? ReachAt(Clearance(p)) : 0f;
        }

        public static float Reach => reachApplied;

        public static void AddStats(StatSet target, Player who)
        {
            // Only the local player's stat set gets the overlay.
            if (target == null || who == null || who != Player.m_localPlayer)
            {
                return;
            }
            // Sets a fresh baseline: the whole wanted bonus goes in as one More mod and the delta
            // count restarts. UpdateReach then corrects this set relative to o.Applied.
            Overlay o = overlays.GetValue(target, _ => new Overlay());
            o.Applied = ReachWanted(who, target);
            o.Deltas = 0;
            if (o.Applied > 0f)
            {
                target.AddAll(new[] { new Mod(Stat.AreaPct, o.Applied, false) { Form = Form.More } });
            }
        }

        static void UpdateReach(Player p)
        {
            StatSet set = S;
            if (set == null)
            {
                return;
            }
            // Works against the live set, so each change is a correction on top of whatever was
            // applied before, not a rebuild.
            Overlay o = overlays.GetValue(set, _ => new Overlay());
            float wanted = ReachWanted(p, set);
            // Changes under 0.0001 are ignored, so a steady altitude costs nothing per tick.
            if (Mathf.Abs(wanted - o.Applied) < 0.0001f)
            {
                return;
            }
            float before = o.Applied;
            // Once OverlayBudget deltas are stacked, a full recompute is requested instead of
            // another mod; this branch itself leaves o.Applied and o.Deltas untouched.
            if (o.Deltas >= OverlayBudget)
            {
                FullRecomputes++;
                Progress.Current?.RecomputeStats();
            }
            else
            {
                // A ratio correction, so that multiplied by the existing More factor it yields 1 +
                // wanted. Example: applied 0.2, wanted 0.35 gives 1.35 / 1.2 - 1 = 0.125, and 1.2
                // * 1.125 = 1.35; dropping to 0 gives 1 / 1.2 - 1 = about -0.167.
                float more = (1f + wanted) / Mathf.Max(0.0001f, 1f + o.Applied) - 1f;
                set.AddAll(new[] { new Mod(Stat.AreaPct, more, false) { Form = Form.More } });
                o.Applied = wanted;
                o.Deltas++;
                DeltaUpdates++;
            }
            // The cue plays only on the step that raises reachApplied from below the cap to the
            // cap, not on every tick spent at the cap.
            float cap = Mathf.Max(0f, T("storm.reach-max"));
            if (cap > 0f && reachApplied >= cap - 0.0001f && before < cap - 0.0001f)
            {
                StormLordFx.Play(StormLordFx.Cue.ReachFull, p.transform.position, p.transform.position, CloudRadius(p));
            }
        }

        public static void MeasureForTest(Player p, int n, out float fullMs, out float deltaMs)
        {
            // Average milliseconds for a full recompute, then for a reach update. The delta loop
            // switches clearance between 30% and 90% of reach-height, so each pass wants a
            // different bonus while riding with SkyReach. After OverlayBudget passes, its timing
            // also includes full recomputes.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < n; i++)
            {
                Progress.Current?.RecomputeStats();
            }
            fullMs = (float)sw.Elapsed.TotalMilliseconds / Mathf.Max(1, n);

            float saved = TestClearance;
            sw.Restart();
            for (int i = 0; i < n; i++)
            {
                TestClearance = (i % 2 == 0 ? 0.3f : 0.9f) * T("storm.reach-height");
                UpdateReach(p);
            }
            deltaMs = (float)sw.Elapsed.TotalMilliseconds / Mathf.Max(1, n);

            // Restores the caller's override, then updates once more so the live bonus matches
            // real clearance again.
            TestClearance = saved;
            UpdateReach(p);
        }

        public static bool EchoOn
        {
            // Needs both an open window and the StormEcho stat, so losing the stat ends the echo
            // at once.
            get => echoUntil > Time.time && Flag(Stat.StormEcho);
        }

        public static float EchoLeft
        {
            get => Mathf.Max(0f, echoUntil - Time.time);
        }

        public static float Chance()
        {
            // Example: will-chance 0.15 plus echo-chance 0.10 gives 0.25; the sum is clamped to
            // 0..1.
            float chance = TestChance >= 0f ? TestChance : T("storm.will-chance");
            if (EchoOn)
            {
                chance += T("storm.echo-chance");
            }
            return Mathf.Clamp01(chance);
        }

        // Цель: мокрый враг в присутствии, среди них по случаю.
        public static Character Pick(Player p)
        {
            if (p == null)
            {
                return null;
            }
            // Queries a sphere of radius sqrt(presence² + height²), which holds the whole presence
            // cylinder; InPresence then trims the corners.
            float presence = Presence(S);
            float height = Mathf.Max(0.5f, T("storm.presence-height"));
            near.Clear();
            AreaReach.InRange(p.transform.position,
                Mathf.Sqrt(presence * presence + height * height), near);
            Character picked = null;
            int seen = 0;
            for (int i = 0; i < near.Count; i++)
            {
                Character c = near[i];
                if (c == null || c == p || c.IsDead() || !HitBuilder.Hostile(p, c)
                    || !InPresence(p, c, presence))
                {
                    continue;
                }
                if (!Wet(c))
                {
                    continue;
                }
                // Reservoir sampling: the n-th qualifying target replaces the pick with chance
                // 1/n, so every candidate ends up equally likely without being stored. With three
                // candidates the third wins 1/3, and the second wins 1/2 * 2/3 = 1/3.
                seen++;
                if (UnityEngine.Random.Range(0, seen) == 0)
                {
                    picked = c;
                }
            }
            near.Clear();
            return picked;
        }

        public static Character Roll(Player p, bool extra)
        {
            if (p == null || p.IsDead())
            {
                return null;
            }
            Rolls++;
            if (extra)
            {
                ExtraRolls++;
            }
            Link.Count("asc.storm.bolt.roll");
            // The roll passes only when Random.value falls below Chance(). A miss and "no wet
            // target" are counted apart.
            if (UnityEngine.Random.value >= Chance())
            {
                Misses++;
                Link.Count("asc.storm.bolt.miss");
                return null;
            }
            Character target = Pick(p);
            if (target == null)
            {
                Empty++;
                Link.Count("asc.storm.bolt.empty");
                return null;
            }
            Hits++;
            Link.Count("asc.storm.bolt.hit");
            Discharge(p, target);
            return target;
        }

        /// <summary>
        /// True only while a bolt's Damage call runs; the Outgoing prefix reads it to mark bolt
        /// hits and to skip split buildup on them. It is cleared in finally, so a throwing Damage
        /// call cannot leave it set.
        /// </summary>
        [ThreadStatic]
        static bool bolting;
        public static bool Bolting => bolting;

        public static float BoltDamage(Player p)
        {
            StatSet set = S;
            // Lightning is the larger of will-floor and weapon total damage times will-share, then
            // scaled by DamagePct. Example: floor 10, weapon 60, share 0.25 gives 15 before
            // scaling; unarmed gives the floor.
            float weapon = p != null ? (p.GetCurrentWeapon()?.GetDamage().GetTotalDamage() ?? 0f) : 0f;
            var dmg = new HitData.DamageTypes { m_lightning = Mathf.Max(T("storm.will-floor"), weapon * Mathf.Max(0f, T("storm.will-share"))) };
            DamageModel.Scale(ref dmg, set, set?.Get(Stat.DamagePct) ?? 0f);
            return dmg.m_lightning;
        }

        public static float Discharge(Player p, Character t)
        {
            if (p == null || t == null || t.IsDead())
            {
                return 0f;
            }
            float dmg = BoltDamage(p);
            Vector3 mark = t.GetCenterPoint();
            // Sets only where the visual starts: just below a riding player, or a Floor.Sky point
            // above the target with up to 1.2 units of random horizontal jitter.
            Vector3 origin = Riding(p)
                ? p.transform.position + Vector3.down * 0.35f
                : Floor.Sky(mark, 16f)
                    + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f,
                        UnityEngine.Random.Range(-1.2f, 1.2f));
            StormLordFx.Play(StormLordFx.Cue.Bolt, mark, origin, 1f);
            // Cannot be blocked or dodged, has no push and raises no skill. SetAttacker makes the
            // Outgoing prefix treat the bolt as the local player's hit.
            HitData hit = new HitData
            {
                m_point = mark,
                m_dir = Vector3.down,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = 0f,
                m_skill = Skills.SkillType.None,
                m_skillRaiseAmount = 0f,
                m_blockable = false,
                m_dodgeable = false
            };
            hit.m_damage.m_lightning = dmg;
            hit.SetAttacker(p);
            bolting = true;
            CombatMeter.Tag = "asc.storm.bolt";
            try
            {
                t.Damage(hit);
            }
            finally
            {
                bolting = false;
                CombatMeter.Tag = null;
            }
            Discharges++;
            Link.Count("asc.storm.discharge");
            LastDamage = dmg;
            LastTarget = t;
            Last = "struck " + t.m_name + " for " + dmg.ToString("0.#");
            return dmg;
        }

        const string FleshRpc = "PT_StormFlesh";
        static ZRoutedRpc fleshOn;
        static readonly FieldInfo rpcTable = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
        static float fleshUntil = -1f;

        static void RegisterFlesh()
        {
            // Runs once per ZRoutedRpc instance. The private m_functions table is checked by hash
            // so that a handler already present under this name is not registered twice.
            if (ZRoutedRpc.instance == null || fleshOn == ZRoutedRpc.instance)
            {
                return;
            }
            if (rpcTable.GetValue(ZRoutedRpc.instance) is System.Collections.IDictionary table
                && table.Contains(FleshRpc.GetStableHashCode()))
            {
                fleshOn = ZRoutedRpc.instance;
                return;
            }
            ZRoutedRpc.instance.Register<ZDOID>(FleshRpc, (_, id) =>
            {
                try
                {
                    // The target arrives as a ZDOID and is resolved on this client; a target that
                    // is not loaded reaches Flesh as null, which still rolls but plays no arc.
                    GameObject o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                    Flesh(o != null ? o.GetComponent<Character>() : null);
                }
                catch (Exception e) { Guard.Report("повелитель бури: плоть", e); }
            });
            fleshOn = ZRoutedRpc.instance;
        }

        public static bool Flesh(Character target)
        {
            Player p = Player.m_localPlayer;
            // Counted on every call, before any check.
            FleshReports++;
            if (p == null || p.IsDead() || !Flag(Stat.ConductiveFlesh) || !Flag(Stat.ThunderWill))
            {
                return false;
            }
            // Calls inside the flesh-window (at least 0.1 s) after an accepted one are dropped.
            // The result is true when a roll was made, even if that roll misses.
            if (Time.time < fleshUntil)
            {
                FleshLimited++;
                return false;
            }
            fleshUntil = Time.time + Mathf.Max(0.1f, T("storm.flesh-window"));
            FleshChecks++;
            Link.Count("asc.storm.flesh");
            if (target != null)
            {
                StormLordFx.Play(StormLordFx.Cue.FleshArc, target.GetCenterPoint(), p.GetCenterPoint(), 1f);
            }
            Roll(p, true);
            return true;
        }

        public static bool FleshCandidate(Character target, Player from, HitData hit)
        {
            try
            {
                if (target == null || from == null || hit == null)
                {
                    return false;
                }
                int flags = HitFlags.Of(hit);
                // The hit must carry 0x20000000, which Outgoing adds to non-bolt hits when
                // ConductiveFlesh is held, and must lack 0x10000000, the bolt mark. The target
                // must also be unshocked and wet, so only a first shock on a wet target qualifies.
                return (flags & 0x20000000) != 0
                    && (flags & 0x10000000) == 0
                    && ShockAilment.Current(target) <= 0f
                    && Wet(target);
            }
            catch (Exception e) { Guard.Report("повелитель бури: шок", e); return false; }
        }

        public static void FirstShock(Character target, Player from)
        {
            if (target == null || from == null)
            {
                return;
            }
            try
            {
                // The local attacker handles it directly; otherwise the request goes to the client
                // that owns the attacking player's ZDO, since Flesh checks that client's own
                // stats.
                if (from == Player.m_localPlayer)
                {
                    Flesh(target);
                    return;
                }
                ZNetView tnView = from.m_nview;
                if (tnView == null || !tnView.IsValid())
                {
                    return;
                }
                RegisterFlesh();
                ZRoutedRpc.instance?.InvokeRoutedRPC(tnView.GetZDO().GetOwner(), FleshRpc,
                    target.GetZDOID());
            }
            catch (Exception e) { Guard.Report("повелитель бури: шок", e); }
        }

        public static bool SplitForTest(Character target, HitData hit, bool crit)
        {
            // Does the same as the split branch of Outgoing, but without the lightning check for
            // the cue and without Link or LastSplit.
            StatSet set = S;
            if (set == null || !set.Has(Stat.SkySplit) || !crit || !Wet(target))
            {
                return false;
            }
            CrossAilments.Add(hit, Stat.AilmentBuildPct, Subject.Shock, Mathf.Max(0f, T("storm.split-buildup")));
            Splits++;
            StormLordFx.Play(StormLordFx.Cue.SplitCrit, target.GetCenterPoint(), Player.m_localPlayer.GetCenterPoint(), 1f);
            return true;
        }

        /// <summary>
        /// Seconds a shock note stays valid for the death check.
        /// </summary>
        const float ShockMemory = 3f;
        /// <summary>
        /// Maps ZDOID to the last Time.time at which a hit from the local player found that target
        /// shocked. The map is wiped whole once it exceeds 256 entries.
        /// </summary>
        static readonly Dictionary<ZDOID, float> shockSeen = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Called from the damage prefix, before the hit lands, so a killing blow that clears the
        /// shock still finds it noted.
        /// </summary>
        static void NoteShock(Character c)
        {
            if (c == null || !Shocked(c))
            {
                return;
            }
            if (shockSeen.Count > 256) { shockSeen.Clear(); }
            shockSeen[c.GetZDOID()] = Time.time;
        }

        public static bool ShockedAtDeath(Character c)
        {
            if (c == null)
            {
                return false;
            }
            if (Shocked(c))
            {
                return true;
            }
            if (DamageNet.Has(c, SEMan.s_statusEffectLightning))
            {
                return true;
            }
            // Example: noted at 10.0, a death at 12.5 is 2.5 <= 3 and counts, while a death at
            // 13.2 does not.
            return shockSeen.TryGetValue(c.GetZDOID(), out float seen) && Time.time - seen <= ShockMemory;
        }

        public static void Killed(Character c)
        {
            Player p = Player.m_localPlayer;
            if (p == null || c == null || p.IsDead() || !Flag(Stat.ThunderVictory)
                || !ShockedAtDeath(c))
            {
                return;
            }
            // Removing the note stops a later Killed call for the same ZDOID from matching on the
            // old shock.
            shockSeen.Remove(c.GetZDOID());
            float before = p.GetAdrenaline();
            p.AddAdrenaline(Mathf.Max(0f, T("storm.victory-adrenaline")));
            float after = p.GetAdrenaline();
            Victories++;
            Link.Count("asc.storm.victory");
            // If adrenaline went down, it is treated as having wrapped past the maximum. Example:
            // max 100, before 90, after 10 gives 10 + 100 - 90 = 20.
            LastAdrenaline = after >= before ? after - before : after + p.GetMaxAdrenaline() - before;
            StormLordFx.Play(StormLordFx.Cue.Victory, c.GetCenterPoint(), p.GetCenterPoint(), 1f);
        }

        public static void Echo(Player p)
        {
            if (p == null || !Flag(Stat.StormEcho))
            {
                return;
            }
            // Echo-seconds (at least 0.5) times the local buff factor; a new activation replaces
            // the end time rather than adding to it.
            echoUntil = Time.time + Mathf.Max(0.5f, T("storm.echo-seconds")) * Effects.LocalBuffFactor();
            Echoes++;
            Link.Count("asc.storm.echo");
            StormLordFx.Play(StormLordFx.Cue.Echo, p.GetCenterPoint(), p.GetCenterPoint(), 1f);
            Show(p);
        }

        static int wardFrame = -1;
        static Character wardFrom;

        public static float Ward(Player player, Character attacker)
        {
            // Returns the damage reduction fraction (0..1). It is non-zero only for the local
            // player who holds RainWard and is wet, against a living, hostile, wet attacker inside
            // the presence radius.
            if (player == null || player != Player.m_localPlayer || attacker == null || attacker == player)
            {
                return 0f;
            }
            StatSet set = S;
            if (set == null || !set.Has(Stat.RainWard) || !player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                return 0f;
            }
            if (attacker.IsDead() || !HitBuilder.Hostile(player, attacker) || !Wet(attacker))
            {
                return 0f;
            }
            if (!InPresence(player, attacker, Presence(set)))
            {
                return 0f;
            }
            // During an EvasionForecast the value is returned without marking the frame or the
            // probe, so forecast hits do not trigger the ward cue.
            if (!EvasionForecast.Active)
            {
                wardFrame = Time.frameCount;
                wardFrom = attacker;
            }
            float reduction = Mathf.Clamp01(T("storm.ward-reduction"));
            if (!EvasionForecast.Active)
            {
                probeWard = reduction;
            }
            return reduction;
        }

        /// <summary>
        /// Diagnostics for hits on the local player, active only while Probe is set. The early
        /// prefix records incoming damage and health and clears the ward marks, so only a Ward call
        /// made during this hit shows up. The late postfix writes the summary to LastProbe.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class WardProbe
        {
            static bool Prepare() { return true; }

            [HarmonyPriority(1100)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (!Probe || __instance == null || __instance != Player.m_localPlayer || hit == null)
                {
                    return;
                }
                probeIn = hit.GetTotalDamage();
                probeHp = __instance.GetHealth();
                probeWard = 0f;
                wardFrame = -1;
            }

            [HarmonyPriority(-1)]
            static void Postfix(Character __instance, HitData hit)
            {
                if (!Probe || __instance == null || __instance != Player.m_localPlayer || hit == null)
                {
                    return;
                }
                LastProbe = "in " + probeIn.ToString("0.#") + " -> out " + hit.GetTotalDamage().ToString("0.#")
                    + ", health -" + (probeHp - __instance.GetHealth()).ToString("0.#")
                    + ", ward " + probeWard.ToString("P0") + ", "
                    + "shock on you " + ShockAilment.Current(__instance).ToString("P0") + ", avoided " + IncomingHit.Avoided
                    + ", armour " + ((Player)__instance).GetBodyArmor().ToString("0.#");
            }
        }

        /// <summary>
        /// Probe scratch values, shared between Ward and WardProbe.
        /// </summary>
        static float probeIn, probeHp, probeWard;
        public static string LastProbe = "";
        public static bool Probe;

        static void Show(Player p)
        {
            // Each of the three status entries is shown while its condition holds. Its shown flag
            // makes sure Hide is called only once, after a Show.
            StatSet set = S;
            if (EchoOn)
            {
                TimedStatus.Show("StormEcho", "Echo of the Storm",
                    "Your trinkets woke the storm: Will of Thunder strikes more often for a while.",
                    "v2:shock", EchoLeft, false,
                    "+" + Mathf.RoundToInt(T("storm.echo-chance") * 100f) + "%", false, false,
                    StatusIcons.Stats(new[] { Stat.StormEcho }));
                shownEcho = true;
            }
            else if (shownEcho)
            {
                TimedStatus.Hide("StormEcho");
                shownEcho = false;
            }
            if (reachApplied > 0f)
            {
                TimedStatus.Show("StormReach", "Open Sky",
                    "Riding high widens your area of effect; the full bonus at "
                    + T("storm.reach-height").ToString("0.#") + " m above the ground.",
                    "v2:area", 0f, false,
                    "+" + Mathf.RoundToInt(reachApplied * 100f) + "%", true, false,
                    StatusIcons.Stats(new[] { Stat.SkyReach }));
                shownReach = true;
            }
            else if (shownReach)
            {
                TimedStatus.Hide("StormReach");
                shownReach = false;
            }
            if (set != null && set.Has(Stat.RainWard) && p != null && !p.IsDead()
                && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                TimedStatus.Show("StormWard", "Mantle of Rain",
                    "You are wet: hits from wet enemies within your presence deal you less damage.",
                    "v2:wet", 0f, false,
                    "-" + Mathf.RoundToInt(T("storm.ward-reduction") * 100f) + "%", true, false,
                    StatusIcons.Stats(new[] { Stat.RainWard }));
                shownWard = true;
            }
            else if (shownWard)
            {
                TimedStatus.Hide("StormWard");
                shownWard = false;
            }
        }

        static bool shownEcho, shownReach, shownWard;

        public static void Reset()
        {
            // Clears timers, marks and the scheduled roll. If a reach bonus is still baked into
            // the stats, a full recompute is requested to remove it.
            nextWill = 0f;
            echoUntil = -1f;
            fleshUntil = -1f;
            wasRiding = false;
            bolting = false;
            wardFrame = -1;
            wardFrom = null;
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                Show(p);
                if (reachApplied != 0f)
                {
                    FullRecomputes++;
                    Progress.Current?.RecomputeStats();
                }
            }
        }

        /// <summary>
        /// Riding state from the previous slow tick, used to spot the moment of takeoff.
        /// </summary>
        static bool wasRiding;

        /// <summary>
        /// Acts on every hit the local player deals to another character: notes shocks for
        /// ThunderVictory, sets the bolt or conductive flag, and adds shock buildup on wet crits.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Outgoing
        {
            static bool Prepare() { return true; }

            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, ref HitData hit)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || __instance == null || __instance == p || hit == null
                        || hit.GetAttacker() != p)
                    {
                        return;
                    }
                    StatSet set = StormLord.S;
                    if (set == null)
                    {
                        return;
                    }
                    if (set.Has(Stat.ThunderVictory))
                    {
                        NoteShock(__instance);
                    }
                    // The flags are written back only when they changed.
                    int flags = HitFlags.Of(hit);
                    if (StormLord.bolting)
                    {
                        flags |= 0x10000000;
                    }
                    else if (set.Has(Stat.ConductiveFlesh))
                    {
                        flags |= 0x20000000;
                    }
                    if (flags != HitFlags.Of(hit))
                    {
                        HitFlags.Set(hit, flags);
                    }
                    if (!bolting && set.Has(Stat.SkySplit) && CriticalHits.CritOf(hit, out _)
                        && Wet(__instance))
                    {
                        float buildup = Mathf.Max(0f, T("storm.split-buildup"));
                        CrossAilments.Add(hit, Stat.AilmentBuildPct, Subject.Shock, buildup);
                        Splits++;
                        Link.Count("asc.storm.split");
                        LastSplit = buildup;
                        if (hit.m_damage.m_lightning > 0f)
                        {
                            StormLordFx.Play(StormLordFx.Cue.SplitCrit, hit.m_point, p.GetCenterPoint(), 1f);
                        }
                    }
                }
                catch (Exception e) { Guard.Report("повелитель бури", e); }
            }
        }

        /// <summary>
        /// A successful trinket activation by the local player opens the echo window.
        /// </summary>
        [HarmonyPatch(typeof(TrinketEffects), nameof(TrinketEffects.Activate))]
        static class Activation
        {
            static bool Prepare() { return true; }

            static void Postfix(Player me, bool __result)
            {
                if (!__result || me == null || me != Player.m_localPlayer)
                {
                    return;
                }
                try
                {
                    StormLord.Echo(me);
                }
                catch (Exception e) { Guard.Report("повелитель бури: эхо", e); }
            }
        }

        /// <summary>
        /// Runs last on hits to the local player. It acts only when Ward marked this same frame,
        /// clears the mark, and skips avoided hits.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class WardShown
        {
            static bool Prepare() { return true; }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Character __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer || wardFrame != Time.frameCount)
                {
                    return;
                }
                wardFrame = -1;
                if (IncomingHit.Avoided)
                {
                    return;
                }
                try
                {
                    Warded++;
                    Link.Count("asc.storm.ward");
                    LastWard = Mathf.Clamp01(T("storm.ward-reduction"));
                    Player p = (Player)__instance;
                    StormLordFx.Play(StormLordFx.Cue.Ward, p.GetCenterPoint(), wardFrom != null ? wardFrom.GetCenterPoint() : p.GetCenterPoint() + p.transform.forward, 1f);
                }
                catch (Exception e) { Guard.Report("повелитель бури: покров", e); }
            }
        }

        /// <summary>
        /// Every frame, the RPC registration is checked and the roll timer runs. The first frame
        /// with ThunderWill only schedules, so the first roll comes one interval later, and losing
        /// the stat clears the schedule. The rest runs four times a second.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Tick
        {
            /// <summary>
            /// Time of the next slow tick.
            /// </summary>
            static float nextSlow;

            static bool Prepare() { return true; }

            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead())
                {
                    return;
                }
                try
                {
                    StormLord.RegisterFlesh();
                    if (!StormLord.Flag(Stat.ThunderWill))
                    {
                        StormLord.nextWill = 0f;
                    }
                    else if (StormLord.nextWill <= 0f)
                    {
                        StormLord.nextWill = Time.time + Mathf.Max(0.2f, StormLord.T("storm.will-interval"));
                    }
                    else if (Time.time >= StormLord.nextWill)
                    {
                        StormLord.nextWill = Time.time + Mathf.Max(0.2f, StormLord.T("storm.will-interval"));
                        StormLord.Roll(__instance, false);
                    }
                    if (Time.time < nextSlow)
                    {
                        return;
                    }
                    nextSlow = Time.time + 0.25f;
                    bool riding = StormLord.Riding(__instance);
                    // The takeoff cue plays only on the rising edge from not riding to riding.
                    if (riding && !wasRiding)
                    {
                        Takeoffs++;
                        Link.Count("asc.storm.cloud");
                        StormLordFx.Play(StormLordFx.Cue.CloudForm, __instance.transform.position, __instance.transform.position,
                            CloudRadius(__instance));
                    }
                    wasRiding = riding;
                    DeclareCloud(__instance, riding);
                    UpdateReach(__instance);
                    // Drops an expired echo window, or one whose stat is gone, so the status
                    // display sees it as off.
                    if (echoUntil > 0f && (!Flag(Stat.StormEcho) || echoUntil <= Time.time))
                    {
                        echoUntil = -1f;
                    }
                    Show(__instance);
                }
                catch (Exception e) { Guard.Report("повелитель бури", e); }
            }
        }

        /// <summary>
        /// A fresh spawn of the local player resets the timers and the display.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Spawn
        {
            static bool Prepare() { return true; }

            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    StormLord.Reset();
                }
            }
        }

        /// <summary>
        /// Before death: drops AirRain, clears the cloud flag, cancels the echo and the scheduled
        /// roll.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        static class Death
        {
            static bool Prepare() { return true; }

            static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                try
                {
                    AirRain.Drop(__instance);
                    DeclareCloud(__instance, false);
                    StormLord.echoUntil = -1f;
                    StormLord.nextWill = 0f;
                    wasRiding = false;
                }
                catch (Exception e) { Guard.Report("повелитель бури", e); }
            }
        }

        /// <summary>
        /// On shutdown, drops timers and references to world objects. Setting fleshOn to null
        /// forces a new registration against the next ZRoutedRpc instance.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            static bool Prepare() { return true; }

            static void Prefix()
            {
                StormLord.nextWill = 0f;
                StormLord.echoUntil = -1f;
                StormLord.fleshUntil = -1f;
                shockSeen.Clear();
                StormLord.wasRiding = false;
                StormLord.fleshOn = null;
                StormLord.LastTarget = null;
                StormLord.wardFrom = null;
            }
        }

        /// <summary>
        /// At game start, forgets the old instance and registers again; the table check in
        /// RegisterFlesh prevents a duplicate.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class HookGame
        {
            static bool Prepare() { return true; }

            static void Postfix()
            {
                StormLord.fleshOn = null;
                StormLord.RegisterFlesh();
            }
        }
    }
}
