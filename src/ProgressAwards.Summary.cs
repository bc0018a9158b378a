using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace PassiveTree;

// Who is credited with a new achievement. Each kind of source has its own recipient
// setting, and the setting says WHO is eligible (0 = the player who did it, 1 = players
// within fifty metres, 2 = everyone online). Bosses, dungeons, monoliths and runestones
// each get their own answer rather than a shared one.
internal static partial class ProgressAwards
{
}
