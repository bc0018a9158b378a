/*
 * Runs the dungeon-halls self-test as a coroutine. HallsLookStep builds each floor's room layouts
 * one at a time under a shared root at a fixed slot. It probes each room with raycasts and overlap
 * boxes, then cycles the atmosphere and light-pass settings and calls Lum once per camera view to
 * record brightness. Lum writes its result into the shared lumLast field, so each reading must be
 * taken right after that yield and before the next Lum starts. Results are gathered per floor and
 * kind in lumRef, lumBefore and lumAfter and summarised after the decoration kits have been shot,
 * while changed global settings are restored in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // One-floor route: the given trials as the first layer, all leading to a boss (unless the boss is the only one).
        private static Route HRoute(int floor, params Trial[] first)
        {
            // All nodes sit on the given floor: the given trials form layer 1 with ids 0, 1, and
            // so on, and each id is added to Start.
            var route = new Route { Length = 1, Floors = 1 };
            foreach (var t in first)
            {
                var node = new Route.Node { Id = route.Nodes.Count, Layer = 1, Floor = floor, Trial = t };
                route.Nodes.Add(node);
                route.Start.Add(node.Id);
            }

            // A route made of the boss alone needs no extra node.
            if (first.Length == 1 && first[0] == Trial.Boss)
                return route;

            // The boss takes the next free id in layer 2. For HRoute(3, A, B), nodes 0 and 1 start
            // the route and each gets Next = [2], the boss. With no trials, the route holds only
            // the boss node, which is not in Start.
            var boss = new Route.Node { Id = route.Nodes.Count, Layer = 2, Floor = floor, Trial = Trial.Boss };
            route.Nodes.Add(boss);
            foreach (var node in route.Nodes)
                if (!ReferenceEquals(node, boss))
                    node.Next.Add(boss.Id);
            return route;
        }
    }
}
