/*
 * Internal to its assembly: eight reward kinds, Level = 0 through MaxLevel = 7; a RewardKind that
 * is never set reads as Level.
 */
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using Splatform;
using Selnotix.Api;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
	internal enum RewardKind { Level, Boss, Dungeon, Place, Rune, Bonus, FirstMajorLevel, MaxLevel }
}
