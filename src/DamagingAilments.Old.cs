/*
 * Keeps a shared list of packets for burning and poisoning. Each packet is damage over time for
 * one creature, one source and one kind, and it runs alongside a status effect on that creature.
 * Apply, Give and GiveFrom work out damage per second and duration, then pass them to Add. Add
 * fits the packet under the stacking limit through Place and lengthens the status effect in Carry.
 * Step must be called repeatedly: it builds up owed damage through Accrue, pays it out through Pay
 * each Interval, and removes packets that run out or whose status effect has gone. Consume and
 * Surge change packets that already exist.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class DamagingAilments
    {
        /// <summary>
        /// One running instance of damage over time. Left is the seconds still to run, Owed is
        /// damage built up but not yet dealt, Last is the time of the last accrual, and Next is
        /// when the next payment is due.
        /// </summary>
        public sealed class Packet
        {
            public Character C;
            public Player From;
			public long FromId;
            public Subject Kind;
            public float Dps;
            public float Left;
            public float Owed;
            public float Last;
            public float Next;
            public bool Spirit;

            /// <summary>
            /// Damage still to come plus damage owed; a negative Left counts as zero. For example
            /// Dps 10, Left 2.5 and Owed 3 give 28.
            /// </summary>
            public float Remaining { get { return Dps * Mathf.Max(0, Left) + Owed; } }
        }

        public const float Interval = 1f;
        /// <summary>
        /// Only the network owner of a creature adds packets or steps them. Entries keep references
        /// to Character, so they are cleared when the scene ends.
        /// </summary>
        private static readonly List<Packet> packets = new List<Packet>();

        public static readonly List<System.Action<Subject, Character, Player>> Applied = new List<System.Action<Subject, Character, Player>>();
        /// <summary>
        /// Every factor is multiplied into each payment, and negative results are clamped to 0.
        /// </summary>
        public static readonly List<Func<Packet, float>> PayFactor = new List<Func<Packet, float>>();
        /// <summary>
        /// The damage types of the most recent payment, stored before the damage is applied.
        /// </summary>
        public static HitData.DamageTypes LastTick;

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            /// <summary>
            /// Clears the packets so that no Character from a scene that has been torn down stays
            /// in the list.
            /// </summary>
            private static void Postfix() { packets.Clear(); }
        }

        /// <summary>
        /// Any kind other than poisoning or burning uses the bleeding tunables.
        /// </summary>
        private static string Key(Subject kind)
        {
            switch (kind)
            {
                case Subject.Poisoning: return "poison";
                case Subject.Burning: return "burning";
                default: return "bleeding";
            }
        }

        public static float Share(Subject kind) { return Tunables.Of("ailment." + Key(kind) + ".dps-share"); }
        public static float BaseSeconds(Subject kind) { return Mathf.Max(0.1f, Tunables.Of("ailment." + Key(kind) + ".duration")); }

        /// <summary>
        /// Increases add up and more multipliers multiply. For example inc 0.5 and more 1.2 give
        /// 1.8; each factor is clamped at 0.
        /// </summary>
        public static float Magnitude(float inc, float more)
        {
            return Mathf.Max(0, 1 + inc) * Mathf.Max(0, more);
        }

        /// <summary>
        /// Flat damage and health-based damage are spread across the base duration, while share
        /// times reference is already a rate. For example share 0.5, reference 40, flat 10, base 5,
        /// magnitude 1.5, no health part and dot 1 give (20 + 2) * 1.5 = 33. The health part skips
        /// magnitude.
        /// </summary>
        public static float Dps(float share, float reference, float flatTotal, float baseSeconds, float magnitude, float healthPart, float dot)
        {
            float baseS = Mathf.Max(0.1f, baseSeconds);
            float v = ((Mathf.Max(0, share) * Mathf.Max(0, reference) + Mathf.Max(0, flatTotal) / baseS)
                * Mathf.Max(0, magnitude) + Mathf.Max(0, healthPart) / baseS) * Mathf.Max(0, dot);
            // A NaN or infinite result from extreme inputs turns into no damage rather than
            // spreading into later maths.
            return float.IsNaN(v) || float.IsInfinity(v) ? 0 : v;
        }

        /// <summary>
        /// Adds general and kind-specific increases to bonuses that depend on the target's state
        /// and to cross-ailment bonuses read from the hit.
        /// </summary>
        public static float Inc(Player from, Subject kind, HitData hit)
        {
            return ElementalBonuses.ReadInc(from, Stat.AilmentDamagePct, Subject.None)
                + ElementalBonuses.ReadInc(from, Stat.AilmentDamagePct, kind)
				+ AilmentTargets.Read(from, Stat.AilmentDamagePct, kind, Ailments.TargetState, false)
				+ CrossAilments.Read(hit, Stat.AilmentDamagePct, kind);
        }

        public static float More(Player from, Subject kind)
        {
            return (1 + ElementalBonuses.ReadMore(from, Stat.AilmentDamagePct, Subject.None))
                 * (1 + ElementalBonuses.ReadMore(from, Stat.AilmentDamagePct, kind));
        }

        /// <summary>
        /// Clamps the sum, not each term, so a negative term can cancel the others.
        /// </summary>
        public static float Flat(Player from, Subject kind)
        {
            return Mathf.Max(0, ElementalBonuses.ReadFlat(from, Stat.AilmentDamagePct, kind)
                + ElementalBonuses.ReadFlat(from, Stat.AilmentDamagePct)
				+ AilmentTargets.Read(from, Stat.AilmentDamagePct, kind, Ailments.TargetState, true));
        }

        /// <summary>
        /// All duration bonuses are summed and then turned into a multiplier by
        /// EffectDuration.Factor.
        /// </summary>
        public static float Seconds(Player from, Subject kind, HitData hit)
        {
            float more = ElementalBonuses.Read(from, Stat.AilmentDurationPct) + ElementalBonuses.Read(from, Stat.StatusDurationPct)
                + ElementalBonuses.Read(from, Stat.AilmentDurationPct, kind) + CrossAilments.Read(hit, Stat.AilmentDurationPct, kind);
            return BaseSeconds(kind) * EffectDuration.Factor(from, more);
        }

        public static float Rate(Player from, Subject kind)
        {
            float inc = ElementalBonuses.ReadInc(from, Stat.DamageOverTimeSpeedPct, Subject.None)
                      + ElementalBonuses.ReadInc(from, Stat.DamageOverTimeSpeedPct, kind);
            // The total rate is at least 0.1, so Faster never divides by zero or turns the
            // duration negative.
            return Mathf.Max(0.1f, (1 + inc)
                 * Mathf.Max(0, 1 + ElementalBonuses.ReadMore(from, Stat.DamageOverTimeSpeedPct, Subject.None))
                 * Mathf.Max(0, 1 + ElementalBonuses.ReadMore(from, Stat.DamageOverTimeSpeedPct, kind)));
        }

        /// <summary>
        /// Trades duration for speed and keeps total damage the same. For example rate 2 turns 10/s
        /// over 4 s into 20/s over 2 s, which is 40 either way.
        /// </summary>
        public static void Faster(float rate, ref float dps, ref float seconds)
        {
            rate = Mathf.Max(0.1f, rate);
            dps = dps * rate;
            seconds = seconds / rate;
        }

        /// <summary>
        /// Rounded to the nearest whole number and never below 1, so at least one poison per source
        /// can always stack.
        /// </summary>
        public static int PoisonLimit(Player from)
        {
            return Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("ailment.poison.base-limit")
                + ElementalBonuses.Read(from, Stat.Limit) + ElementalBonuses.Read(from, Stat.Limit, Subject.Poisoning)));
        }

        /// <summary>
        /// Private vanilla fields holding the burn or poison damage still to come, read in
        /// VanillaLeft.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fireLeft = AccessTools.Field(typeof(SE_Burning), "m_fireDamageLeft");
        private static readonly System.Reflection.FieldInfo poisonLeft = AccessTools.Field(typeof(SE_Poison), "m_damageLeft");

        /// <summary>
        /// For the local player the multiplier comes from the current stat sheet, keyed by damage
        /// type; spirit replaces fire when ignite is converted. Other players, and the local player
        /// when no sheet exists, fall back to the player-based lookup.
        /// </summary>
        public static float Dot(Player from, Subject kind)
        {
            if (from != null && from == Player.m_localPlayer)
            {
                StatSet sheet = Progress.Current?.Stats;
                if (sheet != null)
                    return DotMultiplier.Of(sheet, kind == Subject.Poisoning ? DmgType.Poison
                        : kind == Subject.Burning ? (IgniteAsSpirit(from) ? DmgType.Spirit : DmgType.Fire) : DmgType.Physical, kind);
            }
            return DotMultiplier.Of(from, kind == Subject.Burning && IgniteAsSpirit(from) ? Subject.Spirit : DotMultiplier.TypeOf(kind));
        }

        public static bool IgniteAsSpirit(Player from)
        {
            return from != null && ElementalBonuses.Read(from, Stat.Conversion, Subject.Burning, Subject.Spirit) > 0;
        }

        /// <summary>
        /// Only poisoning gains a health-based part, taken from the target's base maximum health.
        /// The crit factor from the hit scales the dot multiplier. The rate is applied last, so it
        /// changes how fast the damage lands but not how much there is in total.
        /// </summary>
        public static void Prepare(Subject kind, Character target, Player from, float reference, HitData hit, out float dps, out float seconds)
        {
            float hp = kind == Subject.Poisoning && target != null ? EnemyDifficulty.BaseMaxHealth(target) * ElementalBonuses.Read(from, Stat.PoisonHealthPct) : 0;
            dps = Dps(Share(kind), reference,
                Flat(from, kind), BaseSeconds(kind), Magnitude(Inc(from, kind, hit), More(from, kind)), hp,
                Dot(from, kind) * CritAilments.DotFactor(hit));
            seconds = Seconds(from, kind, hit);
            Faster(Rate(from, kind), ref dps, ref seconds);
        }

        /// <summary>
        /// Returns the packet that now holds the damage, or null if it was turned away. Only
        /// packets with the same creature, source id and kind compete.
        /// </summary>
        public static Packet Place(List<Packet> all, Packet p, int limit)
        {
            if (p == null || p.Dps <= 0 || p.Left <= 0) return null;
            Packet weakest = null; int have = 0;
            foreach (Packet x in all)
            {
                if (x.C != p.C || x.FromId != p.FromId || x.Kind != p.Kind) continue;
                have++;
                // With one slot, a matching packet is updated in place only if the new Dps is at
                // least as high. Owed, Last and Next are kept, so damage already accrued is not
                // lost.
                if (limit <= 1)
                {
                    if (p.Dps < x.Dps) return null;
                    x.Dps = p.Dps; x.Left = p.Left; x.From = p.From; x.Spirit = p.Spirit;
                    return x;
                }
                // Several slots: keep track of the weakest existing packet by remaining damage.
                if (weakest == null || x.Remaining < weakest.Remaining) weakest = x;
            }
            // A free slot means the new packet is added as a separate entry.
            if (have < Mathf.Max(1, limit)) { all.Add(p); return p; }
            // All slots are full, so the new packet replaces the weakest only if it carries
            // strictly more. For example remaining values of 10, 20 and 30 with a new 15 replace
            // the 10; a new 10 is turned away.
            if (weakest == null || p.Remaining <= weakest.Remaining) return null;
            weakest.Dps = p.Dps; weakest.Left = p.Left; weakest.From = p.From; weakest.Spirit = p.Spirit;
            return weakest;
        }

        /// <summary>
        /// Drain shortens the duration faster than damage builds up, and a drain below 1 is treated
        /// as 1. For example Dps 10, Left 3, dt 1 and drain 6 owe 10 and leave Left at -3, so the
        /// packet ends.
        /// </summary>
        public static void Accrue(Packet p, float dt, float drain = 1)
        {
            if (dt <= 0 || p.Left <= 0) return;
            // Damage is capped at the time left, so a long gap never owes more than what remains.
            p.Owed += p.Dps * Mathf.Min(dt, p.Left);
            p.Left -= dt * Mathf.Max(1, drain);
        }

        /// <summary>
        /// Every kind other than burning is tied to the poison status effect.
        /// </summary>
        private static int Hash(Subject kind) { return kind == Subject.Burning ? SEMan.s_statusEffectBurning : SEMan.s_statusEffectPoison; }

        public static bool Apply(Subject kind, Character target, Player from, float reference, HitData hit, short variant = -1)
        {
            // Only burning and poisoning can be applied here, and only with a positive reference
            // on a living target.
            if (target == null || target.IsDead() || reference <= 0 || (kind != Subject.Burning && kind != Subject.Poisoning)) return false;
            float dps, seconds;
            Prepare(kind, target, from, reference, hit, out dps, out seconds);
            bool on = Add(kind, target, from, dps, seconds, kind == Subject.Poisoning ? PoisonLimit(from) : 1, variant);
            // Listeners run only when a packet was actually placed.
            if (on) foreach (var fn in Applied) fn(kind, target, from);
            return on;
        }

		public static void Creatures(HashSet<Character> into)
		{
			foreach (Packet p in packets)
				if (p.C != null) into.Add(p.C);
		}

        public static void Collect(Character c, Subject kind, List<Packet> into)
        {
            if (c == null || into == null) return;
            foreach (Packet p in packets)
                if (p.C == c && p.Kind == kind) into.Add(p);
        }

        /// <summary>
        /// Skips all modifiers: the total is spread over the base duration. For example a total of
        /// 50 with a base of 5 gives 10/s for 5 s.
        /// </summary>
        public static bool Give(Subject kind, Character target, Player from, float total)
        {
            if (target == null || total <= 0) return false;
            float seconds = BaseSeconds(kind);
            return Add(kind, target, from, total / seconds, seconds, kind == Subject.Poisoning ? PoisonLimit(from) : 1, -1);
        }

        /// <summary>
        /// Same as Give, but the packet is filed under the given source id instead of the player's
        /// id.
        /// </summary>
        public static bool GiveFrom(Subject kind, Character target, Player from, long fromId, float total)
        {
            if (target == null || total <= 0) return false;
            float seconds = BaseSeconds(kind);
            return Add(kind, target, from, total / seconds, seconds, kind == Subject.Poisoning ? PoisonLimit(from) : 1, -1, fromId);
        }

        /// <summary>
        /// Returns the source id of the packet with the most remaining damage, or 0 when nothing is
        /// left. On a tie the first packet in the list wins.
        /// </summary>
        public static long MainOwner(Character c, Subject kind, out float left)
        {
            long who = 0; left = 0;
            foreach (Packet p in packets)
            {
                if (p.C != c || p.Kind != kind || p.Remaining <= left) continue;
                left = p.Remaining; who = p.FromId;
            }
            return who;
        }

        private static bool Add(Subject kind, Character target, Player from, float dps, float seconds, int limit, short variant, long fromId = -1)
        {
            // Only the network owner of the creature records damage over time for it.
            if (target.m_nview == null || !target.m_nview.IsValid() || !target.m_nview.IsOwner()) return false;
            if (dps <= 0 || seconds <= 0) return false;
            SEMan se = target.GetSEMan();
            if (se == null) return false;
            // If the status effect has gone, any leftover packets for this kind are stale. They
            // are dropped so they don't take up stacking slots.
            if (se.GetStatusEffect(Hash(kind)) == null) Drop(target, kind);
            // An explicit fromId wins, then the player's id, then 0. The first payment comes one
            // Interval after now.
            Packet p = new Packet { C = target, From = from, FromId = fromId >= 0 ? fromId : (from != null ? from.GetPlayerID() : 0), Kind = kind, Dps = dps, Left = seconds,
                Last = Time.time, Next = Time.time + Interval, Spirit = kind == Subject.Burning && IgniteAsSpirit(from) };
            if (Place(packets, p, limit) == null) return false;
            // Carry runs only for packets that were placed, and it makes sure the status effect
            // lasts as long as they do.
            Carry(target, kind, variant);
            DebugBus.Emit(DebugBus.Channel.Ailments, () =>
                Localization.instance.Localize(target.m_name) + ": " + (kind == Subject.Burning ? "горение" : "отравление") + " " + dps.ToString("0.#") + "/с на " + seconds.ToString("0.#") + " с");
            return true;
        }

        private static float VanillaLeft(StatusEffect se)
        {
            SE_Burning b = se as SE_Burning;
            if (b != null) return (float)fireLeft.GetValue(b);
            SE_Poison p = se as SE_Poison;
            if (p != null) return (float)poisonLeft.GetValue(p);
            return 0;
        }

        /// <summary>
        /// Creates the status effect when it is missing, using the oil variant for the damage type
        /// when no variant was given. It then lengthens its lifetime to cover the longest packet.
        /// </summary>
        private static void Carry(Character c, Subject kind, short variant)
        {
            StatusEffect se = c.GetSEMan().GetStatusEffect(Hash(kind));
            if (se == null)
            {
                short v = variant >= 0 ? variant : Oils.VariantFor(kind == Subject.Burning ? HitData.DamageType.Fire : HitData.DamageType.Poison);
                se = AilmentGauges.Carrier(c, Hash(kind), v);
            }
            if (se == null) return;
            float have = 0;
            foreach (Packet p in packets) if (p.C == c && p.Kind == kind) have = Mathf.Max(have, p.Left);
            float left = Mathf.Max(0, se.m_ttl - se.GetDuration());
            // Only ever lengthens. For example ttl 5 with 4 s elapsed leaves 1 s; a packet with 3
            // s left sets ttl to 7.
            if (have > left) se.m_ttl = se.GetDuration() + have;
        }

        private static void Drop(Character c, Subject kind)
        {
            // Iterates backwards so that RemoveAt does not skip the entry after each one it
            // removes.
            for (int i = packets.Count - 1; i >= 0; i--)
                if (packets[i].C == c && packets[i].Kind == kind) packets.RemoveAt(i);
        }

        private static bool Any(Character c, Subject kind)
        {
            foreach (Packet p in packets) if (p.C == c && p.Kind == kind) return true;
            return false;
        }

		/// <summary>
		/// Adds the creature's own vanilla burn or poison damage still to come, unlike PacketsLeft.
		/// </summary>
		public static float Left(Character c, Subject kind)
		{
			if (c == null) return 0;
			float left = 0;
			foreach (Packet p in packets) if (p.C == c && p.Kind == kind) left += p.Remaining;
			StatusEffect se = c.GetSEMan()?.GetStatusEffect(Hash(kind));
			return left + (se != null ? VanillaLeft(se) : 0);
		}

		public static float PacketsLeft(Character c, Subject kind)
		{
			float left = 0;
			foreach (Packet p in packets)
				if (p.C == c && p.Kind == kind) left += p.Remaining;
			return left;
		}

		/// <summary>
		/// A negative fromId counts packets from every source.
		/// </summary>
		public static int Count(Character c, Subject kind, long fromId = -1)
		{
			int n = 0;
			foreach (Packet p in packets)
				if (p.C == c && p.Kind == kind && (fromId < 0 || p.FromId == fromId)) n++;
			return n;
		}

		public static float Consume(Character c, Subject kind, float take)
		{
			float left = PacketsLeft(c, kind);
			if (c == null || take <= 0 || left <= 0) return 0;
			take = Mathf.Min(take, left);
			// Every matching packet keeps the same share, so the total drops by exactly take. For
			// example 100 left and take 30 give keep 0.7, so a packet holding 40 drops to 28.
			float keep = (left - take) / left;
			for (int i = packets.Count - 1; i >= 0; i--)
			{
				Packet p = packets[i];
				if (p.C != c || p.Kind != kind) continue;
				p.Owed *= keep; p.Left *= keep;
				// Packets left almost empty by the scaling are removed.
				if (p.Remaining <= 0.01f) packets.RemoveAt(i);
			}
			// Once no packets of this kind remain, the status effect may be ended too.
			if (!Any(c, kind)) EndCarrier(c, kind);
			return take;
		}

		/// <summary>
		/// Brings forward seconds of damage from one source into Owed without shortening Left. This
		/// adds damage, to be dealt at the next payment, and returns the total added.
		/// </summary>
		public static float Surge(Character c, Subject kind, long fromId, float seconds)
		{
			if (c == null || seconds <= 0) return 0;
			float paid = 0;
			foreach (Packet p in packets)
				if (p.C == c && p.Kind == kind && p.FromId == fromId && p.Dps > 0)
				{
					float part = p.Dps * seconds;
					p.Owed += part; paid += part;
				}
			return paid;
		}

        private static void EndCarrier(Character c, Subject kind)
        {
            if (c == null) return;
            SEMan se = c.GetSEMan();
            StatusEffect s = se?.GetStatusEffect(Hash(kind));
            // The status effect is removed only if its own vanilla damage has run out and
            // Keystones does not keep it going.
            if (s != null && VanillaLeft(s) <= 0.01f && !Keystones.Maintained(s)) se.RemoveStatusEffect(Hash(kind), false);
        }

        private static void Pay(Packet p)
        {
            // Tiny amounts are cleared without dealing damage.
            if (p.Owed <= 0.001f) { p.Owed = 0; return; }
            Character c = p.C;
            float amount = p.Owed;
            foreach (Func<Packet, float> fn in PayFactor) amount *= Mathf.Max(0, fn(p));
            HitData hit = new HitData { m_point = c.GetCenterPoint(), m_hitType = p.Kind == Subject.Burning ? HitData.HitType.Burning : HitData.HitType.Poisoned };
            // Burning deals spirit or fire damage depending on the flag fixed when the packet was
            // made. Every other kind deals poison damage.
            if (p.Kind == Subject.Burning) { if (p.Spirit) hit.m_damage.m_spirit = amount; else hit.m_damage.m_fire = amount; }
            else hit.m_damage.m_poison = amount;
            LastTick = hit.m_damage;
            if (p.From != null) hit.SetAttacker(p.From);
            // Owed is cleared before the damage is applied, so this amount is paid only once.
            p.Owed = 0;
            DamageNumbers.Note(hit, c);
            c.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }

        /// <summary>
        /// Runs from the end of the list, because Drop and Remove can take out several entries,
        /// including ones before i.
        /// </summary>
        public static void Step()
        {
            if (packets.Count == 0) return;
            float now = Time.time;
            for (int i = packets.Count - 1; i >= 0; i--)
            {
                // An earlier pass may have removed more than one entry, so the index can point
                // past the end.
                if (i >= packets.Count) continue;
                Packet p = packets[i];
                Character c = p.C;
                // Packets for creatures that are missing, dead or no longer owned here are thrown
                // away without paying.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) { packets.RemoveAt(i); continue; }
                SEMan se = c.GetSEMan();
                // The status effect was removed, so whatever has built up until now is paid at
                // once and the packet ends.
                if (se == null || se.GetStatusEffect(Hash(p.Kind)) == null) { Accrue(p, now - p.Last); p.Last = now; Pay(p); packets.Remove(p); continue; }
                float dt = now - p.Last; p.Last = now;
                // Wet burning runs out six times as fast but does not deal more damage per second.
                bool wet = p.Kind == Subject.Burning && se.HaveStatusEffect(SEMan.s_statusEffectWet);
                Accrue(p, dt, wet ? 6 : 1);
                bool ending = p.Left <= 0;
                // Pays on each Interval, and one last time when the packet runs out so that no
                // owed damage is left behind.
                if (ending || now >= p.Next) { p.Next = now + Interval; Pay(p); }
                // If the payment killed the creature, every packet of this kind on it is dropped.
                if (c.IsDead()) Drop(c, p.Kind);
                else if (ending)
                {
                    packets.Remove(p);
                    if (!Any(c, p.Kind)) EndCarrier(c, p.Kind);
                }
            }
        }
    }
}
