using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Pulling yourself up a ledge. Holding jump while moving at a wall in the air finds the top of
/// it, checks there is room to stand there, and carries the player up and over in a fixed time.
/// A low ledge is vaulted, faster and for half the stamina.
/// </summary>
public static class LedgeClimb
{
    enum State { None, Climb }

    static State state;
    static Player owner;
    static Vector3 standPos;   // where the climb ends, on top
    static Vector3 risePos;    // against the wall, at the height reached before stepping over
    static Vector3 normal;     // the wall's face, flattened
    static Vector3 from;
    static float t;
    static float cooldownUntil;
    static float duration;

    /// <summary>
    /// Ledge heights above the feet: below 0.9 or above 2.5 are not taken; up to 1.6 is vaulted.
    /// </summary>
    const float MinTop = 0.9f, VaultTop = 1.6f, MaxTop = 2.5f;
    const float ClimbTime = 0.65f, VaultTime = 0.45f;
    const float RiseShare = 0.6f;   // part of the climb spent rising before the step over

    /// <summary>
    /// Only these layers count as wall, top or obstruction.
    /// </summary>
    static readonly int mask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

    public static bool Busy => state != State.None;

    static bool Has => Progress.Current?.Stats?.Has(Stat.LedgeClimb) ?? false;

    /// <summary>True when there is a ledge the player could climb in the direction they move or face.</summary>
    public static bool LedgeAhead(Player p)
    {
        if (p == null || Busy || !Has || Blocked(p)) return false;
        var move = p.m_moveDir;
        move.y = 0;
        // Movement is used when its squared length passes 0.25; otherwise the facing.
        var dir = move.sqrMagnitude > 0.25f ? move.normalized : p.transform.forward;
        dir.y = 0;
        return dir.sqrMagnitude > 0.01f && FindLedge(p, dir.normalized, out _);
    }

    static bool Blocked(Player p) =>
        p.IsDead() || p.IsSwimming() || p.IsAttached() || p.InAttack() || p.InDodge() || p.IsEncumbered() ||
        p.IsStaggering() || p.IsKnockedBack() || p.InBed() || p.IsTeleporting() || Levitate.Active || Slide.Sliding;

    static float Radius(Player p) => p.m_collider != null ? p.m_collider.radius : 0.35f;

    static bool FindLedge(Player p, Vector3 toward, out float height)
    {
        height = 0;
        var pos = p.transform.position;
        var r = Radius(p);

        // A wall in front, tried at chest, head and knee height.
        RaycastHit wall = default;
        var hit = false;
        // Chest first; the first hit wins, so a higher face takes precedence over a knee-height
        // one.
        foreach (var up in new[] { 1f, 1.5f, 0.6f })
        {
            if (Physics.Raycast(pos + Vector3.up * up, toward, out wall, r + 0.6f, mask, QueryTriggerInteraction.Ignore))
            {
                hit = true;
                break;
            }
        }
        // A face tilted more than 0.4 in y is floor or ceiling, not a wall.
        if (!hit || Mathf.Abs(wall.normal.y) > 0.4f || !Solid(wall.collider)) return false;

        var n = wall.normal;
        n.y = 0;
        if (n.sqrMagnitude < 0.01f) return false;
        n.Normalize();

        // Down onto the top, from just behind the face and above the highest ledge taken.
        var probe = wall.point - n * 0.3f;
        // Starts 0.35 above the highest ledge; if that point is already inside geometry the space
        // above is blocked and no ledge is taken.
        probe.y = pos.y + MaxTop + 0.35f;
        if (Physics.CheckSphere(probe, 0.12f, mask, QueryTriggerInteraction.Ignore)) return false;
        // The cast stops at MinTop above the feet, so lower tops are never found.
        if (!Physics.SphereCast(probe, 0.12f, Vector3.down, out var top, MaxTop + 0.35f - MinTop, mask, QueryTriggerInteraction.Ignore)) return false;
        // The top must be near flat, normal y at least 0.7.
        if (top.normal.y < 0.7f || !Solid(top.collider)) return false;

        height = top.point.y - pos.y;
        if (height < MinTop || height > MaxTop) return false;

        // Room to stand on top, and room to rise against the wall.
        var stand = new Vector3(probe.x, top.point.y, probe.z) - n * 0.2f;
        // A capsule about 1.8 tall, lifted clear of the top, must be free where the player will
        // stand.
        if (Physics.CheckCapsule(stand + Vector3.up * (r + 0.12f), stand + Vector3.up * (1.8f - r), r * 0.9f, mask, QueryTriggerInteraction.Ignore)) return false;

        var off = wall.point + n * (r + 0.05f);
        var rise = new Vector3(off.x, top.point.y + 0.15f, off.z);
        // And free against the wall at the height reached before the step over.
        if (Physics.CheckCapsule(rise + Vector3.up * (r + 0.05f), rise + Vector3.up * (1.8f - r), r * 0.9f, mask, QueryTriggerInteraction.Ignore)) return false;

        normal = n;
        standPos = stand + Vector3.up * 0.05f;
        risePos = rise;
        return true;
    }

    // Static or kinematic, not a trigger and not part of a character.
    static bool Solid(Collider c)
    {
        if (c == null || c.isTrigger || c.GetComponentInParent<Character>() != null) return false;
        var body = c.attachedRigidbody;
        return body == null || body.isKinematic;
    }

    static void End(Player p, Vector3 push, float cooldown)
    {
        state = State.None;
        cooldownUntil = Time.time + cooldown;
        if (p == null) return;
        // Reset so the fall counted from the climb's peak does no fall damage on landing.
        p.m_maxAirAltitude = p.transform.position.y;
        p.m_body.linearVelocity = push;
    }

    static float Cost(Player p) => Mathf.Max(0f, Tunables.Of("climb.cost"));

    static bool StartClimb(Player p, bool vault)
    {
        // A vault costs half; the cost is never below zero.
        var cost = vault ? Cost(p) * 0.5f : Cost(p);
        if (!p.HaveStamina(cost))
        {
            Hud.instance?.StaminaBarEmptyFlash();
            // A failed grab is not retried for half a second, which keeps the flash from repeating
            // every step.
            cooldownUntil = Time.time + 0.5f;
            return false;
        }

        p.UseStamina(cost);
        from = p.transform.position;
        duration = vault ? VaultTime : ClimbTime;
        state = State.Climb;
        t = 0;
        p.m_maxAirAltitude = from.y;
        p.m_zanim?.SetTrigger("interact");
        return true;
    }

    // A new player drops whatever the last one was doing.
    public static void Tick(Player p)
    {
        if (p != owner)
        {
            owner = p;
            state = State.None;
        }
    }

    static void TryGrab(Player p)
    {
        if (Time.time < cooldownUntil || p.IsOnGround() || !Has || Blocked(p)) return;
        if (!p.TakeInput() || !JumpInput.Held()) return;
        // Still rising fast, above 6, is too early to grab.
        if (p.m_body.linearVelocity.y > 6f) return;

        var move = p.m_moveDir;
        move.y = 0;
        if (move.sqrMagnitude < 0.25f) return;

        if (!FindLedge(p, move.normalized, out var height)) return;
        StartClimb(p, height <= VaultTop);
    }

    // Moves the body to the target within this step, facing the wall.
    static void Steer(Player p, Vector3 target, float dt)
    {
        // Speed that covers the gap in exactly one step; dt is floored to avoid dividing by zero.
        p.m_body.linearVelocity = (target - p.m_body.position) / Mathf.Max(dt, 0.001f);
        var look = Quaternion.LookRotation(-normal);
        p.m_body.rotation = look;
        p.transform.rotation = look;
        p.m_maxAirAltitude = p.transform.position.y;
    }

    static void Climb(Player p, float dt)
    {
        if (Blocked(p))
        {
            End(p, Vector3.zero, 0.5f);
            return;
        }

        t += dt / duration;
        // Rises straight up from the start to the height of risePos, then moves over to standPos.
        var top = new Vector3(from.x, risePos.y, from.z);
        // The first 60% of the time rises, the rest steps over, each eased by SmoothStep.
        var at = t < RiseShare
            ? Vector3.Lerp(from, top, Mathf.SmoothStep(0f, 1f, t / RiseShare))
            : Vector3.Lerp(top, standPos, Mathf.SmoothStep(0f, 1f, (t - RiseShare) / (1f - RiseShare)));

        if (t >= 1f)
        {
            Steer(p, standPos, dt);
            // A small push into the ledge, 1.2, so the player ends on top rather than sliding
            // back.
            End(p, -normal * 1.2f, 0.4f);
            return;
        }

        Steer(p, at, dt);
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    static class Player_FixedUpdate_Climb
    {
        static void Postfix(Player __instance)
        {
            var p = __instance;
            if (p == null || p != Player.m_localPlayer) return;

            var dt = Time.fixedDeltaTime;
            switch (state)
            {
                case State.None:
                    TryGrab(p);
                    break;
                case State.Climb:
                    Climb(p, dt);
                    break;
            }
        }
    }
}
