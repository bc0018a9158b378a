using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    /// Dresses a weapon in the elemental effect of a source sword.
    ///
    /// The weapon model is measured: the direction of its greatest extent and its length. The source effect is
    /// copied once into an inactive template, stripped of behaviour, and then placed, turned and scaled onto the
    /// weapon. Particles emit from the covered part of the weapon's mesh, and a glow mesh carries the source's
    /// materials.
    /// </summary>
    public static partial class OilWeaponVisuals
    {

        private sealed partial class Template
        {
        }
    }
}
