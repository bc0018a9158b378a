/*
 * Builds the player-facing quest line and its unit word. A spec without a template falls back to
 * per-quest localized keys. A templated spec gets a base "action · count unit" phrase, or a full
 * sentence for the bed-return and night-away actions. Target, burn hint, facts and the death-reset
 * note are then appended, joined by " · ".
 */
using System;
using System.Linq;

namespace PassiveTree
{
    /// <summary>
    /// The hybrid craft-quest card. A template is the fixed part: which action counts, what a target
    /// means, what facts may join it. Quests without a template use their own localized text.
    /// </summary>
    public static partial class CraftQuestComposer
    {
        /// <summary>
        /// Picks a plural key suffix. In languages listed in slavic, the last two digits decide
        /// first. For example, 12 gives "many", 21 gives "one" and 23 gives "few". Other languages
        /// get "one" only for 1, so 0 gives "many".
        /// </summary>
        static string PluralForm(int count)
        {
            if (!slavic.Contains(L.CurrentLanguage())) return count == 1 ? "one" : "many";
            if (count % 100 >= 11 && count % 100 <= 14) return "many";
            if (count % 10 == 1) return "one";
            if (count % 10 >= 2 && count % 10 <= 4) return "few";
            return "many";
        }

        public static string Unit(CraftTaskSpec spec, int count = 0)
        {
            var template = TemplateOf(spec);
            if (template == null) return L.Id("craft.quest." + spec.Id + ".unit", spec.ProgressUnit);
            // With the default count of 0, this looks up the plural form for zero.
            return L.Id("craft.composer." + template.Id + ".unit." + PluralForm(count), EnglishUnit(template.Action));
        }

        public static string Text(CraftTaskSpec spec, CraftQuestJournal.Active q, bool hud = false)
        {
            var template = TemplateOf(spec);
            if (template == null) return L.Id("craft.quest." + q.Task + (hud ? ".hud" : ".text"), hud ? (spec.HudText ?? spec.English) : spec.English);

            string action = L.Id("craft.composer." + template.Id + ".action", template.English);
            string unit = Unit(spec, q.Count);
            string value = action + " · " + q.Count + " " + unit;
            // These two actions overwrite the whole base phrase, but the target, facts and reset
            // note below still append to it.
            if (template.Action == "bed-return") value = L.Id("craft.composer.bed-return", "Travel {0} m from your bed and return without building another bed").Replace("{0}", q.Count.ToString());
            if (template.Action == "night-away") value = L.Id("craft.composer.night-away", "Meet {0} nightfalls at least 600 m from your bed").Replace("{0}", q.Count.ToString());
            if (spec.TargetIndex >= 0)
            {
                string target = TargetLabel(spec);
                bool atLeast = OrHigher(template, spec.TargetIndex);
                // Recipe-based actions describe the target as an ingredient; other actions name it
                // directly.
                bool insideRecipe = template.Action.StartsWith("craft-") || template.Action.StartsWith("upgrade-") ||
                    new[] { "smith-mountain-2", "smith-sea-2", "armorer-mountain-1", "armorer-sea-1" }.Contains(template.Id);
                value += " · " + (insideRecipe
                    ? (atLeast ? L.Id("craft.composer.material.or-higher", "with {0} or higher in the recipe") : L.Id("craft.composer.material", "with {0} in the recipe")).Replace("{0}", target)
                    : (atLeast ? L.Id("craft.composer.or-higher", "{0} or higher") : "{0}").Replace("{0}", target));
            }
            // The hint is skipped for a Wood target.
            if (template.Action == "burn" && spec.TargetIndex >= 0 && !template.Targets[spec.TargetIndex].Is("Wood"))
                value += " · " + L.Id("craft.composer.burn.hint", "press its hotbar key while looking at the fire");
            foreach (string fact in spec.Facts) value += " · " + L.Id("craft.composer.condition." + fact, fact);
            // The life note is added only when the spec's Reset list includes "death".
            if (spec.Reset.Contains("death")) value += " · " + L.Id("craft.composer.condition.life", "in one life (death resets progress)");
            return value;
        }
    }
}
