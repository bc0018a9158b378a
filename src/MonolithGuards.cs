/*
 * Runs a timed monolith siege in which one peer wakes a stone, a dome rises, and waves of guards
 * spawn around it until every planned guard is down or the time runs out. If no participant is
 * left alive, or one stays outside the dome too long, the siege is lost instead. The leading peer
 * keeps all live state in static fields and is the only peer that spawns guards and gathers loot.
 * That peer mirrors the state onto the stone's ZDO through Publish and writes world keys for the
 * running siege, the won generation and the cooldown, and other peers read these through Read,
 * Participant and OutLeft. Ticks come from SiegeTicker and a Player.Update postfix through Pump,
 * while non-leading peers report guard deaths by routed RPC. Wake must reset everything before the
 * first tick, and a siege ends through the win branch of Tick, through Fail, through Drop, or when
 * the scene unloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static class MonolithGuards
    {
        /// <summary>
        /// Prefix of the per-player unique key, and of the stone key that guards carry in their
        /// ZDO, followed by the rounded x_z of the stone.
        /// </summary>
        public const string WonPrefix = "pt.guard.";
        /// <summary>
        /// How far a guard may stray from its home, handed to every spawned guard. The loot
        /// eruption also uses it as the upper bound of its angular jitter.
        /// </summary>
        const float Leash = 18f;
        /// <summary>
        /// World-key prefixes. Each key ends in the stone's rounded x_z, and the setters here store
        /// the line as the key, a space, and then the value.
        /// </summary>
        public const string WorldPrefix = "pov_mono_won_";
        public const string CooldownPrefix = "pov_mono_cooldown_";
        /// <summary>
        /// ZDO keys on the stone's view, written only by its owner. StateKey holds 0 for none, 1
        /// for running, 2 for won and 3 for lost.
        /// </summary>
        public const string StateKey = "pt_mono_state";
        public const string FromKey = "pt_mono_from";
        public const string LenKey = "pt_mono_len";
        public const string WaveKey = "pt_mono_wave";
        public const string WavesKey = "pt_mono_waves";
        public const string BeatKey = "pt_mono_beat";
        public const string WhoKey = "pt_mono_who";
        public const string OutKey = "pt_mono_out";
        public const string SiegeIdKey = "pt_mono_sid";
        /// <summary>
        /// Network time in milliseconds at Wake, at least 1. Read compares it with a player's stale
        /// mark so that an outcome the player was already marked past is not credited again.
        /// </summary>
        static long siegeId;
        /// <summary>
        /// The stone's generation when the outcome was published. Read credits a win only when this
        /// is at least the stone's current generation.
        /// </summary>
        public const string OutcomeGenKey = "pt_mono_ogen";
        /// <summary>
        /// Seconds without a heartbeat after which another peer treats a running siege as
        /// abandoned.
        /// </summary>
        const double Orphaned = 15;
        /// <summary>
        /// Seconds a participant may stay outside the dome before the siege is lost.
        /// </summary>
        const float OutGrace = 5f;
        /// <summary>
        /// Local Time.time before which a non-forced Publish is skipped, so ZDO writes happen at
        /// most once per second.
        /// </summary>
        static float publishAt;
        /// <summary>
        /// Player IDs taking part in the current siege. It is filled at Wake and by DomeExit.Enlist
        /// on every tick.
        /// </summary>
        static readonly HashSet<long> who = new HashSet<long>();
        /// <summary>
        /// Participants who died during this siege. DomeExit.Look uses it to decide whether anyone
        /// is still alive.
        /// </summary>
        static readonly HashSet<long> fell = new HashSet<long>();
        /// <summary>
        /// Time.time when some participant was first seen outside the dome, or -1 while everyone is
        /// inside.
        /// </summary>
        static float outSince = -1;
        /// <summary>
        /// Per stone key, the Time.time at which Read first saw its world siege marker missing
        /// while the ZDO still said running.
        /// </summary>
        static readonly Dictionary<string, float> siegeKeyGone = new Dictionary<string, float>();
        /// <summary>
        /// ZDO keys on each guard: the key of the stone it belongs to, its damage scale, and the
        /// network time it stays valid until.
        /// </summary>
        public const string GuardStoneKey = "pt_mono_at";
        public const string GuardHitKey = "pt_mono_hit";
        public const string GuardUntilKey = "pt_mono_until";
        /// <summary>
        /// Radius of the dome. It is also the radius for enlisting participants and for counting
        /// nearby players.
        /// </summary>
        public const float Circle = 24f;
        /// <summary>
        /// Configured guards per wave. A missing config entry gives 0, which switches the whole
        /// feature off through On.
        /// </summary>
        public static int Guards => Plugin.MonolithGuardCount == null ? 0 : Plugin.MonolithGuardCount.Value;
        public static bool On => Guards > 0;
        /// <summary>
        /// x and z are rounded to whole units, so (10.4, 3, -7.6) gives "pt.guard.10_-8". Positions
        /// that round alike are treated as the same stone throughout this class.
        /// </summary>
        public static string KeyAt(Vector3 at)
        {
            return WonPrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }

        public static string WorldKeyAt(Vector3 at)
        {
            return WorldPrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }

        static string CooldownKeyAt(Vector3 at)
        {
            return CooldownPrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }

        /// <summary>
        /// The world siege marker holds a network-time deadline. For example, a deadline of 1000 at
        /// a network time of 940 gives left = 60 and true. A marker that has expired is removed
        /// here as a side effect, and a missing or unparseable value gives false with left at 0.
        /// </summary>
        public static bool SiegeLive(Vector3 at, out double left)
        {
            left = 0;
            var zone = ZoneSystem.instance;
            var zn = ZNet.instance;
            if (zone == null || zn == null) return false;
            string key = SiegeKeyAt(at);
            if (!WorldKeys.Get(key, out var raw)) return false;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double until)) return false;
            left = until - zn.GetTimeSeconds();
            if (left > 0) return true;
            WorldKeys.Remove(key);
            left = 0;
            return false;
        }

        // метка пишется миру, поэтому время берём оттуда, а не по локальным часам
        static double SiegeUntil(double seconds)
        {
            // With no network instance this returns 0, and SiegeUntil(0) reads as the current
            // network time.
            var zn = ZNet.instance;
            return zn == null ? 0 : zn.GetTimeSeconds() + seconds;
        }

        /// <summary>
        /// Writes the siege state to the stone's ZDO, claiming ownership first and doing nothing
        /// when ownership can't be had. Calls with now false are throttled to one per second.
        /// </summary>
        static void Publish(int state, bool now = false)
        {
            if (!now && Time.time < publishAt) return;
            publishAt = Time.time + 1f;
            var m = RuneMonolith.At(stone);
            var nv = m != null ? m.View : null;
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return;
            var zdo = nv.GetZDO();
            zdo.Set(StateKey, state);
            // Start time in network seconds is the current time minus the local seconds elapsed
            // since `started`. Because `started` lies up to 4.8 s in the future during the dome
            // delay, Max keeps the elapsed time at 0 until then.
            zdo.Set(FromKey, (long)(SiegeUntil(0) - Mathf.Max(0f, Time.time - started)));
            zdo.Set(LenKey, eventDuration);
            zdo.Set(WaveKey, Mathf.Clamp(wave, 0, Mathf.Max(1, plannedWaves)));
            zdo.Set(WavesKey, plannedWaves);
            // Heartbeat. Other peers treat the siege as orphaned when this is more than Orphaned
            // seconds old.
            zdo.Set(BeatKey, (long)SiegeUntil(0));
            zdo.Set(SiegeIdKey, siegeId);
            zdo.Set(OutcomeGenKey, Monoliths.Generation(stone));
            // Participants are exposed only while running or after a win, so the dome gate and the
            // win credit in Read can check them.
            zdo.Set(WhoKey, state == 1 || state == 2 ? DomeExit.Join(who) : "");
            // Deadline on the DomeExit clock when the out grace ends. For example, after 2 s
            // outside it is NowMs + 3000, and it is 0 when nobody is out or the siege is not
            // running.
            zdo.Set(OutKey, state == 1 && outSince >= 0 ? DomeExit.NowMs + (long)((OutGrace - (Time.time - outSince)) * 1000) : 0L);
        }

        /// <summary>
        /// The leading peer answers from its own set for its stone, and every other case reads the
        /// published participant list. An id of 0 is never a participant.
        /// </summary>
        public static bool Participant(Vector3 at, long id)
        {
            if (id == 0) return false;
            if (live && KeyAt(at) == KeyAt(stone)) return who.Contains(id);
            var m = RuneMonolith.At(at);
            var nv = m != null ? m.View : null;
            return nv != null && nv.IsValid() && DomeExit.Has(nv.GetZDO().GetString(WhoKey, ""), id);
        }

        /// <summary>
        /// Converts the published out-grace deadline into time left through DomeExit.LeftOf, and
        /// gives 0 when the stone has no valid view.
        /// </summary>
        public static float OutLeft(Vector3 at)
        {
            var m = RuneMonolith.At(at);
            var nv = m != null ? m.View : null;
            if (nv == null || !nv.IsValid()) return 0;
            return DomeExit.LeftOf(nv.GetZDO().GetLong(OutKey, 0));
        }

        /// <summary>
        /// Gives other peers the siege state of a stone. It returns false when there is no valid
        /// view or network, or when the state is 0.
        /// </summary>
        public static bool Read(Vector3 at, out int state, out float passed, out int length, out int wave, out int waves)
        {
            state = 0;
            passed = 0;
            length = 0;
            wave = 0;
            waves = 0;
            var m = RuneMonolith.At(at);
            var nv = m != null ? m.View : null;
            var zn = ZNet.instance;
            if (nv == null || !nv.IsValid() || zn == null) return false;
            var zdo = nv.GetZDO();
            state = zdo.GetInt(StateKey, 0);
            var me = Player.m_localPlayer;
            // This is how a participant who isn't leading gets credit: a won state, with a siege
            // id newer than the player's stale mark and a current generation, is recorded as a win
            // for the local player.
            if (state == 2 && me != null && Participant(at, me.GetPlayerID())
                && zdo.GetLong(SiegeIdKey, 0) > StaleMark(me, at)
                && zdo.GetInt(OutcomeGenKey, 0) >= Monoliths.Generation(at))
                Remember(me, at);
            if (state == 0) return false;
            length = zdo.GetInt(LenKey, 0);
            wave = zdo.GetInt(WaveKey, 0);
            waves = zdo.GetInt(WavesKey, 0);
            long from = zdo.GetLong(FromKey, 0);
            // Seconds since the published start, in network time. It is 0 when no start was
            // written.
            passed = from > 0 ? Mathf.Max(0f, (float)(zn.GetTimeSeconds() - from)) : 0;
            // Runs only on a peer that does not lead a siege at this stone, or that leads another
            // stone while this one has no live world marker. It lets such peers end a siege whose
            // leader has vanished.
            if (state == 1 && (!Live || !FightingAt(at)))
            {
                long beat = zdo.GetLong(BeatKey, 0);
                // With a heartbeat, a beat at 500 read at 520 is 20 s old, which is over 15, so
                // the siege is orphaned. Without a heartbeat, it counts as orphaned once more than
                // 30 s have passed beyond the siege length.
                bool orphaned = beat > 0 ? zn.GetTimeSeconds() - beat > Orphaned : length > 0 && passed > length + 30f;
                string key = KeyAt(at);
                if (WorldSiege(at))
                    siegeKeyGone.Remove(key);
                else
                {
                    // The marker must stay missing for over 3 s before the siege is ended, so a
                    // brief gap in world keys does not end it.
                    if (!siegeKeyGone.TryGetValue(key, out float noticed)) siegeKeyGone[key] = noticed = Time.time;
                    if (Time.time - noticed > 3f)
                    {
                        siegeKeyGone.Remove(key);
                        // The outcome comes from the world win record. The ZDO is reset to 0 when
                        // ownership can be had, so later reads see no siege, while this call still
                        // reports 2 or 3 once.
                        state = WorldWon(at) ? 2 : 3;
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        if (nv.IsOwner()) zdo.Set(StateKey, 0);
                        Plugin.Log?.LogInfo("[Монолит] у камня " + at + " мировой метки осады нет - осада окончена ("
                            + (state == 2 ? "победа" : "поражение") + ")");
                        return true;
                    }
                }
                // An orphaned siege reports a loss for this call and clears the ZDO state when
                // possible.
                if (orphaned)
                {
                    state = 3;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    if (nv.IsOwner()) zdo.Set(StateKey, 0);
                    Plugin.Log?.LogInfo("[Монолит] осада без ведущего у камня " + at + " - снята");
                }
            }
            return true;
        }

        /// <summary>
        /// Resets only the state. The participant and out-grace keys keep their last values.
        /// </summary>
        static void Unpublish()
        {
            var m = RuneMonolith.At(stone);
            var nv = m != null ? m.View : null;
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (nv.IsOwner()) nv.GetZDO().Set(StateKey, 0);
        }

        /// <summary>
        /// Yields the coordinate part of every won key. For example, "pov_mono_won_10_-8 3" yields
        /// "10_-8". It yields nothing when there is no zone system.
        /// </summary>
        public static IEnumerable<string> WorldWonPlaces()
        {
            if (ZoneSystem.instance == null) yield break;
            foreach (string line in WorldKeys.Lines())
            {
                if (line == null || !line.StartsWith(WorldPrefix, StringComparison.Ordinal)) continue;
                yield return line.Substring(WorldPrefix.Length).Split(' ')[0];
            }
        }

        /// <summary>
        /// The stored value is the stone's generation at the time of the win. An empty or
        /// unparseable value counts as generation 0, so a stone whose generation has since risen
        /// counts as not won.
        /// </summary>
        public static bool WorldWon(Vector3 at)
        {
            if (ZoneSystem.instance == null) return false;
            if (!WorldKeys.Get(WorldKeyAt(at), out var raw)) return false;
            int gen = string.IsNullOrEmpty(raw) || !int.TryParse(raw, out var n) ? 0 : n;
            return gen >= Monoliths.Generation(at);
        }

        /// <summary>
        /// Works like SiegeLive but on the cooldown key: it gives the seconds remaining and removes
        /// an expired key.
        /// </summary>
        public static bool Cooldown(Vector3 at, out double seconds)
        {
            seconds = 0;
            var zone = ZoneSystem.instance;
            var zn = ZNet.instance;
            if (zone == null || zn == null) return false;
            string key = CooldownKeyAt(at);
            if (!WorldKeys.Get(key, out var raw)) return false;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double until)) return false;
            seconds = until - zn.GetTimeSeconds();
            if (seconds > 0) return true;
            WorldKeys.Remove(key);
            seconds = 0;
            return false;
        }

        /// <summary>
        /// Starts a cooldown of one in-game day from now, and writes nothing when any of the three
        /// systems is missing. Any earlier cooldown entry is removed before the new deadline is
        /// written.
        /// </summary>
        static void BeginCooldown(Vector3 at)
        {
            var zone = ZoneSystem.instance;
            var zn = ZNet.instance;
            var env = EnvMan.instance;
            if (zone == null || zn == null || env == null) return;
            string key = CooldownKeyAt(at);
            if (WorldKeys.Has(key)) WorldKeys.Remove(key);
            double until = zn.GetTimeSeconds() + env.m_dayLengthSec;
            WorldKeys.Set(key + " " + until.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True when the feature is off, when the world records a win at the current generation, or
        /// when the player holds the stamped per-player key. The per-player key is not checked
        /// against the generation.
        /// </summary>
        public static bool Won(Player p, Vector3 at)
        {
            return !On || WorldWon(at) || (p != null && p.HaveUniqueKey(Monoliths.Stamp(KeyAt(at))));
        }

        /// <summary>
        /// Adds the player's stamped key once, and rewrites the world win key only when its stored
        /// generation differs from the current one.
        /// </summary>
        public static void Remember(Player p, Vector3 at)
        {
            if (p != null && !p.HaveUniqueKey(Monoliths.Stamp(KeyAt(at)))) p.AddUniqueKey(Monoliths.Stamp(KeyAt(at)));
            if (ZoneSystem.instance == null) return;
            string key = WorldKeyAt(at);
            string val = Monoliths.Generation(at).ToString(CultureInfo.InvariantCulture);
            if (!WorldKeys.Get(key, out var old) || old != val) WorldKeys.Set(key + " " + val);
        }

        /// <summary>
        /// Removes the won and cooldown world keys and clears a finished outcome on the stone. A
        /// running siege and its marker are left alone.
        /// </summary>
        public static void Forget(Vector3 at)
        {
            var zone = ZoneSystem.instance;
            if (zone != null && WorldKeys.Has(WorldKeyAt(at))) WorldKeys.Remove(WorldKeyAt(at));
            if (zone != null && WorldKeys.Has(CooldownKeyAt(at))) WorldKeys.Remove(CooldownKeyAt(at));
            ForgetOutcome(at);
        }
        /// <summary>
        /// Gives -1 for a missing or unparseable entry, so any real mark wins the Math.Max in the
        /// callers.
        /// </summary>
        static long ReadLong(Player p, string key)
        {
            if (p?.m_customData == null || !p.m_customData.TryGetValue(key, out string s)
                || !long.TryParse(s, out long v)) return -1;
            return v;
        }
        const string StalePrefix = "pt.mono.stale.";
        const string StaleAll = "pt.mono.stale.all";

        /// <summary>
        /// A player's effective stale mark for a stone is the larger of the per-stone mark and the
        /// mark for all stones.
        /// </summary>
        internal static long StaleMark(Player p, Vector3 at)
        {
            return Math.Max(ReadLong(p, StalePrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z)),
                            ReadLong(p, StaleAll));
        }

        /// <summary>
        /// Stores the siege id currently on the stone, never lowering an earlier mark, so Read will
        /// not credit that outcome to this player.
        /// </summary>
        public static void MarkStale(Player p, Vector3 at)
        {
            if (p?.m_customData == null) return;
            var m = RuneMonolith.At(at);
            var nv = m != null ? m.View : null;
            long sid = Math.Max(nv != null && nv.IsValid() ? nv.GetZDO().GetLong(SiegeIdKey, 0) : 0,
                                ReadLong(p, StalePrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z)));
            p.m_customData[StalePrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z)] = sid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stores the current network time in milliseconds, the same unit as siegeId, so every
        /// siege started up to now is stale for this player at every stone.
        /// </summary>
        public static void MarkAllStale(Player p)
        {
            if (p?.m_customData == null || ZNet.instance == null) return;
            p.m_customData[StaleAll] = ((long)(ZNet.instance.GetTimeSeconds() * 1000)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only a finished outcome (2 or 3) is cleared, which leaves a running siege untouched.
        /// Ownership is claimed first, and nothing is written without it.
        /// </summary>
        static void ForgetOutcome(Vector3 at)
        {
            var m = RuneMonolith.At(at);
            var nv = m != null ? m.View : null;
            if (nv == null || !nv.IsValid()) return;
            var zdo = nv.GetZDO();
            int s = zdo.GetInt(StateKey, 0);
            if (s != 2 && s != 3) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return;
            zdo.Set(StateKey, 0);
            zdo.Set(WhoKey, "");
            zdo.Set(OutKey, 0L);
        }

        /// <summary>
        /// Removes every won and cooldown world key, keeps siege markers, and returns the number
        /// removed.
        /// </summary>
        public static int ForgetAll()
        {
            if (ZoneSystem.instance == null) return 0;
            int n = 0;
            foreach (string line in WorldKeys.Lines())
            {
                if (string.IsNullOrEmpty(line)) continue;
                string key = line.Split(' ')[0];
                if (!key.StartsWith(WorldPrefix, StringComparison.Ordinal) && !key.StartsWith(CooldownPrefix, StringComparison.Ordinal)) continue;
                WorldKeys.Remove(key);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Number of waves for the configured duration. For example, 100 s at 10 s per wave gives
        /// 10, and it is never below 1.
        /// </summary>
        public static int Waves => Mathf.Max(1, Mathf.CeilToInt(Duration / Mathf.Max(1f, WaveEvery)));
        public static int Duration => Plugin.MonolithSiegeSeconds == null ? 100 : Plugin.MonolithSiegeSeconds.Value;
        /// <summary>
        /// Min keeps a lower configured duration in force, so a configured 60 s stays 60 s in the
        /// Meadows.
        /// </summary>
        static int DurationIn(Heightmap.Biome biome)
        {
            // ранние биомы срезают время: 80 с на Лугах, 100 с в Чёрном лесу
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return Mathf.Min(80, Duration);
                case Heightmap.Biome.BlackForest: return Mathf.Min(100, Duration);
                default: return Duration;
            }
        }
        public static float WaveEvery => Plugin.MonolithWaveSeconds == null ? 10f : Plugin.MonolithWaveSeconds.Value;
        /// <summary>
        /// Counts living players within the dome radius of the current stone, with a floor of 1 for
        /// wave sizing.
        /// </summary>
        static int PeopleNear()
        {
            int near = 0;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, stone) <= Circle) near++;
            return Mathf.Max(1, near);
        }
        public static int Wave => wave;

        /// <summary>
        /// All guards this peer tracks: the spawned pack first, then the halves adopted from fallen
        /// guards.
        /// </summary>
        static IEnumerable<Character> Everyone()
        {
            foreach (var c in pack) yield return c;
            foreach (var c in halves) yield return c;
        }

        /// <summary>
        /// True when every adopted half is dead or gone, which includes having no halves at all.
        /// The win check needs this because the down count covers only the pack.
        /// </summary>
        static bool HalvesDown()
        {
            foreach (var c in halves)
                if (c != null && !c.IsDead() && !dead.Contains(c)) return false;
            return true;
        }

        // Половина, выросшая из павшего стража, перенимает его метки, сторожа и цель.
        internal static void AdoptHalf(Character parent, Character half)
        {
            var pv = parent != null ? parent.m_nview : null;
            var hv = half != null ? half.m_nview : null;
            if (pv == null || !pv.IsValid() || hv == null || !hv.IsValid()) return;
            var from = pv.GetZDO();
            string key = from.GetString(GuardStoneKey, "");
            if (string.IsNullOrEmpty(key)) return;
            var to = hv.GetZDO();
            to.Set(GuardStoneKey, key);
            to.Set(GuardUntilKey, from.GetLong(GuardUntilKey, 0));
            float hit = from.GetFloat(GuardHitKey, 1f);
            if (Mathf.Abs(hit - 1f) >= 0.01f) to.Set(GuardHitKey, hit);
            to.Set("pt.lair.event-mob", true);
            if (half.GetComponent<RunicEvent.Mob>() == null) half.gameObject.AddComponent<RunicEvent.Mob>();
            half.m_faction = parent.m_faction;
            var parentGuard = parent.GetComponent<MonolithGuard>();
            var guard = half.gameObject.AddComponent<MonolithGuard>();
            // Home comes from the parent's guard component. Failing that, it is the current stone
            // when the keys match, and otherwise the parent's position.
            guard.Home = parentGuard != null ? parentGuard.Home : key == KeyAt(stone) ? stone : parent.transform.position;
            guard.Leash = parentGuard != null ? parentGuard.Leash : Leash;
            guard.Hit = parentGuard != null ? parentGuard.Hit : 1f;
            var ai = half.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.SetAlerted(true);
                if (ai is MonsterAI mal)
                {
                    mal.m_avoidFire = false;
                    mal.m_afraidOfFire = false;
                    mal.m_enableHuntPlayer = true;
                    mal.m_huntPlayer = true;
                    mal.SetHuntPlayer(true);
                    mal.m_despawnInDay = false;
                    var parentAi = parent.GetComponent<MonsterAI>();
                    if (parentAi != null && parentAi.m_targetCreature != null) mal.m_targetCreature = parentAi.m_targetCreature;
                }
            }
            // Only the peer leading this stone's siege tracks the half and counts its death. Other
            // peers just configure it.
            if (!LeadsFor(key)) return;
            halves.Add(half);
            var mine = half;
            mine.m_onDeath += () => { if (live && !resolving) dead.Add(mine); };
        }

        /// <summary>
        /// A guard counts as down when this peer saw it die, when another peer reported its ZDOID
        /// by RPC, or when it is dead now. packIds is indexed in step with pack.
        /// </summary>
        static bool Down(int i)
        {
            var c = pack[i];
            if (dead.Contains(c)) return true;
            if (i < packIds.Count && reportedDown.Contains(packIds[i])) return true;
            return c != null && c.IsDead();
        }

        /// <summary>
        /// A wave covers the pack indices from its start to the next wave's start. For example,
        /// with starts [0,3,3] and 5 guards, wave 3 checks indices 3 and 4. An empty wave (wave 2
        /// here) falls back to checking from 0, so it counts as cleared once all earlier guards are
        /// down. With no guards at all the result is false.
        /// </summary>
        static bool WaveCleared(int number)
        {
            if (number < 1 || number > waveFrom.Count) return false;
            int from = waveFrom[number - 1];
            int to = number < waveFrom.Count ? waveFrom[number] : pack.Count;
            if (to <= from) from = 0;
            for (int i = from; i < to; i++)
                if (!Down(i)) return false;
            return to > 0;
        }

        /// <summary>
        /// Counts cleared waves among the last VisageWaves. With 10 waves that is waves 8 to 10,
        /// and with 2 waves it is waves 1 and 2.
        /// </summary>
        static int VisagesEarned()
        {
            int earned = 0;
            for (int number = Mathf.Max(1, plannedWaves - VisageWaves + 1); number <= plannedWaves; number++)
                if (WaveCleared(number)) earned++;
            return earned;
        }

        public const int VisageWaves = 3;  // лики отдают за три финальные волны
        /// <summary>
        /// Number of the last wave raised. It is 0 before the first wave and after an end.
        /// </summary>
        static int wave;
        /// <summary>
        /// Local Time.time at which the siege clock and the first wave start. It is set past the
        /// dome's rise delay.
        /// </summary>
        static float started;
        static float nextWaveAt;
        /// <summary>
        /// Position of the current or most recent siege. Comparisons go through KeyAt, so only the
        /// rounded x and z matter.
        /// </summary>
        static Vector3 stone;
        /// <summary>
        /// True only on the peer leading a running siege.
        /// </summary>
        static bool live;
        /// <summary>
        /// Set while an outcome is being finalized, and after a loss until the deferred cleanup.
        /// Death hooks and loot gathering ignore events while it is set.
        /// </summary>
        static bool resolving;
        static GameObject dome;
        static int felled;
        /// <summary>
        /// Guards planned across all waves. Rise lowers it when a wave is cut short by the room
        /// cap, which keeps the cleared check reachable.
        /// </summary>
        static int plannedTotal;
        static int plannedWaves;
        static int spawned;
        static int waveSize;
        static int wavePeak;
        static int eventDuration;
        static float eventWaveEvery;
        static SiegeTicker ticker;
        static FailureCleanup failureCleanup;
        public static bool Live => live;
        public static Vector3 Where => stone;
        public static int Total => pack.Count;
        public static int Felled => felled;
        /// <summary>
        /// Fraction of the pack felled. For example, 6 of 12 gives 0.5, and an empty pack gives 0.
        /// </summary>
        public static float Part => pack.Count == 0 ? 0f : Mathf.Clamp01((float)felled / pack.Count);
        /// <summary>
        /// True for the stone this peer leads, or for any stone whose world siege marker is still
        /// in the future.
        /// </summary>
        public static bool FightingAt(Vector3 at)
        {
            return (live && KeyAt(at) == KeyAt(stone)) || WorldSiege(at);
        }

        public const string SiegePrefix = "pov_mono_siege_";
        static string SiegeKeyAt(Vector3 at)
        {
            return SiegePrefix + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);
        }
        /// <summary>
        /// Unlike SiegeLive, an expired marker is left in place here.
        /// </summary>
        static bool WorldSiege(Vector3 at)
        {
            var zone = ZoneSystem.instance;
            var zn = ZNet.instance;
            if (zone == null || zn == null) return false;
            if (!WorldKeys.Get(SiegeKeyAt(at), out var raw)) return false;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double until)) return false;
            return until > zn.GetTimeSeconds();
        }
        static void MarkSiege(Vector3 at, float seconds)
        {
            var zone = ZoneSystem.instance;
            var zn = ZNet.instance;
            if (zone == null || zn == null) return;
            string key = SiegeKeyAt(at);
            if (WorldKeys.Has(key)) WorldKeys.Remove(key);
            double until = zn.GetTimeSeconds() + seconds;
            WorldKeys.Set(key + " " + until.ToString("R", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Clears the marker of the current stone only.
        /// </summary>
        static void ClearSiege()
        {
            if (ZoneSystem.instance != null && WorldKeys.Has(SiegeKeyAt(stone))) WorldKeys.Remove(SiegeKeyAt(stone));
        }

        /// <summary>
        /// Refuses when this peer already leads a siege, when the feature is off, or when the stone
        /// is on cooldown or already under siege elsewhere. Otherwise it resets every collection
        /// and counter before anything spawns.
        /// </summary>
        public static bool Wake(Player p, Vector3 at)
        {
            if (p == null || live || !On) return false;
            if (ZNetScene.instance == null) return false;
            if (Cooldown(at, out _)) return false;
            if (WorldSiege(at)) return false;
            // Milliseconds of network time make this id comparable with MarkAllStale marks, and
            // the floor of 1 keeps it above the ZDO default of 0.
            siegeId = Math.Max(1L, (long)(ZNet.instance.GetTimeSeconds() * 1000));
            stone = at;
            felled = 0;
            who.Clear();
            fell.Clear();
            outSince = -1;
            waveFrom.Clear();
            pack.Clear();
            halves.Clear();
            packIds.Clear();
            reportedDown.Clear();
            dead.Clear();
            pile.Clear();
            rolled.Clear();
            resolving = false;
            wave = 0;
            spawned = 0;
            // For example, the Meadows with a configured 100 s gives 80 s, and at 10 s per wave
            // that is 8 waves.
            eventDuration = DurationIn(BiomeAt(stone));
            eventWaveEvery = Mathf.Max(1f, WaveEvery);
            plannedWaves = Mathf.Max(1, Mathf.CeilToInt(eventDuration / eventWaveEvery));
            waveSize = wavePeak = 0;
            plannedTotal = 0;
            live = true;
            long id = p.GetPlayerID();
            if (id != 0) who.Add(id);
            // осада берёт под купол и соседей, стоящих у камня в момент начала
            DomeExit.Enlist(who, stone, Circle);
            // запись пишется миру до первого кадра волны, чтобы другой пир не воткнул
            // ровно такую же между проверкой и появлением своей метки
            MarkSiege(stone, eventDuration + 120f);
            // Marker lifetime is the siege length plus 120 s, so a normal end clears it and a
            // crashed leader's marker still expires.
            dome = RunicDome.SpawnAt(stone, Circle, out string error, CorruptStone(stone));
            if (dome == null) Plugin.Log?.LogWarning("[Монолит] испытание началось без купола: " + error);
            else KeepWhileSiege(dome, stone);
            // With a dome the first wave waits 4.8 s, without one 0.2 s, and Publish reports the
            // start time accordingly.
            float delay = dome != null ? 4.8f : 0.2f;
            started = Time.time + delay;
            Publish(1, true);
            nextWaveAt = started;
            next = 0;
            EnsureTicker();
            MonolithGuardBar.Wake();
            return true;
        }

        /// <summary>
        /// Runs once per siege on the first Rise, after the dome delay, so players who walked in
        /// meanwhile raise the wave size. For example, 4 guards and 3 people give 4 × (1 + 0.75 ×
        /// 2) = 10, and the Plains add 2 for a peak of 12.
        /// </summary>
        static void Muster()
        {
            if (waveSize > 0) return;
            int people = PeopleNear();
            waveSize = Mathf.Max(1, Mathf.RoundToInt(Mathf.Clamp(Guards, 1, 30) * (1f + 0.75f * (people - 1))));
            wavePeak = waveSize + BiomeWaveBonus(BiomeAt(stone));
            plannedTotal = 0;
            for (int number = 1; number <= plannedWaves; number++) plannedTotal += WaveBudget(number);
            Plugin.Log?.LogInfo("[Монолит] осада на " + people + ": база " + waveSize +
                              ", потолок биома " + wavePeak + ", с разгоном всего " + plannedTotal);
        }

        // Та же прикидка, что у Muster.
        public static int WaveBase(int people)
        {
            // Clamps the configured count to 1..30 and adds 75% for each extra person, with people
            // floored at 1.
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Clamp(Guards, 1, 30) * (1f + 0.75f * (Mathf.Max(1, people) - 1))));
        }

        public static int WavePeak(int people, Heightmap.Biome biome)
        {
            return WaveBase(people) + BiomeWaveBonus(biome);
        }
        /// <summary>
        /// Extra guards at the peak per biome: 0 in early biomes, rising to 3 in the two last.
        /// </summary>
        static int BiomeWaveBonus(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.Mountain: return 1;
                case Heightmap.Biome.Plains:
                case Heightmap.Biome.Mistlands: return 2;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth: return 3;
                default: return 0;
            }
        }

        // Волны растут от половины потолка биома до полного к десятой волне.
        static int WaveBudget(int number)
        {
            // Budget grows linearly from half the peak at wave 1 to the full peak at wave 10, then
            // stays there. With a peak of 12, wave 1 gives 6, wave 5 gives 9 and wave 10 gives 12.
            int top = Mathf.Max(waveSize, wavePeak);
            float low = top * 0.5f;
            float t = Mathf.Clamp01((number - 1f) / 9f);
            return Mathf.Max(1, Mathf.RoundToInt(Mathf.Lerp(low, top, t)));
        }

        /// <summary>
        /// Counts tracked guards that are not dead, across both the pack and the halves.
        /// </summary>
        static int AliveGuards()
        {
            int listed = 0;
            foreach (var c in Everyone())
            {
                if (c == null || c.IsDead() || dead.Contains(c)) continue;
                listed++;
            }
            return listed;
        }

        /// <summary>
        /// Waves are due at fixed offsets from the start. For example, after 3 waves at 10 s the
        /// next is due at started + 30, and none is due after the last wave.
        /// </summary>
        static float TimeForNextWave(int completed)
        {
            if (completed >= plannedWaves) return float.PositiveInfinity;
            return started + completed * eventWaveEvery;
        }

        /// <summary>
        /// Increments wave before the bound check. Its start index is recorded even when nothing
        /// spawns, so WaveCleared can still find the empty wave.
        /// </summary>
        static bool Rise()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return false;
            Muster();
            int spawnedBefore = spawned;
            wave++;
            if (wave > plannedWaves) return false;
            waveFrom.Add(pack.Count);
            // Live guards are capped at 1.5 times the peak. For example, with a peak of 12 the cap
            // is 18; with 15 alive the room is 3, so a plan of 9 spawns 3 and plannedTotal drops
            // by 6.
            int plan = Mathf.Min(WaveBudget(wave), plannedTotal - spawned);
            int room = Mathf.Max(0, Mathf.CeilToInt(Mathf.Max(waveSize, wavePeak) * 1.5f) - AliveGuards());
            int count = Mathf.Min(plan, room);
            plannedTotal -= plan - count;
            if (count <= 0) return false;
            // The seed mixes the rounded stone coordinates with the wave number, so a given stone
            // and wave always roll the same sequence. The final OR keeps it non-zero.
            uint seed = (uint)(Mathf.RoundToInt(stone.x) * 73856093 ^ Mathf.RoundToInt(stone.z) * 19349663
                               ^ wave * 83492791) | 1u;
            var biome = BiomeAt(stone);
            bool stoneCorrupt = CorruptStone(stone);
            var kinBiome = stoneCorrupt ? Heightmap.Biome.Mistlands : biome;
            // знаменитость бывает ровно в одной волне
            bool final = wave == plannedWaves && RunicBiomeKin.HasChampion(kinBiome);
            var kinds = new List<string>();
            for (int i = 0; i < count; i++)
            {
                var slot = final && i == 0 ? RunicBiomeKin.Slot.Champion
                                           : Kinds[(final ? i - 1 : i) % Kinds.Length];
                var prefab = RunicBiomeKin.For(kinBiome, slot, (uint)(Rnd(ref seed) * 997f) + (uint)i);
                // A biome with no champion prefab falls back to a brute.
                if (prefab == null && slot == RunicBiomeKin.Slot.Champion)
                    prefab = RunicBiomeKin.For(kinBiome, RunicBiomeKin.Slot.Brute, (uint)i);
                if (prefab == null) continue;
                // Skips a prefab unless the scene resolves its name hash to this very object, so
                // the spawned guard can be networked.
                if (scene.GetPrefab(StringExtensionMethods.GetStableHashCode(prefab.name)) != prefab)
                { Plugin.Log?.LogWarning("[Монолит] префаб " + prefab.name + " не зарегистрирован в текущей ZNetScene"); continue; }
                // Guards are spread evenly around the stone with up to 0.12 of a turn of jitter,
                // at 5 to 8.5 units out, and set just above the ground.
                float angle = (i / (float)count + Rnd(ref seed) * 0.12f) * Mathf.PI * 2f;
                float dist = 5f + Rnd(ref seed) * 3.5f;
                var pos = stone + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * dist;
                pos.y = Ground(pos) + 0.15f;
                var look = stone - pos;
                look.y = 0f;
                var go = UnityEngine.Object.Instantiate(prefab, pos,
                                                        look.sqrMagnitude > 0.001f
                                                            ? Quaternion.LookRotation(look) : Quaternion.identity);
                var ch = go != null ? go.GetComponent<Character>() : null;
                // An object without a Character can't be tracked as a guard, so it is destroyed.
                if (ch == null) { if (go != null) UnityEngine.Object.Destroy(go); continue; }
                RunicBiomeKin.Reroll(go);
                if (stoneCorrupt) BlightMist.MarkMist(ch, pos);
                if (go.GetComponent<RunicEvent.Mob>() == null) go.AddComponent<RunicEvent.Mob>();
                var zv = ch.m_nview;
                // Guard keys can only be written by the ZDO owner. The key lets every peer
                // recognise the guard for drops and damage scaling.
                if (zv != null && zv.IsValid() && zv.IsOwner())
                {
                    var zdo = zv.GetZDO();
                    zdo.Set("pt.lair.event-mob", true);
                    zdo.Set(GuardStoneKey, KeyAt(stone));
                    zdo.Set(GuardUntilKey, (long)SiegeUntil(eventDuration + 120));
                }
                var drops = go.GetComponent<CharacterDrop>();
                var mine = ch;
                // Deaths after the siege ends or while resolving are ignored, otherwise the guard
                // is counted and its loot is gathered into the pile.
                ch.m_onDeath += () => { if (!live || resolving) return; dead.Add(mine); Gather(drops, mine); };
                var guard = go.AddComponent<MonolithGuard>();
                guard.Home = stone;
                guard.Leash = Leash;
                // Stars and difficulty are applied before the heal, so health starts at the final
                // maximum. A champion is raised to at least level 2.
                RarityRoll.RollStars(ch, 3);
                if (slot == RunicBiomeKin.Slot.Champion && ch.GetLevel() < 2) ch.SetLevel(2);
                EnemyDifficulty.Ensure(ch);
                ch.SetHealth(ch.GetMaxHealth());
                ch.m_faction = Character.Faction.ForestMonsters;
                var ai = go.GetComponent<BaseAI>();
                if (ai != null)
                {
                    ai.SetAlerted(true);
                    if (ai is MonsterAI mal)
                    {
                        mal.m_avoidFire = false;
                        mal.m_afraidOfFire = false;
                        mal.m_enableHuntPlayer = true;
                        mal.m_huntPlayer = true;
                        mal.m_circleTargetDuration = 0;
                        mal.m_circleTargetInterval = 0;
                        mal.SetHuntPlayer(true);
                        mal.m_despawnInDay = false;
                        // Each guard starts targeting the living player nearest to its spawn
                        // point.
                        Player bound = null;
                        float nearest = float.MaxValue;
                        foreach (var one in Player.GetAllPlayers())
                        {
                            if (one == null || one.IsDead()) continue;
                            float d = (one.transform.position - pos).sqrMagnitude;
                            if (d >= nearest) continue;
                            nearest = d;
                            bound = one;
                        }
                        if (bound != null) mal.m_targetCreature = bound;
                    }
                }
                RuneWard.Give(ch, 0.4f, false);
                // pack and packIds grow together, so an index in one matches the other.
                pack.Add(ch);
                packIds.Add(ch.GetZDOID());
                spawned++;
                kinds.Add(RunicBiomeKin.SourceOf(prefab.name) ?? prefab.name);
                Monoliths.Flash(pos + Vector3.up * 0.5f, Quaternion.identity, 0.45f);
                Monoliths.Glare(pos + Vector3.up * 1.2f, 9f, 1.1f);
            }
            bool grew = spawned > spawnedBefore;
            if (grew)
                Plugin.Log?.LogInfo("[Монолит] волна " + wave + "/" + plannedWaves + " (" + biome + ": " + string.Join(", ", kinds) +
                                   "): создано " + (spawned - spawnedBefore) + ", всего " + spawned + "/" + plannedTotal + "; " +
                                   "высоты камень=" + stone.y.ToString("0.0") +
                                   ", последний=" + (pack.Count > 0 && pack[pack.Count - 1] != null ? pack[pack.Count - 1].transform.position.y : 0f).ToString("0.0"));
            else
                Plugin.Log?.LogWarning("[Монолит] волна " + wave + "/" + plannedWaves + " не создала ни одного стража");
            return grew;
        }

        // Сила стража по префабу меряется один раз и кешируется.
        static readonly Dictionary<string, Vector2> measured = new Dictionary<string, Vector2>();

        /// <summary>
        /// Measures a prefab once and caches the result as (health, best total damage of its
        /// default or random weapons). A missing prefab or one without a Humanoid is cached as
        /// zero.
        /// </summary>
        static Vector2 Power(string prefab)
        {
            if (measured.TryGetValue(prefab, out var cached)) return cached;
            var scene = ZNetScene.instance;
            var head = scene != null ? scene.GetPrefab(prefab) : null;
            var humanoid = head != null ? head.GetComponent<Humanoid>() : null;
            if (humanoid == null) return measured[prefab] = Vector2.zero;
            float best = 0;
            foreach (var w in Weapons(humanoid))
            {
                var drop = w != null ? w.GetComponent<ItemDrop>() : null;
                var shared = drop != null ? drop.m_itemData?.m_shared : null;
                if (shared != null) best = Mathf.Max(best, shared.m_damages.GetTotalDamage());
            }
            return measured[prefab] = new Vector2(humanoid.m_health, best);
        }

        static IEnumerable<GameObject> Weapons(Humanoid who)
        {
            if (who.m_defaultItems != null) foreach (var g in who.m_defaultItems) yield return g;
            if (who.m_randomWeapon != null) foreach (var g in who.m_randomWeapon) yield return g;
        }

        /// <summary>
        /// Scales a guard toward a model creature by the ratio of their stats. For example, a guard
        /// with 100 hp and 10 damage against a model with 300 hp and 25 damage gives (3, 2.5). Weak
        /// or unknown stats fall back to the biome's rough multiplier.
        /// </summary>
        public static Vector2 MatchTo(Heightmap.Biome biome, string guardPrefab, string modelPrefab,
                                      float step = 1f, bool withStage = true)
        {
            var guard = Power(guardPrefab);
            Vector2 raw;
            if (!string.IsNullOrEmpty(modelPrefab))
            {
                var model = Power(modelPrefab);
                raw = guard.x > 1f && guard.y > 0.1f && model.x > 1f && model.y > 0.1f
                    ? new Vector2(model.x / guard.x, model.y / guard.y)
                    : (Rough.TryGetValue(biome, out var fallback) ? fallback : Vector2.one);
            }
            else raw = Rough.TryGetValue(biome, out var fallback) ? fallback : Vector2.one;
            // Step is floored at 0.05 and the stage factors are applied next. The final clamp
            // bounds health to 0.2–40 and damage to 0.2–12.
            raw *= Mathf.Max(0.05f, step);
            if (withStage && Steps.TryGetValue(biome, out var stage))
            {
                raw.x *= EnemyDifficulty.StageFactor(stage, true);
                raw.y *= EnemyDifficulty.StageFactor(stage, false);
            }
            return new Vector2(Mathf.Clamp(raw.x, 0.2f, 40f), Mathf.Clamp(raw.y, 0.2f, 12f));
        }

        /// <summary>
        /// Uses the world generator when present, then the loaded heightmap, and defaults to the
        /// Meadows.
        /// </summary>
        static Heightmap.Biome BiomeAt(Vector3 at)
        {
            var gen = WorldGenerator.instance;
            if (gen != null) return gen.GetBiome(at);
            var hm = Heightmap.FindHeightmap(at);
            return hm != null ? hm.GetBiome(at, 0.02f, false) : Heightmap.Biome.Meadows;
        }

        /// <summary>
        /// Uses the loaded ground height when available, then the generator's height, and otherwise
        /// keeps y.
        /// </summary>
        static float Ground(Vector3 at)
        {
            var zone = ZoneSystem.instance;
            if (zone != null && zone.GetGroundHeight(at, out float height)) return height;
            var gen = WorldGenerator.instance;
            return gen == null ? at.y : gen.GetHeight(at.x, at.z);
        }

        /// <summary>
        /// A linear congruential step. The top 24 bits of the 32-bit state divided by 2^24 give a
        /// value in [0, 1).
        /// </summary>
        static float Rnd(ref uint state)
        {
            state = state * 1664525u + 1013904223u;
            return (state >> 8) / 16777216f;
        }

        static void EnsureTicker()
        {
            if (ticker != null) return;
            ticker = new GameObject("PT_MonolithSiegeTicker").AddComponent<SiegeTicker>();
        }

        /// <summary>
        /// The field is nulled before destroying, so OnDestroy does not race a new ticker.
        /// </summary>
        static void StopTicker()
        {
            var old = ticker;
            ticker = null;
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
        }

        /// <summary>
        /// Both SiegeTicker.Update and the Player.Update postfix call this. The `next` stamp limits
        /// ticks to four per second however many callers there are.
        /// </summary>
        static void Pump()
        {
            if (!live || Time.time < next) return;
            next = Time.time + 0.25f;
            Tick();
        }

        /// <summary>
        /// Does nothing new without a local player except Drop. After the first second it checks
        /// for a loss, then raises a due wave, counts downs, feeds the bar and publishes.
        /// </summary>
        static void Tick()
        {
            var me = Player.m_localPlayer;
            if (me == null) { Drop(); return; }
            float passed = Mathf.Max(0f, Time.time - started);
            // Newly enlisted players are published at once, so their dome gate opens immediately.
            if (DomeExit.Enlist(who, stone, Circle)) Publish(1, true);
            if (passed > 1f)
            {
                var roll = DomeExit.Look(who, fell, stone, Circle);
                if (!roll.AnyAlive)
                {
                    Plugin.Log?.LogInfo("[Монолит] живых участников нет (участников " + who.Count + ", павших " + fell.Count + ") - испытание проиграно");
                    Fail();
                    return;
                }
                // Publishes immediately whenever someone leaves or everyone returns, so other
                // peers see the out-grace deadline change.
                if (roll.AnyOut != (outSince >= 0f))
                {
                    outSince = roll.AnyOut ? Time.time : -1f;
                    Publish(1, true);
                }
                if (outSince >= 0f && Time.time - outSince >= OutGrace)
                {
                    Plugin.Log?.LogInfo("[Монолит] участник не вернулся под купол за " + OutGrace + " с - испытание проиграно");
                    Fail();
                    return;
                }
            }
            // Each wave is raised only after its time has come and while time remains. A wave cut
            // to nothing still advances the schedule.
            if (passed < eventDuration && wave < plannedWaves && Time.time >= nextWaveAt)
            {
                Rise();
                nextWaveAt = TimeForNextWave(wave);
            }
            int down = 0;
            for (int i = 0; i < pack.Count; i++)
            {
                var c = pack[i];
                // A guard reported by RPC counts as down even if this peer's copy is not dead yet.
                if (dead.Contains(c)) down++;
                else if (i < packIds.Count && reportedDown.Contains(packIds[i])) down++;
                else if (c != null && c.IsDead()) { dead.Add(c); down++; }
            }
            felled = down;
            MonolithGuardBar.Feed(L.Id("ui.monolith-guard-bar.monolith-guards", "Monolith guards"),
                                  Mathf.Min(eventDuration, Mathf.FloorToInt(passed)), eventDuration,
                                  Mathf.Clamp(wave, 1, plannedWaves), plannedWaves);
            if (outSince >= 0f) MonolithGuardBar.Countdown(OutGrace - (Time.time - outSince));
            Publish(1);
            // Cleared means every planned guard spawned and is down, and all halves are down. For
            // example, 60 planned, 60 spawned and 60 down clears. Otherwise the siege runs until
            // the time is up, which is also a win.
            bool cleared = plannedTotal > 0 && spawned >= plannedTotal && down >= plannedTotal && HalvesDown();
            if (passed < eventDuration && !cleared) return;
            // live goes false and resolving true before guards are destroyed, so their death hooks
            // add nothing to the count or the pile.
            live = false;
            ClearSiege();
            StopTicker();
            resolving = true;
            wave = 0;
            nextWaveAt = 0;
            RunicDome.Retire(dome);
            dome = null;
            try { BurstRemaining(); }
            catch (Exception e) { Plugin.Log?.LogWarning("[Монолит] стражи после победы убраны не все: " + e.Message); }
            ClearSiege();
            Publish(2, true);
            Remember(me, stone);
            MonolithGuardBar.Won(L.Id("ui.monolith-guards.monolith-cleared", "Monolith cleared"));
            MonolithBoss.MonolithClosed(stone);
            RewardNotification.Show(me, L.Id("ui.monolith-guards.monolith-cleared", "Monolith cleared"), RewardKind.Rune, 0, true);
            // Each cleared wave among the last three adds one full roll of the wave reward table
            // to the pile, from the corrupted table when the stone is corrupt.
            int visages = VisagesEarned();
            if (visages > 0)
            {
                bool corrupt = CorruptStone(stone);
                var ctx = new LootDrops.Context
                {
                    Source = "monolith",
                    EventId = "monolith-visage:" + stone,
                    Pos = stone,
                    Level = BiomeLevels.Of(BiomeAt(stone)),
                    Gate = me,
                    Monolith = true,
                    Biome = BiomeAt(stone).ToString(),
                };
                // The seed includes the local time, so repeated wins at one stone roll
                // differently.
                var rng = new System.Random(LootDrops.SeedOf("monolith-visage:" + stone + ":" + Time.time));
                for (int i = 0; i < visages; i++)
                    foreach (var reward in LootDrops.EventRewards(corrupt ? "monolith-wave-corrupted" : "monolith-wave", ctx, rng))
                        if (reward.Prefab != null)
                            pile.Add(new KeyValuePair<string, int>(reward.Prefab.name, Mathf.Max(1, reward.Stack)));
                Plugin.Log?.LogInfo("[Монолит] выбито дочиста волн из " + VisageWaves + " последних: " + visages + " - столько "
                                    + (corrupt ? "осквернённых ликов" : "Ликов Первого Стража") + " в награде");
            }
            waveFrom.Clear();
            LootEruption.Begin(stone, pile);
            LootDrops.SiegeUnique(me, stone, BiomeLevels.Of(BiomeAt(stone)));
            pack.Clear();
            halves.Clear();
            packIds.Clear();
            reportedDown.Clear();
            dead.Clear();
            pile.Clear();
            eventDuration = wavePeak = waveSize = spawned = plannedWaves = plannedTotal = 0;
            eventWaveEvery = 0;
            resolving = false;
        }

        internal static void EruptForTest(Vector3 at, List<KeyValuePair<string, int>> rows)
        {
            LootEruption.Begin(at, rows);
        }

        /// <summary>
        /// A stone is corrupt when any corrupt runes object lies within 12 units (144 squared).
        /// </summary>
        internal static bool CorruptStone(Vector3 at)
        {
            foreach (var r in UnityEngine.Object.FindObjectsByType<MonolithRunes>(FindObjectsSortMode.None))
                if (r != null && (r.transform.position - at).sqrMagnitude < 144f
                    && MonolithRunes.IsCorrupt(r.gameObject)) return true;
            return false;
        }

        static bool HasSurvivor()
        {
            return DomeExit.Look(who, fell, stone, Circle).AnyAlive;
        }

        /// <summary>
        /// Ignored unless a siege is running here and not already resolving. It starts the
        /// cooldown, clears the marker, publishes a loss and stops ticking.
        /// </summary>
        static void Fail()
        {
            if (!live || resolving) return;
            BeginCooldown(stone);
            ClearSiege();
            Publish(3, true);
            live = false;
            ClearSiege();
            resolving = true;
            wave = 0;
            nextWaveAt = 0;
            StopTicker();
            MonolithGuardBar.Hide();
            // Dome colliders are turned off so players are no longer blocked. Despawning the
            // guards and the dome is left to FailureCleanup.
            if (dome != null)
                foreach (var col in dome.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            if (failureCleanup == null)
                failureCleanup = new GameObject("PT_MonolithFailureCleanup").AddComponent<FailureCleanup>();
            var me = Player.m_localPlayer;
            if (me != null)
                me.Message(MessageHud.MessageType.Center, L.Id("ui.monolith-guards.the-trial-is-lost", "The monolith trial is lost."), 0, null, false);
        }

        /// <summary>
        /// Adds a keeper that removes the dome once no siege runs at this stone, and a gate that
        /// lets only participants pass.
        /// </summary>
        public static void KeepWhileSiege(GameObject dome, Vector3 at)
        {
            if (dome == null) return;
            (dome.GetComponent<DomeKeeper>() ?? dome.AddComponent<DomeKeeper>()).At = at;
            (dome.GetComponent<DomeExit.Gate>() ?? dome.AddComponent<DomeExit.Gate>()).Allowed = () => Participant(at, DomeExit.Me);
        }

        /// <summary>
        /// Cycle of guard kinds for a wave, repeating every five slots.
        /// </summary>
        static readonly RunicBiomeKin.Slot[] Kinds =
        {
            RunicBiomeKin.Slot.Common, RunicBiomeKin.Slot.Common,
            RunicBiomeKin.Slot.Special,
            RunicBiomeKin.Slot.Brute, RunicBiomeKin.Slot.Common,
        };
        /// <summary>
        /// Spawned guards in spawn order, read wave by wave through waveFrom.
        /// </summary>
        static readonly List<Character> pack = new List<Character>();
        static readonly List<Character> halves = new List<Character>();
        static readonly HashSet<Character> dead = new HashSet<Character>();
        static readonly List<ZDOID> packIds = ZdoSession.Forget(new List<ZDOID>());
        /// <summary>
        /// ZDOIDs of guards whose deaths other peers reported, so each report counts once.
        /// </summary>
        static readonly HashSet<ZDOID> reportedDown = ZdoSession.Forget(new HashSet<ZDOID>());
        /// <summary>
        /// Loot rows gathered during the siege and handed to LootEruption on a win.
        /// </summary>
        static readonly List<KeyValuePair<string, int>> pile = new List<KeyValuePair<string, int>>();
        // с какого места стаи начинается каждая волна
        static readonly List<int> waveFrom = new List<int>();

        static readonly Dictionary<Heightmap.Biome, EnemyDifficulty.Stage> Steps =
            new Dictionary<Heightmap.Biome, EnemyDifficulty.Stage>
            {
                { Heightmap.Biome.Meadows, EnemyDifficulty.Stage.Meadows },
                { Heightmap.Biome.BlackForest, EnemyDifficulty.Stage.BlackForest },
                { Heightmap.Biome.Swamp, EnemyDifficulty.Stage.Swamp },
                { Heightmap.Biome.Mountain, EnemyDifficulty.Stage.Mountain },
                { Heightmap.Biome.Plains, EnemyDifficulty.Stage.Plains },
                { Heightmap.Biome.Mistlands, EnemyDifficulty.Stage.Mistlands },
                { Heightmap.Biome.AshLands, EnemyDifficulty.Stage.Ashlands },
                { Heightmap.Biome.DeepNorth, EnemyDifficulty.Stage.DeepNorth },
            };

        /// <summary>
        /// Fallback (health, damage) multipliers per biome, used by MatchTo when the creatures
        /// can't be measured.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, Vector2> Rough = new Dictionary<Heightmap.Biome, Vector2>
        {
            { Heightmap.Biome.Meadows, new Vector2(1f, 1f) },
            { Heightmap.Biome.BlackForest, new Vector2(1f, 1f) },
            { Heightmap.Biome.Swamp, new Vector2(2.5f, 1.8f) },
            { Heightmap.Biome.Mountain, new Vector2(4f, 2.6f) },
            { Heightmap.Biome.Plains, new Vector2(6f, 3.4f) },
            { Heightmap.Biome.Mistlands, new Vector2(9f, 4.5f) },
            { Heightmap.Biome.AshLands, new Vector2(14f, 5.5f) },
            { Heightmap.Biome.DeepNorth, new Vector2(18f, 6.5f) },
        };

        /// <summary>
        /// Passed to every biome bonus roll of a siege, and cleared at Wake and after a loss.
        /// </summary>
        static readonly HashSet<string> rolled = new HashSet<string>();
        sealed class SiegeTicker : MonoBehaviour
        {
            void Update()
            {
                // The ticker removes itself once the siege ends, and EnsureTicker makes a new one
                // at the next Wake.
                if (!live) { Destroy(gameObject); return; }
                Pump();
            }

            void OnDestroy()
            {
                if (ticker == this) ticker = null;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class WorldGone
        {
            /// <summary>
            /// On scene unload the world marker is cleared only when this peer was leading. All
            /// tracking is dropped without despawning anything, because the scene is going away.
            /// </summary>
            static void Prefix()
            {
                bool wasLive = live;
                live = false;
                if (wasLive)
                {
                    try { ClearSiege(); }
                    catch (Exception e) { Plugin.Log?.LogInfo("[Монолит] метка осады при выходе не снята: " + e.Message); }
                }
                resolving = true;
                pack.Clear();
                halves.Clear();
                packIds.Clear();
                reportedDown.Clear();
                dead.Clear();
                pile.Clear();
                felled = 0;
                eventDuration = wavePeak = waveSize = spawned = plannedWaves = plannedTotal = 0;
                eventWaveEvery = 0;
                failureCleanup = null;
                StopTicker();
                RunicDome.Retire(dome);
                dome = null;
                MonolithGuardBar.Hide();
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Watch
        {
            static void Postfix() { Pump(); }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class PlayerDied
        {
            /// <summary>
            /// Only a participant's death counts. When none is left alive, the siege is lost at
            /// once rather than on the next tick.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (!live || resolving || __instance == null) return;
                long id = __instance.GetPlayerID();
                if (id == 0 || !who.Contains(id)) return;
                fell.Add(id);
                if (!HasSurvivor())
                {
                    Plugin.Log?.LogInfo("[Монолит] пал последний живой участник - испытание проиграно");
                    Fail();
                }
            }
        }

        // Арена после поражения чистится не в кадре смерти, а чуть позже.
        sealed class FailureCleanup : MonoBehaviour
        {
            /// <summary>
            /// Waits for the end of the frame and two more frames before despawning, so nothing is
            /// destroyed inside the frame in which a player died.
            /// </summary>
            System.Collections.IEnumerator Start()
            {
                yield return new WaitForEndOfFrame();
                yield return null;
                yield return null;
                FinishDrop();
                if (failureCleanup == this) failureCleanup = null;
                Destroy(gameObject);
            }
        }

        // Купол без осады у своего камня убирается через три секунды.
        sealed class DomeKeeper : MonoBehaviour
        {
            public Vector3 At;
            float checkAt;
            float quietSince = -1f;

            /// <summary>
            /// Checks once a second. Siege state must stay off for at least 3 s after the first
            /// quiet check before the dome is retired, and a failing check counts as quiet.
            /// </summary>
            void Update()
            {
                if (Time.time < checkAt) return;
                checkAt = Time.time + 1f;
                bool running;
                try { running = SiegeRunsAt(At); }
                catch (Exception) { running = false; }
                if (running) { quietSince = -1f; return; }
                if (quietSince < 0f) { quietSince = Time.time; return; }
                if (Time.time - quietSince < 3f) return;
                Plugin.Log?.LogInfo("[Монолит] осады у камня " + At + " нет - купол убран сторожем");
                if (dome == gameObject) dome = null;
                RunicDome.Retire(gameObject);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Game_Start_GuardDown
        {
            static void Postfix()
            {
                // Registers the guard-death RPC on every peer when a game starts.
                ZRoutedRpc.instance?.Register<ZPackage>(GuardDownRpc, OnGuardDown);
            }
        }

        // Добыча стража идёт в общую кучу ведущего осаду, а не на землю.
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        static class CharacterDrop_OnDeath_Guard
        {
            /// <summary>
            /// Any guard's death skips the normal ground drop. A peer not leading that stone
            /// reports the death and its loot instead, while the leader gathers loot through the
            /// death hook set in Rise.
            /// </summary>
            static bool Prefix(CharacterDrop __instance)
            {
                if (__instance == null) return true;
                var victim = __instance.m_character != null ? __instance.m_character : __instance.GetComponent<Character>();
                string key = GuardKeyOf(victim);
                if (key == null) return true;
                if (!LeadsFor(key)) ReportDown(victim, __instance, key);
                return false;
            }
        }

        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        static class Ragdoll_Setup_Guard
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(ref CharacterDrop characterDrop)
            {
                // Removing the drop component from the ragdoll stops guard loot from reaching the
                // ground.
                if (characterDrop == null) return;
                if (GuardKeyOf(characterDrop.m_character != null ? characterDrop.m_character : characterDrop.GetComponent<Character>()) != null)
                    characterDrop = null;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Harder
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, ref HitData hit)
            {
                // Scales damage dealt by guards. The ZDO hit scale, which every peer sees, wins
                // over the local guard component. The HitData is cloned, so the caller's original
                // object is left unchanged.
                if (hit == null || __instance == null) return;
                var attacker = hit.GetAttacker();
                if (attacker == null) return;
                float scale = GuardHit(attacker);
                if (Mathf.Abs(scale - 1f) >= 0.01f)
                {
                    var scaled = hit.Clone();
                    scaled.m_damage = EnemyDifficulty.ScaleCombat(scaled.m_damage, scale);
                    hit = scaled;
                    return;
                }
                var guard = attacker.GetComponent<MonolithGuard>();
                if (guard == null || Mathf.Abs(guard.Hit - 1f) < 0.01f) return;
                var boosted = hit.Clone();
                boosted.m_damage = EnemyDifficulty.ScaleCombat(boosted.m_damage, guard.Hit);
                hit = boosted;
            }
        }

        /// <summary>
        /// Time.time before which Pump skips ticking.
        /// </summary>
        static float next;
        const string GuardDownRpc = "PT_MonoGuardDown";

        /// <summary>
        /// True while this peer leads the siege at this stone, or while the stone's published state
        /// reads as running.
        /// </summary>
        static bool SiegeRunsAt(Vector3 at)
        {
            if (live && KeyAt(at) == KeyAt(stone)) return true;
            return Read(at, out int state, out _, out _, out _, out _) && state == 1;
        }

        /// <summary>
        /// Despawns every tracked guard, claiming ownership so the networked object can be
        /// destroyed, and then resets all state. Both Drop and the deferred loss cleanup use it.
        /// </summary>
        static void FinishDrop()
        {
            var scene = ZNetScene.instance;
            foreach (var c in Everyone())
            {
                if (c == null) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && scene != null) { nv.ClaimOwnership(); scene.Destroy(c.gameObject); }
                else UnityEngine.Object.Destroy(c.gameObject);
            }
            pack.Clear();
            halves.Clear();
            packIds.Clear();
            reportedDown.Clear();
            dead.Clear();
            pile.Clear();
            rolled.Clear();
            felled = 0;
            eventDuration = wavePeak = waveSize = spawned = plannedWaves = plannedTotal = 0;
            eventWaveEvery = 0;
            RunicDome.Retire(dome);
            dome = null;
            resolving = false;
            MonolithGuardBar.Hide();
            Plugin.Log?.LogInfo("[Монолит] поражение завершено, арена очищена после кадра смерти");
        }

        /// <summary>
        /// Loot is added only for kills that KillCredit credits to someone. Locked items are
        /// filtered out.
        /// </summary>
        static void Gather(CharacterDrop drops, Character victim)
        {
            if (resolving) return;
            // Добычей камня кормятся только настоящие убийцы.
            if (victim == null || KillCredit.OfKill(victim) == null) return;
            BiomeBonus(CreatureStars.BonusLootFactor(victim));
            foreach (var row in Drops(drops))
            {
                if (Locked(row.Key)) continue;
                pile.Add(row);
            }
        }
        /// <summary>
        /// One bonus roll, with a 25% chance of a second. For example, a range of 2 to 6 rolling 5
        /// gives ceil(2.5) = 3, which is then scaled by the star factor and capped at 100.
        /// </summary>
        static void BiomeBonus(float lootMultiplier)
        {
            int rolls = 1 + (UnityEngine.Random.value < 0.25f ? 1 : 0);
            for (int i = 0; i < rolls; i++)
            {
                if (!WorldChests.RollBiome(BiomeAt(stone), out string item, out int min, out int max, rolled)) break;
                int amount = Mathf.CeilToInt(UnityEngine.Random.Range(min, max + 1) * 0.5f);
                amount = Mathf.Min(100, RarityLoot.ScaleAmount(amount, lootMultiplier));
                if (amount > 0) pile.Add(new KeyValuePair<string, int>(item, amount));
            }
        }

        static bool Locked(string item)
        {
            return WorldChests.Locked(BiomeAt(stone), item);
        }

        /// <summary>
        /// Builds rows of prefab name and count, capped at 100 each. It is empty when the blight
        /// rule bars normal loot, and a failure is reported rather than thrown.
        /// </summary>
        static List<KeyValuePair<string, int>> Drops(CharacterDrop drops)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (drops == null) return list;
            if (BlightMist.NoVanillaLoot(drops.m_character != null ? drops.m_character : drops.GetComponent<Character>())) return list;
            try
            {
                foreach (var row in drops.GenerateDropList())
                {
                    if (row.Key == null || row.Value <= 0) continue;
                    list.Add(new KeyValuePair<string, int>(Utils.GetPrefabName(row.Key), Mathf.Min(100, row.Value)));
                }
            }
            catch (Exception e) { Guard.Report("добыча стража", e); }
            return list;
        }

        /// <summary>
        /// Checks the guard's home, then the current stone when the keys match. As a last resort it
        /// looks for corrupt runes within 30 units (900 squared) of the creature.
        /// </summary>
        internal static bool GuardOfCorrupt(Character c)
        {
            if (c == null) return false;
            var guard = c.GetComponent<MonolithGuard>();
            if (guard != null) return CorruptStone(guard.Home);
            string key = GuardKeyOf(c);
            if (key != null && key == KeyAt(stone)) return CorruptStone(stone);
            foreach (var r in UnityEngine.Object.FindObjectsByType<MonolithRunes>(FindObjectsSortMode.None))
                if (r != null && (r.transform.position - c.transform.position).sqrMagnitude < 900f
                    && MonolithRunes.IsCorrupt(r.gameObject)) return true;
            return false;
        }
        /// <summary>
        /// The local guard component gives the key of its home. Otherwise the key is read from the
        /// ZDO, so peers without the component still recognise guards.
        /// </summary>
        internal static string GuardKeyOf(Character c)
        {
            if (c == null) return null;
            var guard = c.GetComponent<MonolithGuard>();
            if (guard != null) return KeyAt(guard.Home);
            var nv = c.m_nview;
            string attached = nv != null && nv.IsValid() ? nv.GetZDO().GetString(GuardStoneKey, "") : "";
            if (!string.IsNullOrEmpty(attached)) return attached;
            return null;
        }
        /// <summary>
        /// True only on the peer running, and not resolving, the siege of that stone.
        /// </summary>
        static bool LeadsFor(string key) { return live && !resolving && key == KeyAt(stone); }

        /// <summary>
        /// The package holds the stone key, the victim's ZDOID, the star loot factor, the credit
        /// flag, a row count and the rows. It is sent to target 0 so whichever peer leads that
        /// stone can receive it.
        /// </summary>
        static void ReportDown(Character victim, CharacterDrop drops, string key)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || victim == null) return;
            // Добычей камня кормятся только настоящие убийцы.
            bool credited = KillCredit.OfKill(victim) != null;
            var rows = credited ? Drops(drops) : new List<KeyValuePair<string, int>>();
            var write = new ZPackage();
            write.Write(key);
            write.Write(victim.GetZDOID());
            write.Write(CreatureStars.BonusLootFactor(victim));
            write.Write(credited);
            write.Write(rows.Count);
            foreach (var row in rows)
            {
                write.Write(row.Key);
                write.Write(row.Value);
            }
            rpc.InvokeRoutedRPC(0L, GuardDownRpc, new object[] { write });
        }

        /// <summary>
        /// The header is read first. Reports for another stone, reports when not leading, and
        /// repeats for the same victim are dropped. Uncredited kills count as down but add no loot,
        /// and in that case the sender wrote no rows.
        /// </summary>
        static void OnGuardDown(long sender, ZPackage pkg)
        {
            try
            {
                string key = pkg.ReadString();
                ZDOID victim = pkg.ReadZDOID();
                float bonus = pkg.ReadSingle();
                bool credited = pkg.ReadBool();
                int count = pkg.ReadInt();
                if (!LeadsFor(key) || !reportedDown.Add(victim)) return;
                if (!credited) return;
                BiomeBonus(bonus);
                for (int i = 0; i < count; i++)
                {
                    string item = pkg.ReadString();
                    int amount = pkg.ReadInt();
                    if (amount <= 0 || Locked(item)) continue;
                    pile.Add(new KeyValuePair<string, int>(item, Mathf.Min(100, amount)));
                }
            }
            catch (Exception e) { Guard.Report("весть о павшем страже", e); }
        }

        /// <summary>
        /// On a win, each guard still standing gets a burst effect and is removed. It is destroyed
        /// over the network when it has a valid view, and locally otherwise.
        /// </summary>
        static void BurstRemaining()
        {
            var scene = ZNetScene.instance;
            foreach (var c in Everyone())
            {
                if (c == null || c.IsDead() || dead.Contains(c)) continue;
                var where = c.GetCenterPoint();
                Monoliths.Flash(where, Quaternion.identity, 0.82f);
                Monoliths.Glare(where, 8f, 0.7f);
                var boom = scene != null ? scene.GetPrefab("vfx_RockDestroyed_large") : null;
                if (boom != null)
                {
                    var fx = Fx.Local(boom, where, Quaternion.identity, null);
                    if (fx != null) UnityEngine.Object.Destroy(fx, 8f);
                }
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); scene?.Destroy(c.gameObject); }
                else UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Gives 1 for anything that is not a guard according to its ZDO key. Otherwise it gives
        /// the stored scale, defaulting to 1.
        /// </summary>
        public static float GuardHit(Character c)
        {
            var nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return 1f;
            var zdo = nv.GetZDO();
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(GuardStoneKey, ""))) return 1f;
            return zdo.GetFloat(GuardHitKey, 1f);
        }

        /// <summary>
        /// Ends a siege with no outcome: no cooldown and no win. The stone state is reset to 0 and
        /// the arena is cleared at once.
        /// </summary>
        public static void Drop()
        {
            live = false;
            ClearSiege();
            StopTicker();
            resolving = true;
            wave = 0;
            nextWaveAt = 0;
            Unpublish();
            FinishDrop();
        }

        sealed class LootEruption : MonoBehaviour
        {
            List<KeyValuePair<string, int>> loot;
            Vector3 origin;

            /// <summary>
            /// Copies the rows, so clearing the pile afterwards does not empty the eruption.
            /// </summary>
            public static void Begin(Vector3 at, List<KeyValuePair<string, int>> rows)
            {
                if (rows == null || rows.Count == 0) return;
                var go = new GameObject("PT_MonolithLootEruption");
                var eruption = go.AddComponent<LootEruption>();
                eruption.origin = at;
                eruption.loot = new List<KeyValuePair<string, int>>(rows);
                eruption.StartCoroutine(eruption.Erupt());
            }

            static bool IsTrophy(ZNetScene scene, string name)
            {
                var item = scene.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                return item != null && item.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
            }

            System.Collections.IEnumerator Erupt()
            {
                var scene = ZNetScene.instance;
                if (scene == null) { Destroy(gameObject); yield break; }
                var amounts = new Dictionary<string, int>();
                foreach (var row in loot)
                {
                    // Merges duplicate rows per item before scaling and splitting.
                    amounts[row.Key] = (amounts.TryGetValue(row.Key, out int existing) ? existing : 0) + row.Value;
                }
                // A loot share other than 1 scales each item except the visages and trophies. The
                // fraction is rounded by chance, so 7 at a share of 0.5 gives 3 or, half the time,
                // 4.
                float share = Plugin.MonolithLootShare != null ? Mathf.Max(0f, Plugin.MonolithLootShare.Value) : 1f;
                if (!Mathf.Approximately(share, 1f))
                    foreach (string item in new List<string>(amounts.Keys))
                        if (item != "PT_FirstWardenVisage" && item != MonolithBoss.Morgrim.Visage && !IsTrophy(scene, item))
                    {
                        float scaled = amounts[item] * share;
                        int whole = Mathf.FloorToInt(scaled);
                        if (UnityEngine.Random.value < scaled - whole) whole++;
                        amounts[item] = whole;
                    }
                foreach (string item in new List<string>(amounts.Keys))
                    if (item != "PT_FirstWardenVisage" && item != MonolithBoss.Morgrim.Visage && LootFilter.Blocked(item))
                        amounts.Remove(item);
                int step = 0;
                foreach (var row in amounts)
                {
                    var prefab = scene.GetPrefab(row.Key);
                    if (prefab == null) continue;
                    var item = prefab.GetComponent<ItemDrop>();
                    int maxStack = item != null && item.m_itemData != null
                        ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)
                        : 1;
                    // Десяток-полтора куч на предмет, но не меньше, чем нужно стопок.
                    int heaps = Mathf.Min(row.Value, UnityEngine.Random.Range(10, 16));
                    heaps = Mathf.Max(heaps, Mathf.CeilToInt((float)row.Value / maxStack));
                    for (int heap = 0; heap < heaps; heap++)
                    {
                        // Spreads the remainder over the first heaps. For example, 23 items in 10
                        // heaps gives three heaps of 3 and seven of 2.
                        int count = row.Value / heaps + (heap < row.Value % heaps ? 1 : 0);
                        if (count <= 0) continue;
                        var go = UnityEngine.Object.Instantiate(prefab, origin + Vector3.up * 1.15f,
                                                              Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (drop != null && drop.m_itemData != null)
                        {
                            drop.m_itemData.m_stack = count;
                            drop.Save();
                        }
                        var body = go != null ? go.GetComponent<Rigidbody>() : null;
                        if (body != null)
                        {
                            // Each heap turns by 137.5 degrees from the last, plus jitter from -18
                            // to 18 degrees because Leash is 18, so the throws fan out evenly
                            // around the stone.
                            float bearing = (step * 137.5f + UnityEngine.Random.Range(-18f, MonolithGuards.Leash)) * Mathf.Deg2Rad;
                            float spread = UnityEngine.Random.Range(1.3f, 2.25f);
                            body.linearVelocity = new Vector3(Mathf.Cos(bearing) * spread,
                                                              UnityEngine.Random.Range(5.0f, 7.1f),
                                                              Mathf.Sin(bearing) * spread);
                        }
                        step++;
                        // One heap is thrown every 0.075 s, so the whole eruption plays out over
                        // several seconds before the final flash.
                        yield return new WaitForSeconds(0.075f);
                    }
                }
                Monoliths.Flash(origin + Vector3.up * 1.2f, Quaternion.identity, 1.2f);
                Destroy(gameObject);
            }
        }
    }
}
