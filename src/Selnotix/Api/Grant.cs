/*
 * Lets other mods grant XP to the current player and read their progression: build, crafting,
 * creature rarity and levels, and difficulty. It also lets them register tameable creatures and
 * prefabs to leave alone, and subscribe to events. Almost every member reads Progress.Current and
 * returns a neutral value (false, 0, "", an empty collection or null) when no character is loaded.
 * Beast settings are kept in a static table and applied at once when a scene exists, and again by
 * a postfix on ZNetScene.Awake. Events are not raised where progress changes; each time Tick runs,
 * it compares the current progress with a remembered snapshot and raises what differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree;
using PassiveTree.Compat;

namespace Selnotix.Api {
    /// <summary>Lets another mod give a player progress toward what it has: their PassiveTree XP and their profession XP.</summary>
    public static class Grant {
        /// <summary>The most one call may give; the rest is ignored.</summary>
        public const float MaxPerCall = 5000f;

        /// <summary>
        /// Maps each XpKind to the fixed label passed to AddXp as its last argument. Combat and any
        /// unlisted value take the default label.
        /// </summary>
        static string Kind(XpKind k) { switch (k) { case XpKind.Kills: return "убийства"; case XpKind.Crafting: return "ремесло"; case XpKind.Gathering: return "сбор"; case XpKind.Mining: return "добыча"; case XpKind.Building: return "стройка"; case XpKind.Travel: return "дорога"; case XpKind.Map: return "карта"; default: return "бой"; } }

        /// <summary>Adds tree XP.</summary>
        /// <returns>True if it counted, false for no one to give it to.</returns>
        public static bool TreeXp(float amount, XpKind kind = XpKind.Combat, string source = null) {
            Progress p = Progress.Current;
            // !(amount > 0f) also rejects NaN, zero and negative amounts.
            if (p == null || !(amount > 0f)) return false;
            // These four kinds set the profession flag for AddXp; Kills, Travel, Map and Combat do
            // not.
            bool profession = kind == XpKind.Crafting || kind == XpKind.Gathering || kind == XpKind.Mining || kind == XpKind.Building;
            // Amounts above MaxPerCall are clipped, so 12000 grants 5000.
            p.AddXp(Mathf.Min(amount, MaxPerCall), source, false, null, profession, Kind(kind));
            return true;
        }

        /// <summary>Adds XP to one of the player's crafting professions.</summary>
        /// <returns>True if it counted, false for an unknown one or no one to give it to.</returns>
        public static bool ProfessionXp(string profession, double amount) {
            CraftProgress craft = Progress.Current?.Craft;
            // Profession ids not listed in Crafting.Professions are refused, and NaN fails the
            // positive check.
            if (craft == null || !(amount > 0) || !Crafting.Professions.Contains(profession)) return false;
            // Clipped to MaxPerCall in the same way as TreeXp.
            craft.AwardProfession(profession, Math.Min(amount, MaxPerCall), true);
            return true;
        }
    }

    /// <summary>Reads the crafting hub (professions and its labour tree) a player has to offer.</summary>
    public static class Crafting {
        /// <summary>The professions, by their save ids.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Professions => PassiveTree.CraftProfessionRates.Ids;

        /// <summary>The crafting XP a player has earned in all; 0 with no character loaded.</summary>
        public static double TotalXp => PassiveTree.Progress.Current?.Craft?.TotalXp ?? 0;

        /// <summary>Whether the player has taken a labour node of the crafting hub.</summary>
        public static bool HasNode(string nodeId) { return PassiveTree.Progress.Current?.Craft?.Taken?.Contains(nodeId) ?? false; }
    }

    /// <summary>Reads the build a player has picked on their passive tree: the path, the ascendancy class and every mastery carried in.</summary>
    public static class Build {
        /// <summary>The path's save key, null while none is picked.</summary>
        public static string Path => PassiveTree.TreePaths.Chosen?.Key;

        /// <summary>The path's shown name for this player's language, "" while none is picked.</summary>
        public static string PathTitle => PassiveTree.TreePaths.Chosen?.Shown ?? "";

        /// <summary>The ascendancy class id, null while the player has not picked one.</summary>
        public static string AscendancyClass => PassiveTree.Subclasses.Active?.Key;

        /// <summary>The chosen mastery ids per passive.</summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyCollection<string>> Masteries {
            // Builds a new dictionary on every read, with each set of mastery ids copied into a
            // list. Callers therefore cannot change the tree's own sets through the result, and
            // with no character it is empty.
            get {
                PassiveTree.Progress p = PassiveTree.Progress.Current;
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyCollection<string>> r = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyCollection<string>>();
                if (p == null) return r;
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.HashSet<string>> kv in PassiveTree.Masteries.Taken(p.Allocated, p.Choices))
                    r[kv.Key] = kv.Value.ToList();
                return r;
            }
        }
    }

    /// <summary>Whether the player's vanilla skills are being left out, and which skills are exempt.</summary>
    public static class SkillFreeze {
        /// <summary>The server's switch, read from its own config: on when the server excludes vanilla skills entirely.</summary>
        public static bool Frozen => PassiveTree.Plugin.DisableVanillaSkills?.Value ?? false;

        /// <summary>
        /// The set is static and lives for the process. No member here removes entries, and it is
        /// not tied to a character or a world.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<Skills.SkillType> exempt = new System.Collections.Generic.HashSet<Skills.SkillType>();

        /// <summary>Marks one vanilla skill as exempt.</summary>
        /// <returns>True for the skill that got it, false for a skill the vanilla XP sources already cover.</returns>
        public static bool Exempt(Skills.SkillType skill) {
            // Skills that the vanilla XP sources cover are refused and never stored. Calling again
            // for a skill already accepted still returns true, because HashSet.Add ignores
            // duplicates.
            if (PassiveTree.XpSources.Vanilla(skill)) return false;
            exempt.Add(skill);
            return true;
        }

        /// <summary>Whether a skill was made exempt by a call.</summary>
        public static bool IsExempt(Skills.SkillType skill) { return exempt.Contains(skill); }
    }

    /// <summary>One listed rarity modifier, what a server's config refers to it by.</summary>
    public sealed class ModifierInfo {
        /// <summary>The save id, for example <c>Reflecting</c>.</summary>
        public string Id { get; internal set; }
        /// <summary>The shown name, in the player's language.</summary>
        public string Title { get; internal set; }
        /// <summary>What it does.</summary>
        public string About { get; internal set; }
    }

    /// <summary>Reads a creature's PassiveTree level, rarity and modifiers to build your mod upon or to add quests based on rarity</summary>
    public static class Creatures {
        /// <summary>What a creature rolled when it spawned, <c>Rarity.Common</c> for one that did not.</summary>
        public static Rarity RarityOf(Character c) { return c == null ? Rarity.Common : (Rarity)PassiveTree.CreatureRarity.Of(c); }

        /// <summary>Its stars, its vanilla level minus one, 0 with nothing.</summary>
        public static int Stars(Character c) { return c == null ? 0 : Mathf.Max(0, c.GetLevel() - 1); }

        /// <summary>The save ids of the modifiers a creature rolled when it spawned; nothing on a common one.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> ModifiersOf(Character c) {
            System.Collections.Generic.List<string> r = new System.Collections.Generic.List<string>();
            if (c == null) return r;
            // Each mod whose IdOf is null is skipped, so the list can be shorter than what the
            // creature rolled.
            foreach (PassiveTree.RarityMods.Mod m in PassiveTree.RarityMods.Each(PassiveTree.RarityMods.On(c))) {
                string id = PassiveTree.RarityMods.IdOf(m);
                if (id != null) r.Add(id);
            }
            return r;
        }

        /// <summary>Every modifier there is, with what it does, for a page or a config line to point from.</summary>
        public static System.Collections.Generic.IReadOnlyList<ModifierInfo> Modifiers {
            // Creates new ModifierInfo objects on each read. Their setters are internal, so
            // outside callers get read-only values.
            get { return PassiveTree.RarityMods.All().Select(m => new ModifierInfo { Id = m.Id, Title = m.Name, About = m.About }).ToList(); }
        }

        /// <summary>Its computed PassiveTree level, 0 with nothing.</summary>
        public static int Level(Character c) { return c == null ? 0 : PassiveTree.CreatureLevels.Of(c); }

        /// <summary>The PassiveTree level a biome's creatures land at.</summary>
        public static int BiomeLevel(Heightmap.Biome biome) { return PassiveTree.BiomeLevels.Of(biome); }
        
        /// <summary>The level creatures spawn at in a biome right now.</summary>
        public static int BiomePlaceLevel(Heightmap.Biome biome) { return PassiveTree.BiomeLevels.Now(biome); }

        /// <summary>The biome a biome ascends to.</summary>
        public static Heightmap.Biome AscendedTo(Heightmap.Biome biome) { return PassiveTree.BiomeAscension.Target(biome); }

        /// <summary>Whether a creature is one of the mod's unique bosses.</summary>
        public static bool IsPovBoss(Character c) { return c != null && PassiveTree.MonolithBoss.Of(c) != null; }

        /// <summary>The factor this creature's hits are scaled by for the worlds' difficulty, 1 when it carries no scaling.</summary>
        public static float DamageFactor(Character c) { return c == null ? 1f : PassiveTree.EnemyDifficulty.DamageFactor(c); }

        /// <summary>Makes a creature tameable. <paramref name="saddle"/> also gives it a seat to ride. <paramref name="seatUp"/> and <paramref name="seatBack"/> are the seated player's offsets.</summary>
        public static bool MakeBeast(string prefab, bool saddle = true, float seatUp = 0f, float seatBack = 0f) {
            // An empty or null name is refused before anything is stored.
            if (string.IsNullOrEmpty(prefab)) return false;
            // The setting is stored first and replaces any earlier one for this prefab, so it is
            // applied again on each later ZNetScene.Awake.
            beasts[prefab] = (saddle, seatUp, seatBack);
            ZNetScene scene = ZNetScene.instance;
            // With no scene loaded yet, this returns true without checking the prefab; any failure
            // then only shows in the log when the scene wakes.
            return scene == null || ApplyBeast(scene, prefab, beasts[prefab]);
        }

        /// <summary>
        /// Removes a stored setting. Null becomes "", which is never a stored key because MakeBeast
        /// refuses empty names.
        /// </summary>
        internal static void ForgetBeastForTest(string prefab) { beasts.Remove(prefab ?? ""); }

        /// <summary>
        /// Results are ignored here; ApplyBeast logs each failure itself.
        /// </summary>
        internal static void ApplyBeasts(ZNetScene scene) { foreach (var b in beasts) ApplyBeast(scene, b.Key, b.Value); }

        static bool ApplyBeast(ZNetScene scene, string prefab, (bool saddle, float seatUp, float seatBack) how) {
            try {
                // Falls back to a name search of m_prefabs when GetPrefab finds nothing.
                GameObject go = scene.GetPrefab(prefab)
                    ?? (scene.m_prefabs == null ? null : scene.m_prefabs.Find(g => g != null && g.name == prefab));
                if (go == null) { Plugin.Log?.LogWarning("[API] MakeBeast: no prefab " + prefab); return false; }
                // A Cannot result stops before any saddle change is made.
                if (CraftBeast.Convert(scene, go) == CraftBeast.Made.No) {
                    Plugin.Log?.LogWarning("[API] MakeBeast: " + prefab + " cannot be a beast (boss, player or no AI PoV drives)");
                    return false;
                }
                // The saddle flag adds the prefab to NoSeat or removes it, and gives or takes the
                // seat, so a later call with saddle false undoes an earlier saddled one.
                if (how.saddle) {
                    CraftSaddle.NoSeat.Remove(prefab);
                    CraftSaddle.Give(scene, go, how.seatUp, how.seatBack);
                } else {
                    CraftSaddle.NoSeat.Add(prefab);
                    CraftSaddle.Take(go);
                }
                return true;
            } catch (Exception e) { Plugin.Log?.LogWarning("[API] MakeBeast " + prefab + ": " + e.Message); return false; }
        }

        static readonly System.Collections.Generic.Dictionary<string, System.ValueTuple<bool, float, float>> beasts = new System.Collections.Generic.Dictionary<string, System.ValueTuple<bool, float, float>>(StringComparer.Ordinal);

        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class BeastsOnScene {
            /// <summary>
            /// In Harmony, postfixes with higher priority on Awake run before this one, so the
            /// stored settings are applied to the scene as they leave it.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
            static void Postfix(ZNetScene __instance) { ApplyBeasts(__instance); }
        }

        static readonly System.Collections.Generic.Dictionary<string, string> leftAlone = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Tells the mod's own creature systems to leave a prefab alone, for a creature that is not the one the mod added: a boss, a tameable, a ride.</summary>
        /// <remarks><c>prefab</c> is the native prefab name; <c>owner</c> is you.</remarks>
        public static void LeaveAlone(string prefab, string owner) {
            if (string.IsNullOrEmpty(prefab)) return;
            // The last owner to call wins. A null owner is stored as "", which LeftAloneBy returns
            // as "" rather than null, so the prefab still reads as left alone.
            leftAlone[prefab] = owner ?? "";
            Plugin.Log?.LogInfo("[API] creatures " + prefab + " are left to " + owner);
        }

        /// <summary>Who left a prefab alone, null for a creature the PoV systems are free to touch.</summary>
        public static string LeftAloneBy(string prefab) { return prefab != null && leftAlone.TryGetValue(prefab, out string by) ? by : null; }

        /// <summary>Whether the PoV creature systems stand aside for a live creature.</summary>
        internal static bool IsLeftAlone(Character c) {
            // The Count check skips the name lookup while nothing is registered. The key is the
            // prefab name of the live object.
            return c != null && leftAlone.Count > 0 && leftAlone.ContainsKey(Utils.GetPrefabName(c.gameObject));
        }
    }

    /// <summary>Reads the world's current difficulty, its difficulty preset and the vanilla-levels weight.</summary>
    public static class Difficulty {
        /// <summary>The world's difficulty preset; 0 while none is chosen.</summary>
        public static int Preset => PassiveTree.DifficultyPreset.Chosen?.Value ?? 0;

        /// <summary>The preset's name.</summary>
        public static string PresetTitle => PassiveTree.DifficultyPreset.Name(Preset);

        /// <summary>How much a native level counts toward a creature's PoV level.</summary>
        public static int VanillaCombat => PassiveTree.VanillaCombat.Current;

        /// <summary>A creature's monster power.</summary>
        public static float MonsterPower(Character c) { return PassiveTree.MonsterPower.Of(c); }
    }

    /// <summary>The mod's events, for what has no Harmony patch to read (XP grant, node taken, level up, level loaded) and for feeding the events you find by patching.</summary>
    public static class Events {
        /// <summary>A character's progress loaded.</summary>
        public static event Action<Player> CharacterLoaded;
        /// <summary>The level went up, to this value.</summary>
        public static event Action<int> LevelUp;
        /// <summary>A node was taken, by id.</summary>
        public static event Action<string> NodeTaken;
        /// <summary>A node was removed, by id.</summary>
        public static event Action<string> NodeRemoved;
        /// <summary>Raised after the player's progress changed.</summary>
        public static event Action StatsChanged;
        /// <summary>A loot roll produced items.</summary>
        public static event Action<IReadOnlyList<ItemDrop.ItemData>> LootRolled;
        /// <summary>The player's ascendancy class changed, to this id or null when it was removed.</summary>
        public static event Action<string> ClassChanged;
        /// <summary>A hall run ended, true for a finish, false for a fail.</summary>
        public static event Action<bool> HallsEnded;

        /// <summary>
        /// classSeen lets the first class observed, null included, be stored without raising
        /// ClassChanged. runEnded holds the id of the last run reported, so each run's end is
        /// raised once.
        /// </summary>
        static string classWas, runEnded;
        static bool classSeen;

        /// <summary>
        /// A listener that throws stops the remaining subscribers of that event for this call,
        /// because a multicast Invoke stops at an exception. The exception is logged, and the rest
        /// of Tick still runs.
        /// </summary>
        static void Raise<T>(Action<T> e, T arg, string name) {
            try { e?.Invoke(arg); } catch (Exception ex) { Plugin.Log?.LogWarning("[API] a " + name + " listener threw: " + ex.Message); }
        }

        /// <summary>Called from <c>Progress.Changed</c>; the events are read on the next tick.</summary>
        static void Mark() { dirty = true; }

        /// <summary>
        /// watched is the Progress whose Changed event this class is subscribed to; dirty is set by
        /// Mark and cleared by the diff in Tick.
        /// </summary>
        static PassiveTree.Progress watched;
        static bool dirty;

        /// <summary>Watches the player's progress for per-node events and the level: nodes taken, nodes removed, level up.</summary>
        internal static void Tick() {
            // The class check runs on every tick, whether or not dirty is set.
            string cls = PassiveTree.Subclasses.Active?.Key;
            if (cls != classWas || !classSeen) {
                bool first = !classSeen;
                classSeen = true;
                classWas = cls;
                if (!first) Raise(ClassChanged, cls, "ClassChanged");
            }
            PassiveTree.Encounters.HallMaps.HallMapRun run = Halls.Current;
            if (run != null) {
                string id = run.RunId;
                int st = run.Status;
                // Only status 4 or 5 counts as ended: 4 passes true and 5 passes false. An empty
                // run id never reports, and the same id never reports twice.
                if (id.Length > 0 && id != runEnded && (st == 4 || st == 5)) {
                    runEnded = id;
                    Raise(HallsEnded, st == 4, "HallsEnded");
                }
            }
            PassiveTree.Progress pr = PassiveTree.Progress.Current;
            // A different Progress resets the snapshot, whether a new character loaded or the
            // value went to null. The old one is unsubscribed, and nodes and level are seeded from
            // the new one without raising node or level events; CharacterLoaded is raised instead,
            // and the diff waits for a later tick.
            if (!ReferenceEquals(pr, watched)) {
                if (watched != null) watched.Changed -= Mark;
                watched = pr;
                nodes.Clear();
                level = -1;
                if (pr == null) return;
                pr.Changed += Mark;
                foreach (string id in pr.Allocated) nodes.Add(id);
                level = pr.Level;
                Raise(CharacterLoaded, Player.m_localPlayer, "CharacterLoaded");
                return;
            }
            // With no Changed since the last diff, nothing more is raised, not even StatsChanged.
            if (pr == null || !dirty) return;
            dirty = false;
            // level >= 0 skips the -1 reset value. A jump of several levels raises LevelUp once
            // with the final level, so going from 7 to 10 gives one call with 10.
            if (pr.Level > level && level >= 0) Raise(LevelUp, pr.Level, "LevelUp");
            level = pr.Level;
            foreach (string id in pr.Allocated) {
                if (nodes.Add(id)) Raise(NodeTaken, id, "NodeTaken");
            }
            // ToList copies the removed ids first, so nodes can be changed inside the loop.
            foreach (string id in nodes.Where(n => !pr.Allocated.Contains(n)).ToList()) {
                nodes.Remove(id);
                Raise(NodeRemoved, id, "NodeRemoved");
            }
            // StatsChanged is raised once per dirty tick, after the node events. It is an Action
            // with no argument, so it needs its own try instead of Raise.
            try { StatsChanged?.Invoke(); }
            catch (Exception e) { Plugin.Log?.LogWarning("[API] a StatsChanged listener threw: " + e.Message); }
        }

        static int level = -1;
        static readonly HashSet<string> nodes = new HashSet<string>();

        [HarmonyLib.HarmonyPatch(typeof(PassiveTree.Loot.LootDrops), "Materialize")]
        static class Rolled {
            static void Postfix(System.Collections.Generic.List<ItemDrop.ItemData> __result) {
                // A null or empty result raises nothing. Listeners receive the same list that
                // Materialize returns, viewed as read-only.
                if (__result != null && __result.Count > 0 && LootRolled != null) Raise(LootRolled, (IReadOnlyList<ItemDrop.ItemData>)__result, "LootRolled");
            }
        }
    }
}
