/*
 * Scales bow hits by how far the target is from the shot's origin. Damage is full up to a start
 * distance, falls slowly to a knee, then falls faster to a floor at the end distance. Both
 * distances are scaled by the shooter's range stat. Apply changes the hit's damage in place and
 * records the last factor and distance.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  public static class RangedFalloff {
    public static bool Applies(HitData hit) => hit != null && hit.m_ranged && hit.m_skill == Skills.SkillType.Bows;

    public static float Stretch(StatSet s) {
      if (s == null) return 1f;
      var q = Subjects.Of(Subject.Falloff, Subject.Shooting, Subject.Bows).Require(Subject.Falloff, Subject.None);
      // With no stat set the stretch is 1, and it is never below 0.1, so the falloff distances
      // cannot shrink to nothing.
      return Mathf.Max(0.1f, s.Apply(Stat.RangePct, 1f, q));
    }

    public static float Factor(float distance, float stretch) {
      float near = Mathf.Max(0f, Tunables.Of("bow.falloff.start")) * stretch;
      // The end distance is kept at least 0.01 beyond the start, so the divisions below never
      // divide by zero.
      float far = Mathf.Max(near + 0.01f, Tunables.Of("bow.falloff.end") * stretch);
      float floor = Mathf.Clamp01(Tunables.Of("ranged.falloff.floor"));
      if (distance <= near) return 1f;
      if (distance >= far) return floor;
      // Example: with start 10, end 50, floor 0.5 and stretch 1, the knee sits at 25 with factor
      // 0.8, and a shot from 37.5 gets 0.8 → 0.5 halfway, which is 0.65; if the floor is above
      // 0.8, the knee rises to it and that stretch is flat.
      float mid = Mathf.Lerp(near, far, 0.375f);
      float knee = Mathf.Max(floor, 0.8f);
      return distance <= mid
        ? Mathf.Lerp(1f, knee, (distance - near) / (mid - near))
        : Mathf.Lerp(knee, floor, (distance - mid) / (far - mid));
    }

    public static void Apply(Character target, HitData hit, StatSet s) {
      if (target == null || !Applies(hit)) return;
      float distance = Vector3.Distance(target.transform.position, CriticalHits.OriginOf(hit));
      float factor = Factor(distance, Stretch(s));
      // Damage is only ever reduced; the factor is still recorded when it is 1.
      if (factor < 1f) hit.m_damage.Modify(factor);
      Last = factor;
      LastDistance = distance;
    }

    internal static float Last = 1f;
    internal static float LastDistance;
  }
}
