/*
 * Declares the plain data types shared by the rest of the partial static SelfTest class: two
 * result records that pair a success flag with float measurements, an arena enumeration, a
 * hit-style enumeration, a per-hit record, a placement callback signature and a probe enumeration.
 * None of them carries behaviour; they only hold values.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// A default instance has Ok false and every count and amount at zero.
        /// </summary>
        private struct AcResult
        {
            public bool Ok;
            public float Bleed;
            public float PoisonLeft;
            public float Ignite;
            public float Roll;
            public float Shock;
            public float Shocked;
            public float Burn;
            public int Poisons;
        }

        private struct AgonyResult
        {
            public float HpLoss;
            public float Burn;
            public float Ignite;
            public float Chill;
            public bool Ok;
            public bool Immobilized;
        }

        /// <summary>
        /// Internal rather than private, so code elsewhere in the assembly can name these styles,
        /// while the other nested types stay visible only inside SelfTest.
        /// </summary>
        internal enum HmStyle
        {
            Melee,
            Bow,
            Crossbow,
            Staff,
            Siege,
            Mead
        }

        /// <summary>
        /// Mutable struct, so changing a copy does not change the value it was copied from.
        /// </summary>
        private struct RaHit
        {
            public Character C;
            public HitTag Tags;
            public float Total;
            public float Slash;
            public float Poison;
            public float Frost;
            public float Stagger;
            public float T;
            public Skills.SkillType Skill;
        }

        /// <summary>
        /// Returns a string and also hands one back through why, which is always assigned when the
        /// call returns normally.
        /// </summary>
        private delegate string SaPlaceFn(PassiveTree.Gems.GemDef d, string beside, out string why);

        /// <summary>
        /// Members take consecutive values from zero in declaration order, so Damage is 0 and Rows
        /// is 24; reordering changes any integer derived from a member.
        /// </summary>
        private enum SaProbe
        {
            Damage,
            Projectiles,
            Pierce,
            Chain,
            Area,
            Duration,
            Ailment,
            Cost,
            Minion,
            Push,
            Burst,
            Echo,
            Shock,
            Heart,
            Borrowed,
            Leech,
            ArmourBreak,
            Extra,
            Combo,
            Fork,
            Reach,
            Typed,
            Periodic,
            Consume,
            Rows
        }
    }
}
