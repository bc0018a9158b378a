/*
 * Runs the dungeon-delver checks as one coroutine. It gives the player God Mode and the chest,
 * pickable and marking mastery rows, forces the treasure chance and then enters a fresh halls run.
 * There it reads a dungeon-chest loot roll and stages a route into a trial room that has
 * pickables. In that room it checks the marks, the exit, the openings and a real pick. It then
 * moves on to see that room's pickables go, and after solving checks that one opened chest marks
 * another. The finally block always undoes the rows, the tunable and the halls test mode, even
 * when the run is missing and the step ends early.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using Splatform;
using UnityEngine;
using static PassiveTree.Plugin;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// The dungeon-delver masteries in the halls: the chest roll, the sight and way-back marks,
    /// the pickables and the treasure map.
    /// </summary>
    private static IEnumerator HallsDelverStep(Player p)
    {
        ErrStart();
        // acBad is zeroed here and read in the finally summary, so the count covers this step
        // alone.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        HPurgeMine(p);
        HTests(true);
        // The chest roll check below expects quantity 1 + 0.5 = 1.5 and rarity 0.4, each with 0.01
        // of slack.
        Rows(new Mod(Stat.ChestQuantityPct, 0.5f), new Mod(Stat.ChestRarityPct, 0.4f),
             new Mod(Stat.DungeonPickupExtraChance, 1f), new Mod(Stat.ChestSight, 1f),
             new Mod(Stat.TreasureMap, 1f), new Mod(Stat.WayOut, 1f), new Mod(Stat.ReturnPath, 1f),
             new Mod(Stat.Breadcrumbs, 1f), new Mod(Stat.DungeonSight, 1f));
        // Forced to 1 so the map chance never fails by luck; the finally passes null to undo it.
        Tunables.TestSet("treasure.chance", 1f);
        yield return W(0.5f);
        try {
        var gate = HGate(p, 30);
        yield return W(1f);
        yield return HEnter(Player.m_localPlayer, gate, false);
        // The local player is read again after entering, and later steps keep re-reading it rather
        // than trusting the reference held before.
        p = Player.m_localPlayer;
        var run = HallsRun.Mine;
        // yield break still runs the finally, so the mods and test mode are undone here too.
        if (!run) { Ac(false, "no run"); yield break; }
        // 1 - chests: the mastery reads the halls chest like a dungeon one.
        var ctx = EncounterLoot.Context(p, "delver-test", p.transform.position, run.Level, 0f, 0f, "dungeon-chest");
        Ac(ctx.Quantity >= 1.49f && ctx.Rarity >= 0.39f, $"a halls chest roll reads the chest masteries: quantity x{ctx.Quantity:0.00}, rarity +{ctx.Rarity:0.00}");
        // 2 - Chest Sight / Way Out / Return Path / Breadcrumbs, in a generated room with pickables.
        var rm = HallsDefs.Trials.FirstOrDefault(t => run.LayoutOf(HallsRooms.Kind.Room, t) is { Parts: { Count: > 0 } });
        var rl = run.LayoutOf(HallsRooms.Kind.Room, rm);
        // Only untagged pickable parts are counted, while the listing below shows every pickable
        // prefab name once.
        var pks = rl.Parts.Count(x => x.Tag == null && HallsRun.Pickable(x.Prefab));
        Line($"  room with pickables: {HallsDefs.TrialKey(rm)}, {pks} in its layout ({string.Join(AgComma, rl.Parts.Where(x => HallsRun.Pickable(x.Prefab)).Select(x => x.Prefab).Distinct())})");
        // A route through that room, into the room after it.
        run.TestStage(HRoute(1, [rm, Trial.Seals]), 0, p.GetPlayerID(), p.GetPlayerName());
        yield return HIntoRoom(run, 25f);
        yield return W(4f);
        var sight = HallsDelver.Marks(Player.m_localPlayer.transform.position, 80f).ToList();
        var exit = HallsDelver.ExitPoint(Player.m_localPlayer.transform.position);
        var openings = HallsDelver.Openings(Player.m_localPlayer.transform.position).Count();
        var back = HProps(run, PropKind.Back).FirstOrDefault();
        // The exit must lie within 2.5 m of the way-back prop, and the room must show at least two
        // openings.
        Ac(sight.Count > 0 && exit.HasValue && back && Vector3.Distance(exit.Value, back.transform.position) < 2.5f
           && openings >= 2 && HallsDelver.DungeonId(Player.m_localPlayer.transform.position) is not null,
            $"Chest Sight sees {sight.Count} halls sources; Way Out / Return Path lead to the way back ({(exit.HasValue && back ? Vector3.Distance(exit.Value, back.transform.position).ToString("0.0") : "-")} m); Breadcrumbs mark {openings} openings; once-per-dungeon id {HallsDelver.DungeonId(Player.m_localPlayer.transform.position)}");
        var whole = NearbyPickables();
        // A layout with no pickables passes without anything standing.
        Ac(pks == 0 || whole.Count > 0, $"the room's pickables are the real thing: {whole.Count} standing ({pks} in the layout)");
        // 3 - a pickable in the halls is dungeon loot (Gathering), and picking one kills the original.
        if (whole.Count > 0)
        {
            var pk = whole[0]; var pkAt = pk.transform.position;
            var lootBefore = Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_stack);
            Ac(Gathering.IsDungeonLoot(pk), "a pickable in the halls counts as dungeon loot");
            Move(Player.m_localPlayer, pk.transform.position + Vector3.up * ArenaBumpsMax);
            yield return W(0.4f);
            var picked = pk.Interact(Player.m_localPlayer, false, false);
            yield return W(2.5f);
            // Drops within 3 m of where the pickable stood are added, since what it yields may
            // fall instead of going to the bag; each drop counts as one, whatever its stack.
            var lootAfter = Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_stack)
                          + UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(i => Vector3.Distance(i.transform.position, pkAt) < 3f);
            Ac(picked && lootAfter > lootBefore, $"it is picked as in the game ({lootBefore} -> {lootAfter} items with what fell; the extra-dungeon-loot chance forced)");
            // 4 - entering the next room clears what was left in the one before it.
            run.TestStage(HRoute(1, [Trial.Seals, Trial.Watch]), 0, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName());
            yield return HIntoRoom(run, 25f);
            yield return W(4f);
            // Passes when the picked object is no longer among the nearby pickables.
            Ac(NearbyPickables().Count(x => x == pk) == 0, "the room's pickables go with the room");
            // 5 - Treasure Map: a halls chest coming open marks the next one.
            yield return HSolve(Player.m_localPlayer, run, 120f);
            yield return W(1.5f);
            var chests = HProps(run, PropKind.Chest);
            // Two chests are needed: one is opened and another must be left to mark; Item3 picks
            // out the map marks.
            if (chests.Count >= 2)
            {
                HallsDelver.ChestOpened(run, chests[0].transform.position);
                var map = HallsDelver.Marks(Player.m_localPlayer.transform.position, 120f).Count(x => x.Item3);
                Ac(map >= 1, $"Treasure Map: opening a halls chest marks another ({map} marked)");
            }
            else Line($"  (Treasure Map: {chests.Count} chest in this room - nothing else to mark)");
        }
        } finally { Rows(); Tunables.TestSet("treasure.chance", null); HTests(false); HCleanup(); Line("  hallsdelver: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop()); }
        var me = Player.m_localPlayer;
        // Runs only after the finally's cleanup; a player still above that height is taken back to
        // the arena.
        if (me && me.transform.position.y > 3000f) yield return ToArena(me);
    }

    // Only pickables within 40 m of the player count as this room's.
    static List<Pickable> NearbyPickables()
    {
        var here = Player.m_localPlayer.transform.position;
        return UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
            .Where(x => x != null && Vector3.Distance(x.transform.position, here) < 40f)
            .ToList();
    }
}
