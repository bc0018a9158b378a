/*
 * Builds biome-specific runic variants of existing creature prefabs and repaints them at runtime.
 * Ensure clones the first source prefab that ZNetScene has under a hidden shelf object, retunes
 * its MonsterAI, attaches look components, and registers it through Content.Prefab; it caches
 * results in made and records unbuildable ids in missing. For and RosterOf turn a biome's roster
 * strings into prefabs, where each entry is either a kind id or a "kin:Rank" entry handed to
 * RunicKin. On each spawned copy, RunicLook calls Paint, which swaps recognised materials for
 * per-phase copies and adds their emission to a shared list that Breath pulses once per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Рунные стражи по биомам.
    ///
    /// У каждого биома свой состав рунных видов, собранных из привычных мобов,
    /// со своим рисунком поверх кожи и пульсирующим свечением.
    /// </summary>
    public static class RunicBiomeKin
    {
        /// <summary>
        /// Every prefab built here is named Prefix + Kind.Id, so the Wolf kind becomes
        /// "PT_Runic_Wolf".
        /// </summary>
        public const string Prefix = "PT_Runic_";
        /// <summary>
        /// Embedded resource stem for the artwork; Load appends the texture name and then ".png" or
        /// ".jpg".
        /// </summary>
        private const string ResourcePrefix = "PassiveTree.runic-kin.";

        /// <summary>
        /// Inactive, scene-surviving parent for all templates; created on first use by Shelf.
        /// </summary>
        private static GameObject shelf;
        /// <summary>
        /// The ZNetScene for which EnsureAll last wrote its summary, so the summary is logged once
        /// per scene instance.
        /// </summary>
        private static ZNetScene told;

        /// <summary>Фаз свечения всего 4.</summary>
        internal const int Phases = 4;

        /// <summary>Слот стража в составе биома.</summary>
        public enum Slot
        {
            Common = 0,
            Brute = 1,
            Special = 2,
            Champion = 3,
            Meadows,
            PortalKin,
            Melee,
            Rested,
            Ascended,
        }

        /// <summary>Вид рунного стража.</summary>
        internal sealed class Kind
        {
            /// <summary>
            /// Matched case-insensitively by Find, and used as the key of made, missing and
            /// RunicLook.KindId.
            /// </summary>
            public string Id;          // из Id делается имя prefab
            /// <summary>
            /// Candidate source prefab names in order; Ensure clones the first one the scene has,
            /// and TwinOf matches any of them.
            /// </summary>
            public string[] Sources;
            public RunicKin.Rank Look; // глаза и свечение - те же, что у всех рунных
            public string Prefab { get { return Prefix + Id; } }

            /// <summary>имя карты у «родни» -> имя ресурса.</summary>
            public Dictionary<string, string> Skins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits sources on '|' and each skin at its first '=' into texture name and resource
        /// name. Texture names may contain spaces ("Wolf Pixel"), and a later duplicate key
        /// overwrites an earlier one. Every skin must contain '=': without one, IndexOf returns -1
        /// and Substring throws while the static table is being built.
        /// </summary>
        private static Kind K(string id, RunicKin.Rank look, string sources, params string[] skins)
        {
            Kind k = new Kind { Id = id, Look = look, Sources = sources.Split('|') };
            foreach (string s in skins)
            {
                int cut = s.IndexOf('=');
                k.Skins[s.Substring(0, cut)] = s.Substring(cut + 1);
            }
            return k;
        }

        /// <summary>
        /// One skin set shared by both Jotun kinds through the params argument.
        /// </summary>
        private static readonly string[] Jotun = {
            "Jotnar_d=jotun-body", "Jotnar_Fem_d=jotun-female", "Jotnarmor_d=jotun-armor", "JotunF_cloths=jotun-cloth", "JotunWeapon_d=jotun-weapons",
        };

        /// <summary>
        /// Each Id here must be unique, because Find returns the first case-insensitive match and
        /// the caches are keyed by Id.
        /// </summary>
        private static readonly Kind[] kinds = {
            K("Boar", RunicKin.Rank.Lesser,            "Boar",                         "Boar_valheim_d=boar"),
            K("Neck", RunicKin.Rank.Lesser,            "Neck",                         "neck_d=neck"),
            K("Draugr", RunicKin.Rank.Common,          "Draugr",                       "Draugr_d=draugr"),
            K("Draugr_Elite", RunicKin.Rank.Brute,     "Draugr_Elite",                 "Draugr_d=draugr"),
            K("Blob", RunicKin.Rank.Lesser,            "Blob",                         "blob_d=blob"),
            K("Wraith", RunicKin.Rank.Shaman,          "Wraith",                       "wraith_d=wraith"),
            K("Abomination", RunicKin.Rank.Brute,      "Abomination",                  "Rotvalta_d=abomination"),
            K("Wolf", RunicKin.Rank.Common,            "Wolf",                         "Wolf Pixel=wolf"),
            K("Ulv", RunicKin.Rank.Lesser,             "Ulv",                          "Ulv_d=ulv"),
            K("Fenring", RunicKin.Rank.Brute,          "Fenring",                      "Fenring_d=fenring"),
            K("StoneGolem", RunicKin.Rank.Brute,       "StoneGolem",                   "Golem_d=golem", "GolemExtraparts_d=golem-parts"),
            K("Goblin", RunicKin.Rank.Common,          "Goblin",                       "goblin_d=fuling", "goblin_armor_d=fuling-armor"),
            K("GoblinBrute", RunicKin.Rank.Brute,      "GoblinBrute",                  "GoblinBrute_d=berserker", "Gear_d=berserker-gear", "HipCloth_d=berserker-cloth", "SavageMace_d=berserker-mace"),
            K("GoblinShaman", RunicKin.Rank.Shaman,    "GoblinShaman",                 "G-Shaman_d=shaman", "GoblinStuff_d=shaman-gear"),
            K("Seeker", RunicKin.Rank.Common,          "Seeker",                       "seeker_d=seeker"),
            K("Tick", RunicKin.Rank.Lesser,            "Tick",                         "Feasting_d=tick"),
            K("SeekerBrute", RunicKin.Rank.Brute,      "SeekerBrute",                  "seekerBrute_d=soldier"),
            K("Gjall", RunicKin.Rank.Brute,            "Gjall",                        "Gjall_d=gjall"),
            K("Charred_Melee", RunicKin.Rank.Common,   "Charred_Melee",                "Charred_d=charred", "Charred_melee_D=charred-melee", "CharredWeapons_d=charred-weapons"),
            K("Charred_Archer", RunicKin.Rank.Common,  "Charred_Archer",               "Charred_d=charred", "CharredWeapons_d=charred-weapons"),
            K("Charred_Twitcher", RunicKin.Rank.Lesser,"Charred_Twitcher",             "Charred_d=charred"),
            K("Charred_Mage", RunicKin.Rank.Shaman,    "Charred_Mage",                 "Charred_d=charred", "CharredWeapons_d=charred-weapons"),
            K("Morgen", RunicKin.Rank.Brute,           "Morgen",                       "Morgen_d=morgen"),
            K("Greydwarf_Frozen", RunicKin.Rank.Common,"Greydwarf_Frozen",             "greydrawrf_diffuse_frozen=legacy:frozen"),
            K("Greydwarf_Shaman_Frozen", RunicKin.Rank.Shaman,"Greydwarf_Shaman_Frozen","greydrawrf_diffuse_frozen=legacy:frozen"),
            K("Writhan", RunicKin.Rank.Brute,          "Writhan",                      "writhan_d=writhan"),
            K("Barka", RunicKin.Rank.Brute,            "Barka",                        "Barka_d=barka", "Barka_ice_d=barka-ice"),
            K("FrostTroll", RunicKin.Rank.Brute,       "TrollFrost|FrostTroll|Troll_Frost","frosttroll_d=frost-troll"),
            K("Elaking", RunicKin.Rank.Common,         "Elaking",                      "Elaking_d=elaking"),
            K("Skeleton_DeepNorth", RunicKin.Rank.Common,"Skeleton_DeepNorth",         "Skeleton_frozen_d=skeleton-north"),
            K("Frysling", RunicKin.Rank.Lesser,        "Frysling",                     "FrostFoundry_d=frysling"),
            K("JotunWarrior", RunicKin.Rank.Brute,     "JotunWarrior",                 Jotun),
            K("JotunWitch", RunicKin.Rank.Shaman,      "JotunWitch",                   Jotun),
        };

        /// <summary>биом -> состав стражей по слотам.</summary>
        internal sealed class Roster
        {
            /// <summary>
            /// Each array is picked from in rotation by For, so an entry that appears twice is
            /// drawn twice as often; "Draugr|Blob|Draugr" yields Draugr in 2 of every 3 picks.
            /// </summary>
            public string[] Common, Brute, Special, Champion;
        }

        /// <summary>
        /// Champion is special-cased because "".Split('|') returns one empty string rather than an
        /// empty array, and only a truly empty array lets For and HasChampion treat the slot as
        /// absent.
        /// </summary>
        private static Roster R(string common, string brute, string special, string champion = "")
        {
            return new Roster { Common = common.Split('|'), Brute = brute.Split('|'), Special = special.Split('|'), Champion = string.IsNullOrEmpty(champion) ? new string[0] : champion.Split('|') };
        }

        /// <summary>
        /// Entries are kind ids or "kin:" plus a RunicKin.Rank name. Any biome missing from this
        /// table falls back to the BlackForest roster in For and RosterOf.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, Roster> rosters = new Dictionary<Heightmap.Biome, Roster>
        {
            { Heightmap.Biome.Meadows,     R(common: "Boar|Neck|kin:Lesser", brute: "kin:Common", special: "kin:Lesser", champion: "kin:Brute") },
            { Heightmap.Biome.BlackForest, R(common: "kin:Common|kin:Lesser|kin:Common", brute: "kin:Brute", special: "kin:Shaman", champion: "kin:Brute") },
            { Heightmap.Biome.Swamp,       R(common: "Draugr|Blob|Draugr",       brute: "Draugr_Elite",  special: "Wraith",    champion: "Abomination") },
            { Heightmap.Biome.Mountain,    R(common: "Wolf|Ulv|Wolf",            brute: "Fenring",       special: "Ulv",       champion: "Fenring") },
            { Heightmap.Biome.Plains,      R(common: "Goblin",                   brute: "GoblinBrute",   special: "GoblinShaman",      champion: "GoblinBrute") },
            { Heightmap.Biome.Mistlands,   R(common: "Seeker|Tick|Seeker",        brute: "Seeker",        special: "Tick",      champion: "SeekerBrute") },
            { Heightmap.Biome.AshLands,    R(common: "Charred_Melee|Charred_Archer|Charred_Twitcher", brute: "Charred_Melee", special: "Charred_Mage", champion: "Morgen") },
            { Heightmap.Biome.DeepNorth,   R(common: "Elaking|Skeleton_DeepNorth|Frysling",            brute: "JotunWarrior", special: "JotunWitch", champion: "FrostTroll|Barka") },
        };

        /// <summary>имя материала без хвоста « (Instance)»</summary>
        private static string BaseName(Material m)
        {
            // Cuts at the first " (", so "Skin (Instance)" gives "Skin"; a null material gives an
            // empty name.
            string name = m != null ? m.name : "";
            int cut = name.IndexOf(" (", StringComparison.Ordinal);
            return cut < 0 ? name : name.Substring(0, cut);
        }

        /// <summary>
        /// Страж для слота биома; pick выбирает запись состава по кругу. Если ни одну запись
        /// собрать не вышло, берётся рунный вид нужного ранга.
        /// </summary>
        public static GameObject For(Heightmap.Biome biome, Slot slot, uint pick)
        {
            // A biome without its own roster uses BlackForest, so For still returns guards outside
            // these eight biomes.
            Roster roster;
            if (!rosters.TryGetValue(biome, out roster))
            {
                roster = rosters[Heightmap.Biome.BlackForest];
            }
            string[] entries;
            // Champion, and any slot value not named in the cases, reads the Champion entries.
            switch (slot)
            {
                case Slot.Special: entries = roster.Special; break;
                case Slot.Brute: entries = roster.Brute; break;
                case Slot.Common: entries = roster.Common; break;
                default: entries = roster.Champion; break;
            }
            // Only Champion can be empty here, from R's default argument; the caller then gets
            // null and spawns nothing.
            if (entries.Length == 0)
            {
                return null;
            }
            // Tries every entry once, starting at pick, so an unbuildable kind is skipped in
            // favour of the next one in the same slot.
            for (int i = 0; i < entries.Length; i++)
            {
                // Rotation index: with pick 5 and three entries, i = 0, 1, 2 visits 5%3 = 2, 0, 1.
                // The int and uint casts wrap without checking, so any pick value gives an index
                // in range.
                GameObject g = Ensure(entries[(int)((uint)((int)pick + i) % (uint)entries.Length)]);
                if (g != null)
                {
                    return g;
                }
            }
            // Champion - твёрдая запись настройки: если собрать его не вышло, не падать в обычный
            // отряд, а ничего не делать.
            if (slot == Slot.Champion)
            {
                return null;
            }
            // Fallback rank for the non-champion slots: Special maps to Shaman, Brute to Brute,
            // and everything else to Common.
            return RunicKin.Ensure(slot == Slot.Special ? RunicKin.Rank.Shaman : (slot == Slot.Brute ? RunicKin.Rank.Brute : RunicKin.Rank.Common));
        }

        /// <summary>Все рунные виды биома, что удалось собрать.</summary>
        public static List<GameObject> RosterOf(Heightmap.Biome biome)
        {
            Roster roster;
            if (!rosters.TryGetValue(biome, out roster))
            {
                roster = rosters[Heightmap.Biome.BlackForest];
            }
            List<GameObject> done = new List<GameObject>();
            // Walks the slots in Common, Brute, Special, Champion order, so the result keeps
            // first-appearance order.
            foreach (string[] part in new string[][] { roster.Common, roster.Brute, roster.Special, roster.Champion })
            {
                foreach (string name in part)
                {
                    GameObject g = Ensure(name);
                    // The same kind is listed under several slots (Seeker, Fenring, and others),
                    // and the Contains check keeps one copy of each prefab.
                    if (g != null && !done.Contains(g))
                    {
                        done.Add(g);
                    }
                }
            }
            return done;
        }

        /// <summary>
        /// Перебросить ZDOVars.s_seed у родившегося: владелец задаёт новый случайный сид
        /// и в ZDO, и в самом экземпляре.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, int> seedOf = AccessTools.FieldRefAccess<Humanoid, int>("m_seed");

        /// <summary>
        /// Only the owner of a valid ZNetView writes, so the ZDO has one writer. Storing the seed
        /// in the ZDO and in the Humanoid field keeps the local instance in line with what other
        /// clients read.
        /// </summary>
        public static void Reroll(GameObject born)
        {
            Humanoid humanoid = born != null ? born.GetComponent<Humanoid>() : null;
            ZNetView nv = humanoid != null ? humanoid.m_nview : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            // Range's upper bound is exclusive for ints, so the seed is between 1 and int.MaxValue
            // - 1 and is never zero.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            nv.GetZDO().Set(ZDOVars.s_seed, seed);
            seedOf(humanoid) = seed;
        }

        /// <summary>есть ли в составе биома предводитель (Champion)</summary>
        public static bool HasChampion(Heightmap.Biome biome)
        {
            Roster roster;
            // Unlike For, this does not fall back to BlackForest: a biome without a roster reports
            // no champion.
            return rosters.TryGetValue(biome, out roster) && roster.Champion.Length > 0;
        }

        /// <summary>Запись рунного отряда - новый вид или «kin:Ранг».</summary>
        private static GameObject Ensure(string entry)
        {
            // The four characters of "kin:" are cut off and the rest is parsed as a RunicKin.Rank
            // name. Enum.TryParse without the ignore-case flag is case-sensitive, and a name that
            // does not parse gives null.
            if (entry.StartsWith("kin:", StringComparison.Ordinal))
            {
                RunicKin.Rank rank;
                return Enum.TryParse(entry.Substring(4), out rank) ? RunicKin.Ensure(rank) : null;
            }
            Kind kind = Find(entry);
            return kind == null ? null : Ensure(kind);
        }

        /// <summary>Рунная родня обычного вида.</summary>
        public static GameObject TwinOf(string vanilla)
        {
            if (string.IsNullOrEmpty(vanilla))
            {
                return null;
            }
            foreach (Kind kind in kinds)
            {
                // Kinds already found unbuildable are skipped, so the search falls through to
                // RunicKin.TwinOf.
                if (missing.Contains(kind.Id))
                {
                    continue;
                }
                for (int i = 0; i < kind.Sources.Length; i++)
                {
                    // Any of a kind's source names counts, so "TrollFrost", "FrostTroll" and
                    // "Troll_Frost" all lead to the FrostTroll kind.
                    if (string.Equals(kind.Sources[i], vanilla, StringComparison.OrdinalIgnoreCase))
                    {
                        return Ensure(kind);
                    }
                }
            }
            return RunicKin.TwinOf(vanilla);
        }

        internal static Kind Find(string id)
        {
            foreach (Kind kind in kinds)
            {
                if (string.Equals(kind.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return kind;
                }
            }
            return null;
        }

        /// <summary>
        /// Deferred: each enumeration walks kinds afresh.
        /// </summary>
        internal static IEnumerable<string> Ids()
        {
            foreach (Kind kind in kinds)
            {
                yield return kind.Id;
            }
        }

        /// <summary>Из какого вида собран этот страж.</summary>
        public static string Species(GameObject go)
        {
            if (go == null)
            {
                return "";
            }
            // Falls back to the prefab name itself, so for an ordinary creature the result is its
            // own prefab name.
            string prefab = Utils.GetPrefabName(go);
            return SourceOf(prefab) ?? prefab;
        }

        public static string SourceOf(string prefab)
        {
            // The check uses the stem without the trailing underscore, so any "PT_Runic..." name
            // passes. Names not filled in by Ensure go on to RunicKin.SourceOfPrefab.
            if (prefab == null || !prefab.StartsWith("PT_Runic", StringComparison.Ordinal))
            {
                return null;
            }
            string source;
            return sourceOf.TryGetValue(prefab, out source) ? source : RunicKin.SourceOfPrefab(prefab);
        }

        /// <summary>
        /// Clones parented here are not active in the hierarchy. In Unity that means Awake on their
        /// components, including RunicLook, runs only on spawned instances and not on the stored
        /// templates.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf == null)
            {
                shelf = new GameObject("PT_RunicBiomeKin");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            return shelf.transform;
        }

        internal static GameObject Ensure(Kind kind)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }
            GameObject ready;
            // A cached template is registered again on every call, so it is re-added to whichever
            // ZNetScene is current. The ready != null test rebuilds the kind if the template was
            // destroyed.
            if (made.TryGetValue(kind.Id, out ready) && ready != null)
            {
                Register(scene, kind, ready);
                return ready;
            }
            GameObject source = null;
            foreach (string name in kind.Sources)
            {
                source = scene.GetPrefab(name);
                if (source != null)
                {
                    break;
                }
            }
            // A kind whose sources are all absent, or whose source has no Character, is added to
            // missing. The HashSet Add result limits the log line to once per id; later callers
            // such as EnsureAll and TwinOf skip the kind.
            if (source == null || source.GetComponent<Character>() == null)
            {
                if (missing.Add(kind.Id))
                {
                    Plugin.Log?.LogInfo($"[Рунные] в этой версии игры нет {string.Join("/", kind.Sources)} - вид пропущен");
                }
                return null;
            }
            sourceOf[kind.Prefab] = source.name;
            // Instantiate under the inactive shelf copies every component and serialized field of
            // the source without starting it in the world.
            GameObject copy = UnityEngine.Object.Instantiate(source, Shelf());
            copy.name = kind.Prefab;
            copy.SetActive(true);
            try
            {
                // Includes inactive children so that every MonsterAI on the clone loses its fear
                // of fire and hunts players without circling.
                foreach (MonsterAI ai in copy.GetComponentsInChildren<MonsterAI>(true))
                {
                    ai.m_avoidFire = false;
                    ai.m_afraidOfFire = false;
                    ai.m_enableHuntPlayer = true;
                    ai.m_huntPlayer = true;
                    ai.m_circleTargetDuration = 0f;
                    ai.m_circleTargetInterval = 0f;
                }
                RunicKinVfx.Attach(copy, kind.Look);
                if (copy.GetComponent<RunicGuardKeeper>() == null)
                {
                    copy.AddComponent<RunicGuardKeeper>();
                }
                (copy.GetComponent<RunicLook>() ?? copy.AddComponent<RunicLook>()).KindId = kind.Id;
                if (copy.GetComponent<BlightLook>() == null)
                {
                    copy.AddComponent<BlightLook>();
                }
                Register(scene, kind, copy);
                made[kind.Id] = copy;
                return copy;
            }
            catch (Exception e)
            {
                // A failed clone is destroyed and not put in made or missing, so the next call
                // tries to build it again.
                UnityEngine.Object.Destroy(copy);
                Plugin.Log?.LogWarning($"[Рунные] {kind.Prefab} не собран: {e.Message}");
                return null;
            }
        }

        private static void Register(ZNetScene scene, Kind kind, GameObject template)
        {
            // The name is set again because ZNetScene indexes prefabs by the stable hash of the
            // name. Registered checks exactly that hash.
            template.name = kind.Prefab;
            Content.Prefab(template);
        }

        /// <summary>собрать все рунные виды схемы</summary>
        public static void EnsureAll()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            int done = 0;
            foreach (Kind kind in kinds)
            {
                // Kinds already in missing are not attempted, and done counts only kinds that
                // yield a prefab.
                if (!missing.Contains(kind.Id) && Ensure(kind) != null)
                {
                    done++;
                }
            }
            if (told != scene)
            {
                told = scene;
                Plugin.Log?.LogInfo($"[Рунные] стражи по биомам: собрано {done} видов из {kinds.Length}");
            }
        }

        /// <summary>все ли рунные виды схемы уже у ZNetScene</summary>
        public static bool Registered(ZNetScene scene)
        {
            if (scene == null)
            {
                return false;
            }
            foreach (Kind kind in kinds)
            {
                // A kind that was never attempted is not in missing, so this stays false until
                // EnsureAll or Ensure has built it or marked it missing.
                if (!missing.Contains(kind.Id) && !scene.m_namedPrefabs.ContainsKey(kind.Prefab.GetStableHashCode()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shared runic tint, used for eyes and for the non-legacy skin emission.
        /// </summary>
        internal static readonly Color Cyan = new Color(0.12f, 0.82f, 1f, 1f);

        /// <summary>Материалы, уже перекрашенные под эту фазу (шкура может сидеть в нескольких слотах).</summary>
        private static readonly Dictionary<(Material, int), Material> copies = new Dictionary<(Material, int), Material>();
        /// <summary>
        /// Every pulsing material from Dress and Glare, across all kinds; entries are removed only
        /// once Unity reports the material destroyed.
        /// </summary>
        private static readonly List<Glow> glows = new List<Glow>();

        /// <summary>prefab рунного вида -> имя исходного prefab.</summary>
        private static readonly Dictionary<string, string> sourceOf = new Dictionary<string, string>();

        private static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();
        /// <summary>
        /// Ids whose source prefab is absent; entries are never removed, so for the rest of the
        /// session those kinds are skipped.
        /// </summary>
        private readonly static HashSet<string> missing = new HashSet<string>();

        private sealed class Glow
        {
            public Material Mat;
            public Color Base;
            public float Amp;
            public int Phase;
        }

        internal static void Breath()
        {
            if (glows.Count == 0)
            {
                return;
            }
            // With 1.4 rad/s the pulse repeats about every 4.49 s (2π / 1.4).
            float beat = Time.time * 1.4f;
            // Walking backwards lets RemoveAt drop destroyed materials without skipping the next
            // entry.
            for (int i = glows.Count - 1; i >= 0; i--)
            {
                Glow glow = glows[i];
                if (glow.Mat == null)
                {
                    glows.RemoveAt(i);
                    continue;
                }
                // Each phase is shifted by π/2, so the four phases cover one full cycle. With Amp
                // 0.06 the emission swings between 0.94 and 1.06 of Base.
                glow.Mat.SetColor("_EmissionColor", glow.Base * (1f + glow.Amp * Mathf.Sin(beat + glow.Phase * (float)(Math.PI / 2.0))));
            }
        }

        /// <summary>один рисунок - одна карта; глазам достаётся только свечение.</summary>
        internal static int Paint(GameObject root, Kind kind, int phase)
        {
            int again = 0;
            foreach (Renderer mr in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only skinned and plain mesh renderers are repainted; particle and other renderer
                // types keep their materials.
                if (!(mr is SkinnedMeshRenderer) && !(mr is MeshRenderer))
                {
                    continue;
                }
                // sharedMaterials returns a copy of the array, so edits only apply once the array
                // is assigned back below.
                Material[] mats = mr.sharedMaterials;
                bool done = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material was = mats[i];
                    // Materials already named with the runic prefix are copies made by Copy, so
                    // repeated Paint calls do not repaint them. The return value therefore counts
                    // only newly replaced slots.
                    if (was == null || was.name.StartsWith("PT_Runic", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Material fit = Copy(was, kind, phase);
                    if (fit == null)
                    {
                        continue;
                    }
                    mats[i] = fit;
                    done = true;
                    again++;
                }
                if (done)
                {
                    mr.sharedMaterials = mats;
                }
            }
            return again;
        }

        private static Material Copy(Material was, Kind kind, int phase)
        {
            Material made;
            // Hits also cover earlier misses, because a null stored for an unrecognised material
            // is returned again without another lookup.
            if (copies.TryGetValue((was, phase), out made))
            {
                return made;
            }
            string skin = null;
            Texture tex = was.HasProperty("_MainTex") ? was.GetTexture("_MainTex") : null;
            if (tex != null)
            {
                // Skins ignores case, so the match is on the texture's name as Unity reports it,
                // without regard to case.
                kind.Skins.TryGetValue(tex.name, out skin);
            }
            // материал без узнанной карты, но с «eye» в имени - это глаза
            bool eye = skin == null && BaseName(was).IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0;
            if (skin == null && !eye)
            {
                return copies[(was, phase)] = null;
            }
            // For example, a source named "Skin (Instance)" in phase 2 becomes "PT_Runic_Skin_2";
            // the prefix is what Paint later uses to skip it.
            Material m = new Material(was) { name = Prefix + BaseName(was) + "_" + phase };
            RunicKin.Own(m);
            if (eye)
            {
                Glare(m, phase);
            }
            else
            {
                Dress(m, skin, phase);
            }
            return copies[(was, phase)] = m;
        }

        private static readonly HashSet<string> reported = new HashSet<string>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Рисунок -> в _MainTex, карта свечения -> в _EmissionMap с пульсирующим цветом.
        /// Записи «legacy:» берут текстуры у RunicKin.
        /// </summary>
        private static void Dress(Material m, string skin, int phase)
        {
            // A "legacy:" entry drops its seven-character prefix, so "legacy:frozen" loads
            // "frozen-albedo" and "frozen-emission" through RunicKin instead of from this
            // assembly.
            bool legacy = skin.StartsWith("legacy:", StringComparison.Ordinal);
            string name = legacy ? skin.Substring(7) : skin;
            // Albedo is loaded as sRGB colour data and the emission map as linear data.
            Texture2D art = legacy ? RunicKin.LoadTexture(name + "-albedo") : Load(name + "-albedo", linear: false);
            Texture2D emission = legacy ? RunicKin.LoadTexture(name + "-emission") : Load(name + "-emission", linear: true);
            if (art != null)
            {
                m.mainTexture = art;
                m.SetTexture("_MainTex", art);
            }
            // Glow is added only when an emission map was found and the shader has both emission
            // properties. Otherwise the material keeps just the artwork, and the message is logged
            // once per shader name.
            if (emission != null && m.HasProperty("_EmissionMap") && m.HasProperty("_EmissionColor"))
            {
                m.SetTexture("_EmissionMap", emission);
                // Legacy art keeps its own colours under a white emission, while new art glows
                // cyan; both use 2.2 times the base colour.
                Color glow = (legacy ? Color.white : Cyan) * 2.2f;
                m.SetColor("_EmissionColor", glow);
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                glows.Add(new Glow { Mat = m, Base = glow, Amp = 0.06f, Phase = phase });
            }
            else if (reported.Add(m.shader != null ? m.shader.name : "?"))
            {
                Plugin.Log?.LogInfo($"[Рунные] шейдер {(m.shader != null ? m.shader.name : "?")} без свечения - у {m.name} только рисунок");
            }
        }

        /// <summary>Глаза: только цвет и свечение, без рисунка.</summary>
        private static void Glare(Material m, int phase)
        {
            // Eyes keep their own texture and are only tinted cyan.
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Cyan);
            }
            if (!m.HasProperty("_EmissionColor"))
            {
                return;
            }
            // Eyes glow brighter than skin (3.2 against 2.2) but pulse less (Amp 0.025, 0.975 to
            // 1.025).
            Color glow = Cyan * 3.2f;
            m.SetColor("_EmissionColor", glow);
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            glows.Add(new Glow { Mat = m, Base = glow, Amp = 0.025f, Phase = phase });
        }

        private static Texture2D Load(string name, bool linear)
        {
            Texture2D made;
            // A null stored after an earlier failure does not stop another attempt: the resource
            // lookup and its warning run again.
            if (textures.TryGetValue(name, out made) && made != null)
            {
                return made;
            }
            Assembly asm = typeof(RunicBiomeKin).Assembly;
            Stream stream = asm.GetManifestResourceStream(ResourcePrefix + name + ".png")
                         ?? asm.GetManifestResourceStream(ResourcePrefix + name + ".jpg");
            if (stream == null)
            {
                Plugin.Log?.LogWarning($"[Рунные] нет текстуры {name}");
                return textures[name] = null;
            }
            using (stream)
            {
                byte[] data = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked, so the loop reads until the
                // buffer is full or the stream ends.
                for (int at = 0, got; at < data.Length && (got = stream.Read(data, at, data.Length - at)) > 0; at += got)
                {
                }
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear)
                {
                    name = Prefix + name,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 2,
                };
                if (!RunicKin.DecodeImage(tex, data))
                {
                    UnityEngine.Object.Destroy(tex);
                    Plugin.Log?.LogWarning($"[Рунные] не прочиталась {name}");
                    return textures[name] = null;
                }
                // Compress needs a readable texture, so it must come before Apply with
                // makeNoLongerReadable, which then frees the CPU copy of the pixels.
                tex.Compress(highQuality: true);
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                RunicKin.Own(tex);
                textures[name] = tex;
                return tex;
            }
        }
    }

    /// <summary>
    /// Перекрашивает материалы рунного вида: первые 6 с - каждые 0.5 с, потом каждые 5 с,
    /// и раз в кадр ведёт общее дыхание свечения.
    /// </summary>
    public sealed class RunicLook : MonoBehaviour
    {
        /// <summary>
        /// Kind ids already warned about for an empty repaint, shared by all instances so each id
        /// warns once.
        /// </summary>
        private readonly static HashSet<string> bare = new HashSet<string>();

        public string KindId;
        private RunicBiomeKin.Kind kind;
        /// <summary>
        /// Which of the four Breath phases this creature's materials use; it picks the per-phase
        /// material copies in Paint.
        /// </summary>
        private int phase;
        /// <summary>
        /// Running count of material slots replaced. Zero after the first six seconds means no skin
        /// matched.
        /// </summary>
        private int painted;
        private float next;
        private float until;
        private bool checkedSkin;
        // одно дыхание на кадр: все виды делят один список свечений
        private static int lastBreath = -1;

        /// <summary>
        /// Runs on spawned creatures and not on templates under the inactive shelf, so KindId has
        /// already been copied in from the prefab.
        /// </summary>
        private void Awake()
        {
            // A headless process renders nothing, so the component turns itself off and skips all
            // material work.
            if (Env.Headless)
            {
                enabled = false;
                return;
            }
            kind = RunicBiomeKin.Find(KindId);
            if (kind == null)
            {
                enabled = false;
                return;
            }
            // Instance ids can be negative, so the id is cast to uint before taking the remainder.
            // For example, -1234 becomes 4294966062, and 4294966062 % 4 = 2.
            phase = (int)((uint)GetInstanceID() % RunicBiomeKin.Phases);
            until = Time.time + 6f;
            try
            {
                // Painting at once avoids a frame with the source prefab's own look.
                painted += RunicBiomeKin.Paint(gameObject, kind, phase);
            }
            catch (Exception e)
            {
                Guard.Report("рунный вид: " + KindId, e);
                enabled = false;
            }
        }

        private void Update()
        {
            // Every RunicLook reaches this, but the static frame stamp lets only the first one
            // each frame call Breath. One disabled instance therefore does not stop the glow of
            // the others.
            if (Time.frameCount != lastBreath)
            {
                lastBreath = Time.frameCount;
                RunicBiomeKin.Breath();
            }
            if (Time.time < next)
            {
                return;
            }
            // next starts at zero, so the first Update repaints at once. Repeat calls catch
            // materials swapped in after Awake: every 0.5 s during the first six seconds, then
            // every 5 s.
            next = Time.time + (Time.time < until ? 0.5f : 5f);
            // The zero-paint check runs once per instance, after the fast window closes.
            if (!checkedSkin && Time.time >= until)
            {
                checkedSkin = true;
                if (painted == 0 && bare.Add(KindId))
                {
                    Plugin.Log?.LogWarning($"[Рунные] {KindId}: ни один материал не узнан по текстуре - рисунок не лёг");
                }
            }
            try
            {
                painted += RunicBiomeKin.Paint(gameObject, kind, phase);
            }
            catch (Exception e)
            {
                Guard.Report("рунный вид: " + KindId, e);
                // After an exception this instance stops repainting and no longer takes part in
                // driving Breath.
                enabled = false;
            }
        }
    }
}
