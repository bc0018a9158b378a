/*
 * Declares four sides, N = 0, E = 1, S = 2, W = 3; a Side that is never set reads as N.
 */
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Encounters.HallMaps
{
	public enum Side { N, E, S, W }
}
