/*
 * Connects the local player's spear thrusts to the shared echo system through a Rules object and
 * Harmony patches on attacks, blocks, dodges, motion and the player lifecycle. The attack-trigger
 * patch records the latest thrust, and a block or parry arms a parry charge and a step-in window.
 * The echo system then calls back into Rules to take stored echoes and to start, tick and shape
 * each series. The retreat step and the step-in both use one shared Lunge field, which the motion
 * patch writes into the player's velocity until it expires. All state is static and is cleared on
 * spawn, death and network shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The arena spearman's class rules for echo thrusts. A staggering echo hastens the rest of
    /// its series once. A thrust measured from a distance empowers its first echo. While anchored,
    /// echoes push the target toward the anchor. Stagger resistance lessens the stagger the player
    /// takes while a series runs. A parry charges extra echoes for the next spear thrust. A dodge
    /// just after a thrust becomes a backward step. After a block, the next melee attack lunges at
    /// the attacker.
    /// </summary>
    public static class ArenaSpearman
    {
        /// <summary>
        /// Null when there is no current progress; every use here checks for null directly or goes
        /// through Flag.
        /// </summary>
        private static StatSet S { get { return Progress.Current?.Stats; } }

        private static Subjects SpearRows
        {
            get
            {
                return Subjects.Of(Subject.Spears).Slotted();
            }
        }

        /// <summary>The rows the stagger resistance is read for: spears and strikes, as slotted.</summary>
        private static Subjects EchoRows
        {
            get
            {
                return Subjects.Of(Subject.Spears, Subject.Strike).Slotted();
            }
        }
        /// <summary>
        /// False while no stats exist, so every class feature stays off before progress is loaded.
        /// </summary>
        private static bool Flag(Stat st) { return S?.Has(st) ?? false; }
        /// <summary>
        /// Every tunable in this class is read through here at the point of use rather than kept in
        /// a field.
        /// </summary>
        private static float Knob(string id) { return Tunables.Of(id); }

        /// <summary>
        /// Set by the player-update patch while any series exists, so the ring badge is hidden once
        /// after the last series ends.
        /// </summary>
        private static bool ringOn;
        /// <summary>
        /// These keys pair each TimedStatus.Show with its later Hide, including the ones in Reset.
        /// </summary>
        private const string ParryKey = "ArenaParryEcho";
        private const string RingKey = "ArenaRing";

        // Counters for the trial case.
        public static int Rushes;
        public static int Measured;
        public static int ParryUsed;
        public static int Anchored;
        public static int Steps;
        public static int StepIns;
        /// <summary>
        /// Built in Began; for an attack that is not a spear thrust, it copies the echo system's
        /// own text.
        /// </summary>
        public static string LastSeries = "";
        public static Vector3 LastAnchor;
        public static Vector3 LastAnchorFrom;
        public static float LastStepDistance;
        public static float LastStepInDistance;
        public static float LastParryWait;
        public static float LastOathWait;
        /// <summary>
        /// Written by Far and cleared in Began when the measured-thrust stat is off, so an old
        /// measurement doesn't reach the label.
        /// </summary>
        public static string LastFar = "";

        /// <summary>Parry charge: extra echoes for the next spear thrust.</summary>
        private static int parryCharge;
        /// <summary>
        /// Stored ignores the charge after this time, and Blocked replaces an expired charge
        /// instead of merging with it.
        /// </summary>
        private static float parryUntil;
        /// <summary>
        /// Cleared at each Stored call and set only when the charge is spent, so Began labels just
        /// the series that used it.
        /// </summary>
        private static bool parried;

        /// <summary>The last spear thrust, for the retreat step.</summary>
        private static Attack lastThrust;
        /// <summary>
        /// Time the trigger patch first saw lastThrust; the retreat window is measured from it.
        /// </summary>
        private static float lastThrustAt;
        /// <summary>
        /// Allows one step per thrust: the retreat sets it, and a new thrust instance clears it.
        /// </summary>
        private static bool stepTaken;
        /// <summary>
        /// Hands the empowered state from StepFactor to Shaping, so the effect plays on the same
        /// echo's hit.
        /// </summary>
        private static bool empoweredNow;

        /// <summary>The blocked attacker the next melee attack may lunge at.</summary>
        private static Character guardFrom;
        /// <summary>
        /// Whether the arming block was a parry; only then does the step-in prefer the aimed
        /// hostile.
        /// </summary>
        private static bool guardParry;
        /// <summary>
        /// Zero means disarmed; the step-in patch resets it when the window is used or has expired.
        /// </summary>
        private static float guardUntil;

        /// <summary>
        /// True only for the local player's horizontal or vertical spear attack that is neither
        /// secondary nor a slam and counts as melee; a null attack or character gives false.
        /// </summary>
        public static bool IsThrust(Attack a)
        {
            if (a == null || a.m_character == null || a.m_character != Player.m_localPlayer) return false;
            ItemDrop.ItemData.SharedData d = a.m_weapon?.m_shared;
            if (d == null || d.m_skillType != Skills.SkillType.Spears) return false;
            if (a.m_attackType != Attack.AttackType.Horizontal
                && a.m_attackType != Attack.AttackType.Vertical) return false;
            if (SecondaryAttacks.Secondary(a)) return false;
            if (Slams.IsSlam(a)) return false;
            return CombatCategories.For(a) == CombatCategory.Melee;
        }

        /// <summary>
        /// Read-only views of the echo system's state for the trial case; DamageSum and DamageHits
        /// are writable so they can be zeroed.
        /// </summary>
        public static bool Running { get { return Echoes.Running; } }
        public static int Made { get { return Echoes.Made; } }
        public static int SeriesMade { get { return Echoes.SeriesMade; } }
        public static int Ghosts { get { return Echoes.Ghosts; } }
        public static int Retargeted { get { return Echoes.Retargeted; } }
        public static float LastStagger { get { return Echoes.LastStagger; } }
        public static float LastPush { get { return Echoes.LastPush; } }
        public static Vector3 LastPushDir { get { return Echoes.LastPushDir; } }
        public static Character LastTarget { get { return Echoes.LastTarget; } }
        public static string LastEnd { get { return Echoes.LastEnd; } }
        public static float DamageSum { get { return Echoes.DamageSum; } set { Echoes.DamageSum = value; } }
        public static int DamageHits { get { return Echoes.DamageHits; } set { Echoes.DamageHits = value; } }
        public static float LastGap { get { return Echoes.LastGap; } }
        public static float LastReach { get { return Echoes.LastReach; } }
        public static float LastSweep { get { return Echoes.LastSweep; } }
        public static float LastDamage { get { return Echoes.LastDamage; } }

        /// <summary>Claims only a spear thrust that the echoes claim as well.</summary>
        public static bool Claims(Attack a) { return IsThrust(a) && Echoes.Claims(a); }

        /// <summary>
        /// Starts at -10 so the first ring effect plays at once; after that it plays at most once
        /// per 1.5 s.
        /// </summary>
        private static float ringShownAt = -10f;
        private static readonly Rules rules = new Rules();
        /// <summary>
        /// Echo-system callbacks with an order built into the shared fields: Stored must run before
        /// Began for the parry label, and StepFactor before Shaping on the same echo for the
        /// empowered effect.
        /// </summary>
        private sealed class Rules : Echoes.Rules
        {
            /// <summary>
            /// Spends the whole parry charge as extra echoes on a spear thrust. Example: 2 charges
            /// armed with 4 s left give a thrust 2 echoes and clear the charge; after the 4 s it
            /// returns 0 and the charge sits unused until Blocked replaces it.
            /// </summary>
            public override int Stored(Attack a)
            {
                parried = false;
                if (!IsThrust(a) || parryCharge <= 0 || Time.time > parryUntil) return 0;
                int direct = parryCharge;
                parryCharge = 0;
                ParryUsed++;
                Link.Count("asc.spear.parry");
                parried = true;
                TimedStatus.Hide(ParryKey);
                return direct;
            }

            public override void Began(Echoes.EchoSeries q, Attack a, Character me)
            {
                StatSet s = S;
                if (s == null || !IsThrust(a))
                {
                    LastSeries = Echoes.LastSeries;
                    return;
                }
                // Far only runs with the stat on, because it also writes LastFar.
                bool far = Flag(Stat.MeasuredThrust) && Far(a, me, q.First);
                if (!Flag(Stat.MeasuredThrust)) LastFar = "";
                Subjects mine = Subjects.Fighting(WeaponAffixes.For(a));
                mine.Add(Subject.Attack);
                // Sweep radius is the tunable times the area factor for the weapon's fighting
                // subjects plus attacks, with a 0.5 m floor; e.g. 1.2 × 0.3 = 0.36, which is
                // raised to 0.5.
                q.Sweep = Mathf.Max(0.5f, Knob("arena.sweep-radius") * Blasts.AreaFactor(s, mine));
                // Holds for the first echo only; StepFactor clears it.
                q.Empowered = far;
                if (Flag(Stat.EchoAnchor)) EchoFx.Play(EchoFx.Cue.Anchor, q.Anchor + Vector3.up * 0.10f, Vector3.up);
                // The ring effect and badge appear only with positive stagger resistance for
                // spears or strikes; the update patch hides the badge once no series runs.
                if (s.Get(Stat.StaggerResistPct, EchoRows) > 0f)
                {
                    if (Time.time - ringShownAt > 1.5f)
                    {
                        ringShownAt = Time.time;
                        EchoFx.Play(EchoFx.Cue.Ring, me.GetCenterPoint(), me.transform.forward);
                        EchoFx.RingOfWeapons(a.m_weapon, me, 6);
                    }
                    TimedStatus.Show(RingKey, "Ring of Points", "An echo series is running: increased stagger resistance.", "v2:stagger", 0f, false, null, true, false, StatusIcons.Stats(Stat.StaggerResistPct));
                }
                // Lists the echo count and the first target's name, then ", parry charge" and ",
                // far thrust" when they apply, and the Far text in brackets.
                LastSeries = string.Format("{0} echo thrust(s) at {1}", q.Total, q.First.m_name)
                    + (parried ? ", parry charge" : "") + (far ? ", far thrust" : "")
                    + (LastFar.Length > 0 ? " (" + LastFar + ")" : "");
            }

            /// <summary>
            /// Detects the target entering stagger by comparing against WasStaggering; Rushed
            /// limits the rush to once per series.
            /// </summary>
            public override void Ticking(Echoes.EchoSeries q, Character me)
            {
                if (q.Target == null || q.Target.IsDead()) return;
                bool now = q.Target.IsStaggering();
                if (now && !q.WasStaggering && !q.Rushed && Flag(Stat.EchoRush))
                {
                    q.Rushed = true;
                    Rushes++;
                    Link.Count("asc.spear.rush");
                    EchoFx.Play(EchoFx.Cue.Rush, q.Target.GetCenterPoint(), q.Target.GetCenterPoint() - me.GetCenterPoint());
                    // The rush factor is clamped to 0.05–1; e.g. a 0.4 s gap with factor 0.5
                    // becomes 0.2 s.
                    q.Gap *= Mathf.Clamp(Knob("arena.rush-gap"), 0.05f, 1f);
                    // Only when Shown does not exceed Done is the next echo pulled in; Min never
                    // moves it later.
                    if (q.Shown <= q.Done)
                        q.Next = Mathf.Min(q.Next, Time.time + q.Gap);
                }
                // Updated on every tick, even when no rush fires, so the next edge is measured
                // correctly.
                q.WasStaggering = now;
            }

            /// <summary>
            /// Multiplier for the next echo: 1, or once per empowered series 1 plus the
            /// measure-damage tunable floored at zero; e.g. 0.5 gives 1.5 for the first echo and 1
            /// for the rest.
            /// </summary>
            public override float StepFactor(Echoes.EchoSeries q)
            {
                empoweredNow = false;
                if (!q.Empowered) return 1f;
                q.Empowered = false;
                Measured++;
                Link.Count("asc.spear.measured");
                empoweredNow = true;
                return 1f + Mathf.Max(0f, Knob("arena.measure-damage"));
            }

            /// <summary>
            /// Anchoring rewrites the hit to drive the target horizontally toward the anchor.
            /// Within the still distance, push force is zeroed instead.
            /// </summary>
            public override void Shaping(Echoes.EchoSeries q, HitData hit, Character target)
            {
                if (empoweredNow)
                {
                    empoweredNow = false;
                    EchoFx.Play(EchoFx.Cue.EchoEmpowered, hit.m_point, hit.m_dir);
                }
                if (!Flag(Stat.EchoAnchor) || !IsThrust(q.Attack)) return;
                Vector3 push = q.Anchor - target.transform.position;
                push.y = 0f;
                LastAnchor = q.Anchor;
                LastAnchorFrom = target.transform.position;
                // With a still distance of 0.5 m, a target 0.3 m from the anchor gets no push; one
                // 3 m away gets its hit direction aimed along that 3 m offset.
                if (push.magnitude <= Mathf.Max(0f, Knob("arena.anchor-still")))
                {
                    hit.m_pushForce = 0f;
                }
                else
                {
                    hit.m_dir = push.normalized;
                }
                Anchored++;
                Link.Count("asc.spear.anchor");
            }

            /// <summary>
            /// The echo system may switch a series to another target only while the retarget stat
            /// is present.
            /// </summary>
            public override bool Retargets { get { return Flag(Stat.EchoRetarget); } }

            public override void Moved(Echoes.EchoSeries q, Character me, Character to)
            {
                EchoFx.Play(EchoFx.Cue.Retarget, to.GetCenterPoint(), to.GetCenterPoint() - me.GetCenterPoint());
            }

            public override void Reset() { }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Thrust
        {
            /// <summary>
            /// Preparing this patch installs the rules as the echo hooks, so they are in place once
            /// patches apply.
            /// </summary>
            private static bool Prepare() { Echoes.Hooks = rules; return true; }
            [HarmonyPriority(Priority.Low - 1)]
            private static void Postfix(Attack __instance)
            {
                if (!IsThrust(__instance)) return;
                // Repeated triggers of the same attack instance keep the first time, so the step
                // window runs from the first trigger.
                if (lastThrust != __instance)
                {
                    lastThrust = __instance;
                    lastThrustAt = Time.time;
                    stepTaken = false;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Once no series runs, the ring's badge goes.
                if (!Echoes.Any)
                {
                    if (ringOn) { ringOn = false; TimedStatus.Hide(RingKey); }
                    return;
                }
                ringOn = true;
            }
        }

        /// <summary>
        /// While a series runs, the stagger damage the player takes is lessened by the stagger
        /// resistance stat.
        /// </summary>
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class Ring
        {
            private static bool Prepare() { return true; }
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance, ref float damage)
            {
                // Only the local player's positive stagger damage is cut, and only while a series
                // runs.
                if (__instance != Player.m_localPlayer || damage <= 0f || !Running) return;
                StatSet s = S;
                if (s == null) return;
                // Resistance is a fraction clamped to 0–1; e.g. 0.25 turns 40 stagger damage into
                // 30, and 1.2 is clamped to 1 and cancels it.
                damage *= 1f - Mathf.Clamp01(s.Get(Stat.StaggerResistPct, EchoRows));
            }
        }

        /// <summary>A blocked or parried blow arms the parry charge and the lunge.</summary>
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Block
        {
            private static bool Prepare() { return true; }
            private static void Prefix(Humanoid __instance, HitData hit, out bool __state)
            {
                // The parry check runs before the block and reaches the postfix through __state.
                __state = __instance == Player.m_localPlayer && Combat.IsParry(__instance, hit);
            }
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Humanoid __instance, Character attacker, bool __result, bool __state)
            {
                // Only a successful block by the local player arms anything.
                if (!__result || __instance != Player.m_localPlayer) return;
                // A failure here is reported, not thrown.
                try { Blocked(attacker, __state); }
                catch (Exception e) { Guard.Report("копьеносец арены: блок", e); }
            }
        }

        /// <summary>
        /// A forced move, written into the player's velocity while motion updates, and held to
        /// the end of its window.
        /// </summary>
        private sealed class Lunge
        {
            /// <summary>
            /// Unit horizontal direction set by Move.
            /// </summary>
            public Vector3 Dir;
            public float Speed;   // m/s
            public float Until;
            public bool Dust;     // puff at the finish
        }
        /// <summary>
        /// Only one forced move exists at a time; a new Move replaces any running one.
        /// </summary>
        private static Lunge lunge;

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class Motion
        {
            private static bool Prepare() { return true; }
            private static void Postfix(Character __instance)
            {
                // Copied into a local so that clearing the field below keeps this call's values.
                Lunge l = lunge;
                if (l == null || __instance != Player.m_localPlayer) return;
                Player me = (Player)__instance;
                // Death, stagger or the end of the window each end the move; the dust plays only
                // if the player is alive.
                if (me.IsDead() || me.IsStaggering() || Time.time > l.Until)
                {
                    lunge = null;
                    // A finished move puffs where it ended.
                    if (l.Dust && !me.IsDead()) EchoFx.Play(EchoFx.Cue.StepEnd, me.transform.position, l.Dir);
                    return;
                }
                // Only horizontal velocity is overwritten, so falling and jumping keep their
                // vertical part.
                Vector3 v = me.m_body.linearVelocity;
                v.x = l.Dir.x * l.Speed;
                v.z = l.Dir.z * l.Speed;
                me.m_body.linearVelocity = v;
                me.m_currentVel = new Vector3(v.x, 0f, v.z);
            }
        }

        /// <summary>Starts a forced move over the given distance and time.</summary>
        private static void Move(Vector3 dir, float distance, float seconds, bool dust = true)
        {
            // Moves under 5 cm or with no horizontal direction are dropped, and duration has a
            // 0.05 s floor. Example: 2 m over 0.25 s runs at 8 m/s for 0.25 s.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f || distance <= 0.05f) return;
            seconds = Mathf.Max(0.05f, seconds);
            lunge = new Lunge { Dir = dir.normalized, Speed = distance / seconds, Until = Time.time + seconds, Dust = dust };
        }

        /// <summary>The move-speed factor from the tree's move-speed stat, clamped.</summary>
        private static float MoveFactor()
        {
            StatSet s = S;
            if (s == null) return 1f;
            // The additive part times the multiplier, kept within 0.5–2.5; e.g. +0.2 and ×1.1 give
            // 1.32.
            return Mathf.Clamp((1f + s.Get(Stat.MoveSpeedPct)) * s.MulOf(Stat.MoveSpeedPct), 0.5f, 2.5f);
        }

        /// <summary>
        /// A backward dodge soon after a spear thrust becomes a step: it costs its own stamina
        /// and replaces the dodge.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Dodge")]
        private static class Retreat
        {
            private static bool Prepare() { return true; }
            private static bool Prefix(Player __instance, Vector3 dodgeDir)
            {
                // Returning true lets the normal dodge run; returning false replaces it.
                if (__instance != Player.m_localPlayer || !Flag(Stat.ThrustRetreat)) return true;
                Attack a = __instance.m_currentAttack;
                // Applies only while the thrust recorded by the trigger patch is still in
                // progress.
                if (a == null || a != lastThrust || a.IsDone()) return true;
                if (stepTaken || Time.time - lastThrustAt > Knob("arena.step-window")) return true;
                Vector3 back = dodgeDir;
                back.y = 0f;
                // With no input direction, the step goes straight back.
                if (back.sqrMagnitude < 0.0001f) back = -__instance.transform.forward;
                back.Normalize();
                // The dodge must point backward: a dot of at least 0.3 with the reverse facing,
                // about 72° either side of straight back.
                if (Vector3.Dot(back, -__instance.transform.forward) < 0.3f) return true;
                float cost = Mathf.Max(0f, Knob("arena.step-stamina"));
                // Without enough stamina the dodge is still swallowed, and the stamina bar
                // flashes.
                if (!__instance.HaveStamina(cost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    return false;
                }
                __instance.UseStamina(cost);
                stepTaken = true;
                Steps++;
                Link.Count("asc.spear.step");
                // e.g. a step distance of 3 with a move factor of 1.2 covers 3.6 m.
                float distance = Knob("arena.step-distance") * MoveFactor();
                LastStepDistance = distance;
                Move(back, distance, Knob("arena.step-seconds"));
                EchoFx.Play(EchoFx.Cue.Step, __instance.transform.position + Vector3.up * 0.9f, back);
                return false;
            }
        }

        /// <summary>A melee attack started soon after a block lunges at the blocked attacker; after
        /// a parry, at the hostile in the look cone if there is one.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class StepIn
        {
            private static bool Prepare() { return true; }
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // Does nothing unless a block has armed the window; an expired window or a missing
                // stat disarms it without moving.
                if (!__result || __instance != Player.m_localPlayer || guardUntil <= 0f) return;
                Player me = (Player)__instance;
                if (Time.time > guardUntil || !Flag(Stat.GuardStepIn)) { guardUntil = 0f; return; }
                Attack a = me.m_currentAttack;
                // A non-melee attack or a leap leaves the window armed for a later attack.
                if (a == null || CombatCategories.For(a) != CombatCategory.Melee || JotunHeir.IsLeap(a)) return;
                guardUntil = 0f;
                // After a parry, the aimed hostile comes first and the blocked attacker is the
                // fallback.
                Character from = guardParry ? (Aimed(me) ?? guardFrom) : guardFrom;
                if (from == null || from.IsDead() || !HitBuilder.Hostile(me, from)) return;
                Vector3 to = from.transform.position - me.transform.position;
                to.y = 0f;
                // Stops short of contact: the horizontal gap minus both radii and the oath gap,
                // capped at step length times move factor. Example: 5 m apart with radii 0.5 and
                // 0.4 and a gap of 0.6 gives 3.5, which a 2 m step at factor 1 caps to 2.
                float distance = Mathf.Min(to.magnitude - from.GetRadius() - me.GetRadius()
                    - Mathf.Max(0f, Knob("arena.oath-gap")), Mathf.Max(0f, Knob("arena.oath-step")) * MoveFactor());
                // Under 0.2 m the step is skipped, even though the window is already spent.
                if (distance < 0.2f || to.sqrMagnitude < 0.0001f) return;
                // Turn with the attack, so the hit follows the new heading.
                me.transform.rotation = me.m_body.rotation = Quaternion.LookRotation(to.normalized);
                LastStepInDistance = distance;
                float seconds = Knob("arena.oath-step-seconds");
                Move(to, distance, seconds);
                StepIns++;
                Link.Count("asc.spear.stepin");
                // A ghost of the weapon in hand rides along onto the same target.
                ItemDrop.ItemData w = me.GetCurrentWeapon();
                if (w?.m_dropPrefab != null)
                    EchoFx.Ghost(w, me, from, Time.time + Mathf.Max(0.16f, seconds + 0.05f), 1, 1f);
                EchoFx.Play(EchoFx.Cue.StepIn, me.transform.position + Vector3.up * 0.9f, to);
            }
        }

        /// <summary>
        /// Spawn, death and network shutdown each clear the class state through Reset.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn
        {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Death
        {
            private static bool Prepare() { return true; }
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            private static bool Prepare() { return true; }
            private static void Prefix() { Reset(); }
        }

        /// <summary>
        /// Called from the block postfix. A parry with a positive parry-echo count arms the charge
        /// for the parry window scaled by effect duration; any block with the step-in stat arms the
        /// step-in against this attacker.
        /// </summary>
        internal static void Blocked(Character attacker, bool parry)
        {
            StatSet s = S;
            if (s == null) return;
            if (parry)
            {
                int ch = Discrete.Count(s.Get(Stat.ParryEcho));
                if (ch > 0)
                {
                    float window = Knob("arena.parry-seconds") * EffectDuration.Local();
                    LastParryWait = window;
                    // A live charge keeps the larger count and restarts its window, while an
                    // expired one is replaced; e.g. 3 live and a new 2 keep 3, but 3 expired and a
                    // new 2 give 2.
                    parryCharge = Time.time > parryUntil ? ch : Mathf.Max(parryCharge, ch);
                    parryUntil = Time.time + window;
                    Player me = Player.m_localPlayer;
                    if (me != null)
                    {
                        EchoFx.Play(EchoFx.Cue.ParryCharge, me.GetCenterPoint() + me.transform.forward * 0.95f, me.transform.forward);
                        EchoFx.ArcInFront(me.GetCurrentWeapon(), me);
                    }
                    TimedStatus.Show(ParryKey, "Champion's Answer",
                        "The next spear thrust that hits creates additional echo thrusts.",
                        "v2:weapon-spears", window, false, parryCharge.ToString(), false, false, StatusIcons.Stats(Stat.ParryEcho));
                }
            }
            // Plain blocks arm this too; the parry flag only changes the target choice.
            if (s.Has(Stat.GuardStepIn))
            {
                float window = Knob("arena.oath-seconds") * EffectDuration.Local();
                LastOathWait = window;
                guardFrom = attacker;
                guardParry = parry;
                guardUntil = Time.time + window;
            }
        }

        /// <summary>
        /// Reinstalls the hooks and clears the charge, the forced move, the last thrust and the
        /// step-in window; badges are hidden only when a local player exists.
        /// </summary>
        private static void Reset()
        {
            Echoes.Hooks = rules;
            parryCharge = 0;
            lunge = null;
            lastThrust = null;
            guardUntil = 0f;
            guardFrom = null;
            if (Player.m_localPlayer != null) { TimedStatus.Hide(ParryKey); TimedStatus.Hide(RingKey); }
            ringOn = false;
        }

        // Scratch list for the aiming helper.
        private static readonly List<Character> aimed = new List<Character>();

        /// <summary>The hostile in range closest to the look direction, within a 30° cone.</summary>
        private static Character Aimed(Player p)
        {
            // Picks the hostile within oath range whose horizontal bearing is closest to the look
            // direction; its cosine must exceed cos 30°, about 0.866.
            Vector3 d = p.GetLookDir();
            d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) d = p.transform.forward;
            d.Normalize();
            // The shared list is cleared before and after use so that no characters stay
            // referenced between calls.
            aimed.Clear();
            Character.GetCharactersInRange(p.transform.position, Knob("arena.oath-range"), aimed);
            Character best = null;
            float bestCos = Mathf.Cos(30f * Mathf.Deg2Rad);
            foreach (Character c in aimed)
            {
                if (!HitBuilder.Hostile(p, c)) continue;
                Vector3 v = c.transform.position - p.transform.position;
                v.y = 0f;
                // A character at the player's own position has no bearing and is skipped.
                if (v.sqrMagnitude < 0.0001f) continue;
                float cos = Vector3.Dot(v.normalized, d);
                if (cos > bestCos) { bestCos = cos; best = c; }
            }
            aimed.Clear();
            return best;
        }

        /// <summary>How far the aimed target sits: the threshold is the thrust's own reach, scaled.</summary>
        private static bool Far(Attack a, Character me, Character target)
        {
            // Gap is horizontal distance minus the target's radius; threshold is the attack range
            // (0.1 floor) times the share clamped to 0–1. Example: range 3 and share 0.6 give 1.8
            // m, so a target 2.5 m away with radius 0.5 (gap 2.0) counts as far.
            Vector3 off = target.transform.position - me.transform.position;
            off.y = 0f;
            float gap = off.magnitude - target.GetRadius();
            float threshold = Mathf.Max(0.1f, a.m_attackRange) * Mathf.Clamp01(Knob("arena.measure-share"));
            LastFar = string.Format("gap {0:0.00} m, far from {1:0.00} m", gap, threshold);
            return gap >= threshold;
        }
    }
}
