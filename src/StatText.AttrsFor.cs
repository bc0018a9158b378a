using System.Text;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// Renders mods in plain English: condition and gate phrases, slot and source
    /// clauses, and the weapon skills' attribute pillars.
    /// </summary>
    public static partial class StatText {
        /// <summary>Every mod's line, one per row.</summary>
        public static string DescribeAll(System.Collections.Generic.IEnumerable<Mod> mods) {
            var result = new StringBuilder();
            foreach (var m in mods) {
                if (result.Length > 0) result.Append('\n');
                result.Append(DescribeMod(m));
            }
            return result.ToString();
        }

        // The type's attribute pillars: a primary and, for some types, a secondary.
        public static void AttrsFor(Skills.SkillType t, out System.Nullable<Stat> a, out System.Nullable<Stat> b) {
            // Both pillars start out null. Unlisted types therefore have no attribute, and
            // single-pillar types have no secondary.
            a = null; b = null;
            switch (t) {
                case Skills.SkillType.Clubs: a = Stat.AttrMight; break;
                case Skills.SkillType.Pickaxes: a = Stat.AttrMight; break;
                case Skills.SkillType.Bows: a = Stat.AttrFinesse; break;
                case Skills.SkillType.Unarmed: a = Stat.AttrFinesse; break;
                case Skills.SkillType.ElementalMagic: a = Stat.AttrSpirit; break;
                case Skills.SkillType.BloodMagic: a = Stat.AttrSpirit; break;
                case Skills.SkillType.Swords: a = Stat.AttrMight; b = Stat.AttrSpirit; break;
                case Skills.SkillType.Polearms: a = Stat.AttrMight; b = Stat.AttrSpirit; break;
                case Skills.SkillType.Spears: a = Stat.AttrFinesse; b = Stat.AttrMight; break;
                case Skills.SkillType.Axes: a = Stat.AttrFinesse; b = Stat.AttrMight; break;
                case Skills.SkillType.Crossbows: a = Stat.AttrFinesse; b = Stat.AttrMight; break;
                case Skills.SkillType.Knives: a = Stat.AttrSpirit; b = Stat.AttrFinesse; break;
            }
        }

        // A scepter rides Might and Spirit whatever its skill type; anything else
        // takes its skill type's pillars.
        public static void AttrsFor(ItemDrop.ItemData item, Skills.SkillType t, out System.Nullable<Stat> a, out System.Nullable<Stat> b) {
            // The scepter check comes before the skill type. It therefore overrides the type's
            // pillars for any item recognised as a scepter.
            if (item?.m_shared != null
                && WeaponAffixes.For(item, false, false).Kind == WeaponKind.Scepters) {
                a = Stat.AttrMight; b = Stat.AttrSpirit; return;
            }
            AttrsFor(t, out a, out b);
        }

    }
}
