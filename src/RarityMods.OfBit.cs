using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods
    {
        // Friendly names travel in ZDOs, so they must not follow each client's
        // language. These ids are fixed even when the menu text is translated.
        private static Face OfBit(Mod x)
        {
            // Only an exact single bit finds a face. A combined mask returns null.
            for (int i = 0; i < faces.Length; i++) if (faces[i].Bit == x) return faces[i];
            return null;
        }

        // What the Elements page sells, in the fixed order a player reads it by.
        public partial struct Listed { }

        /// <summary>
        /// Applies the worn mods to the creature's own stats, measured once from
        /// its starting values, and keeps them in step with the stored mods.
        /// </summary>
        public partial class Worn : MonoBehaviour
        {
        }
    }
}
