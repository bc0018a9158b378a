/*
 * Decides and applies the star count and modifier count of wild creatures, and turns stars into
 * health, damage and reward multipliers. Settings are bound once. Sync is the central pass, run
 * from the Character Awake and SetLevel postfixes. It keeps per-creature state in the ZDO (a seed,
 * a counted base, inherited modifier slots and a manual flag) and derives stars from a seeded luck
 * ladder, so repeated passes give the same answer. Spawn patches raise level caps and
 * centre-distance limits for one spawn call and restore them in finalizers, while level-up chance
 * postfixes add the mod's extra star step. The stamping, ours and promoting flags stop Sync and
 * the SetLevel postfix from re-entering each other.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Encounters.Mirror;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace PassiveTree
{
    public static partial class RarityRoll
    {
        public const string DoneKey = "pt.crar.done";
        /// <summary>
        /// Sync sets this flag true the first time an owner processes a creature that passes the
        /// eligibility check.
        /// </summary>
        public const string StarsKey = "pt.crar.stars";

        // Vanilla's own per-star step. The level-up chance adds only the part of the mod's chance above it.
        private const float VanillaStep = 0.1f;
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

        // Per-creature state lives in the creature's ZDO.
        internal const string SeedKey = "pt.crar.seed";   // the per-creature RNG seed
        private const string BaseKey = "pt.crar.base";    // how many of its stars it came with (-1 until first counted)
        private const string HeirKey = "pt.crar.heirmods"; // extra modifiers granted together with a star
        public const string ManualKey = "pt.crar.manual"; // stars set by hand: the per-creature roll is skipped
        /// <summary>
        /// Re-entrancy guard for ContentRules.Stamp inside Sync: if stamping leads back into Sync,
        /// the nested call skips the stamp instead of recursing.
        /// </summary>
        private static bool stamping;
        /// <summary>
        /// True while this class itself calls SetLevel, so the SetLevel postfix does not treat the
        /// new level as an outside change and overwrite the counted base. ThreadStatic keeps the
        /// flag per thread, and callers save and restore the previous value so nested calls unwind
        /// correctly.
        /// </summary>
        [System.ThreadStatic] private static bool ours;

        /// <summary>
        /// Integer bit mixer: alternating xor-shifts and multiplications spread every input bit
        /// across the output, so neighbouring seeds or indices give unrelated values.
        /// </summary>
        private static uint Mix(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352du;
            x ^= x >> 15;
            x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }

        // 0..1, a deterministic ladder of luck keyed on the creature's seed: added stars are a prefix of one sequence, so turning MaxStars or ExtraStarChance up never takes away a star the creature already has.
        private static float Luck(int seed, int k) => (float)Mix((uint)(seed * unchecked((int)0x9E3779B1)) ^ Mix((uint)(k + 0x63CC1BC3))) / 4294967296f;

        /// <summary>
        /// Counts how many luck rungs in a row, starting at rung 1, fall below chance, stopping at
        /// the first miss or at 48. Example: rungs 0.3, 0.7, 0.2 with chance 0.5 give 1, because
        /// rung 2 misses; raising chance to 0.8 gives 3. The rungs never change for a seed, so a
        /// higher chance only extends the run. A chance of 0 gives 0.
        /// </summary>
        private static int ExtraFor(int seed, float chance)
        {
            int n = 0;
            while (n < 48 && Luck(seed, n + 1) < chance) n++;
            return n;
        }

        /// <summary>
        /// Binds every rarity setting through RuntimeSettings.Bind. The settings that change a
        /// living creature's stars, modifiers or health (master switch, max stars, extra star
        /// chance, modifier chance, modifiers per star, star health) call
        /// EnemyDifficulty.RefreshRarity when changed. The others are read each time they are used.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            string Section = CreatureRarity.Section;
            Enabled = RuntimeSettings.Bind(config, Section, "Creature rarity enabled", true, new ConfigDescription("MASTER SWITCH for the star settings below, the modifiers, the glow and the name over the health bar. Off: stars are entirely vanilla and nobody wears modifiers. The biome ladder is a separate switch.\n" + "ГЛАВНЫЙ ВЫКЛЮЧАТЕЛЬ звёздных настроек ниже, модификаторов, свечения и имени над полосой. Выключено - звёзды целиком ванильные, модификаторов ни у кого нет. Лестница биомов выключается отдельно."));
            Enabled.SettingChanged += (sender, args) => EnemyDifficulty.RefreshRarity();
            StarChance = RuntimeSettings.Bind(config, Section, "Star chance", 0.18f, new ConfigDescription("Chance of each star step for a creature that can have stars. 0.10 is vanilla. At 0.18 one creature in seven gets one star and one in thirty gets two.\n"
                + "Шанс каждого шага звезды у существа, которому звёзды положены. 0,10 - как в ванили. При 0,18 одну звезду получает каждое седьмое существо, две - каждое тридцатое.", new AcceptableValueRange<float>(0f, 0.7f)));
            ModsPerStar = RuntimeSettings.Bind(config, Section, "Modifiers per star", 1, new ConfigDescription("How many modifiers a creature wears for each of its stars.\nСколько модификаторов носит существо за каждую свою звезду.", new AcceptableValueRange<int>(0, 3)));
            ModChance = RuntimeSettings.Bind(config, Section, "Modifier chance per star", 1f, new ConfigDescription("Chance that each star brings its modifiers. 1 means every star does; 0.5 - about half of them.\n"
                + "Шанс, что звезда приносит свои модификаторы. 1 - каждая звезда; 0,5 - примерно половина.", new AcceptableValueRange<float>(0f, 1f)));
            MaxStars = RuntimeSettings.Bind(config, Section, "Max stars", 8, new ConfigDescription("How many stars a creature can reach (vanilla stops at 2). The difficulty preset sets it: easy 4, normal 5, hard 7, merciless 8, absolute evil 16. Loot and experience count at most 8 stars whatever this is. Above two, a creature that already has two stars keeps rolling the chance below for each next star.\n" +
                "Сколько звёзд может набрать существо (в ванили - не больше 2). Его ставит пресет сложности: лёгкий 4, нормальный 5, сложный 7, жесточайший 8, абсолютное зло 16. Добыча и опыт считают не больше 8 звёзд при любом пределе. Выше двух существо, уже набравшее две звезды, бросает шанс ниже на каждую следующую.", new AcceptableValueRange<int>(2, 50)));
            ExtraStarChance = RuntimeSettings.Bind(config, Section, "Chance of each star above two", 0.50f, new ConfigDescription("Chance of every further star past the second, up to the maximum above. At 0.5 a two-star creature has a one-in-two chance of a third, one-in-four of a fourth, and so on.\n"
                + "Шанс каждой следующей звезды после второй, до максимума выше. При 0,5 у двухзвёздного существа третья звезда выпадает в половине случаев, четвёртая - в четверти, и так далее.", new AcceptableValueRange<float>(0f, 0.95f)));
            StarsNearCentre = RuntimeSettings.Bind(config, Section, "Stars near the world centre", false, new ConfigDescription("Off is vanilla: creatures close to the world centre (early Meadows) never get stars, whatever the star chance. On: they roll stars with the same chance as everywhere else.\nВыключено - как в ванили: существа у центра мира (ранние Луга) звёзд не получают при любом шансе. Включено - бросают звёзды с тем же шансом, что и везде."));
            StarHealth = RuntimeSettings.Bind(config, Section, "Star health multiplier", 1.2f, new ConfigDescription("Each star multiplies a creature's health: 1.2 is x1.2 per star, stacking (two stars x1.44, five x2.49, eight x4.3). It replaces vanilla's +100% per star. 1 - stars add no health.\n"
                + "Каждая звезда множит здоровье существа: 1,2 - ×1,2 за звезду, звёзды перемножаются (две - ×1,44, пять - ×2,49, восемь - ×4,3). Заменяет ванильные +100% за звезду. 1 - звёзды здоровья не прибавляют.", new AcceptableValueRange<float>(1f, 3f)));
            StarDamage = RuntimeSettings.Bind(config, Section, "Star damage multiplier", 1.2f, new ConfigDescription("Each star multiplies a creature's damage: 1.2 is x1.2 per star, stacking. It replaces vanilla's +50% per star.\nКаждая звезда множит урон существа: 1,2 - ×1,2 за звезду, звёзды перемножаются. Заменяет ванильные +50% за звезду.", new AcceptableValueRange<float>(1f, 3f)));
            StarLoot = RuntimeSettings.Bind(config, Section, "Star loot bonus", 0.5f, new ConfigDescription("Increased amount per star of the extra biome item a rune monolith guard gives: 0.5 means +50% per star, counting at most 8 stars. A creature's own drops follow vanilla (the game doubles a row's chance or amount per star).\n"
                + "Прибавка количества за звезду к лишней вещи биома, что даёт страж рунного монолита: 0,5 - +50% за звезду, считается не больше 8 звёзд. Собственная добыча существа - ванильная (игра удваивает шанс или количество строки за звезду).", new AcceptableValueRange<float>(0f, 5f)));
            ModReward = RuntimeSettings.Bind(config, Section, "Reward per modifier", 0.5f, new ConfigDescription("Extra Path of Selnotix loot amount and experience for each modifier a creature wears: 0.5 is +50% per modifier. The creature's own (vanilla) drops are not affected.\n"
                + "Прибавка количества добычи Path of Selnotix и опыта за каждый модификатор на существе: 0,5 - +50% за модификатор. Собственную (ванильную) добычу существа не меняет.", new AcceptableValueRange<float>(0f, 5f)));
            MaxStars.SettingChanged += (sender, args) => EnemyDifficulty.RefreshRarity();
            ExtraStarChance.SettingChanged += (sender, args) => EnemyDifficulty.RefreshRarity();
            ModChance.SettingChanged += (sender, args) => EnemyDifficulty.RefreshRarity();
            ModsPerStar.SettingChanged += (sender, args) => EnemyDifficulty.RefreshRarity();
            StarHealth.SettingChanged += (sender, args) => EnemyDifficulty.RefreshRarity();
        }

        // What a star step rolls: the configured mod chance while the mod runs, vanilla's own 10% when it is off.
        public static float Chance()
        {
            // Before Bind has run, the setting is null and the default 0.18 is used.
            if (CreatureRarity.Working) return StarChance == null ? 0.18f : StarChance.Value;
            return VanillaStep;
        }

        // Modifiers for N stars on the current settings.
        public static int ModsFor(int stars) => stars * (ModsPerStar != null ? ModsPerStar.Value : 1);

        // A stat multiplied once per star: perStar^stars, never less than 1 per star.
        public static float StarMore(float perStar, int stars) => stars > 0 ? Mathf.Pow(Mathf.Max(1f, perStar), stars) : 1f;

        /// <summary>
        /// Health multiplier for a creature at its current level; bosses are handed to BossStars.
        /// For other creatures, level 3 at 1.2 per star gives 1.2^2 / 3 = 0.48. Dividing by the
        /// level cancels a ×level health scale (the +100% per star the setting says it replaces),
        /// so the net is ×1.44. Level 1 or below, a null creature, the mod off or levels owned
        /// elsewhere give 1.
        /// </summary>
        public static float HealthFactor(Character c)
        {
            if (c != null && c.IsBoss())
            {
                // When another system owns levels, bosses are left unscaled as well.
                if (CreatureStars.ForeignLevels) return 1f;
                return BossStars.HealthFactor(c);
            }
            if (c == null || !CreatureRarity.Working || StarHealth == null || CreatureStars.ForeignLevels) return 1f;
            int stars = Mathf.Max(1, c.GetLevel());
            if (stars <= 1) return 1f;
            return StarMore(StarHealth.Value, stars - 1) / stars;
        }

        /// <summary>
        /// Damage multiplier for a level. With the mod off it is vanilla's +50% per star: level 3
        /// gives 1 + 2 × 0.5 = 2. With the mod on at 1.2 per star, level 3 gives 1.2^2 = 1.44.
        /// Levels 0 and 1 count no stars and give 1.
        /// </summary>
        public static float DamageFactor(int level)
        {
            int done = Mathf.Max(0, level - 1);
            if (!CreatureRarity.Working || StarDamage == null) return 1f + done * 0.5f;
            return StarMore(StarDamage.Value, done);
        }

        public static float LootBonus => StarLoot != null ? StarLoot.Value : 0.5f;

        /// <summary>
        /// Counts the modifiers a creature wears by walking the set flags that RarityMods.On
        /// returns.
        /// </summary>
        public static int ModCount(Character c)
        {
            int n = 0;
            foreach (RarityMods.Mod _ in RarityMods.Each(RarityMods.On(c))) n++;
            return n;
        }

        // +50% (configurable) per modifier: the Path of Selnotix drop amount and the experience, both of them; the creature's own drop stays vanilla.
        public static float ModRewardShare(Character c)
        {
            if (!CreatureRarity.Working) return 0f;
            return (ModReward != null ? ModReward.Value : 0.5f) * ModCount(c);
        }

        /// <summary>
        /// Same share as the overload above, but the modifier count is capped first. Example:
        /// reward 0.5, seven modifiers, maxStars 2, and one modifier per star for both creatures
        /// and bosses give min(7, 2 × 1) = 2, so the share is 1.0.
        /// </summary>
        public static float ModRewardShare(Character c, int maxStars)
        {
            if (!CreatureRarity.Working) return 0f;
            // Modifiers count up to maxStars times the larger per-star modifier setting.
            return (ModReward != null ? ModReward.Value : 0.5f) * Mathf.Min(ModCount(c), maxStars * Mathf.Max(1, Mathf.Max(ModsPerStar != null ? ModsPerStar.Value : 1, BossStars.ModsPerStar != null ? BossStars.ModsPerStar.Value : 0)));
        }

        // The game's level-up chance, raised by the part of the mod's star step above vanilla's (the local content rules' step where there are any).
        private static float LevelUp(float vanilla, Vector3 at)
        {
            // The game's chance is treated as a percentage, so the step difference is scaled by
            // 100: vanilla 10 with a 0.18 step gives 10 + 8 = 18. A chance of 0 or less is
            // returned unchanged, so places where the game allows no level-ups stay that way.
            // Under content rules the result is clamped to 95, otherwise to 70.
            if (!CreatureRarity.Working || vanilla <= 0f || CreatureStars.ForeignLevels) return vanilla;
            ContentRules.Sums b = ContentRules.At(at);
            if (b != null) return Mathf.Clamp(vanilla + (ContentRules.StarStep(b, Chance()) - VanillaStep) * 100f, 0f, 95f);
            return Mathf.Clamp(vanilla + (Chance() - VanillaStep) * 100f, 0f, 70f);
        }

        // A hostile, non-boss creature whose stage matches the stage of the place it spawns at.
        private static bool HomeHostile(GameObject prefab, Vector3 at)
        {
            if (prefab == null || !CreatureRarity.Working || CreatureStars.ForeignLevels) return false;
            Character ch = prefab.GetComponent<Character>();
            // Bosses, atmospheric creatures and anything without a BaseAI never qualify.
            if (ch == null || ch.m_boss || CreatureRarity.Atmospheric(ch) || ch.GetComponent<BaseAI>() == null) return false;
            Character.Faction f = ch.m_faction;
            // Vegetarian animals, players, player-spawned creatures and Dverger are excluded by
            // faction.
            if (f == Character.Faction.AnimalsVeg || f == Character.Faction.Players || f == Character.Faction.PlayerSpawned || f == Character.Faction.Dverger) return false;
            EnemyDifficulty.Stage s = EnemyDifficulty.Classify(prefab.name);
            // A prefab with no stage never matches; otherwise its stage must equal the stage at
            // the spawn point.
            return s != EnemyDifficulty.Stage.None && s == EnemyDifficulty.StageAt(at);
        }

        // Roll further stars for c, capped at maxLevel and never lowering what it has.
        public static void RollStars(Character c, int maxLevel = 3)
        {
            // Each loop pass adds a level with probability p and stops at the first failure or at
            // maxLevel. Example: level 1, p 0.18, maxLevel 3 gives one star with chance 0.18 ×
            // 0.82 and two stars with 0.18 × 0.18. SetLevel is called only when the result is
            // above the current level.
            if (c == null || CreatureRarity.Atmospheric(c) || !CreatureRarity.Working || CreatureStars.ForeignLevels) return;
            float p = ContentRules.StarStep(ContentRules.At(c.transform.position, c), Chance());
            int lvl = Mathf.Max(1, c.GetLevel());
            while (lvl < maxLevel && UnityEngine.Random.value < p) lvl++;
            if (lvl > c.GetLevel()) c.SetLevel(lvl);
        }

        // Grants one counted star and one extra modifier slot, sets the given modifiers and resyncs the creature.
        public static void StarWithModifier(Character c, RarityMods.Mod mods)
        {
            // Writes only as owner: it tries to claim ownership and gives up if that fails.
            ZNetView nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            int stars = CreatureStars.Of(c);
            // An unset base defaults to the current stars capped at two, and a stored -1 is lifted
            // to 0, before one is added. Example: a three-star creature with no base gets 2 + 1 =
            // 3. The heir count lets Sync grant a modifier beyond what the dice rolled.
            z.Set(BaseKey, Mathf.Max(z.GetInt(BaseKey, Mathf.Min(stars, 2)), 0) + 1);
            z.Set(HeirKey, z.GetInt(HeirKey, 0) + 1);
            RarityMods.Set(c, mods);
            Sync(c);
        }

        // Apply this creature's dice: grow its stars up to the cap, set its rarity, give modifiers.
        public static void Sync(Character c)
        {
            // ContentRules.Stamp runs for every non-null creature, even when the rest of the pass
            // is skipped.
            if (c != null && !stamping) { stamping = true; try { ContentRules.Stamp(c); } finally { stamping = false; } }
            // Skipped while RarityMods2 is spawning, with the mod off, and for creatures
            // MirrorMemory holds a roll for; halves and minions are skipped on the next line.
            if (c == null || RarityMods2.Spawning || !CreatureRarity.Working || MirrorMemory.HasRoll(c)) return;
            if (RarityMods2.IsHalf(c) || RarityMods3.IsMinion(c)) return;
            if (!CreatureRarity.Eligible(c)) { Strip(c); return; }   // eligibility changed on a living creature: drop what it had
            ZNetView nv = c.m_nview;
            // Only the owner writes the ZDO, so other clients keep the owner's stars.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO z = nv.GetZDO();
            if (!z.GetBool(StarsKey, false)) z.Set(StarsKey, true);
            int seed = z.GetInt(SeedKey, 0);
            // Seed 0 means none has been drawn yet. Random.Range(1, int.MaxValue) never returns 0,
            // so the seed is drawn once and then kept. The star and modifier dice therefore repeat
            // on every later pass and for any later owner.
            if (seed == 0) { seed = UnityEngine.Random.Range(1, int.MaxValue); z.Set(SeedKey, seed); }
            int cur = CreatureStars.Of(c);
            bool manual = z.GetBool(ManualKey, false);
            int baseCount = z.GetInt(BaseKey, -1);
            if (baseCount < 0) { baseCount = Mathf.Min(cur, 2); z.Set(BaseKey, baseCount); }   // first count: at most two of its current stars
            int targetCount = baseCount;
            // A creature counted with at least two stars rolls further ones, each with ExtraStarChance, up to the cap
            if (!manual && baseCount >= 2 && !CreatureStars.ForeignLevels)
            {
                // Example: base 2, chance 0.5 and ExtraFor giving 3 with cap 8 yield min(2 + 3, 8)
                // = 5; with cap 4 the count stops at 4. A cap below two is treated as two.
                int cap = ContentRules.StarCap(c, MaxStars != null ? MaxStars.Value : 2);
                float chance = ExtraStarChance != null ? ExtraStarChance.Value : 0.5f;
                targetCount = Mathf.Min(baseCount + ExtraFor(seed, chance), Mathf.Max(cap, 2));
                // Never below its counted stars, within the cap.
                targetCount = Mathf.Max(targetCount, Mathf.Min(baseCount, Mathf.Max(cap, 2)));
            }
            int spec = (!manual && !CreatureStars.ForeignLevels) ? ContentRules.Int(c, "stars") : 0;   // extra stars from the content rules
            // Content rule stars stack on top of the rolled count but still stop at the cap; the
            // outer Max keeps the rolled count if the cap is already below it.
            if (spec > 0) targetCount = Mathf.Max(targetCount, Mathf.Min(targetCount + spec, Mathf.Max(ContentRules.StarCap(c, MaxStars != null ? MaxStars.Value : 2), 2)));
            if (manual || CreatureStars.ForeignLevels) targetCount = cur;   // manual or foreign levels stay as they are
            // The level is the star count plus one. ours stops the SetLevel postfix from resetting
            // the base, and promoting stops its nested Sync from issuing a second SetLevel. cur is
            // read again so the tier and modifiers follow the level actually stored.
            if (targetCount != cur && !promoting.Contains(c)) { bool was = ours; ours = true; promoting.Add(c); try { c.SetLevel(targetCount + 1); } finally { ours = was; promoting.Remove(c); } cur = CreatureStars.Of(c); }
            // The rarity tier follows the star count and is written only when it differs.
            ItemRarity target = CreatureStars.Tier(cur);
            if (CreatureRarity.Of(c) != target) CreatureRarity.Set(c, target);
            float gamble = ModChance != null ? ModChance.Value : 1f;
            int rolled = 0;
            // Each star gets its own modifier die at rung 1000 + n, away from the star ladder's
            // rungs 1 to 48. The modifier dice therefore do not reuse the star dice and stay fixed
            // for the seed.
            for (int n = 0; n < cur; n++) if (gamble >= 1f || Luck(seed, 1000 + n) < gamble) rolled++;
            // Modifier total: the rolled stars' modifiers plus heir slots, never more than the
            // full per-star amount, plus any content rule modifiers. Example: three stars, one
            // modifier per star, chance 0.5 with one die passing, and one heir slot give min(1 +
            // 1, 3) = 2.
            RarityMods.Fill(c, Mathf.Min(ModsFor(rolled) + z.GetInt(HeirKey, 0), ModsFor(cur)) + Mathf.Max(0, ContentRules.Int(c, "modifiers")));
        }

        // A creature no longer eligible: tamed ones are settled by the tame rules, atmospheric ones go back to level 1, modifiers and rarity are cleared.
        private static void Strip(Character c)
        {
            // Players, bosses and dead creatures are left alone, and only the owner changes the
            // rest.
            if (c.IsPlayer() || c.IsBoss() || c.IsDead()) return;
            ZNetView nv = c.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (c.IsTamed()) { CreatureStars.Tamed(c); return; }
            // ours keeps the SetLevel postfix from taking level 1 as a new base.
            if (CreatureRarity.Atmospheric(c) && c.GetLevel() != 1) { bool was = ours; ours = true; try { c.SetLevel(1); } finally { ours = was; } }
            ZDO z = nv.GetZDO();
            if (RarityMods.Read(z) != RarityMods.Mod.None) RarityMods.Set(c, RarityMods.Mod.None);
            // Only a nonzero pt.crar value leads to a reset to Common.
            if (z.GetInt("pt.crar", 0) != 0) CreatureRarity.Set(c, ItemRarity.Common);
        }

        // Creatures whose level Sync is setting right now, so the SetLevel postfix does not start another promotion.
        private static readonly HashSet<Character> promoting = new HashSet<Character>();

        // With stars near the centre on, the spawn's minimum centre distance is set to 0 for the duration of the spawn.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static class SpawnSystem_CentreStars
        {
            /// <summary>
            /// __state holds the original distance, or -1 when nothing was changed, so the
            /// finalizer knows whether to restore it.
            /// </summary>
            private static void Prefix(SpawnSystem.SpawnData critter, out float __state)
            {
                __state = -1f;
                if (critter == null || StarsNearCentre == null || !StarsNearCentre.Value || !CreatureRarity.Working) return;
                __state = critter.m_levelUpMinCenterDistance;
                critter.m_levelUpMinCenterDistance = 0f;
            }
            /// <summary>
            /// Harmony runs a finalizer even when Spawn throws, so the shared spawn data never
            /// keeps the zeroed distance.
            /// </summary>
            private static void Finalizer(SpawnSystem.SpawnData critter, float __state)
            {
                if (__state >= 0f && critter != null) critter.m_levelUpMinCenterDistance = __state;
            }
        }

        // A home-biome hostile spawn may reach level 3 while it spawns.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
        private static class SpawnSystem_HomeLevels
        {
            /// <summary>
            /// Event spawns and entries that already allow level 3 are left alone; level 3 is two
            /// stars above level 1.
            /// </summary>
            private static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint, bool eventSpawner, out int __state)
            {
                __state = -1;
                if (critter == null || eventSpawner || critter.m_maxLevel >= 3 || !HomeHostile(critter.m_prefab, spawnPoint)) return;
                __state = critter.m_maxLevel;
                critter.m_maxLevel = 3;
            }

            // Restores the cap after the spawn, also after an exception.
            private static void Finalizer(SpawnSystem.SpawnData critter, int __state)
            {
                if (__state >= 0 && critter != null) critter.m_maxLevel = __state;
            }
        }

        // The same for creature spawners: their own cap and a lower location override are raised to 3 while they spawn, and restored afterwards.
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        private static partial class CreatureSpawner_HomeLevels
        {
            /// <summary>
            /// Item1 holds the original spawner cap and Item2 the original location override; -1 in
            /// either means that value was not touched. Negative overrides are left as they are,
            /// and only overrides from 0 to 2 are raised.
            /// </summary>
            private static void Prefix(CreatureSpawner __instance, out System.ValueTuple<int, int> __state)
            {
                __state = new System.ValueTuple<int, int>(-1, -1);
                if (__instance == null || !HomeHostile(__instance.m_creaturePrefab, __instance.transform.position)) return;
                if (__instance.m_maxLevel < 3) { __state.Item1 = __instance.m_maxLevel; __instance.m_maxLevel = 3; }
                Location loc = __instance.m_location;
                if (loc != null && loc.m_enemyMaxLevelOverride >= 0 && loc.m_enemyMaxLevelOverride < 3) { __state.Item2 = loc.m_enemyMaxLevelOverride; loc.m_enemyMaxLevelOverride = 3; }
            }
            /// <summary>
            /// Restores each value that was changed, also after an exception; the override is
            /// restored on the spawner's current location.
            /// </summary>
            private static void Finalizer(CreatureSpawner __instance, System.ValueTuple<int, int> __state)
            {
                if (__instance == null) return;
                if (__state.Item1 >= 0) __instance.m_maxLevel = __state.Item1;
                if (__state.Item2 >= 0 && __instance.m_location != null) __instance.m_location.m_enemyMaxLevelOverride = __state.Item2;
            }
        }

        // Both level-up chances the game reads get the rule.
        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetLevelUpChance), new[] { typeof(Vector3), typeof(float) })]
        private static class SpawnSystem_GetLevelUpChance
        {
            // SpawnSystem's level-up chance for a position is passed through LevelUp.
            private static void Postfix(Vector3 position, ref float __result) { __result = LevelUp(__result, position); }
        }

        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.GetLevelUpChance))]
        private static class SpawnArea_GetLevelUpChance
        {
            /// <summary>
            /// Spawn areas use their own position for the content rules lookup.
            /// </summary>
            private static void Postfix(SpawnArea __instance, ref float __result) { if (__instance != null) __result = LevelUp(__result, __instance.transform.position); }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        private static class Character_SetLevel_Sync
        {
            /// <summary>
            /// Players are never synced. An outside SetLevel stores the new star count as the
            /// counted base, so the next Sync builds on it instead of pulling the level back. Calls
            /// made by this class set ours and keep the existing base.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (__instance is Player) return;
                if (!ours) { ZNetView nv = __instance.m_nview; if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(BaseKey, CreatureStars.Of(__instance)); }   // an outside change (taming, console, another mod) becomes the new baseline
                Sync(__instance);
            }
        }

        // Every non-player creature is synced once it wakes.
        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static class Character_Awake_Roll
        {
            /// <summary>
            /// Runs Sync once each non-player creature has woken, which seeds the creature, rolls
            /// its stars and fills its modifiers on the owner.
            /// </summary>
            private static void Postfix(Character __instance) { if (__instance is Player) return; Sync(__instance); }
        }
    }
}
