/*
 * Keeps a per-thread tag set that describes the strike now dealing damage, and turns tags and
 * weapon data into the critical-hit subjects a hit rolls for. Callers bracket work with Push,
 * Replace or Derive and pass the returned set to Pop in a finally, so nested calls restore the
 * outer set; Current also carries the raven tag while EnterRaven calls are open. Of and Building
 * build subject sets from a weapon profile, a source and tags, AddSystems and AddType extend those
 * sets, and Except and ExceptTyped filter them. HitKinds classifies a HitData as a direct, attack,
 * weapon or melee hit, and marks synthetic hits with skill levels that real hits never carry.
 */
using System;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// The tags of the body currently dealing damage, kept per thread, and the subject sets
    /// a hit rolls its criticals for.
    /// </summary>
    public static class HitContext {
        /// <summary>
        /// ThreadStatic, so each thread starts at the enum's zero value with no initializer, and
        /// tags pushed on one thread are never seen by another.
        /// </summary>
        [ThreadStatic] private static HitTag current;

        [ThreadStatic] public static int ActionOverride;

        /// <summary>Nesting depth of raven-dealt damage; while above zero, <see cref="Current"/>
        /// carries <see cref="HitTag.Raven"/>.</summary>
        [ThreadStatic] private static int kin;

        /// <summary>An extra subject added to every set <see cref="Of(WeaponProfile, HitSource, bool, bool, bool, HitTag)"/> builds.</summary>
        [ThreadStatic] public static Subject ActionChip;

        /// <summary>
        /// StrikeTags are the two tags that give the Strike subject and that Derive drops. BornTags
        /// lists exactly the tags that AttackTags rejects, so any one of them stops a hit from
        /// having an attack shape.
        /// </summary>
        public const HitTag StrikeTags = HitTag.Strike | HitTag.StrikeCopy;
        public const HitTag BornTags = HitTag.Aftershock | HitTag.Spore | HitTag.Created | HitTag.Transferred
            | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance | HitTag.Gem;
        public const HitTag BlastCarried = HitTag.Mine | HitTag.ChainSecond | HitTag.SpellGem;

        public static void EnterRaven() { kin++; }
        /// <summary>
        /// The count never goes below zero, so an extra Leave keeps it at zero instead of
        /// cancelling the next Enter.
        /// </summary>
        public static void LeaveRaven() { if (kin > 0) kin--; }

        /// <summary>The tags borne right now, the raven among them while she stands in one.</summary>
        public static HitTag Current => kin > 0 ? current | HitTag.Raven : current;

        /// <summary>Add a tag to the current set; returns the prior set for <see cref="Pop"/>.</summary>
        public static HitTag Push(HitTag t) { var was = current; current |= t; return was; }

        /// <summary>As <see cref="Push"/>, but the tag replaces the current set.</summary>
        public static HitTag Replace(HitTag t) { var was = current; current = t; return was; }
        /// <summary>Restore the set a <see cref="Push"/> or <see cref="Replace"/> returned.</summary>
        public static void Pop(HitTag was) { current = was; }

        /// <summary>Drop the strike tags from the current set and add <paramref name="t"/>.</summary>
        public static HitTag Derive(HitTag t) {
            var was = current;
            // Every tag except Strike and StrikeCopy is in this mask, so a derived hit keeps its
            // origin marks but stops counting as the strike itself. For example, Strike|Area
            // derived with Echo gives Area|Echo. Any tag that is not listed in the mask is dropped
            // as well.
            current = (current & (HitTag.Slam | HitTag.Aftershock | HitTag.Area
                | HitTag.Spore | HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom
                | HitTag.Blast | HitTag.FirstLoadedShot | HitTag.LastLoadedShot
                | HitTag.Finisher | HitTag.Spectral | HitTag.LivingSteel
                | HitTag.Echo | HitTag.Mine | HitTag.ChainSecond | HitTag.AmmoSwitched
                | HitTag.AmmoRepeated | HitTag.Resonance | HitTag.Gem
                | HitTag.SpectralArcher | HitTag.Channelled | HitTag.Wave
                | HitTag.SpellGem | HitTag.Triggered | HitTag.Smite | HitTag.Raven | HitTag.Ethereal
                | HitTag.Reflected)) | t;
            // The full prior set is returned, strike tags included, so that Pop restores them.
            return was;
        }

        /// <summary>The source a weapon profile and tags give: spell for a spell weapon,
        /// secondary when a gem tag is set, attack otherwise.</summary>
        public static HitSource SourceOf(WeaponProfile p, HitTag tags) =>
            p.Combat == CombatCategory.Spell ? HitSource.Spell
                : (tags & HitTag.Gem) != 0 ? HitSource.Secondary
                : HitSource.Attack;

        /// <summary>
        /// The criticals a hit rolls for - the weapon and hand's own set plus what the strike
        /// was and what made it.
        /// </summary>
        public static Subjects Of(WeaponProfile p, HitSource source, bool secondary, bool projectile, bool charged, HitTag tags) {
            // Starts from the weapon and hand subjects that Subjects.Fighting gives, and adds the
            // source and tag subjects on top.
            var ctx = Subjects.Fighting(p);
            // An Attack source adds both Attack and PrimaryAttack, and a Spell source adds Cast;
            // Secondary and Other add neither.
            if (source == HitSource.Attack) {
                ctx.Add(Subject.Attack);
                ctx.Add(Subject.PrimaryAttack);
            } else if (source == HitSource.Spell) ctx.Add(Subject.Cast);
            // Projectile can be added again later by AddSystems, for the Ethereal or Raven tags.
            if (projectile) ctx.Add(Subject.Projectile);
            if ((tags & HitTag.FirstLoadedShot) != 0) ctx.Add(Subject.FirstLoadedShot);
            if ((tags & HitTag.LastLoadedShot) != 0) ctx.Add(Subject.LastLoadedShot);
            if (charged) ctx.Add(Subject.ChargedAttack);
            if ((tags & HitTag.Slam) != 0) ctx.Add(Subject.Slam);
            if ((tags & HitTag.Aftershock) != 0) ctx.Add(Subject.Aftershock);
            if ((tags & HitTag.Repeated) != 0) ctx.Add(Subject.Repeated);
            if ((tags & HitTag.Phantom) != 0) ctx.Add(Subject.PhantomStrike);
            // Either strike tag gives the single Strike subject.
            if ((tags & (HitTag.Strike | HitTag.StrikeCopy)) != 0) ctx.Add(Subject.Strike);
            if ((tags & HitTag.Area) != 0) ctx.Add(Subject.Area);
            if ((tags & HitTag.Channelled) != 0) ctx.Add(Subject.Channeling);
            if ((tags & HitTag.Finisher) != 0) ctx.Add(Subject.ComboFinisher);
            if ((tags & HitTag.SpectralArcher) != 0) ctx.Add(Subject.SpectralArcher);
            // ActionChip joins every set built here, whatever the tags, as long as it is not None.
            if (ActionChip != Subject.None) ctx.Add(ActionChip);
            // The non-weapon subjects are added last, from the same tags.
            AddSystems(ref ctx, tags);
            return ctx;
        }

        /// <summary>The non-weapon subjects a strike's tags mark, added to a set built elsewhere.</summary>
        public static void AddSystems(ref Subjects s, HitTag tags) {
            // Both Created and LivingSteel map to the one Construct subject.
            if ((tags & (HitTag.Created | HitTag.LivingSteel)) != 0)
                s.Add(Subject.Construct);
            if ((tags & HitTag.Echo) != 0) s.Add(Subject.EchoStrike);
            if ((tags & HitTag.Reflected) != 0) s.Add(Subject.ReflectedStrike);
            if ((tags & HitTag.Spectral) != 0) s.Add(Subject.Spectral);
            if ((tags & HitTag.Mine) != 0) s.Add(Subject.Mines);
            if ((tags & HitTag.ChainSecond) != 0) s.Add(Subject.ChainSecond);
            if ((tags & HitTag.AmmoSwitched) != 0) s.Add(Subject.AmmoSwitched);
            if ((tags & HitTag.AmmoRepeated) != 0) s.Add(Subject.AmmoRepeated);
            if ((tags & HitTag.Wave) != 0) s.Add(Subject.Wave);
            if ((tags & HitTag.SpellGem) != 0) s.Add(Subject.SpellGem);
            if ((tags & HitTag.Smite) != 0) s.Add(Subject.SmiteBolt);
            if ((tags & HitTag.Triggered) != 0) s.Add(Subject.TriggeredSkill);
            // Ethereal also counts as a projectile even when the caller's projectile flag is
            // false.
            if ((tags & HitTag.Ethereal) != 0) {
                s.Add(Subject.Ethereal);
                s.Add(Subject.Projectile);
            }
            // A raven's strike is a projectile's and a summon's, and otherworldly besides.
            if ((tags & HitTag.Raven) != 0) {
                s.Add(Subject.Raven);
                s.Add(Subject.Projectile);
                s.Add(Subject.Minion);
            }
        }

        /// <summary>
        /// Overwrites only the bits in the mask: with Strike|Area current, Set(Area|Slam, Slam)
        /// gives Strike|Slam, and bits outside the mask are ignored. Nothing is returned, so a
        /// caller that needs to restore must save the set itself.
        /// </summary>
        public static void Set(HitTag mask, HitTag bits) =>
            current = (current & ~mask) | (bits & mask);

        /// <summary>
        /// The criticals a weapon's hit would roll for, before there is a hit to read: spell for
        /// a spell weapon, attack when the tags other than Spectral make an attack shape, and
        /// other otherwise.
        /// </summary>
        public static Subjects Building(WeaponProfile p, bool secondary, bool projectile, bool charged, HitTag tags) {
            // The tags are masked before AttackTags, and Spectral is left out of that mask. So
            // Spectral|Strike on a non-spell weapon counts as Attack, an Aftershock gives Other,
            // and a Blast gives Attack only when it is a projectile.
            var kind = p.Combat == CombatCategory.Spell ? HitSource.Spell
                : HitKinds.AttackTags(tags & (HitTag.Slam | HitTag.Aftershock | HitTag.Strike | HitTag.StrikeCopy | HitTag.Area
                    | HitTag.Spore | HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Blast
                    | HitTag.FirstLoadedShot | HitTag.LastLoadedShot | HitTag.Finisher | HitTag.LivingSteel | HitTag.Echo
                    | HitTag.Mine | HitTag.ChainSecond | HitTag.AmmoSwitched | HitTag.AmmoRepeated | HitTag.Resonance
                    | HitTag.Gem | HitTag.SpectralArcher | HitTag.Channelled | HitTag.Wave | HitTag.SpellGem
                    | HitTag.Triggered | HitTag.Smite | HitTag.Raven | HitTag.Ethereal | HitTag.Reflected), projectile) ? HitSource.Attack
                : HitSource.Secondary;
            // Of receives the unmasked tags, so Spectral still adds its own subject.
            return Of(p, kind, secondary, projectile, charged, tags);
        }

        /// <summary>
        /// Every input is read back from the landed hit through CriticalHits, in the same order as
        /// Of's parameters.
        /// </summary>
        public static Subjects Of(HitData hit) => Of(
            CriticalHits.WeaponOf(hit), CriticalHits.SourceOf(hit), CriticalHits.IsAlternative(hit),
            CriticalHits.IsProjectile(hit), CriticalHits.ChargeOf(hit) != null, CriticalHits.TagsOf(hit));

        /// <summary>The set without the slot groups that one of the covered sets already fits.</summary>
        public static Subjects Except(Subjects ctx, params Subjects[] covered) =>
            ctx.Slotted().Where(overs => {
                // A slot group is dropped as soon as any covered set fits all of its subjects;
                // when no covered sets are given, every group is kept.
                foreach (var c in covered) if (c.FitsAll(overs)) return false;
                return true;
            });

        /// <summary>
        /// As <see cref="Except"/>, but <paramref name="typed"/> keeps exactly the slot groups
        /// naming a damage type, or exactly those naming none.</summary>
        public static Subjects ExceptTyped(Subjects ctx, bool typed, params Subjects[] covered) =>
            ctx.Slotted().Where(overs => {
                var hasType = false;
                // A group counts as typed if any one of its subjects is in the DamageType group.
                foreach (var s in overs) if (SubjectGroups.Of(s) == SubjectGroup.DamageType) { hasType = true; break; }
                // Groups on the wrong side of typed are removed before the covered sets are
                // checked.
                if (hasType != typed) return false;
                foreach (var c in covered) if (c.FitsAll(overs)) return false;
                return true;
            });

        /// <summary>
        /// A damage type a hit deals, added to the set with its elemental or physical family.
        /// The type-subject mappings live in <see cref="DamageModel"/>.
        /// </summary>
        public static void AddType(ref Subjects s, DmgType t) {
            // The type's own subject always goes in; Elemental and Physical are each checked
            // separately against DamageModel.
            s.Add(DamageModel.SubjectOf(t));
            if (DamageModel.IsElemental(t)) s.Add(Subject.Elemental);
            if (DamageModel.IsPhysical(t)) s.Add(Subject.Physical);
        }
    }

    /// <summary>
    /// What a hit itself is, told from its type, its marks and its tags.
    /// </summary>
    public static class HitKinds {
        // A skill level no real hit carries, marking periodic ailment hits.
        private const float PeriodicAilmentMarker = -271829.5f;

        /// <summary>
        /// Whether a hit is a direct blow: a player or enemy hit, an untyped hit with an
        /// attacker, or a hit <see cref="SkillSelfHit"/> made.
        /// </summary>
        public static bool IsDirect(HitData hit) {
            // Null counts as not direct.
            if (hit == null) return false;
            switch (hit.m_hitType) {
                case HitData.HitType.Undefined:
                    // An untyped hit counts only when an attacker is set on it.
                    return hit.HaveAttacker();
                case HitData.HitType.EnemyHit:
                case HitData.HitType.PlayerHit:
                    return true;
                case HitData.HitType.Self:
                    // Self hits count only when they carry SkillSelfHit's marker; every other
                    // type, such as burning or poisoned, falls to the default and is not direct.
                    return IsSkillSelfHit(hit);
                default:
                    return false;
            }
        }

        /// <summary>Mark a hit as a periodic ailment hit.</summary>
        internal static void MarkPeriodicAilment(HitData hit) => hit.m_skillLevel = PeriodicAilmentMarker;

        /// <summary>
        /// All three must match: the type asked for, no skill, and the exact value
        /// MarkPeriodicAilment wrote. Exact float comparison works because the constant is stored
        /// and read back unchanged.
        /// </summary>
        private static bool Periodic(HitData hit, HitData.HitType kind) =>
            hit != null && hit.m_hitType == kind && hit.m_skill == Skills.SkillType.None && hit.m_skillLevel == PeriodicAilmentMarker;

        /// <summary><see cref="IsDirect"/>, or a marked periodic burning hit.</summary>
        internal static bool CanIgnite(HitData hit) => IsDirect(hit) || Periodic(hit, HitData.HitType.Burning);

        /// <summary>As <see cref="CanIgnite"/> for poison.</summary>
        internal static bool CanPoison(HitData hit) => IsDirect(hit) || Periodic(hit, HitData.HitType.Poisoned);

        // A skill level no real hit carries, marking a skill's own self hit.
        private const float SelfMarker = -271828.5f;

        /// <summary>A self-typed hit with no attacker and no skill, marked so
        /// <see cref="IsSkillSelfHit"/> knows it.</summary>
        public static HitData SkillSelfHit(Player bearer) => new HitData {
            m_hitType = HitData.HitType.Self,
            m_point = bearer != null ? bearer.GetCenterPoint() : Vector3.zero,
            m_dir = Vector3.up, m_dodgeable = false, m_blockable = false,
            m_skill = Skills.SkillType.None, m_skillRaiseAmount = 0f,
            m_skillLevel = SelfMarker
        };

        /// <summary>Whether a hit is one <see cref="SkillSelfHit"/> made - its marks, and
        /// never when there is a wielder behind it, since those hits are the ordinary kind.</summary>
        public static bool IsSkillSelfHit(HitData hit) =>
            hit != null && hit.m_hitType == HitData.HitType.Self && hit.m_skillLevel == SelfMarker && !hit.HaveAttacker();

        /// <summary>Whether a hit is an edge-of-world hit, or a self hit that
        /// <see cref="SkillSelfHit"/> did not make.</summary>
        public static bool PassesDefences(HitData hit) =>
            hit != null && (hit.m_hitType == HitData.HitType.EdgeOfWorld ||
                (hit.m_hitType == HitData.HitType.Self && !IsSkillSelfHit(hit)));

        /// <summary>
        /// Whether a hit is a direct attack hit: attack source, no bleed tick, not a phantom,
        /// echo, thorns, transferred, returning, splash or push hit, no echo tag, and an attack
        /// shape by its tags.
        /// </summary>
        public static bool IsAttackHit(HitData hit) {
            // Bleed ticks, read from Combat at the moment of the call, and every source other than
            // Attack are refused first.
            if (!IsDirect(hit) || Combat.BleedTick || CriticalHits.SourceOf(hit) != HitSource.Attack) return false;
            // Hits made by other systems, such as phantoms, echoes, thorns, transfers, returning
            // throws, charged splash and pushes, are refused whatever their tags.
            if (Phantoms.Is(hit) || Combat.Echo.Is(hit)
                || Combat.Thorns.IsHit(hit) || AllyLinks.IsTransferred(hit)
                || ThrownWeapons.IsReturnDamage(hit) || ChargedAttacks.IsSplash(hit) || Knockback.IsPush(hit)) return false;
            // Echo is checked in the hit's own tags joined with the thread's Current, so a hit
            // dealt while an echo is pushed is also excluded.
            if (((CriticalHits.TagsOf(hit) | HitContext.Current) & HitTag.Echo) != 0) return false;
            // The shape test uses the same union, so a born tag pushed around the call also
            // disqualifies the hit.
            return AttackTags(CriticalHits.TagsOf(hit) | HitContext.Current, CriticalHits.IsProjectile(hit));
        }

        /// <summary>
        /// As <see cref="IsAttackHit"/>, but any source other than <see cref="HitSource.Secondary"/> counts.
        /// </summary>
        public static bool IsWeaponHit(HitData hit) {
            // This is the only difference from IsAttackHit: Spell and Secondary sources pass as
            // well, and only Other is refused.
            if (!IsDirect(hit) || Combat.BleedTick || CriticalHits.SourceOf(hit) == HitSource.Secondary) return false;
            if (Phantoms.Is(hit) || Combat.Echo.Is(hit)
                || Combat.Thorns.IsHit(hit) || AllyLinks.IsTransferred(hit)
                || ThrownWeapons.IsReturnDamage(hit) || ChargedAttacks.IsSplash(hit) || Knockback.IsPush(hit)) return false;
            if (((CriticalHits.TagsOf(hit) | HitContext.Current) & HitTag.Echo) != 0) return false;
            return AttackTags(CriticalHits.TagsOf(hit) | HitContext.Current, CriticalHits.IsProjectile(hit));
        }

        /// <summary>
        /// The attack shape under its tags: none of the born tags, and no blast unless it is a projectile.
        /// </summary>
        public static bool AttackTags(HitTag tags, bool projectile) {
            // For example, Blast|Strike passes only as a projectile, while any tag in BornTags
            // fails regardless of the projectile flag.
            return (tags & (HitTag.Aftershock | HitTag.Spore | HitTag.Created | HitTag.Transferred
                | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance | HitTag.Gem)) == 0
                && ((tags & HitTag.Blast) == 0 || projectile);
        }

        public static bool IsMeleeAttackHit(HitData hit) {
            // Builds on IsAttackHit, then refuses ranged or projectile hits, weapons whose
            // category is not Melee, and Area or Blast tags from either the hit or Current.
            if (!IsAttackHit(hit) || hit.m_ranged || CriticalHits.IsProjectile(hit)) return false;
            if (CriticalHits.WeaponOf(hit).Combat != CombatCategory.Melee) return false;
            return (((CriticalHits.TagsOf(hit) | HitContext.Current) & (HitTag.Area | HitTag.Blast)) == 0);
        }
    }
}
