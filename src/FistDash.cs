using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>Dash onto a target when a charged fist attack is released.</summary>
public static class FistDash
{
    public const float BaseRange = 7f;
    /// <summary>Distance a free dash lunges when nothing is targeted.</summary>
    public const float FreeStep = 2f;
    /// <summary>
    /// MinDash is the shortest dash worth making, Timeout caps a dash in seconds, and DefaultHit is
    /// the hit time for clips that have no damage event.
    /// </summary>
    private const float MinDash = 0.35f, Timeout = 1.5f, DefaultHit = 0.35f;
    private static readonly Color Lit = new(1f, 0.58f, 0.18f, 0.95f);
    /// <summary>
    /// A shared buffer avoids allocating on each cast; hits beyond 24 are ignored.
    /// </summary>
    private static readonly RaycastHit[] rays = new RaycastHit[24];
    private static readonly Dictionary<string, float> hitAt = new();
    /// <summary>
    /// Zero means not yet built; the mask is built lazily on the first aim.
    /// </summary>
    private static int mask;

    private static bool active, air;
    private static Vector3 dest;
    private static Character target;
    private static float reach, animDone, animHit, started;
    private static string clip;
    private static Dictionary<string, float> clipEvents;
    /// <summary>
    /// Counts dashes started.
    /// </summary>
    internal static int Dashes;

    private static StatSet S => Progress.Current?.Stats;

    /// <summary>How far ahead the crosshair may reach, in metres.</summary>
    public static float Range(StatSet s) => Tunables.Of("fist.dash-range");

    /// <summary>The attack the player just swung is one of their fists.</summary>
    private static bool Fists(Humanoid h)
    {
        // Prefer the weapon of the attack in progress, since the held weapon may differ from it.
        var weapon = (h as Player)?.m_currentAttack?.m_weapon ?? h?.GetCurrentWeapon();
        if (weapon?.m_shared == null) return false;
        var kind = WeaponAffixes.For(weapon).Kind;
        if (kind == WeaponKind.Unarmed || kind == WeaponKind.BareHands) return true;
        if (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed) return true;
        string anim = weapon.m_shared.m_attack?.m_attackAnimation ?? "";
        bool looksLike = anim.StartsWith("unarmed", StringComparison.OrdinalIgnoreCase)
            || anim.StartsWith("fist", StringComparison.OrdinalIgnoreCase);
        // An unrecognised weapon is logged only once per weapon, and only for a local player who
        // has the skill.
        if (!looksLike && h == Player.m_localPlayer && S != null && S.Has(Stat.FistDash))
            LogOnce.Say("fist-dash-" + (weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon.m_shared.m_name),
                $"[FistDash] not a fist weapon: {weapon.m_shared.m_name} skill {weapon.m_shared.m_skillType} type {weapon.m_shared.m_itemType} anim {anim}");
        return looksLike;
    }

    /// <summary>Someone the player would actually fight.</summary>
    private static bool Enemy(Player p, Character c) => c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c);

    /// <summary>The nearest living enemy under the crosshair, or null.</summary>
    private static Character Target(Player p, StatSet s, out float dist)
    {
        Aim(p, s, out var target, out _, out dist);
        return target;
    }

    /// <summary>What the crosshair lands on: the nearest enemy or the nearest solid thing in front.</summary>
    private static bool Aim(Player p, StatSet s, out Character creature, out Vector3 point, out float dist)
    {
        creature = null;
        point = Vector3.zero;
        dist = 0f;
        var cam = GameCamera.instance;
        if (cam == null) return false;
        if (mask == 0)
        {
            // Everything the player can stand on or build on, not just creatures — dash into walls too.
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "tree");
        }
        float range = Range(s);
        var origin = cam.transform.position;
        var dir = cam.transform.forward;
        // The ray starts at the camera, so add the camera-to-eye gap plus a 2 m margin; range is
        // then measured from the player.
        float span = range + Vector3.Distance(origin, p.GetEyePoint()) + 2f;
        int n = Physics.RaycastNonAlloc(origin, dir, rays, span, mask, QueryTriggerInteraction.Ignore);
        // Nearest first: a wall between the camera and the creature blocks the shot.
        Array.Sort(rays, 0, n, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
        for (int i = 0; i < n; i++)
        {
            var hit = rays[i];
            var body = hit.collider.attachedRigidbody;
            if (body != null && body.gameObject == p.gameObject) continue;
            if (hit.collider.transform.IsChildOf(p.transform)) continue;
            // Only forgive rotation, not height: skip what is behind the player, head and all.
            var d = hit.point - p.transform.position;
            d.y = 0f;
            // Skip only hits within 3 m that lie clearly behind the player's facing.
            if (Vector3.Dot(d, p.transform.forward) < -0.5f && d.magnitude < 3f) continue;
            var c = hit.collider.GetComponentInParent<Character>();
            if (c != null)
            {
                if (!Enemy(p, c)) return false;
                var to = c.transform.position - p.transform.position;
                if (p.IsOnGround()) to.y = 0f;
                dist = to.magnitude;
                // The radius buys forgiveness near the edge, but only out to arm's length.
                if (dist > range + c.GetRadius()) return false;
                creature = c;
                point = c.transform.position;
                return true;
            }
            dist = p.IsOnGround() ? d.magnitude : (hit.point - p.transform.position).magnitude;
            if (dist > range) return false;
            point = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>How far into the animation its damage frame is, in seconds — scaled by play speed when read.</summary>
    private static float HitTime(Player p, string key, string anim)
    {
        // A damage frame measured on an earlier dash takes precedence over the clip's authored
        // event time.
        if (hitAt.TryGetValue(key, out float seen)) return seen;
        if (clipEvents == null)
        {
            clipEvents = new Dictionary<string, float>();
            var animator = p.GetComponentInChildren<Animator>();
            var controller = animator != null ? animator.runtimeAnimatorController : null;
            if (controller != null)
            {
                // Keep the first occurrence: later overrides inherit the events from the bases
                // and would overwrite the right clip with the chain start's.
                foreach (var clip in controller.animationClips)
                {
                    if (clip == null) continue;
                    foreach (var ev in clip.events)
                    {
                        if (ev.functionName != "OnAttackTrigger") continue;
                        if (clipEvents.ContainsKey(clip.name)) break;
                        clipEvents[clip.name] = ev.time;
                        break;
                    }
                }
            }
        }
        if (clipEvents.TryGetValue(key, out var when) || clipEvents.TryGetValue(anim, out when)) return when;
        // As a last resort, take the first clip whose name begins with the base animation name.
        foreach (var pair in clipEvents) if (pair.Key.StartsWith(anim)) return pair.Value;
        return DefaultHit;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Humanoid_StartAttack
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (!__result || __instance is not Player p || p != Player.m_localPlayer) return;
            var s = S;
            if (s == null || !s.Has(Stat.FistDash) || !Fists(p) || p.m_currentAttack == null || !ChargedAttacks.InCharge)
            {
                Stop();
                return;
            }
            var attack = p.m_currentAttack;
            // A multi-hit chain plays its levels under suffixed clips; the plain name is never on the state.
            string level = attack.m_attackAnimation ?? "";
            // For example, an attack named "punch" at chain level 2 looks up the clip "punch2".
            clip = level + (attack.m_attackChainLevels > 1 ? attack.m_currentAttackCainLevel.ToString() : "");
            animDone = 0f;
            // Timings are stored per clip, so each chain step arrives on its own hit frame.
            animHit = HitTime(p, clip, level);
            started = Time.time;

            float range0 = Range(s);
            bool hit = Aim(p, s, out target, out var aim, out var dist);
            var origin = p.transform.position;
            // A swing started while swimming is treated as grounded.
            air = !p.IsOnGround() && !p.IsSwimming();
            if (air)
            {
                // Jumping and attacking dashes after the creature (or onto the aimed point).
                if (target != null)
                {
                    // Stop short by the creature's radius plus 60% of the attack reach, never
                    // closer than 0.7 m.
                    reach = Mathf.Max(0.7f, target.GetRadius() + attack.m_attackRange * 0.6f);
                    // Aim a metre below the creature's centre to come down onto it rather than
                    // pass over it.
                    var aimAt = target.GetCenterPoint() - Vector3.up * 1f;
                    var toAim = aimAt - origin;
                    // A target already within reach gets no dash at all.
                    if (toAim.magnitude - reach < MinDash) { Stop(); return; }
                    dest = aimAt - toAim.normalized * reach;
                }
                else if (hit)
                {
                    // Stop a quarter metre outside the player's own radius, so the player is not
                    // pushed into the surface.
                    float stop = p.GetRadius() + 0.25f;
                    var toAim = aim - origin;
                    if (toAim.magnitude - stop < MinDash) { Stop(); return; }
                    dest = aim - toAim.normalized * stop;
                }
                else
                {
                    // Nothing in the crosshair: lunge a couple of metres along it.
                    var dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.GetLookDir();
                    if (dir.sqrMagnitude < 1e-4f) { Stop(); return; }
                    dest = origin + dir.normalized * Mathf.Min(range0, FreeStep);
                }
                // Never drag the landing point below where the player launched from.
                if (dest.y > origin.y) dest.y = origin.y;
                var flat = dest - origin;
                flat.y = 0f;
                if (flat.sqrMagnitude > 1e-4f)
                    p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(flat.normalized);
                active = true;
                Dashes++;
                return;
            }
            if (target != null)
            {
                reach = Mathf.Max(0.7f, target.GetRadius() + attack.m_attackRange * 0.6f);
                // Here dist is the distance measured during aiming: flat on the ground, or the
                // full distance otherwise.
                if (dist - reach < MinDash) { Stop(); return; }
                var toward = target.transform.position - origin;
                toward.y = 0f;
                toward.Normalize();
                dest = target.transform.position - toward * reach;
                // A grounded dash keeps the player at the height they started from.
                dest.y = origin.y;
                p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(toward);
            }
            else if (hit)
            {
                // Dash onto the wall or ground in the crosshair, not just creatures.
                var toward = aim - origin;
                toward.y = 0f;
                float stop = p.GetRadius() + 0.25f;
                if (toward.magnitude - stop < MinDash) { Stop(); return; }
                toward.Normalize();
                dest = aim - toward * stop;
                dest.y = origin.y;
                p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(toward);
            }
            else
            {
                // Nothing in the crosshair: the fist still leaps a step ahead.
                var dir = p.GetLookDir();
                dir.y = 0f;
                if (dir.sqrMagnitude < 1e-4f) { Stop(); return; }
                dir.Normalize();
                // Unlike the air case, the grounded free step reads its length from the tunables,
                // not from FreeStep.
                dest = origin + dir * Mathf.Min(range0, Tunables.Of("fist.free-step"));
                p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(dir);
            }
            active = true;
            Dashes++;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    private static class Character_UpdateMotion_Dash
    {
        private static void Postfix(Character __instance, float dt)
        {
            if (!active || __instance != Player.m_localPlayer) return;
            var p = (Player)__instance;
            // Any of these ends the dash: death, stagger, a finished attack, or more than Timeout
            // seconds since the start.
            if (p.IsDead() || p.IsStaggering() || p.m_currentAttack == null || p.m_currentAttack.IsDone() || Time.time - started > Timeout)
            {
                Stop();
                return;
            }
            // animDone tracks animation time, so a slowed animator stretches the dash to match.
            float speed = p.m_animator != null ? Mathf.Max(0f, p.m_animator.speed) : 1f;
            animDone += dt * speed;
            // Re-aim every frame: the enemy keeps moving. Keep its height, and the gap it opened.
            if (target != null && !target.IsDead())
            {
                if (air)
                {
                    // Stop above the creature instead of through it.
                    var aimAt = target.GetCenterPoint() - Vector3.up * 1f;
                    var toAim = aimAt - p.transform.position;
                    if (toAim.sqrMagnitude > 1e-4f)
                    {
                        dest = aimAt - toAim.normalized * reach;
                        // Keep the commit height, so mid-air inertia cannot sag over the hit.
                        dest.y = Mathf.Min(dest.y, p.transform.position.y);
                    }
                }
                else
                {
                    var toward = target.transform.position - p.transform.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude > 1e-4f)
                    {
                        toward.Normalize();
                        var keepY = dest.y;
                        dest = target.transform.position - toward * reach;
                        dest.y = keepY;
                    }
                }
            }
            var gap = dest - p.transform.position;
            if (!air) gap.y = 0f;
            // Cover the remaining gap by the hit frame, in real seconds, but in no less than one
            // frame; with the animator near-stopped, no speed is set.
            float left = speed > 0.01f ? Mathf.Max(dt, (animHit - animDone) / speed) : float.MaxValue;
            var vel = p.m_body.linearVelocity;
            var want = left < float.MaxValue ? gap / left : Vector3.zero;
            // Speed is capped at 40 m/s, so a hit frame that is nearly due cannot fling the
            // player.
            if (want.magnitude > 40f) want = want.normalized * 40f;
            vel.x = want.x;
            vel.z = want.z;
            // In the air the player may fall but is never pushed upward.
            if (air) vel.y = Mathf.Min(0f, want.y);
            p.m_body.linearVelocity = vel;
            p.m_currentVel = new Vector3(want.x, 0, want.z);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
    private static class Humanoid_OnAttackTrigger
    {
        private static void Prefix(Humanoid __instance)
        {
            if (!active || __instance != Player.m_localPlayer) return;
            var p = (Player)__instance;
            // Record the actual hit time for next dash; readings under 0.05 s are discarded.
            if (!string.IsNullOrEmpty(clip) && animDone > 0.05f) hitAt[clip] = animDone;
            var move = dest - p.transform.position;
            if (!air) move.y = 0f;
            else move.y = Mathf.Min(0f, move.y);
            // Never launch the player through a wall on the way. The cast starts waist high,
            // not at the feet: the ground underneath is a surface to land on, not an obstacle.
            var from = p.transform.position + Vector3.up;
            // Snap only the small remainder under 2 m, and only when a sphere cast along the path
            // is clear.
            if (move.magnitude > 0.02f && move.magnitude < 2f
                && !Physics.SphereCast(from, p.GetRadius() * 0.8f, move.normalized, out _, move.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                var landing = p.transform.position + move;
                p.transform.position = landing;
                p.m_body.position = landing;
            }
            // Kill horizontal momentum so the player does not slide past the target after the hit.
            var velocity = p.m_body.linearVelocity;
            velocity.x = 0f;
            velocity.z = 0f;
            if (air) velocity.y = 0f;
            p.m_body.linearVelocity = velocity;
            p.m_currentVel = Vector3.zero;
            Stop();
        }
    }

    /// <summary>
    /// Clears the dash state but keeps learned timings.
    /// </summary>
    private static void Stop()
    {
        active = false;
        target = null;
        air = false;
    }

    /// <summary>Drop the measured timings, e.g. when the gear changes.</summary>
    public static void Forget()
    {
        clipEvents = null;
        hitAt.Clear();
        Stop();
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    private static class Hud_UpdateCrosshair
    {
        private static void Postfix(Hud __instance, Player player)
        {
            if (player == null || player != Player.m_localPlayer || __instance.m_crosshair == null) return;
            var s = S;
            // The crosshair is tinted only for a creature target, not a surface, and only while a
            // charged attack is ready.
            if (s == null || !s.Has(Stat.FistDash) || !Fists(player) || !ChargedAttacks.Ready) return;
            if (Target(player, s, out _) != null) __instance.m_crosshair.color = Lit;
        }
    }
}
