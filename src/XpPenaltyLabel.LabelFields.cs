using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    // Live label for the combat experience penalty of the biome being stood in,
    // placed on the small map (MinimapLine.Place pins it there) whenever one is taking effect.
    internal static partial class XpPenaltyLabel
    {
        private static TextMeshProUGUI label;
        private static UITooltip tip;
    }
}
