/*
 * Supplies the dungeon map with a site for the hall-map run at a given position. A provider is
 * added once at Game.Start. For each request, Site finds the run and reuses the last built site
 * unless the run or its id, map or status changed. Build draws the lobby with its exit, one box
 * per placed cell with door stubs on its open sides, and the arena when the plan has one. All
 * positions are given in run-local space and converted to world space.
 */
namespace PassiveTree.Encounters.HallMaps
{
    using HarmonyLib;
    using PassiveTree.Encounters.Halls;
    using UnityEngine;

    public static class HallMapCrumbs
    {
        /// <summary>
        /// Fill for unique and secret rooms.
        /// </summary>
        private static readonly Color Orange = HallMapItems.UniqueColour;

        private static HallMapRun cachedRun;
        private static string cachedFor;
        private static CraftDungeonMap.Site cached;

        /// <summary>
        /// Fixed ids for the lobby, the arena and the door stubs, set apart from the plain cell
        /// indices used as room ids.
        /// </summary>
        private const int LobbyId = 1000000;
        private const int ArenaId = 1000001;
        private const int StubBase = 2000000;

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook
        {
            private static void Postfix()
            {
                // The Contains check keeps repeat Game.Start calls from adding the same provider
                // twice.
                if (!CraftDungeonMap.Sources.Contains(Site))
                {
                    CraftDungeonMap.Sources.Add(Site);
                }
            }
        }

        internal static CraftDungeonMap.Site Site(Vector3 me)
        {
            HallMapRun run = HallMapRun.At(me);
            // Positions outside any valid run get no site.
            if (run == null || !run.Valid) return null;

            // The cached site is reused only for the same run object with the same id, map and
            // status; any change rebuilds it.
            string key = run.RunId + "|" + run.MapId + "|" + run.Status;
            if (cachedRun == run && cachedFor == key && cached != null) return cached;

            cachedRun = run;
            cachedFor = key;
            cached = Build(run);

            return cached;
        }

        private static CraftDungeonMap.Site Build(HallMapRun run)
        {
            Vector3 W(Vector3 local)
            {
                return run.World(local);
            }

            CraftDungeonMap.Site site = new CraftDungeonMap.Site();
            site.Key = ZoneSystem.GetZone(run.Root);

            Layout lobby = HallMapRun.LobbyLayout(run.Theme);
            CraftDungeonMap.Shape lob = new CraftDungeonMap.Shape();
            lob.Id = LobbyId;
            // The lobby box is drawn 22 units behind and 6 above the lobby door, which is also its
            // single door point.
            lob.Pos = W(HallMapPlan.Lobby + new Vector3(0f, 6f, -22f));
            lob.Size = new Vector2(48f, 44f);
            lob.Height = 12f;
            lob.Entrance = true;
            lob.Doors.Add(W(HallMapPlan.Lobby));
            site.Shapes.Add(lob);

            // Uses the layout's "exit" anchor when it has one, otherwise "portal".
            string exitAnchor = lobby.Anchors.ContainsKey("exit") ? "exit" : "portal";
            site.Exit = new Vector3?(W(HallMapPlan.Lobby + lobby.Anchor(exitAnchor, new Vector3(0f, 0f, -41.5f))));

            // Without a run plan only the lobby is drawn.
            HallMapPlan plan = run.HasRun ? run.Plan : null;
            if (plan != null)
            {
                foreach (PlacedCell c in plan.Cells)
                {
                    RoomDef room = c.Room;
                    Color? tint = room != null && (room.Unique || room.Secret != null) ? new Color?(Orange) : null;

                    CraftDungeonMap.Shape shape = new CraftDungeonMap.Shape();
                    shape.Id = c.Index;
                    shape.Pos = W(c.At + new Vector3(0f, 5f, 0f));
                    shape.Size = new Vector2(32f, 32f);
                    shape.Height = 10f;
                    shape.Fill = tint;
                    // Marked known for secret rooms that are not detached.
                    shape.Known = room != null && room.Secret != null && !c.Detached;

                    foreach (Side side in HallMapBoard.Sides)
                    {
                        if (!c.Ctx.IsOpen(side)) continue;

                        Vector3 d = HallMapPlan.Delta(side);
                        // Cells are 32 wide, so a door sits 16 from the centre on that side. Its
                        // stub runs from 16 to 20 outward and is centred at 18.
                        shape.Doors.Add(W(c.At + d * 16f));

                        CraftDungeonMap.Shape stub = new CraftDungeonMap.Shape();
                        // Ids are unique per cell and side, e.g. cell 3 with (int)side 2 gives
                        // 2000000 + 12 + 2 = 2000014.
                        stub.Id = StubBase + c.Index * 4 + (int)side;
                        stub.Pos = W(c.At + d * 18f + new Vector3(0f, 2.5f, 0f));
                        // North/south stubs are 6 wide by 4 deep; east/west stubs swap the two.
                        stub.Size = side == Side.N || side == Side.S ? new Vector2(6f, 4f) : new Vector2(4f, 6f);
                        stub.Height = 5f;
                        stub.Doors.Add(W(c.At + d * 16f));
                        stub.Doors.Add(W(c.At + d * 20f));
                        site.Shapes.Add(stub);
                    }

                    site.Shapes.Add(shape);
                }

                if (plan.HasArena)
                {
                    CraftDungeonMap.Shape a = new CraftDungeonMap.Shape();
                    a.Id = ArenaId;
                    // The arena box extends 36 units forward from its door at ArenaAt.
                    a.Pos = W(plan.ArenaAt + new Vector3(0f, 6f, 36f));
                    a.Size = new Vector2(64f, 72f);
                    a.Height = 12f;
                    a.Fill = new Color(0.62f, 0.42f, 0.36f, 1f);
                    a.Doors.Add(W(plan.ArenaAt));
                    site.Shapes.Add(a);
                }
            }

            return site;
        }
    }
}
