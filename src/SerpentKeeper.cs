/*
 * Extends the poison ailment for players who hold certain passive stats. Callbacks added to the
 * gauge and damaging-ailment hook lists add reserve, charge and fang build-up, scale poison
 * payouts by fever, and record where poison takes. The local player's attack hits carry a Mark
 * through Clone and Serialize, and the machine that owns the struck character reads it in
 * RPC_Damage to note manual hits, squeeze running poison and gather charge from kills.
 * Per-character state lives in weak tables and is mirrored onto zdos for remote viewers, while
 * death, dodge rolls and every visible cue are handled further down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Poison keystones: the reserve kept when a poison gauge fills over its limit, fangs and squeeze
    // on manual hits, a fever that grows while the attacker holds off, bitterness gathered from
    // poisoned kills, poison shed on a dodge roll, and a poisoned thing handing its poison
    // to a nearby enemy when it dies.
    public static class SerpentKeeper
    {
        // Stats copied onto the local player's zdo, so other machines can read them.
        private static readonly Stat[] Published = { Stat.VenomReserve, Stat.SerpentBrood, Stat.QuietFever, Stat.GatherBitterness };
        /// <summary>
        /// Cache of zdo key hashes per stat, filled lazily by Key so each stat's string is hashed
        /// once.
        /// </summary>
        private static readonly Dictionary<Stat, int> keys = new Dictionary<Stat, int>();
        /// <summary>
        /// Zdo key under which Publish stores the local player's summed area bonus, read back by
        /// Area on other machines.
        /// </summary>
        private static readonly int AreaKey = "pt_venom_area".GetStableHashCode();

        // Read from whoever the number belongs to: the local stats, or their zdo copy if remote.
        private static StatSet S => Progress.Current?.Stats;
        /// <summary>
        /// False while no progress is loaded, so every local-only feature stays off until stats
        /// exist.
        /// </summary>
        private static bool Has(Stat st) => S != null && S.Has(st);
        private static float T(string id) => Tunables.Of(id);
        /// <summary>
        /// Subject filter for poison-specific stat rows; AreaSum and ChargeSeconds read bonuses
        /// through it as well as the unfiltered values.
        /// </summary>
        private static Subjects PoisonArea => Subjects.Of(Subject.Poisoning).Slotted();

        /// <summary>
        /// The key comes from the stat's numeric enum value, not its name, and the same hash is
        /// used for writing in Publish and reading in Read.
        /// </summary>
        private static int Key(Stat st)
        {
            if (!keys.TryGetValue(st, out var k))
                keys[st] = k = ("pt_venom_" + (int)st).GetStableHashCode();
            return k;
        }
        /// <summary>
        /// The local player reads live stats. Any other player reads the copy Publish wrote to
        /// their zdo, which lags by up to a quarter second and reads 0 until first written. A null
        /// or destroyed player yields 0.
        /// </summary>
        public static float Read(Player p, Stat st)
        {
            if (!p) return 0f;
            if (p == Player.m_localPlayer) return S?.Get(st) ?? 0f;
            return p.m_nview?.GetZDO()?.GetFloat(Key(st), 0f) ?? 0f;
        }
        /// <summary>
        /// General area bonus plus the poison-only area bonus: 0.2 and 0.1 give 0.3, which Brood
        /// turns into a range factor of 1.3.
        /// </summary>
        private static float AreaSum(StatSet s) => s == null ? 0f : s.Get(Stat.AreaPct) + s.Get(Stat.AreaPct, PoisonArea);
        public static float Area(Player p)
        {
            if (!p) return 0f;
            if (p == Player.m_localPlayer) return AreaSum(S);
            return p.m_nview?.GetZDO()?.GetFloat(AreaKey, 0f) ?? 0f;
        }

        /// <summary>
        /// Adds this class's callbacks to the shared hook lists. The hooked flag stops a later
        /// Game.Start from adding them again, so each list holds each callback once for the whole
        /// process.
        /// </summary>
        public static void Register()
        {
            if (hooked) return;
            hooked = true;
            AilmentGauges.ExtraBuild.Add(ExtraBuild);
            AilmentGauges.ExtraFill.Add(ExtraFill);
            AilmentGauges.ExtraChance.Add(ExtraChance);
            AilmentGauges.Overflow.Add(Overflow);
            DamagingAilments.PayFactor.Add(Fever);
            DamagingAilments.Applied.Add(Applied);
            PassiveTree.UI.GaugeMarks.Providers.Add(Marks);
        }

        /// <summary>
        /// Network time when a ZNet exists, so timestamps written to zdos compare across machines;
        /// plain Unity time otherwise.
        /// </summary>
        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        /// <summary>
        /// Only the owner of a character's zdo writes to it; other machines keep their local tables
        /// but publish nothing.
        /// </summary>
        private static bool Writable(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner();

        /// <summary>
        /// One attacker's reserve on one character. Amount is a fraction of a full gauge and Until
        /// is a local Time.time deadline. After the deadline the amount counts as zero without
        /// being cleared.
        /// </summary>
        private sealed class Reserve { public float Amount, Until; }
        // Reserve and fever levels live on the zdo of the character they are on,
        // so everyone who can see it gets them.
        private static readonly int KRes = "pt_vres".GetStableHashCode();
        /// <summary>
        /// The reserve's end is stored in network seconds, not local Time.time, because Time.time
        /// differs between machines.
        /// </summary>
        private static readonly int KResUntil = "pt_vres_until".GetStableHashCode();
        private static readonly int KFev = "pt_vfev".GetStableHashCode();
        private static readonly int KFevAt = "pt_vfev_t".GetStableHashCode();
        /// <summary>
        /// The last fever level and local time sent for each character, used by PublishFever to
        /// throttle zdo writes.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, float[]> feverSent = new ConditionalWeakTable<Character, float[]>();
        /// <summary>
        /// Publishes only the largest live reserve among all attackers, together with that
        /// reserve's end. With none live it writes 0 and an end at the current network time, which
        /// hides the mark.
        /// </summary>
        private static void PublishReserve(Character c)
        {
            if (!Writable(c)) return;
            float best = 0f, until = 0f;
            if (reserves.TryGetValue(c, out var by))
                foreach (var r in by.Values)
                    if (Time.time < r.Until && r.Amount > best) { best = r.Amount; until = r.Until; }
            ZDO z = c.m_nview.GetZDO();
            z.Set(KRes, best);
            // Converts the local deadline to network time: with Until at 12 and Time.time at 10,
            // the end written is Now plus 2 seconds.
            z.Set(KResUntil, (float)(Now + Mathf.Max(0f, until - Time.time)));
        }
        private static void PublishFever(Character c, float level)
        {
            if (!Writable(c)) return;
            // The seed of -1 and -10 makes the first call always write, whatever the level.
            float[] sent = feverSent.GetValue(c, _ => new[] { -1f, -10f });
            // Skips the write when the level differs from the last sent one by less than 0.05 and
            // less than a second has passed; a bigger change or an older send goes through.
            if (Mathf.Abs(sent[0] - level) < 0.05f && Time.time - sent[1] < 1f) return;
            sent[0] = level; sent[1] = Time.time;
            ZDO z = c.m_nview.GetZDO();
            z.Set(KFev, level);
            z.Set(KFevAt, (float)Now);
        }
        /// <summary>
        /// True while the fever timestamp is under 2.5 network seconds old. Both Fever and
        /// NoteManual refresh it, and any machine that can see the zdo gets the same answer.
        /// </summary>
        public static bool PoisonTicking(Character c)
        {
            var z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return z != null && Now - z.GetFloat(KFevAt, -100f) < 2.5;
        }
        /// <summary>
        /// Gauge decorations built only from zdo values, so local and remote viewers see the same
        /// thing. The reserve shows until its published end, and the glow only while the fever
        /// timestamp is fresh. Any other gauge kind, or a character without a valid view, gets an
        /// empty mark.
        /// </summary>
        public static PassiveTree.UI.GaugeMark Marks(Character c, AilmentGauges.Kind kind)
        {
            var mark = new PassiveTree.UI.GaugeMark();
            if (kind != AilmentGauges.Kind.Poison || c == null || c.m_nview == null || !c.m_nview.IsValid()) return mark;
            var z = c.m_nview.GetZDO();
            if (z == null) return mark;
            double now = Now;
            if (now < z.GetFloat(KResUntil, 0f)) mark.Reserve = z.GetFloat(KRes, 0f);
            if (now - z.GetFloat(KFevAt, -100f) < 2.5) mark.Glow = z.GetFloat(KFev, 0f);
            return mark;
        }
        // Keyed by player id, since the same player id is the same holder on every machine.
        private static readonly ConditionalWeakTable<Character, Dictionary<long, Reserve>> reserves = new ConditionalWeakTable<Character, Dictionary<long, Reserve>>();

        // The hit being applied is the one this is called by: synchronous, one at a time.
        private static Mark HitMark(Character target, Player from)
        {
            // Returns the mark only when the ailment system's current hit is on this target from
            // this player. A callback reached any other way gets null and adds nothing.
            if (Ailments.Hit == null || Ailments.Target != target || Ailments.Source != from || !from) return null;
            return Of(Ailments.Hit);
        }
        // Fangs puts a share more on the gauge its own hits fill.
        public static float ExtraBuild(Character target, AilmentGauges.Kind kind, Player from)
        {
            if (kind != AilmentGauges.Kind.Poison) return 0f;
            var mark = HitMark(target, from);
            // Without the Fang bit, which Outgoing sets only when the attacker alternated weapons,
            // fangs adds nothing.
            if (mark == null || (mark.Bits & Fang) == 0) return 0f;
            return T("venom.fangs-build");
        }
        // What was spilled, and has not decayed yet.
        public static float ReserveOf(Character c, long fromId)
        {
            // An expired reserve reads as 0 but stays in the table until Overflow refills it or a
            // spend zeroes it.
            if (c == null || !reserves.TryGetValue(c, out var by) || !by.TryGetValue(fromId, out var r)) return 0f;
            return Time.time < r.Until ? r.Amount : 0f;
        }

        // Poison over the gauge's limit is kept as a reserve for the next hit,
        // and published so every client can see it on the gauge.
        public static void Overflow(Character target, AilmentGauges.Kind kind, Player from, float excess)
        {
            // Only poison overflow with a positive excess, and with both characters present,
            // counts.
            if (kind != AilmentGauges.Kind.Poison || !target || !from || excess <= 0f) return;
            // The attacker must hold VenomReserve now; for a remote attacker this is read from
            // their zdo.
            if (Read(from, Stat.VenomReserve) <= 0f) return;
            var by = reserves.GetValue(target, _ => new Dictionary<long, Reserve>());
            long id = from.GetPlayerID();
            if (!by.TryGetValue(id, out var r)) by[id] = r = new Reserve();
            // An expired reserve is treated as empty rather than added to.
            float kept = Time.time < r.Until ? r.Amount : 0f;
            // Example: kept 0.1, excess 0.4, share 0.5 and cap 0.5 give min(0.5, 0.1 + 0.2) = 0.3.
            // Every overflow also restarts the full duration below.
            r.Amount = Mathf.Min(T("venom.reserve-cap"), kept + excess * T("venom.reserve-share"));
            r.Until = Time.time + ReserveSeconds(from);
            // Adds only the change over what was already held, so a top-up clipped by the cap adds
            // little or nothing.
            ReserveStored += r.Amount - kept;
            PublishReserve(target);
            // The store cue plays only when the reserve goes from empty to filled, not on each
            // top-up.
            if (kept <= 0f && r.Amount > 0f) Play(Cue.ReserveStore, target.GetCenterPoint(), Vector3.up);
        }
        // Scaled like the holder's poison duration.
        public static float ReserveSeconds(Player from)
            => T("venom.reserve-seconds") * DamagingAilments.Seconds(from, Subject.Poisoning, null) / DamagingAilments.BaseSeconds(Subject.Poisoning);

        /// <summary>
        /// Linear search of loaded players. Id 0 means no player and returns null without
        /// searching.
        /// </summary>
        private static Player PlayerById(long id)
        {
            if (id == 0) return null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // What the hit adds to the poison gauge: a held reserve, and the gathered charge the hit carries.
        public static float ExtraFill(Character target, AilmentGauges.Kind kind, Player from, float fillBefore)
        {
            if (kind != AilmentGauges.Kind.Poison || !target || !from) return 0f;
            if (from != Player.m_localPlayer)
                NetLog($"feed: {target.m_name} poison gauge {fillBefore:0.##} fed by {from.GetPlayerName()}, base health " +
                       $"{EnemyDifficulty.BaseMaxHealth(target):0} " +
                       $"(max {target.GetMaxHealth():0}), full at {EnemyDifficulty.BaseMaxHealth(target) * Ailments.Full:0} poison, attacker build-up " +
                       $"+{ElementalBonuses.Read(from, Stat.AilmentBuildPct, Subject.Poisoning) + ElementalBonuses.Read(from, Stat.AilmentBuildPct):P0}");
            // Sums two sources, each spent at most once. With a reserve of 0.3 and a charge of 0.2
            // on the hit, 0.5 is added to the gauge.
            float extra = 0f;
            // A held reserve is spent on the next hit while the gauge is not full.
            if (fillBefore < 1f && reserves.TryGetValue(target, out var by)
                && by.TryGetValue(from.GetPlayerID(), out var r))
            {
                // The reserve adds only if it is still live and the attacker still has
                // VenomReserve. Either way the entry is zeroed below, so a stale reserve is
                // discarded by this hit.
                if (Time.time < r.Until && r.Amount > 0f && Read(from, Stat.VenomReserve) > 0f)
                { extra += r.Amount; ReserveUsed += r.Amount; Play(Cue.ReserveRelease, target.GetCenterPoint(), Vector3.up, 1f + r.Amount); }
                r.Amount = 0f;
                // Republished so viewers see the reserve mark go away.
                PublishReserve(target);
            }
            // The gathered charge is spent once, on the hit that carries it.
            var mark = HitMark(target, from);
            // Spent lives on the shared Mark, so whichever of ExtraFill and ExtraChance runs first
            // for this hit takes the charge, and the other adds nothing.
            if (mark != null && !mark.Spent && mark.Charge > 0f)
            { extra += mark.Charge; ChargeUsed += mark.Charge; mark.Spent = true; }
            return extra;
        }

        // The same reserve and charge, added to the chance of poisoning.
        public static float ExtraChance(Character target, AilmentGauges.Kind kind, Player from)
        {
            // Mirrors ExtraFill but has no full-gauge condition and needs a reserve above zero. It
            // spends the same reserve and charge, so the first of the two callbacks to run for a
            // hit consumes them.
            if (kind != AilmentGauges.Kind.Poison || !target || !from) return 0f;
            float extra = 0f;
            if (reserves.TryGetValue(target, out var by)
                && by.TryGetValue(from.GetPlayerID(), out var r) && r.Amount > 0f)
            {
                if (Time.time < r.Until && Read(from, Stat.VenomReserve) > 0f)
                { extra += r.Amount; ReserveUsed += r.Amount; Play(Cue.ReserveRelease, target.GetCenterPoint(), Vector3.up, 1f + r.Amount); }
                r.Amount = 0f;
                PublishReserve(target);
            }
            var mark = HitMark(target, from);
            if (mark != null && !mark.Spent && mark.Charge > 0f)
            { extra += mark.Charge; ChargeUsed += mark.Charge; mark.Spent = true; }
            return extra;
        }

        // When poison takes: the antidote cue for a holder of a healing-on-poison row, and the poison event.
        private static readonly Dictionary<long, float> poisonMarked = new Dictionary<long, float>();
        /// <summary>
        /// Local time of each player's last applied poison, used for the freshness test and for
        /// SincePoisoned.
        /// </summary>
        private static readonly Dictionary<long, float> poisonedAt = new Dictionary<long, float>();
        /// <summary>
        /// Runs for every applied ailment. The id is the attacker's player id, so both timings are
        /// per attacker, summed across all targets.
        /// </summary>
        public static void Applied(Subject kind, Character target, Player from)
        {
            if (kind != Subject.Poisoning || !from) return;
            long id = from.GetPlayerID();
            if (from != Player.m_localPlayer)
                NetLog($"applied: poison on {target?.m_name} from {from.GetPlayerName()}, antidote row {AntidoteRow(from)}, " +
                       (poisonMarked.TryGetValue(id, out float m) && Time.time - m < 0.5f
                            ? "Poison event not sent (one per 0.5 s)"
                            : $"Poison event sent to peer {from.m_nview?.GetZDO()?.GetOwner()}"));
            // What counts is a fresh dose: healing keeps ticking as long as the poison does.
            bool fresh = !poisonedAt.TryGetValue(id, out float at) || Time.time - at > 4f;
            // Updated on every application, so steady poisoning keeps the antidote cue from
            // repeating. With applications every 3 seconds only the first is fresh, because no gap
            // exceeds 4 seconds.
            poisonedAt[id] = Time.time;
            if (fresh && AntidoteRow(from))
            { AntidoteSigns++; Play(Cue.Antidote, from.GetCenterPoint(), Vector3.up); }
            // The poison event is sent at most once per half second per player.
            if (poisonMarked.TryGetValue(id, out float t) && Time.time - t < 0.5f) return;
            // Stamped only when the event is actually sent. With applications at 0, 0.3 and 0.6 s,
            // events go out at 0 and at 0.6.
            poisonMarked[id] = Time.time;
            PoisonEvents++;
            EventNet.Mark(from, Trigger.Poison, true);
        }
        /// <summary>
        /// Seconds since this player last applied poison anywhere, or 1000 when never, so a
        /// short-window comparison treats unknown as long ago.
        /// </summary>
        public static float SincePoisoned(long id) => poisonedAt.TryGetValue(id, out float at) ? Time.time - at : 1000f;

        // When each attacker last hit this character by hand.
        private static readonly ConditionalWeakTable<Character, Dictionary<long, float>> manualAt = new ConditionalWeakTable<Character, Dictionary<long, float>>();
        /// <summary>
        /// Called by Arrives before the hit applies. It records the moment for this attacker and
        /// publishes fever 0 so the glow drops.
        /// </summary>
        public static void NoteManual(Character c, long fromId)
        {
            if (c == null) return;
            manualAt.GetValue(c, _ => new Dictionary<long, float>())[fromId] = Time.time;
            PublishFever(c, 0);
        }
        /// <summary>
        /// Seconds since this attacker's last manual hit on this character. It is 1000 when there
        /// was none, which FeverMore treats as fully quiet.
        /// </summary>
        public static float Quiet(Character c, long fromId) => c != null && manualAt.TryGetValue(c, out var by) && by.TryGetValue(fromId, out var at)
            ? Time.time - at : 1000f;

        #region Quiet fever

        /// <summary>
        /// Budget for fever log lines; it only counts down and is never refilled.
        /// </summary>
        private static int feverLines = 30;
        /// <summary>
        /// Per-target local time of the last fever cue, seeded at -10 so the first one plays.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, float[]> feverSign = new ConditionalWeakTable<Character, float[]>();

        // How much more poison pays after a quiet past the delay, reaching the cap over the ramp.
        public static float FeverMore(float quiet, float delay, float ramp, float cap)
            => Mathf.Max(0f, cap) * Mathf.Clamp01((quiet - delay) / Mathf.Max(0.1f, ramp));

        // A holder's poison pays more the longer the attacker has not hit the target by hand.
        public static float Fever(DamagingAilments.Packet p)
        {
            // Returns the neutral multiplier 1 for other ailments, a missing attacker, or an
            // attacker without QuietFever.
            if (p == null || p.Kind != Subject.Poisoning || !p.From || Read(p.From, Stat.QuietFever) <= 0f) return 1f;
            float cap = T("venom.fever-more");
            // Example: quiet 4 s, delay 2 s, ramp 4 s and cap 0.5 give 0.5 × clamp01(0.5) = 0.25,
            // so the payout is multiplied by 1.25. A quiet up to the delay gives 0, from delay
            // plus ramp on the full cap, and a ramp under 0.1 s counts as 0.1.
            float more = FeverMore(Quiet(p.C, p.FromId), T("venom.fever-delay"), T("venom.fever-ramp"), cap);
            // The budget is decremented only for remote attackers, because the condition
            // short-circuits first.
            if (p.From != Player.m_localPlayer && feverLines-- > 0)
                NetLog($"fever: {p.C?.m_name} poison of {p.FromId}, quiet {Quiet(p.C, p.FromId):0.#} s, more {more:0.##}, published {(cap > 0f ? more / cap : 0f):0.##}");
            // The cue waits until fever reaches 99% of its cap, then plays no more than once every
            // 3 seconds per target.
            if (cap > 0f && more >= cap * 0.99f && p.C != null)
            {
                float[] sign = feverSign.GetValue(p.C, _ => new[] { -10f });
                if (Time.time - sign[0] >= 3f) { sign[0] = Time.time; Play(Cue.Fever, p.C.GetCenterPoint(), Vector3.up); }
            }
            // Publishes fever as a fraction of the cap, 0 to 1, which Marks shows as glow
            // strength. With a cap of 0 nothing is published.
            if (cap > 0f && p.C != null) PublishFever(p.C, more / cap);
            // The callback's result is a payout multiplier: 1 plus the extra share.
            return 1f + more;
        }

        #endregion

        #region Squeeze

        /// <summary>
        /// The Dps each packet had right after its squeeze. A packet whose rate still matches is
        /// skipped, and the weak table lets finished packets be collected.
        /// </summary>
        private static readonly ConditionalWeakTable<DamagingAilments.Packet, float[]> squeezed = new ConditionalWeakTable<DamagingAilments.Packet, float[]>();
        /// <summary>
        /// Scratch list used by Squeeze and Brood, cleared before and after each use so no packets
        /// linger between calls.
        /// </summary>
        private static readonly List<DamagingAilments.Packet> found = new List<DamagingAilments.Packet>();

        // The attacker's longest running poison on the target pays out faster, over less time.
        public static DamagingAilments.Packet Squeeze(Character c, long fromId)
        {
            found.Clear();
            // Collects every poison packet on the character from all attackers; the loop then
            // filters to this attacker.
            DamagingAilments.Collect(c, Subject.Poisoning, found);
            DamagingAilments.Packet best = null;
            foreach (var p in found)
            {
                // Packets from other attackers, and packets with no time left, are ignored.
                if (p.FromId != fromId || p.Left <= 0f) continue;
                // A packet already squeezed at its current rate is not squeezed again.
                if (squeezed.TryGetValue(p, out var was) && Mathf.Approximately(was[0], p.Dps)) continue;
                // Of the rest, the packet with the most remaining wins; a tie keeps the earlier
                // one.
                if (best == null || p.Remaining > best.Remaining) best = p;
            }
            found.Clear();
            if (best == null) return null;
            // The rate is clamped to 1–20. With rate 2, a packet at 10 per second with 6 seconds
            // left becomes 20 per second for 3 seconds, and Dps × Left stays 60.
            float rate = Mathf.Clamp(T("venom.squeeze-rate"), 1f, 20f);
            best.Dps *= rate;
            best.Left /= rate;
            // Removed before adding, because ConditionalWeakTable.Add throws on a key that is
            // already present.
            squeezed.Remove(best);
            // Records the new rate, so a later Squeeze skips this packet unless its Dps changes by
            // some other means.
            squeezed.Add(best, new[] { best.Dps });
            Squeezed++;
            if (AscStats.Is("asc-venom-keeper")) Link.Count("asc.venom.squeeze", 1L);
            return best;
        }

        #endregion

        // Network diagnostics, limited to the first lines.
        internal static void NetLog(string line)
        {
            // Logs only while the 120-line budget lasts. After that each call only decrements the
            // counter.
            if (netLines-- > 0) Plugin.Log?.LogInfo("[SerpentKeeper/net] " + line);
        }
        private static int netLines = 120;
        /// <summary>
        /// One-line summary of a hit's physical, poison, fire and frost damage for the net log, or
        /// a dash when there is no hit.
        /// </summary>
        private static string Dmg(HitData h) => h == null ? "-"
            : $"slash {h.m_damage.m_slash:0.#} pierce {h.m_damage.m_pierce:0.#} blunt {h.m_damage.m_blunt:0.#} " +
              $"poison {h.m_damage.m_poison:0.#} fire {h.m_damage.m_fire:0.#} frost {h.m_damage.m_frost:0.#}";
        // Everything this mod plays, spawned once when the world is entered, so the first
        // occurrence of an effect is not the loading hitch.
        private static void Prewarm()
        {
            var list = new List<GameObject>();
            // From each layer it takes the first name that resolves, the same choice Show makes,
            // so exactly the objects that will be spawned are warmed.
            foreach (var recipe in recipes)
                foreach (var layer in recipe)
                    foreach (var e in layer)
                        if (WaveFx.Resolve(e) is GameObject o) { list.Add(o); break; }
            Fx.Prewarm(list);
        }

        // What the local player's hits carry, kept across clones and the network.
        private static readonly ConditionalWeakTable<HitData, Mark> marks = new ConditionalWeakTable<HitData, Mark>();
        /// <summary>
        /// Null for a null hit or an unmarked one. The weak table drops marks together with their
        /// hits.
        /// </summary>
        public static Mark Of(HitData h) => h != null && marks.TryGetValue(h, out var m) ? m : null;
        /// <summary>
        /// The old mark is always removed first. An empty mark, with no bits and no charge, leaves
        /// the hit unmarked.
        /// </summary>
        public static void Set(HitData h, Mark m)
        {
            if (h == null) return;
            marks.Remove(h);
            if (m != null && (m.Bits != 0 || m.Charge > 0f)) marks.Add(h, m);
        }
        // Two fangs: each target's last hit, so which weapon struck it last is judged.
        private sealed class LastFang { public ItemDrop.ItemData Weapon; public float At; }
        /// <summary>
        /// Keyed by the target's zdo id and shared by every target the local player strikes. Fresh
        /// clears it on spawn.
        /// </summary>
        private static readonly Dictionary<ZDOID, LastFang> fangs = new Dictionary<ZDOID, LastFang>();

        // The weapon the hit is made with; bare hands count as no weapon.
        private static ItemDrop.ItemData WeaponOf(Player p)
        {
            // A weapon override, when set, outranks the weapon of the attack in progress, which
            // outranks the equipped weapon.
            var w = WeaponAffixes.Override ?? p.m_currentAttack?.m_weapon ?? p.GetCurrentWeapon();
            // The unarmed weapon maps to null, so bare-hand hits never count as alternating.
            return w == null || (p.m_unarmedWeapon != null && w == p.m_unarmedWeapon.m_itemData) ? null : w;
        }

        /// <summary>
        /// True when the previous hit on this target used a different non-null weapon within the
        /// fangs window. Either way, this hit's weapon and time become the new record.
        /// </summary>
        public static bool Alternated(ZDOID target, ItemDrop.ItemData weapon, float now)
        {
            if (weapon == null) return false;
            float window = T("venom.fangs-window");
            // Example with a 2 s window: axe at 10.0 then knife at 11.5 gives true. Knife again at
            // 12.0 gives false, and axe at 14.5 gives false because it comes 2.5 s after the
            // knife.
            bool alt = fangs.TryGetValue(target, out var last) && last.Weapon != null
                       && last.Weapon != weapon && now - last.At <= window;
            // Pruning runs only when a new target is added while more than 64 are held. It drops
            // records older than the window, which can no longer make a hit alternate.
            if (last == null)
            {
                // A character would otherwise be kept forever;
                // what is past the window no longer decides anything.
                if (fangs.Count > 64)
                    foreach (var dead in new List<ZDOID>(fangs.Keys))
                        if (now - fangs[dead].At > window) fangs.Remove(dead);
                fangs[target] = last = new LastFang();
            }
            // Recorded even when the hit did not alternate, so the next hit is compared against
            // this one.
            last.Weapon = weapon; last.At = now;
            return alt;
        }

        #region Gathered bitterness

        // The charge in hand, and how long it lasts.
        public static float HeldCharge => Time.time < heldUntil ? held : 0f;
        /// <summary>
        /// The local player's single charge, with its end in local Time.time.
        /// </summary>
        private static float held, heldUntil;
        public static void StoreCharge(float charge)
        {
            // Ignored without GatherBitterness, so a charge that reaches a player without the stat
            // is dropped.
            if (charge <= 0f || !Has(Stat.GatherBitterness)) return;
            // Keeps the larger of the live charge and the new one, capped. With 0.2 held and 0.15
            // arriving, 0.2 stays, but the timer below still restarts.
            held = Mathf.Min(T("venom.harvest-cap"), Mathf.Max(HeldCharge, charge));
            float sec = ChargeSeconds();
            heldUntil = Time.time + sec;
            // The status shows the charge as a percentage, so a charge of 0.2 displays 20%.
            TimedStatus.Show("Venom.Charge", "Gathered bitterness", "Your next manual hit with poison damage gets this charge as poison chance.", "v2:poison", sec, false, Mathf.RoundToInt(held * 100f) + "%", false, false, StatusIcons.Stats(Stat.GatherBitterness));
        }
        // Seconds the charge lasts, scaled like poison duration.
        public static float ChargeSeconds() => T("venom.harvest-seconds")
                                             * EffectDuration.Local(S?.Get(Stat.AilmentDurationPct, PoisonArea) ?? 0f);

        /// <summary>
        /// Drops the charge without hiding the status.
        /// </summary>
        public static void ClearCharge() { held = 0f; heldUntil = 0f; }

        // The charge leaves with the hit it is spent on, so wherever the hit goes, the charge goes
        // and nothing the game later does to a hit can misplace it.
        private static float TakeCharge()
        {
            // Reads through HeldCharge, so an expired charge yields 0. Both fields are cleared
            // either way, and the status is hidden only when something was taken.
            float c = HeldCharge;
            held = 0f; heldUntil = 0f;
            if (c > 0f) TimedStatus.Hide("Venom.Charge");
            return c;
        }

        /// <summary>
        /// Set once the charge RPC is registered. ZNet.Awake and Game.Start reset it so each new
        /// routed RPC instance gets its own registration.
        /// </summary>
        private static bool registered;
        private const string ChargeRpc = "PT_VenomCharge";

        // The charge from a kill is stored by whoever owns the killer, through a routed call.
        private static void RegisterRpc()
        {
            if (registered || ZRoutedRpc.instance == null) return;
            // Incoming charges are range-checked: NaN is dropped and any other value is clamped to
            // 0–1 before StoreCharge.
            ZRoutedRpc.instance.Register<float>(ChargeRpc, (_, charge) => { if (!float.IsNaN(charge)) StoreCharge(Mathf.Clamp(charge, 0f, 1f)); });
            registered = true;
        }
        /// <summary>
        /// Delivers a kill's charge to the killer. For the local player it is stored directly;
        /// otherwise it is routed to the peer that owns the killer's zdo.
        /// </summary>
        private static void SendCharge(Player to, float charge)
        {
            if (to == null || charge <= 0f) return;
            if (to == Player.m_localPlayer) { StoreCharge(charge); return; }
            RegisterRpc();
            ZNetView v = to.m_nview;
            if (ZRoutedRpc.instance == null || v == null || !v.IsValid()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(v.GetZDO().GetOwner(), ChargeRpc, charge);
        }
        /// <summary>
        /// Sends to the given peer id with no range check here; the receiving handler does the
        /// filtering.
        /// </summary>
        public static void SendChargeRouted(long peer, float charge)
        {
            RegisterRpc();
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, ChargeRpc, charge);
        }

        // A share of the poison still on the creature from this attacker,
        // its gauge and its reserve, capped.
        public static float GatheredFrom(Character c, long fromId)
            => Mathf.Min(T("venom.harvest-cap"),
                         Mathf.Max(0f, PoisonLeftFrom(c, fromId)
                                     + AilmentGauges.Level(c, AilmentGauges.Kind.Poison)
                                     + ReserveOf(c, fromId)) * T("venom.harvest-share"));

        // Poison this attacker still has running on the creature, as a fraction of a full gauge.
        private static float PoisonLeftFrom(Character c, long fromId)
        {
            // A new list on every call, so this does not disturb the shared scratch list Squeeze
            // and Brood use.
            var list = new List<DamagingAilments.Packet>();
            DamagingAilments.Collect(c, Subject.Poisoning, list);
            float left = 0f;
            foreach (var p in list) if (p.FromId == fromId) left += p.Remaining;
            // Example: base max health 200 and a full-gauge factor of 1.5 give 300, so 60 poison
            // remaining from this attacker is 0.2 of a gauge. A full of 0 returns 0 instead of
            // dividing.
            float full = (float)(EnemyDifficulty.BaseMaxHealth(c) * Ailments.Full);
            return full > 0f ? left / full : 0f;
        }

        #endregion

        /// <summary>
        /// Bit flags in Mark.Bits. Manual marks any stamped attack hit, SqueezeCrit a critical hit
        /// by a squeeze holder, and Fang a hit with an alternated weapon.
        /// </summary>
        public const int Manual = 1, SqueezeCrit = 2, Fang = 4;
        /// <summary>
        /// Marker written before the mark fields of a serialized hit, so Read_ can tell a mark from
        /// other trailing data.
        /// </summary>
        private const int Tag = 0x5056454E; // "PVEN"
        /// <summary>
        /// Running totals for diagnostics, in fractions of a gauge.
        /// </summary>
        public static float ReserveStored, ReserveUsed, ChargeUsed;
        /// <summary>
        /// Event counters for diagnostics.
        /// </summary>
        public static int PoisonEvents, AntidoteSigns, Squeezed, ChargesSent, Gathered, Broods;
        /// <summary>
        /// Local time after which Shed may fire again; 0 means ready.
        /// </summary>
        private static float shedReady;
        public static int Sheds, FangHits;
        /// <summary>
        /// Guards Register against adding the callbacks twice.
        /// </summary>
        private static bool hooked;

        #region Venom shed

        // Whether the holder has a healing-on-poison row; for a remote player, read from their zdo.
        public static bool AntidoteRow(Player p)
        {
            // The local player is read from live event rows. Remote players are read from the 1 or
            // 0 flag that Publish writes to their zdo.
            if (p == null) return false;
            if (p == Player.m_localPlayer) return HasAntidoteRow(S);
            return (p.m_nview?.GetZDO()?.GetFloat(AntidoteKey, 0f) ?? 0f) > 0f;
        }
        /// <summary>
        /// Either a flat or a percentage health-regen row triggered by poison counts.
        /// </summary>
        private static bool HasAntidoteRow(StatSet s) => s != null && (s.HasEventRow(Stat.HealthRegenFlat, Trigger.Poison) || s.HasEventRow(Stat.HealthRegenPct, Trigger.Poison));
        private static readonly int AntidoteKey = "pt_venom_antidote".GetStableHashCode();

        /// <summary>
        /// Lets the next dodge shed at once.
        /// </summary>
        public static void ResetShed() => shedReady = 0f;

        #endregion

        #region Poison cues

        /// <summary>
        /// Count is a sentinel that sizes the per-cue arrays. Recipes, scales and glows are indexed
        /// by Cue in this order, so a new cue needs an entry in each, placed before Count.
        /// </summary>
        public enum Cue { ReserveStore, ReserveRelease, Squeeze, BroodFrom, BroodTo, Shed, Antidote, Fang, Fever, Gather, ChargeSpend, BroodStream, Count }
        /// <summary>
        /// Effect used for the small puffs along a stream's flight.
        /// </summary>
        private const string StreamPuff = "vfx_poisonarrow_hit";
        /// <summary>
        /// For each cue, a list of layers. Each layer lists alternatives, and only the first that
        /// resolves is spawned, so a layer falls back rather than vanishing.
        /// </summary>
        private static readonly string[][][] recipes = {
            new[] { new[] { "vfx_poisonarrow_hit", "vfx_blob_hit" } },
            new[] { new[] { "vfx_poisonarrow_hit", "vfx_blob_hit" }, new[] { "vfx_HitSparks" }, new[] { "sfx_Poison_Start", "sfx_blob_hit" } },
            new[] { new[] { "vfx_HitSparks" }, new[] { "vfx_poisonarrow_hit", "vfx_blob_hit" }, new[] { "sfx_bonemaw_serpent_spit_hit", "sfx_blob_hit" } },
            new[] { new[] { "vfx_blob_hit", "vfx_poisonarrow_hit" }, new[] { "sfx_blob_death", "sfx_blob_hit" } },
            new[] { new[] { "vfx_HitSparks" }, new[] { "vfx_poisonarrow_hit", "vfx_blob_hit" }, new[] { "sfx_Poison_Start", "sfx_blob_hit" } },
            new[] { new[] { "fx_perfectdodge" }, new[] { "vfx_poisonarrow_hit" }, new[] { "sfx_jotunwitch_dodge", "sfx_dodge" } },
            new[] { new[] { "vfx_Potion_health_medium", "vfx_HealthUpgrade" }, new[] { "sfx_greydwarf_shaman_heal", "sfx_dverger_heal_start" } },
            new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_serpent_attack_hit", "sfx_leech_attack_hit" } },
            new[] { new[] { "vfx_poisonarrow_hit", "vfx_blob_hit" }, new[] { "vfx_HitSparks" }, new[] { "sfx_Poison_Start" } },
            new[] { new[] { "vfx_blob_hit", "vfx_poisonarrow_hit" }, new[] { "vfx_HitSparks" }, new[] { "sfx_blob_death", "sfx_blob_hit" } },
            new[] { new[] { "vfx_HitSparks" }, new[] { "vfx_poisonarrow_hit", "vfx_blob_hit" }, new[] { "sfx_bonemaw_serpent_bite", "sfx_serpent_attack_hit" } },
            new[] { new[] { "sfx_bonemaw_serpent_spit", "sfx_blobtar_attack_spit" } },
        };
        /// <summary>
        /// Per-cue scale factor, multiplied in Show by the clamped size.
        /// </summary>
        private static readonly float[] scales = { .8f, 1f, 1.1f, .5f, 1f, .7f, .9f, .9f, .8f, 1.1f, 1f, 1f };
        /// <summary>
        /// Whether a cue adds a short light at its spot.
        /// </summary>
        private static readonly bool[] glows = { true, true, true, false, true, false, true, true, true, true, true, false };
        public static readonly Color PoisonGreen = new Color(0.45f, 1f, 0.25f, 1f);
        private static readonly Color HealGreen = new Color(0.55f, 1f, 0.55f, 1f);
        /// <summary>
        /// Local time of each cue's last showing; with cuePos, it drives repeat suppression.
        /// </summary>
        private static readonly float[] cueAt = new float[(int)Cue.Count];
        // The effects actually spawned per cue, newest last.
        public static readonly List<string>[] Spawned = NewSpawned();
        /// <summary>
        /// One empty list per cue.
        /// </summary>
        private static List<string>[] NewSpawned() { var a = new List<string>[(int)Cue.Count]; for (int i = 0; i < a.Length; i++) a[i] = new List<string>(); return a; }
        /// <summary>
        /// Count of showings per cue that passed the distance and repeat filters.
        /// </summary>
        public static readonly int[] Played = new int[(int)Cue.Count];
        private static readonly Vector3[] cuePos = new Vector3[(int)Cue.Count];
        // The rpc instance the route was registered on; cleared when a game starts.
        private static ZRoutedRpc fxRegistered;
        private const string FxRpc = "PT_VenomFx";
        /// <summary>
        /// Registers the fx RPC on the current ZRoutedRpc. Comparing against the stored instance
        /// makes a new instance register again.
        /// </summary>
        private static void RegisterFx()
        {
            if (ZRoutedRpc.instance == null || fxRegistered == ZRoutedRpc.instance) return;
            // The handler casts the int back to Cue, and Show rejects values outside the enum's
            // range.
            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(FxRpc, static (_, cue, at, dir, size) => Show((Cue)cue, at, dir, size));
            fxRegistered = ZRoutedRpc.instance;
        }
        // One mark where a moment of this mod happened, on every machine that can see it.
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f)
        {
            RegisterFx();
            // Peer id 0 is the routed RPC's broadcast target. Without a routed RPC instance the
            // cue is shown on this machine only.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, (int)cue, at, dir, size);
            else
                Show(cue, at, dir, size);
        }
        // One mark for every machine that can see what happened: our own effects
        // are small on purpose and would otherwise only exist on this screen.
        private static void Show(Cue cue, Vector3 at, Vector3 dir, float size)
        {
            int i = (int)cue;
            // Out-of-range cues and headless runs draw nothing.
            if (i < 0 || i >= (int)Cue.Count || Env.Headless) return;
            // Cues farther from the camera than fx.audible are dropped. With no camera the
            // distance counts as 0, so nothing is dropped for range.
            if ((GameCamera.instance ? (GameCamera.instance.transform.position - at).sqrMagnitude : 0f) > T("fx.audible") * T("fx.audible")) return;
            // The repeat suppression is against the same place, not the same hand.
            if (Time.time - cueAt[i] < T("fx.repeat") && (cuePos[i] - at).sqrMagnitude < 1f) return;
            // Recorded only for cues that pass both filters, so a suppressed cue does not extend
            // the suppression.
            cueAt[i] = Time.time; cuePos[i] = at; Played[i]++;
            // The brood stream launches its flying body here, from at to at plus dir, on each
            // machine that shows the cue. Its landing cue is then shown locally when it arrives.
            if (cue == Cue.BroodStream) Stream.Launch(at, at + dir, StreamSeconds(dir.magnitude));
            // A near-zero direction falls back to the identity rotation instead of a LookRotation
            // of a zero vector.
            var rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            foreach (var layer in recipes[i])
                foreach (string e in layer)
                {
                    // Unresolved names fall through to the next alternative in the layer.
                    if (WaveFx.Resolve(e) is not GameObject go) continue;
                    var inst = Fx.Local(go, at, rot);
                    if (inst == null) continue;
                    Crisp(inst);
                    // Hierarchy scaling, so the particles follow the scale set below.
                    foreach (var ps in inst.GetComponentsInChildren<ParticleSystem>(true))
                    { var mm = ps.main; mm.scalingMode = ParticleSystemScalingMode.Hierarchy; }
                    // Size is clamped to 0.6–1.5 first. A Fang cue at size 1 scales by 0.9, and a
                    // ReserveRelease at 1 plus a 0.8 reserve scales by 1 × 1.5.
                    inst.transform.localScale *= scales[i] * Mathf.Clamp(size, .6f, 1.5f);
                    if (e == "vfx_HitSparks" || e == "fx_perfectdodge") Smite.Tint(inst, PoisonGreen);
                    // Effects with their own TimedDestruction get 8 s as a backstop; all others
                    // are removed after 2.5 s.
                    UnityEngine.Object.Destroy(inst, inst.GetComponent<TimedDestruction>() ? 8f : 2.5f);
                    // Keeps the 16 newest names per cue.
                    var clips = Spawned[i]; clips.Add(e); if (clips.Count > 16) clips.RemoveAt(0);
                    break;
                }
            // The antidote cue glows a paler green. Intensity grows with the clamped size, from
            // 1.44 at 0.6 to 1.8 at 1.5.
            if (glows[i]) Glow.At(at, cue == Cue.Antidote ? HealGreen : PoisonGreen, 1.2f + .4f * Mathf.Clamp(size, .6f, 1.5f));
        }
        public static string[] Expected(Cue cue)
        {
            var layers = recipes[(int)cue];
            // Returns each layer's first-choice name, whether or not it resolves, for comparison
            // with Spawned.
            var names = new string[layers.Length]; for (int i = 0; i < layers.Length; i++) names[i] = layers[i][0];
            return names;
        }
        /// <summary>
        /// Flight time grows with distance and is clamped. 7 m gives 0.18 + 0.5 = 0.68 s, 0 m gives
        /// 0.25 s, and from about 9.4 m on it is 0.85 s.
        /// </summary>
        public static float StreamSeconds(float distance) => Mathf.Clamp(0.18f + distance / 14f, 0.25f, 0.85f);
        // Heavy smoke and fog are switched off, not destroyed.
        public static void Crisp(GameObject go)
        {
            // A light is kept, but dimmed and shortened: in a dark place it would otherwise
            // spread a green pool on everything it touches.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) { l.intensity *= .12f; l.range = Mathf.Min(l.range, .8f); }
            // Matches on the lower-cased material name and system name together, so smoke, fog or
            // splosh in either one counts.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var rend = ps.GetComponent<ParticleSystemRenderer>();
                // A system without a renderer contributes only its own name.
                var id = ((rend ? rend.sharedMaterial : null)?.name ?? "").ToLowerInvariant() + "/" + ps.name.ToLowerInvariant();
                // The system is stopped with its particles cleared and its renderer hidden, while
                // the object itself stays.
                if (id.Contains("smoke") || id.Contains("fog") || id.Contains("splosh"))
                { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (rend) rend.enabled = false; }
            }
        }

        // A short green light that fades out, parentless, so the spawning object does not matter.
        public sealed class Glow : MonoBehaviour
        {
            /// <summary>
            /// Number of glows alive, raised on creation and lowered on destroy.
            /// </summary>
            private static int live;
            private Light l;
            private float t0, peak;
            public static void At(Vector3 at, Color c, float intensity)
            {
                if (live >= 6) return; // a fast swinger otherwise opens a light every 80 ms
                var go = new GameObject("PT_VenomGlow"); go.transform.position = at;
                var gl = go.AddComponent<Glow>();
                // A 2.6 m point light with no shadows.
                gl.l = go.AddComponent<Light>(); gl.l.type = LightType.Point; gl.l.color = c; gl.l.range = 2.6f; gl.l.shadows = LightShadows.None;
                gl.l.intensity = intensity; gl.peak = intensity; gl.t0 = Time.time; live++;
            }
            private void Update()
            {
                // Fades quadratically over half a second: at 0.25 s the intensity is peak × 0.5 ×
                // 0.5, a quarter of the peak.
                float k = (Time.time - t0) / .5f;
                if (k >= 1f) { Destroy(gameObject); return; }
                l.intensity = peak * (1f - k) * (1f - k);
            }
            private void OnDestroy() => live--;
        }

        // A short-lived body with a trail arcs from one point to another
        // and plays the landing cue where it comes down.
        public sealed class Stream : MonoBehaviour
        {
            /// <summary>
            /// Streams in flight, capped at 12 by Launch.
            /// </summary>
            public static int Flying;
            public static int Launched;
            private Vector3 a, b;
            private float t0, life, nextPuff;
            private TrailRenderer trail;
            private bool landed;
            private static readonly Color Head = new Color(0.62f, 1f, 0.32f, 1f), Tail = new Color(0.25f, 0.6f, 0.1f, 0f);
            public static void Launch(Vector3 from, Vector3 to, float seconds)
            {
                // Over the cap, or for a distance under 0.2 m, the landing cue shows at once and
                // no body flies.
                if (Flying >= 12 || (to - from).sqrMagnitude < .04f) { Show(Cue.BroodTo, to, to - from, 1f); return; }
                var go = new GameObject("PT_VenomStream"); go.transform.position = from;
                // Life is at least 0.1 s, so the progress division in Update is never by zero.
                var s = go.AddComponent<Stream>(); s.a = from; s.b = to; s.t0 = Time.time; s.life = Mathf.Max(.1f, seconds);
                // Without the shared soft material the stream flies with no trail, though it still
                // puffs and lands.
                var m = BondFx.SoftMaterial;
                if (m != null)
                {
                    var tr = s.trail = go.AddComponent<TrailRenderer>();
                    tr.sharedMaterial = m; tr.time = .28f; tr.minVertexDistance = .04f; tr.alignment = LineAlignment.View;
                    // The trail tapers from 0.2 wide at the head to 0.01 at the tail and fades to
                    // transparent.
                    tr.widthCurve = new AnimationCurve(new Keyframe(0, .2f), new Keyframe(.3f, .12f), new Keyframe(1, .01f));
                    tr.colorGradient = new Gradient { colorKeys = new[] { new GradientColorKey(Head, 0), new GradientColorKey(Tail, 1) },
                        alphaKeys = new[] { new GradientAlphaKey(.95f, 0), new GradientAlphaKey(0f, 1) } };
                    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; tr.receiveShadows = false; tr.numCapVertices = 4;
                }
                Flying++; Launched++; Link.Count("asc.venom.fang.cast", 1L);
            }
            private void Update()
            {
                // Flight progress from 0 to 1.
                float k = Mathf.Clamp01((Time.time - t0) / life);
                // The arc height grows with distance.
                float span = .6f + .12f * Vector3.Distance(a, b);
                // The ground path is a straight lerp. The height term 4·span·k(1−k) peaks at k =
                // 0.5 with exactly span, so a 10 m flight rises 0.6 + 1.2 = 1.8 m.
                transform.position = Vector3.Lerp(a, b, k) + Vector3.up * (4f * span * k * (1f - k));
                // A few small puffs along the flight.
                if (!landed && Time.time >= nextPuff)
                {
                    // One puff every 0.06 s while flying.
                    nextPuff = Time.time + .06f;
                    var go = WaveFx.Resolve(StreamPuff);
                    var inst = go != null ? Fx.Local(go, transform.position, Quaternion.identity) : null;
                    if (inst != null)
                    {
                        Crisp(inst);
                        foreach (var ps in inst.GetComponentsInChildren<ParticleSystem>(true))
                        { var mm = ps.main; mm.scalingMode = ParticleSystemScalingMode.Hierarchy; }
                        // Puffs spawn at 0.22 of their normal size and are removed after 1.5 s.
                        inst.transform.localScale *= .22f;
                        Destroy(inst, 1.5f);
                        // Counted as played for the stream's cue.
                        var clips = Spawned[(int)Cue.BroodStream]; clips.Add(StreamPuff); if (clips.Count > 16) clips.RemoveAt(0);
                    }
                }
                // Returns until progress reaches 1; the landing then happens once.
                if (landed || k < 1f) return;
                // Flying drops at landing, and OnDestroy drops it only for a body that never
                // landed, so the count matches live flights.
                landed = true; Flying--;
                // Shown locally rather than through Play, since every machine flies its own stream
                // and shows its own landing.
                Show(Cue.BroodTo, b, b - a, 1f);
                // The trail fades out before the object goes.
                if (trail != null) trail.emitting = false;
                // With a trail, the object outlives the landing by the trail's time plus 0.1 s.
                Destroy(gameObject, trail != null ? trail.time + .1f : 0f);
            }
            private void OnDestroy() { if (!landed) Flying--; }
        }
        #endregion
        #region Serialisation
        /// <summary>
        /// What a local player's attack hit carries. Bits holds the flag constants, Charge is a 0–1
        /// poison chance, and Spent is set once a gauge callback has taken the charge.
        /// </summary>
        public sealed class Mark { public int Bits; public float Charge; public bool Spent; }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
        private static class Write
        {
            private static bool Prepare() => true;
            /// <summary>
            /// Runs after other postfixes, so the mark is appended after anything they write.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(HitData __instance, ZPackage pkg)
            {
                var m = Of(__instance);
                if (m == null) return;
                // Three 4-byte values: tag, bits and charge. The charge is sent as 0 once spent,
                // since Spent itself is not written.
                pkg.Write(Tag); pkg.Write(m.Bits); pkg.Write(m.Spent ? 0f : m.Charge);
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
        private static class Read_
        {
            private static bool Prepare() => true;
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(HitData __instance, ZPackage pkg)
            {
                // Any earlier mark on the instance is cleared, so a reused HitData never keeps a
                // stale one.
                marks.Remove(__instance);
                // The mark follows the hit's own data behind a tag; a package without it is left as it was.
                int start = pkg.GetPos();
                // Needs 12 unread bytes, the tag plus two fields; a shorter remainder cannot hold
                // a mark.
                if (pkg.Size() - start < 12) return;
                // On a different tag the read position is restored, leaving those bytes to any
                // later reader.
                if (pkg.ReadInt() != Tag) { pkg.SetPos(start); return; }
                int bits = pkg.ReadInt(); float charge = pkg.ReadSingle();
                // Non-finite charges become 0 and the rest is clamped to 0–1. Spent starts false
                // on the receiver.
                if (float.IsNaN(charge) || float.IsInfinity(charge)) charge = 0f;
                Set(__instance, new Mark { Bits = bits, Charge = Mathf.Clamp(charge, 0f, 1f) });
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
        private static class Clone
        {
            private static bool Prepare() => true;
            private static void Postfix(HitData __instance, HitData __result)
            {
                var m = Of(__instance);
                // Copies into a new Mark, so spending the charge on the clone does not mark the
                // original spent.
                if (m != null) Set(__result, new Mark { Bits = m.Bits, Charge = m.Charge, Spent = m.Spent });
            }
        }

    #endregion
    #region Outgoing hits
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Outgoing
        {
            private static bool Prepare() => true;
            /// <summary>
            /// Low priority puts this prefix after most others, so it stamps the hit as they leave
            /// it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, ref HitData hit)
            {
                try
                {
                    Player p = Player.m_localPlayer; StatSet s = S;
                    // Only hits by the local player on another character are stamped, and only
                    // while stats are loaded.
                    if (p == null || s == null || hit == null || __instance == null || __instance == p || hit.GetAttacker() != p) return;
                    // Targets owned by another machine are logged, since the stamped hit will
                    // travel there.
                    if (__instance.m_nview != null && __instance.m_nview.IsValid() && !__instance.m_nview.IsOwner())
                        NetLog($"out: {__instance.m_name} owned by {__instance.m_nview.GetZDO().GetOwner()}, attack hit {HitKinds.IsAttackHit(hit)}, {Dmg(hit)}");
                    // Attack hits only: thrown weapons, arrows and perks are their own sources.
                    if (!HitKinds.IsAttackHit(hit)) return;
                    bool squeeze = s.Has(Stat.VenomSqueeze), fangs = s.Has(Stat.TwoFangs),
                         gather = s.Has(Stat.GatherBitterness), fever = s.Has(Stat.QuietFever);
                    // Without any of these stats no mark is made, so hits from such a build carry
                    // nothing extra.
                    if (!squeeze && !fangs && !gather && !fever) return;
                    // Every manual hit is stamped while any of these is in the build.
                    var m = new Mark { Bits = Manual };
                    // A critical hit by a squeeze holder; Arrives later decides whether it lands
                    // on poison already running.
                    if (squeeze && CriticalHits.CritOf(hit, out var _)) m.Bits |= SqueezeCrit;
                    // Alternated is consulted, and the last weapon recorded, only when the build
                    // has TwoFangs.
                    if (fangs && Alternated(__instance.GetZDOID(), WeaponOf(p), Time.time))
                    { m.Bits |= Fang; FangHits++; Link.Count("asc.venom.fang.hit", 1L); Play(Cue.Fang, hit.m_point, hit.m_dir); }
                    // The bitterness is spent on the next hit that deals poison.
                    if (gather && hit.m_damage.m_poison > 0f)
                    {
                        // Only a hit that deals poison takes the charge; other hits leave it in
                        // hand. Once taken, the charge leaves the player and travels on the hit.
                        m.Charge = TakeCharge();
                        if (m.Charge > 0f) { ChargesSent++; Link.Count("asc.venom.charge.spent", 1L); Play(Cue.ChargeSpend, hit.m_point, hit.m_dir, 1f + m.Charge); }
                    }
                    // Manual is always set here, so Set keeps the mark even without charge or
                    // other bits.
                    Set(hit, m);
                }
                catch (Exception e) { Guard.Report("Serpent Keeper: outgoing hit", e); }
            }
        }
        #endregion
        #region Application of incoming hits

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        // A new character inherits nothing, and the hand of the first
        // hit is not the hand of this one.
        private static class Fresh
        {
            private static bool Prepare() => true;
            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn resets the held charge, the shed cooldown and the
                // per-target weapon records.
                if (__instance != Player.m_localPlayer) return;
                held = 0f; heldUntil = 0f; shedReady = 0f; fangs.Clear();
                // A prewarm failure is logged as a warning and does not interrupt the spawn.
                try { Prewarm(); } catch (Exception e) { Plugin.Log?.LogWarning("[SerpentKeeper] prewarm: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Hook
        {
            private static bool Prepare() => true;
            /// <summary>
            /// Clears both registration records so the RPCs register on this game's ZRoutedRpc.
            /// Register itself adds its callbacks only once per process.
            /// </summary>
            private static void Postfix() { registered = false; fxRegistered = null; RegisterRpc(); RegisterFx(); Register(); }
        }
        /// <summary>
        /// A new ZNet means the charge RPC must register again before use.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class Net { private static bool Prepare() => true; private static void Postfix() => registered = false; }

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Publish
        {
            private static bool Prepare() => true;
            private static float next;
            private static void Postfix(Player __instance)
            {
                // Runs only for the local player's owned view, at most once every 0.25 s.
                if (__instance != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsOwner() || Time.time < next)
                    return;
                next = Time.time + .25f;
                ZDO z = __instance.m_nview.GetZDO();
                if (z == null) return;
                // A dead player publishes zeros, so remote readers see no keystones until respawn.
                var s = __instance.IsDead() ? null : S;
                foreach (var st in Published)
                {
                    float v = s?.Get(st) ?? 0f;
                    // Written only when the value changed, so an unchanged build causes no zdo
                    // writes.
                    if (!Mathf.Approximately(z.GetFloat(Key(st), 0f), v)) z.Set(Key(st), v);
                }
                float area = AreaSum(s);
                float ant = HasAntidoteRow(s) ? 1f : 0f;
                if (!Mathf.Approximately(z.GetFloat(AntidoteKey, 0f), ant)) z.Set(AntidoteKey, ant);
                if (!Mathf.Approximately(z.GetFloat(AreaKey, 0f), area)) z.Set(AreaKey, area);
            }
        }
        #endregion
        #region Quiet that grows

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Arrives
        {
            // A manual hit gets its quiet before the hit, so the poison it causes is already counted.
            private static bool Prepare() => true;
            /// <summary>
            /// __state carries the squeeze decision, made before the hit lands, to the postfix.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit, out bool __state)
            {
                __state = false;
                try
                {
                    var k = Of(hit);
                    // On the owner, hits from remote players are logged along with any mark they
                    // carry.
                    if (__instance != null && __instance.m_nview != null && __instance.m_nview.IsOwner()
                        && hit?.GetAttacker() is Player shown && shown != Player.m_localPlayer)
                        NetLog($"in: {__instance.m_name} hit by {shown.GetPlayerName()}, {Dmg(hit)}, trailer {(k == null ? "none" : k.Bits + "/" + k.Charge.ToString("0.##"))}, poisoned before {Poisoned(__instance)}, poison packets of this attacker {DamagingAilments.Count(__instance, Subject.Poisoning, shown.GetPlayerID())}, health {__instance.GetHealth():0}");
                    // Only the owning machine acts, and only on marked hits.
                    if (k == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                    if (hit.GetAttacker() is not Player from || (k.Bits & Manual) == 0) return;
                    // Resolved here, where the bits are in hand: a critical only matters to this
                    // mod if it would land on poison that is already running.
                    long fromId = from.GetPlayerID();
                    // Checked before the hit lands: a squeeze needs poison from this attacker that
                    // is already running, not poison this hit adds.
                    __state = (k.Bits & SqueezeCrit) != 0 && DamagingAilments.Count(__instance, Subject.Poisoning, fromId) > 0;
                    // Noted before damage applies, so poison payouts from this hit see a quiet of
                    // 0 and get no fever.
                    NoteManual(__instance, fromId);
                }
                catch (Exception e) { Guard.Report("Serpent Keeper: incoming hit", e); }
            }
            // The hit has been applied; an avoided hit does nothing.
            private static void Postfix(Character __instance, HitData hit, bool __state)
            {
                try
                {
                    var k = Of(hit);
                    if (k == null || __instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner() || IncomingHit.Avoided) return;
                    if (hit.GetAttacker() is not Player from || (k.Bits & Manual) == 0) return;
                    long fromId = from.GetPlayerID();
                    // Squeezes the attacker's longest-remaining poison; the cue plays only if a
                    // packet was found.
                    if (__state && Squeeze(__instance, fromId) != null)
                        Play(Cue.Squeeze, hit.m_point, hit.m_dir);
                    // A kill by this hit gathers the poison the creature carried, once.
                    if (__instance.GetHealth() <= 0f && !__instance.IsPlayer() && !gathered.TryGetValue(__instance, out _)
                        && Read(from, Stat.GatherBitterness) > 0f && Poisoned(__instance))
                    {
                        // Marked before computing, so no later report for the same character
                        // gathers again.
                        gathered.Add(__instance, new Kill());
                        // Example: 0.3 of a gauge in running poison, a gauge level of 0.4 and a
                        // reserve of 0.1 sum to 0.8. With a share of 0.25 the charge is 0.2, then
                        // capped by venom.harvest-cap.
                        float take = GatheredFrom(__instance, fromId);
                        if (take > 0f)
                        {
                            Gathered++;
                            if (AscStats.Is("asc-venom-keeper")) Link.Count("asc.venom.charge.gain", 1L);
                            // Sent to the killer, whose StoreCharge checks GatherBitterness again
                            // and applies the cap.
                            SendCharge(from, take);
                            Play(Cue.Gather, __instance.GetCenterPoint(), Vector3.up, 1f + take);
                        }
                    }
                }
                catch (Exception e) { Guard.Report("Serpent Keeper: hit at the target", e); }
            }
        }
        #endregion
        #region Death and shedding

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Death
        {
            private static bool Prepare() => true;
            /// <summary>
            /// Records whether the character was alive before this damage, so the postfix fires
            /// only for the application that took health to 0.
            /// </summary>
            private static void Prefix(Character __instance, out bool __state) => __state = __instance != null && !__instance.IsDead() && __instance.GetHealth() > 0f;
            private static void Postfix(Character __instance, bool __state)
            {
                // A survivor, a god-mode character or one already brooded stops here.
                if (!__state || __instance == null || __instance.GetHealth() > 0f || __instance.InGodMode()
                    || brooded.TryGetValue(__instance, out _)) return;
                // Recorded before Brood runs, so a brood that throws is not retried.
                brooded.Add(__instance, new Kill());
                try { Brood(__instance); }
                catch (Exception e) { Guard.Report("Serpent Keeper: brood", e); }
            }
        }

        // Characters already gathered from, or already brooded, so each counts once.
        private sealed class Kill { }
        private static readonly ConditionalWeakTable<Character, Kill> gathered = new ConditionalWeakTable<Character, Kill>();
        private static readonly ConditionalWeakTable<Character, Kill> brooded = new ConditionalWeakTable<Character, Kill>();
        /// <summary>
        /// Poisoned when either the game's poison status effect is present or damaging-ailment
        /// poison packets remain.
        /// </summary>
        private static bool Poisoned(Character c) => (c.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectPoison) != null)
                                                  || DamagingAilments.PacketsLeft(c, Subject.Poisoning) > 0f;

        // A dying thing hands its poison to the nearest enemy still in the world, sized off
        // what it was carrying.
        public static string LastBrood = "";
        public static void Brood(Character dead)
        {
            // Only the owner of the dead, non-player character broods, so one machine sends the
            // poison on.
            if (dead == null || dead.IsPlayer() || dead.m_nview == null || !dead.m_nview.IsOwner()) return;
            found.Clear();
            DamagingAilments.Collect(dead, Subject.Poisoning, found);
            if (found.Count > 0 && found[0].From != Player.m_localPlayer)
                NetLog($"death: {dead.m_name} with {found.Count} poison packet(s) of player {found[0].FromId}");
            if (found.Count == 0) return;
            var remaining = new Dictionary<long, float>();
            var owners = new Dictionary<long, Player>();
            foreach (var p in found)
            {
                // Totals remaining poison per attacker id; further packets from the same attacker
                // add to the first.
                remaining.TryGetValue(p.FromId, out float left);
                remaining[p.FromId] = left + p.Remaining;
                // Keeps a non-null attacker reference for each id when a packet has one.
                if (p.From != null) owners[p.FromId] = p.From;
            }
            found.Clear();
            foreach (var kv in remaining)
            {
                // The caster can be missing from the packet while the player is still loaded,
                // so resolve it by id instead of losing the hand with it.
                if (!owners.TryGetValue(kv.Key, out var owner) || owner == null) owner = PlayerById(kv.Key);
                // Attackers who are not loaded, or who lack SerpentBrood now, pass nothing on.
                if (owner == null || Read(owner, Stat.SerpentBrood) <= 0f) continue;
                float give = kv.Value * T("venom.brood-share");
                // Example: a spread range of 5 m and an area bonus of 0.3 give 6.5 m. The area
                // factor never drops below 0.1, so a bonus of -1.5 still leaves 0.5 m.
                float range = Tunables.Of("ailment.spread-range") * Mathf.Max(0.1f, 1f + Area(owner));
                var next = Nearest(dead, owner, range);
                LastBrood = $"left {kv.Value:0.#}, gives {give:0.#}, range {range:0.#} m, next {(next ? next.m_name : "none")}";
                if (owner != Player.m_localPlayer) NetLog($"brood: {LastBrood}");
                // With no enemy in range or nothing to give, only the diagnostics string is
                // updated.
                if (next == null || give <= 0f) continue;
                if (owner != Player.m_localPlayer)
                    NetLog($"brood: gives {give:0.#} poison to {next.m_name} (health {next.GetHealth():0}) in {StreamSeconds(Vector3.Distance(dead.GetCenterPoint(), next.GetCenterPoint())):0.##} s");
                var from = dead.GetCenterPoint(); var to = next.GetCenterPoint();
                // Both cues are broadcast, and the stream cue makes each machine fly its own body
                // along the same line.
                Play(Cue.BroodFrom, from, to - from);
                Play(Cue.BroodStream, from, to - from);
                // The poison lands when the stream does.
                float seconds = StreamSeconds(Vector3.Distance(from, to));
                // The poison waits for the stream's flight time. The coroutine runs on the scene
                // object, not on the dying character.
                if (ZNetScene.instance) ZNetScene.instance.StartCoroutine(Land(next, give, owner, seconds));
                // done at once when there is no scene to wait in, which only a test hand has
                else AilmentOps.Give(next, AilmentGauges.Kind.Poison, give, owner);
                // Counted once per attacker whose poison was passed on.
                Broods++;
                if (AscStats.Is("asc-venom-keeper")) Link.Count("asc.venom.brood", 1L);
            }
        }
        private static IEnumerator Land(Character next, float give, Player from, float after)
        {
            yield return new WaitForSeconds(after);
            // If the target died or was destroyed during the flight, the poison is dropped.
            if (next != null && !next.IsDead()) AilmentOps.Give(next, AilmentGauges.Kind.Poison, give, from);
        }
        private static Character Nearest(Character from, Player owner, float range)
        {
            // The search radius shrinks to each closer find, so the nearest wins. Distance is
            // measured between transforms, not center points.
            Character best = null; float r2 = range * range;
            foreach (var c in Character.GetAllCharacters())
            {
                // Players, tamed creatures and characters that are not enemies of the owner are
                // skipped.
                if (c == null || c == from || c.IsDead() || c.IsPlayer() || c.IsTamed() || !BaseAI.IsEnemy(owner, c)) continue;
                float d = (c.transform.position - from.transform.position).sqrMagnitude;
                if (d < r2) { r2 = d; best = c; }
            }
            return best;
        }

        #region Shedding

        // A dodge roll by a holder of the skin sheds poison.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge))]
        private static class Roll
        {
            private static bool Prepare() => true;
            /// <summary>
            /// Records whether the player was already dodging before this update.
            /// </summary>
            private static void Prefix(Player __instance, out bool __state) => __state = __instance.m_inDodge;
            private static void Postfix(Player __instance, bool __state)
            {
                // Fires only on the update where a dodge begins, for the local player holding
                // ShedSkin.
                if (__instance != Player.m_localPlayer || __state || !__instance.m_inDodge || !Has(Stat.ShedSkin)) return;
                try { Shed(__instance); }
                catch (Exception e) { Guard.Report("Serpent Keeper: shed", e); }
            }
        }

        // The last shed, for display.
        public static string LastShed = "";
        public static bool Shed(Player p)
        {
            // Null, dead or on cooldown: nothing happens and false is returned.
            if (p == null || p.IsDead() || Time.time < shedReady) return false;
            float shedShare = Mathf.Clamp01(T("venom.shed-share"));
            float shed = 0f;
            // Removes a share of the poison status's remaining poison. Shed is that amount, or 0
            // when the status is absent.
            if (p.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectPoison) is SE_Poison se)
            { shed = Ailments.PoisonLeft(se) * shedShare; Ailments.ConsumePoison(se, shed); }
            // The gauge is drained by the same share whether or not the status was present.
            AilmentGauges.DrainShare(p, AilmentGauges.Kind.Poison, shedShare);
            var s = S;
            Trail(p, s, shed, out var dps, out var radius, out var life);
            bool placed = false;
            if (dps > 0f)
            {
                var shell = new[] { new GroundLayer { Type = GroundType.Poison, Dps = dps } };
                // The ground effect holds a single poison layer at the computed dps; if it cannot
                // be created, placed stays false.
                placed = GroundEffects.Legacy(p, GroundSource.EmberTrail, Floor.Under(p.transform.position, .5f, 2f), radius, life, shell, 1) != null;
            }
            LastShed = $"shed {shed:0.#}, trail {(placed ? dps.ToString("0.#") + "/s, r " + radius.ToString("0.##") + " m, " + life.ToString("0.#") + " s" : "none")}";
            // With nothing shed and no trail, no cooldown starts, so the next dodge tries again.
            if (shed <= 0f && !placed) return false;
            // The base cooldown goes through the shared cooldown scaling for passive effects.
            float cd = Cooldowns.Of(T("venom.shed-cooldown"), Subject.PassiveEffect);
            shedReady = Time.time + cd; Sheds++; Link.Count("asc.venom.shed", 1L);
            Play(Cue.Shed, p.transform.position + Vector3.up * .15f, p.transform.forward);
            TimedStatus.Show("Venom.Shed", "Shed the Skin recharging", "Your next dodge roll sheds poison again when this ends.",
                             "v2:poison", cd, false, null, false, false, StatusIcons.Stats(Stat.ShedSkin));
            return true;
        }
        // The trail's damage: a share of the weapon's poison, plus the shed poison spread over its life.
        public static void Trail(Player p, StatSet s, float shed, out float dps, out float radius, out float life)
        {
            // For stat lookups the trail counts as a ground, area and poison effect.
            Subjects trail = Subjects.Of(Subject.GroundEffect, Subject.Area, Subject.Poison);
            // Duration scales with effect-duration and area buff-duration bonuses and is clamped
            // to 0.5–30 s.
            life = Mathf.Clamp(T("venom.shed-seconds")
                   * EffectDuration.Factor(p, (s?.Get(Stat.EffectDurationPct, trail.Slotted()) ?? 0f)
                                            + (s?.Get(Stat.BuffDurationPct, Subjects.Of(Subject.Area).Slotted()) ?? 0f)), .5f, 30f);
            // Radius starts from the base ground radius, gets area bonuses and is clamped to 0.3–8
            // m.
            radius = Mathf.Clamp(s != null ? s.Apply(Stat.AreaPct, Tunables.Of("ground.radius"), trail) : Tunables.Of("ground.radius"), .3f, 8f);
            float weapon = 0f;
            // Takes the larger poison damage of the two hand items.
            foreach (var it in new[] { p.m_rightItem, p.m_leftItem })
                if (it?.m_shared != null) weapon = Mathf.Max(weapon, it.GetDamage().m_poison);
            float share = weapon * T("venom.shed-weapon-share");
            // The weapon share is scaled by damage bonuses and the poison damage-over-time
            // multiplier for ground effects.
            if (s != null && share > 0f) share = s.Apply(Stat.DamagePct, share, trail) * DotMultiplier.Of(s, DmgType.Poison, Subject.GroundEffect);
            // Inherited poison is capped by max health: shed 40 with inherit 0.5 gives 20, but a
            // cap of 0.1 on 100 health limits it to 10.
            float inherited = Mathf.Min(shed * T("venom.shed-inherit"), T("venom.shed-inherit-cap") * p.GetMaxHealth());
            // The inherited amount is spread over the life, never less than 0.5 s, so 10 over 5 s
            // adds 2 per second to the weapon share.
            dps = Mathf.Max(0f, share) + inherited / Mathf.Max(.5f, life);
            // A non-finite result becomes 0, and Shed then places no trail.
            if (float.IsNaN(dps) || float.IsInfinity(dps)) dps = 0f;
        }
        #endregion
        #endregion
    }
}
