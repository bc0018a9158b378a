/*
 * Lets a hit's fire, frost, lightning and poison damage penetrate the target's resistance tiers,
 * with curse shred and blight resistance folded in. When a hit is dealt, Capture attaches
 * penetration values in a weak table keyed by the HitData: the local player's from its stats,
 * other players' from what Publish stored on their ZDO. The Serialize, Deserialize and Clone
 * postfixes carry that payload across the network and into copies. While RPC_Damage runs, a prefix
 * replaces ApplyResistance with Apply, which scales damage and records the effective modifiers
 * that Display later reports; the Applied flag keeps a hit from being penetrated twice.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class Penetration
    {
        private static readonly HitData.DamageType[] curseTypes = {
            HitData.DamageType.Fire,
            HitData.DamageType.Frost,
            HitData.DamageType.Lightning,
            HitData.DamageType.Poison,
            HitData.DamageType.Spirit
        };

        /// <summary>
        /// Stands in for ApplyResistance during RPC_Damage. A missing payload on a player's hit is
        /// filled from replicated values. An Applied hit gets the plain native call, so penetration
        /// is not added twice. Curse handling may rewrite the modifiers and clear the penetration
        /// it has used, and with neither a curse nor penetration the native call runs.
        /// </summary>
        public static void Apply(HitData hit, HitData.DamageModifiers modifiers,
            out HitData.DamageModifier significant)
        {
            if (!hits.TryGetValue(hit, out Payload captured))
            {
                Player player = hit.GetAttacker() as Player;
                if (player != null && !Phantoms.Is(hit))
                {
                    Set(hit, Replicated(player));
                    hits.TryGetValue(hit, out captured);
                }
            }
            if (captured != null && captured.Applied)
            {
                hit.ApplyResistance(modifiers, out significant);
                return;
            }
            PenetrationValues pen = captured?.Values ?? default;
            bool cursed = false;
            HitData.DamageModifiers shown = default;
            // Blight resistance alone routes the hit through Cursed even when the target has no
            // curse.
            if (currentTarget != null && (Curses.Any(currentTarget) || BlightPacts.Resist(currentTarget) > 0f))
                modifiers = Cursed(hit, currentTarget, modifiers, ref pen, out shown, out cursed);
            if (!cursed && !pen.Any)
            {
                hit.ApplyResistance(modifiers, out significant);
                return;
            }
            // A curse can affect a hit with no payload, so one is made to hold the Applied flag
            // and the Effective modifiers.
            if (captured == null)
            {
                Set(hit, default);
                hits.TryGetValue(hit, out captured);
            }
            captured.Applied = true;
            captured.HasEffective = true;
            // The shown modifiers start from the curse's display tiers or a copy of the input, and
            // each type with penetration left is rebucketed: Resistant with 0.3 penetration gives
            // 0.8 and shows as SlightlyResistant.
            HitData.DamageModifiers effective = cursed ? shown : modifiers.Clone();
            if (pen.Fire > 0f) effective.m_fire = Display(modifiers.m_fire, pen.Fire);
            if (pen.Frost > 0f) effective.m_frost = Display(modifiers.m_frost, pen.Frost);
            if (pen.Lightning > 0f) effective.m_lightning = Display(modifiers.m_lightning, pen.Lightning);
            if (pen.Poison > 0f) effective.m_poison = Display(modifiers.m_poison, pen.Poison);
            captured.Effective = effective;
            // Types a curse handled arrive here as Normal with zero penetration, so this pass
            // leaves them alone.
            PenetrationMath.Apply(hit, modifiers, pen, out significant);
        }

        /// <summary>
        /// Scales each cursed type's damage on the hit in place and sets its modifier to Normal so
        /// the native call does not reduce it again. It also records the type's display tier and
        /// zeroes its penetration so PenetrationMath.Apply does not add it a second time; spirit
        /// has no penetration value to clear.
        /// </summary>
        private static HitData.DamageModifiers Cursed(HitData hit, Character target,
            HitData.DamageModifiers mods, ref PenetrationValues pen,
            out HitData.DamageModifiers shown, out bool any)
        {
            HitData.DamageModifiers adjusted = mods.Clone();
            shown = mods.Clone();
            any = false;
            float fire = pen.Fire, frost = pen.Frost, lightning = pen.Lightning, poison = pen.Poison;
            float drink = BlightPacts.Resist(target);
            foreach (HitData.DamageType type in curseTypes)
            {
                float shred = Curses.ResistDown(target, type);
                if (shred <= 0f && drink <= 0f)
                    continue;
                HitData.DamageModifier modifier = adjusted.GetModifier(type);
                // Ignore and Immune types are left to the native call, whether cursed or not.
                if (modifier == HitData.DamageModifier.Ignore || modifier == HitData.DamageModifier.Immune)
                    continue;
                // Penetration keeps meaning something against what a curse shreds;
                // a quaffed flask simply stops counting at one hundred per cent.
                float multiplier = (drink <= 0f)
                    ? PenetrationMath.Multiplier(modifier, pen.Of(type) + shred)
                    : Math.Max(0f, PenetrationMath.Multiplier(modifier,
                        pen.Of(type) + Math.Max(0f, shred)) - drink);
                // Example: Resistant, no penetration, shred 0.2 and blight 0.3 give 1 - 0.5 + 0.2
                // = 0.7, less 0.3 = 0.4, shown as VeryResistant; without the blight, 0.7 shows as
                // Resistant.
                switch (type)
                {
                    case HitData.DamageType.Fire:
                        hit.m_damage.m_fire *= multiplier;
                        adjusted.m_fire = HitData.DamageModifier.Normal;
                        shown.m_fire = PenetrationMath.Display(multiplier);
                        fire = 0f;
                        break;
                    case HitData.DamageType.Frost:
                        hit.m_damage.m_frost *= multiplier;
                        adjusted.m_frost = HitData.DamageModifier.Normal;
                        shown.m_frost = PenetrationMath.Display(multiplier);
                        frost = 0f;
                        break;
                    case HitData.DamageType.Lightning:
                        hit.m_damage.m_lightning *= multiplier;
                        adjusted.m_lightning = HitData.DamageModifier.Normal;
                        shown.m_lightning = PenetrationMath.Display(multiplier);
                        lightning = 0f;
                        break;
                    case HitData.DamageType.Poison:
                        hit.m_damage.m_poison *= multiplier;
                        adjusted.m_poison = HitData.DamageModifier.Normal;
                        shown.m_poison = PenetrationMath.Display(multiplier);
                        poison = 0f;
                        break;
                    case HitData.DamageType.Spirit:
                        hit.m_damage.m_spirit *= multiplier;
                        adjusted.m_spirit = HitData.DamageModifier.Normal;
                        shown.m_spirit = PenetrationMath.Display(multiplier);
                        break;
                }
                any = true;
            }
            // Types a curse handled carry zero here; the others keep their original penetration.
            pen = new PenetrationValues(fire, frost, lightning, poison);
            return adjusted;
        }
    }
}
