/*
 * Applies the local player's passive-tree stats to the running game through Harmony patches and
 * helper methods. It stretches status-effect and ailment durations and strengthens drunk potions
 * and meads. It builds the local player's outgoing blows, softens incoming damage, and reshapes
 * food pools, comfort, attack animation speed, ships, carts, pickup range, skills and building
 * refunds. Most patches return early unless the instance is Player.m_localPlayer and
 * Progress.Current has a stat set. Static fields carry state between calls: ConsumeItem records
 * the drink in the Drank fields for the current frame, which AddStatusEffect and SE_Stats.Setup
 * then read; GetRandomSkillFactor stores LastSkillFactor for BuildBlow's flat damage; the
 * animation patches share animBase and lastFactor.
 */
using BepInEx.Configuration;
using HarmonyLib;

using PassiveTree.Loot;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using PassiveTree.UI;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    /// <summary>
    /// Static holder for the patches and helpers; the static fields below are shared by all of them
    /// and carry state between separate game calls.
    /// </summary>
    public static class Effects
    {
        /// <summary>
        /// Bound elsewhere; StaggerShare reads it clamped to 0.01..1 and falls back to 0.2 while it
        /// is still null.
        /// </summary>
        public static ConfigEntry<float> StaggerVanilla;

        /// <summary>
        /// Replaces stagger decay for non-player characters; players and a null instance fall
        /// through to the vanilla method.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateStagger))]
        static class Character_UpdateStagger_Slower
        {
            /// <summary>
            /// A stagger factor of zero or less skips vanilla entirely and leaves m_staggerDamage
            /// as it was. Otherwise the meter drains at meter / 5 * StaggerShare per second,
            /// floored at 0. Example: max health 1000 and factor 0.5 give a meter of 500; with
            /// share 0.2 that drains 20 per second, so dt 0.02 removes 0.4.
            /// </summary>
            static bool Prefix(Character __instance, float dt)
            {
                if (__instance == null) return true;
                if (__instance.IsPlayer()) return true;
                if (__instance.m_staggerDamageFactor <= 0f) return false;

                float meter = __instance.GetMaxHealth() * __instance.m_staggerDamageFactor;
                __instance.m_staggerDamage = Mathf.Max(0f, __instance.m_staggerDamage - meter / 5f * StaggerShare * dt);
                return false;
            }
        }

        // Pieces the local player built take less damage.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
        static class WearNTear_ApplyDamage
        {
            /// <summary>
            /// The reduction is capped at 75%, and only pieces whose creator id equals the local
            /// player's id are affected. Example: a stat of 0.3 leaves 70% of the damage; a stat of
            /// 1.2 is capped, leaving 25%.
            /// </summary>
            static void Prefix(WearNTear __instance, ref float damage)
            {
                var p = Player.m_localPlayer;
                if (p == null) return;
                float resist = Mathf.Min(0.75f, Progress.Current.Stats.Get(Stat.BuildDurabilityPct));
                if (resist <= 0f) return;
                var piece = __instance.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != p.GetPlayerID()) return;
                damage *= 1f - resist;
            }
        }

        /// <summary>
        /// Runs after each AddDamage on a poison effect and rescales the time left on the local
        /// player's own poisoning.
        /// </summary>
        [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
        static class PoisonOnYou
        {
            /// <summary>
            /// The factor comes from OwnAilmentDuration, is clamped to 0.1..3, multiplies the
            /// current m_ttl, and is passed to Ailments.Stretch so the effect's other timing can
            /// follow. A factor of about 1 changes nothing.
            /// </summary>
            static void Postfix(SE_Poison __instance)
            {
                if (__instance == null || __instance.m_character == null
                    || __instance.m_character != Player.m_localPlayer || __instance.m_ttl <= 0f) return;
                float f = Effects.OwnAilmentDuration(Subject.Poisoning);
                if (Mathf.Approximately(f, 1f)) return;
                f = Mathf.Clamp(f, 0.1f, 3f);
                __instance.m_ttl *= f;
                Ailments.Stretch(__instance, f);
            }
        }

        /// <summary>
        /// Name hashes of harmful vanilla effects. In the AddStatusEffect postfix a match means the
        /// effect is treated as an ailment and never reaches the buff-duration path below.
        /// </summary>
        static readonly int[] Harmful =
        {
            SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectFrost,
            SEMan.s_statusEffectFreezing, SEMan.s_statusEffectCold, SEMan.s_statusEffectWet,
            SEMan.s_statusEffectSmoked, SEMan.s_statusEffectTared,
            SEMan.s_statusEffectSpirit, SEMan.s_statusEffectLightning, SEMan.s_statusEffectEncumbered,
            SEMan.s_statusEffectSoftDeath
        };

        /// <summary>
        /// Postfix on the five-argument AddStatusEffect overload, reading the effect instance it
        /// returned.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
        static class SEMan_AddStatusEffect
        {
            /// <summary>
            /// Skips effects on anyone but the local player, the tree's own SE_PassiveTree, effects
            /// with no timer (m_ttl &lt;= 0), and calls made while TrinketAdrenaline.DeliveredDepth
            /// is above zero.
            /// </summary>
            static void Postfix(SEMan __instance, StatusEffect __result)
            {
                if (__result == null || Player.m_localPlayer == null || __instance.m_character != Player.m_localPlayer) return;
                if (__result is SE_PassiveTree || __result.m_ttl <= 0f) return;
                if (TrinketAdrenaline.DeliveredDepth > 0) return;

                // Compared against the Harmful hashes. Burning uses the player's own ailment
                // duration, clamped to 0.1..3. Wet, cold, freezing, smoked and tared use
                // EffectDuration.Local(0) capped at 3. The remaining harmful effects return
                // untouched.
                int hash = __result.name.GetStableHashCode();
                foreach (int h in Harmful)
                {
                    if (h != hash) continue;

                    if (h == SEMan.s_statusEffectBurning)
                    {
                        float ff = OwnAilmentDuration(Subject.Burning);
                        if (!Mathf.Approximately(ff, 1f))
                            __result.m_ttl *= Mathf.Clamp(ff, 0.1f, 3f);
                        return;
                    }
                    if (h == SEMan.s_statusEffectWet || h == SEMan.s_statusEffectCold
                        || h == SEMan.s_statusEffectFreezing || h == SEMan.s_statusEffectSmoked
                        || h == SEMan.s_statusEffectTared)
                    {
                        float f = EffectDuration.Local(0f);
                        if (!Mathf.Approximately(f, 1f))
                            __result.m_ttl *= Mathf.Min(3f, f);
                    }
                    return;
                }

                // Reached only by effects that are not in Harmful.
                var stats = Progress.Current.Stats;

                // A mead's restore is not a buff - leave it alone.
                bool brewed = Time.frameCount == DrankFrame && hash == DrankHash;
                // An effect that only restores is skipped, but a mead's restore is still handed to
                // Meads.Remember.
                if (Meads.RestoreOnly(__result))
                {
                    if (brewed && DrankKind == BrewKind.Mead) Meads.Remember(__result);
                    return;
                }

                // d is 1 plus every duration increase that applies. Potions and meads add the
                // potion-duration stat (negatives ignored); meads add the clamped keep value, the
                // belt-cell keep and Meads.Duration. Example: a buff increase of 0.2 and potion
                // duration 0.3 make d 1.5, so Local receives 0.5 and the result is capped at 3x.
                float d = 1f + BuffInc(stats);
                if (brewed && (DrankKind == BrewKind.Potion || DrankKind == BrewKind.Mead))
                    d += Mathf.Max(0f, stats.Get(Stat.PotionDurationPct));
                if (brewed && DrankKind == BrewKind.Mead)
                {
                    d += StatText.Clamp(Stat.MeadKeepPct, DrankKeep) + DrankCellKeep;
                    d += Meads.Duration(stats);
                    Meads.Remember(__result);
                }
                float f2 = EffectDuration.Local(d - 1f);
                if (!Mathf.Approximately(f2, 1f))
                    __result.m_ttl *= Mathf.Min(3f, f2);
                // Records the ttl after scaling so a later SetLevel that resets it can be detected
                // and stretched again.
                BuffScaled.Remember(__result);
            }
        }

        // A buff whose duration was stretched once; a later SetLevel that resets its Ttl is stretched again.
        static class BuffScaled
        {
            /// <summary>
            /// Holds the ttl as it stood right after the last scaling.
            /// </summary>
            sealed class Box { public float Ttl; }
            /// <summary>
            /// Keyed weakly by the effect instance, so an entry disappears once its effect is
            /// collected and does not keep it alive.
            /// </summary>
            static readonly ConditionalWeakTable<StatusEffect, Box> seen = new ConditionalWeakTable<StatusEffect, Box>();

            public static void Remember(StatusEffect se)
            {
                // GetValue creates the box on first sight; later calls overwrite the stored ttl.
                if (se != null) seen.GetValue(se, _ => new Box()).Ttl = se.m_ttl;
            }

            /// <summary>
            /// Only effects that Remember has seen are rescaled, so Harmful ones and restore-only
            /// meads are never touched here. A ttl that still matches the stored one means SetLevel
            /// did not reset it, and nothing happens. The rescale uses only BuffInc, without the
            /// potion or mead extras of the first pass, and stores the new ttl so it does not
            /// compound.
            /// </summary>
            public static void AfterSetLevel(StatusEffect se)
            {
                if (se == null || se.m_ttl <= 0f
                    || Player.m_localPlayer == null || se.m_character != Player.m_localPlayer) return;
                Box b;
                if (!seen.TryGetValue(se, out b) || Mathf.Approximately(b.Ttl, se.m_ttl)) return;
                if (TrinketAdrenaline.DeliveredDepth > 0) return;

                var stats = Progress.Current?.Stats;
                if (stats == null) return;
                float f = EffectDuration.Local(Effects.BuffInc(stats));
                if (!Mathf.Approximately(f, 1f)) se.m_ttl *= Mathf.Min(3f, f);
                b.Ttl = se.m_ttl;
            }
        }

        /// <summary>
        /// Shield effects can reset their duration in SetLevel, so the buff stretch is reapplied
        /// afterwards.
        /// </summary>
        [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.SetLevel))]
        static class SE_Shield_SetLevel_KeepDuration
        {
            static void Postfix(SE_Shield __instance) { BuffScaled.AfterSetLevel(__instance); }
        }

        /// <summary>
        /// Same reapplication for react effects.
        /// </summary>
        [HarmonyPatch(typeof(SE_React), nameof(SE_React.SetLevel))]
        static class SE_React_SetLevel_KeepDuration
        {
            static void Postfix(SE_React __instance) { BuffScaled.AfterSetLevel(__instance); }
        }

        /// <summary>
        /// Brews run before Setup copies the stat values, only for the local player and only in the
        /// frame ConsumeItem recorded a drink.
        /// </summary>
        [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.Setup))]
        static class SE_Stats_Setup_Brew
        {
            static void Prefix(SE_Stats __instance, Character character)
            {
                if (character == null || character != Player.m_localPlayer || Time.frameCount != DrankFrame) return;
                var s = Progress.Current?.Stats;
                if (s == null) return;
                try
                {
                    // Any exception from Brew is passed to Guard.Report and swallowed, so the
                    // vanilla Setup still runs.
                    Brew(__instance, s);
                }
                catch (Exception e)
                {
                    Guard.Report("сила напитка", e);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        static class Player_ConsumeItem_Brew
        {
            /// <summary>
            /// All Drank fields are cleared first, so a non-brew item leaves no stale record for a
            /// later effect. Only potions and meads with a consume status effect set the frame,
            /// hash, kind, power and keep. Belt-cell keep and potency count only for meads taken
            /// from UniqueBelts.DrinkingFrom.
            /// </summary>
            static void Prefix(Player __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer) return;
                DrankFrame = -1;
                DrankHash = 0;
                DrankCellPower = DrankCellKeep = DrankKeep = DrankPower = 0f;
                DrankKind = BrewKind.None;
                var se = item?.m_shared?.m_consumeStatusEffect;
                var kind = Brewing.Kind(item);
                if (se == null || (kind != BrewKind.Potion && kind != BrewKind.Mead)) return;
                DrankFrame = Time.frameCount;
                DrankHash = se.NameHash();
                DrankKind = kind;
                DrankPower = Brewing.Power(item);
                DrankKeep = Brewing.Keep(item);
                var cell = UniqueBelts.DrinkingFrom;
                DrankCellKeep = cell != null && kind == BrewKind.Mead ? UniqueBelts.CellDuration(cell) : 0f;
                DrankCellPower = cell != null && kind == BrewKind.Mead ? UniqueBelts.CellPotency(cell) : 0f;
            }
        }

        /// <summary>
        /// Rechecks the frame and the effect's hash, because other SE_Stats effects may be set up
        /// in the same frame as the drink. Only SE_Stats effects can be strengthened.
        /// </summary>
        static void Brew(StatusEffect se, StatSet s)
        {
            if (Time.frameCount != DrankFrame || se.NameHash() != DrankHash || !(se is SE_Stats st)) return;
            if (DrankKind != BrewKind.Potion && DrankKind != BrewKind.Mead) return;

            // k multiplies three factors: 1 plus the capped power, for meads 1 plus Meads.Effect
            // floored at 0, and 1 plus the belt-cell potency. Example: capped power 0.2, mead
            // effect 0.1 and no cell give 1.2 * 1.1 * 1 = 1.32.
            var cap = Brewing.Cap(DrankPower, Brewing.PowerStat(DrankKind));
            float k = (1f + Mathf.Max(0f, cap))
                      * (DrankKind == BrewKind.Mead ? Mathf.Max(0f, 1f + Meads.Effect(s)) : 1f)
                      * (1f + Mathf.Max(0f, DrankCellPower));
            // The mead masteries run before the k check, so they apply even to a mead with no
            // extra strength.
            if (DrankKind == BrewKind.Mead && s.Has(Stat.MasteryMead1)) Meads.Measure(st);
            if (DrankKind == BrewKind.Mead && s.Has(Stat.MasteryMead2)) Shares.ShareMead(st);

            if (Mathf.Approximately(k, 1f)) return;
            Potent(st, k);
        }

        // Stamina-use and similar modifiers are floored at -90% so a strong brew never turns a cost into a refund.
        public static void Potent(SE_Stats st, float k)
        {
            // Modifiers pass through F, which scales them by k and floors the result at -0.9.
            // Example: -0.5 at k = 2 becomes -1.0, then -0.9. Plain amounts are multiplied by k.
            // Regen and damage multipliers scale only their distance from 1, so 1.5 at k = 2
            // becomes 2.0.
            float F(float v) => Mathf.Max(-0.9f, v * k);
            st.m_healthUpFront *= k;
            st.m_healthOverTime *= k;
            st.m_healthPerTick *= k;
            st.m_staminaUpFront *= k;
            st.m_staminaOverTime *= k;
            st.m_eitrUpFront *= k;
            st.m_eitrOverTime *= k;
            st.m_addMaxCarryWeight *= k;
            st.m_healthRegenMultiplier = 1f + (st.m_healthRegenMultiplier - 1f) * k;
            st.m_staminaRegenMultiplier = 1f + (st.m_staminaRegenMultiplier - 1f) * k;
            st.m_eitrRegenMultiplier = 1f + (st.m_eitrRegenMultiplier - 1f) * k;
            st.m_runStaminaDrainModifier = F(st.m_runStaminaDrainModifier);
            st.m_jumpStaminaUseModifier = F(st.m_jumpStaminaUseModifier);
            st.m_attackStaminaUseModifier = F(st.m_attackStaminaUseModifier);
            st.m_blockStaminaUseModifier = F(st.m_blockStaminaUseModifier);
            st.m_dodgeStaminaUseModifier = F(st.m_dodgeStaminaUseModifier);
            st.m_swimStaminaUseModifier = F(st.m_swimStaminaUseModifier);
            st.m_homeItemStaminaUseModifier = F(st.m_homeItemStaminaUseModifier);
            st.m_sneakStaminaUseModifier = F(st.m_sneakStaminaUseModifier);
            st.m_runStaminaUseModifier = F(st.m_runStaminaUseModifier);
            st.m_windRunStaminaModifier = F(st.m_windRunStaminaModifier);
            st.m_speedModifier *= k;
            st.m_swimSpeedModifier *= k;
            st.m_windMovementModifier *= k;
            st.m_noiseModifier = F(st.m_noiseModifier);
            st.m_stealthModifier *= k;
            st.m_fallDamageModifier = F(st.m_fallDamageModifier);
            st.m_raiseSkillModifier *= k;
            st.m_skillLevelModifier *= k;
            st.m_skillLevelModifier2 *= k;
            st.m_addArmor *= k;
            st.m_staggerModifier *= k;
            st.m_adrenalineModifier *= k;
            st.m_adrenalineUpFront *= k;
            st.m_damageModifier = 1f + (st.m_damageModifier - 1f) * k;
            // The percentage modifiers are edited on a local copy and written back to the effect
            // afterwards.
            var d = st.m_percentigeDamageModifiers;
            d.m_damage *= k; d.m_blunt *= k; d.m_slash *= k; d.m_pierce *= k;
            d.m_chop *= k; d.m_pickaxe *= k; d.m_fire *= k; d.m_frost *= k;
            d.m_lightning *= k; d.m_poison *= k; d.m_spirit *= k;
            st.m_percentigeDamageModifiers = d;
            // Records the factor applied to this effect through MeadPotency.
            MeadPotency.Remember(st, k);
        }

        /// <summary>
        /// BuildBlow sets this on a resource crit; RecentlyCrit is true for CritWindow seconds
        /// after it. The -100 start keeps that window closed until the first crit, and
        /// OnslaughtUntil starts the same way so Onslaught starts false.
        /// </summary>
        public static float LastCritTime = -100f;
        public static float OnslaughtUntil = -100f;

        /// <summary>
        /// Set by BuildBlow when a resource hit carries chop or pickaxe damage; both start far
        /// enough back to count as long ago.
        /// </summary>
        public static float LastChopTime = -100f;
        public static float LastMineTime = -100f;

        /// <summary>
        /// Plain flags shared with other code; nothing in this class sets them.
        /// </summary>
        public static bool OnPavedGround;
        public static bool OnTrailGround;

        /// <summary>
        /// Share of a gathering-fist hit's physical damage added to chop and again to pickaxe.
        /// Example: 50 physical gives 30 of each before increases.
        /// </summary>
        public const float FistToolShare = 0.6f;

        /// <summary>
        /// Used as the base attack-speed increase while Onslaught is active, and as the half-width
        /// of the skill-factor roll in the GetRandomSkillFactor prefix.
        /// </summary>
        public const float OnslaughtBase = 0.15f;


        public const float OnslaughtSeconds = 12f;
        public const float GatherWindow = 6f;

        public const float CritWindow = 4f;

        /// <summary>
        /// Unscaled time before which ConditionsTick will not re-apply the tree effect's stats;
        /// this throttles it to once every 0.25 seconds.
        /// </summary>
        static float nextSourceRefresh;

        /// <summary>
        /// Builds an outgoing blow in a fixed order: oils, the increase multiplier dS, flat damage,
        /// gathering fists, conversion, resource crits, scaling by dS, per-type layer increases,
        /// the ammo re-measure, the more multiplier, the resource re-layering, stun, stagger and
        /// knockback. With dry set (DryBlow), random stun, the charge bonus, gather tracing,
        /// ailment capture, shaping and the knockback tail are skipped, and the target counts as a
        /// creature.
        /// </summary>
        public static void BuildBlow(Character me, Skills.SkillType skill, ref HitData hitData, StatSet s, bool dry)
        {
            // For a foreign profile the held item is the override, but only for the local player;
            // otherwise it is null and no oil applies.
            bool foreign = WeaponAffixes.Foreign(me);
            var held = foreign
                ? (WeaponAffixes.Override != null && me == Player.m_localPlayer
                    ? WeaponAffixes.Override : null)
                : HeldBy(me);
            // Oil goes on any melee hit that has damage, and on a ranged hit only when the held
            // item is staff-oiled and still has oil left.
            if (!Harmless(hitData.m_damage) && (!hitData.m_ranged || (Oils.StaffOil(held) && Oils.Left(held) > 0f)))
                Oils.AddTo(hitData, held);

            var profile = WeaponAffixes.Creation(me, skill, hitData.m_ranged);
            float dS = ContextOutgoingMult(skill, hitData, s, me);

            // The charge bonus needs a plain attack whose series came from a run, and is never
            // added in a dry preview.
            bool swung = HitContext.SourceOf(profile, HitContext.Current) == HitSource.Attack;
            if (!dry && swung && Series.FromRun(Series.CurrentAttack))
                dS += ChargeBonus(s, me);

            // When the ammo splits damage, g is the share the ammunition supplied and its increase
            // is applied later per type; otherwise the projectile increase joins dS directly.
            bool splitsAmmo = hitData.m_ranged && ProjectileMods.SplitsAmmo(profile);
            float g = splitsAmmo ? ProjectileMods.AmmoShare() : 0f;
            if (hitData.m_ranged && !splitsAmmo)
                dS += ProjectileMods.DamageInc(true, s, profile.Kind);
            if (Torch(me))
                dS += s.Get(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());

            // A dry blow counts as hitting a creature, so the resource-only branches (fist
            // gathering, resource crits, chop and pickaxe layers) never run in a preview.
            Character tc = hitData.m_hitCollider?.GetComponentInParent<Character>();
            bool targetCreature = tc != null || dry;

            // Bare-hand flat blunt is scaled by the last rolled skill factor. Example: 10 flat and
            // a factor of 0.8 add 8 blunt.
            if (skill == Skills.SkillType.Unarmed && BareHanded(me))
            {
                float bare = BareHandFlat(s);
                if (bare > 0f) hitData.m_damage.m_blunt += bare * LastSkillFactor;
            }
            AddFlatDamage(ref hitData.m_damage, skill, hitData.m_ranged, s, me, profile);

            // Gathering fists turn a share of the physical blow into chop and pickaxe damage.
            bool unarmed = skill == Skills.SkillType.Unarmed && s.Has(Stat.UnarmedGather);
            // Only when nothing living was hit. tool = (physical * 0.6 + fist-resource flat) * (1
            // + increase). Example: 40 physical, 5 flat and a 0.25 increase give (24 + 5) * 1.25 =
            // 36.25, added to chop and to pickaxe each.
            if (unarmed && !targetCreature)
            {
                var fistResource = Subjects.Of(Subject.Fists, Subject.VsResource).Slotted();
                float inc = 1f + Mathf.Max(0f, s.Get(Stat.DamagePct, fistResource));
                float tool = (hitData.m_damage.GetTotalPhysicalDamage() * FistToolShare
                    + Mathf.Max(0f, s.Flat(Stat.DamagePct, fistResource))) * inc;
                hitData.m_damage.m_chop += tool;
                hitData.m_damage.m_pickaxe += tool;
            }

            // conv collects what conversion moved between types so the same dS scaling can later
            // be applied to it.
            var conv = new Conversion.Converted();
            bool charging = !foreign && ChargedAttacks.Current != null;
            var tracked = HitContext.Building(
                profile, SecondaryAttacks.IsCurrent(me), hitData.m_ranged, charging, HitContext.Current);
            if (tc != null) tracked.AddAll(TargetSubjects.Of(tc, hitData));
            // The item's local gains are measured before conversion and added back afterwards, so
            // conversion does not move them a second time.
            float[] localIn = ItemAffixes.LocalGains(held, ref hitData.m_damage);
            Conversion.Hit(ref hitData.m_damage, s, tracked, conv, (HitContext.Current & HitTag.Slam) != 0);
            ItemAffixes.ConvertedLocal(held, ref hitData.m_damage, conv);
            ItemAffixes.AddLocalGains(held, ref hitData.m_damage, localIn);
            // tooled is judged after conversion, so damage converted into chop or pickaxe counts
            // too.
            bool tooled = hitData.m_damage.m_chop > 0f || hitData.m_damage.m_pickaxe > 0f;
            bool onResource = tooled && !targetCreature;
            bool treeHit = hitData.m_hitCollider != null && (hitData.m_hitCollider.GetComponentInParent<TreeBase>() != null
                    || hitData.m_hitCollider.GetComponentInParent<TreeLog>() != null);
            // Tree status needs a resource hit with chop on a collider whose parent has a TreeBase
            // or TreeLog.
            bool treeResource = ResourceMasteries.IsTreeResource(onResource, hitData.m_damage.m_chop > 0f, treeHit);

            // Stored before any crit or dS scaling is applied.
            CriticalHits.Remember(hitData, dS, onResource);

            // The increase part of dS, never below -1 (dS 1.4 gives 0.4); the chop and pickaxe
            // re-layering below measures its extra increases against this.
            float hitCrit = Mathf.Max(0f, dS) - 1f;
            float critChance = CriticalHits.Weapon(
                profile, s, tooled ? Subjects.Of(Subject.VsResource) : Subjects.None, SecondaryAttacks.IsCurrent(me));
            critChance = ResourceMasteries.CritChance(critChance, treeResource, s.Has(Stat.DoubleTreeCritChance));
            // Crits here fire only on resource hits. The multiplier is 1.5 plus crit damage,
            // weapon-specific and secondary bonuses, or exactly 1 with CritNoBonus, which still
            // records the crit. Example: dS 1.4 with crit damage 0.3 becomes 1.4 * 1.8 = 2.52.
            if (onResource && critChance > 0f && UnityEngine.Random.value < critChance)
            {
                dS *= s.Has(Stat.CritNoBonus) ? 1f : 1.5f
                    + s.Get(Stat.CritDamagePct) + WeaponAffixes.Specific(profile, s, 1)
                    + SecondaryAttacks.Bonus(SecondaryAttacks.IsCurrent(me), s, Stat.CritDamagePct);
                LastCritTime = Time.time;
                Events.Mark(Trigger.Crit);
            }

            // The values before scaling go to GatherTrace together with the scaled ones.
            float chop0 = hitData.m_damage.m_chop, pick0 = hitData.m_damage.m_pickaxe;
            hitData.m_damage.Modify(Mathf.Max(0f, dS));
            conv.Scale(Mathf.Max(0f, dS));
            if (!dry)
                GatherTrace.Swing(chop0, pick0, hitData.m_damage.m_chop, hitData.m_damage.m_pickaxe,
                    Mathf.Max(0f, dS), skill, s);

            // Runs after scaling, so a pickaxe hitting a creature carries its scaled pickaxe
            // damage over as pierce.
            ConvertPickaxeDamage(ref hitData.m_damage, targetCreature, profile.Kind);

            // Taken after a possible resource crit, so the crit is part of the skill factor handed
            // to the layers and to shaping.
            float skillFactor = Mathf.Max(0f, dS) - 1f;
            // layerInc holds one increase per damage kind, indexed like DamageModel.All, and is
            // reused by the ammo re-measure.
            float[] layerInc = DamageModel.Increase(ref hitData.m_damage, s, skillFactor, conv);
            CriticalHits.NoteLayers(hitData, layerInc);

            // The share of each point the ammunition supplied is re-measured with the shot's own increases.
            if (splitsAmmo && g > 0f)
            {
                float kPhys = WeaponAffixes.DamageBonus(profile, s);
                float kElem = ProjectileMods.AmmoInc(profile, s);
                for (int di = 0; di < 8; di++)
                {
                    var kind = DamageModel.All[di];
                    float v = DamageModel.Get(ref hitData.m_damage, kind);
                    if (v <= 0f) continue;
                    float L = 1f + layerInc[di];
                    float k = L > 0f
                        ? Mathf.Max(0f, L - kPhys + kElem + DamageModel.ShotIncrease(s, kind, Subjects.OfKind(profile.Kind))) / L
                        : 1f;
                    DamageModel.Set(ref hitData.m_damage, kind, v * (1f - g) + v * g * k);
                }
            }

            // The more multiplier covers every damage type except chop and pickaxe, which get
            // their own re-layering below.
            float more = MoreDamage.Of(TreeSkillOf(me, skill), s) * Rage.DamageMore(profile);
            if (more != 1f)
            {
                hitData.m_damage.m_blunt *= more;
                hitData.m_damage.m_slash *= more;
                hitData.m_damage.m_pierce *= more;
                hitData.m_damage.m_damage *= more;
                hitData.m_damage.m_fire *= more;
                hitData.m_damage.m_frost *= more;
                hitData.m_damage.m_lightning *= more;
                hitData.m_damage.m_poison *= more;
                hitData.m_damage.m_spirit *= more;
            }

            // The fist tool tier can only raise the hit's tier, never lower it.
            if (unarmed)
            {
                int tier = FistTool.TierFor(s, hitData.m_hitCollider);
                if (tier > hitData.m_toolTier) hitData.m_toolTier = (short)tier;
            }

            // The generic resource increase, added to both the chop and the pickaxe match.
            float resourceMitmatch = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsResource).Slotted());
            // The chop value already carries 1 + hitCrit; LayerOn rebases it to 1 + hitCrit +
            // match, and the tree/resource flat is added at that full rate. Example: hitCrit 0.4,
            // match 0.3, chop 14 and flat 5 give 14 * 1.7 / 1.4 + 5 * 1.7 = 25.5.
            if (onResource && hitData.m_damage.m_chop > 0f)
            {
                float genericFlat = s.Flat(Stat.DamagePct, Subjects.Of(Subject.VsTree, Subject.VsResource).Slotted());
                float chopMatch = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted()) + resourceMitmatch;
                hitData.m_damage.m_chop = hitData.m_damage.m_chop * LayerOn(hitCrit, chopMatch)
                    + genericFlat * Mathf.Max(0f, 1f + hitCrit + chopMatch);
                LastChopTime = Time.time;
            }

            // Same rebasing for pickaxe, matching ore subjects instead of trees.
            if (onResource && hitData.m_damage.m_pickaxe > 0f)
            {
                float genericFlat = s.Flat(Stat.DamagePct, Subjects.Of(Subject.VsOre, Subject.VsResource).Slotted());
                float pickaxeMatch = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted()) + resourceMitmatch;
                hitData.m_damage.m_pickaxe = hitData.m_damage.m_pickaxe * LayerOn(hitCrit, pickaxeMatch)
                    + genericFlat * Mathf.Max(0f, 1f + hitCrit + pickaxeMatch);
                LastMineTime = Time.time;
            }

            bool shocked = hitData.m_damage.m_lightning > 0f;

            // Shock stun chance counts only while lightning damage is present.
            float stunChance = s.Get(Stat.StunChance) + WeaponAffixes.Specific(profile, s, 2, hitData.m_damage)
                + (shocked ? s.Get(Stat.ShockStunChance) : 0f);
            // A stun sets the stagger multiplier to at least 100; Stagger treats 100 or more as
            // final and leaves it.
            if (!dry && stunChance > 0f && UnityEngine.Random.value < stunChance)
                hitData.m_staggerMultiplier = Mathf.Max(hitData.m_staggerMultiplier, 100f);

            // The projectile damage factor applies last, after every flat and layer step.
            hitData.m_damage.Modify(ProjectileMods.DamageFactor(hitData.m_ranged, s));

            bool secondary = SecondaryAttacks.IsCurrent(me);
            if (!dry) ChargedAilments.Capture(hitData, s);
            // Stagger is computed from the finished damage, because flat stagger is turned into a
            // share of the total stagger damage.
            Stagger(hitData,
                1f + StaggerInc(profile, s, secondary, hitData.m_damage) + ChargedStagger(hitData, s),
                StaggerFlat(profile, s, secondary, hitData.m_damage));

            if (!dry) AttackOps.Shape(hitData, s, profile, secondary, skillFactor);

            var src = HitContext.Of(profile, HitContext.SourceOf(profile, HitContext.Current), secondary,
                hitData.m_ranged, charging, HitContext.Current);
            hitData.m_pushForce *= 1f + s.Get(Stat.KnockbackPct, src);
            // A preview stops here, before inverting movement or applying knockback to the real
            // world.
            if (dry) return;
            MovementOps.Invert(hitData, me);
            Knockback.Apply(hitData, s, me);
        }


        // GetCurrentWeapon, except that the override is pinned to the local player, so another
        // character's swing is never named by it.
        public static ItemDrop.ItemData HeldBy(Character c)
        {
            if (WeaponAffixes.Override != null && c != null && c == Player.m_localPlayer)
                return WeaponAffixes.Override;
            return (c as Humanoid)?.GetCurrentWeapon();
        }

        // What a weapon would be worth against this character's own numbers, with no real hit behind it.
        public static HitData DryBlow(Player p, ItemDrop.ItemData item, Attack attack, StatSet s,
            float skill, bool attackMultiplier)
        {
            var shared = item?.m_shared;
            if (p == null || shared == null || s == null) return null;
            var atk = attack ?? shared.m_attack;
            // A passed attack that differs from the item's primary attack is taken as the
            // secondary one.
            bool secondary = atk != null && atk != shared.m_attack;
            // Filled like a real player hit from the item's shared data; push force is scaled by
            // the given skill factor and the attack's force multiplier.
            var hit = new HitData
            {
                m_toolTier = (short)shared.m_toolTier,
                m_skillLevel = p.GetSkillLevel(shared.m_skillType),
                m_itemLevel = (short)item.m_quality,
                m_itemWorldLevel = (byte)item.m_worldLevel,
                m_pushForce = shared.m_attackForce * skill * (atk != null ? atk.m_forceMultiplier : 1f),
                m_backstabBonus = shared.m_backstabBonus,
                m_staggerMultiplier = atk != null ? atk.m_staggerMultiplier : 1f,
                m_skill = shared.m_skillType,
                m_ranged = ProjectileMods.IsProjectileAttack(atk),
                m_hitType = HitData.HitType.PlayerHit
            };
            // Base damage is scaled by the attack multiplier only when asked to, then by the skill
            // factor.
            hit.m_damage.Add(item.GetDamage());
            if (attackMultiplier && atk != null && atk.m_damageMultiplier != 1f) hit.m_damage.Modify(atk.m_damageMultiplier);
            if (skill != 1f) hit.m_damage.Modify(skill);
            hit.SetAttacker(p);

            // pin the attacker's numbers for the one call
            var oldOv = WeaponAffixes.Override;
            float oldSkill = Effects.LastSkillFactor;
            bool? oldSec = SecondaryAttacks.Assume;
            bool isFists = p.m_unarmedWeapon != null && item == p.m_unarmedWeapon.m_itemData;
            var prev = HitContext.Push(Preview.BlowTags(WeaponAffixes.For(item, hit.m_ranged, isFists, p), atk));
            WeaponAffixes.Override = item;
            Effects.LastSkillFactor = skill;
            SecondaryAttacks.Assume = secondary;
            try
            {
                // dry = true keeps the preview free of rolls and side effects on the world.
                BuildBlow(p, shared.m_skillType, ref hit, s, true);
                XpSources.CrossDamage(null, hit, s, Subjects.None);
            }
            finally
            {
                WeaponAffixes.Override = oldOv;
                Effects.LastSkillFactor = oldSkill;
                SecondaryAttacks.Assume = oldSec;
                HitContext.Pop(prev);
            }
            return hit;
        }

        // A pickaxe swung at a creature deals its pickaxe damage as pierce.
        public static void ConvertPickaxeDamage(ref HitData.DamageTypes damage, bool creatureTarget, WeaponKind kind)
        {
            // Only pickaxe-kind profiles on creature targets; since dry blows count as creature
            // hits, previews show pierce too.
            if (!creatureTarget || kind != WeaponKind.Pickaxes || damage.m_pickaxe <= 0f) return;
            damage.m_pierce += damage.m_pickaxe;
            damage.m_pickaxe = 0f;
        }

        public static bool Torch(Character c)
        {
            // Foreign profiles never count as torches, and the weapon override is ignored here.
            if (WeaponAffixes.Foreign(c)) return false;
            var w = (c as Humanoid)?.GetCurrentWeapon();
            return w?.m_shared != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Flat bare-hand damage plus Might / per when the scaling stat is held. Example: 4 flat,
        /// 30 Might and per 10 give 7. A per of 0 or less turns the Might part off.
        /// </summary>
        public static float BareHandFlat(StatSet s)
        {
            if (s == null) return 0f;
            float flat = s.Get(Stat.BareHandDamageFlat);
            float per = Tunables.Of("fists.might.per");
            if (s.Has(Stat.UnarmedMightScale) && per > 0f)
                flat += s.Get(Stat.AttrMight) / per;
            return flat;
        }

        // A hit landed shortly after sprinting gains a bonus scaled by how close to full run speed it was.
        public static float ChargeBonus(StatSet s, Character who)
        {
            if (s == null || !s.Has(Stat.ChargeHit)) return 0f;
            float window = Mathf.Max(0.05f, Tunables.Of("charge.window"));
            if (Events.Since(Trigger.Sprint) > window) return 0f;
            float run = Mathf.Max(0.1f, who != null ? who.m_runSpeed : 6f);
            float speed = who != null ? new Vector3(who.GetVelocity().x, 0f, who.GetVelocity().z).magnitude : 0f;
            return Tunables.Of("charge.bonus") * Mathf.Clamp01(speed / run);
        }

        /// <summary>
        /// True only when the current weapon is the unarmed weapon's own item data.
        /// </summary>
        public static bool BareHanded(Character c)
        {
            var h = c as Humanoid;
            if (h == null || h.m_unarmedWeapon == null) return false;
            var w = h.GetCurrentWeapon();
            return w != null && w == h.m_unarmedWeapon.m_itemData;
        }

        /// <summary>
        /// The factor that moves a value already multiplied by 1 + have to 1 + have + add, floored
        /// at 0. Example: have 0.4, add 0.3 gives 1.7 / 1.4. When 1 + have is zero or less it
        /// returns 1, which avoids dividing by zero.
        /// </summary>
        public static float LayerOn(float have, float add)
        {
            if (1f + have <= 0f) return 1f;
            return Mathf.Max(0f, 1f + have + add) / (1f + have);
        }

        /// <summary>
        /// 1 + damage increase + the category bonus (+ bare-hand increase), floored at 0; the
        /// category is taken from the skill and range unless one is given. Null stats give 1.
        /// </summary>
        public static float OutgoingMult(Skills.SkillType skill, bool ranged, StatSet s, bool bare = false,
            Skills.SkillType? specific = null, CombatCategory? category = null)
        {
            if (s == null) return 1f;
            float mult = 1f + s.Get(Stat.DamagePct)
                + CombatCategories.DamageBonus(category ?? CombatCategories.For(skill, ranged), s);
            if (bare) mult += s.Get(Stat.BareHandDamagePct);
            return Mathf.Max(0f, mult);
        }

        public static Skills.SkillType TreeSkillOf(Character attacker, Skills.SkillType skill)
        {
            return WeaponAffixes.TreeSkill(attacker, skill);
        }

        /// <summary>
        /// Zero and negative values both count as no damage.
        /// </summary>
        public static bool Harmless(HitData.DamageTypes d)
        {
            return d.m_damage <= 0f && d.m_blunt <= 0f && d.m_slash <= 0f && d.m_pierce <= 0f
                && d.m_fire <= 0f && d.m_frost <= 0f && d.m_lightning <= 0f && d.m_poison <= 0f
                && d.m_spirit <= 0f && d.m_chop <= 0f && d.m_pickaxe <= 0f;
        }

        /// <summary>
        /// Sums generic flat damage from every matching subject, then AddTypedFlat places it and
        /// the typed flats, all scaled by LastSkillFactor.
        /// </summary>
        public static void AddFlatDamage(ref HitData.DamageTypes d, Skills.SkillType skill, bool ranged, StatSet s,
            Character attacker, WeaponProfile profile)
        {
            if (s == null || attacker == null || Harmless(d)) return;
            var treeSkill = WeaponAffixes.TreeSkill(attacker, skill);
            float flat = s.Flat(Stat.DamagePct);
            // Scepters and foreign profiles take their subject from the profile's combat category;
            // other weapons take it from the tree skill and range.
            Subject kind = profile.Kind == WeaponKind.Scepters || WeaponAffixes.Foreign(attacker)
                ? (profile.Combat == CombatCategory.Spell ? Subject.Spell
                    : profile.Combat == CombatCategory.Melee ? Subject.Melee : Subject.None)
                : CombatCategories.DamageSubject(treeSkill, ranged);
            if (kind != Subject.None)
                flat += s.Flat(Stat.DamagePct, Subjects.Of(kind).Slotted());
            // Bombs and traps get no weapon-affix flat here; ContextOutgoingMult excludes them
            // from the weapon increase the same way.
            if (profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps)
                flat += WeaponAffixes.DamageFlat(profile, s);
            if (skill == Skills.SkillType.Unarmed && BareHanded(attacker))
                flat += s.Flat(Stat.BareHandDamagePct);
            if (SecondaryAttacks.IsCurrent(attacker))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.AltAttack).Slotted());
            flat += ContextFlat(s, attacker, ranged, profile);
            if (DirectArea(profile))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted());
            // Attack-subject flat is added here only for attacks outside a run series; ContextFlat
            // adds it for the run case, so a swing counts it once either way.
            if (HitContext.SourceOf(profile, HitContext.Current) == HitSource.Attack && !Series.FromRun(Series.CurrentAttack))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted());
            if (ranged)
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted());
            if (Torch(attacker))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());
            AddTypedFlat(ref d, s, flat, LastSkillFactor,
                ranged && ProjectileMods.SplitsAmmo(profile) ? Subjects.OfKind(profile.Kind) : Subject.None);
            // Slam extra flat goes to blunt, scaled by the same skill factor.
            d.m_blunt += Slams.ExtraFlat(s, profile, SecondaryAttacks.IsCurrent(attacker), ranged, HitContext.Current) * LastSkillFactor;
        }

        public static void AddTypedFlat(ref HitData.DamageTypes d, StatSet s, float generic, float k, Subject shot = Subject.None)
        {
            // Each typed flat is the slot flat plus any flat from the shot subject.
            float Typed(Subject t) => DamageModel.SlotFlat(s, t) + DamageModel.ShotFlat(s, t, shot);

            // Elemental flat goes to the strongest element already on the hit.
            float elemental = Typed(Subject.Elemental);
            // Lost if the hit has no fire, frost or lightning yet; ties go to fire, then frost.
            if (elemental != 0f)
            {
                float top = Mathf.Max(d.m_fire, d.m_frost, d.m_lightning);
                if (top > 0f)
                {
                    float add = elemental * k;
                    if (d.m_fire == top) d.m_fire += add;
                    else if (d.m_frost == top) d.m_frost += add;
                    else d.m_lightning += add;
                }
            }

            float phys = Typed(Subject.Physical);
            float fire = Typed(Subject.Fire);
            float frost = Typed(Subject.Frost);
            float lightning = Typed(Subject.Lightning);
            float poison = Typed(Subject.Poison);
            float spirit = Typed(Subject.Spirit);
            float slash = Typed(Subject.Slashing);
            float pierce = Typed(Subject.Piercing);
            float blunt = Typed(Subject.Blunt);
            // The early return comes after elemental flat has been placed, so elemental-only
            // bonuses still apply.
            if (generic == 0f && phys == 0f && fire == 0f && frost == 0f && lightning == 0f && poison == 0f
                && spirit == 0f && slash == 0f && pierce == 0f && blunt == 0f) return;

            // Generic flat passes the same value as both physical and elemental, so it lands on
            // whatever type dominates.
            if (generic != 0f) AddToMain(ref d, generic * k, generic * k);
            // Physical flat goes to slash when slash is positive and at least as large as blunt
            // and pierce, else to pierce if it beats blunt, else to blunt. Example: slash 10,
            // blunt 10, phys 5, k 0.8 add 4 to slash.
            if (phys != 0f)
            {
                if (d.m_slash >= d.m_blunt && d.m_slash >= d.m_pierce && d.m_slash > 0f) d.m_slash += phys * k;
                else if (d.m_pierce > d.m_blunt) d.m_pierce += phys * k;
                else d.m_blunt += phys * k;
            }
            // A slashing, piercing or blunt flat is added only when the hit already has that type;
            // elemental flats are always added.
            if (slash != 0f && d.m_slash > 0f) d.m_slash += slash * k;
            if (pierce != 0f && d.m_pierce > 0f) d.m_pierce += pierce * k;
            if (blunt != 0f && d.m_blunt > 0f) d.m_blunt += blunt * k;
            d.m_fire += fire * k;
            d.m_frost += frost * k;
            d.m_lightning += lightning * k;
            d.m_poison += poison * k;
            d.m_spirit += spirit * k;

            // Negative flats cannot push a type below zero; m_damage, chop and pickaxe are not
            // clamped.
            d.m_blunt = Mathf.Max(0f, d.m_blunt);
            d.m_slash = Mathf.Max(0f, d.m_slash);
            d.m_pierce = Mathf.Max(0f, d.m_pierce);
            d.m_fire = Mathf.Max(0f, d.m_fire);
            d.m_frost = Mathf.Max(0f, d.m_frost);
            d.m_lightning = Mathf.Max(0f, d.m_lightning);
            d.m_poison = Mathf.Max(0f, d.m_poison);
            d.m_spirit = Mathf.Max(0f, d.m_spirit);
        }

        // Adds to the hit's largest damage type; returns true when that type is physical.
        public static bool AddToMain(ref HitData.DamageTypes d, float phys, float elem)
        {
            // Ties are settled in the order blunt, slash, pierce, fire, frost, lightning, poison,
            // spirit. With nothing positive the physical amount goes to blunt.
            float blunt = d.m_blunt, slash = d.m_slash, pierce = d.m_pierce, fire = d.m_fire;
            float frost = d.m_frost, lightning = d.m_lightning, poison = d.m_poison, spirit = d.m_spirit;
            float top = Mathf.Max(blunt, slash, pierce, fire, frost, lightning, poison, spirit);
            if (top <= 0f || blunt == top)
            {
                d.m_blunt += phys;
                return true;
            }
            if (slash == top)
            {
                d.m_slash += phys;
                return true;
            }
            if (pierce == top)
            {
                d.m_pierce += phys;
                return true;
            }
            if (fire == top) d.m_fire += elem;
            else if (frost == top) d.m_frost += elem;
            else if (lightning == top) d.m_lightning += elem;
            else if (poison == top) d.m_poison += elem;
            else d.m_spirit += elem;
            return false;
        }

        /// <summary>
        /// Non-projectile flat, plus Attack-subject flat for attacks that came from a run series.
        /// </summary>
        public static float ContextFlat(StatSet s, Character attacker, bool ranged, WeaponProfile profile)
        {
            float flat = 0f;
            if (!ranged) flat += s.Flat(Stat.NonProjDamagePct);
            if (HitContext.SourceOf(profile, HitContext.Current) == HitSource.Attack && Series.FromRun(Series.CurrentAttack))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted());
            return flat;
        }

        /// <summary>
        /// The subjects a stagger increase must match: the profile's fighting subjects, Staggering,
        /// the damage types present, and one subject per set context tag.
        /// </summary>
        static Subjects StaggerSet(WeaponProfile p, bool secondary, HitData.DamageTypes d)
        {
            var set = Subjects.Fighting(p);
            set.Add(Subject.Staggering);
            if (secondary) set.Add(Subject.AltAttack);
            set.AddAll(Subjects.TypesOn(d));
            var tags = HitContext.Current;
            if ((tags & HitTag.Slam) != 0) set.Add(Subject.Slam);
            if ((tags & HitTag.Aftershock) != 0) set.Add(Subject.Aftershock);
            if ((tags & HitTag.Repeated) != 0) set.Add(Subject.Repeated);
            if ((tags & HitTag.Phantom) != 0) set.Add(Subject.PhantomStrike);
            if ((tags & (HitTag.Strike | HitTag.StrikeCopy)) != 0) set.Add(Subject.Strike);
            HitContext.AddSystems(ref set, tags);
            return set;
        }

        public static float ChargedStagger(HitData hit, StatSet s)
        {
            // Zero unless CriticalHits has recorded a charge for this hit.
            if (s == null || CriticalHits.ChargeOf(hit) == null) return 0f;
            return s.Get(Stat.AilmentBuildPct,
                Subjects.Of(Subject.ChargedAttack, Subject.Staggering).Require(Subject.ChargedAttack, Subject.None));
        }

        public static float StaggerInc(WeaponProfile p, StatSet s, bool secondary, HitData.DamageTypes d)
        {
            return s != null ? s.Get(Stat.AilmentBuildPct, StaggerSet(p, secondary, d)) : 0f;
        }

        public static float StaggerFlat(WeaponProfile p, StatSet s, bool secondary, HitData.DamageTypes d)
        {
            return s != null ? s.Flat(Stat.AilmentBuildPct, StaggerSet(p, secondary, d)) : 0f;
        }

        /// <summary>
        /// Fraction of vanilla stagger a hit keeps before increases; it also scales how fast NPC
        /// stagger decays.
        /// </summary>
        public static float StaggerShare =>
            StaggerVanilla == null ? 0.2f : Mathf.Clamp(StaggerVanilla.Value, 0.01f, 1f);

        /// <summary>
        /// A multiplier of 100 or more is a stun and is left alone. share = StaggerShare + flat /
        /// total stagger damage. Example: share 0.2, flat 10, total 50 give 0.4; with inc 1.5 and a
        /// vanilla multiplier of 1 the result is 0.6. A total of 0 ignores the flat.
        /// </summary>
        public static void Stagger(HitData hit, float inc, float flat)
        {
            float mult = hit.m_staggerMultiplier;
            if (mult >= 100f) return;
            float total = hit.m_damage.GetTotalStaggerDamage();
            float share = StaggerShare + (flat > 0f && total > 0f ? flat / total : 0f);
            hit.m_staggerMultiplier = share * Mathf.Max(0f, inc) * mult;
        }

        internal static bool DirectArea(WeaponProfile profile)
        {
            // True when Smite says so, or when the context has both the Area and Gem tags.
            return Smite.DirectArea(profile)
                || (HitContext.Current & (HitTag.Area | HitTag.Gem)) == (HitTag.Area | HitTag.Gem);
        }

        /// <summary>
        /// The increase multiplier dS used by BuildBlow. For melee the non-projectile increase is
        /// added and its more-multiplier applied to the whole sum. The result is floored at 0.
        /// </summary>
        public static float ContextOutgoingMult(Skills.SkillType skill, HitData hitData, StatSet s, Character attacker)
        {
            var treeSkill = WeaponAffixes.TreeSkill(attacker, skill);
            var profile = WeaponAffixes.Creation(attacker, skill, hitData.m_ranged);
            // A category is forced only for scepters or a profile override; otherwise OutgoingMult
            // derives it from the tree skill.
            float mult = OutgoingMult(treeSkill, hitData.m_ranged, s,
                skill == Skills.SkillType.Unarmed && BareHanded(attacker), treeSkill,
                profile.Kind == WeaponKind.Scepters || WeaponAffixes.ProfileOverride.HasValue
                    ? profile.Combat : (CombatCategory?)null);
            if (profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps)
                mult += WeaponAffixes.DamageBonus(profile, s);
            mult += SecondaryAttacks.Bonus(SecondaryAttacks.IsCurrent(attacker), s, Stat.DamagePct);
            if (DirectArea(profile))
                mult += s.Get(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted());
            if (!hitData.m_ranged)
            {
                mult += s.Get(Stat.NonProjDamagePct);
                mult *= s.MulOf(Stat.NonProjDamagePct);
            }
            return Mathf.Max(0f, mult);
        }

        public static float OwnAilmentDuration(Subject ailment)
        {
            var stats = Progress.Current?.Stats;
            if (stats == null) return 1f;
            var set = Subjects.Of(ailment, Subject.Self).Require(Subject.Self, Subject.None);
            // (1 + increase) floored at 0, times the more factor for self-applied ailments.
            // Example: increase -0.3 with more 0.8 gives 0.56. Without stats the factor is 1.
            return Mathf.Max(0f, 1f + stats.Get(Stat.AilmentDurationPct, set)) * stats.MulOf(Stat.AilmentDurationPct, set);
        }

        /// <summary>
        /// Buff and status duration increases add up.
        /// </summary>
        static float BuffInc(StatSet s) => s.Get(Stat.BuffDurationPct) + s.Get(Stat.StatusDurationPct);

        internal static float LocalBuffFactor()
        {
            var stats = Progress.Current?.Stats;
            // Capped at 3x, matching the cap used when buffs are added; 1 when no stats are
            // loaded.
            return stats != null ? Mathf.Min(3f, EffectDuration.Local(BuffInc(stats))) : 1f;
        }

        public static bool Onslaught => Time.time < OnslaughtUntil;

        /// <summary>
        /// Also true while CraftPathfinder.Evening holds.
        /// </summary>
        public static bool Night => EnvMan.instance != null && (IsNightNow() || CraftPathfinder.Evening);

        public static bool IsNightNow()
        {
            var env = EnvMan.instance;
            if (env == null) return false;
            // With debug time or no network instance the vanilla night test is used; otherwise the
            // reshaped sun fraction is night outside 0.25..0.75.
            if (env.m_debugTimeOfDay || ZNet.instance == null) return EnvMan.IsNight();
            float sun = SunFraction(env);
            return sun <= 0.25f || sun >= 0.75f;
        }

        // The day fraction from the server clock, reshaped so that daytime (0.15-0.85 of the cycle)
        // maps to 0.25-0.75.
        public static float SunFraction(EnvMan env)
        {
            if (env == null || ZNet.instance == null)
                return env != null ? env.GetDayFraction() : 0.5f;
            if (env.m_debugTimeOfDay) return env.m_debugTime;
            // The day is measured in milliseconds, with a day length of at least one second.
            // Example: day 0.5 maps to 0.5, 0.9 to about 0.833, 0.075 to 0.125.
            long dayMs = Mathf.Max(1, (int)env.m_dayLengthSec) * 1000L;
            float day = Mathf.Clamp01((float)(ZNet.instance.GetTimeSeconds() * 1000d % dayMs / 1000d) / (dayMs / 1000f));
            if (day >= 0.15f && day <= 0.85f) return 0.25f + (day - 0.15f) / 0.7f * 0.5f;
            // Reached only outside 0.15..0.85, so this branch is the late tail above 0.85.
            if (day >= 0.5f) return 0.75f + (day - 0.85f) / 0.15f * 0.25f;
            return day / 0.15f * 0.25f;
        }

        /// <summary>
        /// TellNight compares against this; the first call for a player only records the state, so
        /// no message fires on load.
        /// </summary>
        static bool nightKnown;
        static bool wasNight;
        static Player nightFor;

        public static void TellNight(Player p)
        {
            bool night = Night;
            // A new player resets tracking so a swap of player objects is not read as a day
            // change.
            if (p != nightFor)
            {
                nightFor = p;
                nightKnown = false;
            }
            if (!nightKnown)
            {
                nightKnown = true;
                wasNight = night;
                return;
            }
            if (night == wasNight) return;
            wasNight = night;
            // Messages appear only on a real change, with a positive bonus and XP messages
            // enabled. Example: a bonus of 0.25 shows as 25, formatted with a fixed culture.
            float bonus = Mathf.Max(0f, Plugin.NightXpBonus.Value);
            if (bonus <= 0f || p == null || !Plugin.ShowXpMessages.Value) return;
            string pct = (bonus * 100f).ToString("0", CultureInfo.GetCultureInfo("ru-RU"));
            RuneReveal.Show(night
                ? string.Format(L.Id("ui.cmd.night-experience", "Night: +{0}% experience"), pct)
                : L.Id("ui.effects.dawn-the-night-s-experience", "Dawn: the night's experience bonus is over"));
            Sfx.LevelUp();
        }

        /// <summary>
        /// 0 while there is no local player.
        /// </summary>
        public static int Comfort => Player.m_localPlayer != null ? Player.m_localPlayer.GetComfortLevel() : 0;

        public static bool RecentlyCrit => Time.time - LastCritTime < CritWindow;

        public static void EnsureStatusEffect(Player p)
        {
            // Adds the tree effect at most once; ttl 0 makes it permanent, and its stats are
            // applied before it is added.
            if (p == null || p.GetSEMan() == null) return;
            if (p.GetSEMan().HaveStatusEffect(SE_PassiveTree.Hash)) return;
            var se = StatusTemplates.New<SE_PassiveTree>("PassiveTree");
            se.m_name = L.Id("ui.effects.passive-tree", "Passive Tree");
            se.m_ttl = 0f;
            se.m_icon = null;
            se.Apply(Progress.Get(p).Stats);
            p.GetSEMan().AddStatusEffect(se, false, 0, 0f, -1);
            Refresh(p);
        }

        /// <summary>
        /// Captured on the first Refresh; -1 marks not captured yet. Later Refresh calls apply
        /// stats to these bases so repeated calls do not compound.
        /// </summary>
        static float basePlaceDistance = -1f;
        static float baseExploreRadius = -1f;
        /// <summary>
        /// MaxValue marks unknown, so the next real mask differs and triggers a Refresh.
        /// </summary>
        static ulong conditionMask = ulong.MaxValue;

        public static void ConditionsTick()
        {
            var p = Player.m_localPlayer;
            var s = Progress.Current?.Stats;
            // Without a player or stats, the mask and the re-apply timer reset so the next session
            // starts fresh.
            if (p == null || s == null)
            {
                conditionMask = ulong.MaxValue;
                nextSourceRefresh = 0f;
                return;
            }
            // Stats that depend on sources are re-applied to the tree effect at most every 0.25
            // unscaled seconds.
            if (s.HasSources && Time.unscaledTime >= nextSourceRefresh)
            {
                nextSourceRefresh = Time.unscaledTime + 0.25f;
                (p.GetSEMan()?.GetStatusEffect(SE_PassiveTree.Hash) as SE_PassiveTree)?.Apply(s);
            }
            if (!s.HasConditional)
            {
                conditionMask = ulong.MaxValue;
                return;
            }
            // The player is refreshed only when the active conditions change.
            ulong mask = Conditions.Mask();
            if (mask == conditionMask) return;
            conditionMask = mask;
            Refresh(p);
        }

        public static void Refresh(Player p)
        {
            if (p == null) return;
            // Re-applies stats to the tree effect, then sets place distance and explore radius
            // from their captured bases, then recomputes the food pools.
            var progress = Progress.Get(p);
            (p.GetSEMan()?.GetStatusEffect(SE_PassiveTree.Hash) as SE_PassiveTree)?.Apply(progress.Stats);
            if (basePlaceDistance < 0f) basePlaceDistance = p.m_maxPlaceDistance;
            p.m_maxPlaceDistance = progress.Stats.Apply(Stat.BuildRangeFlat, basePlaceDistance);
            if (Minimap.instance != null)
            {
                if (baseExploreRadius < 0f)
                    baseExploreRadius = MapReveal.Whole(Minimap.instance.m_exploreRadius, Minimap.instance.m_pixelSize);
                Minimap.instance.m_exploreRadius = progress.Stats.Apply(Stat.ExploreRadiusPct, baseExploreRadius);
            }
            RecomputeFood(p);
        }

        internal static void RecomputeFood(Player p)
        {
            if (p == null) return;
            // GetTotalFoodValue is patched below, so the tree's pool changes reach the maximum
            // values through this call.
            p.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            p.SetMaxHealth(hp, true);
            p.SetMaxStamina(stamina, true);
            p.SetMaxEitr(eitr, true);
        }

        public static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

        /// <summary>
        /// Shorthand for the current stat set; it is null before progress loads.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        public static float GearSkill(Player p, Skills.SkillType skill)
        {
            // Skill levels granted by status effects, counted at a configured share (0.5 when
            // unset) and only with gear skills turned on. Example: 10 from gear at 0.5 gives 5.
            if (p == null || !(Plugin.GearSkills?.Value ?? false)) return 0f;
            float gear = 0f;
            p.GetSEMan().ModifySkillLevel(skill, ref gear);
            return gear * Mathf.Max(0f, Plugin.GearSkillShare?.Value ?? 0.5f);
        }

        internal static void MitigateIncoming(Player player, HitData hit, StatSet s, Character attacker, float glancing)
        {
            // taken = 1 + damage-taken increase - fortification - glancing - ward, plus the
            // unarmed increase; then clamped to 0.4..5. Example: 0.1 taken, 0.2 fortification and
            // 0.3 glancing give 0.6.
            float taken = 1f + s.Get(Stat.DamageTakenPct) - NewResources.FortificationReduction;
            taken -= glancing;
            taken -= StormLord.Ward(player, attacker);
            var weapon = player?.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed)
                taken += s.Get(Stat.UnarmedDamageTakenPct);
            float resistPen = 0f;
            if (attacker != null && !attacker.IsPlayer())
            {
                // Armor penetration is left pending for the vanilla damage path; the RPC_Damage
                // finalizer clears it.
                float armorPen = EnemyDifficulty.ArmorPenOf(attacker);
                if (armorPen > 0f) ArmorPen.Pending = armorPen;
                resistPen = EnemyDifficulty.ResistPenOf(attacker);
            }
            taken = Mathf.Clamp(taken, 0.4f, 5f);
            if (taken != 1f) hit.m_damage.Modify(taken);
            if (Blasts.Now)
            {
                // Blast resistance is capped at 75%.
                float blast = 1f - Mathf.Min(0.75f, s.Get(Stat.BlastResistPct));
                if (blast < 1f) hit.m_damage.Modify(blast);
            }
            VanillaResists.Mitigate(player, hit, s, resistPen);
        }

        /// <summary>
        /// scaledTtl remembers the ttl after the last scaling; if it is unchanged, the effect was
        /// already scaled and is skipped, so repeated hits do not compound. A refreshed timer
        /// differs and is scaled again.
        /// </summary>
        static void ScaleAilment(SEMan seman, int hash, float f)
        {
            if (f == 1f || seman == null) return;
            var se = seman.GetStatusEffect(hash);
            if (se == null || se.m_ttl <= 0f) return;
            var timer = scaledTtl.GetValue(se, _ => new ScaledTimer());
            if (Mathf.Approximately(timer.Last, se.m_ttl)) return;
            se.m_ttl *= f;
            timer.Last = se.m_ttl;
            Ailments.Stretch(se, f);
        }

        public static float RestedDurationFactor(StatSet s)
        {
            // The rested stat applied to a base of 1, floored at 0, times Rested.DurationBase.
            return (s != null ? Mathf.Max(0f, s.Apply(Stat.RestedDurationPct, 1f)) : 1f) * Rested.DurationBase;
        }

        /// <summary>
        /// The factor most recently applied to attack animations; 1 outside attacks.
        /// </summary>
        public static float AttackSpeedFactor => lastFactor;

        public static float SwingFactor(Player p, StatSet s, ItemDrop.ItemData w, WeaponProfile profile,
            CombatCategory category, bool alt, bool projectile, bool slam, bool harvest)
        {
            if (s == null) return 1f;
            bool spell = category == CombatCategory.Spell;
            // Onslaught adds its base 0.15 plus its power stat.
            float inc = Onslaught ? OnslaughtBase + s.Get(Stat.OnslaughtPowerPct) : 0f;
            // For non-spells the general increase is folded through its more factor and turned
            // back into an increase. Example: 0.2 with more 1.1 gives 0.32.
            if (!spell)
            {
                inc += s.Get(Stat.AttackSpeedPct);
                inc += EnchantZero.Rhythm(s);
                inc = (1f + inc) * s.MulOf(Stat.AttackSpeedPct) - 1f;
            }
            inc += SecondaryAttacks.Bonus(alt, s, Stat.AttackSpeedPct);
            inc += CombatCategories.SpeedBonus(category, s) + WeaponAffixes.SpeedBonus(profile, s);
            var ctx = HitContext.Of(profile, spell ? HitSource.Spell : HitSource.Attack, alt, projectile, false,
                slam ? HitTag.Slam : default(HitTag));
            // Weapon, alt-attack and reap subjects are excluded from the context sum because the
            // weapon affix, SecondaryAttacks and harvest terms already count them.
            var counted = new[]
            {
                Subjects.WeaponOnly(profile).Slotted(),
                Subjects.Of(Subject.AltAttack).Slotted(),
                Subjects.Of(Subject.Reap).Slotted()
            };
            if (!spell) inc += s.Get(Stat.AttackSpeedPct, HitContext.Except(ctx, counted));
            float more = !spell ? s.MulOf(Stat.AttackSpeedPct, ctx.Slotted()) : 1f;
            if (!spell && p != null)
            {
                inc += AllyLinks.ReceivedSpeed(p, out float allyMore);
                more *= allyMore;
            }
            inc += Gathering.WorkSpeed(profile.Kind, s);
            if (harvest) inc += s.Get(Stat.AttackSpeedPct, Subjects.Of(Subject.Reap).Slotted());
            inc += ChopSeries.SpeedBonus(s);
            if (w?.m_shared != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                inc += s.Get(Stat.Spd_Torch);
            // The item speed factor is floored at 0.1; bare hands with UnarmedMightSkill then run
            // at 0.35x and sceptres at 1.5x.
            float f = (1f + inc) * more;
            f *= Mathf.Max(0.1f, ItemAffixes.SpeedFactor(w, spell ? Stat.CastSpeedPct : Stat.AttackSpeedPct, ctx.Slotted()));
            if (profile.Kind == WeaponKind.BareHands && s.Has(Stat.UnarmedMightSkill)) f *= 0.35f;
            if (Sceptres.Is(w)) f *= 1.5f;
            return f;
        }

        /// <summary>
        /// The comfort total before the link share is taken away.
        /// </summary>
        public static float LastComfortTotal;

        public static int ComfortTotal(StatSet s, Player p, int vanilla)
        {
            if (s == null) return vanilla;
            // Torch, fire and torch-in-hand bonuses are added to the vanilla level before the
            // comfort stat applies.
            float torch = p != null && s.Get(Stat.TorchComfortFlat) > 0f && TorchNear(p) ? s.Get(Stat.TorchComfortFlat) : 0f;
            float fire = p != null && s.Get(Stat.FireComfortFlat) > 0f && NearFire(p.transform.position) ? s.Get(Stat.FireComfortFlat) : 0f;
            float hearth = p != null && s.Has(Stat.MasteryComfort1) && TorchInHand(p) ? Tunables.Of("comfort.torch-hearth") : 0f;
            float total = s.Apply(Stat.ComfortFlat, vanilla + torch + fire + hearth)
                + (p != null ? AllyLinks.ReceivedComfort(p) : 0f);
            LastComfortTotal = total;
            // With allies linked, floor(total * share) is removed. Example: 10 at share 0.3 drops
            // to 7. The result is rounded and never below 0.
            if (s.Has(Stat.MasteryComfort2) && AllyLinks.Count > 0)
                total -= Mathf.Floor(total * Tunables.Of("link.comfort-share"));
            return Mathf.Max(0, Mathf.RoundToInt(total));
        }

        static bool TorchInHand(Player p)
        {
            var right = p.GetCurrentWeapon();
            var left = p.m_leftItem;
            if (right?.m_shared != null && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return true;
            return left?.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        public static bool CarriedLight(Humanoid h)
        {
            // The belt slot counts as carrying a light alongside both hands.
            return h != null && (IsLight(h.m_rightItem) || IsLight(h.m_leftItem) || IsLight(BeltSlot.Get(h)));
        }

        public static bool IsLight(ItemDrop.ItemData it)
        {
            return it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }

        public static bool TorchNear(Player p)
        {
            return p != null && (CarriedLight(p) || NearTorch(p.transform.position));
        }

        public static bool SkipRelativeCost;

        /// <summary>
        /// -1 means no drink; AddStatusEffect, SE_Stats.Setup and Brew act on a drink only in the
        /// frame that matches.
        /// </summary>
        public static int DrankFrame = -1;

        public static BrewKind DrankKind;
        public static int DrankHash;
        /// <summary>
        /// Power, keep and belt-cell values of the recorded drink; every local ConsumeItem resets
        /// them.
        /// </summary>
        public static float DrankPower, DrankKeep, DrankCellPower, DrankCellKeep;

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        static class Ship_CustomFixedUpdate
        {
            /// <summary>
            /// The original sail and rudder values go into __state. The boost applies only when the
            /// local player controls the ship; the tree stats are capped at 40% and 60%, and the
            /// craft attributes are added on top.
            /// </summary>
            static void Prefix(Ship __instance, out ShipBoost __state)
            {
                __state = new ShipBoost { Sail = __instance.m_sailForceFactor, Rudder = __instance.m_rudderSpeed };
                var p = Player.m_localPlayer;
                if (p == null || __instance.m_shipControlls == null
                    || __instance.m_shipControlls.GetUser() != p.GetPlayerID()) return;
                var s = Progress.Current?.Stats;
                if (s == null) return;
                float sail = Mathf.Min(0.4f, s.Get(Stat.SailSpeedPct));
                float rudder = Mathf.Min(0.6f, s.Get(Stat.SailControlPct));
                sail += CraftAttributes.ShipSpeed(__instance) + CraftAttributes.Tailwind(__instance, s);
                rudder += CraftAttributes.ShipHandling(__instance);
                if (sail <= 0f && rudder <= 0f) return;
                __instance.m_sailForceFactor = __state.Sail * (1f + sail);
                __instance.m_rudderSpeed = __state.Rudder * (1f + rudder);
                __state.On = true;
            }

            /// <summary>
            /// Restoring the originals after the update keeps the boost from compounding across
            /// frames.
            /// </summary>
            static void Postfix(Ship __instance, ShipBoost __state)
            {
                if (!__state.On) return;
                __instance.m_sailForceFactor = __state.Sail;
                __instance.m_rudderSpeed = __state.Rudder;
            }
        }

        /// <summary>
        /// On tells the postfix whether it must restore anything.
        /// </summary>
        struct ShipBoost
        {
            public float Sail;
            public float Rudder;
            public bool On;
        }

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateMass))]
        static class Vagon_UpdateMass
        {
            /// <summary>
            /// Multiplies the masses UpdateMass just set, only on the owner of an attached cart,
            /// with the reduction capped at 60%.
            /// </summary>
            static void Postfix(Vagon __instance)
            {
                var p = Player.m_localPlayer;
                if (p == null || !__instance.IsAttached(p)) return;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                float lighter = Mathf.Min(0.6f, Progress.Current?.Stats.Get(Stat.CartPullPct) ?? 0f);
                if (lighter <= 0f) return;
                foreach (var body in __instance.m_bodies)
                    if (body != null) body.mass *= 1f - lighter;
            }
        }

        /// <summary>
        /// Skill factor from the local player's last roll; 0.4 until the first one. BuildBlow
        /// scales flat damage by it.
        /// </summary>
        public static float LastSkillFactor = 0.4f;

        [HarmonyPatch(typeof(Player), nameof(Player.GetRandomSkillFactor))]
        static class SkillFactor
        {
            /// <summary>
            /// For skills with an attribute, the roll is uniform in center ± 0.15, floored at 0.
            /// Example: center 0.6 gives 0.45..0.75.
            /// </summary>
            static bool Prefix(Player __instance, Skills.SkillType skill, ref float __result)
            {
                if (__instance != Player.m_localPlayer || !StatText.HasAttribute(skill)) return true;
                var s = Progress.Current?.Stats;
                if (s == null) return true;
                float center = StatText.SkillCenter(skill, s, Weapon(__instance));
                __result = Mathf.Lerp(Mathf.Max(0f, center - OnslaughtBase),
                    center + OnslaughtBase, UnityEngine.Random.value);
                return false;
            }

            /// <summary>
            /// Records the result whether the prefix or vanilla produced it, and publishes it to
            /// the damage debug channel.
            /// </summary>
            static void Postfix(Player __instance, Skills.SkillType skill, float __result)
            {
                if (__instance != Player.m_localPlayer) return;
                LastSkillFactor = __result;
                DebugBus.Set(DebugBus.Channel.Damage, "Множитель навыка", () =>
                    string.Format("{0:0.00} (середина {1:0.00}, {2})",
                        __result,
                        StatText.SkillCenter(skill, Progress.Current?.Stats, Weapon(__instance)),
                        skill));
            }

            /// <summary>
            /// The weapon of the current attack if one is running, else the equipped one.
            /// </summary>
            static ItemDrop.ItemData Weapon(Player p) => p.m_currentAttack?.m_weapon ?? p.GetCurrentWeapon();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        static class Player_AutoPickup_Range
        {
            /// <summary>
            /// Runs after other prefixes, so their writes are seen as the base.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                var s = Progress.Current?.Stats;
                if (s == null) return;
                // A foreign write becomes the new base rather than being compounded over.
                float cur = __instance.m_autoPickupRange;
                // Example: base 2 with +50% writes 3; the next call sees 3, equal to the written
                // value, so the base stays 2.
                if (pickupBase < 0f || !Mathf.Approximately(cur, pickupWritten)) pickupBase = cur;
                pickupWritten = Mathf.Max(0f, s.Apply(Stat.PickupRangePct, pickupBase));
                __instance.m_autoPickupRange = pickupWritten;
            }
        }

        /// <summary>
        /// -1 marks that nothing is captured or written yet.
        /// </summary>
        static float pickupBase = -1f, pickupWritten = -1f;

        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
        static class Skills_GetSkillLevel
        {
            /// <summary>
            /// With vanilla skills disabled, a skill reads as the configured base plus the gear
            /// share, clamped to 0..100 and floored; exempt and still-growing skills keep the
            /// vanilla value.
            /// </summary>
            static bool Prefix(Skills __instance, Skills.SkillType skillType, ref float __result)
            {
                if (!IsLocal(__instance.m_player) || !Plugin.DisableVanillaSkills.Value) return true;
                if (Selnotix.Api.SkillFreeze.IsExempt(skillType)) return true;
                if (SkillLimits.GrowsDespiteFreeze(skillType)) return true;
                float lvl = Plugin.BaseSkillLevel.Value + GearSkill(__instance.m_player, skillType);
                __result = Mathf.Floor(Mathf.Clamp(lvl, 0f, 100f));
                return false;
            }
        }


        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        static class Player_GetTotalFoodValue
        {
            static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!IsLocal(__instance)) return;
                var s = S;
                if (s == null) return;
                float hpK = FoodNourishment.Multiplier(s, Subject.OfHealth);
                float stK = FoodNourishment.Multiplier(s, Subject.OfStamina);
                float etK = FoodNourishment.Multiplier(s, Subject.OfEitr);
                float baseHp = __instance.m_baseHP, baseSt = __instance.m_baseStamina;
                // Food parts are found by subtracting the base pools from the vanilla totals.
                float fHp = Mathf.Max(0f, hp - baseHp);       // what food contributed on top of base
                float fSt = Mathf.Max(0f, stamina - baseSt);
                float fEt = Mathf.Max(0f, eitr);

                // (base + flat + food * nourishment) * (1 + pct) * more. Example: base 25, flat
                // 10, food 75 at 1.2, pct 0.1 give 125 * 1.1 = 137.5.
                hp = (baseHp + s.Get(Stat.MaxHealthFlat) + fHp * hpK)
                    * (1f + s.Get(Stat.MaxHealthPct)) * s.MulOf(Stat.MaxHealthPct);
                // The shield conversion takes part of the scaled food health, then the
                // health-to-shield stat (capped at 90%) shrinks what remains; SoulVessel fixes
                // health at 1.
                hp -= ResourceOps.FoodToShield(fHp * hpK * (1f + s.Get(Stat.MaxHealthPct)) * s.MulOf(Stat.MaxHealthPct));

                float healthToShield = Mathf.Clamp(s.Get(Stat.HealthToShieldPct), 0f, 0.9f);
                if (healthToShield > 0f) hp *= 1f - healthToShield;

                if (s.Has(Stat.SoulVessel)) hp = 1f;
                stamina = (baseSt + s.Get(Stat.MaxStaminaFlat) + fSt * stK)
                    * (1f + s.Get(Stat.MaxStaminaPct)) * s.MulOf(Stat.MaxStaminaPct);
                // Eitr has no base pool; the sigil gift adds to the percentage increase.
                eitr = (s.Get(Stat.MaxEitrFlat) + fEt * etK) * (1f + s.Get(Stat.MaxEitrPct) + BossSigilPowers.MaxEitrGift(s));
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Character_RPC_Damage
        {
            /// <summary>
            /// Hits the player avoided or that the game will drop are left alone.
            /// </summary>
            static void Prefix(Character __instance, HitData hit, out Combat.Thorns.Response __state)
            {
                __state = null;
                if (__instance == null || __instance != Player.m_localPlayer || hit == null) return;
                if (IncomingHit.Avoided) return;
                if (Combat.GameWillDrop(__instance, hit)) return;
                var s = S;
                if (s == null) return;
                if (s.Has(Stat.SoulVessel))
                {
                    hit.m_damage.m_spirit = 0f;
                    hit.m_damage.m_poison = 0f;
                }
                var attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
                bool ram = ShieldOps.IsRam(hit);
                if (attacker != null && attacker != __instance)
                {
                    // Thorns begin only against a hostile attacker; the state carries to the
                    // postfix and finalizer.
                    float rx = Combat.Thorns.Amount(Combat.Thorns.Hurtful(hit), s);
                    if (HitBuilder.Hostile(__instance, attacker))
                        __state = Combat.Thorns.Begin(hit, __instance, attacker, s, rx);
                    Combat.NotePlayerDamage(Combat.Thorns.Hurtful(hit));
                }
                // Glancing is rolled only against another attacker, not a ram, and when no block
                // will meet the hit.
                bool blocked = attacker != null && attacker != __instance
                               && !ram && !Glancing.WillMeetBlock(__instance, hit);
                float chance = blocked ? Glancing.Roll(__instance, hit, s) : 0f;
                MitigateIncoming((Player)__instance, hit, s, attacker, chance);
                // Snapshot of a full energy shield, taken before the hit lands.
                Ailments.ShieldWasFull = EnergyShield.Max > 0f
                    && EnergyShield.Current >= EnergyShield.Max - 0.01f;
            }


            /// <summary>
            /// Thorns complete only when the original damage method actually ran.
            /// </summary>
            static void Postfix(HitData hit, Combat.Thorns.Response __state, bool __runOriginal)
            {
                if (__runOriginal) Combat.Thorns.Complete(hit, __state);
            }

            /// <summary>
            /// Runs whether or not the method threw, so pending armor penetration never leaks into
            /// the next hit.
            /// </summary>
            static void Finalizer(HitData hit, Combat.Thorns.Response __state)
            {
                ArmorPen.Pending = 0f;
                if (__state != null) Combat.Thorns.Take(hit);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        static class Attack_GetAttackStamina_Bare
        {
            static void Postfix(Attack __instance, ref float __result)
            {
                // Fist cost changes apply only to the local player's bare-handed attacks with a
                // positive cost.
                if (__result <= 0f || __instance == null || __instance.m_character != Player.m_localPlayer) return;
                var s = S;
                float f = s?.Get(Stat.CostPct, Subjects.Of(Subject.Fists).Slotted()) ?? 0f;
                if (f == 0f || !BareHanded(__instance.m_character)) return;
                __result *= 1f + f;
            }
        }

        /// <summary>
        /// Weak keys, so remembered timers never keep an effect alive.
        /// </summary>
        static readonly ConditionalWeakTable<StatusEffect, ScaledTimer> scaledTtl = new ConditionalWeakTable<StatusEffect, ScaledTimer>();


        sealed class ScaledTimer { public float Last; }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Character_RPC_Damage_Ailments
        {
            /// <summary>
            /// Postfix on the same RPC as the patch above. Hits on the local player rescale its
            /// burning, poison, frost and lightning once per new timer.
            /// </summary>
            static void Postfix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || Player.m_localPlayer == null) return;
                var s = S;
                if (__instance == Player.m_localPlayer)
                {
                    if (IncomingHit.Avoided || s == null) return;
                    float f = EffectDuration.Local(0f);
                    if (Mathf.Approximately(f, 1f)) return;
                    var seman = __instance.GetSEMan();
                    ScaleAilment(seman, SEMan.s_statusEffectBurning, f);
                    ScaleAilment(seman, SEMan.s_statusEffectPoison, f);
                    ScaleAilment(seman, SEMan.s_statusEffectFrost, f);
                    ScaleAilment(seman, SEMan.s_statusEffectLightning, f);
                    return;
                }
                // For a non-local target hit by a player, frost lasts by that player's ailment,
                // status and chill durations.
                var from = hit.GetAttacker() as Player;
                if (from == null) return;
                float R(Stat st) => ElementalBonuses.Read(from, st);
                float D(Subject ail) => ElementalBonuses.Read(from, Stat.AilmentDurationPct, ail)
                    + CrossAilments.Read(hit, Stat.AilmentDurationPct, ail);
                float general = R(Stat.AilmentDurationPct) + R(Stat.StatusDurationPct);
                ScaleAilment(__instance.GetSEMan(), SEMan.s_statusEffectFrost,
                    EffectDuration.Factor(from, general + D(Subject.Chill)));
            }
        }

        /// <summary>
        /// Set only for the duration of the local player's BlockAttack; GetBlockPower reads it.
        /// </summary>
        static bool localBlocking;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        static class Humanoid_BlockAttack
        {
            static void Prefix(Humanoid __instance) { localBlocking = __instance == Player.m_localPlayer; }
            static void Postfix() { localBlocking = false; }
        }

        // While the local player blocks, a second shield in the other hand adds its own block power.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(int), typeof(float))]
        static class ItemData_GetBlockPower
        {
            static void Postfix(ItemDrop.ItemData __instance, int quality, float skillFactor, ref float __result)
            {
                if (!localBlocking) return;
                // The held shield's power first goes through Preview.ShieldBlock.
                __result = Preview.ShieldBlock(S, __instance, __result);
                if (S.Get(Stat.DualShield) <= 0f) return;
                var p = Player.m_localPlayer;
                if (p == null) return;
                // The other hand's item is found by which hand holds this one; it must be a
                // shield.
                var other = __instance == p.m_leftItem ? p.m_rightItem
                    : __instance == p.m_rightItem ? p.m_leftItem : null;
                if (other == null || other.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
                float basePower = other.GetBaseBlockPower(other.m_quality);
                float local = ShieldOps.LocalPct(S, Stat.BlockPowerPct, other) + GearEvaluator.Local(other, Stat.BlockPowerPct);
                float inc = ShieldOps.BlockPct(S, other);
                // Adds (base + base * skill * 0.5) * (1 + local) * (1 + increase). Example: base
                // 40, skill 0.5, local 0.2, inc 0.1 give 66.
                __result += Mathf.Max(0f, (basePower + basePower * skillFactor * 0.5f) * (1f + local)) * (1f + inc);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData))]
        static class Attack_GetAttackEitr
        {
            static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                if (character != Player.m_localPlayer || S == null) return;
                // A projectile, non-fist profile of the weapon selects the cost subjects.
                var profile = WeaponAffixes.For(weapon, true, false, (Humanoid)null);
                float bonus = WeaponAffixes.CostBonus(profile, S) + CombatCategories.BareCost(S);
                __result *= 1f + StatText.Clamp(Stat.EitrCostPct, S.Get(Stat.EitrCostPct, Subjects.WeaponOnly(profile)) + bonus);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        static class Player_EatFood
        {
            static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || !IsLocal(__instance)) return;
                // Runs only after a successful eat. Every food with the same name has its timer
                // set to burn time * f, the stamped duration included.
                float f = EffectDuration.Local(S.Get(Stat.FoodDurationPct) + Crafting.Stamped(item, "pt.fooddur"));
                if (Mathf.Approximately(f, 1f)) return;
                foreach (var food in __instance.m_foods)
                {
                    if (food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name)
                        food.m_time = item.m_shared.m_foodBurnTime * f;
                }
            }
        }

        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        static class SE_Rested_UpdateTTL
        {
            static bool Prefix(SE_Rested __instance)
            {
                // Replaces vanilla only for the local player with stats loaded.
                if (__instance.m_character != Player.m_localPlayer || !(__instance.m_character is Player p) || S == null)
                    return true;
                float factor = RestedDurationFactor(S);
                // Example: base 480, comfort 5, 60 per level and factor 1.25 give 900. The timer
                // restarts only when this beats the time remaining.
                float ttl = (__instance.m_baseTTL + (p.GetComfortLevel() - 1) * __instance.m_TTLPerComfortLevel) * factor;
                if (ttl > __instance.m_ttl - __instance.m_time)
                {
                    __instance.m_ttl = ttl;
                    __instance.m_time = 0f;
                }
                return false;
            }
        }

        /// <summary>
        /// The speed vanilla last requested; reset to 1 outside attacks.
        /// </summary>
        static float animBase = 1f;

        static float lastFactor = 1f;

        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        static class CharacterAnimEvent_Speed
        {
            /// <summary>
            /// The requested scale is remembered, and the last swing factor is applied to it during
            /// attacks, floored at 0.2.
            /// </summary>
            static void Postfix(CharacterAnimEvent __instance, float speedScale)
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance.m_character != p) return;
                animBase = speedScale; // what vanilla asked for, before we adjust it
                if (p.InAttack() && speedScale >= 0.01f && !Mathf.Approximately(lastFactor, 1f))
                    __instance.m_animator.speed = Mathf.Max(0.2f, speedScale * lastFactor);
            }
        }

        // CustomFixedUpdate rewrites the animator speed every frame; without this the stretched value
        // is overwritten on the very next update.
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
        static class CharacterAnimEvent_CustomFixedUpdate
        {
            static void Postfix(CharacterAnimEvent __instance)
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance.m_character != p) return;
                // Outside attacks both values reset to 1, so the next swing starts clean.
                if (!p.InAttack())
                {
                    animBase = 1f;
                    lastFactor = 1f;
                    return;
                }
                // An animator speed near zero counts as paused and is left alone; fishing rods are
                // skipped too.
                if (__instance.m_animator.speed < 0.01f) return;
                var s = Effects.S;
                var weapon = p.m_currentAttack?.m_weapon ?? p.GetCurrentWeapon();
                if (ProjectileMods.IsFishingRod(p.m_currentAttack, weapon)) return;
                var category = p.m_currentAttack != null
                    ? CombatCategories.For(p.m_currentAttack)
                    : weapon != null ? CombatCategories.For(weapon.m_shared.m_skillType, false) : CombatCategory.None;
                var profile = p.m_currentAttack != null
                    ? WeaponAffixes.For(p.m_currentAttack)
                    : WeaponAffixes.For(weapon, false, false, (Humanoid)null);
                float f = SwingFactor(p, s, weapon, profile, category, SecondaryAttacks.Secondary(p.m_currentAttack),
                    p.m_currentAttack != null && ProjectileMods.IsProjectileAttack(p.m_currentAttack),
                    p.m_currentAttack != null && Slams.IsSlam(p.m_currentAttack),
                    p.m_currentAttack != null && p.m_currentAttack.m_harvest);
                // The crossbow magazine can reshape the factor before it is stored and applied.
                f = CrossbowMagazine.ShotAnimFactor(p.m_currentAttack, f);
                lastFactor = f;
                if (!Mathf.Approximately(f, 1f))
                    __instance.m_animator.speed = Mathf.Max(0.2f, animBase * f);
            }
        }

        // Standing near a burning fire counts as shelter when the tree grants fire comfort.
        [HarmonyPatch(typeof(Player), nameof(Player.InShelter))]
        static class Player_InShelter_Campfire
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                // Only adds shelter for the local player when vanilla said no and fire comfort is
                // held.
                if (__result || __instance == null || __instance != Player.m_localPlayer) return;
                var s = Effects.S;
                if (s == null || s.Get(Stat.FireComfortFlat) <= 0f) return;
                if (Effects.NearFire(__instance.transform.position)) __result = true;
            }
        }

        /// <summary>
        /// NearFire and NearTorch share one cached search in Look.
        /// </summary>
        public static bool NearFire(Vector3 at)
        {
            Look(at);
            return fireNear;
        }

        public static bool NearTorch(Vector3 at)
        {
            Look(at);
            return torchNear;
        }

        const float FireSearchCadence = 0.5f;

        // Re-asking at nearly the same spot within the cadence reuses the last answer.
        const float SameSpot = 1f;

        static Vector3 fireAskedFrom;
        static bool fireNear;
        static bool torchNear;

        /// <summary>
        /// A query within 0.5 s and 1 unit of the last one reuses that answer.
        /// </summary>
        static void Look(Vector3 at)
        {
            if (Time.time - fireAskedAt < FireSearchCadence && (at - fireAskedFrom).sqrMagnitude < SameSpot * SameSpot) return;
            fireAskedAt = Time.time;
            fireAskedFrom = at;
            fireNear = false;
            torchNear = false;
            // A 5-unit sphere over piece layers; torch and sconce prefabs count as torches, other
            // burning fireplaces as fires.
            int n = Physics.OverlapSphereNonAlloc(at, 5f, fireHits,
                LayerMask.GetMask("piece", "piece_nonsolid", "Default"));
            // The loop stops once both kinds are found.
            for (int i = 0; i < n && (!fireNear || !torchNear); i++)
            {
                var f = fireHits[i] != null ? fireHits[i].GetComponentInParent<Fireplace>() : null;
                if (!Burning(f)) continue;
                if (IsTorchPiece(f)) torchNear = true; else fireNear = true;
            }
            // Heat areas close by may belong to a fire whose own collider was not found above.
            if (!fireNear || !torchNear)
            {
                // A 0.5-unit sphere on the effect-area mask, looking for heat areas whose parent
                // is a burning fireplace.
                n = Physics.OverlapSphereNonAlloc(at, 0.5f, fireHits, EffectArea.s_characterMask);
                for (int i = 0; i < n && (!fireNear || !torchNear); i++)
                {
                    var ea = fireHits[i] != null ? fireHits[i].GetComponent<EffectArea>() : null;
                    if (ea == null || (ea.m_type & EffectArea.Type.Heat) == 0) continue;
                    var f = ea.GetComponentInParent<Fireplace>();
                    if (!Burning(f)) continue;
                    if (IsTorchPiece(f)) torchNear = true; else fireNear = true;
                }
            }
        }

        /// <summary>
        /// The fireplace's network view must exist and be valid before IsBurning is asked.
        /// </summary>
        public static bool Burning(Fireplace f) =>
            f != null && f.m_nview != null && f.m_nview.IsValid() && f.IsBurning();

        static bool IsTorchPiece(Fireplace f)
        {
            string prefab = Utils.GetPrefabName(f.gameObject).ToLowerInvariant();
            return prefab.Contains("torch") || prefab.Contains("sconce");
        }

        /// <summary>
        /// Shared hit buffer of 32; the non-allocating overlap fills at most this many colliders.
        /// </summary>
        static readonly Collider[] fireHits = new Collider[32];

        /// <summary>
        /// -100 so the first Look searches instead of using the empty cache.
        /// </summary>
        static float fireAskedAt = -100f;

        public static int LastVanillaComfort;

        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel),
            typeof(bool), typeof(Vector3))]
        static class SE_Rested_CalculateComfortLevel
        {
            /// <summary>
            /// Only overrides when sheltered or when a fire or hand torch grants comfort; the
            /// vanilla value is recorded first.
            /// </summary>
            static void Postfix(bool inShelter, ref int __result)
            {
                var s = S;
                if (s == null || Player.m_localPlayer == null) return;
                if (!inShelter
                    && !(s.Get(Stat.FireComfortFlat) > 0f && NearFire(Player.m_localPlayer.transform.position))
                    && !(s.Has(Stat.MasteryComfort1) && TorchInHand(Player.m_localPlayer))) return;
                LastVanillaComfort = __result;
                __result = ComfortTotal(s, Player.m_localPlayer, __result);
            }
        }

        // UpdatePlacement raises the placing flag that ConsumeResources keys off.
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
        static class Player_UpdatePlacement
        {
            /// <summary>
            /// Marks local placement; the finalizer clears the flag even if UpdatePlacement throws.
            /// </summary>
            static void Prefix(Player __instance) { InPlacement = IsLocal(__instance); }
            static void Finalizer() { InPlacement = false; }
        }

        public static bool InPlacement;

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        static class Player_ConsumeResources
        {
            // Real placement path only.
            static void Prefix(Player __instance, out bool __state)
            {
                // Ship-crate placing is excluded; the refund chance is clamped and rolled once.
                __state = false;
                if (!InPlacement || !IsLocal(__instance) || S == null
                    || ShipCrate.Placing(__instance)) return;
                // A planted ghost counts as a seed as well as a build.
                var base0 = Subjects.Of(Subject.Build);
                if (__instance.m_placementGhost != null && __instance.m_placementGhost.GetComponent<Plant>() != null)
                    base0.Add(Subject.Seed);
                float chance = StatText.Clamp(Stat.RefundChance, S.Get(Stat.RefundChance, base0));
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                __state = true;
            }
            /// <summary>
            /// Runs after the original, so the resources it removed are handed back, marked free
            /// and optionally announced.
            /// </summary>
            static void Finalizer(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier, bool __state)
            {
                if (!__state) return;
                Crafting.GiveBack(__instance, requirements, qualityLevel, multiplier, false);
                BuildingEconomy.MarkFree();
                if (Plugin.NotifyCraft.Value) __instance.Message(MessageHud.MessageType.TopLeft, L.Id("ui.effects.resources-saved", "Resources saved!"));
            }
        }
    }
}
