using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Levitation: hold jump and, after a short delay, the character is held at a set height above
    // the ground. Running while holding (or a forced low gift) uses the low variant: a lower height
    // and a doubled stamina drain.
    public static class Levitate
    {
        private static int solidMask; // cached layer mask for the ground probe

        // Hit buffer for the ground probe.
        private static readonly RaycastHit[] solidHits = new RaycastHit[16];

        // Ground under a point counting solid pieces as ground too: vanilla only probes terrain, so
        // under a built wall m_floorY is the field - the lift would carry the character over the wall
        // and its upward jump through. Colliders of the character itself are skipped.
        internal static bool SolidBelow(Vector3 p, out float y, Transform self = null)
        {
            if (solidMask == 0)
                solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            y = 0f;
            // The ray starts 0.6 above the point so a surface level with the feet is still hit;
            // only the first 16 hits are kept.
            var n = Physics.RaycastNonAlloc(p + Vector3.up * 0.6f, Vector3.down, solidHits, 1000f,
                solidMask, QueryTriggerInteraction.Ignore);
            var nearest = float.MaxValue;
            var hit = false;
            for (var i = 0; i < n; i++)
            {
                var h = solidHits[i];
                var c = h.collider;
                // The buffer is not in order of distance, so the closest hit is found by
                // comparison.
                if (c == null || h.distance >= nearest) continue;
                if (self != null && (c.transform.IsChildOf(self) ||
                    (c.attachedRigidbody != null && c.attachedRigidbody.transform == self))) continue;
                nearest = h.distance;
                y = h.point.y;
                hit = true;
            }
            return hit;
        }
        public static bool Active;
        // What the last held frame did, for the debug panel to show on the character.
        internal static float LastLift;
        internal static float LastTarget;
        internal static float LastGround;
        public static bool Forced; // levitation granted without the node
        public static bool ForcedLow; // ...and always in the low variant
        public static bool Free; // a hold spends no stamina
        private static float held;
        private static float lastYaw; // previous-frame yaw, for the quick-turn detection

        // Stamina a second of holding costs: the configured base, doubled for the low variant and
        // scaled by the glide cost modifier (never below -85%).
        public static float DrainPerSecond(StatSet st, bool low) =>
            Mathf.Max(0.1f, Plugin.LevitateStamina.Value) * (low ? 2f : 1f)
            * (1f + Mathf.Max(-0.85f, st != null ? st.Get(Stat.CostPct, Subjects.Of(Subject.Glide)) : 0f));

        // Jump held while the character takes input and no radial menu is open.
        private static bool Held()
        {
            var p = Player.m_localPlayer;
            return p != null && p.TakeInput() && !Hud.InRadial() && JumpInput.Held();
        }

        // Run held, on keyboard or joystick, while the character takes input.
        private static bool Running()
        {
            var p = Player.m_localPlayer;
            return p != null && p.TakeInput() && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
        }

        private static void Stop()
        {
            if (Active)
            {
                LevitateAnimation.Release(Player.m_localPlayer); // let go of the arms and the outstretch
                LevitateStorm.Stop();
            }
            Active = false;
            held = 0f;
            // NaN marks that there is no previous yaw, so the first held frame after a stop counts
            // no turn.
            lastYaw = float.NaN;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Player_FixedUpdate_Levitate
        {
            // After the character has moved normally: while the jump button is held, hold the hover height
            // and cancel the gravity.
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                var st = Progress.Current?.Stats;
                var plain = st != null && st.Has(Stat.Levitation);
                // Forced levitation works without the node.
                if (!(Forced
                        || (Plugin.LevitateEnabled.Value && st != null && (plain || st.Has(Stat.Glide) || st.Has(Stat.StormRide))))
                    || __instance.IsDead() || __instance.IsSwimming() || __instance.IsAttached() || __instance.InBed())
                {
                    Stop();
                    return;
                }
                // The low variant needs both an owned low source and run held or ForcedLow.
                var low = (Forced || plain || (st != null && (st.Has(Stat.GlideLow) || st.Has(Stat.StormRide)))) && (ForcedLow || Running());
                var dt = Time.fixedDeltaTime;
                if (!Held())
                {
                    Stop();
                    return;
                }
                held += dt;
                // Taps under 0.3 s of holding stay ordinary jumps: no stamina is spent and no
                // hover starts.
                if (held < 0.3f) return;
                // Holding drains stamina unless it is free; running out ends the hover.
                if (!Free)
                {
                    var cost = DrainPerSecond(st, low) * dt;
                    if (!__instance.HaveStamina(cost))
                    {
                        // The flash shows only when an active hover ends for lack of stamina, not
                        // when the hold had not yet started.
                        if (Active) Hud.instance?.StaminaBarEmptyFlash();
                        Stop();
                        return;
                    }
                    __instance.UseStamina(cost);
                }
                Active = true;

                var p = __instance.transform.position;
                // The lift holds at a fixed height above the nearest solid surface below; without one
                // the current height counts as the ground.
                var floor = p.y;
                // The character's own colliders are skipped, or the probe would hit the body and
                // the floor would climb with each frame.
                if (ZoneSystem.instance != null && SolidBelow(p, out var roof, __instance.transform)) floor = roof;
                var h = Mathf.Max(0.5f, Plugin.LevitateHeight.Value)
                        * Mathf.Max(0.25f, 1f + (st != null ? st.Get(Stat.JumpPct) : 0f));
                // With height 2 and no jump bonus, the low variant holds at 0.9 above the floor; a
                // jump bonus of -75% or lower still keeps a quarter of the height.
                var lift = low ? h * 0.45f : h;
                // A slow sine bob of 0.12, or 0.06 in the low variant, is added to the target
                // height.
                var target = floor + lift + Mathf.Sin(Time.time * 1.1f) * (low ? 0.06f : 0.12f);
                LastLift = h;
                LastTarget = target;
                LastGround = floor;
                var vel = __instance.m_body.linearVelocity;
                // Vertical speed closes the height gap at four times the gap per second, held to 6
                // either way; a gap of 1 gives 4 upward.
                vel.y = Mathf.Clamp((target - p.y) * 4f, -6f, 6f);
                // Horizontal: the move direction times the character's speed and the configured hover
                // speed factor of the current variant.
                var move = __instance.m_moveDir;
                move.y = 0f;
                // Below 0.2 of stick input the character counts as not moving for the pose.
                var moving = move.sqrMagnitude > 0.04f;
                var levSpeed = Mathf.Max(0.5f, __instance.m_speed)
                               * Mathf.Max(0.05f, (low ? Plugin.LevitateLowSpeed : Plugin.LevitateHighSpeed).Value);
                vel.x = move.x * levSpeed;
                vel.z = move.z * levSpeed;
                __instance.m_body.linearVelocity = vel;
                // The animation's inputs: a quick turn of the yaw flips the pose, and blocking or
                // holding a weapon or bow changes the arms.
                var yaw = __instance.transform.eulerAngles.y;
                var turn = float.IsNaN(lastYaw) ? 0f : Mathf.DeltaAngle(lastYaw, yaw) / Mathf.Max(0.0001f, dt);
                lastYaw = yaw;
                // Only turns faster than 130 degrees per second flip the pose, in the turn's
                // direction.
                var flip = Mathf.Abs(turn) > 130f ? Mathf.Sign(turn) : 0f;
                var weapon = __instance.GetCurrentWeapon();
                var type = (weapon != null && weapon.m_shared != null) ? weapon.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
                var blocking = __instance.IsBlocking()
                               || type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                               || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                               || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                               || type == ItemDrop.ItemData.ItemType.Bow;
                // Sky effects: clouds when forced, while storm riding or with the cloud stat; the
                // storm decides whether it rains.
                LevitateAnimation.DeclareSky(__instance,
                    LevitateAnimation.ForceCloud || LevitateStorm.Any(st) || (st != null && st.Has(Stat.GlideCloud)),
                    LevitateStorm.Raining(st));
                LevitateStorm.Tick(__instance, st);
                // The pose follows movement, the variant, the turn flip and the arms.
                LevitateAnimation.Drive(__instance, moving, low, flip, blocking);
                // Keep the fall-height tracker at the current height so ending the hover does not count
                // as a long fall.
                __instance.m_maxAirAltitude = p.y;
            }
        }
    }
}
