/*
 * Runs the treasure-map part of the self-test as a coroutine, with a wait or a screenshot at every
 * yield. It checks one map from the loot maker, then builds a second record at a flat spot it
 * picks itself and carries that record through reading, digging, opening, a second opening, a
 * taken copy and a copy from another world. A third record is then built over and relocated. Every
 * check goes through Ac, every record id goes into made for Finish, and the step ends with a
 * summary line of failed checks and logged errors.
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
    private static IEnumerator TreasureMapStep(Player p)
    {
        // Resetting the error log and the failed-check counter makes the closing summary count
        // only this step.
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);

        Vector3 origin = p.transform.position;
        Vector3 forward = Fw(p);
        // The tick count is taken as unsigned and written in hex, so a tick of 255 gives "stff",
        // and the ids of this run ("a", "b" and "x" are appended) do not collide with the ids of
        // earlier runs.
        string prefix = "st" + ((uint)Environment.TickCount).ToString("x");
        List<string> made = new List<string>();
        float water = ZoneSystem.instance.m_waterLevel;
        Ac(EncounterLoot.MapMaker != null, "EncounterLoot.MapMaker is set");
        int level = Encounter.LevelAt(origin);
        // The null-conditional call lets a missing map maker end in a failed check instead of an
        // exception. The random source is seeded from the clock, so each run draws a different
        // map.
        ItemDrop.ItemData found = EncounterLoot.MapMaker?.Invoke(level, origin, new System.Random(Environment.TickCount));
        Ac(found != null && TreasureMaps.IsMap(found) && found.m_shared.m_maxStackSize == 1, $"a map item: {found?.m_dropPrefab?.name}, stack {found?.m_shared.m_maxStackSize}");
        yield return W(ArenaBumpsMax);

        TreasureMaps.Record foundRec = TreasureMaps.Get(TreasureMaps.IdOf(found));
        if (foundRec != null)
        {
            made.Add(foundRec.Id);
        }
        // The checks expect a freshly made record to be in state 1.
        Ac(foundRec != null && foundRec.State == 1, $"the server fixed its record: {foundRec?.Biome} level {foundRec?.Level} at {foundRec?.Pos.ToString("F0")}, seed {foundRec?.Seed}, state {foundRec?.State}");
        if (foundRec != null)
        {
            // GenHeight gives the generated ground height and also puts out the biome and an ocean
            // value, which the checks below test.
            TreasureMaps.GenHeight(foundRec.Pos.x, foundRec.Pos.z, out Heightmap.Biome biome, out float ocean);
            float distance = Utils.DistanceXZ(foundRec.Pos, origin);
            int landmarks = TreasureMapPaper.Landmarks(foundRec.Center, foundRec.Size, out string text);
            Ac(biome == TreasureMaps.TargetBiome(origin, level) && biome == foundRec.Biome, $"same biome as the source ({biome})");
            // The point must stand 1.5 m above the water level, have an ocean value under 0.35 and
            // have nothing built within 20 m.
            Ac(foundRec.Pos.y > water + 1.5f && ocean < 0.35f && !TreasureMaps.BuiltOver(foundRec.Pos, 20f), $"dry, no lava, nothing built: ground {foundRec.Pos.y:0.0} m over water {water:0}");
            // The allowed distance runs from 1 m short of the near tunable up to 2.6 times the far
            // tunable plus 1 m.
            Ac(distance >= Tunables.Of("tmap.near") - 1f && distance <= Tunables.Of("tmap.far") * 2.6f + 1f, $"{distance:0} m from where the map was found");
            Ac(foundRec.Level == TreasureMaps.LevelAtPoint(foundRec.Pos), $"level of the place {foundRec.Level}");
            Ac(landmarks >= 2, $"the fragment {foundRec.Size:0} m shows {landmarks} landmarks ({text})");
            CrossCheck(foundRec, "found map");
            // The window reads a map item, so a copy is added to the bag for the reading and then
            // taken out again.
            ItemDrop.ItemData foundCopy = TreasureMaps.ItemFor(foundRec);
            p.GetInventory().AddItem(foundCopy);
            TreasureMapWindow.Show(foundCopy);
            yield return W(0.6f);

            Ac(TreasureMapWindow.IsOpen && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready, "the paper of the found map is open");
            yield return Shot("tmap-paper-found", 0.2f);

            TreasureMapWindow.Hide();
            p.GetInventory().RemoveItem(foundCopy);
            yield return W(ArenaBumpsMax);
        }

        // A spot is searched for in up to 24 tries and the search stops at the first flat,
        // buildable one that is above the water.
        Vector3? spot = null;
        for (int tries = 0; tries < 24 && !spot.HasValue; tries++)
        {
            // Each try turns a further 47° from the player's facing, so try 5 faces 235° off
            // forward.
            Vector3 dir = Quaternion.Euler(0f, tries * 47f, 0f) * forward;
            // Integer division moves the ring outward every six tries: tries 0–5 are 16 m out,
            // 6–11 are 36 m, 12–17 are 56 m and 18–23 are 76 m.
            Vector3 at = origin + dir * (16f + tries / 6 * 20f);
            at.y = TreasureMaps.GenHeight(at.x, at.z, out _, out _);
            if (at.y < water + 1.5f || Location.IsInsideNoBuildLocation(at) || !PrivateArea.CheckAccess(at, 3f, false, false))
            {
                continue;
            }
            bool flat = true;
            // The spot counts as flat only if all eight points on a 3 m circle, one every 45°, are
            // within 1.1 m of its height.
            for (int side = 0; side < 8; side++)
            {
                Vector3 edge = at + Quaternion.Euler(0f, side * 45f, 0f) * Vector3.forward * 3f;
                if (Mathf.Abs(TreasureMaps.GenHeight(edge.x, edge.z, out _, out _) - at.y) > 1.1f)
                {
                    flat = false;
                }
            }
            if (flat)
            {
                spot = at;
            }
        }
        Ac(spot.HasValue, "a known spot outside no-build areas: " + spot?.ToString("F1"));
        // Without a spot the rest cannot run, so the step finishes early and still hands the ids
        // made so far to Finish.
        if (!spot.HasValue)
        {
            Finish(p, made);
            Line("  treasuremap: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
            yield break;
        }

        // The fixed seed 77 makes this record's random draws the same on every run.
        TreasureMaps.Record rec = TreasureMaps.ServerMakeAt(prefix + "a", spot.Value, new System.Random(77), null);
        made.Add(rec.Id);
        Ac(rec.State == 1 && rec.Seed != 0, $"record {rec.Id}: {rec.Biome} level {rec.Level}, fragment {rec.Size:0} m, seed {rec.Seed}");
        CrossCheck(rec, "known spot");
        ItemDrop.ItemData copy = TreasureMaps.ItemFor(rec);
        p.GetInventory().AddItem(copy);
        ItemDrop.ItemData secondCopy = TreasureMaps.ItemFor(rec);
        p.GetInventory().AddItem(secondCopy);
        // The map's stack size is 1, so two copies of one record must take two slots.
        Ac(p.GetInventory().GetAllItems().Count((ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith(TreasureMaps.MapPrefix)) == 2, "two copies of one map in the bag, two slots (no stacking)");
        Line("  tooltip: " + ItemDrop.ItemData.GetTooltip(copy, 1, false, Game.m_worldLevel, -1, false).Replace("\n", " / "));
        List<string> probe = ItemTooltip.UnknownProbe(copy);
        Ac(copy.m_shared.m_name.Length > 0 && probe.Any((string t) => t.Contains("light") || t.Contains("hard")), "name «" + TreasureMaps.NameOf(copy) + "», the tooltip shows the reward level: " + string.Join(" | ", probe));
        TreasureMapWindow.Show(copy);
        yield return W(0.6f);

        Ac(TreasureMapWindow.IsOpen && TreasureMapWindow.Shown == TreasureMaps.Reading.Ready && global::Menu.IsVisible(), "reading: the paper is open and the game treats it as a menu");
        yield return Shot("tmap-paper", 0.2f);

        // The record is written out before and after reading, and equal strings show that opening
        // the paper left it unchanged.
        string written = TreasureMaps.Get(rec.Id).Write();
        TreasureMapWindow.Hide();
        yield return W(0.2f);

        Ac(TreasureMaps.Get(rec.Id).Write() == written, "reading changed nothing in the record");
        // The player is placed 4 m short of the point and 0.5 m above it, facing it.
        Vector3 stand = rec.Pos - forward * 4f;
        stand.y = rec.Pos.y + 0.5f;
        p.TeleportTo(stand, Quaternion.LookRotation(forward), true);
        float waited = 0f;
        // Polls every 0.25 s, up to 20 s, until the teleport is over and the zone around the point
        // has loaded.
        while (waited < 20f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(rec.Pos)))
        {
            yield return W(0.25f);
            waited += 0.25f;
        }

        TreasureMapCache cache = null;
        waited = 0f;
        // The chest may spawn a moment after the zone loads, so it is looked up for up to 10 s.
        while (waited < 10f && cache == null)
        {
            cache = TreasureMapCache.Of(rec.Id);
            yield return W(0.25f);
            waited += 0.25f;
        }
        Ac(cache != null, "the chest is in the world at the cross");
        if (cache == null)
        {
            Finish(p, made);
            Line("  treasuremap: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
            yield break;
        }
        yield return W(1f);

        float cover = cache.Cover();
        Heightmap heightmap = Heightmap.FindHeightmap(cache.LidTop);
        float ground = TreasureMaps.GenHeight(cache.LidTop.x, cache.LidTop.z, out _, out _);
        Ac(!cache.Exposed() && cover > ArenaBumpsMax, $"buried: {cover:0.00} m of earth over the lid");
        // The lid must sit at least 1 m above the dig limit, which is 8 m under the generated
        // ground, and also above the water.
        Ac(cache.LidTop.y > ground - 8f + 1f && cache.LidTop.y > water, $"the lid ({cache.LidTop.y:0.0}) is above the dig limit ({ground - 8f:0.0}) and the water");
        Line("  hover before digging: " + cache.GetHoverText().Replace("\n", " / "));
        // The null-conditional chain gives null if the pickaxe prefab or its terrain operation is
        // missing, and the dig loop then does not run.
        GameObject dig = ObjectDB.instance.GetItemPrefab("PickaxeAntler")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_spawnOnHitTerrain;
        Ac(dig != null, "the pickaxe's terrain operation: " + dig?.name);
        int digs = 0;
        while (digs < 30 && dig != null && !cache.Exposed())
        {
            Vector3 hit = cache.LidTop;
            // Each dig aims at the heightmap's current surface above the lid, so later digs follow
            // the deepening hole.
            if (heightmap != null && heightmap.GetWorldHeight(hit, out float height))
            {
                hit.y = height;
            }
            // Every third dig (0, 3, 6…) hits the centre. The others hit 0.45 m out along a
            // direction that turns 2.1 rad each time, so dig 1 lands about (0.39, 0, −0.23) from
            // the centre.
            Vector3 spread = new Vector3(Mathf.Sin(digs * 2.1f), 0f, Mathf.Cos(digs * 2.1f)) * (digs % 3 == 0 ? 0f : 0.45f);
            // Only a refusal of the first dig is logged, so the output is not repeated on later
            // digs.
            if (Attack.SpawnOnHitTerrain(hit + spread, dig, p, 0f, null, null, false) == null && digs == 0)
            {
                Line("  ! the pickaxe's dig was refused here (ward or no-build area)");
            }
            yield return W(0.35f);
            digs++;
        }
        Ac(cache.Exposed(), $"after {digs} pickaxe digs the lid is uncovered (cover {cache.Cover():0.00} m)");
        // The player is set 3.2 m back from the lid and looks at it from an eye height of 1.6 m,
        // with the camera pulled in to 4 m for the screenshot.
        p.transform.position = cache.LidTop - forward * 3.2f + Vector3.up * ArenaFlat;
        p.SetLookDir((cache.LidTop - (p.transform.position + Vector3.up * 1.6f)).normalized, 0f);
        if (GameCamera.instance != null)
        {
            GameCamera.instance.m_distance = 4f;
        }
        yield return W(0.8f);

        Line("  hover after digging: " + cache.GetHoverText().Replace("\n", " / "));
        yield return Shot("tmap-dug", 0.2f);

        // The ZDO is taken before opening so that the kinds string the chest writes can be read
        // afterwards.
        ZDO zdo = cache.GetComponent<ZNetView>().GetZDO();
        bool opened = cache.Interact(p, false, false);
        waited = 0f;
        // Waits up to 20 s for the chest to reach state 3, and takes burst screenshots only while
        // the elapsed time lies between LumShare and ArenaFlat.
        while (waited < 20f && cache.StateNow != 3)
        {
            if (waited > LumShare && waited < ArenaFlat)
            {
                yield return Shot("tmap-burst", 0f);
            }
            yield return W(0.25f);
            waited += 0.25f;
        }

        List<ItemDrop> drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where((ItemDrop d) => Vector3.Distance(d.transform.position, cache.LidTop) < 5.5f).ToList();
        string kinds = zdo.GetString("pt.tmap.kinds", "");

        // Counts occurrences of kind in kinds that do not overlap, using ordinal matching:
        // "rewards,rewards" gives 2 and an empty string gives 0.
        int KindCount(string kind)
        {
            int count = 0;
            for (int at = kinds.IndexOf(kind, StringComparison.Ordinal); at >= 0; at = kinds.IndexOf(kind, at + kind.Length, StringComparison.Ordinal))
            {
                count++;
            }
            return count;
        }

        // Opening is expected to move the server record to state 2.
        Ac(opened && TreasureMaps.Get(rec.Id).State == 2, "opened: the server completed the treasure");
        Ac(cache.StateNow == 3 && drops.Count >= 1, $"its reward came out: {drops.Count} items ({kinds})");
        Ac(KindCount("rewards") >= 1, "the chest of a kind holds its rewards, a unique map exactly one (v2 §3): " + kinds);
        Line("  rewards: " + string.Join(AgComma, drops.Select((ItemDrop d) => d.m_itemData.m_shared.m_name + ((d.m_itemData.m_stack > 1) ? (" x" + d.m_itemData.m_stack) : "") + " [" + Rarity.Of(d.m_itemData) + "]")));
        yield return Shot("tmap-opened", ArenaBumpsMax);
        yield return W(1.3f);

        // Any copy of this record still in the bag and not marked read would show that opening did
        // not spend both copies.
        List<ItemDrop.ItemData> left = p.GetInventory().GetAllItems().Where((ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith(TreasureMaps.MapPrefix) && TreasureMaps.IdOf(i) == rec.Id && !TreasureMaps.IsRead(i)).ToList();
        Ac(left.Count == 0, $"both copies are spent: gone from the bag ({left.Count} left)");
        int dropCount = drops.Count;
        bool openedAgain = cache.Interact(p, false, false);
        // serverAgain starts as true, so if the server's callback does not come within the 1.5 s
        // wait, the check fails.
        bool serverAgain = true;
        TreasureMaps.Open(rec.Id, (bool ok) => serverAgain = ok);
        yield return W(1.5f);

        int dropsNow = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count((ItemDrop d) => Vector3.Distance(d.transform.position, cache.LidTop) < 5.5f);
        Ac(!openedAgain && !serverAgain && dropsNow == dropCount, $"a second opening gives nothing ({dropsNow} items, chest {openedAgain}, server {serverAgain})");
        ItemDrop.ItemData takenCopy = TreasureMaps.ItemFor(rec);
        TreasureMapWindow.Show(takenCopy);
        yield return W(0.5f);

        Ac(TreasureMapWindow.Shown == TreasureMaps.Reading.Taken, "a copy of an opened treasure shows a crossed-out treasure");
        yield return Shot("tmap-read", 0.2f);

        TreasureMapWindow.Hide();
        p.GetInventory().AddItem(takenCopy);
        // The taken copy is added first so that Fulfil has a copy of an opened treasure to spend.
        TreasureMaps.Fulfil(p);
        Ac(!p.GetInventory().GetAllItems().Any((ItemDrop.ItemData i) => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith(TreasureMaps.MapPrefix) && TreasureMaps.IdOf(i) == rec.Id && !TreasureMaps.IsRead(i)), "that copy is spent in the bag too");
        int records = TreasureMaps.All().Count;
        ItemDrop.ItemData foreign = TreasureMaps.ItemFor(rec);
        // The copy gets its own id and a world number one higher than this world's, so it reads as
        // coming from another world.
        foreign.m_customData["pt.tmap.id"] = prefix + "x";
        foreign.m_customData["pt.tmap.world"] = (TreasureMaps.ThisWorld + 1L).ToString(CultureInfo.InvariantCulture);
        p.GetInventory().AddItem(foreign);
        TreasureMapWindow.Show(foreign);
        yield return W(0.6f);

        Ac(TreasureMapWindow.Shown == TreasureMaps.Reading.OtherWorld && TreasureMapWindow.Status == L.Id("enc.tmap.other-world", "This treasure lies in another world"), "another world: «" + TreasureMapWindow.Status + "»");
        yield return Shot("tmap-other-world", 0.2f);

        TreasureMapWindow.Hide();
        TreasureMaps.Fulfil(p);
        yield return W(ArenaFlat);

        // The record count must be unchanged, with no record under the copy's id and the copy not
        // marked read.
        Ac(TreasureMaps.All().Count == records && TreasureMaps.Get(prefix + "x") == null && !TreasureMaps.IsRead(foreign), "no replacement treasure was made for it");
        p.GetInventory().RemoveItem(foreign);
        // The third record lies 70 m from the dug one, at 90° to the player's facing, with its own
        // fixed seed.
        TreasureMaps.Record builtOn = TreasureMaps.ServerMakeAt(prefix + "b", rec.Pos + Quaternion.Euler(0f, 90f, 0f) * forward * 70f, new System.Random(78), null);
        made.Add(builtOn.Id);
        GameObject workbench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), builtOn.Pos, Quaternion.identity);
        // The workbench's creator is set to this player, and the piece then counts as built ground
        // for BuiltOver.
        workbench.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
        Ac(TreasureMaps.BuiltOver(builtOn.Pos, 6f), "a workbench on the point is seen as built over");
        ItemDrop.ItemData movedCopy = TreasureMaps.ItemFor(builtOn);
        p.GetInventory().AddItem(movedCopy);
        int seed = builtOn.Seed;
        int builtLevel = builtOn.Level;
        Vector3 oldPos = builtOn.Pos;
        // Id, seed, level and position are saved first so the checks can compare them with the
        // record after it is moved.
        string relocated = TreasureMaps.ServerRelocate(builtOn.Id);
        Line("  relocate: " + relocated);
        TreasureMaps.Record moved = TreasureMaps.Get(builtOn.Id);
        ZDO movedChest = ZDOMan.instance.GetZDO(moved.Cache);
        // Relocation must keep the id, seed and level, set Moved to 1 and shift the point at least
        // 30 m.
        Ac(moved.Id == builtOn.Id && moved.Seed == seed && moved.Level == builtLevel && moved.Moved == 1 && Utils.DistanceXZ(moved.Pos, oldPos) >= 30f, $"moved {Utils.DistanceXZ(moved.Pos, oldPos):0} m keeping id, level {moved.Level} and seed");
        Ac(movedChest != null && Utils.DistanceXZ(movedChest.GetPosition(), moved.Pos) < 0.5f, "its chest moved with it");
        Ac(!TreasureMaps.BuiltOver(moved.Pos, 6f) && TreasureMaps.StateOf(movedCopy, out _) == TreasureMaps.Reading.Ready, "the new point is free and the map reads it");
        CrossCheck(moved, "moved");
        TreasureMapWindow.Show(movedCopy);
        yield return W(0.6f);

        yield return Shot("tmap-moved", 0.2f);

        TreasureMapWindow.Hide();
        // The cleanup removes the workbench and every item drop within 10 m of the lid, which
        // takes in the rewards.
        ZNetScene.instance.Destroy(workbench);
        foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(d.transform.position, cache.LidTop) < 10f)
            {
                ZNetScene.instance.Destroy(d.gameObject);
            }
        }
        Finish(p, made);
        yield return ToArena(p);

        // acBad counts failed checks since the reset at the start, so 0 prints OK.
        Line("  treasuremap: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
    }
  }
}
