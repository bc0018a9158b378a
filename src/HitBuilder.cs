/*
 * Builds, finishes and lands the hits that the tree's strikes deal. Make turns an Attack into a
 * new HitData from the weapon's shared data and the wearer's skills, runs the game's ModifyDamage
 * through reflection, and then runs the wearer's status-effect ModifyAttack. Outgoing runs only
 * that last step on a hit built elsewhere. Both wrap ModifyAttack in a HitContext Push/Pop pair so
 * that code reached from it can read the strike's tags, and Deliver does the same around
 * Character.Damage. Hostile decides which characters may receive these hits.
 */
using System.Reflection;
using HarmonyLib;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree {
    /// <summary>Turn an attack swing into the HitData its landing becomes.</summary>
    public static class HitBuilder {
        /// <summary>
        /// Looked up once by name with its exact parameter list; if AccessTools finds no match this
        /// stays null, and Make skips the step through its null-conditional call.
        /// </summary>
        private static readonly MethodInfo modify =
            AccessTools.Method(typeof(Attack), "ModifyDamage", new[] { typeof(HitData), typeof(float) });

        /// <summary>The hit an attack makes: its weapon damage, the swing's force and tool tier,
        /// the wearer's skills, then the usual world modifiers - status effect, combat
        /// modifiers and the wearer's own ModifyAttack.</summary>
        public static HitData Make(Attack a, Character victim, Vector3 point, Vector3 dir, float damageFactor, HitTag tags) {
            Humanoid wearer = a.m_character;
            ItemDrop.ItemData.SharedData shared = a.m_weapon.m_shared;
            // One skill roll per swing, shared by the push force and ModifyDamage so that both
            // scale by the same random factor.
            float rnd = wearer.GetRandomSkillFactor(shared.m_skillType);
            // A direction whose squared length is 0.0001 or less has no usable normal, so the hit
            // falls back to the wearer's facing; the hit type is PlayerHit only when the wearer is
            // a Player.
            var hit = new HitData {
                m_toolTier = (short)shared.m_toolTier,
                m_skillLevel = wearer.GetSkillLevel(shared.m_skillType),
                m_itemLevel = (short)a.m_weapon.m_quality,
                m_itemWorldLevel = (byte)a.m_weapon.m_worldLevel,
                m_pushForce = shared.m_attackForce * rnd * a.m_forceMultiplier,
                m_backstabBonus = shared.m_backstabBonus,
                m_staggerMultiplier = a.m_staggerMultiplier,
                m_dodgeable = shared.m_dodgeable,
                m_blockable = shared.m_blockable,
                m_skill = shared.m_skillType,
                m_skillRaiseAmount = 0f,
                m_point = point,
                m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : wearer.transform.forward,
                m_hitType = wearer is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                m_ranged = false,
            };
            hit.m_damage.Add(a.m_weapon.GetDamage());
            // A chance of 1 or more attaches the effect without a roll; otherwise Random.value
            // must fall below the chance, so 0.25 lands on about one swing in four. A weapon with
            // no attack effect gets hash 0.
            hit.m_statusEffectHash = shared.m_attackStatusEffect != null
                && (shared.m_attackStatusEffectChance >= 1f || Random.value < shared.m_attackStatusEffectChance)
                ? shared.m_attackStatusEffect.NameHash()
                : 0;
            hit.SetAttacker(wearer);
            hit.m_hitCollider = victim != null ? victim.GetComponent<Collider>() : null;
            // ModifyDamage runs before the damage factor, so the factor scales damage that has
            // already been modified.
            modify?.Invoke(a, new object[] { hit, rnd });
            // A factor within float tolerance of 1 skips the multiply; for example 0.5 halves
            // every damage type the hit carries.
            if (!Mathf.Approximately(damageFactor, 1f)) hit.m_damage.Modify(damageFactor);
            // Only the local player's attacks ask GemScope for a scope; every other wearer gets
            // -1, which is below 0x200 and so never enters one.
            int gemScope = wearer == Player.m_localPlayer ? GemScope.OfAttack(a) : -1;
            // EnterRaw's return value is kept so the finally can hand it to Leave; below 0x200
            // this just holds Current, and Leave is not called.
            int authored = gemScope >= 0x200 ? GemScope.EnterRaw(gemScope) : GemScope.Current;
            var outer = HitContext.Push(tags);
            // Tags are pushed before ModifyAttack so that status effects read this strike's kind,
            // and the finally restores them even if a status effect throws.
            try { wearer.GetSEMan().ModifyAttack(shared.m_skillType, ref hit); }
            finally {
                // Restores in the reverse order of entry: the tags are popped first, then the gem
                // scope is left.
                HitContext.Pop(outer);
                if (gemScope >= 0x200) GemScope.Leave(authored);
            }
            return hit;
        }

        /// <summary>Seal the outgoing part of a hit and run the wearer's ModifyAttack - the
        /// damage build. A missing collider is taken from the victim.</summary>
        /// <param name="item">The item that stands in for the weapon's affixes while the attack is
        /// modified, or null to leave the current one.</param>
        public static void Outgoing(Character me, Character victim, HitData hit, ItemDrop.ItemData item, HitTag tags = HitTag.None) {
            if (me == null || hit == null) return;
            // Only a missing collider is filled in: one on the victim itself is preferred, then
            // any in its children, and the field can still end up null.
            if (hit.m_hitCollider == null && victim != null) {
                Collider col = victim.GetComponent<Collider>();
                if (col == null) col = victim.GetComponentInChildren<Collider>();
                hit.m_hitCollider = col;
            }
            var outer = HitContext.Push(tags);
            // The prior override is saved and restored in the finally so that nested calls leave
            // the outer item in place; a null item keeps whatever override is already set.
            var priorItem = WeaponAffixes.Override;
            if (item != null) WeaponAffixes.Override = item;
            try { me.GetSEMan().ModifyAttack(hit.m_skill, ref hit); }
            finally { HitContext.Pop(outer); WeaponAffixes.Override = priorItem; }
        }

        /// <summary>Land a built hit on a living, networked victim, tagged so the hit observers
        /// tell what kind of strike it is.</summary>
        public static void Deliver(Character victim, HitData hit, HitTag tags = HitTag.None) {
            // Null or dead victims take nothing, and no tags are pushed for them.
            if (victim == null || hit == null || victim.IsDead()) return;
            if (victim.m_nview == null || !victim.m_nview.IsValid()) return; // pending destruction: RPC throws
            // The tags wrap Damage so that observers fired inside it read them through
            // HitContext.Current.
            var outer = HitContext.Push(tags);
            try { victim.Damage(hit); }
            finally { HitContext.Pop(outer); }
        }

        /// <summary>Whether a character is a valid damage target for <paramref name="me"/> - alive,
        /// not <paramref name="me"/>, not set apart by the mirror rules; other players only under
        /// mutual PvP, otherwise enemies, or aggravatable creatures when <paramref name="me"/> is a player.</summary>
        public static bool Hostile(Character me, Character c) {
            // Null, self and dead targets are rejected before the mirror separation is asked.
            if (c == null || c == me || c.IsDead()) return false;
            if (MirrorRules.Apart(me, c)) return false;
            // Another player is hostile only when both sides have PvP on; a non-player me never
            // finds a player hostile here.
            if (c.IsPlayer()) return me.IsPlayer() && me.IsPVPEnabled() && c.IsPVPEnabled();
            // Non-players count when BaseAI calls them enemies, or, for a player me only, when
            // they have an AI that can be aggravated.
            return BaseAI.IsEnemy(me, c) || (c.GetBaseAI() != null && c.GetBaseAI().IsAggravatable() && me.IsPlayer());
        }
    }
}
