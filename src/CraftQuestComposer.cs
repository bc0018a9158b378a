/*
 * Builds composed craft tasks from templates and decides whether a task can be issued, completed,
 * reached in the live world and matched against work, recipes and items. Register expands each
 * template's rules into combinations, one spec per target when the "type" rule is present. It
 * writes those specs into CraftTaskCatalog.All and CraftProgressionCatalog.Quests; Ensure runs it
 * once. PickVariant and VariantsForSlot choose among issuable specs by condition weight and count.
 * The matching methods compare a spec's target pool with game data, and TargetLabel names a target
 * through the game's localization, both backed by static caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class CraftQuestComposer
{
    /// <summary>
    /// Set by Ensure before it calls Register, so Ensure registers at most once; Register itself
    /// does not read it.
    /// </summary>
    private static bool registered;
    public const double Growth = 0.3;
    /// <summary>
    /// Read by RoundQuota: "floor" and "round" select those modes, and any other value falls
    /// through to ceiling.
    /// </summary>
    public static readonly string Rounding = "ceiling";

    /// <summary>
    /// Groups issuable, positively weighted specs by ConditionKey, or Id when the key is null, and
    /// weights each group by its first member's weight rather than the sum. Example: groups A
    /// (weight 2) and B (weight 1) give total 3; a draw of 0.5 makes roll 1.5, subtracting 2 goes
    /// below zero, so A is chosen. A second draw then picks uniformly inside the group. Returns
    /// null when nothing qualifies.
    /// </summary>
    public static CraftTaskSpec PickVariant(IEnumerable<CraftTaskSpec> candidates, Func<double> random)
    {
        var variants = candidates.Where(s => CanIssue(s) && s.ConditionWeight > 0d)
            .GroupBy(s => s.ConditionKey ?? s.Id).ToArray();
        if (variants.Length == 0)
            return null;
        var total = variants.Sum(g => g.First().ConditionWeight);
        // Clamping the draw below 1 keeps roll under total, so the loop normally selects a group;
        // the Last() default covers floating-point leftovers.
        var roll = Math.Max(0d, Math.Min(0.999999999d, random())) * total;
        IGrouping<string, CraftTaskSpec> selected = variants.Last();
        foreach (var group in variants)
        {
            roll -= group.First().ConditionWeight;
            if (roll < 0d) { selected = group; break; }
        }
        var choices = selected.ToArray();
        // The Min guard keeps the index inside the group even if the product reaches
        // choices.Length.
        return choices[Math.Min(choices.Length - 1, (int)(Math.Max(0d, Math.Min(0.999999999d, random())) * choices.Length))];
    }

    /// <summary>
    /// Accepts zero or one condition, and two only with a concrete target and a key containing
    /// "type". Null specs and anything above two conditions are refused.
    /// </summary>
    public static bool CanIssue(CraftTaskSpec spec) =>
        spec != null && (spec.ConditionCount < 2 ||
            (spec.ConditionCount == 2 && spec.TargetIndex >= 0 &&
                ((spec.ConditionKey ?? "").Split('+')).Contains("type")));

    /// <summary>
    /// Keeps only the richest variants that fit the request. Example: requested 2 with issuable
    /// counts {0, 1, 1} returns the two specs with one condition; an empty pool returns an empty
    /// array.
    /// </summary>
    public static IEnumerable<CraftTaskSpec> VariantsForSlot(IEnumerable<CraftTaskSpec> candidates, int requested)
    {
        var pool = candidates.Where(s => CanIssue(s) && s.ConditionWeight > 0d &&
            s.ConditionCount <= requested).ToArray();
        if (pool.Length == 0)
            return Array.Empty<CraftTaskSpec>();
        var highest = pool.Max(s => s.ConditionCount);
        return pool.Where(s => s.ConditionCount == highest);
    }

    /// <summary>
    /// Specs without a template keep wanted. Otherwise the cap is 2 if the template has a "type"
    /// rule, else 1, or 0 for a template with no rules.
    /// </summary>
    public static int MaxConditions(CraftTaskSpec s, int wanted)
    {
        var template = TemplateOf(s);
        if (template == null)
            return wanted;
        return Math.Min(wanted, template.Rules.Any(r => r.Id == "type") ? 2 : Math.Min(1, template.Rules.Length));
    }

    /// <summary>
    /// The result is at least 1. Under ceiling, 2.3 gives 3 and 0.2 gives 1; under "round", 2.5
    /// gives 3.
    /// </summary>
    public static int RoundQuota(double value) => Math.Max(1, (int)(Rounding == "floor" ? Math.Floor(value) :
        Rounding == "round" ? Math.Floor(value + 0.5) : Math.Ceiling(value)));

    /// <summary>
    /// Keyed by the level being worked toward. Example: completedLevel 3 means level 4, so slot 0
    /// gets two conditions and every other slot none. From level 7 onward, slots 0 and 1 get two
    /// and later slots one.
    /// </summary>
    public static int ConditionsFor(int completedLevel, int slot) => (completedLevel + 1) switch
    {
        1 => 0,
        2 => 1,
        3 => 2,
        4 => slot == 0 ? 2 : 0,
        5 => slot == 0 ? 2 : 1,
        6 => 2,
        _ => slot >= 2 ? 1 : 2
    };

    /// <summary>
    /// Yields the empty set, each single rule, then "type" paired with each other rule. Example:
    /// rules {type, rain, life} give [], [type], [rain], [life], [type, rain], [type, life]. No
    /// pair lacks "type", so no combination exceeds two rules.
    /// </summary>
    private static IEnumerable<Rule[]> Combinations(Rule[] rules)
    {
        yield return Array.Empty<Rule>();
        foreach (var rule in rules)
            yield return new[] { rule };
        var type = rules.FirstOrDefault(r => r.Id == "type");
        if (type != null)
            foreach (var rule in rules.Where(r => r.Id != "type"))
                yield return new[] { type, rule };
    }

    /// <summary>
    /// The flag is raised before Register runs, so Ensure does not retry a registration that threw.
    /// </summary>
    public static void Ensure()
    {
        if (registered)
            return;
        registered = true;
        Register();
    }

    public static void Register()
    {
        // Average reward per "profession:action" across catalogued tasks that already have quests,
        // rounded. A composed quest takes it, or 120 when its pair has no such tasks.
        var average = CraftTaskCatalog.All.Values.Where(s => CraftProgressionCatalog.Quests.ContainsKey(s.Id))
            .GroupBy(s => s.Profession + ":" + s.Action)
            .ToDictionary(g => g.Key, g => (int)Math.Round(g.Average(s => CraftProgressionCatalog.Quests[s.Id].Reward)));
        foreach (var t in Templates.Values)
            foreach (var combo in Combinations(t.Rules))
            {
                // Combinations containing "type" produce one spec per target index; all others
                // produce a single spec with -1, meaning any target.
                var selected = combo.Any(r => r.Id == "type") ? Enumerable.Range(0, t.Targets.Length).ToArray() : new[] { -1 };
                foreach (var index in selected)
                {
                // Sorting rule ids ordinally makes the id independent of rule order. Example:
                // template "t", combo [type, rain], target label "Iron Ore" gives
                // "composed:t:rain+type:Iron%20Ore"; the empty combo gives "composed:t::any".
                var id = "composed:" + t.Id + ":" + string.Join("+", combo.Select(r => r.Id).OrderBy(s => s, StringComparer.Ordinal)) +
                    ":" + (index < 0 ? "any" : Uri.EscapeDataString(t.Targets[index].Label));
                // Facts are the template's facts plus the combo's rule ids, leaving out "life" and
                // "type" and renaming "shore" to "coast". CanComplete then reads "rain" from this
                // array.
                var facts = t.Facts.Concat(combo.Where(r => r.Id != "life" && r.Id != "type").Select(r => r.Id == "shore" ? "coast" : r.Id)).ToArray();
                var created = new CraftTaskSpec
                {
                    Id = id,
                    Profession = t.Profession,
                    Action = t.Action,
                    Count = t.Base,
                    ConditionCount = combo.Length,
                    Multiplier = combo.Aggregate(1d, (v, r) => v * r.Multiplier),
                    ConditionWeight = combo.Aggregate(1d, (v, r) => v * r.Weight),
                    ConditionKey = string.Join("+", combo.Select(r => r.Id).OrderBy(s => s, StringComparer.Ordinal)),
                    ComposerTemplate = t.Id,
                    TargetIndex = index,
                    Facts = facts,
                    Reset = combo.Any(r => r.Id == "life") ? new[] { "death" } : Array.Empty<string>(),
                    Unique = new[]{"chest","hunt","slaughter","tame","adult","place-building","new-light-fuel","find-deposit","find-dungeon"}.Contains(t.Action),
                    English = t.English,
                    HudText = t.English,
                    ProgressUnit = EnglishUnit(t.Action)
                };
                // Never issue work that cannot be completed.
                if (!CanComplete(created, t))
                    continue;
                // Assignment by id replaces an existing entry with the same id, so a repeated
                // Register overwrites instead of duplicating.
                CraftTaskCatalog.All[id] = created;
                var current = CraftProgressionCatalog.Quests;
                // A quest's boss stage comes from its chosen target; any-target quests use stage
                // 0.
                current[id] = new CraftProgressionModel.Quest(id, t.Profession, t.Id,
                    average.TryGetValue(t.Profession + ":" + t.Action, out var reward) ? reward : 120,
                    index < 0 ? 0 : t.Targets[index].Boss, 1d);
                }
            }
    }

    /// <summary>
    /// Movement actions are measured in "m"; actions not listed default to "actions".
    /// </summary>
    private static string EnglishUnit(string action)
    {
        if (new[]{ "walk", "sail", "swim", "bed-return" }.Contains(action)) return "m";
        if (action == "airtime") return "seconds";
        if (action == "repair-ocean") return "durability";
        if (action == "night-away") return "nights";
        return "actions";
    }

    /// <summary>
    /// Looked up by a spec's ComposerTemplate in TemplateOf, and iterated by Register and
    /// FirstStage.
    /// </summary>
    public static readonly Dictionary<string, Template> Templates;

    /// <summary>
    /// Memo for RecipeTargetExists keyed "templateId#targetIndex". It is cleared when the recipe
    /// database instance, CraftEquipment.Revision or the recipe count changes; the -1 starting
    /// values force a reset on first use.
    /// </summary>
    private static readonly Dictionary<string, bool> recipeTargets = new();
    private static ObjectDB recipeTargetsDb;
    private static int recipeTargetsRevision = -1, recipeTargetsCount = -1;
    /// <summary>Display names for catalogued targets, resolved through the game's own $token tables (never a hand-written word).</summary>
    private static readonly Dictionary<string, string> gameNames = new();
    private static readonly HashSet<string> slavic = new() { "Iron","Silver","Copper","Black","Coal","Bronze","Flametal","Obsidian","Honey" };

    /// <summary>The lowest boss stage among this profession's enabled templates, or 0.</summary>
    public static int FirstStage(string profession)
    {
        // int.MaxValue marks that no enabled template of the profession was found, which the
        // method reports as 0. A template without targets counts as stage 0.
        var first = int.MaxValue;
        foreach (var t in Templates.Values)
            if (t.Enabled && t.Profession == profession)
            {
                var min = t.Targets.Length == 0 ? 0 : t.Targets.Min(x => x.Boss);
                if (min < first)
                    first = min;
            }
        return first == int.MaxValue ? 0 : first;
    }

    public static Template TemplateOf(CraftTaskSpec s) =>
        s != null && s.ComposerTemplate != null && Templates.TryGetValue(s.ComposerTemplate, out var t) ? t : null;

    /// <summary>False for a Mountain target that cannot be answered: by swimming, or by walking, airtime or map reveal in rain.</summary>
    public static bool CanComplete(CraftTaskSpec s, Template t = null)
    {
        // Specs with no template, or with no chosen target, count as completable. Example: a
        // Mountain target with action "walk" and a "rain" fact returns false.
        t = t ?? TemplateOf(s);
        if (t == null || s.TargetIndex < 0)
            return true;
        return !t.Targets[s.TargetIndex].Is("Mountain") || (t.Action != "swim" && (!new[]{ "walk", "airtime", "map-reveal" }.Contains(t.Action) || !s.Facts.Contains("rain")));
    }

    /// <summary>Whether this template is a ladder: the same work ranked across more than one boss.</summary>
    private static bool Ladder(Template t) => t.Targets.Select(x => x.Boss).Distinct().Count() > 1;

    /// <summary>Targets answering to this issuance: the chosen one or, on a ladder, every target of its boss or a later one.</summary>
    public static IEnumerable<Target> Pool(Template t, int ti)
    {
        // A negative index answers to every target. Example: on a ladder with bosses 1, 2 and 3,
        // choosing a boss-2 target pools the boss-2 and boss-3 targets.
        if (ti < 0)
            return t.Targets;
        var chosen = t.Targets[ti];
        return Ladder(t) ? t.Targets.Where(x => x.Boss >= chosen.Boss) : new[] { chosen };
    }

    /// <summary>Whether another target of the same or a later boss also answers this issuance.</summary>
    public static bool OrHigher(Template t, int ti) =>
        ti >= 0 && Ladder(t) && t.Targets.Any(x => !ReferenceEquals(x, t.Targets[ti]) && x.Boss >= t.Targets[ti].Boss);

    public static bool Matches(CraftTaskSpec s, CraftWork e) => Matches(s, e, CraftWorkRuntime.BossStage);
    public static bool Matches(CraftTaskSpec s, CraftWork e, int bossStage)
    {
        // Checks run in order: specs without a template match everything and disabled templates
        // match nothing. Several target-free actions then match any work before target pools are
        // consulted.
        var t = TemplateOf(s);
        if (t == null) return true;                         // ordinary rows
        if (!t.Enabled) return false;
        if (s.TargetIndex < 0 && (t.Action.StartsWith("craft-") || t.Action.StartsWith("upgrade-") || new[]{"smith-mountain-2","smith-sea-2","armorer-mountain-1","armorer-sea-1"}.Contains(t.Id))) return true; // target-free gear count
        var any = s.TargetIndex < 0;
        if (any && t.Action == "fell") return true;       // fell a tree
        if (any && t.Action == "sail") return true;
        if (any && t.Action == "dungeon-kill") return true;
        // A template with no targets matches any work. Otherwise a pool target must match the
        // subject, or a fact's text after the "material:" (9 characters) or "kind:" (5 characters)
        // prefix; mead bases and PT_Oil subjects have their own tests.
        return t.Targets.Length == 0 || Pool(t, s.TargetIndex).Any(target =>
            t.Action == "mead-base" && BrewAlias(target, e.Subject) ||
            t.Action == "oil" && e.Subject.StartsWith("PT_Oil", StringComparison.OrdinalIgnoreCase) ||
            target.Is(e.Subject) || e.Facts.Any(f => f.StartsWith("material:") && target.Is(f.Substring(9))) ||
            e.Facts.Any(f => f.StartsWith("kind:") && target.Is(f.Substring(5))));
    }

    private static int Stage(string profession)
    {
        // Takes the higher of the profession level and the openings earned by completed quests;
        // with no current progress the stage is 0.
        var craft = Progress.Current?.Craft;
        return craft == null ? 0 : Math.Max(craft.ProfessionLevel(profession), CraftProgressionModel.Openings(craft.Quests.CompletedOf(profession)));
    }

    /// <summary>True when the live world can actually let the player answer a template's target: boss tier, existing item, recipe or visited biome.</summary>
    public static bool Accessible(CraftTaskSpec s, Player p)
    {
        var t = TemplateOf(s);
        if (t == null) return false;
        if (!t.Enabled || p == null || ObjectDB.instance == null) return false;
        // Sacrifice counts only in its biome or once that biome has been visited.
        if (new[]{"wind-sacrifice","sea-sacrifice"}.Contains(t.Action))
        {
            var b = t.Action == "wind-sacrifice" ? "Mountain" : "Ocean";
            // Outside the required biome, the work counter "composer.visited.<biome>" must equal
            // 1.
            if (p.GetCurrentBiome().ToString() != b && Progress.Current?.Craft.Work.Get("composer.visited." + b) != 1) return false;
        }
        if (t.Action == "repair-ocean" && Stage(t.Profession) < 1) return false;
        if (t.Action == "thread" && CraftWorkRuntime.BossStage < 4) return false;
        if (t.Action == "smelt" && CraftWorkRuntime.BossStage < 1) return false;
        // A concrete target must be within the current boss stage and exist in the game. An
        // any-target spec needs at least one target that meets both.
        if (t.Targets.Length != 0 && s.TargetIndex >= 0)
        {
            var x = t.Targets[s.TargetIndex];
            if (x.Boss > CraftWorkRuntime.BossStage) return false;
            return TargetExists(x, t.Action) && RecipeTargetExists(t, s.TargetIndex);
        }
        return (t.Targets.Length == 0 || t.Targets.Any(x => x.Boss <= CraftWorkRuntime.BossStage && TargetExists(x, t.Action))) && RecipeTargetExists(t, s.TargetIndex);
    }

    /// <summary>Whether this template counts crafted or upgraded gear.</summary>
    private static bool IngredientTemplate(Template t) =>
        t.Action.StartsWith("craft-") || t.Action.StartsWith("upgrade-") ||
        new[]{"smith-mountain-2","smith-sea-2","armorer-mountain-1","armorer-sea-1"}.Contains(t.Id);

    /// <summary>Whether an enabled recipe answers this template and target; cached per recipe database, equipment revision and recipe count.</summary>
    private static bool RecipeTargetExists(Template t, int targetIndex)
    {
        // Templates that do not count gear, and calls made before the recipe database exists, are
        // treated as answerable.
        if (!IngredientTemplate(t) || ObjectDB.instance == null) return true;
        var db = ObjectDB.instance;
        if (!ReferenceEquals(recipeTargetsDb, db) || recipeTargetsRevision != CraftEquipment.Revision ||
            recipeTargetsCount != db.m_recipes.Count)
        {
            recipeTargets.Clear();
            recipeTargetsDb = db;
            recipeTargetsRevision = CraftEquipment.Revision;
            recipeTargetsCount = db.m_recipes.Count;
        }
        var key = t.Id + "#" + targetIndex;
        if (recipeTargets.TryGetValue(key, out var cached))
            return cached;
        // The four named template ids are probed as "craft-gear" with the same profession and
        // targets, so RecipeMatches applies its gear rules to them.
        var rule = !t.Action.StartsWith("craft-") && !t.Action.StartsWith("upgrade-") ? new CraftQuestComposer.Template { Action = "craft-gear", Profession = t.Profession, Targets = t.Targets } : t;
        // RecipeMatches reads only TargetIndex from the spec (through Pool), so a probe carrying
        // just the index is enough.
        var probe = new CraftTaskSpec { TargetIndex = targetIndex };
        var result = db.m_recipes.Any(r => r != null && r.m_enabled && r.m_item != null &&
            CraftQuestComposer.RecipeMatches(rule, probe, r));
        recipeTargets[key] = result;
        return result;
    }

    /// <summary>Whether the target exists in this game as an item or prefab; place and activity work always does.</summary>
    private static bool TargetExists(Target x, string action)
    {
        // Oil counts as present when any item's name starts with "PT_Oil".
        if (action == "oil")
            return ObjectDB.instance.m_items.Any(i => i != null && i.name.StartsWith("PT_Oil", StringComparison.Ordinal));
        if (new[]{ "walk", "swim", "airtime", "map-reveal", "find-deposit", "find-dungeon", "chest", "dungeon-kill",
            "mine", "fell", "plant-crop", "seed-crop", "crop", "tree-plant", "place-building", "own-tool-used" }.Contains(action))
            return true;
        // Any other action needs one of the target's aliases to resolve as an item prefab or a
        // scene prefab.
        return x.Aliases.Any(a => ObjectDB.instance.GetItemPrefab(a) != null || ZNetScene.instance?.GetPrefab(a) != null);
    }

    /// <summary>Live recipe matching: a recipe of this profession's equipment whose ingredients include a pool target.</summary>
    public static bool RecipeMatches(Template t, CraftTaskSpec s, Recipe r)
    {
        var result = Utils.GetPrefabName(r.m_item.gameObject);
        if (t.Action == "oil") return result.StartsWith("PT_Oil");
        if (t.Action == "mead-base") return (result.StartsWith("MeadBase") || result == "BarleyWineBase") && BrewTarget(t, s, result);
        // Upgrade work needs an item whose maximum quality is above 1, since an item stuck at
        // quality 1 cannot be upgraded.
        if (t.Action.StartsWith("upgrade-") && r.m_item.m_itemData.m_shared.m_maxQuality <= 1)
            return false;
        if (!CraftEquipment.Has(r, t.Profession)) return false;
        if (s.TargetIndex < 0) return true;
        var pool = Pool(t, s.TargetIndex).ToArray();
        // With a chosen target, at least one ingredient of the recipe must be named by a target in
        // its pool.
        return r.m_resources.Any(q => q?.m_resItem != null && pool.Any(x => x.Is(q.m_resItem.name)));
    }

    /// <summary>Live finding matching, including all targets of the issuance's pool.</summary>
    public static bool AcceptsItem(Template t, CraftTaskSpec s, ItemDrop.ItemData i)
    {
        if (i?.m_dropPrefab == null) return false;
        // These four templates accept an item only when its recipe passes RecipeMatches as
        // "craft-gear".
        if (t.Id.Contains("smith-mountain-2") || t.Id.Contains("smith-sea-2") || t.Id.Contains("armorer-mountain-1") || t.Id.Contains("armorer-sea-1"))
        {
            var recipe = ObjectDB.instance.GetRecipe(i);
            if (recipe == null) return false;
            var quest = new CraftQuestComposer.Template { Action = "craft-gear", Profession = t.Profession, Targets = t.Targets };
            return RecipeMatches(quest, s, recipe);
        }
        if (t.Profession == "beekeeper") return i.m_dropPrefab.name == "Honey";
        if (t.Targets.Length == 0) return false;
        // An any-target spec accepts targets up to the current boss stage; a chosen target uses
        // its ladder pool.
        var pool = s.TargetIndex >= 0 ? Pool(t, s.TargetIndex) : t.Targets.Where(x => x.Boss <= CraftWorkRuntime.BossStage);
        return pool.Any(x => x.Is(i.m_dropPrefab.name));
    }

    /// <summary>Mead recipes name their base with a MeadBase prefix and barley wine has its own base; either may carry the catalogue's alias.</summary>
    private static bool BrewAlias(Target target, string baseName) => target.Aliases.Any(a => a.Replace("Mead", "MeadBase") == baseName || baseName == "MeadBase" + a || a == "BarleyWine" && baseName == "BarleyWineBase");
    /// <summary>Whether the brewed base answers one of this issuance's targets.</summary>
    private static bool BrewTarget(Template t, CraftTaskSpec s, string baseName)
    {
        // Uses the same pool rule as AcceptsItem before comparing aliases with the brewed base
        // name.
        var pool = s.TargetIndex >= 0 ? Pool(t, s.TargetIndex) : t.Targets.Where(x => x.Boss <= CraftWorkRuntime.BossStage);
        return pool.Any(x => BrewAlias(x, baseName));
    }

    /// <summary>Resolve a catalogued target to the name it has in this game, walking its aliases as item names,
    /// creatures and pieces, biomes last. Returns null when none resolves, so an unknown kind keeps its own English.</summary>
    private static string GameName(Target t)
    {
        // Walks aliases in order, returning the first that localizes. A cached null marks an alias
        // already known not to resolve, so it is skipped.
        if (t?.Aliases == null || Localization.instance == null) return null;
        foreach (var alias in t.Aliases)
        {
            if (string.IsNullOrEmpty(alias)) continue;
            if (gameNames.TryGetValue(alias, out var cached))
            {
                if (cached != null) return cached;
                continue;
            }
            string game = null;
            var mat = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(alias) : null;
            if (mat != null) game = mat.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(game) && ZNetScene.instance != null)
            {
                var pre = ZNetScene.instance.GetPrefab(alias);
                if (pre != null)
                {
                    var c = pre.GetComponent<Character>();
                    var p = pre.GetComponent<Piece>();
                    game = c != null ? c.m_name : p != null ? p.m_name : null;
                }
            }
            // A biome alias, parsed case-insensitively, becomes the token "$biome_" plus its
            // lowercase name.
            if (string.IsNullOrEmpty(game) && Enum.TryParse<Heightmap.Biome>(alias, true, out var biome) && biome != Heightmap.Biome.None)
                game = "$biome_" + biome.ToString().ToLowerInvariant();
            var text = !string.IsNullOrEmpty(game) && game.StartsWith("$") ? Localization.instance.Localize(game) : null;
            // A result equal to the token, empty, or starting with "[" is treated as unresolved,
            // so the next alias is tried.
            if (text == game || string.IsNullOrEmpty(text) || text.StartsWith("[")) text = null;
            // Cache only once the game's own data is loaded: resolved too early it would be remembered wrongly.
            if (ObjectDB.instance != null && ZNetScene.instance != null) gameNames[alias] = text;
            if (text != null) return text;
        }
        return null;
    }

    /// <summary>
    /// Returns null for specs without a composer template or without a chosen target.
    /// </summary>
    public static string TargetLabel(CraftTaskSpec spec)
    {
        var template = TemplateOf(spec);
        if (template == null || spec.TargetIndex < 0)
            return null;
        var target = template.Targets[spec.TargetIndex];
        // The player's own words where the game has them; a target with no reachable $token keeps our hand-written key.
        return GameName(target) ?? L.Id("craft.composer.target." + template.Id + "." + spec.TargetIndex, target.English);
    }
}
