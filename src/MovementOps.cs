/*
 * Adjusts the local player's movement and combat through Harmony patches on the game's own
 * methods, and leaves other characters alone. Per-frame and per-event hooks (dodge updates, jumps,
 * the player's physics tick, attack start and attack trigger) record timings and velocities in
 * static fields, which later hooks read. For example, the dodge hook sets dodgeStart and dodgeVel,
 * and the jump, draw and stored-draw logic depend on them. Separate classes handle noise
 * suppression after a silenced dodge, slow scaling and immunity on the player, and a rewritten
 * damage divisor for melee swings that meet several targets.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Movement passives: carrying the dodge into a jump, extra reach out of a sprint, the stored bow draw,
    /// hovering while drawing, crossbow recoil and the ground crack, and the pickaxe hook.
    /// </summary>
    public static class MovementOps
    {
        /// <summary>The last pull computed by Invert, for diagnostics.</summary>
        public static string LastPull = "-";

        // ---- dodge roll ----------------------------------------------------

        static Vector3 dodgeVel;                 // while dodging this is the fastest horizontal velocity seen
        /// <summary>
        /// Holds the previous tick's blocking state, so the sprint guard dash fires only on the
        /// tick the guard goes up, not on every tick it is held.
        /// </summary>
        static bool wasBlocking;

        /// <summary>
        /// The prefix captures whether a dodge was already running, so the postfix can tell the
        /// tick a dodge begins from the ticks that continue it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateDodge")]
        private static class Dodging
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = __instance.m_inDodge;
            }

            private static void Postfix(Player __instance, bool __state)
            {
                if (__instance != Player.m_localPlayer) return;
                // The dodge just started on this update, so the start time, dodge event, crossbow
                // reload and stealth check each run once per roll.
                if (!__state && __instance.m_inDodge)
                {
                    dodgeStart = Time.time;
                    EventNet.Local(Trigger.Dodge, true);
                    CrossbowMagazine.DodgeReload(__instance);
                    if (Has(Stat.StealthDodge) && Time.time - lastKill < Tunables.Of("stealth.dodge-window")) Stealth.Silence();
                }
                if (__instance.m_inDodge)
                {
                    var v = __instance.m_body.linearVelocity; v.y = 0f;
                    // The stored velocity is replaced when the new squared speed beats half the
                    // stored squared speed. For a stored 6 m/s (36), a 4.5 m/s sample (20.25 > 18)
                    // replaces it, so the value follows the roll as it slows rather than holding
                    // only the peak.
                    if (v.sqrMagnitude > dodgeVel.sqrMagnitude * 0.5f) dodgeVel = v;
                }
                else if (Time.time - dodgeStart > 1f) dodgeVel = Vector3.zero;
            }
        }

        /// <summary>
        /// Starts far in the past so that no time window measured from it is open before the first
        /// dodge.
        /// </summary>
        static float dodgeStart = -10f;

        /// <summary>
        /// Passed from the jump prefix to its postfix. The prefix sets at most one of the two
        /// vectors, and both stay zero when no passive applies.
        /// </summary>
        private struct JumpState
        {
            public Vector3 Roll;
            public Vector3 Run;
        }

        [HarmonyPatch(typeof(Character), "Jump")]
        private static class Jumps
        {
            private static void Prefix(Character __instance, out JumpState __state)
            {
                __state = default;
                if (__instance != Player.m_localPlayer) return;
                var p = (Player)__instance;
                // The roll velocity is carried only when the dodge has been running longer than
                // the roll window. Clearing m_inDodge here lets the jump proceed as a normal jump.
                if (Has(Stat.JumpDodgeCarry) && p.m_inDodge && Time.time - dodgeStart > Tunables.Of("jump.roll-window"))
                {
                    __state.Roll = dodgeVel; p.m_inDodge = false;
                }
                else if (Has(Stat.JumpFromSprint) && p.IsRunning() && p.IsOnGround())
                {
                    // The horizontal running velocity is sampled before Jump changes it.
                    var v = p.m_body.linearVelocity; v.y = 0f; __state.Run = v;
                }
            }

            private static void Postfix(Character __instance, JumpState __state)
            {
                if (__instance != Player.m_localPlayer) return;
                var p = (Player)__instance; if (p.IsOnGround() && p.m_body.linearVelocity.y <= 0.01f) return; // only when it really leaves the ground
                var v = p.m_body.linearVelocity;
                if (__state.Roll != Vector3.zero) { v.x = __state.Roll.x; v.z = __state.Roll.z; WaveFx.Play(WaveFx.Cue.Launch, p.transform.position, Vector3.up, 0.5f); } // Jump overwrites horizontal speed, the dodge speed goes on
                else if (__state.Run != Vector3.zero)
                {
                    float sh = Tunables.Of("jump.sprint-share");
                    // For a run of 8 m/s, a share of 0.25 and a lift of 1, 2 m/s of the sampled
                    // horizontal velocity is subtracted per axis, and 2 m/s is added upward.
                    v.x -= __state.Run.x * sh; v.z -= __state.Run.z * sh;
                    v.y += __state.Run.magnitude * sh * Tunables.Of("jump.sprint-lift"); WaveFx.Play(WaveFx.Cue.Launch, p.transform.position, Vector3.up, 0.4f);
                }
                else return;
                p.m_body.linearVelocity = v;
            }
        }

        // ---- draw stored ----------------------------------------------------

        static float storedDraw;

        /// <summary>
        /// Runs every physics step for the local living player and drives the sprint guard, the
        /// movement charge, the draw hover and the stored draw in that order.
        /// </summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
                var p = __instance; var s = S; if (s == null) return;
                // raising the guard out of a sprint carries you forward a little
                bool block = p.IsBlocking();
                // This is the rising edge of the guard. It needs the player on the ground and
                // moving faster than three quarters of run speed.
                if (block && !wasBlocking && s.Has(Stat.SprintGuard) && p.IsOnGround())
                {
                    var v0 = p.m_body.linearVelocity; v0.y = 0f;
                    // The dash covers the current speed times the guard time times 0.6 over the
                    // guard time. At 8 m/s and 0.5 s that is 2.4 m over 0.5 s.
                    if (v0.magnitude > p.m_runSpeed * 0.75f) Motion.Dash(p, v0, v0.magnitude * Tunables.Of("sprint.guard-seconds") * 0.6f, Tunables.Of("sprint.guard-seconds"));
                }
                wasBlocking = block;
                if (s.Has(Stat.MovementCharge))            // running for a while charges the next attack
                {
                    var pos = p.transform.position;
                    // Distance is measured flat, on x and z only. It accrues while running on the
                    // ground, or at any time while Levitate is active.
                    if (p.IsRunning() && p.IsOnGround() || Levitate.Active) runDistance += Vector3.Distance(new Vector3(pos.x, 0, pos.z), new Vector3(lastPos.x, 0, lastPos.z));
                    lastPos = pos;
                    // Reaching the threshold resets the distance only when a charge can be
                    // granted. While a charge is already ready, the distance keeps accumulating.
                    if (runDistance >= Tunables.Of("movement.charge-distance") && !ChargedAttacks.Ready) { runDistance = 0f; ChargedAttacks.GrantFrom(Trigger.Sprint); }
                }
                bool drawing = p.IsDrawingBow();
                // Each drawing tick pushes the grace end forward, so the hover continues for the
                // grace time after the draw is released.
                if (drawing) hoverGrace = Time.time + Tunables.Of("draw.hover-after");
                if (s.Has(Stat.DrawHover) || AloftHover(p))
                {
                    if (!p.IsOnGround() && (drawing || Time.time < hoverGrace) && !p.InDodge())
                    {
                        // The stamina cost is per second, scaled to one physics step. When the
                        // player lacks it the tick does nothing and the player falls normally.
                        float cost = Tunables.Of("draw.hover-stamina") * Time.fixedDeltaTime;
                        if (p.HaveStamina(cost))
                        {
                            p.UseStamina(cost);
                            // One step of gravity is added back so the fall settles near 0.4 m/s.
                            // With gravity at -9.81 and a 0.02 s step, the floor is -0.4 + 0.196 =
                            // -0.204.
                            float targetFall = -0.4f - Physics.gravity.y * Time.fixedDeltaTime;
                            var v = p.m_body.linearVelocity;
                            v.y = Mathf.Max(v.y, targetFall);
                            v.x *= 0.9f; v.z *= 0.9f;
                            p.m_body.linearVelocity = v;
                            p.m_maxAirAltitude = p.transform.position.y;   // no fall damage from this drift
                            if (Time.frameCount % 30 == 0) WaveFx.Play(WaveFx.Cue.Hover, p.transform.position, Vector3.up, 0.4f);
                            // The animation patches read this end time. It lapses 0.15 s after the
                            // last successful hover tick.
                            hoverUntil = Time.time + 0.15f;
                        }
                    }
                }
                // The draw time is kept while drawing. It is cleared only when not dodging and
                // more than 1.2 s past the dodge start, so it survives a roll taken mid-draw.
                if (p.IsDrawingBow()) storedDraw = p.m_attackDrawTime;
                else if (!p.InDodge() && Time.time - dodgeStart > 1.2f) storedDraw = 0f;
            }
        }

        /// <summary>
        /// Animator parameter hashes, computed once and compared against the hash passed to
        /// SetFloat and SetBool.
        /// </summary>
        static readonly int AnimFalling = ZSyncAnimation.GetHash("falling");
        static readonly int AnimOnGround = ZSyncAnimation.GetHash("onGround");
        static readonly int AnimForward = ZSyncAnimation.GetHash("forward_speed");
        static readonly int AnimSideway = ZSyncAnimation.GetHash("sideway_speed");

        // While hovering, forward/sideway speed stay 0 and falling/onGround are swapped so the pose is the grounded one.
        static float hoverUntil, hoverGrace;   // the end of the last successful hover tick, and how long after the draw the hover still counts

        /// <summary>
        /// Both animation prefixes act only on the local player's animator and only until
        /// hoverUntil, so other characters animate unchanged.
        /// </summary>
        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), typeof(int), typeof(float))]
        private static class HoverLegs
        {
            private static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
            {
                if (Time.time > hoverUntil || (hash != AnimForward && hash != AnimSideway)) return;
                var p = Player.m_localPlayer;
                if (p != null && p.m_zanim == __instance) value = 0f;
            }
        }

        [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetBool), typeof(int), typeof(bool))]
        private static class HoverPose
        {
            private static void Prefix(ZSyncAnimation __instance, int hash, ref bool value)
            {
                if (Time.time > hoverUntil) return;
                var p = Player.m_localPlayer;
                if (p == null || p.m_zanim != __instance) return;
                if (hash == AnimFalling) value = false; else if (hash == AnimOnGround) value = true;
            }
        }

        // a bow draw started shortly after a dodge begins with the draw that was stored before it
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Draw
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // The stored draw applies only when the attack actually started, the player is
                // local, a draw is stored and the passive is held.
                if (!__result || __instance != Player.m_localPlayer || storedDraw <= 0f || !Has(Stat.DrawStoredAim)) return;
                // This uses the same 1.2 s window after the dodge start as the clearing rule in
                // the physics tick.
                if (Time.time - dodgeStart > 1.2f) return;
                var w = __instance.GetCurrentWeapon();
                // The stored draw applies only to a weapon whose primary attack is a bow draw.
                if (w?.m_shared?.m_attack == null || !w.m_shared.m_attack.m_bowDraw) return;
                __instance.m_attackDrawTime = storedDraw;
                // The stored draw is spent, so a second attack in the same window starts from
                // zero.
                storedDraw = 0f;
            }
        }

        // ---- recoil ----------------------------------------------------

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Recoils
        {
            /// <summary>
            /// __state stays -1 unless the recoil was removed. The finalizer and the postfix both
            /// use that sign to tell the cases apart.
            /// </summary>
            private static void Prefix(Attack __instance, out float __state)
            {
                __state = -1f;
                var p = __instance?.m_character as Player;
                if (p == null || p != Player.m_localPlayer) return;
                // Recoil is removed only for a crossbow shot with non-zero pushback while the
                // player holds ground.
                if (__instance.m_recoilPushback == 0f || !HoldsGround(p)) return;
                if (WeaponAffixes.For(__instance).Kind != WeaponKind.Crossbows) return;
                __state = __instance.m_recoilPushback; __instance.m_recoilPushback = 0f; // the shot does go off, only the recoil is given up
            }

            /// <summary>
            /// Runs after the original and the postfix even if either throws, so the pushback
            /// removed in the prefix is always put back on the attack.
            /// </summary>
            private static void Finalizer(Attack __instance, float __state) { if (__state >= 0f && __instance != null) __instance.m_recoilPushback = __state; }

            private static void Postfix(Attack __instance, float __state)
            {
                var p = __instance?.m_character as Player;
                if (p == null || p != Player.m_localPlayer) return;
                var s = S; if (s == null) return;
                var prof = WeaponAffixes.For(__instance);
                var aim = p.GetAimDir(p.GetCenterPoint());

                // casting while airborne pushes the caster back
                if (prof.Combat == CombatCategory.Spell && !p.IsOnGround() && s.Has(Stat.AirCastRecoil) && !ReferenceEquals(lastCast, __instance))
                {
                    lastCast = __instance;
                    // The force scales with the eitr cost, with a floor of 1. A 20 eitr cast with
                    // 0.5 per eitr pushes with 10.
                    float force = Mathf.Max(1f, __instance.m_attackEitr) * Tunables.Of("air.recoil-per-eitr");
                    var boost = -aim * force;
                    // The upward part is filtered by RecoilUp, so only a limited number of casts
                    // per airborne stretch add lift.
                    boost.y = RecoilUp(boost.y, Time.time - p.m_lastGroundTouch);
                    Motion.Launch(p, boost, 0.25f);
                    WaveFx.Play(WaveFx.Cue.Recoil, p.GetCenterPoint(), -aim, 0.6f);
                }

                // crossbows: recoil movement, or the ground crack when standing firm
                if (prof.Kind == WeaponKind.Crossbows)
                {
                    bool push = s.Has(Stat.CrossbowRecoilMovement);
                    bool crack = s.Has(Stat.MasteryPushres2);
                    if (push || crack)
                    {
                        // The crack fires if the recoil was removed in the prefix or the player is
                        // still standing firm, and the mastery is held. Otherwise, with the
                        // movement passive, the player is dashed back on the ground plane.
                        if ((__state >= 0f || Grounded(p)) && crack) Crack(p, __instance, aim);
                        else if (push)
                        {
                            Vector3 back = -aim; back.y = 0f;
                            // The knockback percentage scales the distance, never below zero. A
                            // -150% knockback gives 0 m.
                            float dist = Tunables.Of("crossbow.recoil-distance") * Mathf.Max(0f, 1f + s.Get(Stat.KnockbackPct));
                            Motion.Dash(p, back, dist, 0.18f);
                        }
                    }
                }
            }
        }

        // ---- sidestep ------------------------------

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Steps
        {
            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                if (!__result || !secondaryAttack || __instance != Player.m_localPlayer || !Has(Stat.MasteryOnehand2)) return;
                var w = __instance.GetCurrentWeapon(); if (w?.m_shared == null || w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return;
                var p = (Player)__instance;
                var aim = p.GetAimDir(p.GetCenterPoint()); aim.y = 0f;
                Motion.Dash(p, aim, Tunables.Of("onehand.step"), 0.2f);
            }
        }

        /// <summary>
        /// Downward or zero lift passes through unchanged. Positive lift is returned only while the
        /// lift count is below the rounded tunable, and 0 after that.
        /// </summary>
        internal static float RecoilUp(float up, float airSince)
        {
            // The count restarts when the airborne time differs from the value stored at the last
            // restart by more than 0.3 s, which includes a new flight, since airborne time drops
            // back towards zero.
            if (Mathf.Abs(airSince - liftAir) > 0.3f) { liftAir = airSince; lifts = 0; }
            if (up <= 0f) return up;
            return lifts++ < Mathf.RoundToInt(Tunables.Of("air.recoil-lifts")) ? up : 0f;
        }

        static float runDistance;                    // the distance sprinted on the ground plane
        static Vector3 lastPos;                       // the last position measured
        static Attack lastCast;                       // the attack the last air recoil came from
        static float liftAir; static int lifts;       // see RecoilUp

        /// <summary>
        /// Thread-local flags set by PullFrom and PullFromAttacker. They persist until reset, so a
        /// caller sets the point before Invert and calls PullFromAttacker afterwards.
        /// </summary>
        [System.ThreadStatic] static bool pullFromPoint;     // whether the pull starts from a given point rather than the attacker
        [System.ThreadStatic] static Vector3 pullPoint;

        /// <summary>
        /// This is null when no progress is loaded. Has then returns false, so every passive stays
        /// off.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }
        private static bool Has(Stat s) { return S?.Has(s) ?? false; }

        private static bool AloftHover(Player p) { return Marksman.AloftHover(p); }

        /// <summary>
        /// Standing firm means moving slower than 0.2 m/s (0.04 squared) while on the ground.
        /// </summary>
        private static bool Grounded(Player p) { return p.GetVelocity().sqrMagnitude < 0.04f && p.IsOnGround(); }
        /// <summary>The character stands firm on the ground with the mastery that allows it.</summary>
        public static bool HoldsGround(Player p) { return p != null && Has(Stat.MasteryPushres2) && Grounded(p); }

        static void Crack(Player p, Attack a, Vector3 aim)
        {
            var dir = aim; dir.y = 0f; dir.Normalize();
            // The crack is centred 2.5 m ahead of the player along the flattened aim.
            var origin = p.transform.position + dir * 2.5f;
            WaveFx.Play(WaveFx.Cue.Ridge, origin, dir, 0.8f);
            var hit = new List<Character>();
            AreaReach.InRange(origin, Tunables.Of("crossbow.crack-radius"), hit);
            foreach (var c in hit)
            {
                if (!HitBuilder.Hostile(p, c)) continue;
                var h = new HitData
                {
                    m_point = c.GetCenterPoint(), m_dir = dir, m_hitType = HitData.HitType.PlayerHit, m_pushForce = 0f, m_staggerMultiplier = 1f,
                };
                // The crack deals a share of the weapon's total damage as blunt, never below 1,
                // with no push and no critical hit.
                h.m_damage.m_blunt = Mathf.Max(1f, a.m_weapon.GetDamage().GetTotalDamage() * Tunables.Of("crossbow.crack-share"));
                h.SetAttacker(p); CriticalHits.NoCrit(h);
                c.Damage(h);
            }
        }

        // ---- hook-attack (Pickaxes 1): the melee swing reused as a hook ----

        public static readonly AltAttacks.Provider HookProvider = new AltAttacks.Provider
        {
            Id = "hook",
            Applies = (it, s) => s.Has(Stat.MasteryPickaxes1) && WeaponAffixes.For(it).Kind == WeaponKind.Pickaxes &&
                                  string.IsNullOrEmpty(AltAttacks.Own(it.m_shared)?.m_attackAnimation) && !string.IsNullOrEmpty(it.m_shared.m_attack?.m_attackAnimation),
            Make = (it, own) => HookSwing(it.m_shared, own),
            Name = () => L.Id("stat.MasteryPickaxes1.ability", "Hook"),
        };

        /// <summary>The Pickaxes swing the Hook is built from.</summary>
        static Attack HookSwing(ItemDrop.ItemData.SharedData sh, Attack own)
        {
            // The hook swing is a clone of the primary melee attack, so the item's own attack
            // object is left unchanged.
            var melee = sh.m_attack; if (melee == null) return null;
            var hook = melee.Clone();
            hook.m_attackRange = Mathf.Max(melee.m_attackRange, Tunables.Of("pickaxe.hook-range"));
            hook.m_hitTerrain = false;
            // When the item has its own alternative attack, the hook costs whichever stamina and
            // eitr is higher of the two.
            if (own != null) { hook.m_attackStamina = Mathf.Max(melee.m_attackStamina, own.m_attackStamina); hook.m_attackEitr = Mathf.Max(melee.m_attackEitr, own.m_attackEitr); }
            return hook;
        }

        /// <summary>Hook: the alternative swing pulls the character towards the target.</summary>
        public static void Hooked(Player p, Character target, HitData hit)
        {
            // This only reacts to an alternative-attack hit from a pickaxe with the mastery.
            if (p == null || target == null || !Has(Stat.MasteryPickaxes1) || !CriticalHits.IsAlternative(hit)) return;
            if (WeaponAffixes.For(p.GetCurrentWeapon()).Kind != WeaponKind.Pickaxes) return;
            var pull = target.transform.position - p.transform.position; pull.y = 0f;
            // Distance 6 m to a target of radius 0.5 gives d = 4.5. The dash time is 4.5/14 = 0.32
            // s, which lies within the clamp of 0.12 to 0.35.
            float d = pull.magnitude - target.GetRadius() - 1f; // stop about a step away
            if (d <= 0.3f) return;
            Motion.Dash(p, pull, d, Mathf.Clamp(d / 14f, 0.12f, 0.35f));
            WaveFx.Play(WaveFx.Cue.Launch, p.transform.position, pull, 0.5f);
        }

        // The enemy is pulled towards the given point instead of the attacker.
        public static void PullFrom(Vector3 at) { pullFromPoint = true; pullPoint = at; }
        public static void PullFromAttacker() { pullFromPoint = false; }

        // Turns the knockback into a pull, capped so the target does not overshoot.
        public static void Invert(HitData hit, Character attacker)
        {
            if (hit == null || hit.m_pushForce <= 0f || !Has(Stat.KnockbackInvert)) return;
            var target = hit.m_hitCollider != null ? hit.m_hitCollider.GetComponentInParent<Character>() : null;
            // Without a resolvable target or attacker, the direction is simply reversed and the
            // force kept as it was.
            if (target == null || attacker == null) { hit.m_dir = -hit.m_dir; return; }
            float pen = target.GetRadius(); Vector3 to;
            if (pullFromPoint) {
                to = pullPoint;
            }
            else {
                to = attacker.transform.position;
                // Pulling to the attacker also keeps the attacker's radius plus 0.2 m between the
                // two bodies.
                pen += attacker.GetRadius() + 0.2f;
            }
            var pull = to - target.transform.position; pull.y = 0f;
            float dist = pull.magnitude - pen;
            // A target already within reach gets no push at all.
            if (dist <= 0.05f) { hit.m_pushForce = 0f; return; }
            hit.m_dir = pull.normalized;
            var body = target.GetComponent<Rigidbody>();
            // A target without a rigidbody is treated as 50 mass. Mass is kept at 0.1 or more so
            // the cap cannot reach zero from mass alone.
            float gm = body != null ? Mathf.Max(0.1f, body.mass) : 50f;
            var mod = Mathf.Max(0.05f, Mathf.Clamp01(1f + target.GetEquipmentMovementModifier()));
            // The cap reduces to 2 × dist × mass / mod. At 2 m, mass 50 and mod 1 the cap is 200,
            // so a 300 push becomes 200.
            float cap = 5f * dist * gm / (2.5f * mod);
            LastPull = string.Format("distance {0:0.00} m, push {1:0.#} -> {2:0.#}", dist, hit.m_pushForce, Mathf.Min(hit.m_pushForce, cap));
            hit.m_pushForce = Mathf.Min(hit.m_pushForce, cap);
        }

        /// <summary>A kill in the last few seconds makes the dodge roll silent.</summary>
        static float lastKill = -100f;
        /// <summary>
        /// Records the kill time, which the dodge hook compares against the stealth dodge window.
        /// </summary>
        public static void Killed() { lastKill = Time.time; }
    }

    /// <summary>Stealth: for a while after a silenced dodge or a concealed kill the local player makes no noise.</summary>
    public static class Stealth
    {
        static float silentUntil;
        static int concealing;

        /// <summary>
        /// True until the time set by Silence. Setting silentUntil to 0 ends it early.
        /// </summary>
        public static bool Silent { get { return Time.time < silentUntil; } }

        public static void Silence()
        {
            silentUntil = Time.time + Tunables.Of("stealth.silence");
            TimedStatus.Show("VanishInMotion", "Vanish in Motion", "Your movement makes no noise until you attack or cast.", "v2:stealth", Tunables.Of("stealth.silence"), false, null, false, false, StatusIcons.Stats(Stat.StealthDodge));
        }

        public static void ConcealedKill()
        {
            if (Progress.Current?.Stats?.Has(Stat.ConcealedKill) != true) return;
            // Stores the frame of the kill. The noise prefix suppresses noise on that frame and
            // the next two.
            concealing = Time.frameCount;
        }

        // Every noise the local player makes passes through this; refusing it is the whole of the mechanic.
        [HarmonyPatch(typeof(Character), nameof(Character.AddNoise))]
        private static class Noise
        {
            private static bool Prefix(Character __instance, float range)
            {
                // Noise from any character other than the local player passes through.
                if (__instance != Player.m_localPlayer) return true;
                // the first attack while silent ends the silence
                if (Stealth.Silent)
                {
                    if (__instance.InAttack())
                    {
                        Stealth.silentUntil = 0f;
                        TimedStatus.Hide("VanishInMotion");
                        return true;
                    }
                    // While silent, any noise made outside an attack is suppressed.
                    return false;
                }
                // The kill frame and the two frames after it are muted, for example frames 100,
                // 101 and 102 after a kill on frame 100.
                return !(Stealth.concealing > 0 && Time.frameCount - Stealth.concealing < 3);
            }
        }
    }

    /// <summary>Slows on the local player: chill strength scaled by ailment effect, and slow immunity.</summary>
    public static class MoveSlows
    {
        /// <summary>How strongly a chill on you applies right now.</summary>
        public static float ChillOnYou()
        {
            var s = Progress.Current?.Stats;
            if (s == null) return 1f;
            var sub = Subjects.Of(Subject.Chill, Subject.Self).Require(Subject.Self, Subject.None);
            // With a -50% ailment effect and a multiplier of 1 the chill applies at 0.5. The sum
            // is clamped at zero before the multiplier is applied.
            return Mathf.Max(0f, 1f + s.Get(Stat.AilmentEffectPct, sub)) * s.MulOf(Stat.AilmentEffectPct, sub);
        }

        [HarmonyPatch(typeof(SE_Frost), nameof(SE_Frost.ModifySpeed))]
        private static class Chill
        {
            /// <summary>
            /// Keeps the unslowed speed so the postfix can measure how much the chill took off.
            /// </summary>
            private static void Prefix(float speed, out float __state) { __state = speed; }

            private static void Postfix(Character character, float __state, ref float speed)
            {
                if (character == null || character != Player.m_localPlayer || speed >= __state) return;
                float k = MoveSlows.ChillOnYou();
                if (Mathf.Approximately(k, 1f)) return;
                // Only the lost speed is scaled. With 5 before, 3 after and k = 0.5 the result is
                // 5 - 2 × 0.5 = 4.
                speed = Mathf.Max(0f, __state - (__state - speed) * k);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static class Immune
        {
            private static void Prefix(float speed, out float __state) { __state = speed; }

            private static void Postfix(SEMan __instance, float __state, ref float speed)
            {
                if (__instance == null || __instance.m_character != Player.m_localPlayer || speed >= __state) return;
                var s = Progress.Current?.Stats; if (s == null || s.Get(Stat.SlowImmunity) <= 0f) return;
                // Any positive slow immunity restores the speed from before the status modifiers
                // whenever they lowered it. Raises are left as they are.
                speed = __state;
            }
        }
    }

    /// <summary>Replaces the game's damage split among several targets of one melee swing.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    public static class MultiHitTargets
    {
        /// <summary>
        /// Reflection handles the transpiler matches against (the list Count getter) and calls in
        /// its place (Divisor).
        /// </summary>
        static readonly System.Reflection.MethodInfo count = AccessTools.PropertyGetter(typeof(List<Attack.HitPoint>), nameof(List<Attack.HitPoint>.Count));
        static readonly System.Reflection.MethodInfo divisor = AccessTools.Method(typeof(MultiHitTargets), nameof(Divisor));
        public static int LastHits;                     // diagnostics
        public static float LastDivisor;
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code); int done = 0; // the game's hits.Count * 0.75f is replaced
            for (int i = 0; i + 3 < list.Count; i++)
            {
                // The matched pattern is Count, conversion to float, the constant 0.75, then
                // multiply. The float is compared within a tolerance.
                if (list[i].Calls(count) && list[i + 1].opcode == OpCodes.Conv_R4 && list[i + 2].opcode == OpCodes.Ldc_R4
                    && list[i + 2].operand is float f && Mathf.Abs(f - 0.75f) <= 0.0001f && list[i + 3].opcode == OpCodes.Mul)
                {
                    // The Count call becomes a call to Divisor, which consumes the list already on
                    // the stack. The three following instructions become Nop, so their positions
                    // and any labels stay valid.
                    list[i] = new CodeInstruction(OpCodes.Call, divisor).MoveLabelsFrom(list[i]);
                    list[i + 1].opcode = OpCodes.Nop;
                    list[i + 2].opcode = OpCodes.Nop; list[i + 2].operand = null;
                    list[i + 3].opcode = OpCodes.Nop;
                    // the attack goes in front of the hit list as the first argument
                    var atk = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(list[i - 1]);
                    list.Insert(i - 1, atk); i++;
                    done++;
                }
            }
            // With no match the list is returned unchanged. With several matches each one has
            // still been replaced.
            if (done != 1) Plugin.Log?.LogWarning("[MultiHit] multi-target damage split not found (" + done + "), the game's own split stays");
            return list;
        }

        /// <summary>What the damage of one swing is divided by when it meets several characters.</summary>
        public static float Divisor(Attack attack, List<Attack.HitPoint> hits)
        {
            // Stores the last hit count and divisor for diagnostics before returning the divisor
            // to the game's code.
            float d = Of(attack, hits);
            LastHits = hits?.Count ?? 0; LastDivisor = d;
            return d;
        }

        static float Of(Attack attack, List<Attack.HitPoint> hits)
        {
            if (hits == null || hits.Count <= 1) return 1f;
            if (attack != null && Slams.IsSlam(attack)) return 1f;      // a slam does not split its damage
            // Four targets give a divisor of 3, so each target takes a third of the swing's
            // damage, while zero or one target and any slam give 1.
            return hits.Count * 0.75f;
        }
    }
}
