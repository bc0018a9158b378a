/*
 * Lists trigger events, None = 0 through Custom = 10; a TriggerEvent that is never set reads as
 * None.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree.Gems
{
	public enum TriggerEvent
	{
		None, Hit, Crit, Block, Parry, KillBurning, KillBleeding, Ignite, Shock, Freeze, Custom
	}
}
