using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// Bare spell: lightning that strikes from the sky onto the struck or the
/// nearest hostile target, with extra marks or focused repeat strikes.
public static partial class Smite
{
}
