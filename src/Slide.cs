/*
 * Drives the local player's slide from a FixedUpdate postfix, with all state held in static fields
 * that the three patches share. A crouch press in the SetCrouch prefix arms a momentum slide when
 * Slide is slotted on Run and the cooldown has passed. The next grounded physics step then either
 * launches that slide from the run or landing speed, or disarms it. Otherwise, a crouch while
 * steering downhill on a slope of at least 22 degrees starts a plain slide. Each step turns the
 * horizontal velocity toward the fall line and the input, updates speed from gravity, drag and
 * friction, and writes it to the rigidbody. Stop resets everything, including a crouch toggle the
 * slide itself set.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Slide: crouching while steering downhill on a steep slope slides the player down it, pulled
// by gravity and slowed by drag, until the slope flattens, the player stays airborne too long,
// or lets go of the input. With Slide slotted on Run, a crouch pressed while running fast
// enough starts a momentum slide that carries the run's speed on, also over flat ground.
public static class Slide
{
    // true while sliding
    public static bool Sliding;

    const float StartSlope = 22f;     // steep enough to start
    const float MinSlope = 16f;       // below this flat-ground friction applies
    const float StopSpeed = 2.5f;     // below this the slide ends
    const float Drag = 0.02f;
    const float Pull = 1.6f;          // scales gravity's pull along the slope
    const float Steer = 2.2f;         // radians per second toward the input
    const float Fall = 0.9f;          // radians per second toward the fall line
    const float MaxAir = 0.45f;       // seconds airborne before the slide ends
    const float SprintEdge = 1.25f;   // the slide's floor on a steep, times the run speed
    const float DownhillDot = 0.15f;  // input this close to the fall counts as downhill
    const float LetGo = 0.3f;         // seconds without downhill input that end a non-momentum slide
    static float speed;               // speed of the slide
    static float airTime;
    static float idleTime;
    static bool momentum;             // the slide started from a run
    /// <summary>
    /// Set by a crouch press and consumed by the next grounded physics step.
    /// </summary>
    static bool armed;
    static bool toggled;              // this code turned the crouch toggle on
    /// <summary>
    /// These start far in the past, so elapsed-time checks against them read as long ago at
    /// startup.
    /// </summary>
    static float armedAt = -10f;
    static float landedAt = -10f;
    static float airPeak;             // fastest horizontal speed while airborne
    static float landedSpeed;
    static float endedAt = -10f;      // when the last momentum slide ended
    /// <summary>
    /// Holds the previous step's ground state; a change from false to true marks a landing.
    /// </summary>
    static bool wasGround = true;

    // Slide slotted on Run gives the momentum slide.
    static bool Momentum(StatSet s) => s.HasSlot(Stat.Slide, Subject.Run);

    // slope in degrees
    static float SlopeOf(Vector3 n) => Mathf.Acos(Mathf.Clamp01(n.y)) * Mathf.Rad2Deg;

    // toward the fall, in the horizontal plane
    static Vector3 Downhill(Vector3 n)
    {
        // Crossing the normal with up, and then crossing the normal with that result, gives the
        // in-plane direction down the slope. For example, normal (0, 0.8, 0.6) gives (0, -0.36,
        // 0.48), which flattens to (0, 0, 1).
        Vector3 d = Vector3.Cross(n, Vector3.Cross(n, Vector3.up));
        d.y = 0f;
        // On flat ground the cross product vanishes, and zero is returned so callers can test for
        // there being no fall line.
        return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.zero;
    }

    static void Stop()
    {
        // Only a slide that is still in its momentum form when it ends starts the cooldown. A
        // momentum slide that turned plain on a steep does not.
        if (Sliding && momentum) endedAt = Time.time;
        // A crouch toggle this code turned on is turned off again.
        if (toggled && (bool)Player.m_localPlayer) Player.m_localPlayer.m_crouchToggled = false;
        toggled = false;
        Sliding = false;
        momentum = false;
        speed = 0f;
        airTime = 0f;
        idleTime = 0f;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetCrouch))]
    static class Crouch
    {
        static void Prefix(Player __instance, bool crouch)
        {
            // Only a press toward crouching by the local player arms, and never while a slide is
            // already running.
            if (!crouch || __instance != Player.m_localPlayer || Sliding) return;
            StatSet s = Progress.Current?.Stats;
            if (s == null || !Slide.Momentum(s)) return;
            if (Time.time - endedAt < Cooldowns.Of(Tunables.Of("slide.cooldown"), Subject.PassiveEffect)) return; // cooldown after a momentum slide
            // Arming only records the press and its time; the slide itself starts in the physics
            // step.
            armed = true;
            armedAt = Time.time;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateCrouch))]
    static class KeepCrouch
    {
        // running is held off while a momentum slide lasts
        static void Prefix(Player __instance)
        {
            if (Sliding && momentum && __instance == Player.m_localPlayer) ((Character)__instance).m_run = false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    static class Player_FixedUpdate_Slide
    {
        static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            StatSet s = Progress.Current.Stats;
            bool on = s.Has(Stat.Slide);
            // neither form of the slide is owned, or the player cannot slide now
            if (!on && !Momentum(s) || ((Character)__instance).IsDead() || ((Character)__instance).IsSwimming() || ((Character)__instance).IsAttached() || ((Character)__instance).InBed())
            {
                // Stop is called only while sliding, so the reset and the cooldown stamp happen
                // once.
                if (Sliding) Stop();
                return;
            }

            float dt = Time.fixedDeltaTime;
            bool ground = ((Character)__instance).IsOnGround();
            // the fastest horizontal speed in the air is kept as the landing speed
            Vector3 flat = ((Character)__instance).m_body.linearVelocity;
            flat.y = 0f;
            // For example, a peak of 9 in the air and a landing at 6 horizontal give a landedSpeed
            // of 9. Grounded steps clear airPeak, so the next jump starts fresh.
            if (!ground) airPeak = Mathf.Max(airPeak, flat.magnitude);
            else if (!wasGround) { landedAt = Time.time; landedSpeed = Mathf.Max(airPeak, flat.magnitude); airPeak = 0f; }
            else airPeak = 0f;
            wasGround = ground;
            // Without a crouch, only an armed state that is not yet sliding carries on. A running
            // slide stops and the step ends.
            if (!(__instance.m_crouchToggled || ((Character)__instance).IsCrouching()))
            {
                // the slide ends with the crouch, unless a crouch is armed
                if (!armed || Sliding) { if (Sliding) Stop(); return; }
            }

            Vector3 normal = ((Character)__instance).m_lastGroundNormal;
            float slope = SlopeOf(normal);
            Vector3 line = Downhill(normal);
            Vector3 move = ((Character)__instance).m_moveDir;
            move.y = 0f;
            // Steering counts only with a real input, an existing fall line, and an input within
            // about 81 degrees of that line (a dot of at least 0.15).
            bool steering = move.sqrMagnitude > 0.01f && line != Vector3.zero && Vector3.Dot(move.normalized, line) >= DownhillDot;
            idleTime = steering ? 0f : idleTime + dt;
            // the run speed, the slide's floor on a steep, and its cap
            float run = Mathf.Clamp(((Character)__instance).m_runSpeed * ((Character)__instance).GetRunSpeedFactor() * (1f + s.Get(Stat.MoveSpeedPct)), 3f, 12f);
            float footCap = run * SprintEdge;
            float cap = Mathf.Clamp(run * 2f, 14f, StartSlope);

            // an armed crouch: on the ground within the window, a fast enough run (or landing)
            // turns into a momentum slide
            if (!Sliding && armed)
            {
                // An arm whose window expired is cleared only on the ground. In the air it is
                // kept, so a crouch pressed mid-jump can still launch on landing.
                if (Time.time - armedAt > Tunables.Of("slide.window") && ground) armed = false;
                else if (ground)
                {
                    armed = false;
                    // A landing within the window lets the peak air speed count in place of the
                    // current speed.
                    bool carried = Time.time - landedAt <= Tunables.Of("slide.window");
                    float v = Mathf.Max(flat.magnitude, carried ? landedSpeed : 0f);
                    // The slide starts only when v reaches this multiple of the run speed;
                    // otherwise the arm is simply spent.
                    if (v >= run * Tunables.Of("slide.min-speed"))
                    {
                        // along the run's heading, boosted, at least the floor and at most the cap
                        Vector3 mom = flat.sqrMagnitude > 0.25f ? flat.normalized : ((Component)__instance).transform.forward;
                        mom.y = 0f;
                        // With run 8.4 and a boost of 1.2, v 9 gives max(10.8, 10.5) = 10.8, which
                        // is under the cap of 16.8.
                        speed = Mathf.Min(Mathf.Max(v * Tunables.Of("slide.boost"), footCap), cap);
                        ((Character)__instance).m_body.linearVelocity = new Vector3(mom.x * speed, ((Character)__instance).m_body.linearVelocity.y, mom.z * speed);
                        Sliding = true;
                        momentum = true;
                        airTime = 0f;
                        idleTime = 0f;
                        // toggled records that the slide set the toggle, so Stop clears only a
                        // toggle set here and never one the player set.
                        if (!__instance.m_crouchToggled) { __instance.m_crouchToggled = true; toggled = true; }
                    }
                }
            }

            if (!Sliding)
            {
                // A plain slide needs Slide itself to be owned; having only the momentum form does
                // not start one.
                if (!on || !ground || !steering || slope < StartSlope) return;
                // crouching while steering downhill on a steep starts a slide
                Vector3 v = ((Character)__instance).m_body.linearVelocity;
                v.y = 0f;
                // The slide starts at least at footCap, even from standing.
                speed = Mathf.Max(v.magnitude, footCap);
                Sliding = true;
                airTime = 0f;
                idleTime = 0f;
            }

            // Momentum slides ignore loss of input and end only by speed, air time or the crouch.
            if (idleTime > LetGo && !momentum) { Stop(); return; }

            if (ground) airTime = 0f;
            else airTime += dt;
            if (airTime > MaxAir) { Stop(); return; }

            Vector3 velocity = ((Character)__instance).m_body.linearVelocity;
            Vector3 flatNow = new Vector3(velocity.x, 0f, velocity.z);
            // When nearly stopped, the fall line gives the direction. With neither a velocity nor
            // a fall line there is nothing to steer, and the slide ends.
            Vector3 dir = flatNow.sqrMagnitude > 0.01f ? flatNow.normalized : line;
            if (dir == Vector3.zero) { Stop(); return; }
            // The drift toward the fall line (0.9 rad/s) is applied first and the input turn (2.2
            // rad/s) second, so steering outweighs the drift. A magnitude delta of 0 keeps the
            // vector's length.
            if (line != Vector3.zero) dir = Vector3.RotateTowards(dir, line, Fall * dt, 0f);
            if (steering) dir = Vector3.RotateTowards(dir, move.normalized, Steer * dt, 0f);
            dir.Normalize();

            if (ground)
            {
                // gravity along the fall line speeds the slide up; drag grows with the square
                // of the speed
                float cosFall = line == Vector3.zero ? 0f : Vector3.Dot(dir, line);
                // For example, with slope 30, cosFall 1 and dt 0.02, each step adds 9.81 * 0.5 *
                // 1.6 * 0.02 ≈ 0.157. At speed 15, drag removes 15 * 15 * 0.02 * 0.02 = 0.09.
                speed += 9.81f * Mathf.Sin(slope * Mathf.Deg2Rad) * Pull * cosFall * dt;
                speed -= speed * speed * Drag * dt;
                // flat ground slows the slide by friction
                if (slope < MinSlope) speed -= (momentum ? Tunables.Of("slide.flat-friction") : 6f) * dt;
                // on a steep the slide holds at least its floor and leaves the momentum form
                else if (on && slope >= StartSlope)
                {
                    speed = Mathf.Max(speed, footCap);
                    // A momentum slide that reaches a steep while Slide is owned becomes plain.
                    // From then on, loss of input ends it, and its end starts no cooldown.
                    momentum = false;
                }
                // Slopes between 16 and 22 degrees get neither friction nor the floor. The cap
                // applies on every ground step, so a landing faster than the cap is cut down.
                speed = Mathf.Min(speed, cap);
                // This check comes after friction and the cap, so flat-ground friction is what
                // ends a slide there.
                if (speed < StopSpeed) { Stop(); return; }
                // sliding builds up no fall height
                ((Character)__instance).m_maxAirAltitude = ((Component)__instance).transform.position.y;
            }

            // Only the horizontal part is driven and the vertical velocity is left to the physics.
            // In the air, speed is not updated and carries on unchanged.
            velocity.x = dir.x * speed;
            velocity.z = dir.z * speed;
            ((Character)__instance).m_body.linearVelocity = velocity;
            ((Character)__instance).m_sliding = true;
            ((Character)__instance).m_zanim.SetFloat(ForwardSpeed, 0f);
            ((Character)__instance).m_zanim.SetFloat(SidewaySpeed, 0f);
        }
    }

    // animation parameters held at zero while sliding
    static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
}
