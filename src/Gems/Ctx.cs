/*
 * Single-bit flags, Target = 1 through Crit = 128, combined by bitwise OR; None is 0.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Gems
{
	[Flags]
	public enum Ctx
	{
		None = 0, Target = 1, Position = 2, Weapon = 4, Projectile = 8, Incoming = 16, Death = 32, BleedLeft = 64, Crit = 128
	}
}
