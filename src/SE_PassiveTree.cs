/*
 * A status effect that copies the passive tree's StatSet onto SE_Stats modifier fields in Apply
 * and keeps that set for its tooltip. The modifiers are values baked in at the time of the call,
 * including onslaught, trail ground, ship proximity and the local player's carry weight, so Apply
 * must run again when any of these change. Attacks bypass the baked fields: ModifyAttack reads the
 * current stats at hit time and passes the hit to Effects.BuildBlow.
 */
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // Статус-эффект, переносящий статы дерева в модификаторы SE_Stats.
    public class SE_PassiveTree : SE_Stats
    {
        public const string SeName = "PassiveTree";
        /// <summary>
        /// GetStableHashCode gives the same value on every run and machine, unlike
        /// string.GetHashCode.
        /// </summary>
        public static readonly int Hash = SeName.GetStableHashCode();

        /// <summary>
        /// The last applied set, kept only to build the tooltip.
        /// </summary>
        private StatSet told;

        // В воде бонус скорости передвижения не применяется.
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (m_character == null || !m_character.IsSwimming()) { base.ModifySpeed(baseSpeed, ref speed, character, dir); return; }
            // While swimming, the move speed bonus is zeroed for the base call, and finally
            // restores it even if the base throws.
            float allowed = m_speedModifier;
            m_speedModifier = 0f;
            try { base.ModifySpeed(baseSpeed, ref speed, character, dir); }
            finally { m_speedModifier = allowed; }
        }

        public void Apply(StatSet s)
        {
            // The 15% base plus OnslaughtPowerPct boosts stamina regen and move speed only while
            // Effects.Onslaught is true.
            const float onslaught = 0.15f;
            // Costs floor at -0.85, so an action never drops below 15% of its normal stamina. For
            // example, -1.2 becomes -0.85.
            float Cost(Subject what) => Mathf.Max(-0.85f, s.Get(Stat.CostPct, Subjects.Of(what)));

            bool night = Effects.Night;
            float onsl = Effects.Onslaught ? onslaught + s.Get(Stat.OnslaughtPowerPct) : 0f;

            // Increases add, then the "more" factor multiplies. A regen bonus of 0.2 plus 0.1 from
            // allies gives 1.3 × MulOf.
            m_healthRegenMultiplier =
                (1f + s.Get(Stat.HealthRegenPct) + AllyLinks.ReceivedRegen(Player.m_localPlayer))
                * s.MulOf(Stat.HealthRegenPct);
            m_staminaRegenMultiplier = 1f + s.Get(Stat.StaminaRegenPct) + onsl;
            m_eitrRegenMultiplier   = 1f + s.Get(Stat.EitrRegenPct);

            // The floor of -1 makes running free at most. Trail Runner's saving applies only on
            // trail ground.
            m_runStaminaDrainModifier = Mathf.Max(-1f,
                s.Get(Stat.CostPct, Subjects.Of(Subject.Run))
                + (Effects.OnTrailGround && s.Has(Stat.TrailRunner) ? -CraftMasteries.TrailRunnerSave : 0f));
            m_jumpStaminaUseModifier    = Cost(Subject.Jump);
            m_attackStaminaUseModifier  = Cost(Subject.Attack);
            m_blockStaminaUseModifier   = Cost(Subject.Block);
            m_dodgeStaminaUseModifier   = Cost(Subject.Dodge);
            m_swimStaminaUseModifier    = Mathf.Max(-0.85f,
                s.Get(Stat.CostPct, Subjects.Of(Subject.Swim)) + (CraftAttributes.NearOwnShip ? s.Get(Stat.ShipSwimCostPct) : 0f));
            m_sneakStaminaUseModifier   = Cost(Subject.Sneak);

            m_homeItemStaminaUseModifier = StatText.Clamp(Stat.CostPct,
                s.Get(Stat.CostPct, Subjects.Of(Subject.Tool)));
            m_addArmor      = s.Get(Stat.ArmorFlat)
                + (s.Has(Stat.EvasionToArmour) ? Evasion.BeforeConversion(Player.m_localPlayer, s) : 0f);
            // SE_Stats expects an offset from 1, so (1 + 0.2) × 1.1 becomes 0.32.
            m_armorMultiplier = (1f + s.Get(Stat.ArmorPct)) * s.MulOf(Stat.ArmorPct) - 1f;
            m_timedBlockBonus = s.Get(Stat.ParryBonusPct) + BossSigilPowers.ParryGift(s);
            // Resistance is negated into a stagger reduction.
            m_staggerModifier = -StatText.Clamp(Stat.StaggerResistPct,
                s.Get(Stat.StaggerResistPct));

            // Without a local player, 300 is the base, and only the extra weight above it is
            // stored.
            float max = Player.m_localPlayer != null ? Player.m_localPlayer.m_maxCarryWeight : 300f;
            m_addMaxCarryWeight = s.Apply(Stat.CarryWeightFlat, max) - max;

            m_speedModifier     = (1f + (s.Get(Stat.MoveSpeedPct) + onsl)) * s.MulOf(Stat.MoveSpeedPct) - 1f;
            m_swimSpeedModifier = s.Get(Stat.SwimSpeedPct);
            // JumpPct counts half. With 0.4 and 0.1 this gives 0.3, applied to x and z while y
            // stays 0.
            float jump = s.Get(Stat.JumpPct, Subjects.Of(Subject.Jump)) * 0.5f
                       + s.Get(Stat.JumpRangePct);
            m_jumpModifier = new Vector3(jump, 0f, jump);
            m_noiseModifier  = StatText.Clamp(Stat.NoisePct, s.Get(Stat.NoisePct));
            m_stealthModifier = -s.Get(Stat.StealthPct);
            // SafeFall overrides the percentage and removes all fall damage.
            m_fallDamageModifier = s.Has(Stat.SafeFall) ? -1f
                                   : StatText.Clamp(Stat.FallDamagePct, s.Get(Stat.FallDamagePct));

            // These neutral values leave attacks to ModifyAttack.
            m_modifyAttackSkill = Skills.SkillType.None;

            m_damageModifier = 1f;

            told = s;
            m_tooltip = null; // пересобирается по запросу
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // A failure is reported through Guard instead of escaping into the hit.
            try { ModifyAttackInner(skill, ref hitData); }
            catch (System.Exception e) { Guard.Report("удар", e); }
        }

        private void ModifyAttackInner(Skills.SkillType skill, ref HitData hitData)
        {
            // This reads the current stats at hit time rather than the set saved by Apply.
            StatSet s = Progress.Current?.Stats;
            if (s == null || m_character == null) return;

            Character victim = hitData.m_hitCollider?.GetComponentInParent<Character>();
            // The finally block guarantees Tokens.End even when building the blow throws.
            Tokens.Begin(victim);
            try { ModifyAttackBuild(skill, ref hitData, s); }
            finally { Tokens.End(); }
        }

        private void ModifyAttackBuild(Skills.SkillType skill, ref HitData hitData, StatSet s)
        {
            Effects.BuildBlow(m_character, skill, ref hitData, s, false);
        }

        public override string GetTooltipString()
        {
            // The tooltip is built once per Apply, and it stays empty until the first Apply.
            return m_tooltip ?? (m_tooltip = told != null ? StatText.DescribeAll(told.All) : "");
        }
    }

}
