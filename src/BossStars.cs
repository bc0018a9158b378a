/*
 * Rolls star levels for bosses summoned at an altar or rebuilt inside Reborn, and applies them as
 * level, modifiers and full health. Bind creates the settings and Lay overwrites them from a
 * difficulty preset. During OfferingBowl.DelayedSpawnBoss the spawn prefix raises a flag, and the
 * Character.Awake postfix records the boss that wakes meanwhile. The spawn postfix then either
 * gives that boss the altar's carried stars or rolls for it. A boolean in the boss's ZDO makes
 * each boss eligible for one roll only, and the star count is stored beside it. Silenced and
 * Silence read and edit the comma-separated list of modifiers kept off bosses.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Звёзды боссов: босс, вызванный на алтаре, с шансом получает звёзды.
    /// Звезда - один уровень: больше здоровья и урона. На сложных пресетах звёзды
    /// приносят ещё и модификаторы.
    /// </summary>
    public static class BossStars
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> AfterFirstKill;
        /// <summary>
        /// Every entry stays null until Bind runs, so each reader below checks for null and falls
        /// back to its own default: chances 0, multipliers 1.2, zero modifiers per star.
        /// </summary>
        public static ConfigEntry<float> Chance, SecondChance, Health, Damage;
        public static ConfigEntry<int> ModsPerStar;
        public static ConfigEntry<string> ModsOff;

        // Пометки в ZDO босса: звёзды бросаются ему один раз, число звёзд хранится рядом.
        internal const string RolledKey = "pt.boss.rolled";
        internal const string StarsKey = "pt.boss.stars";

        // Отражение и то, что делает босса неубиваемым или делит его надвое, боссам по умолчанию не выпадает.
        public const string DefaultModsOff = "bound, deathward, glutton, leaper, magmatic, mirror, rootcaller, splitting, totemic, unbreakable, unseen";
        /// <summary>
        /// Earlier factory values of ModsOff. Bind replaces a saved value only when it equals one
        /// of these strings exactly, spacing included, so any list the user has edited is kept.
        /// </summary>
        static readonly string[] OldDefaultsModsOff =
        {
            "bound, mirror, splitting, unbreakable",
            "bound, deathward, leaper, magmatic, mirror, splitting, totemic, unbreakable, unseen",
            "bound, deathward, leaper, magmatic, mirror, rootcaller, splitting, totemic, unbreakable, unseen",
        };

        /// <summary>
        /// Registers every boss-star setting under section s. Until this runs, On reports enabled,
        /// and Stars yields zero because both chances fall back to 0.
        /// </summary>
        public static void Bind(ConfigFile config, string s)
        {
            Enabled = RuntimeSettings.Bind(config, s,
                "Boss stars",
                true,
                new ConfigDescription("Bosses summoned at an altar or brought back by the Great Rune of Awakening can come with stars (and on harder presets, modifiers). Off: every boss is star-free.\n" +
                    "Боссы, вызванные на алтаре или возвращённые Великой руной пробуждения, могут выходить со звёздами (на сложных пресетах - и с модификаторами). Выключено - боссы без звёзд."));
            AfterFirstKill = RuntimeSettings.Bind(config, s,
                "Boss stars only after the first kill",
                true,
                new ConfigDescription("On: a boss gets no stars until it has been defeated once in this world. Easy and Normal turn this on, Hard and Merciless off.\n" +
                    "Включено: босс не получает звёзд, пока его хоть раз не убили в этом мире. Лёгкий и нормальный пресеты включают, сложный и жесточайший - выключают."));
            Chance = RuntimeSettings.Bind(config, s,
                "Boss star chance",
                0.25f,
                new ConfigDescription("Chance a summoned boss has at least one star.\n" +
                    "Шанс, что вызванный босс выйдет хотя бы с одной звездой.", new AcceptableValueRange<float>(0f, 1f)));
            SecondChance = RuntimeSettings.Bind(config, s,
                "Boss two-star chance",
                0.05f,
                new ConfigDescription("Chance a summoned boss has two or more stars (part of the chance above). Past two, each further star rolls the \"Chance of each star above two\", up to \"Max stars\" - the one star limit for every creature, bosses included.\n" +
                    "Шанс двух и более звёзд у вызванного босса (часть шанса выше). Дальше каждая звезда бросает «Chance of each star above two» - до «Max stars», единого предела звёзд для всех существ, боссов тоже.", new AcceptableValueRange<float>(0f, 1f)));
            Health = RuntimeSettings.Bind(config, s,
                "Boss star health multiplier",
                1.2f,
                new ConfigDescription("Each boss star multiplies its health: 1.2 is x1.2 per star, stacking (five stars x2.49). 1 - no extra health.\n" +
                    "Каждая звезда босса множит его здоровье: 1,2 - ×1,2 за звезду, звёзды перемножаются (пять - ×2,49). 1 - без прибавки.", new AcceptableValueRange<float>(1f, 3f)));
            Damage = RuntimeSettings.Bind(config, s,
                "Boss star damage multiplier",
                1.2f,
                new ConfigDescription("Each boss star multiplies its damage: 1.2 is x1.2 per star, stacking (five stars x2.49). 1 - no extra damage.\n" +
                    "Каждая звезда босса множит его урон: 1,2 - ×1,2 за звезду, звёзды перемножаются (пять - ×2,49). 1 - без прибавки.", new AcceptableValueRange<float>(1f, 3f)));
            ModsPerStar = RuntimeSettings.Bind(config, s,
                "Boss modifiers per star",
                0,
                new ConfigDescription("How many modifiers each boss star brings. Hard and Merciless set 1.\n" +
                    "Сколько модификаторов приносит каждая звезда босса. Сложный и жесточайший ставят 1.", new AcceptableValueRange<int>(0, 3)));
            ModsOff = RuntimeSettings.Bind(config, s,
                "Modifiers turned off on bosses",
                DefaultModsOff,
                new ConfigDescription("Modifiers that never appear on bosses, by name, separated by commas. " +
                    "Reflection and the ones that make a boss unkillable or split it in two are off by default.\n" +
                    "Какие модификаторы не выпадают на боссах - именами через запятую. Отражение и то, " +
                    "что делает босса неубиваемым или делит его надвое, по умолчанию выключены."));

            // Устаревший заводской список заменяется нынешним.
            if (Array.IndexOf(OldDefaultsModsOff, ModsOff.Value) >= 0)
                ModsOff.Value = DefaultModsOff;
        }

        /// <summary>
        /// Unbound settings count as on.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        // Пресет сложности выставляет настройки звёзд боссов.
        public static void Lay(int preset)
        {
            // Preset numbers as handled here: 0 turns stars off. Presets 2, 3 and 4 get rising
            // chances. Any other number keeps stars enabled but sets both chances to 0. For
            // example, preset 3 gives 0.40 and 0.12, turns AfterFirstKill off and sets one
            // modifier per star.
            bool hard = preset >= 3;
            Put(Enabled, preset != 0);
            Put(AfterFirstKill, !hard);
            Put(Chance, preset == 2 ? 0.25f : preset == 3 ? 0.40f
                : preset == 4 ? 0.60f : 0f);
            Put(SecondChance, preset == 2 ? 0.05f : preset == 3 ? 0.12f
                : preset == 4 ? 0.25f : 0f);
            Put(Health, 1.2f);
            Put(Damage, 1.2f);
            Put(ModsPerStar, hard ? 1 : 0);
        }

        /// <summary>
        /// Writes only when the value differs, so entries that already match are not reassigned.
        /// Floats compare with Mathf.Approximately, so tiny rounding gaps are not treated as a
        /// change.
        /// </summary>
        static void Put(ConfigEntry<bool> e, bool v) { if (e != null && e.Value != v) e.Value = v; }
        static void Put(ConfigEntry<int> e, int v) { if (e != null && e.Value != v) e.Value = v; }
        static void Put(ConfigEntry<float> e, float v) { if (e != null && !Mathf.Approximately(e.Value, v)) e.Value = v; }

        // Предел звёзд - один для всех существ, боссов тоже: «Max stars» из настроек CreatureRarity;
        // без той системы - два.
        public static int Cap => Mathf.Max(0, RarityRoll.MaxStars != null ? RarityRoll.MaxStars.Value : 2);

        // За двумя звёздами каждая бросает «Chance of each star above two» - сколько угодно, лишь бы
        // выпал шанс. Сколько бы ни выпало, выход не выше предела звёзд.
        static int Further(int stars)
        {
            // Counts under two pass through unchanged. From two, each extra star succeeds with
            // chance each (0.5 when the rarity setting is absent) until one roll fails or Cap is
            // reached. Example with Cap 5 and each 0.5: three or more stars 50%, five stars 12.5%.
            // If Cap is below 2 the loop does not run, so the result can exceed Cap; Stars clamps
            // it afterwards.
            if (stars < 2) return stars;
            float each = RarityRoll.ExtraStarChance != null ? RarityRoll.ExtraStarChance.Value : 0.5f;
            while (stars < Cap && UnityEngine.Random.value < each)
                stars++;
            return stars;
        }

        // Сколько звёзд выпадет вызванному боссу: сначала шанс на две, иначе шанс на одну (общий).
        internal static int Stars()
        {
            // One random value is tested against both thresholds, so the two-star band sits inside
            // the one-star band. With chance 0.25 and second 0.05, a roll of 0.03 gives 2, 0.10
            // gives 1 and 0.50 gives 0. Mathf.Max keeps a second chance above the first from
            // shrinking the total. With Cap 1, a two-star result becomes 1.
            float roll = UnityEngine.Random.value;
            float second = SecondChance != null ? SecondChance.Value : 0f;
            float chance = Chance != null ? Chance.Value : 0f;
            int stars = roll < second ? 2 : roll < Mathf.Max(chance, second) ? 1 : 0;
            return Mathf.Min(Further(stars), Cap);
        }

        public static int Of(Character c)
        {
            // Stars are read back from the level: level 3 means two stars. Non-bosses, null and
            // level 1 give 0.
            if (c == null || !c.IsBoss())
                return 0;
            return Mathf.Max(0, c.GetLevel() - 1);
        }

        // Выдать боссу заданное число звёзд без броска: уровень, модификаторы (не меньше одного на звезду,
        // если система легенд работает) и полное здоровье.
        public static void Give(Character c, int stars, int cap = -1)
        {
            ZNetView view = c != null ? c.m_nview : null;
            // Only the owner of a valid network view may change the boss, and a request for zero
            // or fewer stars changes nothing, not even the rolled mark.
            if (view == null || !view.IsValid() || !view.IsOwner() || stars <= 0) return;
            stars = Mathf.Min(stars, cap < 0 ? Cap : cap);
            ZDO zdo = view.GetZDO();
            // The mark is set before the clamped count is checked. A boss cut to zero stars by cap
            // is still marked, so Roll will not give it a second chance.
            zdo.Set(RolledKey, true);
            if (stars <= 0) return;
            zdo.Set(StarsKey, stars);
            c.SetLevel(stars + 1);
            // At least one modifier per star, whatever ModsPerStar says: two stars with
            // ModsPerStar 0 give 2 modifiers; with 3 they give 6.
            int mods = stars * Mathf.Max(1, ModsPerStar != null ? ModsPerStar.Value : 0);
            if (CreatureRarity.Working)
                RarityMods.Fill(c, mods);
            EnemyDifficulty.Ensure(c);
            // Runs after SetLevel and Ensure so the boss starts at the max health those produce.
            c.SetHealth(c.GetMaxHealth());
            Plugin.Log?.LogInfo($"[Звёзды боссов] {c.m_name}: руны Кровавого вызова - звёзд {stars}, модификаторов {mods}");
        }

        // Множитель здоровья за звёзды босса, делённый на его уровень.
        public static float HealthFactor(Character c)
        {
            // The star count comes from the level. The multiplier for level − 1 stars is divided
            // by the level, so level 3 with 1.2 returns StarMore(1.2, 2) / 3. Null or level 1
            // returns 1.
            int star = c != null ? Mathf.Max(1, c.GetLevel()) : 1;
            if (star <= 1)
                return 1f;
            float by = RarityRoll.StarMore(Health != null ? Health.Value : 1.2f, star - 1);
            return by / star;
        }

        public static float DamageFactor(int level)
        {
            // Takes a level rather than a character: level 1 or below passes zero stars to
            // StarMore.
            return RarityRoll.StarMore(Damage != null ? Damage.Value : 1.2f, Mathf.Max(0, level - 1));
        }

        // Ближайший к точке вызова босс того же префаба, которому звёзды ещё не бросались.
        static Character Spawned(OfferingBowl bowl)
        {
            // Fallback when Awake did not catch the boss. It takes the boss of the bowl's boss
            // prefab that is owned here, not yet rolled, and nearest the spawn point.
            string name = bowl != null && bowl.m_bossPrefab != null ? bowl.m_bossPrefab.name : null;
            if (name == null)
                return null;
            Character best = null;
            // This is a squared distance, so only bosses within 30 units of the spawn point
            // qualify.
            float nearest = 900f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !c.IsBoss() || Utils.GetPrefabName(c.gameObject) != name)
                    continue;
                ZNetView view = c.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetBool(RolledKey, false))
                    continue;
                float distance = (c.transform.position - bowl.m_bossSpawnPoint).sqrMagnitude;
                if (distance < nearest)
                {
                    nearest = distance;
                    best = c;
                }
            }
            return best;
        }

        // --- Вызов на алтаре
        // Босс, проснувшийся во время DelayedSpawnBoss, запоминается; после метода ему либо отдаётся
        // кровь алтаря, либо бросаются звёзды.
        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.DelayedSpawnBoss))]
        static class Bowl_Spawn
        {
            /// <summary>
            /// Opens the window in which Character_Awake_Boss records a waking boss. Clearing
            /// summoned drops any boss left from an earlier summon.
            /// </summary>
            static void Prefix()
            {
                summoning = true;
                summoned = null;
            }

            static void Postfix(OfferingBowl __instance)
            {
                // The boss is read and both fields are cleared before anything else, so later
                // awakenings are not taken as this summon.
                Character boss = summoned;
                summoning = false;
                summoned = null;
                // Босс не пойман при пробуждении - ищется у точки вызова.
                if (boss == null)
                    boss = Spawned(__instance);
                if (boss == null)
                {
                    Plugin.Log?.LogWarning("[Звёзды боссов] вызванный босс не найден у алтаря - звёзды не брошены");
                    return;
                }
                // Кровь алтаря даёт звёзды напрямую, иначе - обычный бросок.
                int carried = BossAltarBlood.Spend(__instance);
                if (carried > 0)
                    Give(boss, carried);
                else
                    Roll(boss);
            }

            /// <summary>
            /// Finalizers run even when the spawn method throws, so the window closes and later
            /// awakenings are not taken as summoned. The exception is passed on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                summoning = false;
                summoned = null;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        static class Character_Awake_Boss
        {
            /// <summary>
            /// Runs before other Awake postfixes. Only bosses are recorded; if several wake inside
            /// the summon window, the last one is kept.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Postfix(Character __instance)
            {
                if (__instance == null || !__instance.IsBoss())
                    return;
                if (summoning)
                    summoned = __instance;
                if (rebuilding > 0)
                    reborn.Add(__instance);
            }
        }

        /// <summary>
        /// Shared by the spawn and Awake patches; these fields are meaningful only between the
        /// spawn Prefix and Postfix.
        /// </summary>
        static bool summoning;
        static Character summoned;

        // Боссы, проснувшиеся внутри Reborn: звёзды им бросаются после него.
        static int rebuilding;
        /// <summary>
        /// Filled by the Awake postfix while the rebuilding counter above zero, and emptied by the
        /// outermost Reborn call.
        /// </summary>
        static readonly List<Character> reborn = new List<Character>();

        // Пока идёт make, проснувшиеся боссы копятся; когда внешний вызов кончился, каждому бросаются звёзды.
        internal static void Reborn(System.Action make)
        {
            // Calls can nest, so only the call that brings the counter back to zero rolls. The
            // list is copied and cleared first, so it is empty even if a roll throws. Each roll
            // has its own try/catch, so one failure does not skip the others. Unity objects
            // destroyed meanwhile compare equal to null and are skipped.
            rebuilding++;
            try { make(); }
            finally
            {
                if (--rebuilding == 0 && reborn.Count > 0)
                {
                    var pass = reborn.ToArray();
                    reborn.Clear();
                    foreach (var c in pass)
                        if (c != null)
                            try { Roll(c); }
                            catch (Exception e) { Plugin.Log?.LogWarning($"[Звёзды боссов] {c.m_name}: {e.Message}"); }
                }
            }
        }

        internal static void Roll(Character c)
        {
            ZNetView view = c.m_nview;
            // Only the owner rolls. The rolled mark is checked and set before any other exit
            // below, so a boss that is skipped now — stars off, fixed health, first fight — is
            // never rolled again, even if settings change later.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(RolledKey, false))
                return;
            zdo.Set(RolledKey, true);
            if (!On || !EnemyDifficulty.SystemOn || CreatureStars.ForeignLevels) return;
            if (Selnotix.Api.Creatures.IsLeftAlone(c)) return;
            if (EnemyDifficulty.FixedHealth(c)) return;
            // With this setting on, a boss whose defeat key is not set gets no stars; KilledBefore
            // is false for bosses without a key, so such bosses never get stars while it is on.
            if (AfterFirstKill != null && AfterFirstKill.Value && !KilledBefore(c))
            {
                Plugin.Log?.LogInfo($"[Звёзды боссов] {c.m_name}: первое сражение в мире - без звёзд");
                return;
            }
            float second = SecondChance != null ? SecondChance.Value : 0f;
            float chance = Chance != null ? Chance.Value : 0f;
            int stars = Stars();
            Plugin.Log?.LogInfo($"[Звёзды боссов] {c.m_name}: звёзд {stars} (шанс {chance:0.##}/{second:0.##}, предел {Cap})");
            if (stars <= 0) return;
            zdo.Set(StarsKey, stars);
            c.SetLevel(stars + 1);
            // Unlike Give, no per-star minimum applies: with ModsPerStar 0 the boss gets stars but
            // no modifiers.
            int mods = stars * (ModsPerStar != null ? ModsPerStar.Value : 0);
            if (mods > 0 && CreatureRarity.Working) RarityMods.Fill(c, mods);
            EnemyDifficulty.Ensure(c);
        }

        static bool KilledBefore(Character c)
        {
            // Checks the global key that BossPhases.FinalKey derives from the boss's defeat key;
            // an empty key or a missing ZoneSystem counts as not killed.
            string key = BossPhases.FinalKey(c.m_defeatSetGlobalKey);
            return !string.IsNullOrEmpty(key) && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>
        /// Parsed cache of the ModsOff list; offFrom holds the string instance it was built from.
        /// </summary>
        static readonly HashSet<string> off = new HashSet<string>();
        static string offFrom;

        // Выключен ли модификатор на боссах. Список разбирается заново, когда настройка меняется -
        // её можно переключать на ходу.
        public static bool Silenced(string id)
        {
            string all = ModsOff != null ? ModsOff.Value : DefaultModsOff;
            // The list is parsed again only when the setting holds a different string instance, so
            // repeated calls just test the set. Commas, semicolons and spaces all separate names,
            // and names are lowercased: "Mirror; Bound" becomes {mirror, bound}. The id argument
            // is looked up exactly as passed.
            if (!ReferenceEquals(all, offFrom))
            {
                offFrom = all;
                off.Clear();
                foreach (string m in (all ?? "").Split(new[] { ',', ';', ' ' }))
                {
                    string name = m.Trim().ToLowerInvariant();
                    if (name.Length > 0) off.Add(name);
                }
            }
            return off.Contains(id);
        }

        // Выключить или вернуть один модификатор на боссах: список собирается заново по порядку;
        // false - настройки нет или имя пустое.
        public static bool Silence(string id, bool silence)
        {
            // Splits the current list, lowercases it, and drops empties, duplicates and id. It
            // then adds id back if silence is true, sorts by ordinal and joins with ", ". Example:
            // "mirror, bound" with Silence("leaper", true) becomes "bound, leaper, mirror". The
            // result comes from DifficultyAdmin.Set.
            if (ModsOff == null || string.IsNullOrEmpty(id)) return false;
            List<string> all = new List<string>();
            foreach (string m in (ModsOff.Value ?? "").Split(new[] { ',', ';', ' ' }))
            {
                string name = m.Trim().ToLowerInvariant();
                if (name.Length > 0 && name != id && !all.Contains(name)) all.Add(name);
            }
            if (silence) all.Add(id);
            all.Sort(StringComparer.Ordinal);
            return DifficultyAdmin.Set(ModsOff, string.Join(", ", all.ToArray()));
        }
    }
}
