/*
 * Checks, as a coroutine, that the light and shadow reflection halves drop in even shares from
 * three sources: altar mirror rewards over four player ids and three positions, totem mirror kills
 * for two ids, and direct draws from the «mirror-reflection» table. Each count goes to CheckSplit
 * or Check, which share one Tally passed by ref; its bad count is logged at the end. A fixed-seed
 * random source makes every run produce the same ids, clocks and kill numbers.
 */
using PassiveTree.Encounters;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The refldrop scroll: the two reflection halves must both exist as items and
        /// must drop alike, from altar mirror rewards (per player and pooled), from
        /// mirror kills on a totem, and from the «mirror-reflection» table alone.
        /// Yields whenever a batch has run longer than half a second.
        /// </summary>
        private static IEnumerator ReflDropStep(Player p)
        {
            ErrStart();
            var tally = new Tally();
            // A missing prefab only marks a problem; the draws below still run.
            Check(ObjectDB.instance.GetItemPrefab("PT_Jewel_ReflectionLight") != null
                  && ObjectDB.instance.GetItemPrefab("PT_Jewel_ReflectionShadow") != null,
                  "both halves are items of the game", ref tally);

            var rng = new System.Random(1210);
            // The first id is the real player's; the other three add a random offset, so all four
            // differ.
            long[] players = { p.GetPlayerID(), 1846352093L + rng.Next(), 3999000000L + rng.Next(), 6442450941L + rng.Next() };
            Vector3[] spots = { p.transform.position, new Vector3(-2314.4f, 31f, 987.6f), new Vector3(4120.2f, 44f, -3310.9f) };

            int calls = 0, light = 0, shadow = 0;
            var perPlayer = new List<string>();
            bool alike = true;
            float since = Time.realtimeSinceStartup;

            foreach (long id in players)
            {
                int playerLight = 0, playerShadow = 0, playerCalls = 0;
                foreach (Vector3 spot in spots)
                {
                    // Each spot starts its own clock between 2000 and 51999, and each call adds
                    // 240 to 2399, so the 300 calls use strictly rising times.
                    double clock = 2000 + rng.Next(0, 50000);
                    for (int i = 0; i < 300; i++)
                    {
                        clock += rng.Next(240, 2400);
                        List<ItemDrop.ItemData> items = MirrorFight.RewardItems(p, id, spot, clock, 60, false, true);
                        playerLight += LightCount(items);
                        playerShadow += ShadowCount(items);
                        playerCalls++;
                    }
                    // Checked only after a whole batch of 300 calls, so a frame can overrun half a
                    // second by up to one batch.
                    if (Time.realtimeSinceStartup - since > 0.5f)
                    {
                        yield return null;
                        since = Time.realtimeSinceStartup;
                    }
                }
                perPlayer.Add(string.Format("player {0}: {1}/{2}", id, playerLight, playerShadow));
                calls += playerCalls;
                light += playerLight;
                shadow += playerShadow;
                // Allows four standard deviations of a fair split: with 100 halves the mean is 50
                // and the bound is 4·√25 = 20, so 30 to 70 shadows pass. Zero halves also pass,
                // since 0 ≤ 0.
                alike &= Math.Abs(playerShadow - (playerLight + playerShadow) / 2d)
                         <= 4d * Math.Sqrt((playerLight + playerShadow) * 0.25);
            }
            CheckSplit(light, shadow, calls, 0.5, "altar mirror rewards", ref tally);
            Check(alike, "every player alike (light/shadow): " + string.Join(AgComma, perPlayer), ref tally);

            int kills = 0, killLight = 0, killShadow = 0;
            Vector3 here = p.transform.position;
            foreach (long id in new long[] { 1846352093L, 3920114557L })
            {
                // Starts below 900000 and grows by at most 39 per kill, so after 30000 kills it
                // stays near two million and the uint never wraps.
                uint killId = (uint)rng.Next(1000, 900000);
                for (int i = 0; i < 30000; i++)
                {
                    var items = new List<ItemDrop.ItemData>();
                    killId += (uint)rng.Next(1, 40);
                    MirrorShard.KillRewards(new LootDrops.Context
                    {
                        Source = "creature",
                        EventId = "kill:" + id + ":" + killId,
                        Pos = here,
                        Level = 60,
                        Creature = "Greydwarf",
                        Gate = p,
                        Biome = "Swamp"
                    }, items, true, true);
                    killLight += LightCount(items);
                    killShadow += ShadowCount(items);
                    kills++;
                    // Checked after every kill, since each id runs 30000 kills.
                    if (Time.realtimeSinceStartup - since > 0.5f)
                    {
                        yield return null;
                        since = Time.realtimeSinceStartup;
                    }
                }
            }
            CheckSplit(killLight, killShadow, kills, 0.005, "totem mirror kills", ref tally);

            int tableLight = 0, tableShadow = 0, draws = 20000;
            for (int i = 0; i < draws; i++)
            {
                // The last numeric part, 3000 + 13·i, is distinct for every i, so no two draws
                // share an event id.
                string eventId = "mirror:" + (i % 7) + ":" + (i % 5) + ":" + (3000 + i * 13) + ":" + players[i % players.Length];
                LootDrops.Context ctx = EncounterLoot.Context(p, eventId, here, 60, 0.5f, 0.5f, "dungeon-chest");
                // Seeding from the event id makes each draw repeat exactly on later runs.
                var roll = new System.Random(LootDrops.SeedOf(eventId));
                foreach (LootDrops.Reward r in LootDrops.EventRewards("mirror-reflection", ctx, roll))
                {
                    // Rewards without a prefab, or with any other prefab, are not counted.
                    if (r.Prefab?.name == "PT_Jewel_ReflectionLight")
                    {
                        tableLight++;
                    }
                    else if (r.Prefab?.name == "PT_Jewel_ReflectionShadow")
                    {
                        tableShadow++;
                    }
                }
            }
            CheckSplit(tableLight, tableShadow, draws, 0.5, "the table «mirror-reflection» alone", ref tally);

            Line("  refldrop: " + tally.bad + " problem(s)");
            // ErrStop closes the error span opened by ErrStart at the top of the step.
            Line("  errors: " + ErrStop());
        }

        // CheckSplit's four-sigma test, counted in this step's tally.
        private static bool CheckSplit(int light, int shadow, int rolls, double p, string what, ref Tally a)
        {
            var split = light + shadow;
            var half = Math.Sqrt(split * 0.25);
            var sd = Math.Sqrt(rolls * p * (1 - p));
            var ok = split > 0 && Math.Abs(shadow - split / 2.0) <= 4 * half && Math.Abs(split - rolls * p) <= 4 * sd;
            Check(ok, $"{what}: {rolls} rolls -> {light} Name in Silence, {shadow} Answer from Mist (expected {rolls * p:0} halves, half each)",
                ref a);
            return ok;
        }
    }
}
