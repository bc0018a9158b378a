using UnityEngine;

namespace PassiveTree;

/// <summary>
///     A line of text shown over a hit with the game's own damage text, in the
///     colour of a normal hit.
/// </summary>
public static class CombatText
{
    /// <summary>A line over a foe, at the point of the hit, where there was one.</summary>
    /// <param name="hit">the hit; its point is used when it has one.</param>
    /// <param name="on">the character hit; its top point is used when the hit has no point.</param>
    /// <param name="text">already-localized display text.</param>
    public static void Show(HitData hit, Character on, string text)
    {
        var dt = DamageText.instance;
        if (dt == null || string.IsNullOrEmpty(text)) return;
        // A zero vector is taken as no point, for the hit and for the fallback alike.
        var at = hit != null && hit.m_point != Vector3.zero ? hit.m_point
            : on != null ? on.GetTopPoint() : Vector3.zero;
        if (at == Vector3.zero) return; // nowhere to put it
        dt.ShowText(DamageText.TextType.Normal, at, text, false);
    }
}
