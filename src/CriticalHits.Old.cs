/*
 * Tracks a budget of crit and damage context for each of the local player's hits and rolls a
 * critical strike at most once per hit. Budgets are made when a hit is created (Remember,
 * NoteLayers, NoCrit). The Setup patches copy them onto projectiles and blasts, and the
 * thread-static currentShot exposes them while a projectile's or blast's OnHit runs, so hits made
 * inside those calls fall back to the carrying shot's budget. Apply reads or builds the hit's
 * budget, rolls the chance from Weapon and, on success, scales the hit's damage by the factor from
 * Bonus and Scale, then records it. Pass and Relay split a pending hit into shares that carry its
 * budget, and Stamp gives that budget to the hit a share becomes.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static class CriticalHits
    {
        /// <summary>
        /// A per-hit record of what a hit was built from. Rolled stops a second crit roll for the
        /// same hit, Crit, CritFactor and CritMultiplier hold the roll's result, and Sums holds the
        /// per-damage-kind layered sums used with DamageModel.Layer.
        /// </summary>
        internal class Budget
        {
            public float Mult; public bool Rolled, Crit;
            public WeaponProfile Weapon;
            public bool SourceStagger, Secondary, Projectile;
            public int AttackId;
            public Vector3? Origin;
            public ChargedAttacks.Activation Charge;
            public HitSource Source;
            public HitTag Tags;
            /// <summary>
            /// Indexed by damage kind. Relay.Add reads eight entries, and NoteLayers reads entry 0
            /// to seed a new budget's Mult.
            /// </summary>
            public float[] Sums;
            /// <summary>
            /// A shallow copy with its own Sums array, so writing into one copy's array leaves the
            /// other's untouched; Weapon, Charge and the other fields are copied as they stand.
            /// </summary>
            public Budget MemberwiseCloneBudget() { var copy = (Budget)MemberwiseClone(); if (Sums != null) copy.Sums = (float[])Sums.Clone(); return copy; }
            /// <summary>
            /// Both stay 1 until a crit lands; CritOf and CritFactorOf report them.
            /// </summary>
            public float CritFactor = 1, CritMultiplier = 1;
            public float ProjectileFactor = 1;
        }

        /// <summary>
        /// A marker kept on a blast's GameObject. Applied records that the shot's projectile factor
        /// is already multiplied into this Aoe's damage, and Factor records that value, so a later
        /// Setup on the same Aoe does not apply it again.
        /// </summary>
        private class ProjectileBlastScale : MonoBehaviour
        {
            public bool Applied;
            public float Factor = 1f;
        }

        /// <summary>
        /// Weak-keyed, so an entry lives only as long as its HitData and needs no cleanup.
        /// ConditionalWeakTable.Add throws on an existing key, which is why every replacement below
        /// removes first.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Budget> hits = new ConditionalWeakTable<HitData, Budget>();
        /// <summary>
        /// The budget recorded for each local blast in Aoe.Setup, read while that blast's OnHit
        /// runs.
        /// </summary>
        private static readonly ConditionalWeakTable<Aoe, Budget> blasts = new ConditionalWeakTable<Aoe, Budget>();
        /// <summary>
        /// The budget copied from the firing hit onto each local projectile in Projectile.Setup.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, Budget> shots = new ConditionalWeakTable<Projectile, Budget>();

        /// <summary>
        /// The budget of the projectile or blast whose OnHit is running on this thread. The OnHit
        /// patches set it and restore the previous value afterwards, and the lookups below fall
        /// back to it when a hit has no entry of its own.
        /// </summary>
        [ThreadStatic]
        private static Budget currentShot;

        /// <summary>Remembers the layered sums a hit was built from.</summary>
        public static void NoteLayers(HitData hit, float[] sums)
        {
            if (hit == null || sums == null) return;
            // Only a hit without a budget gets its Mult from the first sum; an existing budget
            // keeps its Mult and only takes the new sums.
            var b = hits.GetValue(hit, h => new Budget { Mult = 1f + sums[0], SourceStagger = true });
            b.Sums = sums;
        }

        /// <summary>The layered sums for this hit; the thread one when Aoe.Setup did not tag the blast itself.</summary>
        public static bool Layers(HitData hit, out float[] sums)
        {
            sums = null;
            Budget b = null;
            if (hit != null) hits.TryGetValue(hit, out b);
            // Falls back to the running shot only when the hit has no sums of its own; if that
            // shot has none either, the method reports false.
            if (b == null || b.Sums == null) { var c = currentShot; if (c != null) b = c; }
            if (b == null || b.Sums == null) return false;
            sums = b.Sums;
            return true;
        }

        /// <summary>Layers an increase onto a blast, on its recorded sums where it has them.</summary>
        public static void LayerBlast(Aoe aoe, float add)
        {
            if (aoe == null || add == 0f) return;
            // Without recorded sums the increase scales every damage type together, floored at
            // zero, so add = -1.5 gives Modify(0) rather than a negative factor.
            if (blasts.TryGetValue(aoe, out var b) && b.Sums != null)
            {
                // m_damage is copied out, layered, and written back as a whole.
                var d = aoe.m_damage;
                b.Sums = DamageModel.Layer(ref d, b.Sums, add);
                aoe.m_damage = d;
            }
            else aoe.m_damage.Modify(Mathf.Max(0f, 1f + add));
        }

        /// <summary>The layers of the shot a just-spawned projectile was made from.</summary>
        public static bool Shot(Projectile p, out WeaponProfile weapon, out float[] sums, out int attackId)
        {
            weapon = default; sums = null; attackId = 0;
            // Only projectiles registered by the Setup patch have a budget; any other projectile
            // returns false with default outputs.
            if (p == null || !shots.TryGetValue(p, out var b)) return false;
            weapon = b.Weapon; sums = b.Sums; attackId = b.AttackId;
            return true;
        }

        /// <summary>Carries the shot budget a projectile was made from onto a damage child that will own it.</summary>
        public static void Inherit(Projectile parent, HitData child)
        {
            if (parent == null || child == null) return;
            // A parent without a budget leaves the child untouched.
            if (!shots.TryGetValue(parent, out var src)) return;
            hits.Remove(child);
            // Rolled, Crit and the crit factors are not carried over, so the child rolls its own
            // crit when Apply sees it; Sums is the parent's array, not a copy.
            hits.Add(child, new Budget
            {
                Mult = src.Mult, Weapon = src.Weapon,
                SourceStagger = src.SourceStagger, Secondary = src.Secondary,
                Projectile = src.Projectile, ProjectileFactor = src.ProjectileFactor,
                Sums = src.Sums, AttackId = src.AttackId, Source = src.Source,
                Origin = src.Origin, Charge = src.Charge, Tags = src.Tags
            });
        }

        public static void CopyBudget(HitData from, HitData to)
        {
            if (from == null || to == null || !hits.TryGetValue(from, out var src)) return;
            // Unlike Inherit, the clone keeps Rolled and Crit, so the target hit does not roll
            // again if the source already did.
            var copy = src.MemberwiseCloneBudget();
            hits.Remove(to); hits.Add(to, copy);
        }

        /// <summary>
        /// An id is reported only for attack-sourced hits. Other sources give 0, and so does a hit
        /// with neither a budget nor a running shot.
        /// </summary>
        public static int AttackOf(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) ? (b.Source == HitSource.Attack ? b.AttackId : 0) : (currentShot != null && currentShot.Source == HitSource.Attack ? currentShot.AttackId : 0); }
        /// <summary>
        /// With neither a budget nor a running shot, the hit counts as Secondary.
        /// </summary>
        public static HitSource SourceOf(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) ? b.Source : (currentShot != null ? currentShot.Source : HitSource.Secondary); }

        public static void NoCrit(HitData hit)
        {
            if (hit == null) return;
            hits.Remove(hit);
            // Rolled = true makes Apply skip the roll, so this hit never crits; its tags lose
            // Attack and Bow and gain Created.
            hits.Add(hit, new Budget { Mult = 1f, Rolled = true, SourceStagger = true, Source = HitSource.Secondary, Tags = (HitContext.Current & ~(HitTag.Attack | HitTag.Bow)) | HitTag.Created });
        }

        /// <summary>
        /// These accessors look up in order the hit's own budget, then the running shot, then a
        /// fallback: the current context tags, a default profile, or false.
        /// </summary>
        public static HitTag TagsOf(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) ? b.Tags : (currentShot != null ? currentShot.Tags : HitContext.Current); }
        public static WeaponProfile WeaponOf(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) ? b.Weapon : (currentShot != null ? currentShot.Weapon : default(WeaponProfile)); }
        public static bool IsProjectile(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) ? b.Projectile : (currentShot != null && currentShot.Projectile); }
        /// <summary>
        /// Unlike the others, this ignores the running shot: a missing or zero AttackId falls back
        /// to Series.CurrentAttack.
        /// </summary>
        public static int ActionOf(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) && b.AttackId != 0 ? b.AttackId : Series.CurrentAttack; }
        public static bool IsAlternative(HitData hit) { return hit != null && hits.TryGetValue(hit, out var b) ? b.Secondary : (currentShot != null && currentShot.Secondary); }

        public static ChargedAttacks.Activation ChargeOf(HitData hit)
        {
            // A charge whose Valid is false comes back as null, wherever it was stored.
            return ValidCharge(hit != null && hits.TryGetValue(hit, out var b) ? b.Charge : (currentShot != null ? currentShot.Charge : null));
        }

        private static ChargedAttacks.Activation ValidCharge(ChargedAttacks.Activation charge)
        {
            return charge != null && charge.Valid ? charge : null;
        }

        public static Vector3 OriginOf(HitData hit)
        {
            // Falls back in order to the hit's stored origin, the running shot's origin, the
            // attacker's position, the hit point, and finally the world origin when hit is null.
            if (hit != null && hits.TryGetValue(hit, out var b) && b.Origin.HasValue) return b.Origin.Value;
            if (currentShot != null && currentShot.Origin.HasValue) return currentShot.Origin.Value;
            Character attacker = hit?.GetAttacker();
            if (attacker != null) return attacker.transform.position;
            return hit != null ? hit.m_point : Vector3.zero;
        }

        /// <summary>
        /// These stay -1 until Apply first rolls; afterwards they hold the last chance rolled and
        /// the last crit multiplier.
        /// </summary>
        internal static float LastChance = -1f;
        internal static float LastMultiplier = -1f;
        /// <summary>
        /// The chance computed by the last Pass roll, before any test override.
        /// </summary>
        internal static float LastRelayChance;

        public static float Chance(float ordinary, float gathering, float execute, bool lowHealth)
        {
            // Only lowHealth brings in the execute term, and the sum is floored at zero but not
            // capped: 0.3 + 0 + 0.2 with low health gives 0.5. Callers pass Weapon's result as
            // ordinary, so execute is added after that method's Ceiling clamp.
            return Mathf.Max(0f, ordinary + gathering + (lowHealth ? execute : 0f));
        }

        /// <summary>Whatever the tree can add does not lift a weapon past this.</summary>
        public static float Ceiling => Cap == null ? 1f : Mathf.Clamp01(Cap.Value);

        /// <summary>
        /// Null until Bind runs, and while null Ceiling is 1.
        /// </summary>
        public static ConfigEntry<float> Cap;

        /// <summary>
        /// The accepted range for the ceiling is 0.05 to 1.
        /// </summary>
        public static void Bind(ConfigFile config) => Cap = RuntimeSettings.Bind(config, "7. Enemy difficulty", "Maximum critical chance", 1f,
            new ConfigDescription("The highest critical strike chance a weapon can reach, whatever the tree adds. 1 is no ceiling.\nКакого шанса крита оружие не перешагнёт, сколько бы дерево ни добавило. 1 - потолка нет.",
                new AcceptableValueRange<float>(0.05f, 1f)));

        /// <summary>
        /// The plain crit multiplier; Scale adds the Bonus result on top of it.
        /// </summary>
        public const float BaseMultiplier = 1.5f;

        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra) { return Weapon(p, s, extra, false); }
        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra, bool secondary) { return Weapon(p, s, extra, secondary, null); }
        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra, bool secondary, HitData hit) { return Weapon(p, s, extra, secondary, hit, null); }
        /// <summary>
        /// Builds the chance for a weapon profile from base, flat and increased terms. These come
        /// from the weapon's own subjects, the extra subjects, and the hit's or action's context,
        /// followed by a more multiplier and the Ceiling clamp.
        /// </summary>
        public static float Weapon(WeaponProfile p, StatSet s, Subjects extra, bool secondary, HitData hit, Subjects? action)
        {
            // Gem blows skip the gear-derived terms and use the profile's base with no flat term
            // and no basis multiplier.
            bool roll = !GemBlow(hit);
            // -1 marks "no item roll", so the profile's CritBase is used instead.
            float itemBase = roll ? ItemBaseRolls.CritChance(GearEvaluator.CritWeapon(s)) : -1f;
            float basis = ((itemBase >= 0f ? itemBase : CritBase.Of(p))
                + (roll ? GearEvaluator.CritFlat(s) : 0f)) * (roll ? GearEvaluator.CritBasis(s) : 1f);
            // Without stats the base is returned as it is, without the Ceiling clamp.
            if (s == null) return basis;
            // Points whole, capped once - the same model the damage uses.
            var own = Subjects.Fighting(p);
            if (secondary) own.Add(Subject.AltAttack);
            // AltAttack joins only the increased lookup; the flat line below uses the weapon
            // subjects without it.
            float inc = s.Alt(Stat.CritChance, Form.Inc, own.Slotted()) + s.Alt(Stat.CritChance, Form.Inc, Subjects.None); // every chance standing beside the weapon
            float flat = s.Total(Stat.CritChance) + s.Total(Stat.CritChance, Subjects.Fighting(p).Slotted());
            // The hit's or action's context below is trimmed with HitContext.Except of the
            // subjects already read, so a subject present in both places is counted only once.
            if (!extra.Empty) { inc += s.Alt(Stat.CritChance, Form.Inc, extra.Slotted()); flat += s.Total(Stat.CritChance, extra.Slotted()); }
            // A hit walks the pool its own moment carried, and gathering stands here as on every other chance
            // that reads what the hit is (one gatherer, not an engine per chance).
            if (hit != null) { var s2 = HitContext.Of(hit); s2.AddAll(extra); var g = HitContext.Except(s2, own.Slotted(), Subjects.Fighting(p).Slotted(), extra.Slotted()); inc += s.Alt(Stat.CritChance, Form.Inc, g); flat += s.Total(Stat.CritChance, g); }
            else if (action.HasValue) { var s2 = action.Value; s2.AddAll(extra); var g = HitContext.Except(s2, own.Slotted(), Subjects.Fighting(p).Slotted(), extra.Slotted()); inc += s.Alt(Stat.CritChance, Form.Inc, g); flat += s.Total(Stat.CritChance, g); }
            // The more multiplier reads every subject at once: the weapon's own, the extra ones,
            // and the hit's or action's context.
            Subjects more = own;
            more.AddAll(extra);
            if (hit != null) more.AddAll(HitContext.Of(hit));
            else if (action.HasValue) more.AddAll(action.Value);
            return ChanceFromBase(basis, flat, inc, s.MulOf(Stat.CritChance, more), Ceiling);
        }

        public static float ChanceFromBase(float basis, float flat, float increased, float more, float ceiling)
        {
            // Example: basis 0.05, flat 0.05, increased 0.5 and more 1.2 give 0.1 × 1.5 × 1.2 =
            // 0.18. An increase below -1 floors the middle term at 0, and the result is clamped to
            // [0, ceiling].
            return Mathf.Clamp((basis + flat) * Mathf.Max(0f, 1f + increased) * more, 0f, ceiling);
        }

        public static float MagazineCritBonus(StatSet stats, Subjects context, float ordinaryBonus)
        {
            // Returns ordinaryBonus unchanged unless the context is a crossbow's last loaded shot
            // and some increase to crit damage is keyed on that shot.
            if (stats == null || !context.Fits(Subject.Crossbows) || !context.Fits(Subject.LastLoadedShot) || stats.Alt(Stat.CritDamagePct, Form.Inc, context.Require(Subject.LastLoadedShot).Slotted()) == 0f) return ordinaryBonus;
            // In that case the ordinary bonus is replaced, not added to: the full stat model is
            // applied to the base extra of 0.5, and only its growth over 0.5 is returned.
            return stats.Apply(Stat.CritDamagePct, BaseMultiplier - 1f, context) - (BaseMultiplier - 1f);
        }

        public static float Bonus(WeaponProfile weapon, StatSet s, Subjects targets, bool secondary, Subjects ctx)
        {
            if (s == null) return 0f;
            // Context subjects already counted by the other terms (weapon, targets, AltAttack) are
            // removed, so only the rest of the context adds here.
            float gated = s.Get(Stat.CritDamagePct, HitContext.Except(ctx, Subjects.Fighting(weapon).Slotted(), targets.Slotted(), Subjects.Of(Subject.AltAttack).Slotted()));
            return MagazineCritBonus(s, ctx, s.Get(Stat.CritDamagePct) + s.Get(Stat.CritDamagePct, targets.Slotted()) + WeaponAffixes.Specific(weapon, s, 1) + SecondaryAttacks.Bonus(secondary, s, Stat.CritDamagePct) + gated);
        }

        /// <summary>
        /// The tags come from the hit's budget lookup when there is a hit, otherwise from the
        /// current context.
        /// </summary>
        private static bool GemBlow(HitData hit) { return ((hit != null ? TagsOf(hit) : HitContext.Current) & HitTag.Gem) != 0; }

        public static float DamageFactor(bool noExtra, float originalMult, float bonus)
        {
            // CritNoBonus turns the factor into 1, so a crit leaves the damage unchanged.
            return noExtra ? 1f : Scale(originalMult, bonus);
        }

        /// <summary>The 1.50 reads whatever the mage has pushed the crit multiplier to, and the extra is its distance from that.</summary>
        public static float Scale(float originalMult, float bonus)
        {
            float basis = Mathf.Max(originalMult, 0f);
            if (basis <= 0f) return 1f;
            // For any positive originalMult the multiplier cancels out, giving max(1.5 + bonus,
            // 0). Originalmult 2 with bonus 0.3 gives 3.6 / 2 = 1.8, and a bonus of -2 gives 0; a
            // zero or negative originalMult yields 1.
            return Mathf.Max(originalMult * (BaseMultiplier + bonus), 0f) / basis;
        }

        /// <summary>
        /// hit must not be null, since its fields are read directly. Any earlier budget is replaced
        /// by one whose Rolled comes from the argument.
        /// </summary>
        public static void Remember(HitData hit, float mult, bool rolled)
        {
            // When WeaponAffixes.Foreign holds for the local player, the budget carries no charge.
            bool foreign = WeaponAffixes.Foreign(Player.m_localPlayer);
            hits.Remove(hit);
            // the heirloom's crit is the weapon's model (D83); a stray at attack time does not feed one
            var budget = new Budget
            {
                Mult = mult, Rolled = rolled,
                Weapon = WeaponAffixes.Creation(Player.m_localPlayer, hit.m_skill, hit.m_ranged),
                SourceStagger = true, Secondary = SecondaryAttacks.IsCurrent(Player.m_localPlayer), Projectile = hit.m_ranged,
                ProjectileFactor = ProjectileMods.DamageFactor(hit.m_ranged, Progress.Current?.Stats),
                AttackId = HitContext.ActionOverride != 0 ? HitContext.ActionOverride : Series.CurrentAttack,
                Charge = foreign ? null : ChargedAttacks.Current,
                Origin = Player.m_localPlayer != null ? (Vector3?)Player.m_localPlayer.transform.position : null,
                Tags = HitContext.Current,
            };
            hits.Add(hit, budget);
            // Source is computed after the budget is stored, from the Weapon and Tags it was
            // stored with.
            if (hits.TryGetValue(hit, out var locked))
                locked.Source = HitContext.SourceOf(locked.Weapon, locked.Tags);
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Projectile_Setup
        {
            private static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                // Only the local player's projectiles whose hit data already has a budget are
                // registered. The copy omits Rolled and Crit, so hits from the projectile roll
                // their own crit.
                if (owner != Player.m_localPlayer || hitData == null) return;
                if (!hits.TryGetValue(hitData, out var b)) return;
                shots.Remove(__instance);
                // The profile is rebuilt from the projectile's own weapon item when it has one,
                // and otherwise taken from the firing hit.
                shots.Add(__instance, new Budget
                {
                    Mult = b.Mult,
                    Weapon = __instance.m_weapon != null ? WeaponAffixes.For(__instance.m_weapon, true) : b.Weapon,
                    SourceStagger = b.SourceStagger, Secondary = b.Secondary, Projectile = b.Projectile,
                    ProjectileFactor = b.ProjectileFactor, Sums = b.Sums, AttackId = b.AttackId, Source = b.Source,
                    Origin = b.Origin,
                    Charge = b.Charge, Tags = b.Tags,
                });
            }
        }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static class Aoe_Setup_Weapon
        {
            /// <summary>
            /// Records a budget for each local blast made with an item. It applies the projectile
            /// factor and the area, bomb and trap damage to the Aoe's damage, either into the
            /// shot's layered sums or as one shared multiplier.
            /// </summary>
            private static void Postfix(Aoe __instance, Character owner, HitData hitData, ItemDrop.ItemData item)
            {
                if (owner != Player.m_localPlayer || item == null) return;
                var s = Progress.Current?.Stats; if (s == null) return;
                Budget shot = null;
                if (hitData != null) hits.TryGetValue(hitData, out shot);
                // Without its own hit budget, the blast takes the running shot, but only if that
                // shot came from a projectile.
                if (shot == null && currentShot != null && currentShot.Projectile) shot = currentShot;
                // Without a shot, the profile is built from the item, with Projectile and
                // TriggerProjectile attacks counted as projectile.
                var weapon = shot != null ? shot.Weapon : WeaponAffixes.For(item, item.m_shared.m_attack != null && (item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile || item.m_shared.m_attack.m_attackType == Attack.AttackType.TriggerProjectile));
                bool projectile = shot != null ? shot.Projectile : ProjectileMods.IsProjectileAttack(item.m_shared.m_attack);
                float shotFactor = shot != null ? shot.ProjectileFactor : ProjectileMods.DamageFactor(projectile, s);
                float shotProjectileInc = projectile ? ProjectileMods.DamageInc(true, s, weapon.Kind) : 0f;
                // True when the Aoe uses attack settings from a projectile shot's hit;
                // BlastNeedsScaling weighs this together with whether the factor was already
                // applied.
                bool copiesProjectileDamage = __instance.m_useAttackSettings && hitData != null && shot != null && shot.Projectile;
                var scale = __instance.GetComponent<ProjectileBlastScale>();
                if (ProjectileMods.BlastNeedsScaling(projectile, copiesProjectileDamage, scale != null && scale.Applied))
                {
                    // The marker records the applied factor, so a repeated Setup on this Aoe does
                    // not multiply it in again.
                    if (scale == null) scale = __instance.gameObject.AddComponent<ProjectileBlastScale>();
                    __instance.m_damage.Modify(shotFactor);
                    scale.Applied = true;
                    scale.Factor = shotFactor;
                }
                else
                {
                    // When scaling is skipped, a non-copying projectile blast reuses the factor
                    // recorded earlier; the queued projectile increase is dropped in either case.
                    if (projectile && !copiesProjectileDamage && scale != null && scale.Applied)
                        shotFactor = scale.Factor;
                    shotProjectileInc = 0f;
                }
                // mult starts from the shot's outgoing multiplier and gathers the blast's own
                // increases for the recorded budget.
                float mult = shot != null ? shot.Mult : 1f;
                // Layered sums are used only when the Aoe copies a shot's hit; otherwise increases
                // are gathered in shotProjectileInc and applied once further down.
                float[] sums = __instance.m_useAttackSettings && hitData != null && shot != null ? shot.Sums : null;
                if (weapon.Kind == WeaponKind.Bombs || weapon.Kind == WeaponKind.Traps)
                {
                    // Bombs and traps both start from the weapon's damage bonus.
                    float bomb = WeaponAffixes.DamageBonus(weapon, s);
                    if (weapon.Kind == WeaponKind.Traps)
                    {
                        // Traps add their flat damage to the main type, then either layer the
                        // bonus into the sums or queue it.
                        float carried = WeaponAffixes.DamageFlat(weapon, s);
                        if (carried > 0f) Effects.AddToMain(ref __instance.m_damage, carried, carried);
                        if (sums != null)
                        {
                            var d = __instance.m_damage; sums = DamageModel.Layer(ref d, sums, bomb); __instance.m_damage = d;
                        }
                        else shotProjectileInc += bomb;
                    }
                    else bomb += s.Get(Stat.AreaDamagePct, Subjects.Of(Subject.Bombs).Slotted()) + s.Get(Stat.AttrSpirit) * 0.0025f;
                    // Bombs instead fold in bomb area damage plus 0.0025 per point of spirit (40
                    // spirit adds 0.1), and only scale mult. For either kind, mult grows by 1 +
                    // bomb with no floor.
                    mult *= 1f + bomb;
                }
                // Area damage applies to every local blast: flat damage goes to the main type, the
                // increase is layered or queued, and mult is floored at zero.
                var areaCtx = Subjects.Of(Subject.Area);
                var area = areaCtx.Slotted();
                float flat = s.Flat(Stat.DamagePct, area);
                float increased = s.Get(Stat.DamagePct, area);
                if (flat > 0f) Effects.AddToMain(ref __instance.m_damage, flat, flat);
                if (increased != 0f)
                {
                    if (sums != null) { var d = __instance.m_damage; sums = DamageModel.Layer(ref d, sums, increased); __instance.m_damage = d; }
                    else shotProjectileInc += increased;
                    // Queued increases are summed, not multiplied: a projectile increase of 0.2
                    // and an area increase of 0.3 scale the damage by 1.5 in one step below.
                    mult *= Mathf.Max(0f, 1f + increased);
                }
                // every type scales together (D91) - the owner's untouched per-type spread, preserved
                if (sums == null && shotProjectileInc != 0f) __instance.m_damage.Modify(Mathf.Max(0f, 1f + shotProjectileInc));
                // Echo blasts keep the shot's weapon and multiplier but drop its attack id, charge
                // and source. Tags lose Attack and Bow, gain Area and Blast, and pick up Mine and
                // ChainSecond from the current context.
                blasts.Remove(__instance);
                blasts.Add(__instance, new Budget
                {
                    Mult = mult, Weapon = weapon,
                    SourceStagger = shot != null && shot.SourceStagger,
                    Secondary = shot != null && shot.Secondary, Projectile = projectile,
                    ProjectileFactor = shotFactor,
                    Sums = sums, AttackId = shot != null && !Bombs.IsEcho(__instance) ? shot.AttackId : 0,
                    Origin = (shot != null ? shot.Origin : null) ?? __instance.transform.position,
                    Charge = shot != null && !Bombs.IsEcho(__instance) ? shot.Charge : null,
                    Source = shot != null && !Bombs.IsEcho(__instance) ? shot.Source : default(HitSource),
                    Tags = (shot != null ? shot.Tags : HitContext.Current)
                        & ~(HitTag.Attack | HitTag.Bow)
                        | HitTag.Area | HitTag.Blast | (HitContext.Current & (HitTag.Mine | HitTag.ChainSecond)),
                });
            }
        }
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class Aoe_OnHit_Weapon
        {
            /// <summary>
            /// Saves the running shot and switches to this blast's budget when it has one;
            /// otherwise the outer shot stays current during OnHit.
            /// </summary>
            private static void Prefix(Aoe __instance, out Budget __state) { __state = currentShot; if (blasts.TryGetValue(__instance, out var shot)) currentShot = shot; }
            /// <summary>
            /// Harmony finalizers run even when OnHit throws, so the saved shot is restored in
            /// every case.
            /// </summary>
            private static void Finalizer(Budget __state) { currentShot = __state; }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit
        {
            /// <summary>
            /// Unlike the blast patch, a projectile without a budget clears the running shot for
            /// the duration of the call.
            /// </summary>
            private static void Prefix(Projectile __instance, out Budget __state) { __state = currentShot; currentShot = shots.TryGetValue(__instance, out var shot) ? shot : null; }
            private static void Finalizer(Budget __state) { currentShot = __state; }
        }

        /// <summary>
        /// When zero or above, this replaces the relay crit chance in Pass.
        /// </summary>
        internal static float TestRelayChance = -1f;
        internal static void TestMarkCrit(HitData hit)
        {
            hits.Remove(hit);
            // Marks a hit as already crit at the base multiplier, leaving CritFactor at 1.
            hits.Add(hit, new Budget { Mult = 1f, Rolled = true, Crit = true, CritMultiplier = BaseMultiplier, SourceStagger = true });
        }

        public static void Apply(Character victim, HitData hit, StatSet s)
        {
            if (victim == null || victim.IsDead() || hit == null || s == null) return;
            if (Phantoms.Is(hit)) return; // the after-hit swing cannot take the 1.50 the primary hit banked (outside its own context)
            // A thorns hit without a budget gets a rolled one, so the roll below is skipped.
            if (Combat.Thorns.IsHit(hit) && !hits.TryGetValue(hit, out _))
                hits.Add(hit, new Budget { Mult = 1f, Rolled = true, SourceStagger = true }); // thorns never crits; tagged at creation
            // A hit seen for the first time takes its budget from the running shot when there is
            // one, and otherwise from the current context and the hit's skill. Rolled starts false
            // in both cases.
            var b = hits.GetValue(hit, h => new Budget
            {
                Mult = currentShot != null ? currentShot.Mult : Effects.ContextOutgoingMult(h.m_skill, h, s, Player.m_localPlayer),
                Weapon = currentShot != null ? currentShot.Weapon : (h.m_skill != Skills.SkillType.None ? WeaponAffixes.Creation(Player.m_localPlayer, h.m_skill, h.m_ranged) : default(WeaponProfile)),
                SourceStagger = currentShot == null || currentShot.SourceStagger, Secondary = currentShot != null && currentShot.Secondary,
                Projectile = currentShot != null ? currentShot.Projectile : h.m_ranged,
                ProjectileFactor = currentShot != null ? currentShot.ProjectileFactor : 1f,
                Sums = currentShot != null ? currentShot.Sums : null,
                AttackId = currentShot != null ? currentShot.AttackId : 0,
                Source = currentShot != null ? currentShot.Source : default(HitSource),
                Origin = currentShot?.Origin,
                Charge = currentShot?.Charge,
                Tags = currentShot != null ? currentShot.Tags : HitContext.Current
            });
            // Each hit rolls only once; later calls for the same hit return here.
            if (b.Rolled) return;
            // Rolled is set before every early return below, so a failed roll still counts as the
            // hit's roll.
            b.Rolled = true;
            // standing over a vein or a stump is not a threat
            bool gather = hit.m_damage.m_chop > 0 || hit.m_damage.m_pickaxe > 0;
            // A tamed creature is never finished off
            bool execute = !victim.IsTamed() && Levels.IsLow(victim.GetHealth(), victim.GetMaxHealth());
            // Stagger is disseminated before crit runs, so crit may scale the stagger it created.
            if (!b.SourceStagger) { float swinging = WeaponAffixes.Specific(b.Weapon, s, 2, hit.m_damage); if (UnityEngine.Random.value < swinging) hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 100f); Effects.Stagger(hit, 1f + Effects.StaggerInc(b.Weapon, s, b.Secondary, hit.m_damage), Effects.StaggerFlat(b.Weapon, s, b.Secondary, hit.m_damage)); }
            // The target subjects gain VsResource for chopping or mining damage and ChargedAttack
            // for a valid charge; the same set feeds both the chance and the bonus.
            var ctx = TargetSubjects.Of(victim, hit);
            if (gather) ctx.Add(Subject.VsResource);
            if (ValidCharge(b.Charge) != null) ctx.Add(Subject.ChargedAttack);
            // More ailment accumulation on a staggering, immobilized target (D49-B2).
            if (ctx.Fits(Subject.VsImmobilized) && hit.m_staggerMultiplier > 0f && hit.m_staggerMultiplier < 100f)
            {
                float build = s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Staggering, Subject.VsImmobilized).Require(Subject.VsImmobilized));
                // The stagger range excludes the 100 that a forced stagger sets. Example: a
                // stagger increase of 0.5 and a build of 0.3 give a basis of 1.5, so the
                // multiplier grows by 1.8 / 1.5 = 1.2.
                if (build != 0f) { float basis = Mathf.Max(0.01f, 1f + Effects.StaggerInc(b.Weapon, s, b.Secondary, hit.m_damage)); hit.m_staggerMultiplier *= Mathf.Max(0f, (basis + build) / basis); }
            }
            float chance = Chance(Weapon(b.Weapon, s, ctx, b.Secondary, hit), 0f, 0f, execute);
            // Recorded before the roll, so it holds the chance even when the hit does not crit.
            LastChance = chance;
            // Random.value lies in [0, 1], so a chance of 0.18 crits when the draw is below 0.18.
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            // a rolled 1.50 lands on the whole weapon, at the modifier's own slot, and never drops (D69 / D69-B2)
            var criticalCtx = HitContext.Of(hit);
            // The bonus context is the hit's own context plus the target subjects.
            criticalCtx.AddAll(ctx);
            float bonus = Bonus(b.Weapon, s, ctx, b.Secondary, criticalCtx);
            // The budget's Mult is passed in, but Scale cancels it out for any positive value.
            float factor = DamageFactor(s.Has(Stat.CritNoBonus), b.Mult, bonus);
            hit.m_damage.Modify(factor);
            b.CritFactor = factor;
            // CritMultiplier is Scale(1, bonus) = max(1.5 + bonus, 0), even when CritNoBonus holds
            // the applied factor at 1.
            b.Crit = true; b.CritMultiplier = Scale(1f, bonus);
            LastMultiplier = b.CritMultiplier;
            Strikes.Critical(hit, b.AttackId, b.Tags);
            Effects.LastCritTime = Time.time;
            Events.Mark(Trigger.Crit);
            DamageNet.MarkCrit(victim);
            EventGains.FireOnce(Trigger.Crit, b.AttackId, s);
            // Charged-attack gains are granted only for attack-sourced hits on a valid target.
            if (b.Source == HitSource.Attack && ChargedAttacks.ValidTarget(victim, hit))
                ChargedAttacks.Grant(Trigger.Crit, Subjects.None);
        }

        /// <summary>One fragment of a split hit: <paramref name="share"/> of what the hit deals, carrying the parent's rolled crit.</summary>
        public sealed class Relay
        {
            /// <summary>
            /// The budget each fragment takes over: a clone of the parent's budget with its charge
            /// cleared.
            /// </summary>
            internal Budget Made;
            public HitData.DamageTypes Damage;
            /// <summary>
            /// Share is the fraction of the parent hit this relay carries; Push is already scaled
            /// by it.
            /// </summary>
            public float Stagger, Push, Share;
            public Skills.SkillType Skill;
            public float SkillLevel;
            public short ToolTier, ItemLevel;
            public byte WorldLevel;
            public bool Crit;
            public HitTag Tags;

            /// <summary>
            /// Adds a part's damage, at the relay's share and the parent's crit, to what the relay carries.
            /// </summary>
            public void Add(HitData part)
            {
                // A part without a budget adds nothing.
                if (part == null || !hits.TryGetValue(part, out var a)) return;
                var d = part.m_damage;
                d.m_chop = d.m_pickaxe = 0f;  // the same unscaled swing the part was taken from
                d.Modify(Share);
                // When both sides have sums, each damage kind the part deals takes the part's sum
                // in a fresh copy, so arrays held by other budgets stay unchanged; kinds the part
                // does not deal keep the relay's sum.
                if (Made.Sums != null && a.Sums != null)
                {
                    // each kind the part deals takes the part's own layered sum
                    var mine = (float[])Made.Sums.Clone();
                    for (int i = 0; i < 8; i++)
                        if (DamageModel.Get(ref d, DamageModel.All[i]) > 0f) mine[i] = a.Sums[i];
                    Made.Sums = mine;
                }
                // Crit is set only when Pass rolled a crit for this relay, so an inherited crit
                // does not scale parts added later.
                if (Crit) d.Modify(Made.CritFactor);  // the crit that fell on whatever the part did as well
                Damage.Add(d);
            }
        }

        /// <summary>The share of the pending hit, and the tags to carry.</summary>
        public static Relay Pass(HitData hit, StatSet s, float share, HitTag tags)
        {
            if (hit == null || s == null) return null;
            // Uses the hit's own budget, otherwise the running shot; with neither there is nothing
            // to relay.
            if (!hits.TryGetValue(hit, out var made)) made = currentShot; if (made == null) return null;
            var part = made.MemberwiseCloneBudget(); part.Charge = null; // one charge releases once
            part.Tags = (part.Tags & ~(HitTag.Attack | HitTag.Bow)) | tags;
            var d = hit.m_damage;
            Effects.ConvertPickaxeDamage(ref d, true, part.Weapon.Kind);
            d.m_chop = d.m_pickaxe = 0f;                 // a floating part does not mine or cut
            // Area DamagePct rides a part of a hit that was not already marked Area|Blast.
            if ((made.Tags & (HitTag.Area | HitTag.Blast)) == 0)
            {
                var areaCtx = Subjects.Of(Subject.Area).Slotted();
                float flat = s.Flat(Stat.DamagePct, areaCtx), increased = s.Get(Stat.DamagePct, areaCtx);
                if (flat > 0f) Effects.AddToMain(ref d, flat, flat);
                if (increased != 0f) { if (part.Sums != null) part.Sums = DamageModel.Layer(ref d, part.Sums, increased); else d.Modify(Mathf.Max(0f, 1f + increased)); }
            }
            // The share is taken after the area terms, so the flat area damage is scaled by it
            // too: a share of 0.25 turns a flat 8 into 2.
            d.Modify(share);
            // A forced stagger of 100 or more becomes Effects.StaggerShare for the fragment; lower
            // multipliers pass through unscaled.
            var later = new Relay
            {
                Made = part, Share = share, Tags = part.Tags, Skill = hit.m_skill, SkillLevel = hit.m_skillLevel, ToolTier = hit.m_toolTier,
                ItemLevel = hit.m_itemLevel, WorldLevel = hit.m_itemWorldLevel,
                Push = hit.m_pushForce * share, Stagger = hit.m_staggerMultiplier >= 100f ? Effects.StaggerShare : hit.m_staggerMultiplier,
            };
            // Only an unrolled budget rolls here, with no target subjects and no execute term. An
            // inherited roll keeps its state and leaves Crit false on the relay.
            if (!part.Rolled)
            {
                part.Rolled = true; LastRelayChance = Chance(Weapon(part.Weapon, s, Subjects.None, part.Secondary, hit), 0f, 0f, false);
                float chance = TestRelayChance >= 0f ? TestRelayChance : LastRelayChance;
                if (chance > 0f && UnityEngine.Random.value < chance)
                {
                    float bonus = Bonus(part.Weapon, s, Subjects.None, part.Secondary, HitContext.Of(hit));
                    float factor = DamageFactor(s.Has(Stat.CritNoBonus), part.Mult, bonus);
                    // The crit factor is applied to the relay's damage and kept on the budget, so
                    // Add can scale later parts the same way.
                    d.Modify(factor);
                    part.CritFactor = factor;
                    part.Crit = true; part.CritMultiplier = Scale(1f, bonus);
                    later.Crit = true;
                    Effects.LastCritTime = Time.time; Events.Mark(Trigger.Crit); EventGains.FireOnce(Trigger.Crit, part.AttackId, s);
                }
            }
            later.Damage = d;
            return later;
        }

        /// <summary>
        /// Each stamped hit gets its own clone of the relay budget. The budget has always been
        /// rolled by Pass, so Apply will not roll the stamped hit again.
        /// </summary>
        public static void Stamp(Relay r, HitData hit, Character victim)
        {
            if (r == null || hit == null) return;
            hits.Remove(hit); hits.Add(hit, r.Made.MemberwiseCloneBudget());
            // The victim is marked only for a crit rolled in Pass.
            if (r.Crit && victim != null) DamageNet.MarkCrit(victim);
        }

        public static bool CritOf(HitData hit, out float multiplier)
        {
            multiplier = 1f;
            // Only a hit whose budget records a crit reports true; otherwise the multiplier stays
            // 1.
            if (hit == null || !hits.TryGetValue(hit, out var b) || !b.Crit) return false;
            multiplier = b.CritMultiplier; return true;
        }

        public static float CritFactorOf(HitData hit)
        {
            // Returns 1 when the hit has no budget or did not crit.
            return hit != null && hits.TryGetValue(hit, out var b) ? b.CritFactor : 1f;
        }

        /// <summary>
        /// Rolls a separate crit for a phantom strike from source's budget, without changing the
        /// source hit or its budget, and returns the damage factor for the caller to apply (1 means
        /// no crit). Unlike Apply, it adds PhantomStrike to the target subjects and records no last
        /// chance.
        /// </summary>
        public static float PhantomCrit(Character victim, HitData source, StatSet s)
        {
            if (victim == null || victim.IsDead() || source == null || s == null) return 1f;
            if (!hits.TryGetValue(source, out var budget)) return 1f;
            bool execute = !victim.IsTamed() && Levels.IsLow(victim.GetHealth(), victim.GetMaxHealth());
            var ctx = TargetSubjects.Of(victim, source); ctx.Add(Subject.PhantomStrike);
            if (ValidCharge(budget.Charge) != null) ctx.Add(Subject.ChargedAttack);
            float chance = Chance(Weapon(budget.Weapon, s, ctx, budget.Secondary, source), 0f, 0f, execute);
            if (chance <= 0f || UnityEngine.Random.value >= chance) return 1f;
            var criticalCtx = HitContext.Of(source);
            criticalCtx.AddAll(ctx);
            DamageNet.MarkCrit(victim);
            return DamageFactor(s.Has(Stat.CritNoBonus), budget.Mult, Bonus(budget.Weapon, s, ctx, budget.Secondary, criticalCtx));
        }
    }
}
