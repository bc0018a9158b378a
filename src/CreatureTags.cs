/*
 * Derives a set of role flags for a character from its live state on every call, so results follow
 * changes such as taming. Summoned creatures get neither Tamed nor Animal. Foe is added whenever
 * none of Player, Tamed or Summoned applies, even for dead characters or bosses. Has, Minion and
 * Say all read from Of.
 */
using System;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static class CreatureTags
    {
        [Flags]
        public enum Mark
        {
            None = 0,
            Player = 1,
            Boss = 2,
            Tamed = 4,
            Summoned = 8,
            Animal = 16,
            Foe = 32,
            Dead = 64
        }

        public static Mark Of(Character c)
        {
            if (c == null)
            {
                return Mark.None;
            }
            Mark m = Mark.None;
            if (c.IsPlayer()) m |= Mark.Player;
            if (c.IsBoss()) m |= Mark.Boss;
            if (c.IsDead()) m |= Mark.Dead;
            if (Summoned(c))
            {
                m |= Mark.Summoned;
            }
            else
            {
                if (c.IsTamed()) m |= Mark.Tamed;
                if (Beast(c)) m |= Mark.Animal;
            }
            if ((m & (Mark.Player | Mark.Tamed | Mark.Summoned)) == 0)
            {
                m |= Mark.Foe;
            }
            return m;
        }

        /// <summary>
        /// True when any requested bit is present, not all of them; Has(c, Tamed | Summoned)
        /// matches either one.
        /// </summary>
        public static bool Has(Character c, Mark want)
        {
            return (Of(c) & want) != 0;
        }

        public static bool Minion(Character c)
        {
            return Has(c, Mark.Tamed | Mark.Summoned);
        }

        /// <summary>
        /// Counts as summoned if Minions knows it, if a non-player is in a player faction, or if
        /// its Tameable has an unsummon distance or levels BloodMagic.
        /// </summary>
        private static bool Summoned(Character c)
        {
            if (Minions.Is(c))
            {
                return true;
            }
            if (!c.IsPlayer())
            {
                Character.Faction f = c.GetFaction();
                if (f == Character.Faction.Players || f == Character.Faction.PlayerSpawned)
                {
                    return true;
                }
            }
            Tameable t = c.GetComponent<Tameable>();
            return t != null && (t.m_unsummonDistance > 0f || t.m_levelUpOwnerSkill == Skills.SkillType.BloodMagic);
        }

        public static bool SummonedPrefab(Character prefab)
        {
            return prefab != null && Summoned(prefab);
        }

        /// <summary>
        /// A Tameable component or the AnimalsVeg faction makes a creature a beast, even while
        /// untamed.
        /// </summary>
        private static bool Beast(Character c)
        {
            return c.IsTamed() || c.GetFaction() == Character.Faction.AnimalsVeg || c.GetComponent<Tameable>() != null;
        }

        /// <summary>
        /// Lists the set flags as words in a fixed order, separated by commas, and appends one more
        /// word for minions; with no flags it returns a single fixed word.
        /// </summary>
        public static string Say(Character c)
        {
            Mark m = Of(c);
            if (m == Mark.None)
            {
                return "никто";
            }
            var sb = new StringBuilder();
            void Add(Mark bit, string word)
            {
                if ((m & bit) == 0)
                {
                    return;
                }
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(word);
            }
            Add(Mark.Player, "игрок");
            Add(Mark.Boss, "босс");
            Add(Mark.Foe, "враг");
            Add(Mark.Tamed, "приручённый");
            Add(Mark.Summoned, "призванный");
            Add(Mark.Animal, "зверь");
            Add(Mark.Dead, "мёртвый");
            if (Minion(c))
            {
                sb.Append(", приспешник");
            }
            return sb.ToString();
        }
    }
}
