/*
 * Turns the passive tree's radius jewels into stats: AddStats tests each of the five ids with
 * Armed and adds that jewel's fixed mod rows to a StatSet. Armed searches the tree's jewel areas
 * for the identified jewel and rejects it when a notable in that area is allocated. TrimThrone
 * uses the LoneThrall flag from the Throne rows to cap the local owner's skeletons.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The five radius jewels. While one is armed in the passive tree it adds its own stats.
    /// </summary>
    public static class RadiusJewels
    {
        public const string Hearth = "PT_Jewel_WanderingHearth";
        public const string Flame = "PT_Jewel_FlameWithoutABurial";
        public const string Debt = "PT_Jewel_WintersDebt";
        public const string Throne = "PT_Jewel_EmptyThrone";
        public const string Oath = "PT_Jewel_OathOfIron";

        private static readonly string[] Kinds = { Hearth, Flame, Debt, Throne, Oath };

        /// <summary>Armed means the jewel sits identified in a jewel area of the tree and no notable of that area is allocated.</summary>
        public static bool Armed(Progress pr, string jewelId)
        {
            if (pr == null) return false;

            // Only the first area that holds this identified jewel decides; a later area holding
            // the same jewel is never looked at.
            foreach (TreeAreas.Area area in TreeAreas.Jewels_(pr, true))
            {
                if (area.Gem == null || area.Gem.Unidentified || area.Gem.Kind.Id != jewelId) continue;

                foreach (Node n in TreeAreas.Members(area))
                {
                    // Any allocated notable in the area disarms the jewel; allocated nodes of
                    // other sizes do not.
                    if (n.Size == NodeSize.Notable && pr.IsAllocated(n.Id)) return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A single row of value 1 on one stat, for effects that are checked elsewhere with Has, as
        /// ThroneOn does with LoneThrall.
        /// </summary>
        private static Mod Flag(Stat s) => new Mod(s, 1f, false);

        private static Mod[] RowsOf(string id)
        {
            switch (id)
            {
                case Hearth:
                    return new[] { Flag(Stat.RestedHeld) };

                case Flame:
                    return new[]
                    {
                        new Mod(Stat.Conversion, 1f, false)
                        {
                            // Limited to the Burning and Spirit subjects.
                            Overs = new[] { Subject.Burning, Subject.Spirit },
                        },
                    };

                case Debt:
                    return new[] { Flag(Stat.DeferredBlows) };

                case Throne:
                    // The flag switches on skeleton trimming; the two tuned values use the true
                    // setting and are limited to skeletons.
                    return new[]
                    {
                        Flag(Stat.LoneThrall),
                        new Mod(Stat.DamagePct, Tunables.Of("empty-throne.damage-more"), true)
                        {
                            Overs = new[] { Subject.Skeleton },
                        },
                        new Mod(Stat.MaxHealthPct, Tunables.Of("empty-throne.health-more"), true)
                        {
                            Overs = new[] { Subject.Skeleton },
                        },
                    };

                case Oath:
                    return new[] { Flag(Stat.SteadfastGear) };
            }

            // Unknown ids get null; AddStats passes only the five Kinds, and each of them has a
            // case.
            return null;
        }

        public static void AddStats(StatSet target, Progress pr)
        {
            if (target == null || pr == null) return;

            foreach (string id in Kinds)
            {
                // Each id is checked on its own, so several jewels can add rows at once.
                if (Armed(pr, id)) target.AddAll(RowsOf(id));
            }
        }

        // ---- The Empty Throne ------------------------------------------

        /// <summary>Whether the given stats have the Empty Throne armed.</summary>
        public static bool ThroneOn(StatSet s) => s != null && s.Has(Stat.LoneThrall);

        /// <summary>Dismisses all but the newest <c>empty-throne.limit</c> skeletons the owner has raised.</summary>
        public static void TrimThrone(Player p)
        {
            // Acts only while the current stats carry the Throne flag.
            if (p == null || !ThroneOn(Progress.Current?.Stats)) return;

            // own is a shared scratch list, cleared before and after use so it holds no minions
            // between calls.
            own.Clear();
            long owner = p.GetPlayerID();

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !SkeletonForms.IsSkeleton(c)) continue;

                MinionLife ml = c.GetComponent<MinionLife>();
                // Counts only active minions whose keeper id matches this player's id.
                if (ml != null && ml.Active && ml.KeeperId == owner) own.Add(ml);
            }

            // The limit is rounded and kept at least 1: a tuned 2.4 allows 2, and 0 still allows
            // 1.
            int cap = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("empty-throne.limit")));
            if (own.Count > cap)
            {
                // Sorted oldest first by Born, so with a cap of 2 and five skeletons the first
                // three are dismissed and the two newest remain.
                own.Sort((a, b) => a.Born.CompareTo(b.Born));
                for (int i = 0; i < own.Count - cap; i++) own[i].Dismiss();
            }

            own.Clear();
        }

        private static readonly List<MinionLife> own = new List<MinionLife>();
    }
}
