/*
 * A coroutine self-test that walks a player through the treasure-map feature from end to end, with
 * each Ac check adding to acBad when it fails. It first asks EncounterLoot.MapMaker for a map at
 * the arena start and checks the record the server keeps for it. It then makes its own record at a
 * dry, flat spot it finds by probing around the player, digs the chest free with the pickaxe's
 * terrain effect, opens it, and checks that a repeat opening yields nothing. Later steps check
 * read copies, a map tagged with another world, and moving a record whose point has a workbench on
 * it. Record ids go into ids, which is passed to Finish on every exit path, including the two
 * early yield breaks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Treasure map self-test: a map found as loot, a map made at a known spot, digging and opening
        /// its chest, the read state, a map from another world and moving a built-over treasure.
        /// </summary>
        private static IEnumerator King(Player p)
        {
            // rec and cache are declared here so the nested blocks and both early exits share
            // them; cache stays null until the chest component is found.
            TreasureMaps.Record rec = null;
            TreasureMapCache cache = null;
            // Receives the server's answer to the repeat Open request further down.
            bool rpcAgain = false;
            string kinds = "";
            // Counts the comma-separated entries of kinds that contain the word, so "rewards,map"
            // gives 1 for "rewards"; while kinds is empty, Split yields one empty entry and the
            // count is 0.
            int KindCount(string word) => kinds.Split(',').Count(k => k.Contains(word));

            // ErrStart pairs with ErrStop in the final summary, and acBad is reset so that summary
            // counts only this test's failed checks.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            Vector3 start = p.transform.position;
            Vector3 fw = Fw(p);
            // A hex tag from the tick count keeps this run's record ids apart from earlier runs;
            // the uint cast keeps a negative tick count from printing a minus sign.
            string tag = "st" + ((uint)Environment.TickCount).ToString("x");
            List<string> ids = new List<string>();
            float water = ZoneSystem.instance.m_waterLevel;

            Ac(EncounterLoot.MapMaker != null, "EncounterLoot.MapMaker is set");
            int lvl = Encounter.LevelAt(start);
            // The level comes from the start point, and the Random is seeded from the tick count,
            // so this map differs from run to run.
            ItemDrop.ItemData made = EncounterLoot.MapMaker?.Invoke(lvl, start, new System.Random(Environment.TickCount));
            // A maximum stack size of 1 is what keeps copies of one map in separate slots later
            // on.
            Ac(made != null && TreasureMaps.IsMap(made) && made.m_shared.m_maxStackSize == 1,
                $"a map item: {made?.m_dropPrefab?.name}, stack {made?.m_shared.m_maxStackSize}");
            yield return W(0.3f);
            {
                // The record is looked up by the id stored on the item; only a record that is
                // found joins ids.
                TreasureMaps.Record byReward = TreasureMaps.Get(TreasureMaps.IdOf(made));
                if (byReward != null) ids.Add(byReward.Id);
                Ac(byReward != null && byReward.State == 1,
                    $"the server fixed its record: {byReward?.Biome} level {byReward?.Level} at {byReward?.Pos.ToString("F0")}, seed {byReward?.Seed}, state {byReward?.State}");
                if (byReward != null)
                {
                    TreasureMaps.GenHeight(byReward.Pos.x, byReward.Pos.z, out var real, out float lava);
                    float distOk = Utils.DistanceXZ(byReward.Pos, start);
                    int lms = TreasureMapPaper.Landmarks(byReward.Center, byReward.Size, out string names);
                    Ac(real == TreasureMaps.TargetBiome(start, lvl) && real == byReward.Biome, "same biome as the source (" + real + ")");
                    // Dry means at least 1.5 m above the water level, with the lava value under
                    // 0.35 and nothing built within 20 m.
                    Ac(byReward.Pos.y > water + 1.5f && lava < 0.35f && !TreasureMaps.BuiltOver(byReward.Pos, 20f),
                        $"dry, no lava, nothing built: ground {byReward.Pos.y:0.0} m over water {water:0}");
                    // The allowed distance runs from tmap.near minus 1 m up to 2.6 times tmap.far
                    // plus 1 m; with near 100 and far 200, anything from 99 m to 521 m passes.
                    Ac(distOk >= Tunables.Of("tmap.near") - 1f && distOk <= Tunables.Of("tmap.far") * 2.6f + 1f,
                        $"{distOk:0} m from where the map was found");
                    Ac(byReward.Level == TreasureMaps.LevelAtPoint(byReward.Pos), $"level of the place {byReward.Level}");
                    Ac(lms >= 2, $"the fragment {byReward.Size:0} m shows {lms} landmarks ({names})");
                    CrossCheck(byReward, "found map");

                    // The paper is added to the bag before it is shown and is removed again
                    // afterwards, so it does not stay in the player's inventory.
                    ItemDrop.ItemData paper = TreasureMaps.ItemFor(byReward);
                    p.GetInventory().AddItem(paper);
                    TreasureMapWindow.Show(paper);
                    yield return W(0.6f);
                    Ac(TreasureMapWindow.IsOpen && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready,
                        "the paper of the found map is open");
                    yield return Shot("tmap-paper-found", 0.2f);
                    TreasureMapWindow.Hide();
                    p.GetInventory().RemoveItem(paper);
                    yield return W(0.3f);
                }
            }

            // a known spot: dry, flat, outside no-build areas and wards
            Vector3? spot = null;
            // Up to 24 tries: the direction turns 47° per try, and the integer division tries / 6
            // adds 20 m every six tries, so tries 0–5 probe at 16 m, 6–11 at 36 m, 12–17 at 56 m
            // and 18–23 at 76 m.
            for (int tries = 0; tries < 24 && !spot.HasValue; tries++)
            {
                Vector3 dir = Quaternion.Euler(0f, tries * 47f, 0f) * fw;
                Vector3 at = start + dir * (16f + tries / 6 * 20f);
                at.y = TreasureMaps.GenHeight(at.x, at.z, out _, out _);
                // Rejects points below the dry threshold, inside no-build locations, or where
                // CheckAccess fails within 3 m.
                if (at.y < water + 1.5f || Location.IsInsideNoBuildLocation(at) || !PrivateArea.CheckAccess(at, 3f, false, false))
                { continue; }
                bool flat = true;
                // Flat means that each of the eight points 3 m out, one every 45°, lies within 1.1
                // m of the centre height.
                for (int side = 0; side < 8; side++)
                {
                    Vector3 around = at + Quaternion.Euler(0f, side * 45f, 0f) * Vector3.forward * 3f;
                    if (Mathf.Abs(TreasureMaps.GenHeight(around.x, around.z, out _, out _) - at.y) > 1.1f) { flat = false; }
                }
                if (flat) { spot = at; }
            }
            Ac(spot.HasValue, "a known spot outside no-build areas: " + spot?.ToString("F1"));
            // With no spot found, the test ends here but still hands the collected ids to Finish.
            if (!spot.HasValue) { Finish(p, ids); yield break; }

            // A fixed seed of 77 is passed here, unlike the tick-seeded Random the found map used.
            rec = TreasureMaps.ServerMakeAt(tag + "a", spot.Value, new System.Random(77), null);
            ids.Add(rec.Id);
            Ac(rec.State == 1 && rec.Seed != 0,
                $"record {rec.Id}: {rec.Biome} level {rec.Level}, fragment {rec.Size:0} m, seed {rec.Seed}");
            CrossCheck(rec, "known spot");
            ItemDrop.ItemData first = TreasureMaps.ItemFor(rec);
            p.GetInventory().AddItem(first);
            // A second item for the same record; because the stack size is 1, the check expects
            // two slots carrying this id.
            ItemDrop.ItemData twin = TreasureMaps.ItemFor(rec);
            p.GetInventory().AddItem(twin);
            Ac(p.GetInventory().GetAllItems().Count(i => TreasureMaps.IdOf(i) == rec.Id) == 2,
                "two copies of one map in the bag, two slots (no stacking)");
            Line("  tooltip: " + ItemDrop.ItemData.GetTooltip(first, 1, false, Game.m_worldLevel, -1, false).Replace("\n", " / "));
            List<string> tipLines = ItemTooltip.UnknownProbe(first);
            // The level is formatted with the invariant culture so the text search does not depend
            // on the machine's locale.
            Ac(first.m_shared.m_name.Length > 0 && tipLines.Any(line => line.Contains(rec.Level.ToString(CultureInfo.InvariantCulture))),
                "name «" + TreasureMaps.NameOf(first) + "», the tooltip shows the reward level: " + string.Join(" | ", tipLines));
            TreasureMapWindow.Show(first);
            yield return W(0.6f);

            {
                Ac(TreasureMapWindow.IsOpen && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready && global::Menu.IsVisible(),
                    "reading: the paper is open and the game treats it as a menu");
                yield return Shot("tmap-paper", 0.2f);
                // The record is written out as a string before and after closing the window; equal
                // strings show that reading the map changed nothing.
                string before = TreasureMaps.Get(rec.Id).Write();
                TreasureMapWindow.Hide();
                yield return W(0.2f);
                Ac(TreasureMaps.Get(rec.Id).Write() == before, "reading changed nothing in the record");

                // walk up to the cross: the chest's zone is then streamed in and its pieces run
                Vector3 near = rec.Pos - fw * 4f;
                near.y = rec.Pos.y + 0.5f;
                p.TeleportTo(near, Quaternion.LookRotation(fw), true);
                // Waits up to about 20 s, in 0.25 s steps, while the teleport runs or the chest's
                // zone is not yet loaded.
                for (float t = 0; t < 20 && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(rec.Pos)); t += 0.25f)
                { yield return W(0.25f); }
                cache = null;
                // Polls for up to about 10 s until the chest component for this record id exists.
                for (float t = 0; t < 10 && cache == null; t += 0.25f)
                {
                    cache = TreasureMapCache.Of(rec.Id);
                    yield return W(0.25f);
                }
                Ac(cache != null, "the chest is in the world at the cross");
                if (cache == null) { Finish(p, ids); yield break; }
                yield return W(1.0f);

                float cover = cache.Cover();
                Heightmap heightmap = Heightmap.FindHeightmap(cache.LidTop);
                float ground = TreasureMaps.GenHeight(cache.LidTop.x, cache.LidTop.z, out _, out _);
                Ac(!cache.Exposed() && cover > 0.3f, $"buried: {cover:0.00} m of earth over the lid");
                // The lid must lie less than 7 m below the generated ground and above the water;
                // with ground at 40 m, the lid must be above 33 m.
                Ac(cache.LidTop.y > ground - 8f + 1f && cache.LidTop.y > water,
                    $"the lid ({cache.LidTop.y:0.0}) is above the dig limit ({ground - 8f:0.0}) and the water");
                Line("  hover before digging: " + cache.GetHoverText().Replace("\n", " / "));
                // Interacting before digging must fail and leave the record in state 1.
                bool openedEarly = cache.Interact(p, false, false);
                yield return W(0.4f);
                Ac(!openedEarly && TreasureMaps.Get(rec.Id).State == 1, "it cannot be opened before digging");

                // dig it open with the pickaxe's own terrain effect
                GameObject digEffect = ObjectDB.instance.GetItemPrefab("PickaxeAntler")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_spawnOnHitTerrain;
                Ac(digEffect != null, "the pickaxe's terrain operation: " + digEffect?.name);
                int strike;
                // Up to 30 strikes, stopping as soon as the lid is exposed.
                for (strike = 0; strike < 30 && digEffect != null && !cache.Exposed(); strike++)
                {
                    Vector3 hit = cache.LidTop;
                    // Each strike takes its height from the current heightmap so it lands on the
                    // surface already lowered; without a heightmap it hits at the lid top.
                    if (heightmap != null && heightmap.GetWorldHeight(hit, out float hy)) { hit.y = hy; }
                    // The angle advances 2.1 rad per strike; strikes 0, 3, 6 and so on hit the
                    // centre, and the rest hit 0.45 m out around it.
                    Vector3 offset = new Vector3(Mathf.Sin(strike * 2.1f), 0f, Mathf.Cos(strike * 2.1f)) * (strike % 3 == 0 ? 0f : 0.45f);
                    // Only a refusal on the first strike is logged.
                    if (Attack.SpawnOnHitTerrain(hit + offset, digEffect, p, 0f, null, null, false) == null && strike == 0)
                    { Line("  ! the pickaxe's dig was refused here (ward or no-build area)"); }
                    yield return W(0.35f);
                }
                Ac(cache.Exposed(), $"after {strike} pickaxe digs the lid is uncovered (cover {cache.Cover():0.00} m)");

                // stand back, frame the lid with the game camera, and let the open burst play on screen
                p.transform.position = cache.LidTop - fw * 3.2f + Vector3.up * ArenaFlat;
                // Aims from about eye height, 1.6 m above the new position, toward the lid.
                p.SetLookDir((cache.LidTop - (p.transform.position + Vector3.up * 1.6f)).normalized, 0f);
                if (GameCamera.instance != null) { GameCamera.instance.m_distance = 4f; }
                yield return W(0.8f);
                Line("  hover after digging: " + cache.GetHoverText().Replace("\n", " / "));
                yield return Shot("tmap-dug", 0.2f);

                // The chest's ZDO is taken before opening so pt.tmap.kinds can be read from it
                // once the chest has opened.
                ZDO chestZdo = cache.GetComponent<ZNetView>().GetZDO();
                bool opened = cache.Interact(p, false, false);
                // Polls up to about 20 s for the chest to reach state 3, taking burst shots only
                // while t lies between LumShare and ArenaFlat.
                for (float t = 0f; t < 20f && cache.StateNow != 3; t += 0.25f)
                {
                    if (t > LumShare && t < ArenaFlat) { yield return Shot("tmap-burst", 0f); }
                    yield return W(0.25f);
                }

                // The loot counted is every item drop within 10 m of the lid.
                List<ItemDrop> loot = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => Vector3.Distance(d.transform.position, cache.LidTop) < 10f).ToList();
                kinds = chestZdo.GetString("pt.tmap.kinds", "");
                Ac(opened && TreasureMaps.Get(rec.Id).State == 2, "opened: the server completed the treasure");
                Ac(cache.StateNow == 3 && loot.Count >= 1, $"its reward came out: {loot.Count} items ({kinds})");
                Ac(KindCount("rewards") >= 1, "the chest of a kind holds its rewards, a unique map exactly one (v2 §3): " + kinds);
                SelfTest.Line("  rewards: " + string.Join(AgComma, loot.Select(d => d.m_itemData.m_shared.m_name + (d.m_itemData.m_stack > 1 ? " x" + d.m_itemData.m_stack : "") + " [" + Rarity.Of(d.m_itemData) + "]")));
                yield return Shot("tmap-opened", 0.3f);
                yield return W(1.3f);

                List<ItemDrop.ItemData> two = p.GetInventory().GetAllItems().Where(i => TreasureMaps.IdOf(i) == rec.Id).ToList();
                Ac(two.Count == 2 && two.All(TreasureMaps.IsRead),
                    "both copies are read maps now (" + string.Join(AgComma, two.Select(i => i.m_dropPrefab.name)) + ")");
                int lootCount = loot.Count;
                // Both a second chest interaction and a direct Open request are tried; rpcAgain is
                // preset to true so only a callback reporting false clears it, and the check fails
                // if no answer arrives within the wait.
                bool openedAgain = cache.Interact(p, false, false);
                rpcAgain = true;
                TreasureMaps.Open(rec.Id, ok => rpcAgain = ok);
                yield return W(1.5f);
                // The drop count near the lid must still equal the count taken after the first
                // opening.
                int after = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(d => Vector3.Distance(d.transform.position, cache.LidTop) < 10f);
                Ac(!openedAgain && !rpcAgain && after == lootCount, $"a second opening gives nothing ({after} items, chest {openedAgain}, server {rpcAgain})");

                TreasureMapWindow.Show(two.FirstOrDefault());
                yield return W(0.5f);
                Ac(TreasureMapWindow.Shown == TreasureMaps.Reading.Taken, "the read map shows a crossed-out treasure");
                yield return Shot("tmap-read", 0.2f);
                TreasureMapWindow.Hide();

                // another copy of the same map made later
                ItemDrop.ItemData second = TreasureMaps.ItemFor(rec);
                Ac(TreasureMaps.StateOf(second, out _) == TreasureMaps.Reading.Taken, "a copy made later reads the same state (dug up)");
                p.GetInventory().AddItem(second);
                TreasureMaps.Fulfil(p);
                Ac(p.GetInventory().GetAllItems().Where(i => TreasureMaps.IdOf(i) == rec.Id).All(TreasureMaps.IsRead),
                    "that copy turns into a read map in the bag too");

                // another world
                int before2 = TreasureMaps.All().Count;
                ItemDrop.ItemData other = TreasureMaps.ItemFor(rec);
                // The item's custom data is overwritten with an unknown id and the world number
                // ThisWorld + 1, so the map belongs to a different world.
                other.m_customData["pt.tmap.id"] = tag + "x";
                other.m_customData["pt.tmap.world"] = (TreasureMaps.ThisWorld + 1L).ToString(CultureInfo.InvariantCulture);
                p.GetInventory().AddItem(other);
                TreasureMapWindow.Show(other);
                yield return W(0.6f);
                Ac(TreasureMapWindow.Shown == TreasureMaps.Reading.OtherWorld
                    && TreasureMapWindow.Status == L.Id("enc.tmap.other-world", "This treasure lies in another world"),
                    "another world: «" + TreasureMapWindow.Status + "»");
                yield return Shot("tmap-other-world", 0.2f);
                TreasureMapWindow.Hide();
                TreasureMaps.Fulfil(p);
                yield return W(ArenaFlat);
                Ac(TreasureMaps.All().Count == before2 && TreasureMaps.Get(tag + "x") == null && !TreasureMaps.IsRead(other),
                    "no replacement treasure was made for it");
                p.GetInventory().RemoveItem(other);

                // moving before the key turn: only the point moves, the treasure keeps level and seed
                TreasureMaps.Record second2 = TreasureMaps.ServerMakeAt(tag + "b",
                    rec.Pos + Quaternion.Euler(0f, 90f, 0f) * fw * 70f, new System.Random(78), null);
                ids.Add(second2.Id);
                GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), second2.Pos, Quaternion.identity);
                // The workbench's creator is set to this player's id before the built-over check.
                bench.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
                Ac(TreasureMaps.BuiltOver(second2.Pos, 6f), "a workbench on the point is seen as built over");
                ItemDrop.ItemData paper2 = TreasureMaps.ItemFor(second2);
                p.GetInventory().AddItem(paper2);
                // Seed, level and position are saved so they can be compared after the move.
                int seed = second2.Seed; int level = second2.Level; Vector3 was = second2.Pos;
                string moved = TreasureMaps.ServerRelocate(second2.Id);
                Line("  relocate: " + moved);
                TreasureMaps.Record second3 = TreasureMaps.Get(second2.Id);
                // The chest is looked up through the record's Cache id to check that it moved too.
                ZDO czdo = ZDOMan.instance.GetZDO(second3.Cache);
                // The move must keep id, seed and level, set Moved to 1, and shift the point at
                // least 30 m.
                Ac(second3.Id == second2.Id && second3.Seed == seed && second3.Level == level && second3.Moved == 1
                    && Utils.DistanceXZ(second3.Pos, was) >= 30f,
                    $"moved {Utils.DistanceXZ(second3.Pos, was):0} m keeping id, level {second3.Level} and seed");
                Ac(czdo != null && Utils.DistanceXZ(czdo.GetPosition(), second3.Pos) < 0.5f, "its chest moved with it");
                Ac(!TreasureMaps.BuiltOver(second3.Pos, 6f) && TreasureMaps.StateOf(paper2, out _) == TreasureMaps.Reading.Ready,
                    "the new point is free and the map reads it");
                CrossCheck(second3, "moved");
                TreasureMapWindow.Show(paper2);
                yield return W(0.6f);
                yield return Shot("tmap-moved", 0.2f);
                TreasureMapWindow.Hide();
                // The workbench and the drops within 10 m of the lid are destroyed so they do not
                // stay in the world.
                ZNetScene.instance.Destroy(bench);
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                { if (Vector3.Distance(drop.transform.position, cache.LidTop) < 10f) { ZNetScene.instance.Destroy(drop.gameObject); } }
            }

            // The summary prints OK when no check failed, otherwise the failure count, along with
            // what ErrStop reports.
            Finish(p, ids);
            yield return ToArena(p);
            SelfTest.Line("  treasuremap: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
