using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;
using HarmonyLib;
using Splatform;
using PassiveTree;
using PassiveTree.Content;
using PassiveTree.Loot;
using PassiveTree.Encounters;

namespace Selnotix.Api;

/// <summary>
/// Crafting is a read-only view of the current character's crafting progress. Without a character,
/// TotalXp reads 0 and HasNode reads false, never throwing.
/// </summary>
public static class Crafting {
    public static IReadOnlyList<string> Professions => PassiveTree.CraftProfessionRates.Ids;
    public static double TotalXp => PassiveTree.Progress.Current?.Craft?.TotalXp ?? 0;
    public static bool HasNode(string nodeId) => PassiveTree.Progress.Current?.Craft?.Taken?.Contains(nodeId) ?? false;
}

/// <summary>
/// What this character has become: the chosen path, the ascendancy and the
/// mastery choices taken.
/// </summary>
public static class Build {
    /// <summary>Which path is taken.</summary>
    public static string Path => PassiveTree.TreePaths.Chosen?.Key;

    /// <summary>The name the path is shown under.</summary>
    public static string PathTitle => PassiveTree.TreePaths.Chosen?.Shown ?? "";

    /// <summary>The ascendancy, or null when there is none.</summary>
    public static string AscendancyClass => PassiveTree.Subclasses.Active?.Key;

    /// <summary>
    /// The choices taken for each mastery group, by group. Empty without a character.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyCollection<string>> Masteries
    {
        get
        {
            // Progress is read once, so every group comes from the same character even if it
            // changes during the loop.
            var p = PassiveTree.Progress.Current;
            var o = new Dictionary<string, IReadOnlyCollection<string>>();
            if (p == null) return o;
            // Each group's choices are copied into a new list, so a caller holding the dictionary
            // cannot change the build through it.
            foreach (var kv in PassiveTree.Masteries.Taken(p.Allocated, p.Choices))
                o[kv.Key] = kv.Value.ToList();
            return o;
        }
    }
}

/// <summary>
/// Skill levelling. Changes how skills are gained rather than what they
/// do, so only someone with a reason to care about it has to.
/// </summary>
public static class SkillFreeze {
    /// <summary>True when vanilla skill levelling is disabled.</summary>
    public static bool Frozen => Plugin.DisableVanillaSkills?.Value ?? false;

    /// <summary>
    /// Exempts a skill from the freeze. A vanilla skill cannot be exempted, and
    /// false comes back for it.
    /// </summary>
    public static bool Exempt(Skills.SkillType skill)
    {
        // Vanilla skills stay under the freeze, so they are refused before anything is recorded.
        if (XpSources.Vanilla(skill)) return false;
        exempt.Add(skill);
        return true;
    }

    /// <summary>True when this skill has been exempted.</summary>
    public static bool IsExempt(Skills.SkillType skill) => exempt.Contains(skill);

    /// <summary>
    /// Exemptions only ever grow: nothing here removes one, and adding the same skill twice keeps a
    /// single entry.
    /// </summary>
    static readonly HashSet<Skills.SkillType> exempt = new HashSet<Skills.SkillType>();
}

/// <summary>One monster rarity modifier, by the id a mod refers to it as.</summary>
public sealed class ModifierInfo {
    /// <summary>The id Creatures.ModifiersOf reports.</summary>
    public string Id { get; internal set; }
    /// <summary>The rarity modifier's name.</summary>
    public string Title { get; internal set; }
    /// <summary>What the modifier does, in sentences.</summary>
    public string About { get; internal set; }
}

public static class Creatures {
    /// <summary>
    /// A null creature reads as Common, never as an error. Otherwise the rarity comes from a cast
    /// of the tree's own value onto Rarity, so the two enums must keep matching values.
    /// </summary>
    public static Rarity RarityOf(Character c) => c == null ? Rarity.Common : (Rarity)PassiveTree.CreatureRarity.Of(c);
    /// <summary>
    /// Stars are the level minus one, floored at zero. A level 3 creature has 2 stars, and level 1
    /// or below has 0.
    /// </summary>
    public static int Stars(Character c) => c == null ? 0 : Mathf.Max(0, c.GetLevel() - 1);

    // The rarity modifiers on a creature, by id, in the order the game assigned
    // them. Empty when there are none.
    public static IReadOnlyList<string> ModifiersOf(Character c)
    {
        var o = new List<string>();
        if (c == null) return o;
        // Modifiers without an id are skipped, so the list can be shorter than the set on the
        // creature.
        foreach (var mod in PassiveTree.RarityMods.Each(PassiveTree.RarityMods.On(c)))
        {
            var id = PassiveTree.RarityMods.IdOf(mod);
            if (id != null) o.Add(id);
        }
        return o;
    }

    // Every rarity modifier a monster can roll, with its name and description.
    public static IReadOnlyList<ModifierInfo> Modifiers =>
        PassiveTree.RarityMods.All().Select(m => new ModifierInfo { Id = m.Id, Title = m.Name, About = m.About }).ToList();

    // The creature's level as the level system gives it; 0 without a creature.
    public static int Level(Character c) => c == null ? 0 : PassiveTree.CreatureLevels.Of(c);

    // The level monsters of this biome are given.
    public static int BiomeLevel(Heightmap.Biome biome) => PassiveTree.BiomeLevels.Of(biome);

    // True when the creature is a point-of-view boss.
    public static bool IsPovBoss(Character c) => c != null && PassiveTree.MonolithBoss.Of(c) != null;

    // How much harder the creature hits, a multiplier on damage it deals, from
    // the difficulty. 1 without a creature.
    public static float DamageFactor(Character c) => c == null ? 1f : PassiveTree.EnemyDifficulty.DamageFactor(c);

    /// <summary>
    /// Leaves a named prefab's creatures to the mod that owns them.
    /// </summary>
    public static void LeaveAlone(string prefab, string owner)
    {
        // A null or empty prefab is ignored. A null owner is stored as an empty string, so
        // LeftAloneBy can tell "registered by no one named" apart from "not registered".
        if (string.IsNullOrEmpty(prefab)) return;
        leftAlone[prefab] = owner ?? "";
        Plugin.Log?.LogInfo($"[API] creatures {prefab} are left to {owner}");
    }

    /// <summary>
    /// Turns a named prefab into a beast. With saddle (the default) it gets a
    /// seat at the given offsets; saddle = false takes the seat away. A prefab
    /// that is missing or cannot be a beast refuses, and false comes back. A
    /// request made before the prefabs exist is applied when the scene loads.
    /// </summary>
    public static bool MakeBeast(string prefab, bool saddle = true,
        float seatUp = 0f, float seatBack = 0f)
    {
        if (string.IsNullOrEmpty(prefab)) return false;
        // The request is stored before it is applied, so a later scene load applies it again even
        // when it fails now. A repeated call for a prefab replaces the earlier request.
        beasts[prefab] = (saddle, seatUp, seatBack);
        var scene = ZNetScene.instance;
        // With no scene yet, true comes back at once, since the request is only applied later from
        // the Awake patch.
        return scene == null || ApplyBeast(scene, prefab, beasts[prefab]);
    }

    // Test support: forgets a requested beast, so a test sees its own.
    internal static void ForgetBeastForTest(string prefab) => beasts.Remove(prefab ?? "");

    // Applies every requested beast, once the prefabs exist.
    internal static void ApplyBeasts(ZNetScene scene)
    {
        // Every request is applied again on each scene load. A failure is logged and does not stop
        // the loop.
        foreach (var kv in beasts) ApplyBeast(scene, kv.Key, kv.Value);
    }

    static bool ApplyBeast(ZNetScene scene, string prefab, (bool saddle, float up, float back) how)
    {
        try
        {
            // GetPrefab is tried first. The prefab list is then searched by name, which covers a
            // prefab that is in the list but not found by the lookup.
            var g = scene.GetPrefab(prefab);
            if (g == null && scene.m_prefabs != null)
                g = scene.m_prefabs.Find(p => p != null && p.name == prefab);
            if (g == null)
            {
                Plugin.Log?.LogWarning($"[API] MakeBeast: no prefab {prefab}");
                return false;
            }
            // The prefab is converted before its saddle is set, so a prefab that cannot be a beast
            // is never given a seat.
            if (PassiveTree.CraftBeast.Convert(scene, g)
                == PassiveTree.CraftBeast.Made.No)
            {
                Plugin.Log?.LogWarning($"[API] MakeBeast: {prefab} cannot be a beast (boss, player or no AI PoV drives)");
                return false;
            }
            if (how.saddle)
            {
                // The seat list and the prefab are kept in step, so a later saddle = false call
                // removes both.
                PassiveTree.CraftSaddle.NoSeat.Remove(prefab);
                PassiveTree.CraftSaddle.Give(scene, g, how.up, how.back);
            }
            else
            {
                PassiveTree.CraftSaddle.NoSeat.Add(prefab);
                PassiveTree.CraftSaddle.Take(g);
            }
            return true;
        }
        catch (Exception e) { Plugin.Log?.LogWarning($"[API] MakeBeast {prefab}: {e.Message}"); return false; }
    }

    // Which mod is keeping a prefab for itself, as registered through
    // LeaveAlone; null when none is.
    public static string LeftAloneBy(string prefab) =>
        prefab != null && leftAlone.TryGetValue(prefab, out var owner) ? owner : null;

    // Whether a creature is left to its owning mod: one prefab lookup, none
    // against an empty map.
    internal static bool IsLeftAlone(Character c) =>
        c != null && leftAlone.Count > 0 && leftAlone.ContainsKey(Utils.GetPrefabName(c.gameObject));

    // The prefabs a mod has taken over, with the mod that owns each: see
    // LeaveAlone. Empty until one is registered.
    static readonly Dictionary<string, string> leftAlone =
        new Dictionary<string, string>(StringComparer.Ordinal);

    // Each MakeBeast request: saddle, the seat where the prefab has none.
    static readonly Dictionary<string, (bool saddle, float up, float back)> beasts =
        new Dictionary<string, (bool, float, float)>(StringComparer.Ordinal);

    // One pass per scene load: applies every beast requested so far.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class BeastsOnScene {
        /// <summary>
        /// Low priority runs this after other Awake postfixes, so prefabs other mods register there
        /// already exist.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ZNetScene __instance) => ApplyBeasts(__instance);
    }
}

/// <summary>
/// A read-only view of the difficulty settings now in effect.
/// </summary>
public static class Difficulty {
    /// <summary>The chosen difficulty preset, 0 when none is chosen.</summary>
    public static int Preset => PassiveTree.DifficultyPreset.Chosen?.Value ?? 0;
    /// <summary>The difficulty preset's name as the UI writes it.</summary>
    public static string PresetTitle => PassiveTree.DifficultyPreset.Name(Preset);

    // The vanilla combat difficulty setting currently in effect.
    public static int VanillaCombat => PassiveTree.VanillaCombat.Current;

    // What this monster's numbers are multiplied by.
    public static float MonsterPower(Character c) => PassiveTree.MonsterPower.Of(c);
}

/// <summary>
/// Events are raised from Tick, not where the change happens, so listeners always hear of changes
/// on the thread that calls Tick.
/// </summary>
public static class Events {
    // Fires once per character load, when the character's progress is first seen.
    public static event Action<Player> CharacterLoaded;

    // Fires when the character's level goes up, with the new level.
    public static event Action<int> LevelUp;

    // Fires for each node as it is added to the build.
    public static event Action<string> NodeTaken;

    // Fires for each node as it is taken off the build.
    public static event Action<string> NodeRemoved;

    // Fires whenever the build changes.
    public static event Action StatsChanged;

    // Fires with the drops that were rolled, when there are any.
    public static event Action<IReadOnlyList<ItemDrop.ItemData>> LootRolled;

    // Fires when the chosen ascendancy changes. Not at the first one seen.
    public static event Action<string> ClassChanged;

    // Fires once when a hall run ends: true when it was won.
    public static event Action<bool> HallsEnded;

    /// <summary>
    /// A null event, one with no listeners, does nothing.
    /// </summary>
    static void Raise<T>(Action<T> e, T arg, string name)
    {
        // One mod's bug is not allowed to end the notice for the rest.
        try { e?.Invoke(arg); } catch (Exception ex) { Plugin.Log?.LogWarning($"[API] a {name} listener threw: {ex.Message}"); }
    }

    // The hall run's status values for a win and a loss.
    const int RunWon = 4;
    /// <summary>
    /// These must match the status values the hall run reports.
    /// </summary>
    const int RunLost = 5;

    // Used by Tick's watcher.
    static string classWas;
    /// <summary>
    /// The id of the last run reported, so a run that stays at won or lost is announced only once.
    /// </summary>
    static string runEnded;
    // Whether the character's class has been seen at all, so that the first
    // one the character gets is not announced.
    static bool classSeen;
    /// <summary>
    /// The progress object whose Changed event is subscribed. It is kept so the handler can be
    /// unsubscribed when the character changes.
    /// </summary>
    static PassiveTree.Progress watched;
    static bool dirty;
    static int level = -1;
    static readonly HashSet<string> nodes = new HashSet<string>();
    static void Mark() => dirty = true;

    // Raises the events above when the class, the hall run or the build changed.
    internal static void Tick() {
        // The first class seen, null included, only sets the baseline. Later changes, including
        // back to null, fire ClassChanged.
        var cur = Subclasses.Active?.Key;
        if (cur != classWas || !classSeen)
        {
            bool early = !classSeen;
            classSeen = true; classWas = cur;
            if (!early) Raise(ClassChanged, cur, "ClassChanged");
        }
        // The hall's running state is read on the same watcher as the build's.
        var m = Halls.Current;
        if (m != null) {
            var k = m.RunId; var s = m.Status;
            // A run with an empty id is never reported.
            if (k.Length > 0 && k != runEnded && (s == RunWon || s == RunLost)) {
                runEnded = k;
                Raise(HallsEnded, s == RunWon, "HallsEnded");
            }
        }
        var pr = PassiveTree.Progress.Current;
        if (pr != watched)
        {
            // The old character is unsubscribed first, so its late changes cannot mark the new one
            // dirty.
            if (watched != null) watched.Changed -= Mark;
            watched = pr; nodes.Clear(); level = -1;
            // Clearing the node set and level before the null check means switching to no
            // character leaves nothing stale behind.
            if (pr == null) return;
            pr.Changed += Mark;
            // Nodes held at load are recorded silently, so loading a character fires no NodeTaken
            // for them.
            foreach (var a in pr.Allocated) nodes.Add(a);
            level = pr.Level;
            Raise(CharacterLoaded, Player.m_localPlayer, "CharacterLoaded");
            return;
        }
        // Changes are batched: any number of Changed notices between two ticks leads to one pass.
        if (pr == null || !dirty) return;
        dirty = false;
        // Level -1 means no baseline, so no LevelUp fires without one. A level going down only
        // resets the baseline.
        if (pr.Level > level && level >= 0) Raise(LevelUp, pr.Level, "LevelUp");
        level = pr.Level;
        foreach (var a in pr.Allocated)
            if (nodes.Add(a)) Raise(NodeTaken, a, "NodeTaken");
        // A copy is taken first, since nodes is changed inside the loop.
        foreach (var a in nodes.Where(n => !pr.Allocated.Contains(n)).ToList())
        {
            nodes.Remove(a);
            Raise(NodeRemoved, a, "NodeRemoved");
        }
        // StatsChanged fires once per batch of changes, after the node events.
        try { StatsChanged?.Invoke(); } catch (Exception e) { Plugin.Log?.LogWarning($"[API] a StatsChanged listener threw: {e.Message}"); }
    }

    [HarmonyPatch(typeof(LootDrops), nameof(LootDrops.Materialize))]
    static class Rolled
    {
        static void Postfix(List<ItemDrop.ItemData> __result)
        {
            // Empty rolls are not announced, and with no listener the list is left alone.
            if (__result == null || __result.Count == 0 || LootRolled == null) return;
            Raise(LootRolled, __result, "LootRolled");
        }
    }
}
