/*
 * Lists eight room types, numbered from 0 in the order written, Armory = 0 through Gemcutter = 7.
 */
using System;
using HarmonyLib;
using PathOfSelnotix.AilmentHud;
using PassiveTree;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Selnotix.Api;
using Random = System.Random;

namespace PassiveTree.Encounters.HallMaps
{
	/// <summary>
	/// A RoomType that is never set reads as Armory, because Armory is 0.
	/// </summary>
	public enum RoomType { Armory, Treasury, Forge, OreHall, Burial, BossRoom, Cartographer, Gemcutter }
}
