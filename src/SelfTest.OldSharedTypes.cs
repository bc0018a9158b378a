/*
 * Holds plain data types that other parts of the SelfTest partial class use to pass results
 * between steps; private types stay inside SelfTest, while HmStyle is internal and visible to the
 * whole assembly.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Aura;
using PassiveTree.Calcs;
using PassiveTree.Loot;
using PassiveTree.Tree;

namespace PassiveTree;

public static partial class SelfTest {
    /// <summary>
    /// As a struct it is copied on assignment, and its default value has Ok false and every amount
    /// zero.
    /// </summary>
    private struct AcResult { public bool Ok; public float Bleed; public float Ignite; public float PoisonLeft; public float Roll; public float Shock; public float Shocked; public float Burn; public int Poisons; }

    private struct AgonyResult { public float HpLoss; public float Burn; public float Ignite; public float Chill; public bool Ok; public bool Immobilized; }

    private enum ArenaKind { Meadow, Flat, Leveled }

    internal enum HmStyle { Melee, Bow, Crossbow, Staff, Siege, Mead }

    /// <summary>
    /// Total, Slash, Poison, Frost and Stagger share one float declaration.
    /// </summary>
    private struct RaHit { public Character C; public float Total,Slash,Poison,Frost,Stagger; public HitTag Tags; public float T; public Skills.SkillType Skill; }
}
