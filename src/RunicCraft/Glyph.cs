/*
 * Declares glyph operations, supports and value classes. The first two start with None = 0, so a
 * field that is never set reads as None.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using PassiveTree;
using Selnotix.Api;

namespace PassiveTree.RunicCraft
{
	public enum GlyphOp { None, Brokkr, Void, RemovePrefix, RemoveSuffix, Cleansing, Sifting, Tempering, LastHeat, Ascension, Reinforcement }

	public enum GlyphSupport { None, ThreeKnots, Norns, Depths, Echo, Memory, Delay, Tempering, LastHeat }

	/// <summary>
	/// Simple is 0 and is the default.
	/// </summary>
	public enum ValueClass { Simple, Valuable, VeryValuable }
}
