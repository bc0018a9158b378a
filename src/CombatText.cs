/*
 * Shows floating text through the game's DamageText at a hit's point or, failing that, the
 * character's top point.
 */
using HarmonyLib;

namespace PassiveTree
{
    /// <summary>Floating combat text drawn where a hit landed.</summary>
    public static class CombatText
    {
        /// <summary>Shows the text at the hit's point, else at the character's top point; nothing when
        /// neither is known.</summary>
        public static void Show(HitData hit, Character on, string text)
        {
            var t = DamageText.instance;
            if (t == null || string.IsNullOrEmpty(text)) return;
            // A zero point counts as unknown, so a hit exactly at the origin falls back to the top
            // point.
            bool anchored = hit != null && hit.m_point != UnityEngine.Vector3.zero;
            var pos = anchored ? hit.m_point : on != null ? on.GetTopPoint() : UnityEngine.Vector3.zero;
            if (pos == UnityEngine.Vector3.zero) return;
            t.ShowText(DamageText.TextType.Normal, pos, text, false);
        }
    }
}
