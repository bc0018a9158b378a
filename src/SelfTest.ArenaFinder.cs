using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // ---------------------------------------------------------------- the test arena
        // The arena is the nearest dry ground around the start location that stays within a
        // height spread over the test radius: meadow first, then any safe biome within 3 m.
        // Failing that, the flattest spot within 300 m is taken and leveled (test world only).
        enum ArenaKind { Meadow, Flat, Leveled }

        static Vector3? FindArena(Vector3 near)
        {
            var wg = WorldGenerator.instance;
            var zs = ZoneSystem.instance;
            if (wg == null || zs == null) return null;
            var start = zs.GetLocationIcon(Game.instance != null ? Game.instance.m_StartLocation : "StartTemple", out var icon)
                ? icon : near;
            float water = zs.m_waterLevel;
            Vector3? best = null;
            float bestSpread = float.MaxValue;
            foreach (var kind in new[] { ArenaKind.Meadow, ArenaKind.Flat })
            {
                for (float r = 45f; r < 900f; r += 15f)
                {
                    for (int i = 0; i < 24; i++)
                    {
                        float ang = i * Mathf.PI * 2f / 24f;
                        float x = start.x + Mathf.Cos(ang) * r;
                        float z = start.z + Mathf.Sin(ang) * r;
                        bool meadow = kind == ArenaKind.Meadow;
                        float spread = ArenaSpread(wg, x, z, water, meadow ? Heightmap.Biome.Meadows : SafeBiomes, out var h);
                        if (spread <= (meadow ? ArenaFlat : 3f))
                        {
                            arenaKind = kind;
                            // The first hit ends the whole search, so a flat meadow at any radius
                            // wins over a flatter non-meadow spot; the rings grow 15 m at a time
                            // from 45 m out to just under 900 m.
                            return new Vector3(x, h, z);
                        }
                        // the flattest safe spot close by is the fallback to level
                        if (!meadow && r <= 300f && spread < bestSpread)
                        {
                            bestSpread = spread;
                            best = new Vector3(x, h, z);
                        }
                    }
                }
            }
            // A leveling candidate is kept only from the non-meadow pass within 300 m, and it must
            // already be within 12 m of height spread; rougher ground is not leveled and no arena
            // is used.
            if (best.HasValue && bestSpread < 12f)
            {
                arenaKind = ArenaKind.Leveled;
                return best;
            }
            return null;
        }

        // the ground is only changed in the test world
        static bool LevelArena(Vector3 at)
        {
            if (ZNet.instance == null || ZNet.instance.GetWorldName() != World) return false;
            var op = ArenaLevelOp();
            if (op == null) return false;
            UnityEngine.Object.Instantiate(op, at, Quaternion.identity).SetActive(true);
            return true;
        }

        // The level op is the self-test's own TerrainOp, kept on an inactive shelf object and
        // registered with ObjectDB so an instance of it is placed like any game terrain op.
        static GameObject ArenaLevelOp()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            if (arenaOp == null)
            {
                var shelf = new GameObject("PoV_SelftestShelf");
                // The shelf is inactive, so the op under it never runs by itself; only the
                // instances made in LevelArena are switched on and change the ground.
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
                arenaOp = new GameObject(ArenaOpName);
                arenaOp.transform.SetParent(shelf.transform, false);
                var op = arenaOp.AddComponent<TerrainOp>();
                op.m_settings.m_level = true;
                op.m_settings.m_levelRadius = ArenaRadius + 2f;      // over the test radius and a beat
                op.m_settings.m_square = false;
                op.m_settings.m_levelOffset = 0f;                    // flatten to exactly the anchor
                op.m_settings.m_smooth = true;                       // the level edge blends in
                op.m_settings.m_smoothRadius = ArenaRadius + 6f;
                op.m_settings.m_smoothPower = 3f;
                op.m_settings.m_paintCleared = false;
            }
            var comp = arenaOp.GetComponent<TerrainOp>();
            if (!db.m_terrainOps.Contains(comp)) db.m_terrainOps.Add(comp);
            // re-pointed every time: it is one shared hash, and a mod's op of the same name would
            // otherwise keep deciding the level
            db.m_terrainOpsByHash[db.GetPrefabHash(arenaOp)] = comp;
            return arenaOp;
        }

    }
}
