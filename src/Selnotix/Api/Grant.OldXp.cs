/*
 * Lets other code grant experience to the current progress: tree experience by XpKind, or
 * profession experience by name. Each call is capped at MaxPerCall. A call returns false and
 * grants nothing when there is no current progress, the amount is not positive or the profession
 * is unknown.
 */
using System;
using System.Linq;
using PassiveTree;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>Опыт с чужой руки: из квеста, подземелья или своей способности.</summary>
    public static class Grant
    {
        /// <summary>Больше этого за один вызов не дать.</summary>
        public const float MaxPerCall = 5000f;

        /// <summary>
        /// Maps each XpKind to the label passed to AddXp; any kind not listed here, Combat
        /// included, falls through to the last label.
        /// </summary>
        static string Kind(XpKind k) => k == XpKind.Kills ? "убийства" : k == XpKind.Crafting ? "ремесло"
            : k == XpKind.Gathering ? "сбор" : k == XpKind.Mining ? "добыча" : k == XpKind.Building ? "стройка"
            : k == XpKind.Travel ? "дорога" : k == XpKind.Map ? "карта" : "бой";

        public static bool TreeXp(float amount, XpKind kind = XpKind.Combat, string source = null)
        {
            var p = PassiveTree.Progress.Current;
            // The negated comparison rejects NaN as well as zero and negative amounts.
            if (p == null || !(amount > 0f)) return false;
            // Crafting, gathering, mining and building set the crafty flag; e.g. TreeXp(8000,
            // XpKind.Mining) adds 5000 with the flag on.
            bool crafty = kind == XpKind.Crafting || kind == XpKind.Gathering || kind == XpKind.Mining || kind == XpKind.Building;
            p.AddXp(Mathf.Min(amount, MaxPerCall), source, false, null, crafty, Kind(kind));
            return true;
        }

        /// <summary>Опыт в профессию по имени.</summary>
        public static bool ProfessionXp(string profession, double amount)
        {
            var c = PassiveTree.Progress.Current?.Craft;
            // Only names listed in Crafting.Professions are accepted.
            if (c == null || !(amount > 0) || !Crafting.Professions.Contains(profession)) return false;
            c.AwardProfession(profession, Math.Min(amount, MaxPerCall), true);
            return true;
        }
    }
}
