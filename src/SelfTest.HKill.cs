/*
 * Self-tests for the halls' maps, their room drops and their runs. The map check compares room
 * icons against their painted layers, places tablets on a temporary gate's board and takes a
 * screenshot. The drop check rolls the currency table under a fixed seed at three heights. The run
 * helpers spawn gates and record their sites in hTestSites, which HCleanup later reads to remove
 * those gates and their runs. HSolve adds each killed creature kind to hSeen, so HVanillaDrops
 * means something only after HSolve has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
public static partial class SelfTest
{

    // A hit big enough to kill whatever it touches, credited to this character.
    static HitData HKill(Player p, Vector3 at)
    {
        // The huge damage makes the hit fatal, and the attacker id credits the kill to the player.
        var h = new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000000f }, m_point = at };
        h.m_attacker = p.GetZDOID();
        return h;
    }
}
}
