using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The tier an item wears, its look, and the custom-data key it is stored under.

    public static partial class Rarity
    {

        public sealed partial class Style
        {
            public string Id, Title;
            public Color Wash, Rail, RailLow;
            public string Corner, Endcap, Motif, Watermark, Crown, Glow;
            public bool Double, Embers;
        }
    }
}
