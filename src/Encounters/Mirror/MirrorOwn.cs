using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

/// Marks a thing as the mirror's own: while in the room, only such things
/// (and dropped items) answer the player's hover.
public sealed class MirrorOwn : MonoBehaviour { }
