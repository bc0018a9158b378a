/*
 * Runs a slide for the local player through three Harmony patches that share the static fields
 * below. Pressing crouch with the momentum slot arms a slide, subject to a cooldown measured from
 * the last momentum slide's end. The FixedUpdate postfix turns that arm into a momentum slide when
 * grounded and fast enough, using speed kept from a recent landing. It also starts a gravity slide
 * when the player steers downhill on steep ground. Each physics step it bends the direction toward
 * downhill and toward input, then sets horizontal velocity. Speed changes with slope, quadratic
 * drag and flat-ground friction, up to a cap, and Stop resets the shared state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class Slide
    {
        public static bool Sliding;

        /// <summary>
        /// Slope limits in degrees: gravity slides start at 22° or more, and below 16° friction is
        /// applied; 22 also caps the speed limit computed later.
        /// </summary>
        const float StartSlope = 22f;
        const float MinSlope = 16f;
        const float StopSpeed = 2.5f;
        const float Drag = 0.02f;               // квадратичное торможение
        const float Pull = 1.6f;
        /// <summary>
        /// Turn rates in radians per second, scaled by the step time and passed to RotateTowards.
        /// </summary>
        const float Steer = 2.2f;
        const float Fall = 0.9f;
        const float MaxAir = 0.45f;
        const float SprintEdge = 1.25f;
        /// <summary>
        /// Input counts as steering only if its dot with downhill is at least 0.15, i.e. within
        /// about 81° of straight down.
        /// </summary>
        const float DownhillDot = 0.15f;
        /// <summary>
        /// Seconds without steering before a non-momentum slide ends; MaxAir is the same limit for
        /// being airborne.
        /// </summary>
        const float LetGo = 0.3f;

        static float speed;
        static float airTime;
        static float idleTime;
        static bool momentum;
        static bool armed;
        static float armedAt = -10f;
        /// <summary>
        /// airPeak holds the highest horizontal speed in the air; on touchdown it moves into
        /// landedSpeed so a crouch shortly after landing can still use pre-landing speed.
        /// </summary>
        static float airPeak;
        static float landedAt = -10f;
        static float landedSpeed;
        static float endedAt = -10f;
        static bool wasGround = true;
        static bool Momentum(StatSet s) { return s.HasSlot(Stat.Slide, Subject.Run); }

        static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
        static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");

        /// <summary>
        /// Angle from vertical of the ground normal: flat ground has n.y = 1, giving 0°; n.y ≈
        /// 0.707 gives 45°.
        /// </summary>
        static float SlopeOf(Vector3 n) { return Mathf.Acos(Mathf.Clamp01(n.y)) * Mathf.Rad2Deg; }

        static Vector3 Downhill(Vector3 n)
        {
            // n×(n×up) expands to n·n.y − up, whose horizontal part follows the normal's tilt,
            // i.e. downhill; on flat ground it is zero and Vector3.zero is returned.
            Vector3 d = Vector3.Cross(n, Vector3.Cross(n, Vector3.up));
            d.y = 0f;
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.zero;
        }

        static void Stop()
        {
            // endedAt is set only when a momentum slide ends, so the crouch cooldown follows only
            // those.
            if (Sliding && momentum) endedAt = Time.time;
            Sliding = false; momentum = false; speed = 0f; airTime = 0f; idleTime = 0f;
        }

        [HarmonyPatch(typeof(Player), "SetCrouch")]
        static class Crouch
        {
            static void Prefix(Player __instance, bool crouch)
            {
                // Only the local player switching crouch on while not already sliding can arm.
                if (!crouch || __instance != Player.m_localPlayer || Sliding) return;
                var s = Progress.Current?.Stats;
                if (s == null || !Momentum(s)) return;
                if (Time.time - endedAt < Cooldowns.Of(Tunables.Of("slide.cooldown"), Subject.PassiveEffect)) return;
                armed = true;
                armedAt = Time.time;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateCrouch")]
        static class KeepCrouch
        {
            static void Prefix(Player __instance)
            {
                // Clears m_run while a momentum slide is active, before the game's crouch update
                // runs.
                if (Sliding && momentum && __instance == Player.m_localPlayer) __instance.m_run = false;
            }
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Player_FixedUpdate_Slide
        {
            static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                var s = Progress.Current.Stats;
                bool has = s.Has(Stat.Slide);
                // Without either slide ability, or when dead, swimming, attached or in bed, any
                // slide is stopped.
                if ((!has && !Momentum(s)) || __instance.IsDead() || __instance.IsSwimming() || __instance.IsAttached() || __instance.InBed())
                {
                    if (Sliding) Stop();
                    return;
                }

                float dt = Time.fixedDeltaTime;
                bool grounded = __instance.IsOnGround();
                var v = __instance.m_body.linearVelocity;
                v.y = 0f;
                if (!grounded) airPeak = Mathf.Max(airPeak, v.magnitude);
                else if (!wasGround) { landedAt = Time.time; landedSpeed = Mathf.Max(airPeak, v.magnitude); airPeak = 0f; }
                else airPeak = 0f;
                wasGround = grounded;
                // When not crouching, the method stops and returns unless a slide is armed but not
                // yet running.
                if (!__instance.m_crouchToggled && !__instance.IsCrouching()) { if (!armed || Sliding) { if (Sliding) Stop(); return; } }

                Vector3 n = __instance.m_lastGroundNormal;
                float slope = SlopeOf(n);
                Vector3 down = Downhill(n);
                Vector3 wish = __instance.m_moveDir;
                wish.y = 0f;
                bool steering = wish.sqrMagnitude > 0.01f && down != Vector3.zero && Vector3.Dot(wish.normalized, down) >= DownhillDot;
                idleTime = steering ? 0f : idleTime + dt;

                // Walk speed is clamped to 3–12. Example: walk 8 gives sprint 10 and cap clamp(16,
                // 14, 22) = 16; walk 12 gives sprint 15 and cap 22.
                float walk = Mathf.Clamp(__instance.m_runSpeed * __instance.GetRunSpeedFactor() * (1f + s.Get(Stat.MoveSpeedPct)), 3f, 12f);
                float sprint = walk * SprintEdge;
                float cap = Mathf.Clamp(walk * 2f, 14f, StartSlope);

                if (!Sliding && armed)
                {
                    // Expiry is only acted on when grounded, so an arm made mid-jump survives
                    // until landing.
                    bool expired = Time.time - armedAt > Tunables.Of("slide.window");
                    if (expired && grounded) { armed = false; }
                    else if (grounded)
                    {
                        armed = false;
                        bool fresh = Time.time - landedAt <= Tunables.Of("slide.window");
                        // Uses the landing speed if the landing was inside the window and faster
                        // than current speed.
                        float kept = Mathf.Max(v.magnitude, fresh ? landedSpeed : 0f);
                        if (kept >= walk * Tunables.Of("slide.min-speed"))
                        {
                            Vector3 dir = v.sqrMagnitude > 0.25f ? v.normalized : __instance.transform.forward;
                            dir.y = 0f;
                            // Start speed is kept×boost, raised to at least sprint and then
                            // capped.
                            speed = Mathf.Min(Mathf.Max(kept * Tunables.Of("slide.boost"), sprint), cap);
                            __instance.m_body.linearVelocity = new Vector3(dir.x * speed, __instance.m_body.linearVelocity.y, dir.z * speed);
                            Sliding = true; momentum = true; airTime = 0f; idleTime = 0f;
                            if (!__instance.m_crouchToggled) __instance.m_crouchToggled = true;
                        }
                    }
                }

                // Gravity slide start: needs the Slide stat, ground, downhill steering and a slope
                // of at least 22°.
                if (!Sliding) { if (!has || !grounded || !steering || slope < StartSlope) return; speed = Mathf.Max(v.magnitude, sprint); Sliding = true; airTime = 0f; idleTime = 0f; }
                // Only non-momentum slides end from idle steering.
                if (idleTime > LetGo && !momentum) { Stop(); return; }
                if (grounded) airTime = 0f; else airTime += dt;
                if (airTime > MaxAir) { Stop(); return; }

                var prev = __instance.m_body.linearVelocity;
                var flat = new Vector3(prev.x, 0f, prev.z);
                // Falls back to downhill when nearly still; on flat ground with no motion there is
                // no direction, so the slide ends.
                Vector3 dirNow = flat.sqrMagnitude > 0.01f ? flat.normalized : down;
                if (dirNow == Vector3.zero) { Stop(); return; }

                if (down != Vector3.zero) dirNow = Vector3.RotateTowards(dirNow, down, Fall * dt, 0f);
                if (steering) dirNow = Vector3.RotateTowards(dirNow, wish.normalized, Steer * dt, 0f);
                dirNow.Normalize();

                if (grounded)
                {
                    float along = down == Vector3.zero ? 0f : Vector3.Dot(dirNow, down);
                    // Gravity term: on 30° heading straight down, 9.81 × 0.5 × 1.6 ≈ 7.85 m/s².
                    speed += 9.81f * Mathf.Sin(slope * Mathf.Deg2Rad) * Pull * along * dt;
                    // Quadratic drag: at 15 m/s this removes 15 × 15 × 0.02 = 4.5 m/s per second.
                    speed -= speed * speed * Drag * dt;
                    if (slope < MinSlope) speed -= (momentum ? Tunables.Of("slide.flat-friction") : 6f) * dt;
                    else if (has && slope >= StartSlope) { speed = Mathf.Max(speed, sprint); momentum = false; }
                    speed = Mathf.Min(speed, cap);
                    if (speed < StopSpeed) { Stop(); return; }
                    // Resets the tracked peak altitude to the current height on every grounded
                    // step.
                    __instance.m_maxAirAltitude = __instance.transform.position.y;
                }
                v = prev;
                // Keeps vertical velocity from the body and overwrites only horizontal velocity.
                v.x = dirNow.x * speed; v.z = dirNow.z * speed;
                __instance.m_body.linearVelocity = v;
                __instance.m_sliding = true;
                __instance.m_zanim.SetFloat(ForwardSpeed, 0f);
                __instance.m_zanim.SetFloat(SidewaySpeed, 0f);
            }
        }
    }
}
