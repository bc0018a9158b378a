/*
 * A prefix on Attack.DoMeleeAttack reads the minion's target collider. If the swing would miss, it
 * copies the original range, width and height values into a Saved struct passed as Harmony state,
 * then rewrites them on the Attack. A finalizer puts them back whether or not the attack threw. An
 * exception inside the prefix resets the state, so nothing is restored that was not changed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// A minion's melee swing measures from its attack origin to the nearest point of its target's collider: when that point is out of reach, range and ray width are widened (never past the target's radius beyond the base range) and the swing height tilts toward the target, all restored after the attack. Players, non-minions and minions without a target are left alone.
public static class MinionReach
{
  private const float MaxRise = 3f;
  private const float MaxDrop = 1.5f;

  [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
  private static class Attack_DoMeleeAttack
  {
    private static void Prefix(Attack __instance, out MinionReach.Saved __state)
    {
      __state = new MinionReach.Saved();
      try
      {
        Humanoid character = __instance.m_character;
        if ((UnityEngine.Object) character == (UnityEngine.Object) null || ((Character) character).IsPlayer() || !CreatureTags.Minion(character))
          return;
        Character targetCreature = ((Character) character).GetBaseAI()?.GetTargetCreature();
        CapsuleCollider collider = (UnityEngine.Object) targetCreature != (UnityEngine.Object) null ? targetCreature.GetCollider() : (CapsuleCollider) null;
        if ((UnityEngine.Object) collider == (UnityEngine.Object) null)
          return;
        Transform transform = ((Component) character).transform;
        Vector3 origin = __instance.GetAttackOrigin().position + Vector3.up * __instance.m_attackHeight + transform.right * __instance.m_attackOffset;
        Vector3 toTarget = collider.ClosestPoint(origin) - origin;
        float y = toTarget.y;
        toTarget.y = 0.0f;
        float magnitude = toTarget.magnitude;
        float width = Mathf.Max(0.1f, __instance.m_attackRayWidth);
        // The target is already in reach when horizontal distance plus ray width fits within the
        // range and the height gap is within width plus 0.3. For example, with range 2 and width
        // 0.5, a point 1.4 away and 0.2 above gives 1.9 ≤ 2 and 0.2 ≤ 0.8, so nothing changes.
        if ((double) magnitude + (double) width <= (double) __instance.m_attackRange && (double) Mathf.Abs(y) <= (double) width + 0.30000001192092896)
          return;
        __state = new MinionReach.Saved() {
          On = true,
          Range = __instance.m_attackRange,
          Width = __instance.m_attackRayWidth,
          Char1 = __instance.m_attackHeightChar1,
          Char2 = __instance.m_attackHeightChar2
        };
        float maxRange = __instance.m_attackRange + targetCreature.GetRadius();
        // Example: range 2, target radius 0.6, gap 2.5 and width 0.5 give max(2, 3.3) = 3.3, which
        // is capped at 2.6.
        __instance.m_attackRange = Mathf.Min(maxRange, Mathf.Max(__instance.m_attackRange, magnitude + width + 0.3f));
        // The ray width is written back floored at 0.1, so a zero width becomes 0.1.
        __instance.m_attackRayWidth = width;
        if ((double) Mathf.Abs(y) <= (double) width + 0.30000001192092896)
          return;
        // Char2 takes Char1's old value, and Char1 becomes the vertical gap clamped between -1.5
        // and 3.
        __instance.m_attackHeightChar2 = __instance.m_attackHeightChar1;
        __instance.m_attackHeightChar1 = Mathf.Clamp(y, -1.5f, 3f);
      }
      catch (Exception ex)
      {
        __state = new MinionReach.Saved();
        Plugin.Log?.LogWarning((object) ("MinionReach: " + ex.Message));
      }
    }

    /// <summary>
    /// Returns the incoming exception unchanged, so restoring the values never swallows an error
    /// from the attack.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Attack __instance, MinionReach.Saved __state)
    {
      Attack attack = __instance;
      MinionReach.Saved saved = __state;
      if (!saved.On)
        return __exception;
      attack.m_attackRange = saved.Range;
      attack.m_attackRayWidth = saved.Width;
      attack.m_attackHeightChar1 = saved.Char1;
      attack.m_attackHeightChar2 = saved.Char2;
      return __exception;
    }
  }

  private struct Saved
  {
    public bool On;
    public float Range;
    public float Width;
    public float Char1;
    public float Char2;
  }
}
