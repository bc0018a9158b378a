/*
 * Routes combat effects to whichever machine owns the character involved, and measures and pays
 * out leech. Bleed ticks, critical-hit markers and Eitr grants run on this machine when it owns
 * the target; otherwise they go as routed RPCs to the owner. For leech, patches on
 * Character.RPC_Damage and ApplyDamage record a Sip holding the victim's health before the hit,
 * and the elemental triggers add to it. Drink then turns the health lost into typed parts and
 * hands them to the attacker's owner, where Arrive and Absorb queue Drain entries that the local
 * player's Update pays out under a per-second cap. A SEMan.Update postfix writes ailment bits to
 * each creature's ZDO, and Has and IsBleeding read those bits on machines that don't own the
 * creature.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static class DamageNet
    {
        [ThreadStatic]
        internal static HitData.DamageTypes? RawAppliedDamage;

        /// <summary>
        /// Routed RPC names. Sender and receiver look handlers up by these exact strings, so both
        /// ends must use the same values.
        /// </summary>
        private const string BleedRpc = "PT_BleedTick";
        private const string LeechRpc = "PT_Leech";
        private const string EitrRpc = "PT_Eitr";
        private const string CritRpc = "PT_Crit";
        private const string LeechSpellRpc = "PT_LeechSpell";
        private const string LeechTargetRpc = "PT_LeechTarget";
        private const string LeechGemRpc = "PT_LeechGem";
        private const string LeechKindRpc = "PT_LeechKind";
        private const string LeechPartsRpc = "PT_LeechParts";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were put on. A new instance fails the equality
        /// check in Register, so the handlers are registered again on it.
        /// </summary>
        private static ZRoutedRpc registeredOn;

        // The attacker Harmony's RPC_Damage prefix read, guarding the ApplyDamage below.
        // ApplyDamage has no record of who dealt the hit — Harmony only carries it over
        // RPC_Damage.
        private static Character rpcAttacker;

        // A sip whose drink waits for RPC_Damage to finish, so that the fire, spirit and
        // poison damage added inside the same call is counted with it.
        private static Sip pending;

        // Spell-gem notes spent so far.
        public static int SpellGemDrinks;

        // The player a damage-over-time is currently paying out for, on this call stack only.
        // Set only around PayTick.
        [ThreadStatic]
        private static Player ticking;

        /// <summary>
        /// These two entries may be null; LeechPerInstance and LeechCeiling then fall back to 0.02
        /// and 0.2.
        /// </summary>
        public static ConfigEntry<float> LeechRate;
        public static ConfigEntry<float> LeechCap;

        // Last Leech call, for debugging: what was dealt and how much came back.
        public static float LastLeechDealt;
        public static float LastLeechLife;
        public static float LastLeechEitr;
        public static float LastLeechShield;
        public static bool LastLeechSpell;
        public static Subject LastLeechHow;
        /// <summary>
        /// Incremented by Absorb each time it queues an Eitr drain.
        /// </summary>
        public static int EitrDrains;

        // Ailment bits the owner writes on the creature's ZDO.
        private const string AilKey = "pt_ail";
        /// <summary>
        /// Each flag is a distinct power of two, so all seven fit in one int. They combine with |
        /// and are tested with &amp;, giving at most 127.
        /// </summary>
        private const int Burning = 1;
        private const int Poisoned = 2;
        private const int Frozen = 4;
        private const int Wet = 8;
        private const int Bleeding = 16;
        private const int Immobilized = 32;
        private const int Shocked = 64;

        /// <summary>Register the RPCs it needs. Idempotent; the actor has to exist first.</summary>
        public static void Register()
        {
            var r = ZRoutedRpc.instance;
            // Returns when there is nothing to register on yet, or when this instance already has
            // the handlers, which makes repeated calls cheap.
            if (r == null || r == registeredOn) return;
            r.Register<ZDOID, float>(BleedRpc, OnBleed);
            // The split a hit deals, sent to the owner of what dealt it.
            r.Register<ZPackage>(LeechPartsRpc, OnLeechParts);
            // The two below are no longer acted on, but older clients may still send them.
            r.Register<float>(LeechRpc, (_, dealt) => { });
            r.Register<float>(LeechSpellRpc, (_, dealt) => { });
            r.Register<float, bool, ZPackage>(LeechTargetRpc, (_, dealt, spell, targets) =>
            {
                var parts = new List<Leech.Part> { new Leech.Part
                {
                    // Amounts from the wire are capped at 100000. A non-spell part is typed
                    // Damage; a spell part keeps the default Subject.
                    Amount = Mathf.Min(dealt, 100000f), Type = spell ? default(Subject) : Subject.Damage,
                } };
                // The target kinds the victim resolved ride with the hit.
                var targ = PassiveTree.TargetSubjects.Unpack(targets);
                // Goes straight to Absorb and skips Arrive, so no gem or spell note is checked for
                // this call.
                Absorb(parts, spell ? Subject.Spell : Subject.Attack, targ);
            });
            // An ailment a gem row hit someone with; the target kinds came across with it.
            r.Register<float, ZDOID, ZPackage>(LeechGemRpc, (_, dealt, victim, targets) => Arrive(
                new List<Leech.Part> { new Leech.Part { Amount = Mathf.Min(dealt, 100000f) } },
                Subject.Spell, true, victim, PassiveTree.TargetSubjects.Unpack(targets)));
            // A drink of one named damage kind.
            r.Register<float, int, ZPackage>(LeechKindRpc, (_, dealt, kind, targets) =>
                Absorb(new List<Leech.Part> { new Leech.Part { Amount = Mathf.Min(dealt, 100000f), Type = DamageModel.SubjectOf((DmgType)kind) } },
                    Subject.None, PassiveTree.TargetSubjects.Unpack(targets)));
            r.Register<float>(EitrRpc, OnEitr);
            r.Register<ZDOID>(CritRpc, (_, id) => DamageNumbers.Crit(Find(id)));
            // Recorded only after every handler above has been added.
            registeredOn = r;
        }

        private static Character Find(ZDOID id)
        {
            // Returns null when there is no scene or when the instance isn't loaded on this
            // machine.
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            return go != null ? go.GetComponent<Character>() : null;
        }

        /// <summary>Show a critical hit on <paramref name="target"/>: directly when
        /// this machine owns it, otherwise on its owner's machine.</summary>
        public static void MarkCrit(Character target)
        {
            // Targets without a valid network view are ignored, because their owner can't be
            // looked up.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
            // The owner shows the marker itself, with no round trip.
            if (target.m_nview.IsOwner()) { DamageNumbers.Crit(target); return; }
            // Ensures this machine's handlers are on the current routing instance before it
            // routes.
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(target.m_nview.GetZDO().GetOwner(), CritRpc, target.GetZDOID());
        }

        /// <summary>Deal one bleed tick to the target on its owner's machine.
        /// Use this, not Character.ApplyDamage directly.</summary>
        public static void BleedTick(Character target, float tick, Player from)
        {
            // Ticks of zero or less are dropped before any routing.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid() || tick <= 0f) return;
            if (target.m_nview.IsOwner())
            {
                ApplyBleed(target, tick, from);
                return;
            }
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(target.m_nview.GetZDO().GetOwner(), BleedRpc, target.GetZDOID(), tick);
        }

        private static void OnBleed(long sender, ZDOID id, float tick)
        {
            var c = Find(id);
            // By the time the call arrives, the creature may have died or changed owner. It is
            // applied only while this machine still owns it.
            if (c == null || c.IsDead() || !c.m_nview.IsOwner()) return;
            // Identify the bleed's player by sender, not the local player.
            ApplyBleed(c, Mathf.Min(tick, 100000f), PlayerOf(sender));
        }

        // The player whose connection sent a routed call.
        private static Player PlayerOf(long sender)
        {
            // Matches the sender against the owner of each player's ZDO, returning the first match
            // or null.
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == sender)
                    return p;
            return null;
        }

        private static void ApplyBleed(Character c, float tick, Player from)
        {
            var hd = new HitData();
            // The whole tick is dealt as slash damage.
            hd.m_damage.m_slash = tick;
            hd.m_point = c.GetCenterPoint();
            // The attacker is set only when known, so kills can be credited to that player.
            if (from != null) hd.SetAttacker(from);
            HitFlags.Set(hd, 0x200000);
            // Combat.BleedTick is raised for the length of ApplyDamage. The leech prefix uses it
            // to refuse bleed damage not paid out through PayTick, and finally lowers it even if
            // the call throws.
            Combat.BleedTick = true;
            // The tick is paid out for the bleed's player, so what reaches health leeches.
            try { PayTick(from, () => c.ApplyDamage(hd, true, true, HitData.DamageModifier.Normal)); }
            finally { Combat.BleedTick = false; }
        }

        // Marks a hit as carried by a spell gem, so its landing is noted against the victim.
        public static void MarkSpell(HitData hit)
        {
            if (hit == null) return;
            // ConditionalWeakTable.Add throws on a key already present, so the key is removed
            // first. The entry goes away with the HitData once that is collected.
            spellGemHits.Remove(hit);
            spellGemHits.Add(hit, null);
        }

        // Gem notes: what Character.Damage's prefix writes when the local player's hit
        // carries a gem, and what Arrive reads.
        private static Gems.Node GemNote(ZDOID victim)
        {
            // A note older than three seconds counts as absent, but it stays in the dictionary
            // until overwritten or cleared.
            if (!gemNotes.TryGetValue(victim, out var n) || Time.time - n.At > 3f) return null;
            return Gems.GemScope.NodeOf(n.Id);
        }

        private static bool SpellNote(ZDOID victim)
        {
            if (!spellNotes.TryGetValue(victim, out var l)) return false;
            // Old timestamps are pruned only here, when the list is read.
            l.RemoveAll(t => Time.time - t > 3f);
            if (l.Count == 0) { spellNotes.Remove(victim); return false; }
            // Each drink consumes the oldest landing. Two spell-gem landings within three seconds
            // therefore allow exactly two drinks.
            l.RemoveAt(0);
            SpellGemDrinks++;
            return true;
        }

        // The elemental part of one leech receipt, written by the fire, spirit and
        // poison triggers while the pending sip's target takes the hit.
        private static void Over(Character c, DmgType t, float damage)
        {
            var s = pending;
            // Only damage to the pending sip's own target counts, so elemental damage to other
            // characters during the same call is not added.
            if (s == null || s.Target != c || damage <= 0f) return;
            if (Soulrotten.Bans(rpcAttacker, t)) return;
            // Only the three elemental triggers call this, so anything other than fire or spirit
            // lands in Poison.
            if (t == DmgType.Fire) s.Fire += damage;
            else if (t == DmgType.Spirit) s.Spirit += damage;
            else s.Poison += damage;
        }

        // The player a damage-over-time is being paid out for, for the call's
        // length — what reaches the target leeches and kills count as theirs.
        public static void PayTick(Player from, Action pay)
        {
            // The previous payer is saved and restored in finally, so a nested PayTick hands
            // control back to the outer player. The field is per thread.
            var prev = ticking;
            ticking = from;
            try { pay(); }
            finally { ticking = prev; }
        }

        // Burning, frozen and poisoned ticks.
        private static bool PeriodicHit(HitData hit)
        {
            switch (hit.m_hitType)
            {
                case HitData.HitType.Burning:
                case HitData.HitType.Frozen:
                case HitData.HitType.Poisoned:
                    return true;
            }
            return false;
        }

        // Each damage type's share of a hit's total damage.
        private static float[] SharesOf(HitData hit)
        {
            // Index i of the raw array is paired with Leech.Parts[i]. That table must list the
            // same nine types in this order, and be no longer than the array.
            var d = hit.m_damage;
            float p = d.GetTotalDamage();
            var shares = new float[Leech.Parts.Length];
            if (p <= 0f) return shares;
            float[] raw = { d.m_blunt, d.m_slash, d.m_pierce, d.m_damage,
                d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            // Negative amounts count as zero, and each share is clamped to 0..1. For example,
            // slash 30 and fire 10 on a total of 40 give 0.75 and 0.25.
            for (int i = 0; i < shares.Length; i++) shares[i] = Mathf.Clamp01(Mathf.Max(0f, raw[i]) / p);
            return shares;
        }

        // The share of one hit's damage that made it a weapon strike; a spell counts whole.
        internal static float LeechShare(HitData hit, bool spell)
        {
            // Spells and missing hits count whole.
            if (spell || hit == null) return 1f;
            var d = hit.m_damage;
            float weapon = Mathf.Max(0f, d.m_blunt) + Mathf.Max(0f, d.m_slash) + Mathf.Max(0f, d.m_pierce);
            float total = d.GetTotalDamage();
            // Only blunt, slash and pierce count as weapon damage: slash 30 with fire 10 gives
            // 30/40 = 0.75. A zero total returns 0.
            return total > 0f ? Mathf.Clamp01(weapon / total) : 0f;
        }

        // ApplyDamage finished: what this call changed is the leech's basis.
        private static void Drink(Sip st)
        {
            var c = st.Target;
            // Clamped at zero, so a call that ended with more health than it began yields no
            // health parts.
            float lost = Mathf.Max(0f, st.Lost);
            if (c == null || st.From == null) return;

            // One receipt, each type's share of it by the read below. Damage that
            // escapes the health pool adds its elemental parts, each by its own share.
            var parts = new List<Leech.Part>(Leech.Parts.Length + 3);
            for (int i = 0; i < Leech.Parts.Length; i++)
            {
                // Health lost is split by the shares taken before the hit. For example, 20 lost
                // with shares 0.75 slash and 0.25 fire gives slash 15 and fire 5.
                float v = lost * (st.Shares != null ? st.Shares[i] : 0f);
                if (v > 0f) parts.Add(new Leech.Part { Amount = v, Type = Leech.Parts[i], Periodic = st.Periodic });
            }
            foreach (var t in new[] { DmgType.Fire, DmgType.Spirit, DmgType.Poison })
            {
                // OverOf already bounds the elemental damage by the health that was left, so
                // damage spent as overkill pays nothing.
                float v = st.OverOf(t);
                if (v > 0f) parts.Add(new Leech.Part { Amount = v, Type = DamageModel.SubjectOf(t), Periodic = st.Periodic });
            }
            // Nothing reached the target, so nothing is shown or sent.
            if (parts.Count == 0) return;
            DebugBus.Emit(DebugBus.Channel.Damage, (c, lost + st.Over), x =>
                $"  removed from {Localization.instance.Localize(x.Item1.m_name)}: {x.Item2:0.#} (by health loss and what it handed on)");

            // The drink goes to the attacker's owner: a local read if that is us,
            // an RPC otherwise, with the subjects the victim put in scope.
            var victim = c.GetZDOID();
            // The attacker is this machine's player, so the receipt is read here without an RPC.
            if (st.From == Player.m_localPlayer) Arrive(parts, st.How, st.Gem, victim, st.Scope);
            else
            {
                var owner = st.From.m_nview != null && st.From.m_nview.IsValid() ? st.From.m_nview.GetZDO() : null;
                // An attacker without a valid ZDO has no owner to route to, and the receipt is
                // dropped.
                if (owner == null) return;
                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(owner.GetOwner(), LeechPartsRpc,
                    PackParts(parts, st.How, st.Gem, victim, st.Scope));
            }
        }

        /// <summary>
        /// The write order — how, gem, victim, count, then amount, type and periodic for each part,
        /// then the scope package — must match OnLeechParts exactly.
        /// </summary>
        private static ZPackage PackParts(List<Leech.Part> parts, Subject how, bool gem, ZDOID victim, Subjects scope)
        {
            var z = new ZPackage();
            z.Write((int)how);
            z.Write(gem);
            z.Write(victim);
            z.Write(parts.Count);
            foreach (var p in parts)
            {
                z.Write(Mathf.Min(p.Amount, 100000f));
                z.Write((int)p.Type);
                z.Write(p.Periodic);
            }
            z.Write(PassiveTree.TargetSubjects.Pack(scope));
            return z;
        }

        private static void OnLeechParts(long sender, ZPackage z)
        {
            if (z == null) return;
            var how = (Subject)z.ReadInt();
            bool gem = z.ReadBool();
            var victim = z.ReadZDOID();
            int n = z.ReadInt();
            // A count outside 0..32 drops the whole package before any list is allocated.
            if (n < 0 || n > 32) return;
            var parts = new List<Leech.Part>(n);
            for (int i = 0; i < n; i++)
            {
                float v = Mathf.Clamp(z.ReadSingle(), 0f, 100000f);
                var t = (Subject)z.ReadInt();
                bool pe = z.ReadBool();
                // A part whose type is not in Leech.Parts is skipped. Its fields have already been
                // read, so the stream stays aligned for the next part.
                if (Array.IndexOf(Leech.Parts, t) >= 0) parts.Add(new Leech.Part { Amount = v, Type = t, Periodic = pe });
            }
            // Only the known ways a hit connected are accepted.
            switch (how)
            {
                // Any other way of connecting drops the receipt without reading the scope package.
                case Subject.None:
                case Subject.Attack:
                case Subject.Spell:
                    Arrive(parts, how, gem, victim, PassiveTree.TargetSubjects.Unpack(z.ReadPackage()));
                    return;
            }
        }

        // A receipt lands on the attacker. A gem hit without a matching spell note
        // drinks only under the gem row noted against the victim; with a gem row,
        // the gem's skill joins the scope and the gem's rows do the drinking.
        private static void Arrive(List<Leech.Part> parts, Subject how, bool gem, ZDOID victim, Subjects scope)
        {
            var node = GemNote(victim);
            // A gem hit with no spell note to spend pays only when a gem note exists, and then as
            // None so the gem's own rows decide.
            if (gem && !SpellNote(victim)) { if (node == null) return; how = Subject.None; }
            if (node == null) { Absorb(parts, how, scope); return; }
            SkillReach.AddSkill(ref scope, node.Def);
            // The gem scope is entered for the Absorb call and left in finally, even if Absorb
            // throws.
            int mark = GemScope.Enter(node);
            try { Absorb(parts, how, scope, SkillReach.Rows(node)); }
            finally { GemScope.Leave(mark); }
        }

        private static float LeechPerInstance
        {
            get
            {
                // The configured rate is held at 0.001 or more, with 0.02 when the entry is null.
                float rate = LeechRate != null ? Mathf.Max(0.001f, LeechRate.Value) : 0.02f;
                float floor = 0.1f;
                float mult = 1f + (Progress.Current?.Stats?.Get(Stat.LeechRatePct) ?? 0f);
                // The multiplier is 1 plus the leech-rate stat, floored at 0.1. Rate 0.02 with a
                // stat of 0.5 gives 0.03 of max per second per drain; a stat of -2 gives 0.02 ×
                // 0.1 = 0.002.
                return rate * Mathf.Max(floor, mult);
            }
        }

        // Leech cap as a fraction of max health/Eitr/ES per second. 0 = no cap; unset = 0.2.
        private static float LeechCeiling => LeechCap != null ? Mathf.Max(0f, LeechCap.Value) : 0.2f;

        // Turns a receipt into life, Eitr and shield drains on the local player, read
        // from the given rows or from the player's progress.
        private static void Absorb(List<Leech.Part> parts, Subject how, Subjects targets, StatSet rows = null)
        {
            float dealt = 0f;
            foreach (var p in parts) dealt += Mathf.Max(0f, p.Amount);
            // The debug fields are reset before the early return, so they always describe the
            // latest call.
            LastLeechDealt = dealt;
            LastLeechSpell = how == Subject.Spell;
            LastLeechHow = how;
            LastLeechShield = LastLeechEitr = LastLeechLife = 0f;
            var player = Player.m_localPlayer;
            // Rows passed in, such as a gem's, replace the player's own progress stats.
            var stats = rows ?? Progress.Current?.Stats;
            if (player == null || stats == null || player.IsDead() || dealt <= 0f) return;

            // One read per part, its share of the receipt by what reaches it, summed
            // into one life total, one Eitr total and one shield total.
            float life = 0f, eitr = 0f, shield = 0f;
            foreach (var part in parts)
            {
                if (part.Amount <= 0f) continue;
                var ctx = Leech.Context(part, how, targets);
                float l = part.Amount * Leech.Share(stats, ctx, Subject.OfHealth);
                // Life leech may be turned into shield when ToShield says so for this context, and
                // then it adds to the shield total instead.
                if (l > 0f && Leech.ToShield(stats, ctx)) shield += l; else life += l;
                eitr += part.Amount * Leech.Share(stats, ctx, Subject.OfEitr);
                shield += part.Amount * Leech.Share(stats, ctx, Subject.OfShield);
            }
            // The berserker multiplier scales only the summed life, and only when it is positive.
            if (life > 0f) life *= Berserker.LeechMore(player, stats);
            LastLeechLife = life;
            LastLeechEitr = eitr;
            LastLeechShield = shield;

            // A drain is queued only while the pool isn't full. The amount may exceed the
            // shortfall, because Update caps each payout by what is missing.
            if (life > 0f && player.GetHealth() < player.GetMaxHealth())
                (how == Subject.Spell ? leechSpell : leechBody).Add(new Drain { Left = life });
            if (eitr > 0f && player.GetEitr() < player.GetMaxEitr()) { leechEitr.Add(new Drain { Left = eitr }); EitrDrains++; }
            if (shield > 0f && EnergyShield.Current < EnergyShield.Max) leechShield.Add(new Drain { Left = shield });
        }

        internal static int EitrWaiting => leechEitr.Count;
        internal static int ShieldDrains => leechShield.Count;
        // One receipt on the player, for fixtures.
        internal static void TestLeech(float dealt, Subject type, Subject how, bool periodic = false)
        {
            Absorb(new List<Leech.Part>
            {
                new Leech.Part { Amount = dealt, Type = type, Periodic = periodic || how == Subject.Periodic },
            }, how == Subject.Periodic ? Subject.None : how, Subjects.None);
        }

        // A receipt of one named damage kind.
        internal static void TestLeechKind(float dealt, DmgType kind)
        {
            TestLeech(dealt, DamageModel.SubjectOf(kind), Subject.None);
        }

        // Per-receipt drains waiting on the player: each one pays out at its own
        // rate and leaves when it is spent.
        private sealed class Drain { public float Left; }

        // Both life drains share one LeechCap: its fraction of max, per second,
        // over however many instances are draining. Returns the amount taken.
        private static float Pull(float rate, float dt, float ceiling)
        {
            // Both life lists count toward one shared rate. For example, max health 100 at a rate
            // of 0.02 gives 2 per second per drain; against a ceiling of 20, fifteen drains would
            // ask for 30, so scale is 2/3 and each drains about 1.33 per second.
            int n = leechBody.Count + leechSpell.Count;
            if (n == 0 || dt <= 0f || rate <= 0f) return 0f;
            float scale = ceiling > 0f && rate * n > ceiling ? ceiling / (rate * n) : 1f;
            float step = rate * scale * dt;
            // The same step goes to every drain in both lists.
            return Take(leechBody, step) + Take(leechSpell, step);
        }

        private static float Take(List<Drain> pool, float step)
        {
            float took = 0f;
            // Walks backward, so RemoveAt doesn't skip the entry after a removed one.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                var d = pool[i];
                float n = Mathf.Min(d.Left, step);
                d.Left -= n;
                took += n;
                // Drains below 0.0001 are treated as spent, so float remainders don't linger.
                if (d.Left <= 0.0001f) pool.RemoveAt(i);
            }
            return took;
        }

        public static void ForgetLeech() { leechBody.Clear(); leechSpell.Clear(); leechEitr.Clear(); leechShield.Clear(); }

        // Eitr recovery: owner-side add only; routes locally or to the target's owner.
        public static void GrantEitr(Player to, float amount)
        {
            if (to == null || amount <= 0f) return;
            // The local player is its own owner and gets the Eitr directly.
            if (to == Player.m_localPlayer) { to.AddEitr(amount); return; }
            var owner = to.m_nview != null && to.m_nview.IsValid() ? to.m_nview.GetZDO() : null;
            if (owner == null) return;
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(owner.GetOwner(), EitrRpc, amount);
        }

        private static void OnEitr(long sender, float amount)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            // Each call adds at most 1000 to the receiving machine's local player.
            player.AddEitr(Mathf.Min(amount, 1000f));
        }

        /// <summary>
        /// Counts burning, frost and lightning, from 0 to 3; poison and wet are not counted.
        /// </summary>
        public static int ElementalAilments(Character c) =>
            (Has(c, SEMan.s_statusEffectBurning) ? 1 : 0)
            + (Has(c, SEMan.s_statusEffectFrost) ? 1 : 0)
            + (Has(c, SEMan.s_statusEffectLightning) ? 1 : 0);

        public static bool IsBleeding(Character target)
        {
            if (target == null) return false;
            // When there is no valid view, or this machine owns the target, the live bleed state
            // is read directly; otherwise the replicated bit is read.
            if (target.m_nview == null || !target.m_nview.IsValid() || target.m_nview.IsOwner())
                return Combat.Bleeding(target);
            return (target.m_nview.GetZDO().GetInt(AilKey, 0) & Bleeding) != 0;
        }

        // ---- read-only ailment predicates (other layers' gates) ----

        public static bool Has(Character c, int hash)
        {
            if (c == null) return false;
            var se = c.GetSEMan();
            // Owners, and characters without a valid view, answer from their own status effects.
            if (c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.IsOwner())
                return se != null && se.HaveStatusEffect(hash);
            var flag =
                hash == SEMan.s_statusEffectBurning        ? Burning :
                hash == SEMan.s_statusEffectPoison         ? Poisoned :
                hash == SEMan.s_statusEffectFrost          ? Frozen :
                hash == SEMan.s_statusEffectWet            ? Wet :
                hash == Immobilize.Hash                    ? Immobilized :
                hash == SEMan.s_statusEffectLightning      ? Shocked : 0;
            // Hashes that have no replicated bit fall back to the local SEMan, even on a
            // non-owner.
            if (flag == 0) return se != null && se.HaveStatusEffect(hash);
            return (c.m_nview.GetZDO().GetInt(AilKey, 0) & flag) != 0;
        }

        private static readonly ConditionalWeakTable<HitData, object> spellGemHits = new ConditionalWeakTable<HitData, object>();
        /// <summary>
        /// Timestamps of spell-gem landings per victim, written by the Damage prefix and consumed
        /// by SpellNote.
        /// </summary>
        private static readonly Dictionary<ZDOID, List<float>> spellNotes = new Dictionary<ZDOID, List<float>>();
        /// <summary>
        /// Latest gem id per victim and when it was noted. Damage_GemNote clears the whole table
        /// once it passes 256 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, (int Id, float At)> gemNotes = new Dictionary<ZDOID, (int Id, float At)>();
        private static readonly List<Drain> leechBody = new List<Drain>();
        private static readonly List<Drain> leechSpell = new List<Drain>();
        private static readonly List<Drain> leechEitr = new List<Drain>();
        private static readonly List<Drain> leechShield = new List<Drain>();

        // ---------------------------------------------------------------------
        // Ailment replication (owner-authoritative).
        //
        // Only the owner's machine knows what a creature has. Each frame the owner's
        // SEMan reads burning, poison, frost, wet, bleeding, immobilize and lightning
        // into a bit mask and writes it to the creature's ZDO under AilKey whenever it
        // changes; every other machine answers Has and IsBleeding from those bits.
        // ---------------------------------------------------------------------
        private sealed class Mask { public int Value = -1; }
        /// <summary>
        /// The last mask written per SEMan. Value starts at -1, which no real mask equals, so the
        /// first update always writes.
        /// </summary>
        private static readonly ConditionalWeakTable<SEMan, Mask> written = new ConditionalWeakTable<SEMan, Mask>();

        // ---------------------------------------------------------------------
        // Part 2: leech.
        //
        // A fraction of every hit a player deals is paid back to them. It has to be
        // applied on the machine that owns the player, so the victim's owner measures
        // what the hit took from health, adds the fire, spirit and poison damage added
        // during the call, and sends the parts to the attacker (LeechPartsRpc). What dies
        // as overkill, or resisted to nothing, pays nothing.
        // ---------------------------------------------------------------------

        // One hit being measured on its target.
        private sealed class Sip
        {
            /// <summary>
            /// A Sip is created by the ApplyDamage prefix and completed by its postfix. It is then
            /// drunk at once or held in pending until RPC_Damage's postfix.
            /// </summary>
            public Player From;
            public Subject How;
            public bool Periodic;
            public bool Gem;          // the hit may have been carried by a gem row
            /// <summary>
            /// Set for PayTick ticks. These are drunk right away instead of waiting for an
            /// RPC_Damage postfix.
            /// </summary>
            public bool Now;          // applied locally, not under a routed owner guard
            public Subjects Scope;    // what the victim put in scope, sent with the split
            // Health before the hit and each damage type's share of it.
            public float Health;
            public float[] Shares;
            // What actually reached health, what was left, and the elemental damage
            // added during the call.
            public Character Target;
            public float Lost;
            public float Left;
            public float Fire, Spirit, Poison;
            // The elemental damage, bounded by the health that was left.
            public float Over => Mathf.Min(Fire + Spirit + Poison, Mathf.Max(0f, Left));
            public float OverOf(DmgType t)
            {
                float sum = Fire + Spirit + Poison;
                // Splits Over by each type's share: with the numbers above, fire gets 10/15 × 6 =
                // 4 and spirit 2.
                return sum > 0f ? (t == DmgType.Spirit ? Spirit : t == DmgType.Fire ? Fire : t == DmgType.Poison ? Poison : 0f) / sum * Over : 0f;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class RPC_Damage_Context
        {
            private static void Prefix(HitData hit)
            {
                // Clearing pending here keeps a sip left from an earlier call from being drunk
                // with this one.
                rpcAttacker = hit?.GetAttacker();
                pending = null;
            }

            private static void Postfix(Character __instance)
            {
                var st = pending;
                pending = null;
                // The hit this RPC carried reached its target within it: the leech is
                // drunk now.
                if (st != null && st.Target == __instance) Drink(st);
            }

            /// <summary>
            /// Runs after every RPC_Damage, even one that threw, so neither field carries into the
            /// next call.
            /// </summary>
            private static void Finalizer() { rpcAttacker = null; pending = null; }
        }

        // Notes when a spell-gem hit reaches a target, for SpellNote.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Damage_SpellNote
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only hits marked by MarkSpell are noted, and only on targets with a valid view.
                if (__instance == null || hit == null || !spellGemHits.TryGetValue(hit, out _)
                    || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return;
                var z = __instance.GetZDOID();
                if (!spellNotes.TryGetValue(z, out var l)) spellNotes[z] = l = new List<float>();
                l.Add(Time.time);
            }
        }

        // Note the gem on every one of the local player's hits that carries one.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Damage_GemNote
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                    return;
                var player = Player.m_localPlayer;
                // Only the local player's own hits write gem notes.
                if (player == null || hit.GetAttacker() != player) return;
                int gem = CriticalHits.GemOf(hit);
                var z = __instance.GetZDOID();
                // No gem clears what an earlier strike left here.
                if (gem >= 0x200) gemNotes[z] = (gem, Time.time); else gemNotes.Remove(z);
                if (gemNotes.Count > 256) gemNotes.Clear();
            }
        }

        // Each elemental part of a landing hit runs through Character.AddFireDamage /
        // AddSpiritDamage / AddPoisonDamage; it is credited to the pending sip.
        [HarmonyPatch(typeof(Character), nameof(Character.AddFireDamage))]
        private static class Leech_Fire { private static void Prefix(Character __instance, float damage) => Over(__instance, DmgType.Fire, damage); }
        [HarmonyPatch(typeof(Character), nameof(Character.AddSpiritDamage))]
        private static class Leech_Spirit { private static void Prefix(Character __instance, float damage) => Over(__instance, DmgType.Spirit, damage); }
        [HarmonyPatch(typeof(Character), nameof(Character.AddPoisonDamage))]
        private static class Leech_Poison { private static void Prefix(Character __instance, float damage) => Over(__instance, DmgType.Poison, damage); }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class ApplyDamage_Leech
        {
            private static void Prefix(Character __instance, HitData hit, out Sip __state)
            {
                __state = null;
                // The attacker's identity, as RPC_Damage's prefix read it.
                var from = rpcAttacker as Player;
                bool local = false;
                // A damage-over-time tick the player is paying out for.
                if (ticking != null) { from = ticking; local = true; }
                // Self-damage, dead targets and hits with no payer are not measured.
                if (from == null || hit == null || __instance == null || from == __instance || __instance.IsDead())
                    return;
                // A sip already waits on this target within the same RPC.
                if (!local && pending != null && pending.Target == __instance) return;
                // Echoed, reflected and phantom damage does not leech.
                if (Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit) || Phantoms.Is(hit)) return;
                // A bleed tick leeches only when paid out through PayTick.
                if (Combat.BleedTick && !local) return;
                // The subjects a hit puts in scope are the victim's to say; they
                // travel with whatever their leech becomes.
                var scope = PassiveTree.TargetSubjects.Of(__instance, hit);
                // A paid-out tick, or a skill-less burning, frozen or poisoned tick.
                if (local || (hit.m_skill == Skills.SkillType.None && PeriodicHit(hit)))
                {
                    __state = new Sip { From = from, Target = __instance,
                        How = Subject.None, Periodic = true, Now = local, Scope = scope, Health = __instance.GetHealth(), Shares = SharesOf(hit) };
                    return;
                }
                bool spell = hit.m_skill != Skills.SkillType.None
                    && CombatCategories.For(hit.m_skill, hit.m_ranged) == CombatCategory.Spell;
                // A hit without a skill, or one that raises none and is no spell, may come
                // from a gem row.
                if (hit.m_skill == Skills.SkillType.None || (hit.m_skillRaiseAmount <= 0f && !spell))
                { __state = new Sip { From = from, Target = __instance,
                    How = Subject.Spell, Gem = true, Scope = scope, Health = __instance.GetHealth(), Shares = SharesOf(hit) }; return; }
                // A spell is part of the category, not the skill.
                __state = new Sip { From = from, Target = __instance,
                    How = spell ? Subject.Spell : Subject.Attack, Scope = scope, Health = __instance.GetHealth(), Shares = SharesOf(hit) };
            }

            private static void Postfix(Character __instance, Sip __state)
            {
                if (__state == null || __instance == null) return;
                // Lost and Left come from health around the call: 50 before and 38 after give Lost
                // 12 and Left 38.
                __state.Lost = __state.Health - __instance.GetHealth();
                __state.Left = __instance.GetHealth();
                // Inside RPC_Damage the drink waits for its postfix, so the elemental
                // damage added during the call joins the same receipt.
                if (!__state.Now && rpcAttacker != null) { pending = __state; return; }
                Drink(__state);
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update_Leech
        {
            // Eitr, shield and life drains each pay out under LeechCap.
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Death drops every queued drain, so none pay out after dying or on respawn.
                if (__instance.IsDead()) { ForgetLeech(); return; }
                if (leechEitr.Count > 0)
                {
                    float maxEitr = __instance.GetMaxEitr();
                    float shortfall = maxEitr - __instance.GetEitr();
                    // A full Eitr pool discards its queued drains rather than banking them.
                    if (shortfall <= 0f) leechEitr.Clear();
                    else
                    {
                        int n = leechEitr.Count;
                        float per = maxEitr * LeechPerInstance, cap = maxEitr * LeechCeiling;
                        // The same proportional slowing as Pull, but based on max Eitr.
                        float scale = cap > 0f && per * n > cap ? cap / (per * n) : 1f;
                        // What is added never exceeds the Eitr still missing.
                        float drank = Mathf.Min(shortfall, Take(leechEitr, per * scale * Time.deltaTime));
                        if (drank > 0f) __instance.AddEitr(drank);
                    }
                }
                if (leechShield.Count > 0)
                {
                    float shieldMax = EnergyShield.Max;
                    float shortfall = shieldMax - EnergyShield.Current;
                    // A full shield, or one with no maximum, discards its queued drains.
                    if (shortfall <= 0f || shieldMax <= 0f) leechShield.Clear();
                    else
                    {
                        int n = leechShield.Count;
                        float per = shieldMax * LeechPerInstance, cap = shieldMax * LeechCeiling;
                        float scale = cap > 0f && per * n > cap ? cap / (per * n) : 1f;
                        float drank = Mathf.Min(shortfall, Take(leechShield, per * scale * Time.deltaTime));
                        if (drank > 0f) EnergyShield.Feed(drank);
                    }
                }
                if (leechBody.Count == 0 && leechSpell.Count == 0) return;
                float max = __instance.GetMaxHealth();
                float short_ = max - __instance.GetHealth();
                // Full health discards both life lists.
                if (short_ <= 0f) { leechBody.Clear(); leechSpell.Clear(); return; }
                // Rate and ceiling are fractions of max health, turned into health per second for
                // Pull.
                float took = Mathf.Min(short_, Pull(max * LeechPerInstance, Time.deltaTime, max * LeechCeiling));
                if (took > 0f) __instance.Heal(took, false);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
        private static class SEMan_Update
        {
            private static void Postfix(SEMan __instance, ZDO zdo)
            {
                // Without a ZDO there is nothing to write the mask to.
                if (zdo == null || __instance == null) return;
                var now =
                    (__instance.HaveStatusEffect(SEMan.s_statusEffectBurning) ? Burning : 0) |
                    (__instance.HaveStatusEffect(SEMan.s_statusEffectPoison) ? Poisoned : 0) |
                    (__instance.HaveStatusEffect(SEMan.s_statusEffectFrost) ? Frozen : 0) |
                    (__instance.HaveStatusEffect(SEMan.s_statusEffectWet) ? Wet : 0) |
                    (Combat.Bleeding(__instance.m_character) ? Bleeding : 0) |
                    (__instance.HaveStatusEffect(Immobilize.Hash) ? Immobilized : 0) |
                    (__instance.HaveStatusEffect(SEMan.s_statusEffectLightning) ? Shocked : 0);
                var q = written.GetValue(__instance, _ => new Mask());
                // The ZDO is written only when the mask changes, not every frame.
                if (q.Value == now) return;
                q.Value = now;
                zdo.Set(AilKey, now);
            }
        }
    }
}
