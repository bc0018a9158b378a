/*
 * Keeps one crit record, a Budget, for each hit, projectile and area blast, held in weak tables
 * keyed by the game object, so the crit profile set when an attack starts reaches every hit it
 * later produces. Harmony patches on Projectile.Setup and Aoe.Setup copy the launching hit's
 * budget onto the shot or blast. Patches on OnHit and SpawnOnHit set the thread-static currentShot
 * while that object deals damage, and restore it afterwards. A hit with no budget of its own falls
 * back to currentShot, then to the global context. Apply rolls a hit's crit on impact from the
 * chance given by Weapon and scales its damage through Bonus and Scale. Pass, Relay and Stamp
 * remake a share of a hit as extra hits that share one relay roll.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Every member is static. All state lives in the weak tables and the thread-static fields, and
    /// each object can be cleared or overwritten with a fresh Budget at any time.
    /// </summary>
    public static class CriticalHits
    {
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so an entry goes away with its HitData and
        /// nothing has to prune it. Add throws on a key that is already present, which is why every
        /// writer below removes the key first.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Budget> hits =
            new ConditionalWeakTable<HitData, Budget>();

        // One shot spawns many hits (Multiple Shots); each of them should
        // carry the one crit decision its shot made.
        private static readonly ConditionalWeakTable<Projectile, Budget> shots =
            new ConditionalWeakTable<Projectile, Budget>();

        // Separate overlapping blasts must keep separate crit budgets.
        private static readonly ConditionalWeakTable<Aoe, Budget> blasts =
            new ConditionalWeakTable<Aoe, Budget>();

        /// <summary>
        /// The budget of the projectile or blast whose OnHit is running on this thread. Prefixes
        /// set it, and finalizers restore the earlier value, so nested OnHit calls unwind
        /// correctly. Hits with no budget read their profile from it.
        /// </summary>
        [ThreadStatic] private static Budget currentShot;

        // The shot whose SpawnOnHit is running, and its budget, so the
        // projectiles it spawns carry its crit decision.
        [ThreadStatic] private static Budget spawning;
        /// <summary>
        /// Set for every SpawnOnHit call, even when that projectile has no budget. Projectile_Setup
        /// passes it to Gems.GemHits.CarryOn.
        /// </summary>
        [ThreadStatic] private static Projectile spawningShot;

        /// <summary>
        /// Null until Bind runs. While it is null, Ceiling reports 1, so no cap applies.
        /// </summary>
        public static ConfigEntry<float> Cap;

        // Valheim's neutral critical multiplier. A critical deals 50% extra.
        public const float BaseMultiplier = 1.5f;

        /// <summary>
        /// The chance from the last Apply call, before the roll. -1 until Apply has run.
        /// </summary>
        internal static float LastChance = -1f;
        /// <summary>
        /// Written only when Apply lands a crit, so it keeps the last crit's multiplier through
        /// later misses.
        /// </summary>
        internal static float LastMultiplier = -1f;
        /// <summary>
        /// The chance Pass computed for the last relay it rolled.
        /// </summary>
        internal static float LastRelayChance = 0f;
        /// <summary>
        /// Negative means no override. Zero or more replaces the computed relay chance in Pass's
        /// roll.
        /// </summary>
        internal static float TestRelayChance = -1f;

        /// <summary>
        /// One record per hit, shot or blast. It holds the attack profile a hit inherits and, once
        /// rolled, the crit verdict and the factors that verdict applied.
        /// </summary>
        internal class Budget
        {
            /// <summary>
            /// The hit's outgoing damage multiplier. DamageFactor takes it with the crit bonus, and
            /// Scale divides it back out for any positive value.
            /// </summary>
            public float Mult;
            /// <summary>
            /// Once true, Apply and Pass skip the roll. This flag is what limits a record to one
            /// roll, and copies made while it is set carry it with them.
            /// </summary>
            public bool Rolled;
            public bool Crit;        // the dice came up against this hit
            /// <summary>
            /// Stored by Apply even when the roll misses, so RollOf can report the odds the hit
            /// had.
            /// </summary>
            public float Chance;
            public WeaponProfile Weapon;
            /// <summary>
            /// When false, Apply gives the hit the weapon's own stagger roll and stagger scaling.
            /// Remember, NoteLayers, NoCrit and TestMarkCrit always set it true. A blast with no
            /// source budget gets false.
            /// </summary>
            public bool SourceStagger;
            public bool Secondary;
            public bool Projectile;
            /// <summary>
            /// One layer sum per damage type, in DamageModel.All order. Relay.Add reads the first
            /// eight, and NoteLayers derives Mult from index 0.
            /// </summary>
            public float[] Sums;
            /// <summary>
            /// Stays 1 on a miss, and also under CritNoBonus, where DamageFactor returns 1.
            /// </summary>
            public float CritFactor = 1f; // multiplier applied to the damage
            /// <summary>
            /// Equals Scale(1, bonus), that is 1.5 plus the bonus floored at 0. For example, a
            /// bonus of 0.3 gives 1.8.
            /// </summary>
            public float CritMultiplier = 1f;
            // the crit multiplier this hit would carry if its dice came up.
            public float Potential = 1f;
            /// <summary>
            /// The projectile damage factor. Aoe_Setup reuses it, so a blast from a shot scales by
            /// the same amount.
            /// </summary>
            public float ProjectileFactor = 1f;
            /// <summary>
            /// The attack id. AttackOf reports it only for budgets whose Source is Attack, while
            /// ActionOf reports any nonzero value.
            /// </summary>
            public int AttackId;
            /// <summary>
            /// Zero means unknown. Readers then fall back to currentShot and then to Blows.Current.
            /// </summary>
            public int BlowId;
            /// <summary>
            /// Null means unknown. OriginOf then falls back to the current shot, then the
            /// attacker's position, then the hit point.
            /// </summary>
            public Vector3? Origin;
            public ChargedAttacks.Activation Charge;
            public HitSource Source;
            public HitTag Tags;
            /// <summary>
            /// The gem scope the hit was made under. NoCrit and Remember store
            /// Gems.GemScope.Current, and a thorns reflection stores -1.
            /// </summary>
            public int Gem;

            // Layer arrays must be copied whenever their budget is copied,
            // so copies never share them.
            public Budget MemberwiseCloneBudget()
            {
                // MemberwiseClone copies field by field, so Weapon and Charge are the same values
                // in both copies. Only Sums is cloned, so when LayerBlast, Pass or Relay.Add
                // layers one copy, the other is untouched.
                var clone = (Budget)MemberwiseClone();
                if (Sums != null) clone.Sums = (float[])Sums.Clone();
                return clone;
            }
        }

        /// <summary>
        /// Attaches per-type layer sums to a hit. A hit without a budget gets one with Mult = 1 +
        /// sums[0]; for example, sums[0] = 0.4 gives Mult 1.4. An existing budget keeps its Mult,
        /// and only its Sums reference is replaced.
        /// </summary>
        public static void NoteLayers(HitData hit, float[] sums)
        {
            // A null hit or null sums leaves everything unchanged.
            if (hit == null || sums == null) return;
            var b = hits.GetValue(hit, _ =>
                new Budget { Mult = 1f + sums[0], SourceStagger = true, Gem = Gems.GemScope.Current });
            b.Sums = sums;
        }

        // A hit without layer sums of its own reads the current shot's.
        public static bool Layers(HitData hit, out float[] sums)
        {
            sums = null;
            Budget b = null;
            if (hit != null) hits.TryGetValue(hit, out b);
            // The fallback applies when the hit has no budget and also when its budget has no
            // sums.
            if (b == null || b.Sums == null) b = currentShot;
            if (b == null || b.Sums == null) return false;
            sums = b.Sums;
            return true;
        }

        /// <summary>
        /// Adds a percentage increase to a blast's damage. A zero add changes nothing.
        /// </summary>
        public static void LayerBlast(Aoe aoe, float add)
        {
            // Null blasts and a zero add return before any lookup.
            if (aoe == null || add == 0f) return;
            // A blast with layer sums folds the add into its layers through DamageModel.Layer,
            // which also returns the new sums. Otherwise the damage is scaled flat: add 0.25 gives
            // ×1.25, and add -1.5 floors to ×0.
            Budget b;
            if (blasts.TryGetValue(aoe, out b) && b.Sums != null)
            {
                // Layer works on a local copy by ref, and the result is written back into
                // aoe.m_damage.
                var dmg = aoe.m_damage;
                b.Sums = DamageModel.Layer(ref dmg, b.Sums, add);
                aoe.m_damage = dmg;
                return;
            }
            aoe.m_damage.Modify(Mathf.Max(0f, 1f + add));
        }

        /// <summary>
        /// Reports the weapon, sums and attack id recorded for a projectile. It returns false with
        /// default outputs when the projectile was never tracked.
        /// </summary>
        public static bool Shot(Projectile p, out WeaponProfile weapon,
            out float[] sums, out int attackId)
        {
            weapon = default;
            sums = null;
            attackId = 0;
            Budget b;
            // Untracked projectiles do not fall back to currentShot.
            if (p == null || !shots.TryGetValue(p, out b)) return false;
            weapon = b.Weapon;
            sums = b.Sums;
            attackId = b.AttackId;
            return true;
        }

        /// <summary>
        /// Gives a child hit a fresh budget holding the parent projectile's profile. Rolled, Crit,
        /// Chance and CritFactor are left at their defaults, so Apply rolls the child itself. Sums
        /// is the parent's array reference, not a copy.
        /// </summary>
        public static void Inherit(Projectile parent, HitData child)
        {
            Budget b;
            // Nothing happens unless the parent projectile is tracked.
            if (parent == null || child == null || !shots.TryGetValue(parent, out b)) return;

            // Any record the child already had is discarded, because Add would throw on an
            // existing key.
            hits.Remove(child);
            hits.Add(child, new Budget
            {
                Mult = b.Mult,
                Weapon = b.Weapon,
                SourceStagger = b.SourceStagger,
                Secondary = b.Secondary,
                Projectile = b.Projectile,
                ProjectileFactor = b.ProjectileFactor,
                Sums = b.Sums,
                AttackId = b.AttackId,
                BlowId = b.BlowId,
                Source = b.Source,
                Origin = b.Origin,
                Charge = b.Charge,
                Tags = b.Tags,
                Gem = b.Gem,
            });
        }

        /// <summary>
        /// Unlike Inherit, this copies the whole record, verdict included. A copy of a rolled
        /// budget is already Rolled, so Apply will not roll the target again.
        /// </summary>
        public static void CopyBudget(HitData from, HitData to)
        {
            Budget b;
            if (from == null || to == null || !hits.TryGetValue(from, out b)) return;

            // The clone gets its own Sums array, so later layering on either hit stays separate.
            var copy = b.MemberwiseCloneBudget();
            hits.Remove(to);
            hits.Add(to, copy);
        }

        /// <summary>
        /// Only adds tags to an existing budget. A hit without one is left alone and does not fall
        /// back to currentShot.
        /// </summary>
        public static void AddTags(HitData hit, HitTag tags)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b)) b.Tags |= tags;
        }

        /// <summary>
        /// Tags are ORed in, so a tag once set on a shot stays for the shot's life.
        /// </summary>
        public static void TagShot(Projectile p, HitTag t)
        {
            Budget b;
            if (p != null && shots.TryGetValue(p, out b)) b.Tags |= t;
        }

        /// <summary>
        /// HitTag.None when the projectile has no budget.
        /// </summary>
        public static HitTag ShotTags(Projectile p)
        {
            Budget b;
            return p != null && shots.TryGetValue(p, out b) ? b.Tags : HitTag.None;
        }

        /// <summary>
        /// HitTag.None when the blast has no budget.
        /// </summary>
        public static HitTag BlastTags(Aoe a)
        {
            Budget b;
            return a != null && blasts.TryGetValue(a, out b) ? b.Tags : HitTag.None;
        }

        /// <summary>
        /// Same as TagShot, for blasts set up by Aoe_Setup_Weapon.
        /// </summary>
        public static void TagBlast(Aoe a, HitTag t)
        {
            Budget b;
            if (a != null && blasts.TryGetValue(a, out b)) b.Tags |= t;
        }

        /// <summary>
        /// Untracked projectiles report the gem scope that is current at the time of the call.
        /// </summary>
        public static int GemOfShot(Projectile p)
        {
            Budget b;
            return p != null && shots.TryGetValue(p, out b) ? b.Gem : Gems.GemScope.Current;
        }

        /// <summary>
        /// Does nothing for hits without a budget.
        /// </summary>
        public static void SetGem(HitData hit, int ctx)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b)) b.Gem = ctx;
        }

        /// <summary>
        /// Zero unless the source is Attack. For example, a budget with Source Secondary and
        /// AttackId 7 returns 0.
        /// </summary>
        public static int AttackOf(HitData hit)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b))
                return b.Source == HitSource.Attack ? b.AttackId : 0;
            // The budget's answer wins even when it is 0, and currentShot is read only for hits
            // without a budget.
            return currentShot != null && currentShot.Source == HitSource.Attack
                ? currentShot.AttackId : 0;
        }

        /// <summary>
        /// With no budget and no current shot, the hit counts as Secondary.
        /// </summary>
        public static HitSource SourceOf(HitData hit)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b)) return b.Source;
            return currentShot != null ? currentShot.Source : HitSource.Secondary;
        }

        // A hit that must not roll a crit of its own.
        public static void NoCrit(HitData hit)
        {
            // Replaces any existing record with one that is already Rolled, so Apply returns
            // before rolling. It keeps only the listed kinds of tag from the current context and
            // always adds Created.
            if (hit == null) return;
            hits.Remove(hit);
            hits.Add(hit, new Budget { Mult = 1f, Rolled = true, SourceStagger = true,
                Source = HitSource.Secondary,
                Tags = HitContext.Current & (HitTag.Slam | HitTag.Aftershock | HitTag.Area | HitTag.Spore
                    | HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Blast
                    | HitTag.FirstLoadedShot | HitTag.LastLoadedShot | HitTag.Finisher | HitTag.Spectral | HitTag.LivingSteel
                    | HitTag.Echo | HitTag.Mine | HitTag.ChainSecond | HitTag.AmmoSwitched | HitTag.AmmoRepeated
                    | HitTag.Resonance | HitTag.Gem | HitTag.SpectralArcher | HitTag.Channelled | HitTag.Wave
                    | HitTag.SpellGem | HitTag.Triggered | HitTag.Smite | HitTag.Raven | HitTag.Ethereal | HitTag.Reflected)
                    | HitTag.Created,
                Gem = Gems.GemScope.Current });
        }

        /// <summary>
        /// Fallback order is the hit's budget, then the current shot, then the active gem scope.
        /// </summary>
        public static int GemOf(HitData hit)
        {
            Budget b;
            if (hit == null || !hits.TryGetValue(hit, out b))
                return currentShot != null ? currentShot.Gem : Gems.GemScope.Current;
            return b.Gem;
        }

        /// <summary>
        /// Fallback order is the hit's budget, then the current shot's tags, then
        /// HitContext.Current.
        /// </summary>
        public static HitTag TagsOf(HitData hit)
        {
            Budget b;
            if (hit == null || !hits.TryGetValue(hit, out b))
                return currentShot != null ? currentShot.Tags : HitContext.Current;
            return b.Tags;
        }

        /// <summary>
        /// default(WeaponProfile) when neither the hit nor a current shot has a budget.
        /// </summary>
        public static WeaponProfile WeaponOf(HitData hit)
        {
            Budget b;
            if (hit == null || !hits.TryGetValue(hit, out b))
                return currentShot != null ? currentShot.Weapon : default(WeaponProfile);
            return b.Weapon;
        }

        /// <summary>
        /// False when nothing is tracked.
        /// </summary>
        public static bool IsProjectile(HitData hit)
        {
            Budget b;
            if (hit == null || !hits.TryGetValue(hit, out b))
                return currentShot != null && currentShot.Projectile;
            return b.Projectile;
        }

        /// <summary>
        /// Unlike AttackOf, this ignores Source and skips currentShot. A zero or missing id falls
        /// back to Series.CurrentAttack.
        /// </summary>
        public static int ActionOf(HitData hit)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b) && b.AttackId != 0) return b.AttackId;
            return Series.CurrentAttack;
        }

        /// <summary>
        /// Three steps: the hit's nonzero BlowId, then the current shot's nonzero BlowId, then
        /// Blows.Current.
        /// </summary>
        public static int BlowOf(HitData hit)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b) && b.BlowId != 0) return b.BlowId;
            return currentShot != null && currentShot.BlowId != 0 ? currentShot.BlowId : Blows.Current;
        }

        /// <summary>
        /// Reports the Secondary flag, from the hit's budget or else the current shot.
        /// </summary>
        public static bool IsAlternative(HitData hit)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b)) return b.Secondary;
            return currentShot != null && currentShot.Secondary;
        }

        /// <summary>
        /// A hit with a budget uses that budget's Charge even when it is null, and does not fall
        /// through to currentShot. Valid then drops charges that are no longer valid.
        /// </summary>
        public static ChargedAttacks.Activation ChargeOf(HitData hit)
        {
            Budget b;
            return Valid((hit != null && hits.TryGetValue(hit, out b)) ? b.Charge : currentShot?.Charge);
        }

        /// <summary>
        /// Null when the activation is missing or no longer valid.
        /// </summary>
        private static ChargedAttacks.Activation Valid(ChargedAttacks.Activation charge)
            => charge != null && charge.Valid ? charge : null;

        /// <summary>
        /// A stored origin wins. Otherwise the current shot's origin, then the attacker's position,
        /// then the hit point, and Vector3.zero only for a null hit.
        /// </summary>
        public static Vector3 OriginOf(HitData hit)
        {
            Budget b;
            if (hit != null && hits.TryGetValue(hit, out b) && b.Origin.HasValue)
                return b.Origin.Value;
            if (currentShot != null && currentShot.Origin.HasValue)
                return currentShot.Origin.Value;
            var a = hit != null ? hit.GetAttacker() : null;
            return a != null ? a.transform.position : (hit != null ? hit.m_point : Vector3.zero);
        }

        /// <summary>
        /// Adds the chances and floors the sum at 0, with no upper clamp. Example: 0.1 + 0.05, plus
        /// an execute chance of 0.2 on a low-health target, gives 0.35. The callers shown pass 0
        /// for gathering and execute.
        /// </summary>
        public static float Chance(float ordinary, float gathering, float execute,
            bool lowHealth)
            => Mathf.Max(0f, ordinary + gathering + (lowHealth ? execute : 0f));

        // The highest chance the clamp allows: 1 when no cap is configured.
        public static float Ceiling
            => Cap == null ? 1f : Mathf.Clamp01(Cap.Value);

        /// <summary>
        /// The entry's range is 0.05 to 1. The default of 1 means Ceiling applies no cap.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Cap = RuntimeSettings.Bind(config, "7. Enemy difficulty",
                "Maximum critical chance", 1f,
                new ConfigDescription(
                    "The highest critical strike chance a weapon can reach, whatever the tree adds. 1 is "
                        + "no ceiling.\n"
                        + "Какого шанса крита оружие не перешагнёт, сколько бы дерево ни добавило. 1 - "
                        + "потолка нет.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
        }

        /// <summary>
        /// These overloads fill in secondary = false, hit = null and action = null in turn.
        /// </summary>
        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra)
            => Weapon(p, s, extra, false);

        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra, bool secondary)
            => Weapon(p, s, extra, secondary, null);

        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra, bool secondary,
            HitData hit)
            => Weapon(p, s, extra, secondary, hit, null);

        // What the attack is, when the blow it lands with is not yet in
        // HitContext.
        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra, bool secondary,
            HitData hit, Subjects? action)
        {
            // A gem blow, marked by HitTag.Gem on the hit or on the current context, takes its
            // crit weapon from p.CritFrom instead of the equipped gear.
            bool gem = GemBlow(hit);
            var weapon = gem ? p.CritFrom : GearEvaluator.CritWeapon(s);
            // -1 means the weapon has no rolled crit chance of its own, so the base chance from
            // CritBase is used instead.
            float item = weapon != null ? ItemBaseRolls.CritChance(weapon) : -1f;
            float baseChance = (gem && weapon != null)
                ? CritBase.Of(WeaponAffixes.For(weapon, false, false)) : CritBase.Of(p);
            // The basis is the item's rolled chance, or the base chance, plus the weapon's flat
            // crit.
            float basis = ((item >= 0f) ? item : baseChance)
                + GearEvaluator.CritFlatOf(weapon);
            // The item's own basis scaling; the tree's modifiers below stay
            // additive on top.
            basis *= GearEvaluator.CritBasisOf(weapon);
            // Without stats, the basis is returned as is, without the Ceiling clamp.
            if (s == null) return basis;
            var fighting = Subjects.Fighting(p);
            // Increases come from the fighting subjects' slots and from unscoped entries.
            float inc = s.Alt(Stat.CritChance, Form.Inc, fighting.Slotted())
                + s.Alt(Stat.CritChance, Form.Inc, Subjects.None);
            float flat = s.Total(Stat.CritChance)
                + s.Total(Stat.CritChance, Subjects.Fighting(p).Slotted());
            // Extra target subjects add their own increased and flat crit.
            if (!extra.Empty) { inc += s.Alt(Stat.CritChance, Form.Inc, extra.Slotted()); flat += s.Total(Stat.CritChance, extra.Slotted()); }
            // With a hit or an action, the remaining context subjects add their stats too.
            // HitContext.Except takes out the subjects already counted above so they do not count
            // twice.
            if (hit != null || action != null)
            {
                var ctx = hit != null ? HitContext.Of(hit) : action.Value;
                ctx.AddAll(extra);
                var rest = HitContext.Except(ctx, fighting.Slotted(), Subjects.Fighting(p).Slotted(), extra.Slotted());
                inc += s.Alt(Stat.CritChance, Form.Inc, rest);
                flat += s.Total(Stat.CritChance, rest);
            }
            // The scope for the multiplicative ("more") part takes in every subject at once: the
            // fighting ones, the extra targets, and the hit's or action's context.
            var scope = fighting;
            scope.AddAll(extra);
            if (hit != null) scope.AddAll(HitContext.Of(hit));
            else if (action != null) scope.AddAll(action.Value);
            // Example: basis 0.05, flat 0.02, inc 0.5 and more 1.2 give 0.07 × 1.5 × 1.2 = 0.126
            // under a ceiling of 1.
            return ChanceFromBase(basis, flat, inc, s.MulOf(Stat.CritChance, scope), Ceiling);
        }

        // Clamped to 0..cap (1 = uncapped); a negative total clamps to 0.
        public static float ChanceFromBase(float basis, float flat, float increased, float more,
            float ceiling)
            => Mathf.Clamp((basis + flat) * Mathf.Max(0f, 1f + increased) * more, 0f, ceiling);

        /// <summary>
        /// For the last loaded crossbow shot with a nonzero increased crit-damage stat, the bonus
        /// becomes the difference between CritDamagePct applied to a 0.5 base and that base. Every
        /// other case returns ordinaryBonus unchanged.
        /// </summary>
        public static float MagazineCritBonus(StatSet stats, Subjects context,
            float ordinaryBonus)
        {
            if (stats == null || !context.Fits(Subject.Crossbows)
                || !context.Fits(Subject.LastLoadedShot)
                || stats.Alt(Stat.CritDamagePct, Form.Inc, context.Require(Subject.LastLoadedShot, Subject.None).Slotted()) == 0f) return ordinaryBonus;
            return stats.Apply(Stat.CritDamagePct, (1.5f - 1f), context) - (1.5f - 1f);
        }

        /// <summary>
        /// The crit damage added on top of the 1.5 base: the general stat, the target-scoped stat,
        /// the weapon-specific affix and the context-scoped stat. Without stats it is 0.
        /// </summary>
        public static float Bonus(WeaponProfile weapon, StatSet s, Subjects targets,
            bool secondary, Subjects ctx)
        {
            if (s == null) return 0f;
            // The context part leaves out the fighting, target and AltAttack subjects, which are
            // counted on their own lines or not at all.
            var alt = s.Get(Stat.CritDamagePct, HitContext.Except(ctx, Subjects.Fighting(weapon).Slotted(), targets.Slotted(), Subjects.Of(Subject.AltAttack).Slotted()));
            var more = s.Get(Stat.CritDamagePct) + s.Get(Stat.CritDamagePct, targets.Slotted())
                + WeaponAffixes.Specific(weapon, s, 1) + alt;
            return MagazineCritBonus(s, ctx, more);
        }

        /// <summary>
        /// Under CritNoBonus the hit still counts as a crit, but its damage is unchanged.
        /// </summary>
        public static float DamageFactor(bool noExtra, float originalMult, float bonus)
            => noExtra ? 1f : Scale(originalMult, bonus);

        /// <summary>
        /// For a positive mult, the mult cancels and the result is max(1.5 + bonus, 0). For
        /// example, bonus 0.3 gives 1.8 and bonus -2 gives 0. A mult of zero or less gives 1.
        /// </summary>
        public static float Scale(float originalMult, float bonus)
        {
            float m = Mathf.Max(originalMult, 0f);
            return m > 0f ? Mathf.Max(originalMult * (BaseMultiplier + bonus), 0f) / m : 1f;
        }

        /// <summary>
        /// Captures a fresh budget for a hit at swing time: weapon, attack, blow, charge, origin,
        /// tags and gem. hit must not be null, since the table rejects null keys.
        /// </summary>
        public static void Remember(HitData hit, float mult, bool rolled)
        {
            // A foreign weapon carries no charged activation.
            bool foreign = WeaponAffixes.Foreign(Player.m_localPlayer);
            hits.Remove(hit);
            hits.Add(hit, new Budget
            {
                Mult = mult,
                Rolled = rolled,
                // The weapon the hit was swung with.
                Weapon = WeaponAffixes.Creation(Player.m_localPlayer,
                    hit.m_skill, hit.m_ranged),
                SourceStagger = true,
                Secondary = SecondaryAttacks.IsCurrent(Player.m_localPlayer),
                Projectile = hit.m_ranged,
                ProjectileFactor = ProjectileMods.DamageFactor(hit.m_ranged, Progress.Current?.Stats),
                AttackId = HitContext.ActionOverride != 0 ? HitContext.ActionOverride : Series.CurrentAttack,
                BlowId = Blows.Current,
                Charge = foreign ? null : ChargedAttacks.Current,
                // The blow's from where the player stood swinging.
                Origin = Player.m_localPlayer != null
                    ? (Vector3?)Player.m_localPlayer.transform.position : null,
                Tags = HitContext.Current,
                Gem = Gems.GemScope.Current,
            });
            // Recorded once the budget has its weapon and tags.
            Budget b;
            // The source depends on the stored weapon and tags, so it is set only after the budget
            // exists.
            if (hits.TryGetValue(hit, out b)) b.Source = HitContext.SourceOf(b.Weapon, b.Tags);
        }

        /// <summary>
        /// Tags come from the hit's budget, its fallbacks, or the current context.
        /// </summary>
        private static bool GemBlow(HitData hit)
            => ((hit != null ? TagsOf(hit) : HitContext.Current) & HitTag.Gem) != 0;

        /// <summary>
        /// Marks a hit as already critted at the 1.5 multiplier. Being Rolled, it makes Apply skip
        /// the hit.
        /// </summary>
        internal static void TestMarkCrit(HitData hit)
        {
            hits.Remove(hit);
            hits.Add(hit, new Budget { Mult = 1f, Rolled = true, Crit = true,
                CritMultiplier = BaseMultiplier, SourceStagger = true });
        }

        /// <summary>
        /// Rolls a hit's crit at most once. On a hit it scales the damage, records the verdict in
        /// the budget and fires the crit events. Each null argument and each dead victim returns at
        /// once.
        /// </summary>
        public static void Apply(Character victim, HitData hit, StatSet s)
        {
            if (victim == null || victim.IsDead() || hit == null || s == null) return;
            // Phantom Strike's re-made blow keeps its source's crit verdict.
            if (Phantoms.Is(hit)) return;

            // A thorns reflection is its own blow: the current shot's profile
            // must not carry onto it.
            if (Combat.Thorns.IsHit(hit) && !hits.TryGetValue(hit, out _))
                hits.Add(hit, new Budget { Mult = 1f, SourceStagger = true, Gem = -1 });

            // GetValue runs its factory only for hits without a budget, so a record from Remember,
            // Inherit or Stamp is kept as it is.
            var b = hits.GetValue(hit, _ =>
                // A hit without a budget takes the current shot's profile.
                new Budget
                {
                    Mult = currentShot != null ? currentShot.Mult
                        : Effects.ContextOutgoingMult(hit.m_skill, hit, s, Player.m_localPlayer),
                    Weapon = currentShot?.Weapon
                        ?? (hit.m_skill != default(Skills.SkillType) ? WeaponAffixes.Creation(Player.m_localPlayer,
                            hit.m_skill, hit.m_ranged) : default(WeaponProfile)),
                    SourceStagger = currentShot == null || currentShot.SourceStagger,
                    Secondary = currentShot != null && currentShot.Secondary,
                    Projectile = currentShot != null ? currentShot.Projectile : hit.m_ranged,
                    ProjectileFactor = currentShot != null ? currentShot.ProjectileFactor : 1f,
                    Sums = currentShot?.Sums,
                    AttackId = currentShot != null ? currentShot.AttackId : 0,
                    BlowId = currentShot != null && currentShot.BlowId != 0 ? currentShot.BlowId : Blows.Current,
                    Source = currentShot != null ? currentShot.Source : HitSource.Attack,
                    Origin = currentShot?.Origin,
                    Charge = currentShot?.Charge,
                    Tags = currentShot != null ? currentShot.Tags : HitContext.Current,
                    Gem = currentShot != null ? currentShot.Gem : Gems.GemScope.Current,
                });
            // Apply rolls a budget only once. A record that is already rolled, such as a copy,
            // keeps the verdict it carries.
            if (b.Rolled) return;
            b.Rolled = true;

            // Any chop or pickaxe damage counts the hit as against a resource.
            bool mining = hit.m_damage.m_chop > 0f || hit.m_damage.m_pickaxe > 0f;

            // Tamed creatures never count as low health.
            bool lowHealth = !victim.IsTamed() && Levels.IsLow(victim);

            // Only budgets without SourceStagger get the weapon's stagger roll and stagger scaling
            // here.
            if (!b.SourceStagger)
            {
                float stagger = WeaponAffixes.Specific(b.Weapon, s, 2, hit.m_damage);
                // A successful stagger roll lifts the stagger multiplier to at least 100.
                if (UnityEngine.Random.value < stagger)
                    hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f);
                Effects.Stagger(hit, 1f + Effects.StaggerInc(b.Weapon, s,
                        b.Secondary, hit.m_damage),
                    Effects.StaggerFlat(b.Weapon, s, b.Secondary, hit.m_damage));
            }

            Subjects targets = TargetSubjects.Of(victim, hit);
            if (mining) targets.Add(Subject.VsResource);
            if (Valid(b.Charge) != null) targets.Add(Subject.ChargedAttack);
            // For immobilized targets with a partial stagger (between 0 and 100), the ailment
            // increase is added beside the other stagger increases instead of stacking on top.
            // Example: StaggerInc 0.5 and inc 0.3 give denom 1.5, so ×1.8/1.5 = ×1.2.
            if (targets.Fits(Subject.VsImmobilized) && hit.m_staggerMultiplier > 0f && hit.m_staggerMultiplier < 100f)
            {
                float inc = s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Staggering, Subject.VsImmobilized).Require(Subject.VsImmobilized, Subject.None));
                if (inc != 0f)
                {
                    // The 0.01 floor keeps the division defined when the increases reach -1 or
                    // below.
                    float denom = Mathf.Max(0.01f, 1f + Effects.StaggerInc(b.Weapon, s, b.Secondary, hit.m_damage));
                    hit.m_staggerMultiplier *= Mathf.Max(0f, (denom + inc) / denom);
                }
            }

            // The previous value is saved and restored in finally, so an Apply nested inside this
            // one cannot leave its peck count behind.
            int prevPeck = AffixSources.HitTargetPecked;
            AffixSources.HitTargetPecked = Ravens.RavenPool.Peck.Charges(victim);
            try
            {
                float chance = Chance(Weapon(b.Weapon, s, targets, b.Secondary, hit),
                    0f, 0f, lowHealth);
                // The peck chance is added after Chance's floor, so it is not held to Ceiling.
                chance += Ravens.RavenPool.Peck.Chance(victim, b.Tags, s);
                Ravens.RavenPool.Peck.Add(victim, b.Tags, s);
                LastChance = chance;
                b.Chance = chance;
                // Potential runs at once, ahead of the roll — including a miss.
                if (CritAilments.WantsRoll(s))
                {
                    var scope = HitContext.Of(hit);
                    scope.AddAll(targets);
                    b.Potential = Scale(1f, Bonus(b.Weapon, s, targets,
                        b.Secondary, scope));
                }
                // A miss returns with Rolled already set, so later calls do not roll this hit
                // again.
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;

                var scope2 = HitContext.Of(hit);
                scope2.AddAll(targets);

                float peck = Ravens.RavenPool.Peck.Burst(victim, b.Tags, s);
                // The peck burst adds to the crit bonus for this hit only.
                float bonus = Bonus(b.Weapon, s, targets,
                    b.Secondary, scope2) + peck;
                // With Mult 1.2 and bonus 0.3, the factor is 1.8. Scale cancels Mult for any
                // positive value.
                float factor = DamageFactor(s.Has(Stat.CritNoBonus), b.Mult, bonus);
                hit.m_damage.Modify(factor);
                if (peck > 0f) Ravens.RavenPool.Peck.Splash(victim, hit.m_damage, s);
                b.CritFactor = factor;
                b.Crit = true;
                // The recorded multiplier uses 1 in place of Mult, so it shows 1.5 plus the bonus
                // regardless of the hit's own multiplier.
                b.CritMultiplier = Scale(1f, bonus);
                b.Potential = b.CritMultiplier;
                LastMultiplier = b.CritMultiplier;
                Strikes.Critical(hit, b.AttackId, b.Tags);
                Effects.LastCritTime = Time.time;
                Events.Mark(Trigger.Crit);
                DamageNet.MarkCrit(victim);
                EventGains.FireOnce(Trigger.Crit, b.BlowId != 0 ? b.BlowId : Blows.Current, s);
                // A charged-attack grant comes only from hits sourced as Attack that land on a
                // valid target.
                if (b.Source == HitSource.Attack && ChargedAttacks.ValidTarget(victim, hit))
                    ChargedAttacks.Grant(Trigger.Crit, Subjects.None);

            }
            finally { AffixSources.HitTargetPecked = prevPeck; }
        }

        // A share of a hit's damage, remade as an extra hit carrying that
        // hit's crit profile.
        public sealed class Relay
        {
            /// <summary>
            /// The cloned budget the relay hands to every hit it makes. Its Sums may be replaced as
            /// parts are added.
            /// </summary>
            internal Budget Made;
            public HitData.DamageTypes Damage;
            /// <summary>
            /// Share is the fraction of a part's damage the relay takes. Stagger and Push are
            /// derived from the source hit.
            /// </summary>
            public float Stagger, Push, Share;
            public Skills.SkillType Skill;
            public float SkillLevel;
            public HitTag Tags;
            public bool Crit;
            public short ToolTier, ItemLevel;
            public byte WorldLevel;

            /// <summary>
            /// Folds a further part into the relay's damage: tool damage is stripped, the rest is
            /// scaled by Share, and the relay's crit factor is applied if the relay critted. Parts
            /// without a budget are ignored.
            /// </summary>
            public void Add(HitData part)
            {
                Budget s;
                if (part == null || !hits.TryGetValue(part, out s)) return;
                var dmg = part.m_damage;
                dmg.m_chop = 0f;
                dmg.m_pickaxe = 0f;
                dmg.Modify(Share);
                // Layer sums merge only when both the relay and the part have them.
                if (Made.Sums != null && s.Sums != null)
                {
                    // Each damage type the part dealt keeps its own source's
                    // layer sum.
                    var sums = (float[])Made.Sums.Clone();
                    // Each of the eight damage types the part actually deals takes the part's own
                    // sum. Types it does not deal keep the relay's.
                    for (int i = 0; i < 8; i++)
                        if (DamageModel.Get(ref dmg, DamageModel.All[i]) > 0f) sums[i] = s.Sums[i];
                    Made.Sums = sums;
                }
                // A crit applies the same factor the relay's first share already took.
                if (Crit) dmg.Modify(Made.CritFactor);
                Damage.Add(dmg, 1);
            }
        }

        /// <summary>
        /// Builds a relay from a hit's budget, or from the current shot's when the hit has none.
        /// Null means there is nothing to relay.
        /// </summary>
        public static Relay Pass(HitData hit, StatSet s, float share, HitTag tags, bool asArea = true)
        {
            if (hit == null || s == null) return null;
            Budget b;
            if (!hits.TryGetValue(hit, out b)) b = currentShot;
            if (b == null) return null;

            // A clone, so layering and rolling the relay leave the source budget untouched.
            var made = b.MemberwiseCloneBudget();
            // A relay never carries a charged activation.
            made.Charge = null;
            // Only the listed kinds of tag survive, plus the tags the caller passes in.
            made.Tags = made.Tags & (HitTag.Slam | HitTag.Aftershock | HitTag.Area | HitTag.Spore
                | HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Blast
                | HitTag.FirstLoadedShot | HitTag.LastLoadedShot | HitTag.Finisher | HitTag.Spectral | HitTag.LivingSteel
                | HitTag.Echo | HitTag.Mine | HitTag.ChainSecond | HitTag.AmmoSwitched | HitTag.AmmoRepeated
                | HitTag.Resonance | HitTag.Gem | HitTag.SpectralArcher | HitTag.Channelled | HitTag.Wave
                | HitTag.SpellGem | HitTag.Triggered | HitTag.Smite | HitTag.Raven | HitTag.Ethereal
                | HitTag.Reflected)
                | tags;

            var dmg = hit.m_damage;
            // Pickaxe damage is converted first, then chop and pickaxe are zeroed, so the relay
            // deals no tool damage.
            Effects.ConvertPickaxeDamage(ref dmg, true, made.Weapon.Kind);
            dmg.m_chop = 0f;
            dmg.m_pickaxe = 0f;
            // Area damage stats are added only when the source was not already an area or blast
            // hit, which keeps them from counting twice.
            if (asArea && (b.Tags & (HitTag.Area | HitTag.Blast)) == 0)
            {
                var area = Subjects.Of(Subject.Area).Slotted();
                float flat = s.Flat(Stat.DamagePct, area), inc = s.Get(Stat.DamagePct, area);
                if (flat > 0f) Effects.AddToMain(ref dmg, flat, flat);
                if (inc != 0f)
                {
                    // With layer sums, the increase folds into the layers. Otherwise the damage is
                    // scaled flat, floored at ×0.
                    if (made.Sums != null) made.Sums = DamageModel.Layer(ref dmg, made.Sums, inc);
                    else dmg.Modify(Mathf.Max(0f, 1f + inc));
                }
            }
            // The share applies after the area bonus. For example, 0.3 keeps 30% of the boosted
            // damage.
            dmg.Modify(share);

            var r = new Relay
            {
                Made = made,
                Share = share,
                Damage = dmg,
                Tags = made.Tags,
                Skill = hit.m_skill,
                SkillLevel = hit.m_skillLevel,
                ToolTier = hit.m_toolTier,
                ItemLevel = hit.m_itemLevel,
                WorldLevel = hit.m_itemWorldLevel,
                Push = hit.m_pushForce * share,
                Stagger = hit.m_staggerMultiplier >= 100f ? Effects.StaggerShare : hit.m_staggerMultiplier,
            };

            // Rolled here, once for the whole relay, unless the budget has
            // already rolled.
            if (!made.Rolled)
            {
                // If the cloned budget had already rolled, there is no roll here and r.Crit stays
                // false. Made keeps the cloned Crit and CritFactor.
                made.Rolled = true;
                // The relay's chance uses no target subjects and no low-health term, unlike Apply.
                LastRelayChance = Chance(Weapon(made.Weapon, s, Subjects.None, made.Secondary, hit), 0f, 0f, false);
                // A test override of zero or more takes the place of the computed chance.
                float relayChance = TestRelayChance >= 0f ? TestRelayChance : LastRelayChance;
                if (relayChance > 0f && UnityEngine.Random.value < relayChance)
                {
                    float bonus = Bonus(made.Weapon, s, Subjects.None,
                        made.Secondary, HitContext.Of(hit));
                    float factor = DamageFactor(s.Has(Stat.CritNoBonus), made.Mult, bonus);
                    // The crit factor scales the relay's shared damage, so later hits dealt from
                    // it need no further scaling.
                    dmg.Modify(factor);
                    made.CritFactor = factor;
                    made.Crit = true;
                    made.CritMultiplier = Scale(1f, bonus);
                    r.Crit = true;
                    Effects.LastCritTime = Time.time;
                    Events.Mark(Trigger.Crit);
                    EventGains.FireOnce(Trigger.Crit,
                        made.BlowId != 0 ? made.BlowId : Blows.Current, s);
                }
            }
            // r.Damage was set from dmg before the crit scaled it, so the final damage is stored
            // again.
            r.Damage = dmg;
            return r;
        }

        /// <summary>
        /// Stamps a dealt relay hit with its own clone of the relay's budget. Tags or gem changes
        /// to one hit then stay off the others, and the victim is marked when the relay critted.
        /// </summary>
        public static void Stamp(Relay r, HitData hit, Character victim)
        {
            if (r == null || hit == null) return;
            // The part gets its own record each time it is dealt.
            var relayed = r.Made.MemberwiseCloneBudget();

            hits.Remove(hit);
            hits.Add(hit, relayed);
            if (r.Crit && victim != null) DamageNet.MarkCrit(victim);
        }

        // Whether the hit was a critical strike, and the multiplier it
        // carried.
        public static bool CritOf(HitData hit, out float multiplier)
        {
            // 1 and false for untracked hits and for hits that were not crits.
            multiplier = 1f;
            Budget b;
            if (hit == null || !hits.TryGetValue(hit, out b) || !b.Crit) return false;
            multiplier = b.CritMultiplier;
            return true;
        }

        // The budget's roll whether it came up: the chance the hit had, and
        // the crit multiplier it would carry.
        public static void RollOf(HitData hit, out float chance, out float multiplier)
        {
            // An untracked hit reports chance 0 and multiplier 1.
            chance = 0f;
            multiplier = 1f;
            Budget b;
            if (hit == null || !hits.TryGetValue(hit, out b)) return;
            chance = b.Chance;
            // Potential holds the would-be multiplier even when the roll missed. It stays 1 if
            // Apply never computed it.
            multiplier = b.Potential;
        }

        public static float CritFactorOf(HitData hit)
        {
            Budget b;
            // 1 when the hit is untracked or did not crit.
            return (hit != null && hits.TryGetValue(hit, out b)) ? b.CritFactor : 1f;
        }

        // Critical strike re-rolled for the phantom echo, from the source
        // hit's budget.
        public static float PhantomCrit(Character victim, HitData source, StatSet s)
        {
            // Rolls a separate crit for a phantom echo from the source hit's budget, leaving that
            // budget unchanged. It returns the damage factor, or 1 on a miss or when the source is
            // untracked.
            Budget b;
            if (victim == null || victim.IsDead() || source == null || s == null
                || !hits.TryGetValue(source, out b)) return 1f;

            // The same low-health rule as Apply: tamed creatures never qualify.
            bool lowHealth = !victim.IsTamed() && Levels.IsLow(victim);

            var targets = TargetSubjects.Of(victim, source);
            // The PhantomStrike subject lets phantom-only crit stats count.
            targets.Add(Subject.PhantomStrike);
            if (Valid(b.Charge) != null) targets.Add(Subject.ChargedAttack);

            float chance = Chance(Weapon(b.Weapon, s, targets, b.Secondary, source),
                0f, 0f, lowHealth);
            if (chance <= 0f || UnityEngine.Random.value >= chance) return 1f;

            var scope = HitContext.Of(source);
            scope.AddAll(targets);

            // Only the victim is marked. No crit events fire for the echo.
            DamageNet.MarkCrit(victim);
            return DamageFactor(s.Has(Stat.CritNoBonus), b.Mult,
                Bonus(b.Weapon, s, targets, b.Secondary, scope));
        }

        // Marks a blast whose damage already took the projectile scaling.
        private class ProjectileBlastScale : MonoBehaviour
        {
            /// <summary>
            /// Set once the projectile scaling has landed on this blast, so a repeated Setup does
            /// not scale it again.
            /// </summary>
            public bool Applied;
            /// <summary>
            /// The factor that was applied, reused as the blast budget's ProjectileFactor.
            /// </summary>
            public float Factor = 1f;
        }

        /// <summary>
        /// Tags each local player's projectile with a budget, copied from its hit's budget, or else
        /// from the shot whose SpawnOnHit is running.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Projectile_Setup
        {
            private static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                // Projectiles from other owners are never tracked.
                if (owner != Player.m_localPlayer) return;
                // Runs even when spawningShot has no budget of its own.
                if (spawningShot != null) Gems.GemHits.CarryOn(spawningShot, __instance);
                Budget b;
                // A tracked hit gives the projectile its profile but not its roll state.
                if (hitData != null && hits.TryGetValue(hitData, out b))
                {
                    shots.Remove(__instance);
                    shots.Add(__instance, new Budget
                    {
                        Mult = b.Mult,
                        Weapon = __instance.m_weapon != null
                            ? WeaponAffixes.For(__instance.m_weapon, true, false) : b.Weapon,
                        SourceStagger = b.SourceStagger,
                        Secondary = b.Secondary,
                        Projectile = b.Projectile,
                        ProjectileFactor = b.ProjectileFactor,
                        Sums = b.Sums,
                        AttackId = b.AttackId,
                        BlowId = b.BlowId != 0 ? b.BlowId : Blows.Current,
                        Source = b.Source,
                        Origin = b.Origin,
                        Charge = b.Charge,
                        Tags = b.Tags,
                        Gem = b.Gem,
                    });
                    // A hit budget takes priority over a spawning parent.
                    return;
                }
                // The parent's profile carries over, but Mult and ProjectileFactor reset to 1, and
                // there are no sums and no charge.
                if (spawning != null)
                {
                    // A projectile spawned by another shot's hit rides that
                    // shot's crit profile.
                    var parent = spawning;
                    shots.Remove(__instance);
                    shots.Add(__instance, new Budget
                    {
                        Mult = 1f,
                        Weapon = __instance.m_weapon != null
                            ? WeaponAffixes.For(__instance.m_weapon, true, false) : parent.Weapon,
                        SourceStagger = parent.SourceStagger,
                        Secondary = parent.Secondary,
                        Projectile = true,
                        ProjectileFactor = 1f,
                        Sums = null,
                        AttackId = parent.AttackId,
                        BlowId = parent.BlowId != 0 ? parent.BlowId : Blows.Current,
                        Source = parent.Source,
                        Origin = parent.Origin,
                        Charge = null,
                        Tags = parent.Tags,
                        Gem = parent.Gem,
                    });
                }
            }
        }

        /// <summary>
        /// Exposes the shot whose hit is spawning projectiles, so Projectile_Setup can find it.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        private static class Projectile_Spawn
        {
            /// <summary>
            /// All three thread statics are saved in __state so the finalizer can restore them.
            /// </summary>
            private static void Prefix(Projectile __instance,
                out (Budget Spawning, Budget Current, Projectile Shot) __state)
            {
                // spawningShot is set even for an untracked projectile. spawning is cleared in
                // that case, so no stale parent leaks through.
                __state = (spawning, currentShot, spawningShot);
                spawningShot = __instance;
                Budget b;
                if (__instance != null && shots.TryGetValue(__instance, out b))
                {
                    spawning = b;
                    // An outer current shot is kept. This shot's budget becomes current only when
                    // none is set.
                    if (currentShot == null) currentShot = b;
                }
                else spawning = null;
            }

            /// <summary>
            /// As a Harmony finalizer, this runs even when SpawnOnHit throws, so the statics always
            /// unwind.
            /// </summary>
            private static void Finalizer((Budget Spawning, Budget Current, Projectile Shot) __state)
            {
                spawning = __state.Spawning;
                currentShot = __state.Current;
                spawningShot = __state.Shot;
            }
        }

        /// <summary>
        /// Gives each local player's weapon blast a budget and bakes its damage scaling into
        /// m_damage once.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static class Aoe_Setup_Weapon
        {
            private static void Postfix(Aoe __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
            {
                // Blasts without an item, from other owners, or set up before stats exist stay
                // untracked.
                if (owner != Player.m_localPlayer || item == null) return;
                var s = Progress.Current?.Stats;
                if (s == null) return;

                // The budget comes from the hit, or else from a current shot that is a projectile.
                Budget b = null;
                if (hitData != null) hits.TryGetValue(hitData, out b);
                if (b == null && currentShot != null && currentShot.Projectile) b = currentShot;

                var attack = item.m_shared.m_attack;
                // Without a budget, the weapon profile is read from the item. Projectile and
                // TriggerProjectile attacks count as ranged.
                var weapon = b != null ? b.Weapon : WeaponAffixes.For(item,
                    attack != null && (attack.m_attackType == Attack.AttackType.Projectile
                        || attack.m_attackType == Attack.AttackType.TriggerProjectile), false);
                bool projectile = b != null ? b.Projectile : ProjectileMods.IsProjectileAttack(attack);
                float projectileFactor = b != null ? b.ProjectileFactor : ProjectileMods.DamageFactor(projectile, s);
                // inc collects flat percentage increases, applied together at the end when there
                // are no layer sums.
                float inc = projectile ? ProjectileMods.DamageInc(true, s, weapon.Kind) : 0f;
                // fromShot marks a blast that uses attack settings and comes from a tracked
                // projectile hit.
                bool fromShot = __instance.m_useAttackSettings && hitData != null && b != null && b.Projectile;

                // The projectile scaling lands on a blast's damage once.
                var scale = __instance.GetComponent<ProjectileBlastScale>();
                // When scaling is needed, the projectile factor is applied and stored on the
                // component.
                if (ProjectileMods.BlastNeedsScaling(projectile, fromShot, scale != null && scale.Applied))
                {
                    if (scale == null) scale = __instance.gameObject.AddComponent<ProjectileBlastScale>();
                    __instance.m_damage.Modify(projectileFactor);
                    scale.Applied = true;
                    scale.Factor = projectileFactor;
                }
                else
                {
                    // On a blast already scaled, the stored factor is reused. In this branch the
                    // projectile increase is dropped.
                    if (projectile && !fromShot && scale != null && scale.Applied) projectileFactor = scale.Factor;
                    inc = 0f;
                }

                float mult = b != null ? b.Mult : 1f;
                // Layer sums carry over only for blasts that use attack settings and have a hit
                // budget.
                float[] sums = __instance.m_useAttackSettings && hitData != null && b != null ? b.Sums : null;
                // Bombs and traps add a weapon damage bonus, and that bonus also feeds mult.
                if (weapon.Kind == WeaponKind.Bombs || weapon.Kind == WeaponKind.Traps)
                {
                    float bonus = WeaponAffixes.DamageBonus(weapon, s);
                    if (weapon.Kind == WeaponKind.Traps)
                    {
                        // Traps add flat damage, then fold the bonus into layers or into inc.
                        float flat = WeaponAffixes.DamageFlat(weapon, s);
                        if (flat > 0f) Effects.AddToMain(ref __instance.m_damage, flat, flat);
                        if (sums != null)
                        {
                            var dmg = __instance.m_damage;
                            sums = DamageModel.Layer(ref dmg, sums, bonus);
                            __instance.m_damage = dmg;
                        }
                        else inc += bonus;
                    }
                    else
                    {
                        // Bombs add their bomb-damage stat plus 0.0025 per intelligence point to
                        // the bonus. Only mult carries it.
                        bonus += s.Get(Stat.BombDamagePct, Subjects.Of(Subject.Bombs).Slotted())
                            + StatText.Points(s, Stat.AttrIntelligence) * 0.0025f;
                    }
                    // Example: a bonus of 0.4 multiplies mult by 1.4.
                    mult *= 1f + bonus;
                }

                // Area damage applies to every blast: flat damage first, then the increase.
                var area = Subjects.Of(Subject.Area).Slotted();
                float areaFlat = s.Flat(Stat.DamagePct, area), areaInc = s.Get(Stat.DamagePct, area);
                if (areaFlat > 0f) Effects.AddToMain(ref __instance.m_damage, areaFlat, areaFlat);
                if (areaInc != 0f)
                {
                    if (sums != null)
                    {
                        var dmg = __instance.m_damage;
                        sums = DamageModel.Layer(ref dmg, sums, areaInc);
                        __instance.m_damage = dmg;
                    }
                    else inc += areaInc;
                    // mult takes the area increase on either path, floored at ×0.
                    mult *= Mathf.Max(0f, 1f + areaInc);
                }
                // Example: a projectile inc of 0.2 plus an area inc of 0.3 with no sums scales the
                // damage by 1.5.
                if (sums == null && inc != 0f)
                    __instance.m_damage.Modify(Mathf.Max(0f, 1f + inc));

                // Echo blasts drop the attack id and charge and count as a plain Attack source.
                bool echo = Bombs.IsEcho(__instance);
                blasts.Remove(__instance);
                // Tags keep only the listed kinds, always add Area and Blast, and add Mine,
                // ChainSecond and SpellGem from the current context.
                blasts.Add(__instance, new Budget
                {
                    Mult = mult,
                    Weapon = weapon,
                    SourceStagger = b != null && b.SourceStagger,
                    Secondary = b != null && b.Secondary,
                    Projectile = projectile,
                    ProjectileFactor = projectileFactor,
                    Sums = sums,
                    AttackId = b != null && !echo ? b.AttackId : 0,
                    BlowId = b != null && b.BlowId != 0 ? b.BlowId : Blows.Current,
                    Origin = (b != null ? b.Origin : null) ?? __instance.transform.position,
                    Charge = b != null && !echo ? b.Charge : null,
                    Source = b != null && !echo ? b.Source : HitSource.Attack,
                    Tags = ((b != null ? b.Tags : HitContext.Current) & (HitTag.Slam | HitTag.Aftershock | HitTag.Area | HitTag.Spore
                        | HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Blast
                        | HitTag.FirstLoadedShot | HitTag.LastLoadedShot | HitTag.Finisher | HitTag.Spectral | HitTag.LivingSteel
                        | HitTag.Echo | HitTag.Mine | HitTag.ChainSecond | HitTag.AmmoSwitched | HitTag.AmmoRepeated
                        | HitTag.Resonance | HitTag.Gem | HitTag.SpectralArcher | HitTag.Channelled | HitTag.Wave
                        | HitTag.SpellGem | HitTag.Triggered | HitTag.Smite | HitTag.Raven | HitTag.Ethereal | HitTag.Reflected))
                        | HitTag.Area | HitTag.Blast
                        | (HitContext.Current & (HitTag.Mine | HitTag.ChainSecond | HitTag.SpellGem)),
                    Gem = b != null ? b.Gem : Gems.GemScope.Current,
                });
            }
        }

        /// <summary>
        /// While a tracked blast deals damage, its budget becomes the current shot.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class Aoe_OnHit_Weapon
        {
            private static void Prefix(Aoe __instance, out Budget __state)
            {
                __state = currentShot;
                Budget b;
                // An untracked blast leaves the outer current shot in place.
                if (blasts.TryGetValue(__instance, out b)) currentShot = b;
            }

            private static void Finalizer(Budget __state)
            {
                // Harmony finalizers also run on exceptions, so the previous shot is always
                // restored.
                currentShot = __state;
            }
        }

        /// <summary>
        /// While a projectile deals damage, its budget becomes the current shot.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit
        {
            private static void Prefix(Projectile __instance, out Budget __state)
            {
                __state = currentShot;
                Budget b;
                // Unlike Aoe, an untracked projectile clears currentShot, so an outer shot's
                // profile does not reach its hits.
                currentShot = shots.TryGetValue(__instance, out b) ? b : null;
            }

            private static void Finalizer(Budget __state)
            {
                // Restores the outer shot, even after an exception.
                currentShot = __state;
            }
        }
    }
}
