/*
 * Runs one self-test step as a coroutine that puts the player in the arena, spawns a greydwarf, a
 * fuling and the Elder, and ascends the Black Forest to the Plains through BiomeAscension. It then
 * compares the greydwarf's health, damage factor, armour penetration and kill experience before
 * and after the ascension against the ladder's scale and against the fuling, which is a native
 * Plains creature. Next it takes the land one band above the arena's biome, ascends it with two
 * uses of a brand at a spawned altar, and checks that every level reader at that spot returns the
 * new level. Two Shift interactions and the final Resets undo both ascensions. Each check goes
 * through acBad, and the step's errors through ErrStart/ErrStop, into one summary line.
 */
using System.Collections.Generic;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// Step "ascend1201": the Black Forest ascended to the Plains (world key, the ladder
        /// keeps its rungs), its creatures rise, the Elder rises on the bosses' ladder, and a
        /// creature with an assigned level keeps it; then the arena's land is ascended one band
        /// at an altar, every level reader follows it, and Shift+E at the altar takes it back.
        private static System.Collections.IEnumerator Ascend1201Step(Player p)
        {
            ErrStart();
            // Zeroed here so that the count reported at the end holds only this step's failed
            // checks.
            acBad = 0;
            Clear(p);
            // Turned back off at the end of the step, after the creatures are destroyed.
            p.SetGodMode(true);
            yield return ToArena(p);

            Heightmap.Biome forest = Heightmap.Biome.BlackForest;
            Heightmap.Biome plains = Heightmap.Biome.Plains;
            var land = Heightmap.FindBiome(p.transform.position); // the demo land
            // Both biomes are reset before any reading, so an ascension left by an earlier run
            // cannot shift the baseline values.
            BiomeAscension.Reset(forest);
            BiomeAscension.Reset(land);
            yield return W(ArenaBumpsMax);

            // Taken while nothing is ascended; every later comparison measures against these two
            // rungs.
            int forestLevel = BiomeLevels.Of(forest), plainsLevel = BiomeLevels.Of(plains);
            Vector3 fw = Fw(p);
            Character small = TrSpawn("Greydwarf", p.transform.position + fw * 8f, -fw);
            Character fuling = TrSpawn("Goblin", p.transform.position + fw * 8f + Rt(p) * 6f, -fw);
            Character elder = TrSpawn("gd_king", p.transform.position + fw * ArenaRadius, -fw);
            yield return W(1f);
            // Disabling the AI keeps the creatures from acting between readings, and Ensure
            // applies their difficulty before the baseline is read.
            foreach (var c in new[] { small, fuling, elder })
            {
                if (c == null) continue;
                var ai = c.GetBaseAI();
                if (ai != null) ai.enabled = false;
                EnemyDifficulty.Ensure(c);
            }
            yield return W(0.5f);
            Ac(small != null && fuling != null && elder != null,
                "a greydwarf, a fuling and the Elder stand");
            if (small != null && fuling != null && elder != null)
            {
                float smallBefore = small.GetMaxHealth();
                float smallDamageBefore = EnemyDifficulty.DamageFactor(small);
                float smallXpBefore = XpSources.KillXp(small);
                float penBefore = EnemyDifficulty.ArmorPenOf(small);
                float elderBefore = elder.GetMaxHealth();
                float elderDamageBefore = EnemyDifficulty.DamageFactor(elder);
                float fulingHealth = fuling.GetMaxHealth();
                float fulingPen = EnemyDifficulty.ArmorPenOf(fuling);
                float fulingXp = XpSources.KillXp(fuling);

                int g = CreatureLevels.StrengthLevel(small);
                Ac(!CreatureLevels.Risen(small) && g == forestLevel,
                    $"before: the greydwarf is not risen, strength level {g} (the forest's {forestLevel})");
                // Lifts is true only for a higher brand: Meadows is below the forest and the
                // forest equals itself, so only the Plains lifts.
                Ac(!BiomeAscension.Lifts(forest, Heightmap.Biome.Meadows)
                    && !BiomeAscension.Lifts(forest, forest)
                    && BiomeAscension.Lifts(forest, plains), "a brand lifts only upwards");
                Ac(BiomeAscension.Ascend(forest, plains), "the Black Forest ascends to the Plains");
                yield return W(0.5f);

                Ac(BiomeAscension.Target(forest) == plains,
                    $"the world key is read back: target {BiomeAscension.Target(forest)}");
                // Ascension leaves the static ladder unchanged: Of and BiomeAt still give the old
                // rungs, and only Now reports the raised level.
                Ac(BiomeLevels.Of(forest) == forestLevel && BiomeLevels.BiomeAt(forestLevel) == forest
                    && BiomeLevels.BiomeAt(plainsLevel) == plains,
                    $"the ladder keeps its rungs: the forest's rung {BiomeLevels.Of(forest)}, level {plainsLevel} still stands for {BiomeLevels.BiomeAt(plainsLevel)}");
                Ac(BiomeLevels.Now(forest) == plainsLevel,
                    $"a place in the forest is now level {BiomeLevels.Now(forest)} (the Plains' {plainsLevel})");
                // After the ascension, Lifts compares against the new target. The Plains (now
                // equal) and the Swamp are refused, while the Mistlands still lift.
                Ac(!BiomeAscension.Lifts(forest, plains) && !BiomeAscension.Lifts(forest, Heightmap.Biome.Swamp)
                    && BiomeAscension.Lifts(forest, Heightmap.Biome.Mistlands),
                    "ascended: the same or a lower brand is refused, a higher one still lifts");

                // Ensure runs again so that the creatures already spawned take the new level
                // before they are measured.
                EnemyDifficulty.Ensure(small);
                EnemyDifficulty.Ensure(fuling);
                EnemyDifficulty.Ensure(elder);
                yield return W(ArenaBumpsMax);
                float smallNow = small.GetMaxHealth();
                float smallDamageNow = EnemyDifficulty.DamageFactor(small);
                float smallXpNow = XpSources.KillXp(small);
                float penNow = EnemyDifficulty.ArmorPenOf(small);
                // The last two arguments of Scale differ between the three ladders used:
                // true/false for health, false/false for damage and true/true for the boss.
                float risenLadder = CreatureLevels.Scale(forestLevel, plainsLevel, true, false);
                float flatLadder = CreatureLevels.Scale(forestLevel, plainsLevel, false, false);
                Ac(CreatureLevels.Risen(small) && CreatureLevels.StrengthLevel(small) == plainsLevel,
                    $"the greydwarf is risen: strength level (armour) {CreatureLevels.StrengthLevel(small)}");
                // The band of 0.8 to 1.6 times the step leaves room for the extra share. For
                // example, a step of x2.00 accepts a health ratio between 1.60 and 3.20.
                Ac(risenLadder > ArenaFlat && smallNow / smallBefore > risenLadder * 0.8f
                    && smallNow / smallBefore < risenLadder * 1.6f,
                    $"health {smallBefore:0} -> {smallNow:0} (x{smallNow / smallBefore:0.00}; the reference ladder's step x{risenLadder:0.00}, the post-boss share of the target land on top)");
                Ac(flatLadder > ArenaFlat && smallDamageNow / smallDamageBefore > flatLadder * 0.8f
                    && smallDamageNow / smallDamageBefore < flatLadder * 1.6f,
                    $"damage factor {smallDamageBefore:0.00} -> {smallDamageNow:0.00} (x{smallDamageNow / smallDamageBefore:0.00}; the ladder's step x{flatLadder:0.00})");
                // The risen greydwarf must land between 0.6 and 1.7 times the fuling's health, so
                // it reads as a Plains-strength creature.
                Ac(smallNow > fulingHealth * 0.6f && smallNow < fulingHealth * 1.7f,
                    $"about a Plains creature: the risen greydwarf's health {smallNow:0} against the fuling's {fulingHealth:0}");
                // Penetration must match the fuling's exactly (within 0.0001) and may not drop
                // below the forest value.
                Ac(Mathf.Abs(penNow - fulingPen) < 0.0001f && penNow >= penBefore,
                    $"armour penetration {penBefore:0.###} -> {penNow:0.###}, the fuling's {fulingPen:0.###}");
                // Experience must grow by at least half and fall between half and double of what
                // the fuling pays.
                Ac(smallXpNow > smallXpBefore * 1.5f && smallXpNow > fulingXp * 0.5f
                    && smallXpNow < fulingXp * 2f,
                    $"kill experience {smallXpBefore:0.#} -> {smallXpNow:0.#} (the fuling pays {fulingXp:0.#})");
                Ac(Mathf.Approximately(fuling.GetMaxHealth(), fulingHealth), $"the fuling itself is untouched: {fuling.GetMaxHealth():0}");
                float elderNow = elder.GetMaxHealth();
                float elderDamageNow = EnemyDifficulty.DamageFactor(elder);
                float bossLadder = CreatureLevels.Scale(forestLevel, plainsLevel, true, true);
                // The boss check is tighter, within 5 percent of the ladder. For example, with
                // x3.00 and 1000 health before, the Elder's health must end between 2850 and 3150.
                Ac(bossLadder > ArenaFlat && Mathf.Abs(elderNow / elderBefore / bossLadder - 1f) < 0.05f
                    && elderDamageNow > elderDamageBefore,
                    $"the Elder rises on the bosses' ladder: health {elderBefore:0} -> {elderNow:0} (x{elderNow / elderBefore:0.00}, the ladder's x{bossLadder:0.00}), damage factor {elderDamageBefore:0.00} -> {elderDamageNow:0.00}");

                // Assigning a level explicitly must switch off rising, even while the forest is
                // still ascended.
                CreatureLevels.Set(small, forestLevel, forestLevel, false);
                Ac(!CreatureLevels.Risen(small), "a creature with an assigned level does not rise with the land");
            }

            // The land above the arena's biome (the forest itself goes to the Mistlands).
            Heightmap.Biome up = BiomeLevels.BiomeAt(BiomeLevels.Of(land) + BiomeLevels.Band(land));
            // The forest is still ascended to the Plains at this point, and a brand must lift
            // above the Plains, so the Mistlands are chosen here.
            if (land == forest) up = Heightmap.Biome.Mistlands;
            int landLevel = BiomeLevels.Of(land);
            int upLevel = BiomeLevels.Of(up);
            // When the arena's land has no higher rung, the altar section below is skipped and
            // only the resets run.
            Ac(upLevel > BiomeLevels.Now(land),
                $"the arena's biome {land} (level {BiomeLevels.Now(land)}) has a land above it: {up} ({upLevel})");
            if (upLevel > BiomeLevels.Now(land))
            {
                Vector3 spot = p.transform.position;
                float xpOfPl6 = BiomeLevels.ShareAt(spot, upLevel + 5);
                var prefab = ZNetScene.instance.GetPrefab("PT_PowerAltar");
                var promptPart = prefab != null ? Object.Instantiate(prefab, Ground(spot + Fw(p) * 4f), Quaternion.identity) : null;
                var alt = promptPart != null ? promptPart.GetComponent<PowerAltar.Altar>() : null;
                // When no brand maps to the chosen land, the default pair has a null Key, so no
                // item is given and the direct-ascend fallback runs.
                KeyValuePair<string, Heightmap.Biome> brand = System.Linq.Enumerable.FirstOrDefault(
                    BiomeAscension.Brands, b => b.Value == up);
                string item = brand.Key;
                var free = item != null ? GiveRaw(p, item) : null;
                Ac(alt != null && free != null, $"an altar and the brand {item} are at hand");
                if (alt != null && free != null)
                {
                    yield return W(0.5f);
                    string hint = alt.GetHoverText();
                    // The hint must contain the land's current level and the literal text "1-8".
                    Ac(hint.Contains($"{landLevel}") && hint.Contains("1-8"),
                        "the altar's hint shows the biome's level and offers the brand in the bag");
                    // The first use only arms the altar: the target stays as it was and the item
                    // stays in the inventory.
                    Heightmap.Biome targetBefore = BiomeAscension.Target(land);
                    alt.UseItem(p, free); // armed; nothing yet
                    Ac(BiomeAscension.Target(land) == targetBefore && p.GetInventory().ContainsItem(free), "the first use only asks");
                    // The second use performs the ritual, spends the brand and sets the land's
                    // target.
                    alt.UseItem(p, free); // the ritual
                    yield return W(0.5f);
                    Ac(BiomeAscension.Target(land) == up
                        && !p.GetInventory().ContainsItem(free),
                        $"the second use spends the brand and ascends {land} to {BiomeAscension.Target(land)}");
                    Ac(alt.GetHoverText().Contains($"{upLevel}"), "the hint shows the new level");
                }
                else BiomeAscension.Ascend(land, up); // no altar or no brand: ascend it directly
                yield return W(ArenaBumpsMax);
                // AreaLevel, Encounter, TreasureMaps, EncounterWorld, the chest context and the
                // monolith must all give the same upLevel at the same spot.
                Ac(CreatureLevels.AreaLevel(spot) == upLevel,
                    $"the place's level (minimap, accuracy, loot of a kill): {CreatureLevels.AreaLevel(spot)}");
                Ac(Encounter.LevelAt(spot) == upLevel
                    && TreasureMaps.LevelAtPoint(spot) == upLevel
                    && EncounterWorld.PlaceLevel(spot) == upLevel,
                    $"encounters {Encounter.LevelAt(spot)}, treasure maps {TreasureMaps.LevelAtPoint(spot)}, world places {EncounterWorld.PlaceLevel(spot)}");
                Ac(LootDrops.ChestContext(p, false, land, spot, "ascend1201").Level == upLevel,
                    "a world chest rolls at the new level");
                Ac(MonolithBoss.Altar.LevelOf(spot) == upLevel,
                    $"a monolith here calls its boss at {MonolithBoss.Altar.LevelOf(spot)}");
                float share = BiomeLevels.ShareAt(spot, upLevel + 5);
                // The experience share of a character five levels above the land must not fall,
                // and it must exceed 0.99 once the land is raised.
                Ac(share >= xpOfPl6 && share > 0.99f,
                    $"the experience share of a level {upLevel + 5} character here: {xpOfPl6:0.00} -> {share:0.00}");
                // The new rung's creatures rise with it, whatever their kind:
                Character deep = TrSpawn("Boar", spot + Fw(p) * -8f, Fw(p));
                yield return W(0.6f);
                if (deep != null)
                {
                    Ac(CreatureLevels.Of(deep) == upLevel
                        && CreatureLevels.Combat(deep) == upLevel,
                        $"a creature standing here is level {CreatureLevels.Of(deep)} (its loot's level {CreatureLevels.Combat(deep)})");
                    // At level 1 or below there is nothing to rise to, so the Risen test is
                    // waived.
                    Ac(upLevel <= 1 || CreatureLevels.Risen(deep),
                        $"a creature born in the ascended biome rises with it, whatever its kind: the boar's strength level {CreatureLevels.StrengthLevel(deep)}, health {deep.GetMaxHealth():0}");
                    ZNetScene.instance.Destroy(deep.gameObject);
                }
                // Shift+E: the altar takes its lift away too.
                if (alt != null)
                {
                    alt.Interact(p, false, true);
                    alt.Interact(p, false, true);
                    yield return W(0.5f);
                }
                else BiomeAscension.Reset(land);
                Ac(BiomeAscension.Target(land) == Heightmap.Biome.None && CreatureLevels.AreaLevel(spot) == landLevel,
                    $"Shift+E twice at the altar: {land} is back to level {CreatureLevels.AreaLevel(spot)}");
                // Only the altar instance spawned above is destroyed; the prefab stays untouched.
                if (promptPart != null) ZNetScene.instance.Destroy(promptPart);
            }
            // Both resets run on every path, so no world key outlives the step even when the altar
            // section was skipped.
            BiomeAscension.Reset(forest);
            BiomeAscension.Reset(land);
            yield return W(0.5f);
            // The reverted forest: a new creature is home again.
            if (fuling != null && small != null)
            {
                // A greydwarf spawned after the reset must read the forest's own level and must
                // not rise.
                Character fresh = TrSpawn("Greydwarf", p.transform.position + Fw(p) * 10f, -Fw(p));
                yield return W(0.8f);
                if (fresh != null)
                {
                    EnemyDifficulty.Ensure(fresh);
                    Ac(!CreatureLevels.Risen(fresh) && BiomeLevels.Now(forest) == forestLevel,
                        $"after the reset a new greydwarf is the forest's own: health {fresh.GetMaxHealth():0}, the forest's level {BiomeLevels.Now(forest)}");
                    ZNetScene.instance.Destroy(fresh.gameObject);
                }
            }

            foreach (var c in new[] { small, fuling, elder }) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            Clear(p);
            p.SetGodMode(false);
            // Prints OK, or the number of failed checks, together with the errors collected since
            // ErrStart.
            Line("  ascend1201: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
