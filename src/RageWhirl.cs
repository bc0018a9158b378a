/*
 * Adds an alternative axe attack that swings in a full circle, spends all held Rage and leaves a
 * fixed damage field on the ground. Make builds the swing as a clone of the weapon's own attack,
 * and Fits decides which items get it. When the swing triggers, the Spin prefix turns the spent
 * Rage into a radius and a damage factor and stores a Vortex. The Player.Update postfix then
 * strikes hostile bodies inside each stored vortex on a timer until it expires. The static list of
 * vortices is shared by both patches and is emptied on network shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree {
  // Rage's Wake: a listed gem weapon, or paired or two-handed axes, swing a full circle, spend the
  // Rage held and leave a vortex that keeps striking foes around it, wider and harder for the Rage spent.
  public static class RageWhirl {
    public const string Id = "tech-rage-whirl";

    public static float Radius => Tunables.Of("whirl.radius");
    public static float PerRage => Tunables.Of("whirl.per-rage");
    public static float Seconds => Tunables.Of("whirl.seconds");
    public static float Tick => Tunables.Of("whirl.tick");
    public static float DamagePerRage => Tunables.Of("whirl.damage-per-rage");
    /// <summary>
    /// Running totals for every spin, tick and blow since load, plus the radius, factor and Rage of
    /// the latest spin.
    /// </summary>
    public static int Vortices;
    public static int Ticks;
    public static int Blows;
    public static float LastRadius;
    public static float LastFactor;
    public static float LastRage;
    /// <summary>
    /// Counts vortices that are still stored; expired ones leave the list on the local player's
    /// next update.
    /// </summary>
    public static int Alive => vortices.Count;

    public static readonly AltAttacks.Provider Provider = MeleeSkillsA.Provider(Id, false,
      it => Fits(it), (it, own) => Make(it, own));

    internal static bool Fits(ItemDrop.ItemData it) =>
      GemWeapons.Listed(it, Id) ||
      (MeleeSkillsA.Kind(it, WeaponKind.Axes) &&
       (MeleeSkillsA.Paired(it) || MeleeSkillsA.TwoHanded(it)));

    static Attack Make(ItemDrop.ItemData it, Attack own) {
      // Changes go to a clone, so the weapon's own attack stays as it was: a 360° multi-hit swing
      // with no per-hit damage cut, no knockback, no chain, no random animation and no projectile
      // or spawn.
      var a = own.Clone();
      a.m_attackType = Attack.AttackType.Horizontal;
      a.m_attackAngle = 360f;
      a.m_multiHit = true;
      a.m_lowerDamagePerHit = false;
      a.m_damageMultiplier = 1f;
      a.m_forceMultiplier = 0f;
      a.m_attackChainLevels = 0;
      a.m_attackRandomAnimations = 0;
      a.m_attackProjectile = null;
      a.m_spawnOnTrigger = null;
      return a;
    }

    public static bool Is(Attack a) => a != null && AltAttacks.MadeBy(a) == Provider;

    // On the whirl's trigger: spend the Rage held and leave a vortex where the hero stands.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    static class Spin {
      /// <summary>
      /// Runs at high priority so the Area hit tag is pushed before lower-priority prefixes run.
      /// </summary>
      [HarmonyPriority(Priority.High)]
      static void Prefix(Attack __instance, out HitTag? __state) {
        // A null state tells the Finalizer that nothing was pushed, so attacks that are not this
        // whirl or not the local player's leave the hit context untouched.
        __state = null;
        if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) return;
        __state = HitContext.Push(HitTag.Area);
        var self = (Player)__instance.m_character;
        // All held Rage is spent on every whirl, so a whirl made with no Rage gets the bare Radius
        // and a factor of 1.
        float rage = Rage.Spend();
        LastRage = rage;
        // The gem's weapon damage, or 0.4 when the gem is not catalogued, is the divisor for the
        // Rage bonus; the 0.01 floor keeps that division finite.
        float baseRange = Mathf.Max(0.01f, GemCatalog.Find(Id)?.WeaponDamage ?? 0.4f);
        float radius = (Radius + PerRage * rage) *
          MeleeSkillsA.ExtraArea(__instance, true, HitTag.Area);
        float seconds = Seconds * MeleeSkillsA.Duration(__instance, true, HitTag.Area);
        // Example: with 10 Rage, 0.02 damage per Rage and a base of 0.4, the factor is 1 + 0.2 /
        // 0.4 = 1.5.
        float factor = 1f + rage * DamagePerRage / baseRange;
        // The vortex stays at the position where the hero stood when it was cast and does not move
        // with them; its first tick comes one Tick later, never sooner than 0.1 s.
        var v = new Vortex { Attack = __instance, P = self, At = self.transform.position,
          Radius = radius, Factor = factor, Until = Time.time + seconds,
          Next = Time.time + Mathf.Max(0.1f, Tick) };
        vortices.Add(v);
        Vortices++;
        LastRadius = radius;
        LastFactor = factor;
        // Raises the swing's own reach to at least the vortex radius.
        __instance.m_attackRange = Mathf.Max(__instance.m_attackRange, radius);
        WaveFx.Play(WaveFx.Cue.WhirlStart, self.GetCenterPoint(), Vector3.up);
        SkillArcFx.Vortex(self.transform.position + Vector3.up * 0.1f, radius, seconds,
          SkillArcFx.BloodDark);
      }
      /// <summary>
      /// Pops the Area tag even when the prefix or the original method throws, so the hit-context
      /// stack stays balanced, and then rethrows the original exception unchanged.
      /// </summary>
      static Exception Finalizer(Exception __exception, HitTag? __state) {
        if (__state.HasValue) HitContext.Pop(__state.Value);
        return __exception;
      }
    }

    /// <summary>
    /// One live field: the attack whose weapon and stats deal its blows, its caster, its centre,
    /// its radius, its damage factor, its expiry time and its next tick time.
    /// </summary>
    sealed class Vortex {
      public Attack Attack;
      public Player P;
      public Vector3 At;
      public float Radius;
      public float Factor;
      public float Until;
      public float Next;
    }
    static readonly List<Vortex> vortices = new List<Vortex>();
    /// <summary>
    /// Reused scratch list for body lookups; it is cleared before each tick fills it.
    /// </summary>
    static readonly List<Character> near = new List<Character>();

    // Continuous while alive: the wake is a field the hero stands in, not one hit that ends.
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Ticks_ {
      static void Postfix(Player __instance) {
        // Only the local player's update drives vortices, so all ticks run once per frame on the
        // owning client.
        if (__instance != Player.m_localPlayer || vortices.Count == 0) return;
        // The loop runs backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = vortices.Count - 1; i >= 0; i--) {
          var v = vortices[i];
          // A vortex ends at its expiry time, or earlier if its caster is gone or dead or its
          // attack has no weapon.
          if (Time.time >= v.Until || v.P == null || v.P.IsDead() || v.Attack.m_weapon == null) {
            vortices.RemoveAt(i);
            continue;
          }
          if (Time.time < v.Next) continue;
          // The next tick is scheduled from now and not from the old Next, so after a slow frame
          // ticks are delayed instead of fired in a burst.
          v.Next = Time.time + Mathf.Max(0.1f, Tick);
          Ticks++;
          try {
            near.Clear();
            AreaReach.Bodies(v.At, v.Radius, 3f, near);
            var tag = HitContext.Push(HitTag.Area);
            try {
              foreach (var c in near) {
                if (!HitBuilder.Hostile(v.P, c)) continue;
                // The direction is measured from one unit above the vortex centre; when a body
                // sits exactly there, forward is used instead of a zero vector.
                Vector3 d = c.GetCenterPoint() - (v.At + Vector3.up);
                // The blow lands on the body's surface facing the vortex, pulled in from its
                // centre by its radius, at most 0.6.
                Vector3 point = c.GetCenterPoint() -
                  (d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward) *
                  Mathf.Min(c.GetRadius(), 0.6f);
                MeleeSkillsA.Blow(v.Attack, c, point, d, v.Factor, HitTag.Area);
                WaveFx.Play(WaveFx.Cue.WhirlTick, point, d, 0.5f);
                Blows++;
              }
            } finally { HitContext.Pop(tag); }
          } catch (Exception e) {
            Guard.Report("rage whirl", e);
            vortices.RemoveAt(i);
          }
        }
      }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class Exit {
      /// <summary>
      /// Stops vortices, with their Player and Attack references, from carrying over into the next
      /// session.
      /// </summary>
      static void Prefix() => vortices.Clear();
    }
  }
}
