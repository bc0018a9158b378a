/*
 * Builds the damage of the local player's outgoing hits, mitigates incoming ones, and applies
 * passive-tree stats through Harmony patches on game methods. BuildBlow runs a fixed pipeline over
 * a HitData: flat adds, conversion, a resource-only crit roll, increases, resource layers, stun,
 * stagger and knockback. DryBlow runs the same pipeline for previews with the dry flag set, and
 * swaps shared statics for the call. Static fields carry state between patches. The ConsumeItem
 * prefix snapshots a drink that later patches read in the same frame, the skill-factor postfix
 * stores the factor that flat damage is scaled by, and the animation patches share the speed base
 * and factor. Incoming damage, status durations, food, comfort, vehicles and animation speed are
 * all adjusted in the patches below.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using PassiveTree.Gems;
using PassiveTree.UI;

namespace PassiveTree
{
    public static class Effects
    {
        /// <summary>
        /// Read only through StaggerShare, which clamps it to 0.01..1 and uses 0.2 while it is
        /// unset. The same share scales outgoing stagger and the stagger decay of non-player
        /// characters.
        /// </summary>
        public static ConfigEntry<float> StaggerVanilla;
        /// <summary>
        /// Set by the first RPC_Damage prefix for one damage call and always cleared in its
        /// finalizer. This lets the SE_Poison.AddDamage postfix tell periodic poison doses from
        /// ordinary hits. Being thread-static keeps a call on one thread from seeing another
        /// thread's flag.
        /// </summary>
        [ThreadStatic] static bool periodicDose;
        /// <summary>
        /// Minimum number of seconds a periodic poison must still have left after a dose;
        /// PeriodicPoisonLives stretches the timer up to this value.
        /// </summary>
        const float PeriodicPoisonMin = 2.5f;
        /// <summary>
        /// The Drank* fields are a snapshot written by the ConsumeItem prefix. They count only
        /// while Time.frameCount equals DrankFrame and the status effect's name hash equals
        /// DrankHash.
        /// </summary>
        public static BrewKind DrankKind;
        public static int DrankHash;
        public static float DrankPower;
        public static float DrankKeep;
        public static float DrankCellPower;
        public static float DrankCellKeep;
        /// <summary>
        /// Night-change tracking for TellNight. nightFor is the player being tracked, and switching
        /// players clears nightKnown so the first reading is only recorded.
        /// </summary>
        static bool nightKnown;
        static bool wasNight;
        static Player nightFor;

        public static bool OnPavedGround;
        public static bool OnTrailGround;
        /// <summary>
        /// Share of a fist hit's physical damage that is copied into chop and pickaxe damage on
        /// gathering swings. For example, 20 physical damage gives 12 of each before scope
        /// increases.
        /// </summary>
        public const float FistToolShare = 0.6f;

        /// <summary>
        /// OnslaughtBase is added to attack speed while Time.time is before OnslaughtUntil.
        /// </summary>
        public const float OnslaughtBase = 0.15f, OnslaughtSeconds = 12f;
        public const float GatherWindow = 6f;
        public const float CritWindow = 4f;
        /// <summary>
        /// The first place distance and explore radius seen are cached here, with -1 meaning not
        /// read yet. Refresh always applies stats to these bases, so repeated refreshes do not
        /// compound. nextSourceRefresh throttles re-applying stats that come from sources.
        /// </summary>
        static float nextSourceRefresh = 0f, basePlaceDistance = -1f, baseExploreRadius = -1f;
        /// <summary>
        /// The last condition mask that caused a Refresh. ulong.MaxValue is the reset value, so the
        /// next differing mask refreshes again.
        /// </summary>
        static ulong conditionMask = ulong.MaxValue;
        /// <summary>
        /// LastComfortTotal is the comfort before the ally-link share is taken off.
        /// LastVanillaComfort is the game's own level before tree stats are applied.
        /// </summary>
        public static float LastComfortTotal;
        public static int LastVanillaComfort;
        /// <summary>
        /// True only while the local player's UpdatePlacement runs. The ConsumeResources refund
        /// roll needs it.
        /// </summary>
        public static bool InPlacement;
        /// <summary>
        /// pickupWritten is the range this code last wrote. If the game or something else sets
        /// another value, pickupBase is taken again from that value instead of compounding the old
        /// result.
        /// </summary>
        static float pickupBase = -1f, pickupWritten = -1f;
        /// <summary>
        /// Holds the ttl this code last wrote for each status effect, so ScaleAilment does not
        /// multiply the same timer again on every hit. Entries are weak and go away with their
        /// effect.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StatusEffect, ScaledTimer> scaledTtl =
            new System.Runtime.CompilerServices.ConditionalWeakTable<StatusEffect, ScaledTimer>();
        sealed class ScaledTimer { public float Last; }
        /// <summary>
        /// True only during the local player's BlockAttack, so the GetBlockPower postfix changes
        /// block power only for that player's blocks.
        /// </summary>
        static bool localBlocking;
        /// <summary>
        /// animBase is the speed scale the animation event last asked for. lastFactor is the last
        /// swing factor computed. Both return to 1 when the player is not attacking or starts a new
        /// attack.
        /// </summary>
        static float animBase = 1f, lastFactor = 1f;
        /// <summary>
        /// fireHits is a reused overlap buffer of 32 colliders, so hits past 32 are not seen.
        /// fireAskedAt and fireAskedFrom cache the last lookup, and fireNear and torchNear hold its
        /// results.
        /// </summary>
        static readonly Collider[] fireHits = new Collider[32];
        static float fireAskedAt = -100f;
        static Vector3 fireAskedFrom;
        static bool fireNear, torchNear;
        /// <summary>
        /// The initial values are chosen so nothing matches at start: -1 never equals a frame
        /// count, and timestamps of -100 make every time window start out expired.
        /// </summary>
        public static int DrankFrame = -1;
        public static float LastCritTime = -100f;
        public static float OnslaughtUntil = -100f;
        public static float LastChopTime = -100f;
        public static float LastMineTime = -100f;

        /// <summary>
        /// The random skill factor last rolled for the local player, written by the
        /// GetRandomSkillFactor postfix. Flat damage adds are multiplied by it. DryBlow swaps it
        /// for a preview and puts it back afterwards.
        /// </summary>
        public static float LastSkillFactor = 0.4f;

        /// <summary>
        /// Changes hitData in place for an attack by me. When dry is true it is a preview: the
        /// charge bonus, stun roll, gather trace, ailment capture, attack shaping, movement
        /// inversion and knockback are skipped, and the hit is treated as landing on a creature.
        /// The order matters. Flat adds come before conversion, conversion comes before the weapon
        /// multiplier, and resource layers, stagger and the projectile factor come last.
        /// </summary>
        public static void BuildBlow(Character me, Skills.SkillType skill, ref HitData hitData, StatSet s, bool dry)
        {
            // When the weapon is foreign, the item source is the Override item only for the local
            // player, and null otherwise. A null source means oils and item affixes see no item.
            bool foreignWeapon = WeaponAffixes.Foreign(me);
            ItemDrop.ItemData source = foreignWeapon
                ? (WeaponAffixes.Override != null && me == Player.m_localPlayer ? WeaponAffixes.Override : null)
                : HeldBy(me);

            // Oils are added only to hits that do some damage. Ranged hits get them only from a
            // staff oil that still has charges left.
            if (!Harmless(hitData.m_damage))
            {
                if (!hitData.m_ranged || (Oils.StaffOil(source) && Oils.Left(source) > 0f)) Oils.AddTo(hitData, source);
            }

            WeaponProfile profile = WeaponAffixes.Creation(me, skill, hitData.m_ranged);
            // weaponMult is a multiplier built from summed increases, so later bonuses are added
            // to it rather than multiplied in.
            float weaponMult = ContextOutgoingMult(skill, hitData, s, me);
            bool attackBase = HitContext.SourceOf(profile, HitContext.Current) == HitSource.Attack;

            // The charge bonus is added only to real attack-sourced hits from a run, never to
            // previews.
            if (!dry && attackBase && Series.FromRun(Series.CurrentAttack))
                weaponMult += ChargeBonus(s, me);
            // When the ammo takes part of the damage, the projectile increase is not added to
            // weaponMult. The ammo loop below blends it in for the ammo's share only.
            bool ammoSplit = hitData.m_ranged && ProjectileMods.SplitsAmmo(profile);
            float fallbackAmmo = ammoSplit ? ProjectileMods.AmmoShare() : 0f;
            if (hitData.m_ranged && !ammoSplit)
                weaponMult += ProjectileMods.DamageInc(true, s, profile.Kind);
            if (Torch(me)) weaponMult += s.Get(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());
            Character target = hitData.m_hitCollider?.GetComponentInParent<Character>();
            // Previews count as creature hits, so the fist gathering chip and resource crits never
            // show up in a dry blow.
            bool creatureTarget = target != null || dry;

            if (skill == Skills.SkillType.Unarmed && BareHanded(me))
            {
                // The bare-hand flat is scaled by the rolled skill factor. For example, 10 flat
                // with a factor of 0.8 adds 8 blunt.
                float bareFlat = BareHandFlat(s);
                if (bareFlat > 0f) hitData.m_damage.m_blunt += bareFlat * LastSkillFactor;
            }

            AddFlatDamage(ref hitData.m_damage, skill, hitData.m_ranged, s, me, profile);

            bool fistUnarmed = skill == Skills.SkillType.Unarmed && s.Has(Stat.UnarmedGather);
            // Fist gathering applies only to swings that hit no creature. For example, 20 physical
            // damage, a scoped flat of 5 and a scoped increase of 0.5 give (20·0.6+5)·1.5 = 25.5,
            // which is added to both chop and pickaxe.
            if (fistUnarmed && !creatureTarget)
            {
                Subjects fistScope = Subjects.Of(Subject.Fists, Subject.VsResource).Slotted();
                float scopeMore = 1f + Mathf.Max(0f, s.Get(Stat.DamagePct, fistScope));
                float chipScale = (hitData.m_damage.GetTotalPhysicalDamage() * FistToolShare
                    + Mathf.Max(0f, s.Flat(Stat.DamagePct, fistScope))) * scopeMore;
                hitData.m_damage.m_chop += chipScale; hitData.m_damage.m_pickaxe += chipScale;
            }

            // converted records what conversion moved, so the weapon multiplier can scale it too.
            // Local item gains are taken before conversion and added back after the converted part
            // is handled, so those gains are not converted.
            var converted = new Conversion.Converted();
            bool isChargedSwing = !foreignWeapon && ChargedAttacks.Current != null;
            Subjects activeCombat = HitContext.Building(profile, SecondaryAttacks.IsCurrent(me),
                hitData.m_ranged, isChargedSwing, HitContext.Current);
            if (target != null) activeCombat.AddAll(TargetSubjects.Of(target, hitData));
            float[] localGains = ItemAffixes.LocalGains(source, ref hitData.m_damage);
            Conversion.Hit(ref hitData.m_damage, s, activeCombat, converted, (HitContext.Current & HitTag.Slam) != 0);
            ItemAffixes.ConvertedLocal(source, ref hitData.m_damage, converted);
            ItemAffixes.AddLocalGains(source, ref hitData.m_damage, localGains);
            if (!foreignWeapon) NornOracleShield.SpellHit(ref hitData.m_damage, s, me, profile);

            // A swing counts as a resource swing only if it carries chop or pickaxe damage and
            // hits no creature. A tree resource also needs a TreeBase or TreeLog above the hit
            // collider.
            bool chopStrike = hitData.m_damage.m_chop > 0f || hitData.m_damage.m_pickaxe > 0f;
            bool resourceSwing = chopStrike && !creatureTarget;
            bool treeResource = ResourceMasteries.IsTreeResource(
                resourceSwing, hitData.m_damage.m_chop > 0f,
                hitData.m_hitCollider != null && (hitData.m_hitCollider.GetComponentInParent<TreeBase>() != null
                    || hitData.m_hitCollider.GetComponentInParent<TreeLog>() != null));

            CriticalHits.Remember(hitData, weaponMult, resourceSwing);
            // curveBefore is the increase before any crit, so the resource layers below do not
            // stack on top of a crit multiplier.
            float curveBefore = Mathf.Max(0f, weaponMult) - 1f;

            float rawCrit = CriticalHits.Weapon(profile, s, chopStrike
                ? Subjects.Of(Subject.VsResource) : Subjects.None, SecondaryAttacks.IsCurrent(me));
            float critChance = ResourceMasteries.CritChance(
                rawCrit, treeResource, s.Has(Stat.DoubleTreeCritChance));
            // Crits are rolled here only for resource swings. Unless CritNoBonus is set,
            // weaponMult is multiplied by 1.5 plus crit damage plus the weapon-specific bonus. For
            // example, 1.4 with 0.5 crit damage and no specific bonus gives 1.4·2 = 2.8.
            if (resourceSwing && critChance > 0f && UnityEngine.Random.value < critChance) {
                weaponMult *= s.Has(Stat.CritNoBonus) ? 1f : 1.5f + s.Get(Stat.CritDamagePct)
                    + WeaponAffixes.Specific(profile, s, 1);
                LastCritTime = Time.time;
                Events.Mark(Trigger.Crit);
            }
            float chopBefore = hitData.m_damage.m_chop, pickaxeBefore = hitData.m_damage.m_pickaxe;
            // The multiplier is clamped at zero, so negative increases cannot make damage
            // negative. The converted record is scaled by the same amount.
            hitData.m_damage.Modify(Mathf.Max(0f, weaponMult));
            converted.Scale(Mathf.Max(0f, weaponMult));

            if (!dry)
                GatherTrace.Swing(chopBefore, pickaxeBefore,
                    hitData.m_damage.m_chop, hitData.m_damage.m_pickaxe,
                    Mathf.Max(0f, weaponMult), skill, s);

            // This runs after scaling, so pickaxe damage that turns into pierce on creatures keeps
            // the weapon multiplier.
            ConvertPickaxeDamage(ref hitData.m_damage, creatureTarget, profile.Kind);

            // Unlike curveBefore, this curve includes any resource crit. DamageModel.Increase
            // returns one increase layer for each damage type, and the ammo loop reads those
            // layers.
            float weaponCurveMult = Mathf.Max(0f, weaponMult) - 1f;
            float[] layer = DamageModel.Increase(ref hitData.m_damage, s, weaponCurveMult, converted);
            CriticalHits.NoteLayers(hitData, layer);

            // For the ammo share of each of the first eight damage types, the weapon bonus in that
            // type's layer is swapped for the ammo and shot increases. For example, layer 0.5
            // gives had = 1.5. With weapon bonus 0.3, ammo increase 0.2 and no shot increase,
            // ammoScale = 1.4/1.5 ≈ 0.933. An ammo share of 0.4 then leaves amount·(0.6+0.4·0.933)
            // ≈ 0.973·amount.
            if (ammoSplit && fallbackAmmo > 0f)
            {
                float weaponBonus = WeaponAffixes.DamageBonus(profile, s);
                float ammoInc = ProjectileMods.AmmoInc(profile, s);
                for (int i = 0; i < 8; i++)
                {
                    DmgType type = DamageModel.All[i];
                    float amount = DamageModel.Get(ref hitData.m_damage, type);
                    if (amount <= 0f) continue;
                    float had = 1f + layer[i];
                    float ammoScale = had > 0f
                        ? Mathf.Max(0f, had - weaponBonus + ammoInc + DamageModel.ShotIncrease(s, type, Subjects.BonusChip(profile))) / had
                        : 1f;
                    DamageModel.Set(ref hitData.m_damage, type, amount * (1f - fallbackAmmo) + amount * fallbackAmmo * ammoScale);
                }
            }

            // The "more" multiplier scales every combat damage type but leaves chop and pickaxe
            // alone. A custom profile limits the scope to its kind only.
            Subjects? kindScope = profile.Custom == null ? (Subjects?)null : Subjects.KindOnly(profile);
            float more = MoreDamage.Of(TreeSkillOf(me, skill), s, kindScope) * Rage.DamageMore(profile);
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

            if (fistUnarmed)
            {
                // The fist tool tier can only raise the hit's tool tier, never lower it.
                int fistTier = FistTool.TierFor(s, hitData.m_hitCollider);
                if (fistTier > hitData.m_toolTier) hitData.m_toolTier = (short)fistTier;
            }

            // The resource layers rescale chop or pickaxe from the pre-crit curve to that curve
            // plus the resource increase, then add flat damage at the new curve. For example,
            // curveBefore 0.4 and treeInc 0.3 give LayerOn = 1.7/1.4 ≈ 1.214. Chop 10 then becomes
            // 12.14, plus a tree flat of 5·1.7 = 8.5, for 20.64 in total.
            float resourceInc = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsResource).Slotted());
            if (resourceSwing && hitData.m_damage.m_chop > 0f)
            {
                float treeFlat = s.Flat(Stat.DamagePct, Subjects.Of(Subject.VsTree, Subject.VsResource).Slotted());
                float treeInc = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted()) + resourceInc;
                hitData.m_damage.m_chop = hitData.m_damage.m_chop * LayerOn(curveBefore, treeInc)
                    + treeFlat * Mathf.Max(0f, 1f + curveBefore + treeInc);
                LastChopTime = Time.time;
            }
            if (resourceSwing && hitData.m_damage.m_pickaxe > 0f)
            {
                float oreFlat = s.Flat(Stat.DamagePct, Subjects.Of(Subject.VsOre, Subject.VsResource).Slotted());
                float oreInc = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted()) + resourceInc;
                hitData.m_damage.m_pickaxe = hitData.m_damage.m_pickaxe * LayerOn(curveBefore, oreInc)
                    + oreFlat * Mathf.Max(0f, 1f + curveBefore + oreInc);
                LastMineTime = Time.time;
            }

            // A successful stun raises the stagger multiplier to at least 100. Stagger() leaves
            // values at or above 100 unchanged, so the stun survives the next step.
            bool shocking = hitData.m_damage.m_lightning > 0f;
            float stunChance = s.Get(Stat.StunChance) + WeaponAffixes.Specific(profile, s, 2, hitData.m_damage)
                + (shocking ? s.Get(Stat.ShockStunChance) : 0f);
            if (!dry && stunChance > 0f && UnityEngine.Random.value < stunChance)
                hitData.m_staggerMultiplier = Mathf.Max(hitData.m_staggerMultiplier, 100f);

            // The projectile damage factor is applied last, so it scales everything added above.
            hitData.m_damage.Modify(ProjectileMods.DamageFactor(hitData.m_ranged, s));
            bool secondary = SecondaryAttacks.IsCurrent(me);
            if (!dry) ChargedAilments.Capture(hitData, s);
            // Stagger is computed on the final damage, because StaggerSet and
            // GetTotalStaggerDamage both read the damage types present.
            Stagger(hitData, 1f + StaggerInc(profile, s, secondary, hitData.m_damage) + ChargedStagger(hitData, s),
                StaggerFlat(profile, s, secondary, hitData.m_damage));
            if (!dry) AttackOps.Shape(hitData, s, profile, secondary, weaponCurveMult);

            Subjects knockScope = HitContext.Of(profile, HitContext.SourceOf(profile, HitContext.Current),
                secondary, hitData.m_ranged, isChargedSwing, HitContext.Current);
            hitData.m_pushForce *= 1f + s.Get(Stat.KnockbackPct, knockScope);
            // Previews stop here, before MovementOps.Invert and Knockback.Apply act on the hit or
            // the attacker.
            if (dry) return;

            MovementOps.Invert(hitData, me);
            Knockback.Apply(hitData, s, me);
        }

        /// <summary>
        /// For the local player an Override item takes the place of the held weapon. Other
        /// characters report their current weapon, and non-humanoids report null.
        /// </summary>
        public static ItemDrop.ItemData HeldBy(Character c)
        {
            if (WeaponAffixes.Override != null && c != null && c == Player.m_localPlayer)
                return WeaponAffixes.Override;
            return (c as Humanoid)?.GetCurrentWeapon();
        }

        /// <summary>
        /// Builds a HitData from the item's stats, with skill used both as a damage multiplier and
        /// as a push-force multiplier, and runs BuildBlow on it in dry mode. It returns null if the
        /// player, the item's shared data or the stats are missing.
        /// </summary>
        public static HitData DryBlow(Player p, ItemDrop.ItemData item, Attack attack,
                                      StatSet s, float skill, bool attackMultiplier)
        {
            if (p == null || item?.m_shared == null || s == null) return null;
            Attack original = attack ?? item.m_shared.m_attack;
            // A secondary shape is assumed whenever an attack other than the item's primary attack
            // is passed in.
            bool secondaryShape = original != null && original != item.m_shared.m_attack;
            var hd = new HitData
            {
                m_toolTier        = (short)item.m_shared.m_toolTier,
                m_skillLevel      = p.GetSkillLevel(item.m_shared.m_skillType),
                m_itemLevel       = (short)item.m_quality,
                m_itemWorldLevel  = (byte)item.m_worldLevel,
                m_pushForce       = item.m_shared.m_attackForce * skill * (original?.m_forceMultiplier ?? 1f),
                m_backstabBonus   = item.m_shared.m_backstabBonus,
                m_staggerMultiplier = original?.m_staggerMultiplier ?? 1f,
                m_skill           = item.m_shared.m_skillType,
                m_ranged          = ProjectileMods.IsProjectileAttack(original),
                m_hitType         = HitData.HitType.PlayerHit
            };
            // Base item damage is multiplied by the attack's damage multiplier only when
            // attackMultiplier asks for it, and then by the skill multiplier.
            hd.m_damage.Add(item.GetDamage());
            if (attackMultiplier && original != null && original.m_damageMultiplier != 1f)
                hd.m_damage.Modify(original.m_damageMultiplier);
            if (skill != 1f) hd.m_damage.Modify(skill);
            hd.SetAttacker(p);

            // Override, LastSkillFactor, SecondaryAttacks.Assume and the pushed hit tags are
            // global state that BuildBlow reads. They are saved here and restored in the finally
            // block, so a preview cannot leak into a live hit even if it throws.
            ItemDrop.ItemData previousOverride = WeaponAffixes.Override;
            float previousSkill = LastSkillFactor;
            bool? previousAssume = SecondaryAttacks.Assume;
            bool bareHanded = ((Humanoid)p).m_unarmedWeapon != null && item == ((Humanoid)p).m_unarmedWeapon.m_itemData;
            WeaponProfile preview = WeaponAffixes.For(item, hd.m_ranged, bareHanded, (Humanoid)p);
            HitTag pushed = HitContext.Push(Preview.BlowTags(preview, original));

            WeaponAffixes.Override = item;
            LastSkillFactor = skill;
            SecondaryAttacks.Assume = secondaryShape;
            try {
                BuildBlow(p, item.m_shared.m_skillType, ref hd, s, true);

                // Runs with a null target, so the cross-damage step applies its stat-driven
                // changes to the preview hit as well.
                XpSources.CrossDamage(null, hd, s, Subjects.None);
            } finally {
                WeaponAffixes.Override = previousOverride;
                LastSkillFactor = previousSkill;
                SecondaryAttacks.Assume = previousAssume;
                HitContext.Pop(pushed);
            }
            return hd;
        }

        /// <summary>
        /// Moves all pickaxe damage into pierce, but only for Pickaxes-kind weapons hitting
        /// creatures that have some pickaxe damage.
        /// </summary>
        public static void ConvertPickaxeDamage(ref HitData.DamageTypes damage, bool creatureTarget, WeaponKind kind)
        {
            if (!creatureTarget || kind != WeaponKind.Pickaxes || damage.m_pickaxe <= 0f) return;
            damage.m_pierce += damage.m_pickaxe;
            damage.m_pickaxe = 0f;
        }

        /// <summary>
        /// Foreign weapons never count as torches, even if the current weapon is a light.
        /// </summary>
        public static bool Torch(Character c)
        {
            if (WeaponAffixes.Foreign(c)) return false;
            return IsLight((c as Humanoid)?.GetCurrentWeapon());
        }

        /// <summary>
        /// For example, 30 strength points with a tunable of 10 per point add 3 to the flat stat.
        /// The strength part applies only with UnarmedMightScale and a positive tunable.
        /// </summary>
        public static float BareHandFlat(StatSet s) {
            if (s == null) return 0f;
            float bhPer = Tunables.Of("fists.might.per");
            return s.Get(Stat.BareHandDamageFlat)
                + (s.Has(Stat.UnarmedMightScale) && bhPer > 0f ? StatText.Points(s, Stat.AttrStrength) / bhPer : 0f);
        }

        /// <summary>
        /// Scales a tunable bonus by horizontal speed as a fraction of run speed, within a window
        /// after the last sprint. For example, run speed 6 and speed 3 give half the bonus. Outside
        /// the window, or without ChargeHit, the result is 0.
        /// </summary>
        public static float ChargeBonus(StatSet s, Character who)
        {
            if (s == null || !s.Has(Stat.ChargeHit)) return 0f;
            float window = Mathf.Max(0.05f, Tunables.Of("charge.window"));
            if (Events.Since(Trigger.Sprint) > window) return 0f;
            float runSpeed = Mathf.Max(0.1f, who != null ? who.m_runSpeed : 6f);
            float speed = who != null ? new Vector3(who.GetVelocity().x, 0f, who.GetVelocity().z).magnitude : 0f;
            return Tunables.Of("charge.bonus") * Mathf.Clamp01(speed / runSpeed);
        }

        /// <summary>
        /// True only when the humanoid's current weapon is its own unarmed item. A humanoid with no
        /// unarmed weapon counts as not bare-handed.
        /// </summary>
        public static bool BareHanded(Character c)
        {
            Humanoid h = c as Humanoid;
            if (h == null || h.m_unarmedWeapon == null) return false;
            ItemDrop.ItemData weapon = h.GetCurrentWeapon();
            return weapon != null && weapon == h.m_unarmedWeapon.m_itemData;
        }

        /// <summary>
        /// Returns the factor that moves damage from curve 1+have to curve 1+have+add, never below
        /// zero. For example, have 0.4 and add 0.3 give 1.7/1.4. If the old curve is zero or
        /// negative it returns 1, which avoids dividing by it.
        /// </summary>
        public static float LayerOn(float have, float add)
        {
            if (1f + have <= 0f) return 1f;
            return Mathf.Max(0f, 1f + have + add) / (1f + have);
        }

        /// <summary>
        /// Returns 1 plus the global and category increases, plus the bare-hand increase when bare
        /// is set, clamped at zero. An explicit category overrides the one derived from skill and
        /// ranged.
        /// </summary>
        public static float OutgoingMult(Skills.SkillType skill, bool ranged, StatSet s, bool bare = false,
            Skills.SkillType? specific = null, CombatCategory? category = null)
        {
            if (s == null) return 1f;
            float m = 1f + s.Get(Stat.DamagePct)
                + CombatCategories.DamageBonus(category ?? CombatCategories.For(skill, ranged), s);
            if (bare) m += s.Get(Stat.BareHandDamagePct);
            return Mathf.Max(0f, m);
        }

        public static Skills.SkillType TreeSkillOf(Character attacker, Skills.SkillType skill)
        {
            return WeaponAffixes.TreeSkill(attacker, skill);
        }

        /// <summary>
        /// Chop and pickaxe count as damage too, so a pure gathering hit is not harmless.
        /// </summary>
        public static bool Harmless(HitData.DamageTypes d)
        {
            return d.m_damage <= 0f && d.m_blunt <= 0f && d.m_slash <= 0f && d.m_pierce <= 0f
                && d.m_fire <= 0f && d.m_frost <= 0f && d.m_lightning <= 0f && d.m_poison <= 0f
                && d.m_spirit <= 0f && d.m_chop <= 0f && d.m_pickaxe <= 0f;
        }

        /// <summary>
        /// Sums flat damage from every scope that applies and hands the sum to AddTypedFlat, which
        /// places it on the hit's main type. Nothing is added to harmless hits or when stats or the
        /// attacker are missing.
        /// </summary>
        public static void AddFlatDamage(ref HitData.DamageTypes d, Skills.SkillType skill, bool ranged, StatSet s,
            Character attacker, WeaponProfile profile)
        {
            if (s == null || attacker == null || Harmless(d)) return;
            Skills.SkillType tree = WeaponAffixes.TreeSkill(attacker, skill);
            float flat = s.Flat(Stat.DamagePct);
            // Scepters and foreign weapons take their combat scope from the profile. Everything
            // else takes it from the tree skill and whether the hit is ranged.
            Subject combatChip = profile.Kind == WeaponKind.Scepters || WeaponAffixes.Foreign(attacker)
                ? (profile.Combat == CombatCategory.Spell ? Subject.Spell
                    : profile.Combat == CombatCategory.Melee ? Subject.Melee : Subject.None)
                : CombatCategories.DamageSubject(tree, ranged);
            if (combatChip != Subject.None)
                flat += s.Flat(Stat.DamagePct, Subjects.Of(combatChip).Slotted());
            if (profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps)
                flat += WeaponAffixes.DamageFlat(profile, s);
            if (skill == Skills.SkillType.Unarmed && BareHanded(attacker))
                flat += s.Flat(Stat.BareHandDamagePct);
            flat += ContextFlat(s, attacker, ranged, profile);
            if (DirectArea(profile))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted());
            // The attack-scope flat is added here only when the attack is not from a run.
            // ContextFlat adds it in the run case, so an attack-sourced hit gets it exactly once.
            if (HitContext.SourceOf(profile, HitContext.Current) == HitSource.Attack && !Series.FromRun(Series.CurrentAttack))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Attack).Slotted());
            if (ranged)
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted());
            if (Torch(attacker))
                flat += s.Flat(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted());
            AddTypedFlat(ref d, s, flat, LastSkillFactor,
                ranged && ProjectileMods.SplitsAmmo(profile) ? Subjects.BonusChip(profile) : Subject.None);
            // The slam flat always goes to blunt and is scaled by the skill factor like the other
            // flats.
            d.m_blunt += Slams.ExtraFlat(s, profile, SecondaryAttacks.IsCurrent(attacker), ranged, HitContext.Current) * LastSkillFactor;
        }

        /// <summary>
        /// Adds a generic flat and the typed flat stats to d, each multiplied by k. Typed physical
        /// adds go only onto physical types already on the hit. Elemental types are added even when
        /// the hit had none of them. Every type is clamped at zero afterwards, because flats can be
        /// negative.
        /// </summary>
        public static void AddTypedFlat(ref HitData.DamageTypes d, StatSet s, float generic, float k, Subject shot = Subject.None)
        {
            float Typed(Subject t) => DamageModel.SlotFlat(s, t) + DamageModel.ShotFlat(s, t, shot);

            float elemental = Typed(Subject.Elemental);
            // Elemental flat goes to the highest of fire, frost and lightning, with ties going to
            // fire first and then frost. It is dropped when the hit has none of the three.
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
            float physical = Typed(Subject.Physical);
            float fire = Typed(Subject.Fire);
            float frost = Typed(Subject.Frost);
            float lightning = Typed(Subject.Lightning);
            float poison = Typed(Subject.Poison);
            float spirit = Typed(Subject.Spirit);
            float slashing = Typed(Subject.Slashing);
            float piercing = Typed(Subject.Piercing);
            float blunt = Typed(Subject.Blunt);
            // Returns early without clamping when there is nothing to add, so d is unchanged.
            if (generic == 0f && physical == 0f && fire == 0f && frost == 0f && lightning == 0f && poison == 0f
                && spirit == 0f && slashing == 0f && piercing == 0f && blunt == 0f) return;

            if (generic != 0f) AddToMain(ref d, generic * k, generic * k);
            if (physical != 0f)
            {
                // Physical flat goes to slash when slash is at least as high as blunt and pierce
                // and is positive, otherwise to pierce if pierce beats blunt, otherwise to blunt.
                if (d.m_slash >= d.m_blunt && d.m_slash >= d.m_pierce && d.m_slash > 0f) d.m_slash += physical * k;
                else if (d.m_pierce > d.m_blunt) d.m_pierce += physical * k;
                else d.m_blunt += physical * k;
            }
            if (slashing != 0f && d.m_slash > 0f) d.m_slash += slashing * k;
            if (piercing != 0f && d.m_pierce > 0f) d.m_pierce += piercing * k;
            if (blunt != 0f && d.m_blunt > 0f) d.m_blunt += blunt * k;
            d.m_fire += fire * k;
            d.m_frost += frost * k;
            d.m_lightning += lightning * k;
            d.m_poison += poison * k;
            d.m_spirit += spirit * k;
            d.m_blunt = Mathf.Max(0f, d.m_blunt);
            d.m_slash = Mathf.Max(0f, d.m_slash);
            d.m_pierce = Mathf.Max(0f, d.m_pierce);
            d.m_fire = Mathf.Max(0f, d.m_fire);
            d.m_frost = Mathf.Max(0f, d.m_frost);
            d.m_lightning = Mathf.Max(0f, d.m_lightning);
            d.m_poison = Mathf.Max(0f, d.m_poison);
            d.m_spirit = Mathf.Max(0f, d.m_spirit);
        }

        /// <summary>
        /// Adds to the single highest damage type: phys if that type is physical, elem otherwise.
        /// It returns whether a physical type got it. Ties follow the order blunt, slash, pierce,
        /// fire, frost, lightning, poison, spirit. A hit with no damage sends phys to blunt.
        /// </summary>
        public static bool AddToMain(ref HitData.DamageTypes d, float phys, float elem)
        {
            float blunt = d.m_blunt, slash = d.m_slash, pierce = d.m_pierce, fire = d.m_fire;
            float frost = d.m_frost, lightning = d.m_lightning, poison = d.m_poison, spirit = d.m_spirit;
            float top = Mathf.Max(blunt, slash, pierce, fire, frost, lightning, poison, spirit);
            if (top <= 0f || blunt == top) { d.m_blunt += phys; return true; }
            if (slash == top) { d.m_slash += phys; return true; }
            if (pierce == top) { d.m_pierce += phys; return true; }
            if (fire == top) d.m_fire += elem;
            else if (frost == top) d.m_frost += elem;
            else if (lightning == top) d.m_lightning += elem;
            else if (poison == top) d.m_poison += elem;
            else d.m_spirit += elem;
            return false;
        }

        /// <summary>
        /// Adds the non-projectile flat for non-ranged hits, and the attack-scope flat only for
        /// attacks from a run. AddFlatDamage covers the other case.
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
        /// The scope set for stagger stats. It holds the fighting subjects of the profile, the
        /// staggering and primary-attack subjects, the current action chip, the damage types on the
        /// hit, and one subject for each hit tag that is set.
        /// </summary>
        static Subjects StaggerSet(WeaponProfile p, bool secondary, HitData.DamageTypes d)
        {
            Subjects set = Subjects.Fighting(p);
            set.Add(Subject.Staggering);
            set.Add(Subject.PrimaryAttack);
            if (HitContext.ActionChip != Subject.None) set.Add(HitContext.ActionChip);
            set.AddAll(Subjects.TypesOn(d));
            HitTag tags = HitContext.Current;
            if ((tags & HitTag.Slam) != 0) set.Add(Subject.Slam);
            if ((tags & HitTag.Aftershock) != 0) set.Add(Subject.Aftershock);
            if ((tags & HitTag.Repeated) != 0) set.Add(Subject.Repeated);
            if ((tags & HitTag.Phantom) != 0) set.Add(Subject.PhantomStrike);
            if ((tags & (HitTag.Strike | HitTag.StrikeCopy)) != 0) set.Add(Subject.Strike);
            HitContext.AddSystems(ref set, tags);
            return set;
        }

        /// <summary>
        /// Only charged hits, recognised by CriticalHits.ChargeOf, get this bonus, and only from
        /// stats that require the charged-attack subject.
        /// </summary>
        public static float ChargedStagger(HitData hit, StatSet s)
        {
            if (s == null || CriticalHits.ChargeOf(hit) == null) return 0f;
            return s.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.ChargedAttack, Subject.Staggering)
                .Require(Subject.ChargedAttack, Subject.None));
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
        /// Falls back to 0.2 when the config entry is missing.
        /// </summary>
        public static float StaggerShare
        {
            get { return StaggerVanilla == null ? 0.2f : Mathf.Clamp(StaggerVanilla.Value, 0.01f, 1f); }
        }

        /// <summary>
        /// Rewrites the stagger multiplier to share · increase · original. flat/staggerDamage is
        /// added to the share, so flat stagger is turned into an equivalent share of this hit. For
        /// example, share 0.2, flat 10 and stagger damage 50 give 0.4. With inc 1.5 and base 1 the
        /// result is 0.6. Multipliers of 100 or more, set by stuns, are kept as they are.
        /// </summary>
        public static void Stagger(HitData hit, float inc, float flat)
        {
            float baseMult = hit.m_staggerMultiplier;
            if (baseMult >= 100f) return;
            float staggerDamage = hit.m_damage.GetTotalStaggerDamage();
            float share = StaggerShare + (flat > 0f && staggerDamage > 0f ? flat / staggerDamage : 0f);
            hit.m_staggerMultiplier = share * Mathf.Max(0f, inc) * baseMult;
        }

        /// <summary>
        /// The hit context counts only when both the Area and the Gem tags are set.
        /// </summary>
        internal static bool DirectArea(WeaponProfile profile)
        {
            return Smite.DirectArea(profile)
                || (HitContext.Current & (HitTag.Area | HitTag.Gem)) == (HitTag.Area | HitTag.Gem);
        }

        /// <summary>
        /// Builds the summed increase multiplier that BuildBlow starts from. Scepters and profile
        /// overrides pass their own combat category. The weapon bonus is left out for bombs and
        /// traps. Non-ranged hits add the non-projectile increase and then apply that stat's
        /// multiplicative part.
        /// </summary>
        public static float ContextOutgoingMult(Skills.SkillType skill, HitData hitData, StatSet s, Character attacker)
        {
            Skills.SkillType tree = WeaponAffixes.TreeSkill(attacker, skill);
            WeaponProfile profile = WeaponAffixes.Creation(attacker, skill, hitData.m_ranged);
            float m = OutgoingMult(tree, hitData.m_ranged, s, skill == Skills.SkillType.Unarmed && BareHanded(attacker),
                tree, profile.Kind == WeaponKind.Scepters || WeaponAffixes.ProfileOverride.HasValue
                    ? profile.Combat : (CombatCategory?)null);
            if (profile.Kind != WeaponKind.Bombs && profile.Kind != WeaponKind.Traps)
                m += WeaponAffixes.DamageBonus(profile, s);
            if (DirectArea(profile))
                m += s.Get(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted());
            if (!hitData.m_ranged)
            {
                m += s.Get(Stat.NonProjDamagePct);
                m *= s.MulOf(Stat.NonProjDamagePct);
            }
            return Mathf.Max(0f, m);
        }

        /// <summary>
        /// The duration multiplier for an ailment on the local player, taken from stats scoped to
        /// that ailment that require the Self subject. It returns 1 when there are no stats.
        /// </summary>
        public static float OwnAilmentDuration(Subject ailment)
        {
            StatSet s = Progress.Current?.Stats;
            if (s == null) return 1f;
            Subjects scope = Subjects.Of(ailment, Subject.Self).Require(Subject.Self, Subject.None);
            return Mathf.Max(0f, 1f + s.Get(Stat.AilmentDurationPct, scope)) * s.MulOf(Stat.AilmentDurationPct, scope);
        }

        /// <summary>
        /// The buff duration increase is the sum of the buff and status duration increases.
        /// </summary>
        static float BuffInc(StatSet s)
        {
            return s.Get(Stat.BuffDurationPct) + s.Get(Stat.StatusDurationPct);
        }

        /// <summary>
        /// Capped at 3 times, and 1 when there are no stats.
        /// </summary>
        internal static float LocalBuffFactor()
        {
            StatSet s = Progress.Current?.Stats;
            return s != null ? Mathf.Min(3f, EffectDuration.Local(BuffInc(s))) : 1f;
        }

        /// <summary>
        /// Changes only the status effect from the brew drunk this frame, and only if it is an
        /// SE_Stats. k combines capped brew power, the mead effect for meads, and belt-cell
        /// potency. For example, power 0.2, mead effect 0.1 and cell 0 give 1.2·1.1 = 1.32.
        /// </summary>
        static void Brew(StatusEffect se, StatSet s)
        {
            if (Time.frameCount != DrankFrame || se.NameHash() != DrankHash) return;
            SE_Stats stats = se as SE_Stats;
            if ((object)stats == null) return;
            if (DrankKind != BrewKind.Potion && DrankKind != BrewKind.Mead) return;
            float power = Brewing.Cap(DrankPower, Brewing.PowerStat(DrankKind));
            float k = (1f + Mathf.Max(0f, power))
                * (DrankKind == BrewKind.Mead ? Mathf.Max(0f, 1f + Meads.Effect(s)) : 1f)
                * (1f + Mathf.Max(0f, DrankCellPower));
            // The mead mastery hooks run before the k≈1 early return, so they act even on brews
            // without any power bonus.
            if (DrankKind == BrewKind.Mead && s.Has(Stat.MasteryMead1)) Meads.Measure(stats);
            if (DrankKind == BrewKind.Mead && s.Has(Stat.MasteryMead2)) Shares.ShareMead(stats);
            if (Mathf.Approximately(k, 1f)) return;
            Potent(stats, k);
        }

        /// <summary>
        /// Multiplies the stat effect's strength by k. Amounts are multiplied directly. Multipliers
        /// around 1 have their distance from 1 scaled, so regen 1.5 with k 2 becomes 2.0. The
        /// stamina-use and similar modifiers go through F, which floors them at -0.9, so -0.5 with
        /// k 2 gives -0.9 rather than -1.
        /// </summary>
        public static void Potent(SE_Stats st, float k)
        {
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
            // The percentage damage modifiers are read into a local, scaled, and assigned back to
            // the effect.
            HitData.DamageTypes mods = st.m_percentigeDamageModifiers;
            mods.m_damage *= k;
            mods.m_blunt *= k;
            mods.m_slash *= k;
            mods.m_pierce *= k;
            mods.m_chop *= k;
            mods.m_pickaxe *= k;
            mods.m_fire *= k;
            mods.m_frost *= k;
            mods.m_lightning *= k;
            mods.m_poison *= k;
            mods.m_spirit *= k;
            st.m_percentigeDamageModifiers = mods;
            MeadPotency.Remember(st, k);
        }

        public static bool Onslaught => Time.time < OnslaughtUntil;

        /// <summary>
        /// Evening also counts as night here.
        /// </summary>
        public static bool Night => EnvMan.instance != null && (IsNightNow() || CraftPathfinder.Evening);

        public static bool IsNightNow()
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return false;
            // In debug time or without a network instance, the game's own night test is used.
            // Otherwise it is night when the sun fraction is outside 0.25..0.75.
            if (env.m_debugTimeOfDay || ZNet.instance == null) return EnvMan.IsNight();
            float sun = SunFraction(env);
            return sun <= 0.25f || sun >= 0.75f;
        }

        /// <summary>
        /// Gives a day fraction where 0.25..0.75 is daytime. It works in whole milliseconds of a
        /// day that is at least 1 s long. The middle 0.15..0.85 of the day is stretched over
        /// 0.25..0.75, and each edge is squeezed into a quarter. For example, day 0.5 maps to 0.5,
        /// and day 0.1 maps to 0.1/0.15·0.25 ≈ 0.167, which is night.
        /// </summary>
        public static float SunFraction(EnvMan env)
        {
            if (env == null || ZNet.instance == null)
                return env != null ? env.GetDayFraction() : 0.5f;
            if (env.m_debugTimeOfDay) return env.m_debugTime;
            long dayMs = Mathf.Max(1, (int)env.m_dayLengthSec) * 1000L;
            float day = Mathf.Clamp01((float)(ZNet.instance.GetTimeSeconds() * 1000d % dayMs / 1000d) / (dayMs / 1000f));
            if (day >= 0.15f && day <= 0.85f) return 0.25f + (day - 0.15f) / 0.7f * 0.5f;
            // This branch is reached only for day < 0.15, since 0.15..0.85 was handled above.
            if (day < 0.5f) return day / 0.15f * 0.25f;
            return 0.75f + (day - 0.85f) / 0.15f * 0.25f;
        }

        /// <summary>
        /// Announces day and night changes with the experience bonus. On the first call for a
        /// player it only records the state, so loading in at night shows no message. No message is
        /// shown without a player, a positive bonus, or the XP-message option.
        /// </summary>
        public static void TellNight(Player p)
        {
            bool night = Night;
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
            float bonus = Mathf.Max(0f, Plugin.NightXpBonus.Value);
            if (bonus <= 0f || p == null || !Plugin.ShowXpMessages.Value) return;
            // The bonus is shown as a whole-number percentage in a fixed culture.
            string pct = (bonus * 100f).ToString("0", CultureInfo.GetCultureInfo("ru-RU"));
            PassiveTree.UI.RuneReveal.Show(night
                ? string.Format(L.Id("ui.cmd.night-experience", "Night: +{0}% experience"), pct)
                : L.Id("ui.effects.dawn-the-night-s-experience", "Dawn: the night's experience bonus is over"));
            PassiveTree.UI.Sfx.LevelUp();
        }

        public static int Comfort => Player.m_localPlayer != null ? Player.m_localPlayer.GetComfortLevel() : 0;

        /// <summary>
        /// True for 4 seconds after the last crit.
        /// </summary>
        public static bool RecentlyCrit => Time.time - LastCritTime < CritWindow;

        /// <summary>
        /// Adds the permanent tree status effect once per player, detected by its hash, with ttl 0.
        /// The AddStatusEffect postfix skips it by type. Refresh then applies the stat values that
        /// depend on it.
        /// </summary>
        public static void EnsureStatusEffect(Player p)
        {
            if (p == null || p.GetSEMan() == null) return;
            if (p.GetSEMan().HaveStatusEffect(SE_PassiveTree.Hash)) return;
            SE_PassiveTree se = StatusTemplates.New<SE_PassiveTree>("PassiveTree");
            se.m_name = L.Id("ui.effects.passive-tree", "Passive Tree");
            se.m_ttl = 0f;
            se.m_icon = null;
            se.Apply(Progress.Get(p).Stats);
            p.GetSEMan().AddStatusEffect(se, false, 0, 0f, (short)-1);
            Refresh(p);
        }

        /// <summary>
        /// Per-tick upkeep. With no player or stats it resets the mask and the refresh timer.
        /// Source-based stats are re-applied at most every 0.25 s of unscaled time. A full Refresh
        /// happens only when the conditional-stat mask changes.
        /// </summary>
        public static void ConditionsTick()
        {
            Player p = Player.m_localPlayer;
            StatSet s = Progress.Current?.Stats;
            if (p == null || s == null)
            {
                conditionMask = ulong.MaxValue;
                nextSourceRefresh = 0f;
                return;
            }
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
            ulong mask = Conditions.Mask();
            if (mask == conditionMask) return;
            conditionMask = mask;
            Refresh(p);
        }

        /// <summary>
        /// Re-applies stats to the tree effect, build range, map explore radius and food maxima.
        /// Bases are captured once, so each call applies stats to the original value instead of to
        /// the last result.
        /// </summary>
        public static void Refresh(Player p)
        {
            if (p == null) return;
            Progress progress = Progress.Get(p);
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

        /// <summary>
        /// Re-reads the food totals, which pass through the GetTotalFoodValue postfix below, and
        /// writes them as the new maximums.
        /// </summary>
        internal static void RecomputeFood(Player p)
        {
            if (p == null) return;
            p.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            p.SetMaxHealth(hp, true);
            p.SetMaxStamina(stamina, true);
            p.SetMaxEitr(eitr, true);
        }

        public static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

        static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// Returns 0 unless gear skills are on. Otherwise it takes the skill bonus that status
        /// effects grant and multiplies it by the configured share, which is 0.5 when unset and
        /// never negative.
        /// </summary>
        public static float GearSkill(Player p, Skills.SkillType skill)
        {
            if (p == null || !(Plugin.GearSkills?.Value ?? false)) return 0f;
            float level = 0f;
            p.GetSEMan().ModifySkillLevel(skill, ref level);
            return level * Mathf.Max(0f, Plugin.GearSkillShare?.Value ?? 0.5f);
        }

        /// <summary>
        /// Ranged hits count as projectile even without an attacker. Other hits count as melee only
        /// when there is an attacker.
        /// </summary>
        internal static Subjects IncomingChips(HitData hit, Character attacker)
        {
            if (hit != null && hit.m_ranged) return Subjects.Of(Subject.Projectile);
            return attacker != null ? Subjects.Of(Subject.Melee) : Subjects.None;
        }

        /// <summary>
        /// Scales incoming damage by 1 + taken% − fortification − glancing − ward, plus the unarmed
        /// penalty, clamped to 0.4..5. For example, taken% −0.3 and glancing 0.2 give 0.5, and a
        /// further −0.5 would still stop at 0.4. The armor penetration set here is cleared in the
        /// RPC_Damage finalizer.
        /// </summary>
        internal static void MitigateIncoming(Player player, HitData hit, StatSet s, Character attacker, float glancing)
        {
            float taken = 1f + s.Get(Stat.DamageTakenPct, IncomingChips(hit, attacker)) - NewResources.FortificationReduction;
            taken -= glancing;
            taken -= StormLord.Ward(player, attacker);
            ItemDrop.ItemData weapon = player?.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared.m_skillType == Skills.SkillType.Unarmed)
                taken += s.Get(Stat.UnarmedDamageTakenPct);
            float resistPen = 0f;
            if (attacker != null && !attacker.IsPlayer())
            {
                float armorPen = EnemyDifficulty.ArmorPenOf(attacker);
                if (armorPen > 0f) ArmorPen.Pending = armorPen;
                resistPen = EnemyDifficulty.ResistPenOf(attacker);
            }
            taken = Mathf.Clamp(taken, 0.4f, 5f);
            if (taken != 1f) hit.m_damage.Modify(taken);
            Endurance.ReduceHit(player, hit, s, EvasionForecast.Active);
            if (Blasts.Now)
            {
                // Blast resistance is capped at 75%.
                float blast = 1f - Mathf.Min(0.75f, s.Get(Stat.BlastResistPct));
                if (blast < 1f) hit.m_damage.Modify(blast);
            }
            VanillaResists.Mitigate(player, hit, s, resistPen);
        }

        /// <summary>
        /// Stretches an ailment's remaining ttl by f at most once per ttl value. When the stored
        /// value matches the current ttl, the timer has already been scaled and is left alone. A
        /// fresh application that changes the ttl gets scaled again.
        /// </summary>
        static void ScaleAilment(SEMan seman, int hash, float f)
        {
            if (f == 1f || seman == null) return;
            StatusEffect se = seman.GetStatusEffect(hash);
            if (se == null || se.m_ttl <= 0f) return;
            ScaledTimer timer = scaledTtl.GetValue(se, _ => new ScaledTimer());
            if (Mathf.Approximately(timer.Last, se.m_ttl)) return;
            se.m_ttl *= f;
            timer.Last = se.m_ttl;
            Ailments.Stretch(se, f);
        }

        /// <summary>
        /// Multiplies the rested duration stat applied to 1, floored at 0, by the base rested
        /// duration.
        /// </summary>
        public static float RestedDurationFactor(StatSet s)
        {
            return (s != null ? Mathf.Max(0f, s.Apply(Stat.RestedDurationPct, 1f)) : 1f) * Rested.DurationBase;
        }

        public static float AttackSpeedFactor => lastFactor;

        internal static float AnimBase
        {
            get { return animBase; }
            set { animBase = value; }
        }

        /// <summary>
        /// For two-handed grips that swing a second item, the two items' swing factors are
        /// averaged. For example, 1.2 and 0.8 give 1.0. Projectiles and spells always use the
        /// single item.
        /// </summary>
        public static float SwingFactor(Player p, StatSet s, ItemDrop.ItemData w, WeaponProfile profile, CombatCategory category,
            bool alt, bool projectile, bool slam, bool harvest)
        {
            if (s == null) return 1f;
            ItemDrop.ItemData offhand = p != null && w != null && !projectile && category != CombatCategory.Spell
                ? Grips.SwingsWith(p, w) : null;
            float one = OneSwing(p, s, w, profile, category, alt, projectile, slam, harvest);
            if (offhand == null) return one;
            return (one + OneSwing(p, s, offhand, WeaponAffixes.For(offhand, false, false, (Humanoid)p),
                category, alt, projectile, slam, harvest)) * 0.5f;
        }

        /// <summary>
        /// Adds up attack speed increases and turns them into one animation factor. Non-spell
        /// increases first get their multiplicative part, so (1+inc)·mul−1 keeps the rest additive.
        /// Action slows and item speed factors are floored at 0.1 each. Bare hands with
        /// UnarmedMightSkill are slowed to 0.35×, and scepters are sped up 1.5×.
        /// </summary>
        static float OneSwing(Player p, StatSet s, ItemDrop.ItemData w, WeaponProfile profile, CombatCategory category,
            bool alt, bool projectile, bool slam, bool harvest)
        {
            bool spell = category == CombatCategory.Spell;
            float inc = Onslaught ? OnslaughtBase + s.Get(Stat.OnslaughtPowerPct) : 0f;
            if (!spell)
            {
                inc += s.Get(Stat.AttackSpeedPct);
                inc += EnchantZero.Rhythm(s);
                inc = (1f + inc) * s.MulOf(Stat.AttackSpeedPct) - 1f;
            }
            inc += CombatCategories.SpeedBonus(category, s) + WeaponAffixes.SpeedBonus(profile, s);
            Subjects scope = HitContext.Of(profile, spell ? HitSource.Spell : HitSource.Attack, alt, projectile, false,
                slam ? HitTag.Slam : default(HitTag));
            // The scoped increase below leaves out weapon-only, alt-attack and reap subjects.
            // Those are counted separately, in the weapon bonus and the harvest branch, so they
            // are not added twice.
            Subjects[] owned =
            {
                Subjects.WeaponOnly(profile).Slotted(),
                Subjects.Of(Subject.AltAttack).Slotted(),
                Subjects.Of(Subject.Reap).Slotted()
            };
            if (!spell) inc += s.Get(Stat.AttackSpeedPct, HitContext.Except(scope, owned));
            float more = !spell ? s.MulOf(Stat.AttackSpeedPct, scope.Slotted()) : 1f;
            if (!spell && p != null)
            {
                inc += AllyLinks.ReceivedSpeed(p, out float allyMore);
                more *= allyMore;
            }
            inc += Gathering.WorkSpeed(profile.Kind, s);
            if (harvest) inc += s.Get(Stat.AttackSpeedPct, Subjects.Of(Subject.Reap).Slotted());
            if (RuneVein.ChiselOf(w) != null) inc += s.Get(Stat.AttackSpeedPct, RuneVein.ChiselWork);
            inc += ChopSeries.SpeedBonus(s);
            if (IsLight(w)) inc += s.Get(Stat.Spd_Torch);
            // For example, inc 0.3 and more 1.1 give 1.43 before slows and item factors.
            float factor = (1f + inc) * more;
            if (p != null) factor *= Mathf.Max(0.1f, ActionSlows.Of(p));
            factor *= Mathf.Max(0.1f, ItemAffixes.SpeedFactor(w, spell ? Stat.CastSpeedPct : Stat.AttackSpeedPct, scope.Slotted()));
            if (profile.Kind == WeaponKind.BareHands && s.Has(Stat.UnarmedMightSkill)) factor *= 0.35f;
            if (Sceptres.Is(w)) factor *= 1.5f;
            return factor;
        }

        public static float SkillPace(Player p, Attack a)
        {
            return a != null ? AltAttacks.AnimSpeedOf(a) * MeleeSkillsB.AnimFactor(p, a, 1f) : 1f;
        }

        /// <summary>
        /// Tree comfort. Torch, fire and held-torch hearth bonuses are added to the game's value
        /// before the comfort flat stat applies. The barrel and ally comfort are added after it.
        /// With the link mastery and at least one link, a floored share is taken off, so 10 with
        /// share 0.3 gives 7. The result is rounded and never negative.
        /// </summary>
        public static int ComfortTotal(StatSet s, Player p, int vanilla)
        {
            if (s == null) return vanilla;
            float torch = p != null && s.Get(Stat.TorchComfortFlat) > 0f && TorchNear(p) ? s.Get(Stat.TorchComfortFlat) : 0f;
            float fire = p != null && s.Get(Stat.FireComfortFlat) > 0f && NearFire(p.transform.position) ? s.Get(Stat.FireComfortFlat) : 0f;
            float hearth = p != null && s.Has(Stat.MasteryComfort1) && TorchInHand(p) ? Tunables.Of("comfort.torch-hearth") : 0f;
            float barrel = p != null ? MeadJarlBarrel.ComfortNear(p) : 0f;
            float total = s.Apply(Stat.ComfortFlat, vanilla + torch + fire + hearth) + barrel
                + (p != null ? AllyLinks.ReceivedComfort(p) : 0f);
            LastComfortTotal = total;
            if (s.Has(Stat.MasteryComfort2) && AllyLinks.Count > 0)
                total -= Mathf.Floor(total * Tunables.Of("link.comfort-share"));
            return Mathf.Max(0, Mathf.RoundToInt(total));
        }

        public static bool TorchHeld(Player p) => p != null && TorchInHand(p);

        static bool TorchInHand(Player p)
        {
            return IsLight(p.GetCurrentWeapon()) || IsLight(p.m_leftItem);
        }

        /// <summary>
        /// The belt slot counts as carried as well as both hands.
        /// </summary>
        public static bool CarriedLight(Humanoid h)
        {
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

        /// <summary>
        /// Finds burning fireplaces near a point and splits them into torches and fires. Results
        /// are reused for 0.5 s when the point has moved less than 1 m. The first pass looks at
        /// pieces within 5 m. The second looks at heat effect areas touching a 0.5 m sphere. Both
        /// stop once a torch and a fire have been found.
        /// </summary>
        static void Look(Vector3 at)
        {
            if (Time.time - fireAskedAt < 0.5f && (at - fireAskedFrom).sqrMagnitude < 1f) return;
            fireAskedAt = Time.time;
            fireAskedFrom = at;
            fireNear = false;
            torchNear = false;
            int count = Physics.OverlapSphereNonAlloc(at, 5f, fireHits, LayerMask.GetMask("piece", "piece_nonsolid", "Default"));
            for (int i = 0; i < count && (!fireNear || !torchNear); i++)
            {
                Fireplace place = fireHits[i] != null ? fireHits[i].GetComponentInParent<Fireplace>() : null;
                if (!Burning(place)) continue;
                if (IsTorchPiece(place)) torchNear = true;
                else fireNear = true;
            }
            if (fireNear && torchNear) return;
            count = Physics.OverlapSphereNonAlloc(at, 0.5f, fireHits, EffectArea.s_characterMask);
            for (int i = 0; i < count && (!fireNear || !torchNear); i++)
            {
                EffectArea area = fireHits[i] != null ? fireHits[i].GetComponent<EffectArea>() : null;
                if (area == null || (area.m_type & EffectArea.Type.Heat) == 0) continue;
                Fireplace place = area.GetComponentInParent<Fireplace>();
                if (!Burning(place)) continue;
                if (IsTorchPiece(place)) torchNear = true;
                else fireNear = true;
            }
        }

        public static bool Burning(Fireplace f)
        {
            return f != null && f.m_nview != null && f.m_nview.IsValid() && f.IsBurning();
        }

        /// <summary>
        /// Torches and sconces are recognised only by their prefab name.
        /// </summary>
        static bool IsTorchPiece(Fireplace f)
        {
            string name = Utils.GetPrefabName(f.gameObject).ToLowerInvariant();
            return name.Contains("torch") || name.Contains("sconce");
        }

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

        [HarmonyPatch(typeof(Character), "UpdateStagger")]
        static class Character_UpdateStagger_Slower
        {
            /// <summary>
            /// Replaces stagger decay for non-players. Stagger drains by max health · stagger
            /// factor / 5 · StaggerShare per second. For example, 1000 health, factor 0.5 and share
            /// 0.2 drain 20 per second. A factor of zero or less skips decay entirely.
            /// </summary>
            static bool Prefix(Character __instance, float dt)
            {
                if (__instance == null || __instance.IsPlayer()) return true;
                if (__instance.m_staggerDamageFactor <= 0f) return false;
                float limit = __instance.GetMaxHealth() * __instance.m_staggerDamageFactor;
                __instance.m_staggerDamage = Mathf.Max(0f, __instance.m_staggerDamage - limit / 5f * StaggerShare * dt);
                return false;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        static class WearNTear_ApplyDamage
        {
            /// <summary>
            /// Pieces built by the local player take up to 75% less damage, from the build
            /// durability stat.
            /// </summary>
            static void Prefix(WearNTear __instance, ref float damage)
            {
                Player p = Player.m_localPlayer;
                if (p == null) return;
                float reduction = Mathf.Min(0.75f, Progress.Current.Stats.Get(Stat.BuildDurabilityPct));
                if (reduction <= 0f) return;
                Piece piece = __instance.GetComponent<Piece>();
                if (piece == null || piece.GetCreator() != p.GetPlayerID()) return;
                damage *= 1f - reduction;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class PeriodicDoseScope
        {
            /// <summary>
            /// Runs first so the periodic flag is set before other patches see the hit. A periodic
            /// dose is an unblockable, undodgeable poison hit with zero stagger.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(HitData hit)
            {
                periodicDose = hit != null && hit.m_hitType == HitData.HitType.Poisoned
                    && !hit.m_blockable && !hit.m_dodgeable && hit.m_staggerMultiplier == 0f;
            }

            static void Finalizer()
            {
                periodicDose = false;
            }
        }

        [HarmonyPatch(typeof(SE_Poison), "AddDamage")]
        static class PeriodicPoisonLives
        {
            [HarmonyPriority(Priority.High)]
            static void Postfix(SE_Poison __instance)
            {
                // Keeps a periodic poison alive for at least PeriodicPoisonMin more seconds. For
                // example, ttl 4 and time 3 leave 1 s. stretch = 5.5/4 = 1.375 makes the ttl 5.5,
                // leaving 2.5 s. Ailments.Stretch is given the same factor.
                if (!periodicDose || __instance == null || __instance.m_ttl <= 0f) return;
                if (__instance.m_ttl - __instance.m_time >= PeriodicPoisonMin) return;
                float stretch = (PeriodicPoisonMin + __instance.m_time) / __instance.m_ttl;
                __instance.m_ttl *= stretch;
                Ailments.Stretch(__instance, stretch);
            }
        }

        [HarmonyPatch(typeof(SE_Poison), "AddDamage")]
        static class PoisonOnYou
        {
            static void Postfix(SE_Poison __instance)
            {
                // Poison on the local player is scaled by the player's own poisoning duration,
                // clamped to 0.1..3.
                if (__instance == null || __instance.m_character == null
                    || __instance.m_character != Player.m_localPlayer || __instance.m_ttl <= 0f) return;
                float f = OwnAilmentDuration(Subject.Poisoning);
                if (Mathf.Approximately(f, 1f)) return;
                f = Mathf.Clamp(f, 0.1f, 3f);
                __instance.m_ttl *= f;
                Ailments.Stretch(__instance, f);
            }
        }

        [HarmonyPatch(typeof(SEMan), "AddStatusEffect",
            new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static class SEMan_AddStatusEffect
        {
            // Scales the duration of new timed effects on the local player. Tree effects, timed
            // tree statuses, permanent effects and trinket deliveries are skipped. Harmful effects
            // are never buff-scaled. Among them only burning is changed, using the player's own
            // burning duration.
            static void Postfix(SEMan __instance, StatusEffect __result)
            {
                if (__result == null || Player.m_localPlayer == null || __instance.m_character != Player.m_localPlayer) return;
                if (__result is SE_PassiveTree || __result.m_ttl <= 0f) return;
                if (__result is TimedStatus.SE_TreeTimed) return;
                if (TrinketAdrenaline.DeliveredDepth > 0) return;
                int hash = __result.name.GetStableHashCode();
                foreach (int harmful in Harmful)
                {
                    if (harmful != hash) continue;
                    if (harmful == SEMan.s_statusEffectBurning)
                    {
                        float burn = OwnAilmentDuration(Subject.Burning);
                        if (!Mathf.Approximately(burn, 1f)) __result.m_ttl *= Mathf.Clamp(burn, 0.1f, 3f);
                    }
                    return;
                }
                StatSet s = Progress.Current.Stats;
                // The drink check uses the snapshot from ConsumeItem. Restore-only meads are only
                // remembered. Rested is skipped because the SE_Rested patch sets its ttl.
                bool drank = Time.frameCount == DrankFrame && hash == DrankHash;
                if (Meads.RestoreOnly(__result))
                {
                    if (drank && DrankKind == BrewKind.Mead) Meads.Remember(__result);
                    return;
                }
                if (hash == SEMan.s_statusEffectRested) return;
                // Duration adds up buff, potion, mead-keep, belt-cell and mead increases before
                // turning them into a factor capped at 3. The result is remembered so a later
                // SetLevel can be scaled again.
                float duration = 1f + BuffInc(s);
                if (drank && (DrankKind == BrewKind.Potion || DrankKind == BrewKind.Mead))
                    duration += Mathf.Max(0f, s.Get(Stat.PotionDurationPct));
                if (drank && DrankKind == BrewKind.Mead)
                {
                    duration += StatText.Clamp(Stat.MeadKeepPct, DrankKeep) + DrankCellKeep;
                    duration += Meads.Duration(s);
                    Meads.Remember(__result);
                }
                float factor = EffectDuration.Local(duration - 1f);
                if (!Mathf.Approximately(factor, 1f)) __result.m_ttl *= Mathf.Min(3f, factor);
                BuffScaled.Remember(__result);
            }

            static readonly int[] Harmful =
            {
                SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectFrost,
                SEMan.s_statusEffectFreezing, SEMan.s_statusEffectCold, SEMan.s_statusEffectWet,
                SEMan.s_statusEffectSmoked, SEMan.s_statusEffectTared, SEMan.s_statusEffectSpirit,
                SEMan.s_statusEffectLightning, SEMan.s_statusEffectEncumbered, SEMan.s_statusEffectSoftDeath
            };
        }

        static class BuffScaled
        {
            public static void Remember(StatusEffect se)
            {
                if (se != null) seen.GetValue(se, _ => new Box()).Ttl = se.m_ttl;
            }

            /// <summary>
            /// SetLevel can rewrite the ttl. When the ttl no longer matches what was recorded, the
            /// buff factor is applied again and the new ttl is recorded. Effects that were never
            /// remembered are left as they are.
            /// </summary>
            public static void AfterSetLevel(StatusEffect se)
            {
                if (se == null || se.m_ttl <= 0f || Player.m_localPlayer == null || se.m_character != Player.m_localPlayer) return;
                if (!seen.TryGetValue(se, out Box box) || Mathf.Approximately(box.Ttl, se.m_ttl)) return;
                if (TrinketAdrenaline.DeliveredDepth > 0) return;
                StatSet s = Progress.Current?.Stats;
                if (s == null) return;
                float factor = EffectDuration.Local(BuffInc(s));
                if (!Mathf.Approximately(factor, 1f)) se.m_ttl *= Mathf.Min(3f, factor);
                box.Ttl = se.m_ttl;
            }

            static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StatusEffect, Box> seen =
                new System.Runtime.CompilerServices.ConditionalWeakTable<StatusEffect, Box>();

            sealed class Box { public float Ttl; }
        }

        [HarmonyPatch(typeof(SE_Shield), "SetLevel")]
        static class SE_Shield_SetLevel_KeepDuration
        {
            static void Postfix(SE_Shield __instance) => BuffScaled.AfterSetLevel(__instance);
        }

        [HarmonyPatch(typeof(SE_React), "SetLevel")]
        static class SE_React_SetLevel_KeepDuration
        {
            static void Postfix(SE_React __instance) => BuffScaled.AfterSetLevel(__instance);
        }

        [HarmonyPatch(typeof(SE_Stats), "Setup")]
        static class SE_Stats_Setup_Brew
        {
            /// <summary>
            /// Brew changes the stats before Setup runs. Errors are reported instead of thrown, so
            /// drinking still completes.
            /// </summary>
            static void Prefix(SE_Stats __instance, Character character)
            {
                if (character == null || character != Player.m_localPlayer || Time.frameCount != DrankFrame) return;
                StatSet s = Progress.Current?.Stats;
                if (s == null) return;
                try
                {
                    Brew(__instance, s);
                }
                catch (Exception ex)
                {
                    Guard.Report("brew power", ex);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        static class Player_ConsumeItem_Brew
        {
            /// <summary>
            /// The snapshot is cleared on every local consume, so an old drink can never match. It
            /// is filled only for potions and meads that have a consume effect. Belt-cell bonuses
            /// apply only to meads drunk from a cell.
            /// </summary>
            static void Prefix(Player __instance, ItemDrop.ItemData item)
            {
                if (__instance != Player.m_localPlayer) return;
                DrankFrame = -1;
                DrankHash = 0;
                DrankPower = DrankKeep = DrankCellKeep = DrankCellPower = 0f;
                DrankKind = BrewKind.None;
                StatusEffect se = item?.m_shared?.m_consumeStatusEffect;
                BrewKind kind = Brewing.Kind(item);
                if (se == null || kind != BrewKind.Potion && kind != BrewKind.Mead) return;
                DrankFrame = Time.frameCount;
                DrankHash = se.NameHash();
                DrankKind = kind;
                DrankPower = Brewing.Power(item);
                DrankKeep = Brewing.Keep(item);
                ItemDrop.ItemData cell = UniqueBelts.DrinkingFrom;
                DrankCellKeep = cell != null && kind == BrewKind.Mead ? UniqueBelts.CellDuration(cell) : 0f;
                DrankCellPower = cell != null && kind == BrewKind.Mead ? UniqueBelts.CellPotency(cell) : 0f;
            }
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        static class Ship_CustomFixedUpdate
        {
            /// <summary>
            /// Boosts sail force and rudder speed only while the local player is steering. Tree
            /// stats are capped at 40% speed and 60% control, and craft attributes are added on
            /// top. The originals are saved in the state and restored in the postfix, so the boost
            /// never compounds across updates.
            /// </summary>
            static void Prefix(Ship __instance, out ShipBoost __state)
            {
                __state = new ShipBoost { Sail = __instance.m_sailForceFactor, Rudder = __instance.m_rudderSpeed };
                Player p = Player.m_localPlayer;
                if (p == null || __instance.m_shipControlls == null || __instance.m_shipControlls.GetUser() != p.GetPlayerID()) return;
                StatSet s = Progress.Current?.Stats;
                if (s == null) return;
                float speed = Mathf.Min(0.4f, s.Get(Stat.SailSpeedPct));
                float control = Mathf.Min(0.6f, s.Get(Stat.SailControlPct));
                speed += CraftAttributes.ShipSpeed(__instance) + CraftAttributes.Tailwind(__instance, s);
                control += CraftAttributes.ShipHandling(__instance);
                if (speed <= 0f && control <= 0f) return;
                __instance.m_sailForceFactor = __state.Sail * (1f + speed);
                __instance.m_rudderSpeed = __state.Rudder * (1f + control);
                __state.On = true;
            }

            static void Postfix(Ship __instance, ShipBoost __state)
            {
                if (!__state.On) return;
                __instance.m_sailForceFactor = __state.Sail;
                __instance.m_rudderSpeed = __state.Rudder;
            }
        }

        [HarmonyPatch(typeof(Vagon), "UpdateMass")]
        static class Vagon_UpdateMass
        {
            /// <summary>
            /// After the game sets the cart body masses, they are cut by up to 60% while the local
            /// player, as the network owner, is pulling it.
            /// </summary>
            static void Postfix(Vagon __instance)
            {
                Player p = Player.m_localPlayer;
                if (p == null || !__instance.IsAttached(p)) return;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                float pull = Mathf.Min(0.6f, Progress.Current?.Stats.Get(Stat.CartPullPct) ?? 0f);
                if (pull <= 0f) return;
                foreach (Rigidbody body in __instance.m_bodies)
                {
                    if (body != null) body.mass *= 1f - pull;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetRandomSkillFactor")]
        static class SkillFactor
        {
            /// <summary>
            /// For the local player and skills that have an attribute, the random skill factor is
            /// drawn from ±0.15 around the attribute centre, with the lower end floored at 0. For
            /// example, centre 0.6 gives 0.45..0.75.
            /// </summary>
            static bool Prefix(Player __instance, Skills.SkillType skill, ref float __result)
            {
                if (__instance != Player.m_localPlayer || !StatText.HasAttribute(skill)) return true;
                StatSet s = Progress.Current?.Stats;
                if (s == null) return true;
                float centre = StatText.SkillCenter(skill, s, Weapon(__instance));
                __result = Mathf.Lerp(Mathf.Max(0f, centre - 0.15f), centre + 0.15f, UnityEngine.Random.value);
                return false;
            }

            /// <summary>
            /// Runs even when the prefix let the original run, so LastSkillFactor always holds the
            /// local player's latest roll.
            /// </summary>
            static void Postfix(Player __instance, Skills.SkillType skill, float __result)
            {
                if (__instance != Player.m_localPlayer) return;
                LastSkillFactor = __result;
                DebugBus.Set<(float, Skills.SkillType, Player)>(DebugBus.Channel.Damage, "Skill multiplier",
                    (__result, skill, __instance),
                    x => string.Format("{0:0.00} (centre {1:0.00}, {2})", x.Item1,
                        StatText.SkillCenter(x.Item2, Progress.Current?.Stats, Weapon(x.Item3)), x.Item2));
            }

            static ItemDrop.ItemData Weapon(Player p) => WeaponAffixes.BlowItem(p);
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        static class Player_AutoPickup_Range
        {
            /// <summary>
            /// Runs last so the range is set after other prefixes. A range that differs from the
            /// last written value is taken as a new base.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                StatSet s = Progress.Current?.Stats;
                if (s == null) return;
                float current = __instance.m_autoPickupRange;
                if (pickupBase < 0f || !Mathf.Approximately(current, pickupWritten)) pickupBase = current;
                pickupWritten = Mathf.Max(0f, s.Apply(Stat.PickupRangePct, pickupBase));
                __instance.m_autoPickupRange = pickupWritten;
            }
        }

        [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
        static class Skills_GetSkillLevel
        {
            /// <summary>
            /// While vanilla skills are disabled, a skill level is the configured base plus the
            /// gear skill, clamped to 0..100 and floored. Exempt skills and skills that grow anyway
            /// keep their real level.
            /// </summary>
            static bool Prefix(Skills __instance, Skills.SkillType skillType, ref float __result)
            {
                if (!IsLocal(__instance.m_player) || !Plugin.DisableVanillaSkills.Value) return true;
                if (Selnotix.Api.SkillFreeze.IsExempt(skillType)) return true;
                if (SkillLimits.GrowsDespiteFreeze(skillType)) return true;
                float level = Plugin.BaseSkillLevel.Value + GearSkill(__instance.m_player, skillType);
                __result = Mathf.Floor(Mathf.Clamp(level, 0f, 100f));
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        static class Player_GetTotalFoodValue
        {
            /// <summary>
            /// Rebuilds the maximums from the base, flat stats and boosted food parts. For example,
            /// base 25, flat 10, food 50 at 1.2 and +20% give (25+10+60)·1.2 = 114. A share of the
            /// food health is moved to shield. Health-to-shield takes up to 90% of what remains,
            /// and SoulVessel fixes health at 1. Eitr has no base value.
            /// </summary>
            static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!IsLocal(__instance)) return;
                StatSet s = S;
                if (s == null) return;
                float healthFood = FoodNourishment.Multiplier(s, Subject.OfHealth);
                float staminaFood = FoodNourishment.Multiplier(s, Subject.OfStamina);
                float eitrFood = FoodNourishment.Multiplier(s, Subject.OfEitr);
                float baseHp = __instance.m_baseHP;
                float baseStamina = __instance.m_baseStamina;
                float foodHp = Mathf.Max(0f, hp - baseHp);
                float foodStamina = Mathf.Max(0f, stamina - baseStamina);
                float foodEitr = Mathf.Max(0f, eitr);
                hp = (baseHp + s.Get(Stat.MaxHealthFlat) + foodHp * healthFood) * (1f + s.Get(Stat.MaxHealthPct)) * s.MulOf(Stat.MaxHealthPct);
                hp -= ResourceOps.FoodToShield(foodHp * healthFood * (1f + s.Get(Stat.MaxHealthPct)) * s.MulOf(Stat.MaxHealthPct));
                float toShield = Mathf.Clamp(s.Get(Stat.HealthToShieldPct), 0f, 0.9f);
                if (toShield > 0f) hp *= 1f - toShield;
                if (s.Has(Stat.SoulVessel)) hp = 1f;
                stamina = (baseStamina + s.Get(Stat.MaxStaminaFlat) + foodStamina * staminaFood) * (1f + s.Get(Stat.MaxStaminaPct)) * s.MulOf(Stat.MaxStaminaPct);
                eitr = (s.Get(Stat.MaxEitrFlat) + foodEitr * eitrFood) * (1f + s.Get(Stat.MaxEitrPct) + BossSigilPowers.MaxEitrGift(s));
                eitr *= 1f - EnergyShield.EitrShare(s);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_RPC_Damage
        {
            /// <summary>
            /// Runs for the local player's hits that are not avoided and that the game will not
            /// drop. SoulVessel removes spirit and poison damage. Thorns begin against hostile
            /// attackers. Glancing is rolled only for hits from another character that are neither
            /// rams nor about to be blocked. Then damage is mitigated, and the full-shield state is
            /// noted for ailments.
            /// </summary>
            static void Prefix(Character __instance, HitData hit, out Combat.Thorns.Response __state)
            {
                __state = null;
                if (__instance == null || __instance != Player.m_localPlayer || hit == null) return;
                if (IncomingHit.Avoided) return;
                if (Combat.GameWillDrop(__instance, hit)) return;
                StatSet s = S;
                if (s == null) return;
                if (s.Has(Stat.SoulVessel))
                {
                    hit.m_damage.m_spirit = 0f;
                    hit.m_damage.m_poison = 0f;
                }
                Character attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
                bool ram = ShieldOps.IsRam(hit);
                if (attacker != null && attacker != __instance)
                {
                    float thorns = Combat.Thorns.Amount(Combat.Thorns.Hurtful(hit), s);
                    if (HitBuilder.Hostile(__instance, attacker))
                        __state = Combat.Thorns.Begin(hit, __instance, attacker, s, thorns);
                    Combat.NotePlayerDamage(Combat.Thorns.Hurtful(hit));
                }
                float glancing = attacker != null && attacker != __instance && !ram && !Glancing.WillMeetBlock(__instance, hit)
                    ? Glancing.Roll(__instance, hit, s) : 0f;
                MitigateIncoming((Player)__instance, hit, s, attacker, glancing);
                Ailments.ShieldWasFull = EnergyShield.Max > 0f && EnergyShield.Current >= EnergyShield.Max - 0.01f;
            }

            static void Postfix(HitData hit, Combat.Thorns.Response __state, bool __runOriginal)
            {
                // Thorns complete only when the original method ran.
                if (__runOriginal) Combat.Thorns.Complete(hit, __state);
            }

            static void Finalizer(HitData hit, Combat.Thorns.Response __state)
            {
                // Always clears the pending armor penetration, even on errors, so it cannot reach
                // a later hit.
                ArmorPen.Pending = 0f;
                if (__state != null) Combat.Thorns.Take(hit);
            }
        }

        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        static class Attack_GetAttackStamina_Bare
        {
            static void Postfix(Attack __instance, ref float __result)
            {
                // The fist cost stat scales stamina only for the local player's bare-handed
                // attacks, not for spell casts.
                if (__result <= 0f || __instance == null || __instance.m_character != Player.m_localPlayer) return;
                float cost = S?.Get(Stat.CostPct, Subjects.Of(Subject.Fists).Slotted()) ?? 0f;
                if (cost == 0f || !BareHanded(__instance.m_character) || PassiveTree.Gems.SpellGems.IsCast(__instance)) return;
                __result *= 1f + cost;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_RPC_Damage_Ailments
        {
            /// <summary>
            /// Only hits by a player on a character other than the local player get their frost
            /// duration scaled. The factor comes from the attacker's elemental duration bonuses and
            /// the cross-ailment duration.
            /// </summary>
            static void Postfix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || Player.m_localPlayer == null) return;
                if (__instance == Player.m_localPlayer) return;
                Player from = hit.GetAttacker() as Player;
                float R(Stat st) => ElementalBonuses.Read(from, st);
                float D(Subject ail) => ElementalBonuses.Read(from, Stat.AilmentDurationPct, ail)
                    + CrossAilments.Read(hit, Stat.AilmentDurationPct, ail);
                if ((object)from == null) return;
                float duration = R(Stat.AilmentDurationPct) + R(Stat.StatusDurationPct);
                ScaleAilment(__instance.GetSEMan(), SEMan.s_statusEffectFrost,
                    EffectDuration.Factor(from, duration + D(Subject.Chill)));
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        static class Humanoid_BlockAttack
        {
            static void Prefix(Humanoid __instance)
            {
                localBlocking = __instance == Player.m_localPlayer;
            }

            static void Postfix()
            {
                localBlocking = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new Type[] { typeof(int), typeof(float) })]
        static class ItemData_GetBlockPower
        {
            static void Postfix(ItemDrop.ItemData __instance, int quality, float skillFactor, ref float __result)
            {
                // Only changes block power inside the local player's BlockAttack: first the shield
                // block stat, then the bonus from a paired item.
                if (!localBlocking) return;
                __result = Preview.ShieldBlock(S, __instance, __result);
                __result += Preview.PairBlock(__instance, S, skillFactor);
            }
        }

        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        static class Attack_GetAttackEitr
        {
            static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                if (character != Player.m_localPlayer || S == null) return;
                WeaponProfile profile = WeaponAffixes.For(weapon, true, false, (Humanoid)null);
                // Eitr cost is scaled by the category factor for the weapon's profile, with spells
                // named explicitly.
                __result *= CombatCategories.EitrFactor(S, profile, profile.Combat == CombatCategory.Spell);
            }
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        static class Player_EatFood
        {
            static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // After a successful meal, every food with the same name gets its full burn time
                // times the duration factor, including any stamped food-duration bonus.
                if (!__result || !IsLocal(__instance)) return;
                float factor = EffectDuration.Local(S.Get(Stat.FoodDurationPct) + Crafting.Stamped(item, "pt.fooddur"));
                if (Mathf.Approximately(factor, 1f)) return;
                foreach (Player.Food food in __instance.m_foods)
                {
                    if (food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name)
                        food.m_time = item.m_shared.m_foodBurnTime * factor;
                }
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        static class SE_Rested_UpdateTTL
        {
            /// <summary>
            /// Replaces the rested timer update for the local player. For example, base 300, 60 per
            /// comfort, comfort 5 and factor 1.5 give (300+240)·1.5 = 810. The timer restarts only
            /// when that is more than the time left, so it never shortens.
            /// </summary>
            static bool Prefix(SE_Rested __instance)
            {
                if (__instance.m_character != Player.m_localPlayer) return true;
                Player p = __instance.m_character as Player;
                if ((object)p == null || S == null) return true;
                float factor = RestedDurationFactor(S) * Mathf.Min(3f, EffectDuration.Local(BuffInc(S)));
                float ttl = (__instance.m_baseTTL + (p.GetComfortLevel() - 1) * __instance.m_TTLPerComfortLevel) * factor;
                if (ttl > __instance.m_ttl - __instance.m_time)
                {
                    __instance.m_ttl = ttl;
                    __instance.m_time = 0f;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class FreshAttackPace
        {
            static void Prefix(Humanoid __instance, out bool __state)
            {
                // Only a new attack, not one started while already attacking, resets the speed
                // state.
                __state = __instance == Player.m_localPlayer && !__instance.InAttack();
            }

            static void Postfix(Humanoid __instance, bool __result, bool __state)
            {
                if (!__result || !__state || __instance != Player.m_localPlayer) return;
                animBase = 1f;
                lastFactor = 1f;
                Animator animator = __instance.m_animator;
                if (animator != null && animator.speed >= 0.01f) animator.speed = 1f;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        static class CharacterAnimEvent_Speed
        {
            /// <summary>
            /// Records the speed scale the animation asks for, and reapplies the current factor on
            /// top of it during attacks. In a cyclone loop the speed is held at base · factor. The
            /// speed never goes below 0.2.
            /// </summary>
            static void Postfix(CharacterAnimEvent __instance, float speedScale)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance.m_character != p) return;
                if (Cyclone.Spinning && Cyclone.Is(p.m_currentAttack) && Cyclone.InLoop(__instance.m_animator))
                {
                    __instance.m_animator.speed = Mathf.Max(0.2f, animBase * lastFactor);
                    return;
                }
                animBase = speedScale;
                if (p.InAttack() && speedScale >= 0.01f && !Mathf.Approximately(lastFactor, 1f))
                    __instance.m_animator.speed = Mathf.Max(0.2f, speedScale * lastFactor);
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        static class CharacterAnimEvent_CustomFixedUpdate
        {
            /// <summary>
            /// Recomputes the swing factor on each fixed update of an attack. A paused animator
            /// (speed below 0.01) and fishing rods are left alone. The speed is also written for
            /// factor 1 when a cyclone or an alt attack with its own speed needs it.
            /// </summary>
            static void Postfix(CharacterAnimEvent __instance)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance.m_character != p) return;
                if (!p.InAttack())
                {
                    animBase = 1f;
                    lastFactor = 1f;
                    return;
                }
                if (__instance.m_animator.speed < 0.01f) return;
                StatSet s = S;
                Attack attack = p.m_currentAttack;
                ItemDrop.ItemData weapon = attack?.m_weapon ?? p.GetCurrentWeapon();
                if (ProjectileMods.IsFishingRod(attack, weapon)) return;
                CombatCategory category = attack != null ? CombatCategories.For(attack)
                    : weapon != null ? CombatCategories.For(weapon.m_shared.m_skillType, false) : CombatCategory.None;
                WeaponProfile profile = attack != null ? WeaponAffixes.For(attack) : WeaponAffixes.For(weapon, false, false, (Humanoid)null);
                float factor = SwingFactor(p, s, weapon, profile, category, SecondaryAttacks.Secondary(attack),
                    attack != null && ProjectileMods.IsProjectileAttack(attack),
                    attack != null && Slams.IsSlam(attack),
                    attack != null && attack.m_harvest);
                factor = CrossbowMagazine.ShotAnimFactor(attack, factor);
                factor = Cyclone.AnimFactor(p, attack, factor);
                factor *= SkillPace(p, attack);
                factor *= RarityMods4.Packs.RimeSwing;
                lastFactor = factor;
                if (!Mathf.Approximately(factor, 1f) || Cyclone.Is(attack) || AltAttacks.MadeBy(attack)?.AnimSpeed != null)
                    __instance.m_animator.speed = Mathf.Max(0.2f, animBase * factor);
            }
        }

        [HarmonyPatch(typeof(Player), "InShelter")]
        static class Player_InShelter_Campfire
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                // With the fire comfort stat, standing near a burning fire counts as shelter.
                if (__result || __instance == null || __instance != Player.m_localPlayer) return;
                StatSet s = S;
                if (s == null || s.Get(Stat.FireComfortFlat) <= 0f) return;
                if (NearFire(__instance.transform.position)) __result = true;
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new Type[] { typeof(bool), typeof(Vector3) })]
        static class SE_Rested_CalculateComfortLevel
        {
            // If the player is not sheltered, not near a fire with the fire stat, and not holding
            // a torch with the mastery, only barrel comfort is added. Otherwise the game value is
            // recorded and replaced by ComfortTotal.
            static void Postfix(bool inShelter, ref int __result)
            {
                StatSet s = S;
                Player p = Player.m_localPlayer;
                if (s == null || p == null) return;
                if (!inShelter
                    && !(s.Get(Stat.FireComfortFlat) > 0f && NearFire(p.transform.position))
                    && !(s.Has(Stat.MasteryComfort1) && TorchInHand(p)))
                {
                    float barrel = MeadJarlBarrel.ComfortNear(p);
                    if (barrel > 0f) __result += Mathf.RoundToInt(barrel);
                    return;
                }
                LastVanillaComfort = __result;
                __result = ComfortTotal(s, p, __result);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static class Player_UpdatePlacement
        {
            static void Prefix(Player __instance)
            {
                InPlacement = IsLocal(__instance);
            }

            /// <summary>
            /// Always clears the flag, even on errors, so a refund roll can only happen during
            /// placement.
            /// </summary>
            static void Finalizer()
            {
                InPlacement = false;
            }
        }

        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        static class Player_ConsumeResources
        {
            /// <summary>
            /// Rolls the refund before the game consumes resources. Seeds are added to the scope
            /// when the ghost is a plant. Ship crate placement never refunds.
            /// </summary>
            static void Prefix(Player __instance, out bool __state)
            {
                __state = false;
                if (!InPlacement || !IsLocal(__instance) || S == null || ShipCrate.Placing(__instance)) return;
                Subjects scope = Subjects.Of(Subject.Build);
                if (__instance.m_placementGhost != null && __instance.m_placementGhost.GetComponent<Plant>() != null)
                    scope.Add(Subject.Seed);
                float chance = StatText.Clamp(Stat.RefundChance, S.Get(Stat.RefundChance, scope));
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                __state = true;
            }

            /// <summary>
            /// The resources are given back after the original has taken them.
            /// </summary>
            static void Finalizer(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier, bool __state)
            {
                if (!__state) return;
                Crafting.GiveBack(__instance, requirements, qualityLevel, multiplier, false);
                BuildingEconomy.MarkFree();
                if (Plugin.NotifyCraft.Value)
                    __instance.Message(MessageHud.MessageType.TopLeft, L.Id("ui.effects.resources-saved", "Resources saved!"), 0, (Sprite)null, false);
            }
        }

        /// <summary>
        /// Original ship values saved by the prefix. On tells the postfix whether anything was
        /// changed and needs restoring.
        /// </summary>
        struct ShipBoost
        {
            public float Sail;
            public float Rudder;
            public bool On;
        }
    }

    /// <summary>The factor each scaled mead effect was given, kept as long as the effect lives.</summary>
    internal static partial class MeadPotency
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SE_Stats, System.Runtime.CompilerServices.StrongBox<float>> given = new();
        public static void Remember(SE_Stats st, float k)
        {
            if (st != null) given.AddOrUpdate(st, new System.Runtime.CompilerServices.StrongBox<float>(k));
        }
    }
}
