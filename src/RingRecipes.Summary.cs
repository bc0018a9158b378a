using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    // Each craftable ring is made at the rune altar from a metal, an optional essence or trophy,
    // and rune dust.
    public static partial class RingRecipes
    {
    }
}
