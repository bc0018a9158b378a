/*
 * Builds a reforging recipe at the rune carver table for each element and each pair of
 * neighbouring stages, taking Count essences of one stage for one of the next. Each recipe stays
 * locked until the player reaches the level that its target stage's knob sets. Recipes fills
 * stageOf, and Is, Open and the two Harmony patches read it. Locked recipes are taken out of the
 * available list, and crafting one is refused with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Reforging between stages of the elemental essences, at the rune carver's own
    /// table: Count of a stage are one of the next.
    /// </summary>
    public static class EssenceUpgrade
    {
        /// <summary>
        /// Rounded and never below one, so a knob of 4.6 gives 5.
        /// </summary>
        public static int Count => Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("essence.upgrade.count")));

        /// <summary>The level the stage's recipe opens at, from its own tunable.</summary>
        public static int LevelFor(BossEssences.Stage s)
        {
            // Faded and lower stages open at level 1. The others read essence.upgrade plus the
            // stage name in lower case, such as Raging at 130.
            return s <= BossEssences.Stage.Faded ? 1 : Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("essence.upgrade." + s.ToString().ToLowerInvariant())));
        }

        public const string Prefix = "PT_EssUp_";
        /// <summary>
        /// Maps a recipe name to the stage it produces. Only recipes built here are in it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, BossEssences.Stage> stageOf
            = new System.Collections.Generic.Dictionary<string, BossEssences.Stage>();

        public static void Recipes(ObjectDB db)
        {
            var station = RuneCarverTable.StationComponent;
            if (db == null || station == null)
            {
                // Without the database or the table's station nothing is built, and stageOf stays
                // as it was.
                return;
            }
            // one recipe per element per step
            foreach (var e in ElementalEssences.All)
            {
                for (int i = 1; i < BossEssences.All.Length; i++)
                {
                    var from = BossEssences.All[i - 1];
                    var to = BossEssences.All[i];
                    var fromItem = db.GetItemPrefab(ElementalEssences.IdOf(e, from))?.GetComponent<ItemDrop>();
                    var toItem = db.GetItemPrefab(ElementalEssences.IdOf(e, to))?.GetComponent<ItemDrop>();
                    if (fromItem == null || toItem == null)
                    {
                        // The step is skipped where either stage's prefab is missing from the
                        // database.
                        continue;
                    }
                    // For example, "PT_EssUp_PT_EssenceOfFire_Smouldering" for fire from Faded to
                    // Smouldering. The name is the key both for reuse and for stageOf.
                    string name = Prefix + ElementalEssences.IdOf(e, to);
                    Recipe existing = null;
                    foreach (var r in db.m_recipes)
                    {
                        if (r != null && r.name == name)
                        {
                            existing = r;
                            break;
                        }
                    }
                    // A recipe of the same name is updated in place, so calling Recipes again
                    // registers no duplicate.
                    var recipe = existing ?? ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = name;
                    recipe.m_item = toItem;
                    recipe.m_amount = 1;
                    recipe.m_enabled = true;
                    recipe.m_craftingStation = station;
                    recipe.m_repairStation = null;
                    recipe.m_minStationLevel = 1;
                    recipe.m_resources = new[] { new Piece.Requirement { m_resItem = fromItem, m_amount = Count, m_recover = false } };
                    stageOf[name] = to;
                    if (existing == null)
                    {
                        Content.Recipe(recipe);
                    }
                }
            }
        }

        public static bool Is(Recipe r)
        {
            return r != null && r.name != null && stageOf.ContainsKey(r.name);
        }

        public static bool Open(Recipe r)
        {
            if (r == null || r.name == null || !stageOf.TryGetValue(r.name, out var s))
            {
                // Recipes not built here are never gated.
                return true;
            }
            // With no progress the level counts as zero. That is below every gate, since LevelFor
            // never returns less than one.
            return (Progress.Current?.Level ?? 0) >= LevelFor(s);
        }

        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class Available
        {
            private static void Postfix(ref System.Collections.Generic.List<Recipe> available)
            {
                // Runs after the game has built its list, so locked recipes never show.
                available?.RemoveAll(r => !Open(r));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Craft
        {
            private static bool Prefix(InventoryGui __instance)
            {
                var r = __instance != null ? __instance.m_craftRecipe : null;
                if (Open(r))
                {
                    return true;
                }
                // Open returned false, so r is one of ours and its name is in stageOf.
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("essence.upgrade.locked", "Opens at level {0}"), LevelFor(stageOf[r.name])));
                return false;
            }
        }
    }
}
