/*
 * Lists six hit kinds, Blunt = 0 through Poison = 5; a HitKind that is never set is Blunt.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Splatform;
using Selnotix.Api;
using PassiveTree;
using PassiveTree.Gear;
using PassiveTree.UI;

namespace PassiveTree.Encounters.Halls
{
	public enum HitKind { Blunt, Pierce, Fire, Frost, Lightning, Poison }
}
