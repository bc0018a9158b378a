/*
 * Tracks a single pending charge for the local player's next weapon attack and spends it when that
 * attack triggers. Grants come from triggers such as hits, crits and perfect dodges through a
 * shared AttackChargeState with per-trigger and shared cooldowns. Harmony patches on Attack.Start,
 * OnAttackTrigger and FireProjectileBurst set thread-static markers naming the attack in progress.
 * On release, an Origin record weakly keyed by the Attack may roll a doubled effect and receives
 * an Activation, which OnHit resolves on the first valid hit with healing and splash damage.
 * Spawn, death and shutdown bump a generation counter so every earlier Activation stops being
 * valid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ChargedAttacks
    {
        /// <summary>
        /// Per-attack bookkeeping. Rolled and Doubled hold the one-time double roll made before
        /// release, Released blocks a second release of the same attack, and Charge is set only
        /// when release actually spent a charge.
        /// </summary>
        private sealed class Origin
        {
            public bool Released, Doubled, Rolled;
            public Activation Charge;
        }

        /// <summary>
        /// Handle for one spent charge, shared by the attack's hits and its splash hits. Resolved
        /// makes its effects fire once. Generation is copied from the static counter when it is
        /// created, so Valid turns false after any Reset.
        /// </summary>
        public sealed class Activation
        {
            public bool Resolved, Doubled;
            public int Generation = generation;
            public bool Valid => Generation == generation;
        }

        /// <summary>
        /// Weak keys let entries go when their Attack or HitData objects are collected. The Start
        /// patch also removes an attack's entry, so a restarted attack gets a fresh Origin and a
        /// fresh roll.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Origin> attacks = new();
        private static readonly ConditionalWeakTable<HitData, Activation> splash = new();
        private static readonly AttackChargeState state = new();

        /// <summary>
        /// Bumped only by Reset; Activations compare against it to tell that they belong to an
        /// earlier life or session.
        /// </summary>
        private static int generation;
        /// <summary>
        /// Thread-static markers. producing is the attack inside OnAttackTrigger or
        /// FireProjectileBurst, and starting is the one inside Start. scope and carried are
        /// explicit overrides that callers push through Within and Carry.
        /// </summary>
        [ThreadStatic] private static Attack producing;
        [ThreadStatic] private static Attack starting;
        [ThreadStatic] private static Activation scope;
        [ThreadStatic] private static Activation carried;
        /// <summary>
        /// Re-entry guard for DoublesRows while it runs Pending.
        /// </summary>
        [ThreadStatic] private static bool asking;

        public const float BaseIncrease = 0.25f;

        /// <summary>
        /// Diagnostic text rewritten on each release; it is not read in this class.
        /// </summary>
        public static string Last = "";

        public static bool Ready => state.Ready;

        /// <summary>
        /// Resolves the Activation for the code running now. An explicitly carried one wins
        /// outright, and a stale carried one yields null instead of falling back to the current
        /// attack.
        /// </summary>
        public static Activation Current
        {
            get
            {
                if (carried != null)
                {
                    return carried.Valid ? carried : null;
                }
                // Without a carried activation, the attack inside OnAttackTrigger or a burst takes
                // precedence over the player's current attack.
                Attack attack = producing ?? Player.m_localPlayer?.m_currentAttack;
                return attack != null && attacks.TryGetValue(attack, out Origin origin)
                    && origin.Charge != null && origin.Charge.Valid
                    ? origin.Charge : null;
            }
        }

        /// <summary>
        /// Push-style setter: keep the returned previous value and hand it to Uncarry. Calls must
        /// nest in strict last-in first-out order, or an outer carry is lost.
        /// </summary>
        public static Activation Carry(Activation a)
        {
            Activation was = carried;
            carried = a;
            return was;
        }

        public static void Uncarry(Activation was) { carried = was; }

        /// <summary>
        /// Same save-and-restore pattern as Carry, paired with Leave; scope only feeds DoublesRows.
        /// </summary>
        public static Activation Within(Activation a)
        {
            Activation was = scope;
            scope = a;
            return was;
        }

        public static void Leave(Activation was) { scope = was; }

        /// <summary>
        /// Reports whether doubled effects apply right now. It checks an explicit scope first, then
        /// the released charge, then a look-ahead through Pending. That look-ahead rolls the double
        /// chance for a charged attack before it releases, so earlier reads and the later release
        /// see the same roll.
        /// </summary>
        public static bool DoublesRows
        {
            get
            {
                if (scope != null)
                {
                    return scope.Doubled && scope.Valid;
                }
                Activation current = Current;
                if (current != null)
                {
                    return current.Doubled;
                }
                // A nested read made while Pending is still computing answers false instead of
                // recursing into Pending again.
                if (asking)
                {
                    return false;
                }
                asking = true;
                try
                {
                    Origin origin = Pending(starting ?? producing ?? Player.m_localPlayer?.m_currentAttack);
                    return origin != null && origin.Doubled;
                }
                finally { asking = false; }
            }
        }

        /// <summary>
        /// Doubling the 0.25 base gives 0.5; a null activation still gets the base.
        /// </summary>
        public static float Increase(Activation a)
        {
            return a != null && a.Doubled ? 0.5f : BaseIncrease;
        }

        /// <summary>
        /// Before release, this predicts whether the attack would spend a ready charge. After
        /// release, it reports whether the attack actually did and whether its activation is still
        /// from the current generation.
        /// </summary>
        public static bool InCharge
        {
            get
            {
                Attack attack = starting ?? producing ?? Player.m_localPlayer?.m_currentAttack;
                if (attack == null)
                {
                    return false;
                }
                if (attacks.TryGetValue(attack, out Origin origin) && origin.Released)
                {
                    return origin.Charge != null && origin.Charge.Valid;
                }
                return state.Ready && Eligible(attack);
            }
        }

        /// <summary>
        /// Negative tunable values clamp to zero, meaning no per-source cooldown.
        /// </summary>
        public static float SourceCooldown => Mathf.Max(0f, Tunables.Of("charge.source-cooldown"));

        /// <summary>
        /// Only Crit has its own knob; every other trigger uses charge.source-cooldown.
        /// </summary>
        private static readonly Dictionary<Trigger, string> sourceKnob =
            new Dictionary<Trigger, string> { { Trigger.Crit, "charge.source-cooldown.crit" } };

        public static float SourceCooldownOf(Trigger t)
        {
            return sourceKnob.TryGetValue(t, out string knob) ? Mathf.Max(0f, Tunables.Of(knob)) : SourceCooldown;
        }

        /// <summary>
        /// The shared cooldown passed to the state, capped by the trigger's own. If Cooldowns.Of
        /// yields 8 and the source cooldown is 3, this returns 3.
        /// </summary>
        private static float SharedFor(Trigger t)
        {
            return Mathf.Min(Cooldowns.Of(Tunables.Of("charge.cooldown"), Subject.PassiveEffect), SourceCooldownOf(t));
        }

        public static float SourceLeft(Trigger t)
        {
            return (float)state.SourceLeft((int)t, Time.timeAsDouble, SourceCooldownOf(t));
        }

        public static string CooldownNote(Trigger t)
        {
            string note = string.Format(L.Id("mastery.charge.cooldown", "({0} s cooldown)"),
                StatText.Num(SourceCooldownOf(t)));
            // Dodge gets a longer note because perfect dodges go through ForceGrant, which passes
            // no cooldown to the state.
            if (t == Trigger.Dodge)
            {
                note = string.Format(L.Id("mastery.charge.cooldown.dodge",
                    "({0} s cooldown; a perfect dodge ignores it and always charges)"), StatText.Num(SourceCooldownOf(t)));
            }
            return note;
        }

        internal static void ResetForTest() { state.Clear(); }
        internal static bool SpendForTest() { return state.Release(true); }

        /// <summary>
        /// Grants only when the player's stats hold a positive ChargeNextAttack value for this
        /// action under the given trigger. TryGrant then applies the shared and per-source
        /// cooldowns and reports whether a charge was stored; only then are the effect and status
        /// shown.
        /// </summary>
        public static void Grant(Trigger trigger, Subjects action)
        {
            Player player = Player.m_localPlayer;
            StatSet stats = Progress.Current?.Stats;
            if (player == null || player.IsDead() || stats == null
                || stats.Get(Stat.ChargeNextAttack, action.On(trigger)) <= 0f)
            {
                return;
            }
            if (state.TryGrant(Time.timeAsDouble, SharedFor(trigger), (int)trigger, SourceCooldownOf(trigger)))
            {
                ChargedAttackFx.Charged(player);
                TimedStatus.Show("ChargedAttack", "Charged attack",
                    "Your next weapon attack is charged: 25% increased damage, more from nodes that work with charged attacks.",
                    "v2:charged", 0f, false, "1", true, false, StatusIcons.Stats(Stat.ChargeNextAttack));

            }
        }

        /// <summary>
        /// Skips the ChargeNextAttack stat check, so deciding whether the trigger qualifies is left
        /// to the caller.
        /// </summary>
        public static void GrantFrom(Trigger trigger)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return;
            }
            if (state.TryGrant(Time.timeAsDouble, SharedFor(trigger), (int)trigger, SourceCooldownOf(trigger)))
            {
                ChargedAttackFx.Charged(player);
                TimedStatus.Show("ChargedAttack", "Charged attack",
                    "Your next weapon attack is charged: 25% increased damage, more from nodes that work with charged attacks.",
                    "v2:charged", 0f, false, "1", true, false, StatusIcons.Stats(Stat.ChargeNextAttack));

            }
        }

        /// <summary>
        /// Diagnostic outcome of the last perfect-dodge attempt.
        /// </summary>
        public static string LastPerfectDodge = "";

        /// <summary>
        /// Needs a dodge event row for ChargeNextAttack but, unlike Grant, does not require its
        /// value to be positive. A false result from ForceGrant is reported as already charged.
        /// </summary>
        public static bool PerfectDodge()
        {
            Player player = Player.m_localPlayer;
            StatSet stats = Progress.Current?.Stats;
            if (player == null || player.IsDead() || stats == null)
            {
                LastPerfectDodge = "no player or stats";
                return false;
            }
            if (!stats.HasEventRow(Stat.ChargeNextAttack, Trigger.Dodge))
            {
                LastPerfectDodge = "no dodge charge row";
                return false;
            }
            bool charged = ForceGrant(Trigger.Dodge);
            LastPerfectDodge = charged ? "charged" : "already charged";
            return charged;
        }

        /// <summary>
        /// state.Force receives only the time and trigger, none of the cooldowns TryGrant takes.
        /// Unlike Grant, it does not check whether the player is dead.
        /// </summary>
        internal static bool ForceGrant(Trigger trigger)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !state.Force(Time.timeAsDouble, (int)trigger))
            {
                return false;
            }
            ChargedAttackFx.Charged(player);
            TimedStatus.Show("ChargedAttack", "Charged attack",
                "Your next weapon attack is charged: 25% increased damage, more from nodes that work with charged attacks.",
                "v2:charged", 0f, false, "1", true, false, StatusIcons.Stats(Stat.ChargeNextAttack));

            return true;
        }

        /// <summary>
        /// Runs once per Attack, at its first OnAttackTrigger. It reuses the Origin from Pending,
        /// so a double rolled earlier by DoublesRows is kept. An ineligible or uncharged attack
        /// still gets an Origin marked Released, so later triggers return early.
        /// </summary>
        private static void Release(Attack attack)
        {
            if (attack?.m_character != Player.m_localPlayer || Player.m_localPlayer == null)
            {
                return;
            }
            Origin origin = Pending(attack) ?? attacks.GetValue(attack, _ => new Origin());
            if (origin.Released)
            {
                return;
            }
            origin.Released = true;
            bool eligible = Eligible(attack);
            bool armed = state.Ready;
            StatSet diag = Progress.Current?.Stats;
            Last = "release " + attack.m_attackAnimation + ": ready " + armed + ", eligible " + eligible
                + ", doubled " + origin.Doubled + " (combat " + WeaponAffixes.For(attack).Combat
                + ", alt " + SecondaryAttacks.Secondary(attack) + ", spend-on-alt "
                + (diag != null && diag.Has(Stat.MasteryCharged1)) + ", alt-leads "
                + (diag != null && diag.Has(Stat.MasteryAlternative2)) + ", spell charge "
                + (diag?.Get(Stat.ChargeApplicability, Subjects.Of(Subject.Spell)) ?? 0f) + ")";
            // state.Release is given the eligibility and returns whether a charge was actually
            // spent; only then does the attack get an Activation.
            if (!state.Release(eligible))
            {
                return;
            }
            origin.Charge = new Activation { Doubled = origin.Doubled };
            TimedStatus.Hide("ChargedAttack");
            // A doubled charge plays the charge and hit effects at the player immediately on
            // release.
            if (origin.Doubled)
            {
                ChargedAttackFx.Charged(Player.m_localPlayer);
                ChargedAttackFx.Hit(Player.m_localPlayer.GetCenterPoint());
            }
            StatSet stats = Progress.Current?.Stats;
            if (stats != null)
            {
                SpellEcho.Released(attack, origin.Charge, stats);
            }
        }

        /// <summary>
        /// Returns the not-yet-released Origin of a local, eligible attack while a charge is ready,
        /// creating it on demand. It rolls the double chance exactly once, guarded by Rolled; any
        /// other case gives null.
        /// </summary>
        private static Origin Pending(Attack attack)
        {
            if (attack == null || attack.m_character == null || attack.m_character != Player.m_localPlayer
                || !state.Ready || !Eligible(attack))
            {
                return null;
            }
            Origin origin = attacks.GetValue(attack, _ => new Origin());
            if (origin.Released)
            {
                return null;
            }
            if (!origin.Rolled)
            {
                origin.Rolled = true;
                origin.Doubled = RollDouble(attack);
            }
            return origin;
        }

        private static bool RollDouble(Attack attack)
        {
            StatSet stats = Progress.Current?.Stats;
            if (stats == null)
            {
                return false;
            }
            // The chance is read for the weapon's fighting subjects plus ChargedAttack. With a
            // chance of 0.3, a Random.value below 0.3 doubles, about three times in ten; zero or
            // less never doubles.
            Subjects subjects = Subjects.Fighting(WeaponAffixes.For(attack));
            subjects.Add(Subject.ChargedAttack);
            float chance = stats.Get(Stat.ChargedEffectDoubleChance, subjects);
            return chance > 0f && UnityEngine.Random.value < chance;
        }

        private static bool Eligible(Attack attack)
        {
            if (attack == null)
            {
                return false;
            }
            WeaponProfile weapon = WeaponAffixes.For(attack);
            StatSet stats = Progress.Current?.Stats;
            // Melee and ranged always qualify; spells qualify only when a ChargeApplicability
            // value for spells is positive.
            bool eligible = weapon.Combat == CombatCategory.Melee
                || weapon.Combat == CombatCategory.Ranged
                || (weapon.Combat == CombatCategory.Spell && stats != null && stats.Get(
                    Stat.ChargeApplicability, Subjects.Of(Subject.Spell)) > 0f);
            bool alt = SecondaryAttacks.Secondary(attack);
            // Mastery rows redirect spending. MasteryCharged1 excludes primary attacks, so only
            // alternative ones spend, while MasteryAlternative2 excludes alternative attacks;
            // holding both makes nothing eligible.
            if (stats != null
                && ((stats.Has(Stat.MasteryCharged1) && !alt) || (stats.Has(Stat.MasteryAlternative2) && alt)))
            {
                eligible = false;
            }
            return eligible;
        }

        public static bool ValidTarget(Character target, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Dodge invincibility only excludes a target when the hit can be dodged. After all
            // checks pass, the hit must still deal harm as measured by Combat.Thorns.Hurtful.
            if (player != null && target != null && target != player && !target.IsDead() && !target.IsTamed()
                && !target.IsTeleporting() && !target.InCutscene() && !target.IsDebugFlying()
                && (!hit.m_dodgeable || !target.IsDodgeInvincible())
                && Combat.PvpOk(target, player) && BaseAI.IsEnemy(player, target))
            {
                return Combat.Thorns.Hurtful(hit) > 0f;
            }
            return false;
        }

        public static bool IsSplash(HitData hit)
        {
            return hit != null && splash.TryGetValue(hit, out _);
        }

        /// <summary>
        /// Weapon hits on valid targets feed the Hit trigger. A hit that carries an Activation then
        /// resolves it, so a charge's heal and splash happen on its first valid hit only, even
        /// across many hits of one swing.
        /// </summary>
        public static void OnHit(Character target, HitData hit, StatSet stats)
        {
            bool attack = CriticalHits.SourceOf(hit) == HitSource.Attack;
            Activation origin = CriticalHits.ChargeOf(hit);
            // Hits from other sources still proceed when they carry a charge Activation.
            if ((!attack && origin == null) || !ValidTarget(target, hit))
            {
                return;
            }
            if (attack)
            {
                Subjects hitSubjects = Subjects.Of(Subject.Attack);
                if (CriticalHits.IsAlternative(hit))
                {
                    hitSubjects.Add(Subject.AltAttack);
                }
                Grant(Trigger.Hit, hitSubjects);
            }
            if (origin == null || origin.Resolved)
            {
                return;
            }
            origin.Resolved = true;
            // A zero hit point is treated as unset, so the effect falls back to the target's
            // centre.
            ChargedAttackFx.Hit(hit.m_point != Vector3.zero ? hit.m_point : target.GetCenterPoint());
            Player wearer = Player.m_localPlayer;
            Subjects healMatch = Subjects.Of(Subject.OfHealth, Subject.ChargedAttack)
                .Require(Subject.ChargedAttack, Subject.None);
            Subjects wearerHit = healMatch.On(Trigger.Hit);
            float restore = stats.Get(Stat.Restore, wearerHit);
            if (restore > 0f)
            {
                wearer.Heal(restore);
            }
            float echo = stats.Get(Stat.ChargedSplash, Subjects.Of(Subject.ChargedAttack).Slotted());
            if (echo <= 0f)
            {
                return;
            }
            // The radius scales with area: a 4 m splash.radius with AreaPct 0.5 gives 6 m, and an
            // AreaPct of -1 or below collapses it to 0.
            float radius = Tunables.Of("splash.radius")
                * Mathf.Max(0f, 1f + stats.Get(Stat.AreaPct));
            var victims = new List<Character>();
            AreaReach.InRange(target.GetCenterPoint(), radius, victims);
            foreach (Character other in victims)
            {
                if (other == target || !ValidTarget(other, hit))
                {
                    continue;
                }
                // Each other valid enemy nearby gets a new hit from the wearer, copying the
                // original damage scaled by echo.
                HitData split = new HitData
                {
                    m_point = other.GetCenterPoint(),
                    m_damage = hit.m_damage,
                    m_dodgeable = true,
                    m_blockable = true,
                    m_backstabBonus = 1f
                };
                split.m_damage.Modify(echo);
                split.SetAttacker(wearer);
                Combat.Echo.Mark(split);
                // Registering the split hit under the originating activation is what IsSplash
                // checks.
                splash.Add(split, origin);
                other.Damage(split);
            }
        }

        /// <summary>
        /// A perfect dodge is detected when the game flag m_beenHitWhileDodging flips from false to
        /// true during this RPC on the local player. If the flag was already set, a further hit in
        /// the same dodge is not counted.
        /// </summary>
        [HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
        private static class PerfectDodgeHit
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = __instance == Player.m_localPlayer && !__instance.m_beenHitWhileDodging;
            }

            private static void Postfix(Player __instance, bool __state)
            {
                if (__state)
                {
                    if (__instance.m_beenHitWhileDodging)
                    {
                        PerfectDodge();
                    }
                    else
                    {
                        LastPerfectDodge = "the game did not count it (not owner)";
                    }
                }
            }
        }

        /// <summary>
        /// Priority First, so the attack's stale Origin is dropped and starting is set before other
        /// prefixes run. The finalizer restores the previous value even if Start throws.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Start
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance, out Attack __state)
            {
                attacks.Remove(__instance);
                __state = starting;
                starting = __instance;
            }

            private static void Finalizer(Attack __state)
            {
                starting = __state;
            }
        }

        /// <summary>
        /// Release runs before producing is set. The previous value is saved for the finalizer, so
        /// nested triggers unwind correctly.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class ReleaseAttack
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance, out Attack __state)
            {
                __state = producing;
                Release(__instance);
                producing = __instance;
            }

            private static void Finalizer(Attack __state)
            {
                producing = __state;
            }
        }

        /// <summary>
        /// Marks the attack during projectile bursts, so Current and DoublesRows find its
        /// Activation while projectiles are created.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Burst
        {
            private static void Prefix(Attack __instance, out Attack __state)
            {
                __state = producing;
                producing = __instance;
            }

            private static void Finalizer(Attack __state)
            {
                producing = __state;
            }
        }

        /// <summary>
        /// Incrementing generation invalidates all outstanding Activations, including carried ones
        /// and those held in the weak tables. The thread-static fields are cleared only on the
        /// calling thread.
        /// </summary>
        private static void Reset()
        {
            generation++;
            state.Clear();
            TimedStatus.Hide("ChargedAttack");
            producing = null;
            starting = null;
            scope = null;
            carried = null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Reset();
                }
            }
        }

        /// <summary>
        /// A prefix, so the charge is cleared before the death itself is processed.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Death
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    Reset();
                }
            }
        }

        /// <summary>
        /// Leaving a session clears the charge regardless of which player is involved.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            private static void Prefix()
            {
                Reset();
            }
        }
    }
}
