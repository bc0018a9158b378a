using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class RarityRoll
    {
        // Keys of the per-creature state kept on the ZDO.
        public const string DoneKey = "pt.crar.done";
        public const string StarsKey = "pt.crar.stars";

        const string SeedKey = "pt.crar.seed";
        const string BaseKey = "pt.crar.base";
        const string HeirKey = "pt.crar.heirmods";
        public const string ManualKey = "pt.crar.manual";

        const float VanillaStep = 0.1f;                 // vanilla's chance constant, 10 percentage points per star

        // Configuration entries.
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> StarChance;
        public static ConfigEntry<float> StarHealth;
        public static ConfigEntry<float> StarDamage;
        public static ConfigEntry<float> StarLoot;
        public static ConfigEntry<int> ModsPerStar;
        public static ConfigEntry<int> MaxStars;
        public static ConfigEntry<bool> StarsNearCentre;
        public static ConfigEntry<float> ModChance;
        public static ConfigEntry<float> ExtraStarChance;
        public static ConfigEntry<float> ModReward;

        // Set while this class itself calls SetLevel, so the SetLevel patch does not take the new level
        // as the creature's base stars.
        [System.ThreadStatic]
        static bool ours;

        static uint Mix(uint x)
        {
            x ^= x >> 16; x *= 2146121005u; x ^= x >> 15; x *= 2221713035u; x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// Returns a value in [0, 1) fixed by seed and index, so the same creature rerolls to the
        /// same result.
        /// </summary>
        static float Luck(int seed, int k) { return Mix((uint)seed * 0x9E3779B1U ^ Mix((uint)k + 0x632BE5ABu)) / 4294967296f; }

        // Number of further stars: consecutive deterministic rolls under the chance, at most 48.
        static int ExtraFor(int seed, float chance)
        {
            int j;
            // Stops at the first roll at or above the chance, so the count is the run length. A
            // chance of 0 gives 0, and 48 is the hard cap.
            for (j = 0; j < 48 && Luck(seed, 1 + j) < chance; j++) { }
            return j;
        }

        public static void Bind(ConfigFile config)
        {
            string S = CreatureRarity.Section;
            Enabled = RuntimeSettings.Bind(config, S, "Creature rarity enabled", true, new ConfigDescription(
                "MASTER SWITCH for the star settings below, the modifiers, the glow and the name over the health " +
                "bar. Off: stars are entirely vanilla and nobody wears modifiers. The biome ladder is a separate " +
                "switch.\n" +
                "ГЛАВНЫЙ ВЫКЛЮЧАТЕЛЬ звёздных настроек ниже, модификаторов, свечения и имени над полосой. " +
                "Выключено - звёзды целиком ванильные, модификаторов ни у кого нет. Лестница биомов выключается " +
                "отдельно."));
            Enabled.SettingChanged += delegate { EnemyDifficulty.RefreshRarity(); };
            StarChance = RuntimeSettings.Bind(config, S, "Star chance", 0.18f, new ConfigDescription(
                "Chance of each star step for a creature that can have stars. 0.10 is vanilla. At 0.18 one " +
                "creature in seven gets one star and one in thirty gets two.\n" +
                "Шанс каждого шага звезды у существа, которому звёзды положены. 0,10 - как в ванили. При 0,18 " +
                "одну звезду получает каждое седьмое существо, две - каждое тридцатое.",
                new AcceptableValueRange<float>(0f, 0.7f)));
            ModsPerStar = RuntimeSettings.Bind(config, S, "Modifiers per star", 1, new ConfigDescription(
                "How many modifiers a creature wears for each of its stars.\n" +
                "Сколько модификаторов носит существо за каждую свою звезду.",
                new AcceptableValueRange<int>(0, 3)));
            ModChance = RuntimeSettings.Bind(config, S, "Modifier chance per star", 1f, new ConfigDescription(
                "Chance that each star brings its modifiers. 1 means every star does; 0.5 - about half of them.\n" +
                "Шанс, что звезда приносит свои модификаторы. 1 - каждая звезда; 0,5 - примерно половина.",
                new AcceptableValueRange<float>(0f, 1f)));
            MaxStars = RuntimeSettings.Bind(config, S, "Max stars", 8, new ConfigDescription(
                "How many stars a creature can reach (vanilla stops at 2). The difficulty preset sets it: easy 4, " +
                "normal 5, hard 7, merciless 8. Above two, a creature that already has two stars keeps rolling the " +
                "chance below for each next star.\n" +
                "Сколько звёзд может набрать существо (в ванили - не больше 2). Его ставит пресет сложности: " +
                "лёгкий 4, нормальный 5, сложный 7, жесточайший 8. Выше двух существо, уже набравшее две звезды, " +
                "бросает шанс ниже на каждую следующую.",
                new AcceptableValueRange<int>(2, 50)));
            ExtraStarChance = RuntimeSettings.Bind(config, S, "Chance of each star above two", 0.5f, new ConfigDescription(
                "Chance of every further star past the second, up to the maximum above. At 0.5 a two-star creature " +
                "has a one-in-two chance of a third, one-in-four of a fourth, and so on.\n" +
                "Шанс каждой следующей звезды после второй, до максимума выше. При 0,5 у двухзвёздного существа " +
                "третья звезда выпадает в половине случаев, четвёртая - в четверти, и так далее.",
                new AcceptableValueRange<float>(0f, 0.95f)));
            StarsNearCentre = RuntimeSettings.Bind(config, S, "Stars near the world centre", false, new ConfigDescription(
                "Off is vanilla: creatures close to the world centre (early Meadows) never get stars, whatever " +
                "the star chance. On: they roll stars with the same chance as everywhere else.\n" +
                "Выключено - как в ванили: существа у центра мира (ранние Луга) звёзд не получают при любом шансе. " +
                "Включено - бросают звёзды с тем же шансом, что и везде."));
            StarHealth = RuntimeSettings.Bind(config, S, "Star health multiplier", 1.2f, new ConfigDescription(
                "Each star multiplies a creature's health: 1.2 is x1.2 per star, stacking (two stars x1.44, five " +
                "x2.49, eight x4.3). It replaces vanilla's +100% per star. 1 - stars add no health.\n" +
                "Каждая звезда множит здоровье существа: 1,2 - ×1,2 за звезду, звёзды перемножаются (две - ×1,44, " +
                "пять - ×2,49, восемь - ×4,3). Заменяет ванильные +100% за звезду. 1 - звёзды здоровья не прибавляют.",
                new AcceptableValueRange<float>(1f, 3f)));
            StarDamage = RuntimeSettings.Bind(config, S, "Star damage multiplier", 1.2f, new ConfigDescription(
                "Each star multiplies a creature's damage: 1.2 is x1.2 per star, stacking. It replaces vanilla's " +
                "+50% per star.\n" +
                "Каждая звезда множит урон существа: 1,2 - ×1,2 за звезду, звёзды перемножаются. Заменяет " +
                "ванильные +50% за звезду.",
                new AcceptableValueRange<float>(1f, 3f)));
            StarLoot = RuntimeSettings.Bind(config, S, "Star loot bonus", 0.5f, new ConfigDescription(
                "Increased amount per star of the extra biome item a rune monolith guard gives: 0.5 means +50% per " +
                "star, counting at most 8 stars. A creature's own drops follow vanilla (the game doubles a row's " +
                "chance or amount per star).\n" +
                "Прибавка количества за звезду к лишней вещи биома, что даёт страж рунного монолита: 0,5 - +50% за " +
                "звезду, считается не больше 8 звёзд. Собственная добыча существа - ванильная (игра удваивает шанс " +
                "или количество строки за звезду).",
                new AcceptableValueRange<float>(0f, 5f)));
            ModReward = RuntimeSettings.Bind(config, S, "Reward per modifier", 0.5f, new ConfigDescription(
                "Extra Path of Selnotix loot amount and experience for each modifier a creature wears: 0.5 is +50% " +
                "per modifier. The creature's own (vanilla) drops are not affected.\n" +
                "Прибавка количества добычи Path of Selnotix и опыта за каждый модификатор на существе: 0,5 - +50% " +
                "за модификатор. Собственную (ванильную) добычу существа не меняет.",
                new AcceptableValueRange<float>(0f, 5f)));
            MaxStars.SettingChanged += delegate { EnemyDifficulty.RefreshRarity(); };
            ExtraStarChance.SettingChanged += delegate { EnemyDifficulty.RefreshRarity(); };
            ModChance.SettingChanged += delegate { EnemyDifficulty.RefreshRarity(); };
            ModsPerStar.SettingChanged += delegate { EnemyDifficulty.RefreshRarity(); };
            StarHealth.SettingChanged += delegate { EnemyDifficulty.RefreshRarity(); };
        }

        // Chance of each star step: the configured one while rarity works, vanilla's otherwise.
        public static float Chance()
        {
            // 0.18 is used before the config is bound.
            if (CreatureRarity.Working) return StarChance == null ? 0.18f : StarChance.Value;
            return VanillaStep;
        }

        public static int ModsFor(int stars) => stars * (ModsPerStar == null ? 1 : ModsPerStar.Value);

        public static float StarMore(float perStar, int stars)
        {
            // A per-star factor below 1 counts as 1, so stars never weaken a creature. Zero or
            // negative stars give 1.
            return stars > 0 ? Mathf.Pow(Mathf.Max(1f, perStar), stars) : 1f;
        }

        // Factors that replace vanilla's per-star health (x level) and damage (+50% per star) bonuses
        // with the configured per-star multipliers; a boss keeps its own ladder.
        public static float HealthFactor(Character c)
        {
            // Bosses take their factor from their own ladder, or 1 when levels are handled
            // elsewhere.
            if (c != null && c.IsBoss()) return CreatureStars.ForeignLevels ? 1f : BossStars.HealthFactor(c);
            if (c == null || !CreatureRarity.Working || StarHealth == null || CreatureStars.ForeignLevels) return 1f;
            int steps = Mathf.Max(1, c.GetLevel()) - 1;                 // stars; level 1 has none
            if (steps <= 0) return 1f;
            // Vanilla multiplies health by the level, so this divides that back out. For example,
            // at 1.2 with two stars: 1.44 / 3 = 0.48, and vanilla's x3 brings the net to x1.44.
            return StarMore(StarHealth.Value, steps) / (steps + 1);     // undoes vanilla's x level health
        }

        public static float DamageFactor(int level)
        {
            // Without rarity this matches vanilla's +50% per star. For example, two stars gives
            // 2.0.
            int steps = Mathf.Max(0, level - 1);
            return CreatureRarity.Working && StarDamage != null ? StarMore(StarDamage.Value, steps)
                : 1f + steps * 0.5f;
        }

        public static float LootBonus => StarLoot == null ? 0.5f : StarLoot.Value;

        // How many modifiers the creature wears.
        public static int ModCount(Character c)
        {
            int n = 0;
            var m = RarityMods.On(c);
            foreach (var _ in RarityMods.Each(m)) n++;
            return n;
        }

        // Extra reward share for the modifiers the creature wears.
        public static float ModRewardShare(Character c)
        {
            // No modifier reward while rarity is off.
            return !CreatureRarity.Working ? 0f : (ModReward == null ? 0.5f : ModReward.Value) * ModCount(c);
        }

        // Same, but counting no more modifiers than maxStars stars can carry at the larger of the
        // creature and boss per-star modifier counts.
        public static float ModRewardShare(Character c, int maxStars)
        {
            if (!CreatureRarity.Working) return 0f;
            // Per-star count is never below 1, so the cap is never zero when maxStars is positive.
            int per = Mathf.Max(1, Mathf.Max(ModsPerStar == null ? 1 : ModsPerStar.Value,
                BossStars.ModsPerStar == null ? 0 : BossStars.ModsPerStar.Value));
            // The modifier count is capped. For example, at 2 per star with maxStars 3, no more
            // than 6 modifiers pay out; at 0.5 each that is at most +300%.
            return (ModReward == null ? 0.5f : ModReward.Value) * Mathf.Min(ModCount(c), maxStars * per);
        }

        // Shifts vanilla's level-up chance (in percent) by the difference between the star chance and
        // vanilla's step, capped at 70; a chance vanilla leaves at zero stays zero.
        static float LevelUp(float vanilla, Vector3 at)
        {
            if (!CreatureRarity.Working || vanilla <= 0f || CreatureStars.ForeignLevels) return vanilla;
            // The shift is in percentage points. For example, vanilla 10 with a star chance of
            // 0.18 gives 10 + 8 = 18, and the result is clamped to 0..70.
            return Mathf.Clamp(vanilla + (Chance() - VanillaStep) * 100f, 0f, 70f);
        }

        // True for a hostile, non-boss creature prefab spawning in the stage it belongs to.
        static bool HomeHostile(GameObject prefab, Vector3 at)
        {
            if (prefab == null || !CreatureRarity.Working || CreatureStars.ForeignLevels) return false;
            Character ch = prefab.GetComponent<Character>();
            // Bosses, atmospheric creatures and prefabs without AI never count as home hostiles.
            if (ch == null || ch.m_boss || CreatureRarity.Atmospheric(ch) || ch.GetComponent<BaseAI>() == null) return false;
            Character.Faction f = ch.m_faction;
            if (f == Character.Faction.AnimalsVeg || f == Character.Faction.Players || f == Character.Faction.PlayerSpawned || f == Character.Faction.Dverger) return false;
            EnemyDifficulty.Stage s = EnemyDifficulty.Classify(prefab.name);
            // A prefab with no stage never counts; the stage must match the one at the spawn
            // point.
            return s != EnemyDifficulty.Stage.None && s == EnemyDifficulty.StageAt(at);
        }

        // Rolls further levels up to maxLevel, each with the star chance.
        public static void RollStars(Character c, int maxLevel = 3)
        {
            if (c == null || CreatureRarity.Atmospheric(c) || !CreatureRarity.Working || CreatureStars.ForeignLevels) return;
            float chance = Chance();
            int level = Mathf.Max(1, c.GetLevel());
            while (level < maxLevel && UnityEngine.Random.value < chance) level++;
            // Never lowers the level, and makes no call when nothing was gained.
            if (level > c.GetLevel()) c.SetLevel(level);
        }

        // Adds one earned star and one inherited modifier to the creature and gives it the given modifiers.
        public static void StarWithModifier(Character c, RarityMods.Mod mods)
        {
            ZNetView nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return;
            // Ownership may not pass at once, so the second check returns without writing when it
            // is still held elsewhere.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            int before = CreatureStars.Of(c);
            // When no base is stored yet, it is taken from the current stars capped at 2. The
            // earned star is added on top, and the base never goes below 1.
            z.Set(BaseKey, Mathf.Max(z.GetInt(BaseKey, Mathf.Min(before, 2)), 0) + 1);
            // Each call adds one inherited modifier. Sync counts these on top of the rolled ones.
            z.Set(HeirKey, z.GetInt(HeirKey, 0) + 1);
            RarityMods.Set(c, mods);
            Sync(c);
        }

        // On the owner: brings the creature to its rolled stars, rarity tier and modifiers.
        public static void Sync(Character c)
        {
            if (c == null || RarityMods2.Spawning || !CreatureRarity.Working) return;
            if (RarityMods2.IsHalf(c) || RarityMods3.IsMinion(c)) return;
            // Creatures not eligible lose their modifiers and rarity instead of being synced.
            if (!CreatureRarity.Eligible(c)) { Strip(c); return; }
            ZNetView nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            // Written only when unset, to avoid a ZDO write on every sync.
            if (!z.GetBool(StarsKey, false)) z.Set(StarsKey, true);
            int seed = z.GetInt(SeedKey, 0);
            // 0 marks an unrolled seed. The range starts at 1, so a stored seed is never 0 and is
            // kept from then on.
            if (seed == 0) { seed = UnityEngine.Random.Range(1, int.MaxValue); z.Set(SeedKey, seed); }
            int vanilla = CreatureStars.Of(c);
            // A creature marked manual keeps its current stars; no extra roll applies.
            bool fixedUp = z.GetBool(ManualKey, false);
            int fresh = z.GetInt(BaseKey, -1);
            // A negative value means no base is stored yet. The base is then taken from the
            // current stars capped at 2, so higher vanilla levels are not counted as base.
            if (fresh < 0)
            {
                fresh = Mathf.Min(vanilla, 2);
                z.Set(BaseKey, fresh);
            }
            int target = fresh;
            // A creature with two base stars rolls further stars from its seed, up to the maximum, and
            // never drops below its base stars.
            if (!fixedUp && fresh >= 2 && !CreatureStars.ForeignLevels)
            {
                int ceiling = MaxStars != null ? MaxStars.Value : 2;
                float more = ExtraStarChance != null ? ExtraStarChance.Value : 0.5f;
                // Extra stars come from the seed, so every Sync on any owner gives the same count.
                // For example, base 2 with three rolls under the chance and a maximum of 8 gives
                // min(2+3, 8) = 5 stars.
                target = Mathf.Min(fresh + ExtraFor(seed, more), Mathf.Max(ceiling, 2));
                // Keeps the result at no less than the base stars, but still no higher than the
                // maximum. A base above the ceiling is pulled down to the ceiling.
                target = Mathf.Max(target, Mathf.Min(fresh, Mathf.Max(ceiling, 2)));
            }
            // Manually set stars, or levels handled elsewhere, stand as they are.
            if (fixedUp || CreatureStars.ForeignLevels) target = vanilla;
            // Sync runs again from the SetLevel postfix. The promoting set keeps that nested call
            // from setting the level a second time while this one is still running.
            if (target != vanilla && !promoting.Contains(c))
            {
                bool o = ours; ours = true; promoting.Add(c);
                // Levels count one above stars (level 1 has no stars). The previous value of ours
                // is restored even if SetLevel throws.
                try { c.SetLevel(target + 1); } finally { ours = o; promoting.Remove(c); }
                // Reread after the change, so tier and modifiers follow the level the creature
                // actually took.
                vanilla = CreatureStars.Of(c);
            }
            ItemRarity rarity = CreatureStars.Tier(vanilla);
            if (CreatureRarity.Of(c) != rarity) CreatureRarity.Set(c, rarity);
            // Modifiers: a deterministic share of the stars ("Modifier chance per star") plus inherited
            // ones, capped at what all stars carry.
            float modChance = ModChance != null ? ModChance.Value : 1f;
            int shown = 0;
            for (int k = 0; k < vanilla; k++)
                if (modChance >= 1f || Luck(seed, 1000 + k) < modChance) shown++;
            // Inherited modifiers add to the rolled ones, but the total never exceeds what all
            // stars carry. For example, 1 per star, 4 stars, 2 rolled and 1 inherited gives min(3,
            // 4) = 3.
            RarityMods.Fill(c, Mathf.Min(ModsFor(shown) + z.GetInt(HeirKey, 0), ModsFor(vanilla)));
        }

        static void Strip(Character c)
        {
            // Players, bosses and dead creatures are left untouched; only the owner writes.
            if (c.IsPlayer() || c.IsBoss() || c.IsDead()) return;
            ZNetView nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Tamed creatures are handed to their own star handling, and nothing further is done
            // here.
            if (c.IsTamed()) { CreatureStars.Tamed(c); return; }
            if (CreatureRarity.Atmospheric(c) && c.GetLevel() != 1)
            {
                bool o = ours; ours = true;
                try { c.SetLevel(1); } finally { ours = o; }
            }
            ZDO z = nv.GetZDO();
            if (RarityMods.Read(z) != 0) RarityMods.Set(c, RarityMods.Mod.None);
            // The rarity is reset only when one is stored, to avoid needless ZDO writes.
            if (z.GetInt("pt.crar", 0) != 0) CreatureRarity.Set(c, ItemRarity.Common);
        }

        // Creatures whose level Sync is changing right now, so the SetLevel it triggers does not promote again.
        static readonly HashSet<Character> promoting = new HashSet<Character>();

        // With "Stars near the world centre" on, the spawn's minimum centre distance for level-ups is
        // zeroed for the duration of the call.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        static class SpawnSystem_CentreStars
        {
            static void Prefix(SpawnSystem.SpawnData critter, out float __state)
            {
                // -1 tells the finalizer nothing was changed. The finalizer also runs when Spawn
                // throws, so the distance is always restored.
                __state = -1f;
                if (critter == null || StarsNearCentre == null || !StarsNearCentre.Value || !CreatureRarity.Working) return;
                __state = critter.m_levelUpMinCenterDistance;
                critter.m_levelUpMinCenterDistance = 0f;
            }

            static void Finalizer(SpawnSystem.SpawnData critter, float __state)
            {
                if (__state >= 0f && critter != null) critter.m_levelUpMinCenterDistance = __state;
            }
        }

        // A creature spawning in its home stage may reach level 3 (two stars); the spawn data's own
        // maximum is restored after the call. Event spawns are left alone.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        static class SpawnSystem_HomeLevels
        {
            static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner, out int __state)
            {
                __state = -1;
                // Event spawns and spawn data already allowing level 3 or more are left as they
                // are.
                if (critter == null || eventSpawner || critter.m_maxLevel >= 3 || !HomeHostile(critter.m_prefab, spawnPoint)) return;
                __state = critter.m_maxLevel;
                critter.m_maxLevel = 3;
            }

            static void Finalizer(SpawnSystem.SpawnData critter, int __state)
            {
                if (__state >= 0 && critter != null) critter.m_maxLevel = __state;
            }
        }

        // The same for creature spawners: both the spawner's maximum and its location's override are
        // raised to 3 for the call and restored afterwards.
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        static class CreatureSpawner_HomeLevels
        {
            static void Prefix(CreatureSpawner __instance, out (int spawner, int location) __state)
            {
                __state = (-1, -1);
                if (__instance == null || !HomeHostile(__instance.m_creaturePrefab, __instance.transform.position)) return;
                // Only a maximum below 3 is raised. A location override below 0 is left untouched.
                if (__instance.m_maxLevel < 3) { __state.spawner = __instance.m_maxLevel; __instance.m_maxLevel = 3; }
                Location loc = __instance.m_location;
                if (loc != null && loc.m_enemyMaxLevelOverride >= 0 && loc.m_enemyMaxLevelOverride < 3)
                { __state.location = loc.m_enemyMaxLevelOverride; loc.m_enemyMaxLevelOverride = 3; }
            }

            static void Finalizer(CreatureSpawner __instance, (int spawner, int location) __state)
            {
                // Each value is restored only if the prefix changed it.
                if (__instance == null) return;
                if (__state.spawner >= 0) __instance.m_maxLevel = __state.spawner;
                if (__state.location >= 0 && __instance.m_location != null) __instance.m_location.m_enemyMaxLevelOverride = __state.location;
            }
        }

        // The spawn system's level-up chance follows the star chance.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance), typeof(Vector3), typeof(float))]
        static class SpawnSystem_GetLevelUpChance
        {
            static void Postfix(Vector3 position, ref float __result)
            {
                __result = LevelUp(__result, position);
            }
        }

        // So does a spawn area's.
        [HarmonyPatch(typeof(SpawnArea), "GetLevelUpChance")]
        static class SpawnArea_GetLevelUpChance
        {
            static void Postfix(SpawnArea __instance, ref float __result)
            {
                if (__instance != null) __result = LevelUp(__result, __instance.transform.position);
            }
        }

        // Every level change of a creature is synced.
        [HarmonyPatch(typeof(Character), "SetLevel")]
        static class Character_SetLevel_Sync
        {
            static void Postfix(Character __instance)
            {
                // Players have no stars to sync.
                if (__instance is Player) return;
                // A SetLevel not made by this class sets the creature's base stars.
                if (!ours)
                {
                    ZNetView bnv = __instance.m_nview;
                    // A level set from outside, by vanilla spawning or a command, becomes the new
                    // base that further stars are rolled on.
                    if (bnv != null && bnv.IsValid() && bnv.IsOwner()) bnv.GetZDO().Set(BaseKey, CreatureStars.Of(__instance));
                }
                RarityRoll.Sync(__instance);
            }
        }

        // Every creature is synced once it wakes.
        [HarmonyPatch(typeof(Character), "Awake")]
        static class Character_Awake_Roll
        {
            static void Postfix(Character __instance)
            {
                if (!(__instance is Player)) RarityRoll.Sync(__instance);
            }
        }
    }

    // Flat regeneration for the local player: stamina and eitr once their regen delay has run out and
    // while not full, health always; each scaled by the matching percent stat.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
    internal static class RegenFlat
    {
        static void Postfix(Player __instance, float dt)
        {
            // Only the local player gets the bonus, and only while alive.
            if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
            StatSet s = Progress.Current?.Stats;
            if (s == null) return;
            float stam = s.Flat(Stat.StaminaRegenPct);
            if (stam > 0f && __instance.m_staminaRegenTimer <= 0f && __instance.GetStamina() < __instance.GetMaxStamina())
            {
                float more = 1f + s.Get(Stat.StaminaRegenPct);
                // Flat amount per second, scaled by the percent stat and by dt. A percent at or
                // below -100% gives nothing.
                __instance.AddStamina(stam * Mathf.Max(0f, more) * dt);
            }
            float eitr = s.Flat(Stat.EitrRegenPct);
            // Players without eitr get no eitr regeneration.
            if (eitr > 0f && __instance.GetMaxEitr() > 0f && __instance.m_eitrRegenTimer <= 0f && __instance.GetEitr() < __instance.GetMaxEitr())
            {
                float more = 1f + s.Get(Stat.EitrRegenPct);
                __instance.AddEitr(eitr * Mathf.Max(0f, more) * dt);
            }
            float health = s.Flat(Stat.HealthRegenPct);
            if (health > 0f)
            {
                float more = 1f + s.Get(Stat.HealthRegenPct);
                // Health has no timer or fullness check here; it goes through the mod's own health
                // mechanic.
                Mechanics.FlatHealth(health * Mathf.Max(0f, more) * dt);
            }
        }
    }
}
