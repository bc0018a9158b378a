/*
 * Lists prop kinds numbered in the order written, Book = 0 through Vault = 26; a PropKind that is
 * never set reads as Book.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Splatform;
using PassiveTree;
using PassiveTree.UI;

namespace PassiveTree.Encounters.Halls
{
	public enum PropKind { Book, Keeper, Oath, Door, Portal, Exit, Chest, Rack, Breakable, Vein, Seal, Bowl, Brazier, Fire, Niche, Pedestal, Plate, Mine, Conductor, Altar, Monolith, Core, Back, Shrine, Gate, Lever, Vault }
}
