using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class BehindTheGuard
{
    public static string Last = "";

    /// Characters around the attacker, reused for every aim.
    private static readonly List<Character> near = new();

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class Start
    {
        /// Whether the local attacker was holding the block button at the moment the swing began,
        /// captured before Start runs.
        private static void Prefix(Humanoid character, out bool __state)
        {
            // Blocking is read before Start runs, since the swing itself may change that state.
            __state = ReferenceEquals(character, Player.m_localPlayer) && character.m_blocking;
            if (ReferenceEquals(character, Player.m_localPlayer)) BehindTheGuard.Last = "start: blocking " + character.m_blocking;
        }

        private static void Postfix(Attack __instance, bool __result, bool __state)
        {
            if (!__result || !__state) return;
            // Any failure is reported and kept inside this patch so the attack that already
            // started is unaffected.
            try { Try(__instance); }
            catch (System.Exception ex) { Guard.Report("из-за спины", ex); }
        }
    }

    private static int solid, room;

    private static void Try(Attack a)
    {
        // A knife attack started while the charge is running carries the player behind the enemy in front.
        Character target;
        if (a.m_character is not Player p || p != Player.m_localPlayer || p.IsDead()) return;

        // Last records why the move did or did not happen.
        var weapon = WeaponAffixes.For(a);
        // Last is rebuilt on each attempt and grows step by step, so its final text shows where
        // the move stopped.
        Last = "kind " + weapon.Kind + ", in charge " + ChargedAttacks.InCharge;

        if (weapon.Kind != WeaponKind.Knives || !ChargedAttacks.InCharge) return;

        var s = Progress.Current?.Stats;
        if (s == null) return;

        // A charging swing counts as both a charged attack and an attack.
        var facts = Subjects.Fighting(weapon);
        facts.Add(Subject.ChargedAttack);
        facts.Add(Subject.Attack);
        Last += ", row " + s.Get(Stat.GuardAttackTeleportBehind, facts);
        // The row stat must be positive for the move to happen; zero or missing means the player
        // lacks it.
        if (s.Get(Stat.GuardAttackTeleportBehind, facts) <= 0) return;

        target = Aimed(p);
        Last += ", target " + (target != null ? target.m_name : "none");
        if (target == null || !Landing(p, target, out var dest)) return;
        Last += ", landed";

        // A puff where the player leaves.
        var from = p.transform.position;
        WaveFx.Play(WaveFx.Cue.Sidestep, from + Vector3.up, Vector3.up, 0.8f);

        // The target stays where it is; the player is set down at its back. transform and body both move.
        var away = target.transform.position - dest; away.y = 0;
        p.transform.position = dest;
        // Moving only the transform would let the rigidbody pull the player back on the next
        // physics step.
        p.m_body.position = dest;
        // Velocity is cleared so the old run does not carry the player away from the landing spot.
        p.m_body.linearVelocity = Vector3.zero;
        p.m_currentVel = Vector3.zero;

        // Face the target from the new spot.
        if (away.sqrMagnitude > 1e-4f)
        {
            p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(away.normalized);
            p.SetLookDir(away.normalized);
        }
        WaveFx.Play(WaveFx.Cue.Sidestep, dest + Vector3.up, away, 0.8f);
    }

    private static Character Aimed(Player p)
    {
        // The hostile in front of the player's look, within the cone.
        var look = p.GetLookDir();
        var eye = p.GetEyePoint();

        near.Clear();
        Character.GetCharactersInRange(p.transform.position, Tunables.Of("behind.range"), near);

        Character pick = null;
        float best = float.MaxValue;
        foreach (var c in near)
        {
            // Characters already teleporting are skipped so the player is never set behind a
            // target that is moving away.
            if (!HitBuilder.Hostile(p, c) || c.IsTeleporting()) continue;

            var to = c.GetCenterPoint() - eye;
            float off = Vector3.Angle(look, to);
            if (off <= Cone && off + to.magnitude < best)
            {
                // Angle first, then a little of the distance: directly ahead beats the side, and the nearer
                // of two in the same line still wins.
                best = off + to.magnitude;
                pick = c;
            }
        }
        return pick;
    }

    /// Half-angle of the aim cone, in degrees.
    private const float Cone = 30f;

    /// Ground behind the target that the player can be set down on without being blocked.
    private static bool Landing(Player p, Character target, out Vector3 dest)
    {
        // Masks are built once and cached; zero marks that they have not been built yet.
        if (solid == 0) solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (room == 0)
            room = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle",
                "character", "character_net", "character_noenv");

        // The target's own back first, then its diagonals and sides, each at three reaches.
        var back = -target.transform.forward; back.y = 0;
        // When the target's forward is nearly vertical, the side away from the player is used as
        // its back.
        if (back.sqrMagnitude < 1e-4f) { back = target.transform.position - p.transform.position; back.y = 0; }
        back.Normalize();
        var right = Vector3.Cross(Vector3.up, back);
        // 0.7 m past the target's radius leaves room for the player's own capsule.
        float at = target.GetRadius() + 0.7f;

        string why = "";
        foreach (var dir in new[] { back, (back + right).normalized, (back - right).normalized, right, -right })
            foreach (float reach in new[] { at, at + 0.6f, at + 1.2f })
            {
                // The ray starts 4 m up and reaches 8 m, so ground from 4 m above to 4 m below the
                // probe point is found.
                Vector3 from = target.transform.position + dir * reach + Vector3.up * 4f;
                if (!Physics.Raycast(from, Vector3.down, out var hit, 8f, solid, QueryTriggerInteraction.Ignore))
                { why = "no ground"; continue; }
                // Ground more than 2.5 m above or below the target is refused, so the player does
                // not land on a ledge or in a pit.
                if (Mathf.Abs(hit.point.y - target.transform.position.y) > 2.5f)
                { why = "height " + (hit.point.y - target.transform.position.y).ToString("0.0"); continue; }

                Vector3 foot = hit.point;
                var blockers = Physics.OverlapCapsule(foot + Vector3.up * 0.7f, foot + Vector3.up * 1.6f,
                    0.3f, room, QueryTriggerInteraction.Ignore);
                Collider blocker = null;
                foreach (var c in blockers)
                    if (c != null && c.attachedRigidbody != p.m_body && !c.transform.IsChildOf(p.transform)) { blocker = c; break; }
                if (blocker != null) { why = "blocked by " + blocker.name; continue; }

                // Set 5 cm above the hit so the feet do not start inside the ground.
                dest = foot + Vector3.up * 0.05f;
                return true;
            }

        Last += ", no landing (" + why + ")";
        dest = default;
        return false;
    }
}
