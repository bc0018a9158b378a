/*
 * Replaces knife attacks with a timed forward dash driven by Harmony patches on the game's attack,
 * motion and physics updates. When one of this provider's attacks starts for the local player,
 * Begin faces the player along the dash direction, derives range and speed, turns off collision
 * between the player's colliders and nearby hostiles, and stores one shared Run. Mover drives the
 * body each motion update and ends the run on death, stagger, timeout, distance covered or a wall
 * ahead, while NoRoot cancels the animation's root motion. Step sweeps the stretch moved since the
 * last physics step and strikes each hostile once. End and the shutdown patch re-enable every
 * collider pair that was turned off.
 */
using HarmonyLib;
using PassiveTree.Gems;
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace PassiveTree {
  // A short forward dash. The player carries through every hostile it
  // touches on the way, landing one hit on each.
  public static class BladeDash {
    public const string Id = "tech-blade-dash";

    /// <summary>
    /// Built from Fits and Make; Is recognises dash attacks by comparing against this exact
    /// instance.
    /// </summary>
    public static readonly AltAttacks.Provider Provider = MeleeSkillsA.Provider(
      Id, false, Fits, Make);

    /// <summary>
    /// Dashes and Struck count every dash start and every hit; LastDistance keeps the range of the
    /// latest dash.
    /// </summary>
    public static int Dashes, Struck;
    public static float LastDistance;

    // Re-read on each use.
    public static float Range => Tunables.Of("bladedash.range");
    public static float Seconds => Tunables.Of("bladedash.seconds");

    private static bool Fits(ItemDrop.ItemData it) {
      return GemWeapons.Listed(it, Id) ||
             MeleeSkillsA.Kind(it, WeaponKind.Knives);
    }

    /// <summary>
    /// The clone keeps the weapon's other fields but drops chaining, random animations, projectile,
    /// spawn-on-trigger and item use. Damage and speed factors are set to 1 and rotation speed
    /// factor to 0.
    /// </summary>
    private static Attack Make(ItemDrop.ItemData it, Attack own) {
      Attack a = own.Clone();
      a.m_attackType = Attack.AttackType.None;
      a.m_attackChainLevels = 0;
      a.m_attackRandomAnimations = 0;
      a.m_damageMultiplier = 1f;
      a.m_attackProjectile = null;
      a.m_spawnOnTrigger = null;
      a.m_consumeItem = false;
      a.m_speedFactor = 1f;
      a.m_speedFactorRotation = 0f;
      return a;
    }

    public static bool Is(Attack a) {
      return a != null && AltAttacks.MadeBy(a) == Provider;
    }

    public static bool Active { get { return run != null; } }

    /// <summary>
    /// State of one dash. Prev is the position at the end of the last physics step. Hit allows one
    /// blow per creature, and Ignored records every disabled collider pair so it can be turned back
    /// on.
    /// </summary>
    private sealed class Run {
      public Attack Attack;
      public Player P;
      public Vector3 From, Dir, Prev;
      public float Until, Distance, Speed;
      public readonly HashSet<Character> Hit = new HashSet<Character>();
      public readonly List<(Collider Mine, Collider Them)> Ignored =
        new List<(Collider, Collider)>();
    }

    private static Run run;

    // Only level geometry ends the dash, never a character.
    private static int walls;

    [HarmonyPatch(typeof(Attack), "Start")]
    private static class Begin {
      private static void Postfix(Attack __instance, Humanoid character, bool __result) {
        // Acts only when the start succeeded, the user is the local player and the attack came
        // from this provider.
        if (!__result || character != Player.m_localPlayer || !Is(__instance)) return;
        Player p = (Player)character;
        Vector3 dir = MeleeSkillsA.Forward(p);
        // Example: a tunable of 4 times a weapon factor of 1.5 gives 6. With 0.3 seconds, speed is
        // 6 / 0.3 = 20. The floors keep range above zero and stop the speed division from blowing
        // up.
        float range = Mathf.Max(0.5f,
          Range * MeleeSkillsA.Range(__instance, true));
        float seconds = Mathf.Max(0.05f, Seconds);
        p.transform.rotation = Quaternion.LookRotation(dir);
        if (p.m_body != null) p.m_body.rotation = p.transform.rotation;

        Run r = new Run {
          Attack = __instance, P = p,
          From = p.transform.position, Prev = p.transform.position,
          Dir = dir, Until = Time.time + seconds,
          Distance = range, Speed = range / seconds
        };

        // Let our own colliders pass through every hostile near the path,
        // so the dash neither stops against a creature nor throws its
        // owner over one.
        Collider[] mine = p.GetComponentsInChildren<Collider>();
        near.Clear();
        // The sphere is centred halfway along the path and its radius covers each end plus a
        // margin. For a range of 6, it is centred 3 ahead with a radius of 5.
        Character.GetCharactersInRange(p.transform.position + dir * range * 0.5f,
          range * 0.5f + 2f, near);
        foreach (Character c in near) {
          if (!HitBuilder.Hostile(p, c)) continue;
          foreach (Collider t in c.GetComponentsInChildren<Collider>())
            foreach (Collider m in mine) {
              // Null or disabled colliders are skipped. Each pair that is turned off is recorded
              // for End.
              if (m == null || t == null || !m.enabled || !t.enabled) continue;
              Physics.IgnoreCollision(m, t, true);
              r.Ignored.Add((m, t));
            }
        }

        run = r;
        Dashes++;
        LastDistance = range;
        WaveFx.Play(WaveFx.Cue.DashStart, p.transform.position + Vector3.up * 0.3f,
          dir, 1f);
        SkillArcFx.Dash(p, p.transform.position, dir, range, seconds, SkillArcFx.DashViolet);
      }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    private static class Mover {
      private static void Postfix(Character __instance) {
        Run r = run;
        if (r == null || !ReferenceEquals(__instance, r.P)) return;
        Player p = r.P;
        // Distance is measured in a straight line from the start, so any sideways drift also
        // counts toward the limit.
        if (p.IsDead() || p.IsStaggering() || Time.time >= r.Until ||
            Vector3.Distance(r.From, p.transform.position) >= r.Distance) {
          End(r);
          return;
        }
        // A mask of 0 means it has not been built yet, so it is built on first use.
        if (walls == 0)
          walls = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "vehicle");
        if (Wall(p, r.Dir)) { End(r); return; }
        Vector3 v = p.m_body.linearVelocity;
        Vector3 push = r.Dir * r.Speed;
        // Horizontal speed is forced to the dash speed. Vertical speed is kept only when falling,
        // so the dash cannot lift the player.
        p.m_body.linearVelocity = new Vector3(push.x, Mathf.Min(v.y, 0f), push.z);
        p.m_currentVel = new Vector3(push.x, 0f, push.z);
      }
    }

    /// <summary>
    /// Casts a short ray from 1 unit above the feet, reaching just past the player's radius and
    /// ignoring triggers. Hits on the player's own hierarchy or on any character are passed over.
    /// With a buffer of 8, any hits beyond eight are not seen.
    /// </summary>
    private static bool Wall(Player p, Vector3 dir) {
      Vector3 from = p.transform.position + Vector3.up * 1f;
      int n = Physics.RaycastNonAlloc(from, dir, ahead,
        p.GetRadius() + 0.3f, walls, QueryTriggerInteraction.Ignore);
      for (int i = 0; i < n; i++) {
        Collider c = ahead[i].collider;
        if (c == null) continue;
        if (c.transform.IsChildOf(p.transform)) continue;
        if (c.GetComponentInParent<Character>() != null) continue;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Buffers shared by Begin, Step and Wall to avoid allocating on every call.
    /// </summary>
    private static readonly List<Character> near = new List<Character>();
    private static readonly RaycastHit[] ahead = new RaycastHit[8];

    [HarmonyPatch(typeof(Character), "AddRootMotion")]
    private static class NoRoot {
      /// <summary>
      /// While dashing, animation root motion loses its horizontal part and any upward part.
      /// </summary>
      private static void Prefix(Character __instance, ref Vector3 vel) {
        if (run != null && ReferenceEquals(__instance, run.P))
          vel = new Vector3(0f, Mathf.Min(0f, vel.y), 0f);
      }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class Step {
      private static void Postfix(Player __instance) {
        Run r = run;
        if (r == null || !ReferenceEquals(__instance, r.P)) return;
        try {
          Player p = r.P;
          Vector3 now = p.transform.position;
          // The search sphere covers the segment from Prev to now plus 1.6 units of slack.
          Vector3 mid = (r.Prev + now) * 0.5f;
          float reach = Vector3.Distance(r.Prev, now) * 0.5f;
          near.Clear();
          Character.GetCharactersInRange(mid, reach + 1.6f, near);
          foreach (Character c in near) {
            if (c == null || r.Hit.Contains(c)) continue;
            if (!HitBuilder.Hostile(p, c)) continue;
            // Test where our path crossed the creature, not where it ended,
            // so a fast dash cannot skip one.
            Vector3 e = c.transform.position - r.Prev;
            Vector3 path = now - r.Prev;
            // Projects the creature onto the segment. Example: Prev (0,0,0), now (2,0,0), creature
            // at (1,0,0.5) gives along 0.5, cross (1,0,0) and a gap of 0.5, which is compared with
            // both radii plus 0.4. A near-zero step tests against Prev.
            float along = path.sqrMagnitude > .0001f
              ? Mathf.Clamp01(Vector3.Dot(e, path) / path.sqrMagnitude) : 0f;
            Vector3 cross = r.Prev + path * along;
            Vector3 g = c.transform.position - cross;
            g.y = 0f;
            if (g.magnitude > c.GetRadius() + p.GetRadius() + .4f) continue;
            // Creatures more than 2.5 units above or below the player are passed over.
            if (Mathf.Abs(c.transform.position.y - now.y) > 2.5f) continue;

            // Recorded before the blow, so later steps skip this creature.
            r.Hit.Add(c);
            Struck++;
            Vector3 at = MeleeSkillsA.Contact(p, c);
            MeleeSkillsA.Blow(r.Attack, c, at, r.Dir, 1f, HitTag.None);
            WaveFx.Play(WaveFx.Cue.DashPass, at, r.Dir, 0.8f);
            SkillArcFx.Arc(c.GetCenterPoint(), r.Dir, 1f, 60f, 0.18f, 1.5f * 80f, SkillArcFx.White);
          }
          r.Prev = now;
        } catch (Exception e) { End(r); Guard.Report("blade dash", e); }
      }
    }

    /// <summary>
    /// Clears run only if it still holds this dash, so a newer dash stays intact. Vertical velocity
    /// is kept.
    /// </summary>
    private static void End(Run r) {
      foreach (var pair in r.Ignored)
        if (pair.Mine != null && pair.Them != null)
          Physics.IgnoreCollision(pair.Mine, pair.Them, false);
      if (ReferenceEquals(run, r)) run = null;
      // Do not let the dash's speed leak into the player's own walking.
      if (r.P != null && r.P.m_body != null) {
        Vector3 v = r.P.m_body.linearVelocity;
        r.P.m_body.linearVelocity = new Vector3(0f, v.y, 0f);
        r.P.m_currentVel = Vector3.zero;
      }
      if (r.P != null) WaveFx.Play(WaveFx.Cue.DashEnd, r.P.transform.position,
        r.Dir, 0.5f);
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class Exit {
      /// <summary>
      /// On shutdown, only the collider pairs are restored, and no effects or velocity changes are
      /// applied.
      /// </summary>
      private static void Prefix() {
        if (run != null)
          foreach (var pair in run.Ignored)
            if (pair.Mine != null && pair.Them != null)
              Physics.IgnoreCollision(pair.Mine, pair.Them, false);
        run = null;
      }
    }
  }
}
