/*
 * Wires a set of club and slam effects into the game's attack, physics, damage and network code
 * for the local player only, using Harmony patches. A Giant's Leap runs through several of them in
 * order. Begin launches the player and stores a Flight. Fly steers it on each physics step, and
 * Sync fits the swing animation to the time left before touchdown. WaitForGround holds back the
 * airborne blow, and Land fires it on contact. Every slam's DoAreaAttack then passes through
 * Impact, Landing and AfterSlam, which scale the blow and open fissures or plant earth memory. All
 * state is static and shared, and is cleared on spawn and on network shutdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// Static helpers and nested Harmony patch classes share the fields below, so every effect sees
    /// the same flight, fissure list and pending network requests.
    /// </summary>
    public static class JotunHeir {
        // The rhythm: every Nth slam strikes charged.
        private static int slams;
        /// <summary>
        /// Running totals that only grow; they are never read back by this code.
        /// </summary>
        public static int RhythmSlams, RhythmCharges;

        // Giant's Leap. A leap is a committed blow: the form rises, travels the
        // way you point, and only then does the slam land - where the character
        // does. The distance knob stretches the flight, so the travel speed follows.
        private sealed class Flight {
            /// <summary>
            /// The leap attack; WaitForGround matches triggers against it by reference.
            /// </summary>
            public Attack Attack;
            /// <summary>
            /// Flattened, normalized horizontal direction that Fly reapplies to the velocity on
            /// every airborne step.
            /// </summary>
            public Vector3 Dir;
            public float Speed;
            /// <summary>
            /// Start is the launch time and Until the deadline that forces a landing even in
            /// mid-air; Peak is the highest body Y reached, used for the fall height.
            /// </summary>
            public float Start, Until, Peak;
            /// <summary>
            /// Animation time played since launch, advanced by fixedDeltaTime times Scale, so it
            /// tracks where the swing actually is.
            /// </summary>
            public float AnimSec;
            /// <summary>
            /// Vertical speed from the previous Sync; zero means no earlier sample, and the gravity
            /// estimate is skipped.
            /// </summary>
            public float LastVy;
            /// <summary>
            /// Left is set once the body has been airborne past 0.1 s; Pending means the swing's
            /// trigger arrived in the air and was held; Landing marks that the landing trigger is
            /// in progress.
            /// </summary>
            public bool Left, Pending, Landing;
            public float Scale = 1f;
            /// <summary>
            /// Starting gravity guess; Sync blends it toward the rate measured from the body's
            /// vertical speed.
            /// </summary>
            public float Gravity = 20f;
        }
        /// <summary>
        /// Attacks already counted toward the rhythm. Weak keys let an entry vanish with its
        /// Attack, and the table stops repeated OnAttackTrigger calls from counting one swing
        /// twice.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, object> counted
            = new ConditionalWeakTable<Attack, object>();

        /// <summary>
        /// Routed RPC names: the planter sends RpcAsk to each owning client and gets RpcAnswer
        /// back.
        /// </summary>
        private const string RpcAsk = "PT_JotunRemember";
        private const string RpcAnswer = "PT_JotunRemembered";

        /// <summary>
        /// Peak minus landing height from the last Land, in metres; the heavy-landing prefix reads
        /// it.
        /// </summary>
        private static float landingFall;
        /// <summary>
        /// True only while Land calls OnAttackTrigger, so WaitForGround lets that one call through.
        /// </summary>
        private static bool landingTrigger;
        /// <summary>
        /// Invoked from the Impact prefix whenever a leap's area attack starts; exceptions thrown
        /// by subscribers are swallowed.
        /// </summary>
        public static Action LeapImpacted;
        public static int FissuresMade;
        public static int FissuresRun;
        // Blows a run fissure landed along its line.
        public static int RunHits;
        public static int Remembered;
        public static float LastFissureLength;
        public static int RememberAsked;
        public static int RememberAnswered;
        public static int RememberRemoteTaken;
        /// <summary>
        /// Layer mask for the pin wall search, built on first use in Pin and then reused.
        /// </summary>
        private static int pinMask;
        public static int Pinned;
        /// <summary>
        /// Human-readable log of the last leap; each stage appends a phrase to it.
        /// </summary>
        public static string LastLeap = "";

        /// <summary>
        /// Null when there is no current progress, so every caller checks for null.
        /// </summary>
        private static StatSet S {
            get { return Progress.Current?.Stats; }
        }
        /// <summary>
        /// True when the stat has a positive value for the given subject's slotted scope; false
        /// when no stats are loaded.
        /// </summary>
        private static bool Row(Stat st, Subject chip) {
            var s = S;
            return s != null && s.Get(st, Subjects.Of(chip).Slotted()) > 0f;
        }
        /// <summary>
        /// Whether the stat is present at all; false when no stats are loaded.
        /// </summary>
        private static bool Flag(Stat st) {
            return S?.Has(st) ?? false;
        }

        // Clubs, one- or two-handed, are the ones who may leap.
        private static bool Club(ItemDrop.ItemData w) {
            var sh = w?.m_shared;
            if (sh == null || sh.m_skillType != Skills.SkillType.Clubs) return false;
            return sh.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        }
        /// <summary>
        /// Offers the leap as an alternate attack. It applies only to a one- or two-handed club
        /// with a positive GiantLeap value under the Clubs scope and an attack to slam with, and it
        /// builds a ground slam whose multiplier callback always returns 1.
        /// </summary>
        public static readonly AltAttacks.Provider LeapProvider = new AltAttacks.Provider {
            Id = "giant-leap",
            Applies = (it, s) => Club(it) && s.Get(Stat.GiantLeap, Subjects.Of(Subject.Clubs).Slotted()) > 0f
                && Leapable(it.m_shared),
            Make = (it, own) => Slams.GroundSlam(it.m_shared, own, a => 1f),
            Name = () => L.Id("stat.GiantLeap.ability", "Giant's Leap"),
        };
        /// <summary>
        /// Width multiplier from the last heavy landing; it stays 1 until a landing with
        /// HeavyLanding has happened.
        /// </summary>
        public static float LastLeapArea = 1f;
        /// <summary>
        /// Layers the Sync raycast treats as ground when measuring the height left to fall.
        /// </summary>
        private static readonly int groundMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // An attack is a leap by its origin, not by a reference that may go stale.
        public static bool IsLeap(Attack a) {
            // Compares the creating provider by reference; a null attack is never a leap.
            return a != null && AltAttacks.MadeBy(a) == LeapProvider;
        }
        // Which weapon may be leapt with at all: one that has an attack to slam with.
        private static bool Leapable(ItemDrop.ItemData.SharedData sh) {
            // Passes if AltAttacks gives the item its own attack with a non-empty animation name,
            // or if the item has a normal attack.
            if (sh == null) return false;
            return !string.IsNullOrEmpty(AltAttacks.Own(sh)?.m_attackAnimation) || sh.m_attack != null;
        }
        /// <summary>
        /// True while the local player's current attack is a slam that has not finished; the
        /// Armour, Steady and Rooted patches key off it.
        /// </summary>
        public static bool Slamming {
            get {
                var p = Player.m_localPlayer;
                var a = p != null ? p.m_currentAttack : null;
                return a != null && !a.IsDone() && Slams.IsSlam(a);
            }
        }
        /// <summary>
        /// Slotted scope for the Slam subject, rebuilt on each read; the stance and defence patches
        /// query it.
        /// </summary>
        private static Subjects SlamRows {
            get { return Subjects.Of(Subject.Slam).Slotted(); }
        }

        // Small nodes gain a share of effectiveness from what the class tree grants.
        public static float SmallNodeBoost(Player p) {
            if (p == null) return 0f;
            // A new StatSet is built so that only class-tree grants count, not the full current
            // stats.
            var s = new StatSet(); ClassTrees.AddStats(s, p);
            return Mathf.Max(0f, s.Apply(Stat.EffectivenessPct, 1f,
                Subjects.Of(Subject.SmallPassive).Slotted()) - 1f);
        }
        /// <summary>
        /// Class nodes, non-small nodes, nodes missing from Tree.Nodes and null give 0; any other
        /// node gets the local player's rate.
        /// </summary>
        public static float SmallBoostOf(Node n) {
            if (n == null || n.Size != NodeSize.Small || ClassTrees.IsClassNode(n)
                || !Tree.Nodes.ContainsKey(n.Id)) return 0f;
            return SmallNodeBoost(Player.m_localPlayer);
        }
        /// <summary>
        /// Adds the small-node rate to each allocated small, non-class node in the boost map,
        /// creating the map if needed. With rate 0.15 and an existing boost of 0.1, the node ends
        /// at 0.25. LastSmallBoost and LastSmallBoosted record the rate and how many nodes received
        /// it.
        /// </summary>
        public static Dictionary<string, float> WithSmallBoost(Dictionary<string, float> boosts, Player p,
            IEnumerable<string> allocated) {
            float rate = SmallNodeBoost(p);
            LastSmallBoost = rate; LastSmallBoosted = 0;
            // With no rate or no allocation list, the input map is returned untouched, even if it
            // is null.
            if (rate <= 0f || allocated == null) return boosts;
            boosts = boosts ?? new Dictionary<string, float>();
            var done = new HashSet<string>();
            foreach (string id in allocated) {
                // Null ids and repeated ids are skipped, so a node listed twice is boosted once.
                if (id == null || !done.Add(id)) continue;
                Node n;
                if (!Tree.Nodes.TryGetValue(id, out n) || n.Size != NodeSize.Small || ClassTrees.IsClassNode(n)) continue;
                // TryGetValue leaves cur at 0 for a missing id, so a new entry starts from the
                // rate alone.
                float cur; boosts.TryGetValue(id, out cur);
                boosts[id] = cur + rate;
                LastSmallBoosted++;
            }
            return boosts;
        }

        /// <summary>
        /// Clears the leap, fissures, rhythm count and pending memory requests; catch-up and
        /// animation state are left as they are.
        /// </summary>
        private static void Reset() {
            flight = null;
            fissures.Clear();
            slams = 0;
            waiting.Clear();
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        [HarmonyPriority(HarmonyLib.Priority.First + 1)]
        private static class Rhythm {
            /// <summary>
            /// Harmony applies a patch class only when Prepare returns true; every patch here
            /// returns true unconditionally.
            /// </summary>
            private static bool Prepare() { return true; }
            private static void Prefix(Attack __instance) {
                if (__instance.m_character != Player.m_localPlayer || !Slams.IsSlam(__instance)) return;
                // The attack is marked before the stat check, so a swing made without the row is
                // never counted later in that same swing.
                if (counted.TryGetValue(__instance, out var _)) return;
                counted.Add(__instance, null);
                if (!Row(Stat.ChargeEveryNth, Subject.Slam)) return;
                // The count advances even if the grant below fails, so the rhythm keeps its pace
                // rather than waiting for a successful grant.
                slams++; RhythmSlams++;
                Link.Count("asc.jotun.rhythm.slam");
                // The tunable is rounded and floored at 1 to keep the modulo valid. With 3, slams
                // 3, 6 and 9 try to grant a charge.
                int every = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("jotun.charge-every")));
                if (slams % every == 0 && ChargedAttacks.ForceGrant(Trigger.None)) {
                    RhythmCharges++; Link.Count("asc.jotun.rhythm.charge");
                    var pl = Player.m_localPlayer;
                    // Uses the right-hand bone when the equipment visual has one, and the body
                    // centre otherwise.
                    Vector3 hand = pl.m_visEquipment != null && pl.m_visEquipment.m_rightHand != null
                        ? pl.m_visEquipment.m_rightHand.position : pl.GetCenterPoint();
                    AscFx.Play(AscFx.Kind.Rhythm, hand, hand + pl.transform.forward, 0f, 0.9f);
                }
            }
        }

        private static Flight flight;
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPriority(HarmonyLib.Priority.Low)]
        private static class Begin {
            private static bool Prepare() { return true; }
            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result) {
                if (!__result || !secondaryAttack || __instance != Player.m_localPlayer
                    || !IsLeap(__instance.m_currentAttack)) return;
                var attack = __instance.m_currentAttack;
                var p = (Player)__instance;
                // Look direction flattened onto the ground plane; when looking almost straight up
                // or down, the body's facing is used instead.
                var dir = p.GetLookDir(); dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
                dir.Normalize();
                var st = S;
                // reach is 1 plus LeapDistancePct under the AltAttack scope. Speed multiplies the
                // leap-speed tunable by reach, floored at 0.2, so a -90% distance still travels at
                // a fifth of the base speed.
                float reach = 1f + (st != null ? st.Get(Stat.LeapDistancePct, Subjects.Of(Subject.AltAttack)) : 0f);
                Link.Count("asc.jotun.leap");
                // Until is the latest moment Fly waits before forcing a landing; Peak starts at
                // the launch height.
                flight = new Flight {
                    Attack = attack, Dir = dir,
                    Speed = Tunables.Of("jotun.leap-speed") * Mathf.Max(0.2f, reach),
                    Start = Time.time, Until = Time.time + Tunables.Of("jotun.leap-wait"),
                    Peak = p.transform.position.y,
                };
                // The launch carries the full horizontal speed plus the leap-up vertical push; Fly
                // then holds the horizontal part steady for the whole flight.
                p.ForceJump(dir * flight.Speed + Vector3.up * Tunables.Of("jotun.leap-up"), false);
                WaveFx.Play(WaveFx.Cue.Launch, p.transform.position + Vector3.up * 0.1f, dir, 1.2f);
                LastLeap = "took off, speed " + flight.Speed.ToString("0.#");
            }
        }
        // The blow the animation strikes in the air waits for the landing.
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        [HarmonyPriority(802)]
        private static class WaitForGround {
            private static bool Prepare() { return true; }
            private static bool Prefix(Attack __instance) {
                // Land sets landingTrigger around its own OnAttackTrigger call, so that call
                // always reaches the original method.
                if (landingTrigger) return true;   // the landing's own trigger
                // The blow was already struck at contact: the animation's own
                // trigger is consumed and the catch-up ends.
                object early;
                if (struckAtContact.TryGetValue(__instance, out early)) {
                    struckAtContact.Remove(__instance);
                    EndCatchUp();
                    return false;
                }
                var f = flight;
                // Only the current leap's attack is held, and never once Land has started it.
                if (f == null || f.Attack != __instance || f.Landing) return true;
                // Pending tells Land that the swing already reached its blow in the air, so no
                // catch-up follows.
                f.Pending = true;
                LastLeap += ", blow waits for the landing";
                // The first held trigger records how far into the animation the blow falls. hitAt
                // is never cleared afterwards, so later leaps aim Sync at that same time.
                if (hitAt < 0f) hitAt = f.AnimSec;
                return false;
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Fly {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance) {
                var f = flight;
                if (f == null || __instance != Player.m_localPlayer) return;
                if (__instance.IsDead()) { flight = null; return; }
                bool grounded = __instance.IsOnGround();
                // The animation clock advances at the same scale Sync applied, so AnimSec matches
                // the visible swing.
                f.AnimSec += Time.fixedDeltaTime * f.Scale;
                if (!grounded) {
                    // The 0.1 s grace keeps the first steps after ForceJump, before the body has
                    // left the ground, from counting as airborne.
                    if (Time.time >= f.Start + 0.1f) f.Left = true;
                    // Peak tracks the highest point for the fall height used by the heavy landing.
                    f.Peak = Mathf.Max(f.Peak, __instance.transform.position.y);
                    var v = __instance.m_body.linearVelocity;
                    // The horizontal speed is rewritten every step so that drag or steering cannot
                    // bend the flight; the vertical speed is left to physics.
                    v.x = f.Dir.x * f.Speed; v.z = f.Dir.z * f.Speed;
                    __instance.m_body.linearVelocity = v;
                    // Sync's return value is ignored here; only its change to Scale and the
                    // animator speed is wanted.
                    Sync(__instance, f, v.y);
                    // While airborne, landing is forced only after Until, which ends leaps that
                    // never come down.
                    if (Time.time < f.Until) return;
                } else if (!f.Left && Time.time < f.Start + 0.35f) return;
                // Reached when grounded after flying, when grounded past the 0.35 s grace, or when
                // airborne past Until.
                Land(__instance, f);
            }
        }

        /// <summary>
        /// Animation time at which the swing's blow falls, measured from the first held trigger; -1
        /// means unknown, and Sync falls back to the leap-hit tunable.
        /// </summary>
        private static float hitAt = -1f;
        // Kept so the catch-up restores the speed the swing itself was running at.
        private static float baseAnimSpeed = 1f;

        // The engine resets the animator speed; while in the air or catching up,
        // the scale is laid over it again.
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        private static class AnimSpeed {
            private static bool Prepare() { return true; }
            private static void Postfix(CharacterAnimEvent __instance) {
                if (__instance.m_character != Player.m_localPlayer) return;
                var f = flight;
                if (f == null && catchUpUntil < 0f) return;
                // The engine's speed is stored first so that EndCatchUp and Land can put it back.
                baseAnimSpeed = __instance.m_animator.speed;
                // A live flight takes precedence; with none, the catch-up factor of 3 applies.
                __instance.m_animator.speed = baseAnimSpeed * (f != null ? f.Scale : 3f);
            }
        }
        // After a blow struck at contact the animation runs fast until the
        // attack ends or the catch-up times out.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class CatchUp {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance) {
                if (__instance != Player.m_localPlayer || catchUpUntil < 0f) return;
                var cur = __instance.m_currentAttack;
                // Catch-up ends at its one-second deadline or once the attack is gone or done,
                // whichever comes first.
                if (Time.time > catchUpUntil || cur == null || cur.IsDone()) EndCatchUp();
            }
        }

        // Fits the animation speed to the time left before landing, so the blow
        // comes due as the body meets the ground. Gravity is read off the body's
        // own change in vertical speed.
        private static float Sync(Player p, Flight f, float vy) {
            float dt = Time.fixedDeltaTime;
            // Gravity is measured as the drop in vertical speed per step. Readings outside 5 to 80
            // are ignored, and accepted ones are blended in 30% at a time to smooth out jolts.
            if (f.LastVy != 0f && dt > 0f) {
                float g = (f.LastVy - vy) / dt;
                if (g > 5f && g < 80f) f.Gravity = Mathf.Lerp(f.Gravity, g, 0.3f);
            }
            f.LastVy = vy;
            float height = -1f;
            // The ray starts 0.3 m above the feet, and those 0.3 m are subtracted from the hit
            // distance. A miss within 60 m leaves the height at -1, which counts as 0 below.
            if (Physics.Raycast(p.transform.position + Vector3.up * 0.3f, Vector3.down,
                out var hit, 60f, groundMask)) height = Mathf.Max(0f, hit.distance - 0.3f);
            // Time to fall, solved from height = vy·t − g·t²/2. With vy = 0, g = 20 and height 2.5
            // m: sqrt(0 + 100) = 10, and 10 / 20 gives 0.5 s. While still rising, vy adds the time
            // to climb and come back down.
            float fall = (vy + Mathf.Sqrt(Mathf.Max(0f, vy * vy
                + 2f * f.Gravity * Mathf.Max(0f, height)))) / f.Gravity;
            // Animation time still to play before the blow, at least 0.05 s.
            float left = Mathf.Max(0.05f, (hitAt > 0f ? hitAt : Tunables.Of("jotun.leap-hit")) - f.AnimSec);
            // Scale makes the remaining swing fit the fall. With 0.3 s left and a 0.5 s fall,
            // Scale is 0.6. It is clamped to 0.1–3 so that the swing never freezes or races.
            f.Scale = Mathf.Clamp(left / Mathf.Max(0.05f, fall), 0.1f, 3f);
            if (p.m_animator != null) p.m_animator.speed = baseAnimSpeed * f.Scale;
            return height;
        }

        // Ends the catch-up and restores the animation speed.
        private static void EndCatchUp() {
            // Does nothing when no catch-up is running, so calling it twice is harmless.
            if (catchUpUntil < 0f) return;
            catchUpUntil = -1f;
            var pl = Player.m_localPlayer;
            if (pl != null && pl.m_animator != null) pl.m_animator.speed = baseAnimSpeed;
            baseAnimSpeed = 1f;
        }

        /// <summary>
        /// Ends the flight and fires the held blow. If the swing had not yet reached its own blow,
        /// the later animation trigger is marked consumed and the rest of the swing runs at triple
        /// speed for up to a second.
        /// </summary>
        private static void Land(Player p, Flight f) {
            flight = null;
            // The animator goes back to the engine's speed before the blow, so the strike plays at
            // normal pace.
            if (p.m_animator != null && f.Scale != 1f) p.m_animator.speed = baseAnimSpeed;
            // Fall height is Peak minus current Y, never negative. A leap from 3 m that lands 1 m
            // higher gives 2 m.
            landingFall = Mathf.Max(0f, f.Peak - p.transform.position.y);
            LastContactAt = Time.time;
            LastLeap += ", landed (fall " + landingFall.ToString("0.0") + " m)";
            // rested is true when no trigger was held in the air, meaning the blow lands before
            // the swing itself got to it.
            f.Landing = true; bool rested = !f.Pending;
            // landingTrigger must be set before the call so WaitForGround passes it; the finally
            // block clears it even if the call throws.
            landingTrigger = true;
            // The Impact prefix stamps LastImpactAt whenever DoAreaAttack starts, so an unchanged
            // value shows that no area attack ran.
            float before = LastImpactAt;
            try {
                f.Attack.OnAttackTrigger();
                // A trigger can refuse, and then nothing has struck at all - the
                // waited blow is struck directly so it is not lost.
                if (LastImpactAt == before && !p.IsStaggering() && f.Attack.m_character == p
                    && f.Attack.m_weapon != null) {
                    f.Attack.DoAreaAttack();
                    LastLeap += ", trigger refused - area blow struck directly";
                }
                LastLeap += (rested ? ", slam at contact (swing caught up)" : ", slam")
                    + " [current " + (p.m_currentAttack == f.Attack)
                    + ", staggered " + p.IsStaggering() + "]";
            } catch (Exception e) { Guard.Report("прыжок исполина", e); }
            finally { landingTrigger = false; }
            // A held trigger means the swing is already past its blow, so there is nothing to
            // catch up; baseAnimSpeed is reset to 1.
            if (!rested) {
                baseAnimSpeed = 1f;
                return;
            }
            // ConditionalWeakTable.Add throws on a key that is already present, so any old entry
            // is removed first.
            struckAtContact.Remove(f.Attack);
            struckAtContact.Add(f.Attack, null);   // its own trigger is consumed
            // Catch-up lasts at most one second; the CatchUp patch ends it earlier once the attack
            // finishes.
            catchUpUntil = Time.time + 1f;
            if (p.m_animator != null) p.m_animator.speed = baseAnimSpeed * 3f;
        }

        /// <summary>
        /// Shared result buffer for the fissure box query, so at most 96 colliders are seen per
        /// run.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[96];
        private static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Layer buffer reused by Make; four slots cover fire, poison, frost and lightning.
        /// </summary>
        private static readonly GroundLayer[] memory = new GroundLayer[4];
        /// <summary>
        /// Deadline for the fast post-contact swing; -1 when no catch-up is running.
        /// </summary>
        private static float catchUpUntil = -1f;
        public static float LastContactAt = -1f;  // the attack physically meeting ground
        /// <summary>
        /// Time the last leap area attack began, set by the Impact prefix; Land compares it to
        /// detect a refused trigger.
        /// </summary>
        public static float LastImpactAt = -1f;
        /// <summary>
        /// Leap attacks whose blow was struck at contact. WaitForGround swallows their next trigger
        /// and ends the catch-up.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, object> struckAtContact
            = new ConditionalWeakTable<Attack, object>();

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        private static class Impact {
            private static bool Prepare() { return true; }
            [HarmonyPriority(800)]
            private static void Prefix(Attack __instance) {
                // Only the local player's leap attacks are stamped and announced.
                if (__instance.m_character != Player.m_localPlayer || !IsLeap(__instance)) return;
                LastImpactAt = Time.time;
                // Subscriber exceptions are swallowed so that a listener cannot stop the area
                // attack.
                try { LeapImpacted?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Original attack values saved by the heavy-landing prefix and restored by its finalizer.
        /// </summary>
        private sealed class Weighed {
            public float Width, Extra, Force, Stagger;
        }
        // A heavy landing: the fall widens the area and strengthens the push, and
        // the carry weight adds stagger. Restored once the blow is done.
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        private static class Landing {
            private static bool Prepare() { return true; }
            [HarmonyPriority(601)]
            private static void Prefix(Attack __instance, out Weighed __state) {
                __state = null;
                if (__instance.m_character != Player.m_localPlayer || !IsLeap(__instance)
                    || !Flag(Stat.HeavyLanding)) return;
                __state = new Weighed {
                    Width = __instance.m_attackRayWidth, Extra = __instance.m_attackRayWidthCharExtra,
                    Force = __instance.m_forceMultiplier, Stagger = __instance.m_staggerMultiplier,
                };
                var st = S;
                var profile = WeaponAffixes.For(__instance);
                var scope = Subjects.Fighting(profile);
                scope.Add(Subject.Attack);
                scope.Add(Subject.AltAttack);
                scope.Add(Subject.Slam);
                scope.Add(Subject.Area);
                float area = st != null ? st.Get(Stat.AreaPct, scope) : 0f;
                float fallArea = landingFall * Tunables.Of("jotun.landing-area");
                // Fall area is added on top of the stat area, and width grows by the ratio. With
                // area 0.2 and fallArea 0.3, grow is 1.5 / 1.2 = 1.25, so the fall adds 25% beyond
                // what the stat already gives.
                float grow = Mathf.Max(0.1f, 1f + area + fallArea) / Mathf.Max(0.1f, 1f + area);
                __instance.m_attackRayWidth *= grow;
                __instance.m_attackRayWidthCharExtra *= grow;
                float push = st != null ? st.Get(Stat.KnockbackPct, scope) : 0f;
                float fallPush = landingFall * Tunables.Of("jotun.landing-push");
                // The push is scaled the same way: (1 + push + fallPush) / (1 + push), with the
                // numerator never below 0 and the denominator never below 0.1.
                __instance.m_forceMultiplier *= Mathf.Max(0f, 1f + push + fallPush) / Mathf.Max(0.1f, 1f + push);
                float carry = Player.m_localPlayer.GetMaxCarryWeight();
                float stagger = st != null && __instance.m_weapon != null
                    ? Effects.StaggerInc(profile, st, true, __instance.m_weapon.GetDamage()) : 0f;
                // Each full 20 units of max carry weight adds one step of the landing-stagger
                // tunable; a carry of 310 gives 15 steps.
                float weight = Mathf.Floor(carry / 20f) * Tunables.Of("jotun.landing-stagger");
                __instance.m_staggerMultiplier *= Mathf.Max(0f, 1f + stagger + weight) / Mathf.Max(0.1f, 1f + stagger);
                // Recorded for readers elsewhere; the fissure and memory code picks up the grown
                // width directly from the attack.
                LastLeapArea = grow;
                LastLeap += ", weight: area x" + grow.ToString("0.##") + " (+" + fallArea.ToString("P0")
                    + " to " + area.ToString("P0") + "), carry " + carry.ToString("0");
            }
            /// <summary>
            /// Harmony runs finalizers after postfixes and even when the method throws, so
            /// AfterSlam still sees the grown width and the attack's own values always come back.
            /// </summary>
            private static void Finalizer(Attack __instance, Weighed __state) {
                if (__state == null) return;
                __instance.m_attackRayWidth = __state.Width;
                __instance.m_attackRayWidthCharExtra = __state.Extra;
                __instance.m_forceMultiplier = __state.Force;
                __instance.m_staggerMultiplier = __state.Stagger;
            }
        }

        /// <summary>
        /// A straight seam on the ground from From to To. Width is its full breadth, Until its
        /// expiry time, and Made the slam that opened it, so that slam cannot run its own fissure.
        /// </summary>
        private sealed class Fissure {
            public Vector3 From, To;
            public float Width, Until;
            public Attack Made;
        }
        /// <summary>
        /// Live fissures of the local player; Crack prunes expired ones before each use.
        /// </summary>
        private static readonly List<Fissure> fissures = new List<Fissure>();

        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        [HarmonyPriority(HarmonyLib.Priority.Low)]
        private static class AfterSlam {
            private static bool Prepare() { return true; }
            private static void Postfix(Attack __instance) {
                if (__instance.m_character != Player.m_localPlayer
                    || !Slams.IsSlam(__instance)) return;
                // Aftershock and repeated hits are skipped so that they open no fissures or memory
                // of their own.
                if ((HitContext.Current & (HitTag.Aftershock | HitTag.Repeated)) != 0) return;
                var p = Player.m_localPlayer;
                var at = Slams.SlamPoint(__instance);
                // The slam point is dropped onto the floor beneath it; the two numbers are passed
                // through to Floor.Under as they stand.
                at = Floor.Under(at, 3f, 8f);
                try {
                    // The radius comes from the attack's current ray width, which already includes
                    // any heavy-landing growth.
                    if (Flag(Stat.GroundFissure)) Crack(__instance, p, at, __instance.m_attackRayWidth);
                    if (Flag(Stat.EarthMemory)) Remember(p, at, __instance.m_attackRayWidth);
                } catch (Exception e) { Guard.Report("наследник йотунов", e); }
            }
        }
        public static bool PinDiagnostics;
        public static int LastSmallBoosted;
        public static float LastSmallBoost;
        public static int Stances;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPriority(HarmonyLib.Priority.Low)]
        private static class StanceCue {
            private static bool Prepare() { return true; }
            private static void Postfix(Humanoid __instance, bool __result) {
                if (!__result || __instance != Player.m_localPlayer) return;
                var a = __instance.m_currentAttack;
                var s = S;
                if (a == null || s == null || !Slams.IsSlam(a)) return;
                if (!(s.Get(Stat.StaggerResistPct, SlamRows) > 0f
                    || s.Get(Stat.KnockbackTakenPct, SlamRows) > 0f
                    || s.Get(Stat.ArmorPct, SlamRows) > 0f
                    || s.MulOf(Stat.ArmorPct, SlamRows) > 1.001f)) return;
                Stances++; Link.Count("asc.jotun.stance");
                AscFx.Play(AscFx.Kind.Stance, __instance.transform.position + Vector3.up * 0.05f,
                    __instance.transform.position + __instance.transform.forward, 0f, 0.8f);
                TimedStatus.Show("MountainStance",
                    L.Id("status.MountainStance.name", "Mountain Stance"),
                    L.Id("status.MountainStance.tip",
                        "While this slam is swung: more armour, stagger resistance and knockback resistance."),
                    "v2:stagger", 1.2f, source: StatusIcons.Stats(Stat.ArmorPct, Stat.StaggerResistPct, Stat.KnockbackTakenPct));
            }
        }
        public static int Fortified;

        [HarmonyPatch(typeof(NewResources), nameof(NewResources.RestoreFrom))]
        private static class FortressCue {
            private static bool Prepare() { return true; }
            private static void Prefix(out float __state) { __state = NewResources.Fortification; }
            private static void Postfix(float __state) {
                var p = Player.m_localPlayer;
                if (p == null || NewResources.Fortification <= __state + 0.001f) return;
                Fortified++; Link.Count("asc.jotun.fortified");
                AscFx.Play(AscFx.Kind.Fortified, p.GetCenterPoint(),
                    p.GetCenterPoint() + p.transform.forward, 0f, 0.9f);
            }
        }
        /// <summary>
        /// Distance from p to segment ab on the ground plane; the Y values are zeroed on the copies
        /// passed in.
        /// </summary>
        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) {
            p.y = a.y = b.y = 0f;
            var ab = b - a;
            // t is the clamped projection onto the segment; a segment shorter than 0.01 m
            // collapses to point a.
            float t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }
        // Opens a fissure along the look direction; a slam onto an older fissure
        // runs it first.
        private static void Crack(Attack a, Player p, Vector3 at, float radius) {
            // Expired fissures are removed first, so only live ones can be run.
            fissures.RemoveAll(f => Time.time >= f.Until);
            for (int i = fissures.Count - 1; i >= 0; i--) {
                var f = fissures[i];
                // A fissure is run when the slam point lies within the slam radius plus half the
                // fissure's width of its line. With radius 2 and width 1, anything up to 2.5 m
                // from the seam qualifies.
                if (f.Made == a || SegmentDistance(at, f.From, f.To) > radius + f.Width * 0.5f) continue;
                // The loop walks backwards so that RemoveAt keeps the remaining indices valid; a
                // run fissure is removed, so each runs at most once.
                fissures.RemoveAt(i);
                FissuresRun++; Link.Count("asc.jotun.fissure.run");
                RunAlong(a, p, f);
            }
            var dir = p.GetLookDir(); dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.Normalize();
            var areaScope = Subjects.Fighting(WeaponAffixes.For(a));
            areaScope.Add(Subject.Attack);
            areaScope.Add(Subject.Slam);
            areaScope.Add(Subject.Area);
            // AltAttack joins the scope only while a secondary attack is current, so leap-only
            // area bonuses apply to fissures from leaps.
            if (SecondaryAttacks.IsCurrent(p)) areaScope.Add(Subject.AltAttack);
            // One area factor scales both length and width, and also sets the visual size, clamped
            // to 0.6–2.
            float grown = Blasts.AreaFactor(S, areaScope);
            float len = Tunables.Of("jotun.fissure-length") * grown;
            // Lifetime goes through the area-duration rules; the visual is capped at 20 s even if
            // the fissure lasts longer.
            float life = EffectDuration.Area(Tunables.Of("jotun.fissure-seconds"));
            var f2 = new Fissure { From = at, To = at + dir * len,
                Width = Tunables.Of("jotun.fissure-width") * grown, Until = Time.time + life, Made = a };
            fissures.Add(f2);
            FissuresMade++; Link.Count("asc.jotun.fissure.made");
            LastFissureLength = len;
            for (int k = 0; k < 4; k++) {            // the seam reads along its line
                WaveFx.Play(WaveFx.Cue.Ridge, Vector3.Lerp(f2.From, f2.To, (k + 0.5f) / 4f), dir, 0.5f);
            }
            // Ground under both ends, not the planned endpoints.
            AscFx.Play(AscFx.Kind.Fissure, Floor.Under(f2.From, 3f, 8f), Floor.Under(f2.To, 3f, 8f),
                Mathf.Min(life, 20f), Mathf.Clamp(grown, 0.6f, 2f));
        }
        // Strikes every hostile body along the fissure once.
        private static void RunAlong(Attack a, Player p, Fissure f) {
            // The direction is flattened so the box lies level; fissures shorter than 0.1 m are
            // skipped.
            var along = f.To - f.From; along.y = 0f;
            float len = along.magnitude;
            if (len < 0.1f) return;
            along /= len;
            // Box centre is the fissure midpoint lifted 0.6 m; with half-height 1.5 m it reaches
            // from 0.9 m below to 2.1 m above that midpoint.
            var c = (f.From + f.To) * 0.5f + Vector3.up * 0.6f;
            var rot = Quaternion.LookRotation(along);
            // Several colliders can belong to one body; seen keeps it to a single hit per body.
            var seen = new HashSet<GameObject>();
            // The Slam tag is pushed for these hits and popped in finally, even if a delivery
            // throws.
            var tag = HitContext.Push(HitTag.Slam);
            try {
                // The box is aligned with the seam: half-width is half the fissure width,
                // half-length is half the seam length.
                int n = Physics.OverlapBoxNonAlloc(c, new Vector3(f.Width * 0.5f, 1.5f, len * 0.5f), buffer, rot,
                    Attack.m_attackMaskCharacters, QueryTriggerInteraction.UseGlobal);
                for (int i = 0; i < n; i++) {
                    var col = buffer[i]; if (col == null) continue;
                    var root = Projectile.FindHitObject(col);
                    // The attacker itself and repeated roots are skipped before the Character
                    // lookup.
                    if (root == null || root == p.gameObject || !seen.Add(root)) continue;
                    var v = root.GetComponent<Character>();
                    if (v == null || !HitBuilder.Hostile(p, v)) continue;
                    var hit = HitBuilder.Make(a, v, col.ClosestPoint(c), along, 1f, HitTag.Slam);
                    HitBuilder.Deliver(v, hit, HitTag.Slam);
                    RunHits++;
                }
            } finally { HitContext.Pop(tag); }
            for (int k = 0; k < 4; k++) {
                WaveFx.Play(WaveFx.Cue.Ridge, Vector3.Lerp(f.From, f.To, (k + 0.5f) / 4f), along, 0.7f);
            }
        }
        public static void RememberProbe(Player p, Vector3 at, float radius) { Remember(p, at, radius); }
        /// <summary>
        /// A pending memory request. Left counts owning clients still to answer, Until is the
        /// give-up time, and T gathers what has been taken so far.
        /// </summary>
        private sealed class Waiting {
            public int Id;
            public int Left;
            public Player P;
            public Vector3 At;
            public float Radius, Life, Until;
            /// <summary>
            /// Starts with whatever this client took from its own bodies; answers are merged into
            /// it.
            /// </summary>
            public Taken T;
        }
        // What was taken off bodies, merged across their owners.
        private sealed class Taken {
            public float Fire, Poison, ShockPower;
            public float FireMost, PoisonMost;
            public long FireOwner, PoisonOwner, ShockOwner;
            public bool Frost, Shock;
            /// <summary>
            /// The field order here must match Read exactly, since the package carries no field
            /// names.
            /// </summary>
            public void Write(ZPackage k) {
                k.Write(Fire); k.Write(Poison); k.Write(ShockPower);
                k.Write(FireMost); k.Write(PoisonMost);
                k.Write(Frost); k.Write(Shock);
                k.Write(FireOwner); k.Write(PoisonOwner); k.Write(ShockOwner);
            }
            /// <summary>
            /// Reads the ten fields in the same order Write emitted them.
            /// </summary>
            public static Taken Read(ZPackage k) {
                return new Taken {
                    Fire = k.ReadSingle(), Poison = k.ReadSingle(), ShockPower = k.ReadSingle(),
                    FireMost = k.ReadSingle(), PoisonMost = k.ReadSingle(),
                    Frost = k.ReadBool(), Shock = k.ReadBool(),
                    FireOwner = k.ReadLong(), PoisonOwner = k.ReadLong(), ShockOwner = k.ReadLong(),
                };
            }
            /// <summary>
            /// Fire and poison add up across answers, negatives counting as 0. The Frost and Shock
            /// flags are ORed together.
            /// </summary>
            public void Merge(Taken o) {
                if (o == null) return;
                Fire += Mathf.Max(0f, o.Fire); Poison += Mathf.Max(0f, o.Poison);
                Frost |= o.Frost; Shock |= o.Shock;
                // Each ailment's owner comes from whichever source reported the strongest one. An
                // answer with FireMost 12 over a local 8 takes its FireOwner.
                if (o.FireMost > FireMost) { FireMost = o.FireMost; FireOwner = o.FireOwner; }
                if (o.PoisonMost > PoisonMost) { PoisonMost = o.PoisonMost; PoisonOwner = o.PoisonOwner; }
                if (o.ShockPower > ShockPower) { ShockPower = o.ShockPower; ShockOwner = o.ShockOwner; }
            }
        }
        /// <summary>
        /// Request ids increase and are echoed back in answers, so each answer finds its request.
        /// </summary>
        private static int nextAsk;
        private static readonly List<Waiting> waiting = new List<Waiting>();
        // Takes a share of each ailment off a body this client owns.
        private static void TakeFrom(Character c, float share, float life, Taken t) {
            // Fire and poison lose the share of what is left on the body, and it is turned into
            // damage per second over the field's life. With 40 fire left, share 0.5 and life 8, 20
            // is taken and t.Fire gains 2.5 dps.
            var sem = c.GetSEMan();
            var burn = sem.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
            if (burn != null && Ailments.FireLeft(burn) > 0f) {
                long fo = DamagingAilments.MainOwner(c, Subject.Burning, out float most);
                if (most > t.FireMost) { t.FireMost = most; t.FireOwner = fo; }
                // The strongest source is recorded before the share is consumed from the effect.
                float take = Ailments.FireLeft(burn) * share;
                Ailments.Consume(burn, take); t.Fire += take / Mathf.Max(0.5f, life);
            }
            var poison = sem.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            if (poison != null && Ailments.PoisonLeft(poison) > 0f) {
                long po = DamagingAilments.MainOwner(c, Subject.Poisoning, out float pm);
                if (pm > t.PoisonMost) { t.PoisonMost = pm; t.PoisonOwner = po; }
                float take = Ailments.PoisonLeft(poison) * share;
                Ailments.ConsumePoison(poison, take); t.Poison += take / Mathf.Max(0.5f, life);
            }
            var frost = sem.GetStatusEffect(SEMan.s_statusEffectFrost);
            if (frost != null) {
                t.Frost = true;
                // Remaining time is ttl minus GetDuration(); frost keeps (1 − share) of it. ttl
                // 10, duration 4 and share 0.5 leave 6, so ttl becomes 4 + 3 = 7.
                float left = Mathf.Max(0f, frost.m_ttl - frost.GetDuration());
                // Frost and shock are not converted to damage; the field only records that they
                // were present.
                frost.m_ttl = frost.GetDuration() + left * (1f - share);
            }
            var shock = sem.GetStatusEffect(SEMan.s_statusEffectLightning);
            if (shock != null) {
                t.Shock = true;
                if (ShockAilment.Strongest(c, out float power, out _, out long so)
                    && power > t.ShockPower) { t.ShockPower = power; t.ShockOwner = so; }
                float left = Mathf.Max(0f, shock.m_ttl - shock.GetDuration());
                shock.m_ttl = shock.GetDuration() + left * (1f - share);
            }
        }

        // The ground keeps part of each elemental ailment on the hostile bodies in
        // the slam's area and writes it as the planter's field. Bodies owned by
        // another client are asked for theirs over the network.
        private static void Remember(Player p, Vector3 at, float radius) {
            // Share is clamped to 0–1 so that more than an ailment holds is never taken.
            float share = Mathf.Clamp01(Tunables.Of("jotun.memory-share"));
            float life = EffectDuration.Area(Tunables.Of("jotun.memory-seconds"));
            var t = new Taken();
            // Remote bodies grouped by owning peer, so each peer gets a single request.
            var remote = new Dictionary<long, List<ZDOID>>();
            near.Clear();
            AreaReach.InRange(at, radius, near);
            foreach (Character c in near) {
                if (c == null || c.IsPlayer() || c.IsDead() || !HitBuilder.Hostile(p, c)) continue;
                var nv = c.m_nview;
                if (nv == null || !nv.IsValid()) continue;
                // Bodies this client owns are drained at once; only the rest need a request.
                if (nv.IsOwner()) { TakeFrom(c, share, life, t); continue; }
                long owner = nv.GetZDO().GetOwner();
                // A ZDO with owner 0 has no one to ask, and it is skipped.
                if (owner == 0L) continue;
                List<ZDOID> ids;
                if (!remote.TryGetValue(owner, out ids)) remote[owner] = ids = new List<ZDOID>();
                // At most 32 bodies per owner are sent, matching the limit Asked applies on
                // receipt.
                if (ids.Count < 32) ids.Add(c.GetZDOID());
            }
            near.Clear();
            // With no remote bodies, or no routed RPC, the field is planted at once from the local
            // share.
            if (remote.Count == 0 || ZRoutedRpc.instance == null) { Make(p, at, radius, life, t); return; }
            // Handlers are registered before asking, so answers arriving for this client have
            // somewhere to land.
            Register();
            // Left is the number of distinct owners; Make runs when it reaches zero or when
            // memory-wait runs out.
            var w = new Waiting { Id = ++nextAsk, Left = remote.Count, P = p, At = at, Radius = radius,
                Life = life, T = t, Until = Time.time + Tunables.Of("jotun.memory-wait") };
            waiting.Add(w);
            // At most 16 requests wait at once; the oldest is planted with what it has gathered so
            // far.
            if (waiting.Count > 16) {
                var old = waiting[0]; waiting.RemoveAt(0);
                Make(old.P, old.At, old.Radius, old.Life, old.T);   // what arrived, rather than nothing
            }
            foreach (var kv in remote) {
                var k = new ZPackage();
                // Field order: id, share, life, planter ZDOID, count, then the ids. Asked reads
                // them in exactly this order.
                k.Write(w.Id); k.Write(share); k.Write(life); k.Write(p.GetZDOID());
                k.Write(kv.Value.Count);
                foreach (var id in kv.Value) k.Write(id);
                RememberAsked++;
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, RpcAsk, k);
            }
        }
        /// <summary>
        /// Turns gathered ailments into up to four ground layers and plants them; with nothing
        /// gathered, no field appears.
        /// </summary>
        private static void Make(Player p, Vector3 at, float radius, float life, Taken t) {
            if (p == null || t == null) return;
            int n = 0;
            // n indexes the shared memory buffer in the order fire, poison, frost, lightning, so
            // only present ailments are passed.
            if (t.Fire > 0f) memory[n++] = new GroundLayer { Type = GroundType.Fire, Dps = t.Fire, AilmentOwner = t.FireOwner };
            if (t.Poison > 0f) memory[n++] = new GroundLayer { Type = GroundType.Poison, Dps = t.Poison, AilmentOwner = t.PoisonOwner };
            if (t.Frost) memory[n++] = new GroundLayer { Type = GroundType.Frost, Control = true };
            if (t.Shock) memory[n++] = new GroundLayer { Type = GroundType.Lightning, Control = true,
                AilmentOwner = t.ShockOwner,
                Effect = t.ShockPower > 0f ? t.ShockPower : Tunables.Of("shock.base") };
            // With no layers there is nothing to plant, and the counter and effect are skipped.
            if (n == 0) return;
            // Field radius is the slam radius times memory-area, at least 1 m; the counter and
            // effect fire only when Legacy returns a field.
            if (GroundEffects.Legacy(p, GroundSource.EarthMemory,
                at, Mathf.Max(1f, radius * Tunables.Of("jotun.memory-area")), life, memory, n) != null) {
                Remembered++; Link.Count("asc.jotun.memory");
                AscFx.Play(AscFx.Kind.Memory, at, at + Vector3.forward, 0f,
                    Mathf.Clamp(radius * Tunables.Of("jotun.memory-area"), 1f, 4f));
            }
        }
        // The owner's side: takes from its bodies and answers with what was taken.
        private static void Asked(long sender, ZPackage k) {
            try {
                // Share and life are clamped again on receipt, life to 0.5–60 s.
                int id = k.ReadInt();
                float share = Mathf.Clamp01(k.ReadSingle());
                float life = Mathf.Clamp(k.ReadSingle(), 0.5f, 60f);
                var planter = k.ReadZDOID();
                // The count is capped at 32 regardless of what the sender wrote.
                int n = Mathf.Min(k.ReadInt(), 32);
                // The planter is looked up on this client to check hostility; if it cannot be
                // found, that check is skipped.
                var who = ZNetScene.instance?.FindInstance(planter)?.GetComponent<Character>();
                var t = new Taken();
                for (int i = 0; i < n; i++) {
                    var c = ZNetScene.instance?.FindInstance(k.ReadZDOID())?.GetComponent<Character>();
                    if (c == null || c.IsDead() || c.IsPlayer()) continue;
                    var nv = c.m_nview;
                    // Only bodies this client owns are drained, since only the owner's change to
                    // their effects holds.
                    if (nv == null || !nv.IsOwner()) continue;
                    // Allegiance is checked in the owner's session as well.
                    if (who != null && !HitBuilder.Hostile(who, c)) continue;
                    TakeFrom(c, share, life, t); RememberRemoteTaken++;
                }
                // The reply echoes the request id and carries what was taken; an empty Taken is
                // still sent so the asker can count the answer.
                var m = new ZPackage(); m.Write(id); t.Write(m);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, m);
            } catch (Exception e) { Guard.Report("земля помнит", e); }
        }
        private static void Answered(long sender, ZPackage k) {
            try {
                int id = k.ReadInt();
                var t = Taken.Read(k);
                // A missing id means the request has already been planted by timeout or by the
                // 16-entry limit, and the answer is dropped.
                var w = waiting.Find(x => x.Id == id);
                if (w == null) return;   // the window has closed on it
                RememberAnswered++;
                w.T.Merge(t);
                // The field is planted only after the last owner answers.
                if (--w.Left > 0) return;
                waiting.Remove(w);
                Make(w.P, w.At, w.Radius, w.Life, w.T);
            } catch (Exception e) { Guard.Report("земля помнит", e); }
        }
        /// <summary>
        /// Registers the two handlers once per ZRoutedRpc instance; a new instance triggers a fresh
        /// registration.
        /// </summary>
        private static void Register() {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, Asked);
            ZRoutedRpc.instance.Register<ZPackage>(RpcAnswer, Answered);
            registered = ZRoutedRpc.instance;
        }
        private static ZRoutedRpc registered;

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class NetUp { private static bool Prepare() { return true; }
            /// <summary>
            /// A new ZNet may bring a new routed RPC, so the stored instance is cleared to force
            /// registration again.
            /// </summary>
            private static void Postfix() { registered = null; Register(); } }
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class NetSpawn { private static bool Prepare() { return true; }
            /// <summary>
            /// Spawning registers too, in case the RPC instance appeared after ZNet.Awake.
            /// </summary>
            private static void Postfix() { Register(); } }

        // Asks that went unanswered in time are settled with what did arrive.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class RememberWait {
            private static bool Prepare() { return true; }
            private static void Postfix(Player __instance) {
                if (__instance != Player.m_localPlayer || waiting.Count == 0) return;
                // The list is walked backwards so that removing expired entries keeps the
                // remaining indices valid.
                for (int i = waiting.Count - 1; i >= 0; i--) {
                    var w = waiting[i];
                    if (Time.time < w.Until) continue;     // they will not answer; plant what arrived
                    waiting.RemoveAt(i); Make(w.P, w.At, w.Radius, w.Life, w.T);
                }
            }
        }

        // A rooting hit is settled on the owner of the struck body: with a wall
        // behind it, the push is paid as stagger instead.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Pin {
            private static bool Prepare() { return true; }
            private static void Postfix(Character __instance, HitData hit) {
                if (__instance == null || hit == null || __instance.IsPlayer()) return;
                int f = HitFlags.Of(hit);
                // Only hits carrying the 256 flag bit are considered.
                if ((f & 256) == 0) return;
                LastPin = $"flags {f}, push {hit.m_pushForce:0.#}, owner {__instance.m_nview != null && __instance.m_nview.IsOwner()}, dead {__instance.IsDead()}, body at {__instance.transform.position.ToString("F1")}";
                // The pin is settled only on the owning client, for a living body that is actually
                // pushed.
                if (hit.m_pushForce <= 0f || __instance.IsDead()
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                // The direction the blow pushes, or away from the attacker.
                var push = hit.m_dir; push.y = 0f;
                // A hit direction shorter than 0.2 counts as none; the line from the attacker to
                // the body is used instead.
                if (push.sqrMagnitude < 0.04f) {
                    var att = hit.GetAttacker();
                    if (att != null) { push = __instance.transform.position - att.transform.position; push.y = 0f; }
                }
                if (push.sqrMagnitude < 0.0001f) { LastPin += ", no direction"; return; }
                push.Normalize();
                // The mask keeps every layer except the listed ones and the bit with value 4; it
                // is built once and cached.
                if (pinMask == 0) {
                    int climbing = LayerMask.GetMask("character", "character_net", "character_ghost",
                        "character_noenv", "character_trigger", "hitbox", "item", "Water", "WaterVolume",
                        "smoke", "viewblock", "effect", "weapon", "UI");
                    pinMask = ~4 & ~climbing;
                }
                var center = __instance.GetCenterPoint();
                // Search radius is the pin-reach tunable plus the body's own radius, measured from
                // its centre point.
                float reach = Tunables.Of("jotun.pin-reach") + __instance.GetRadius();
                // What the body is pushed to stand against: ahead, and the line from
                // the attacker through it as well.
                var dirs = new List<Vector3> { push };
                var from = hit.GetAttacker();
                if (from != null) {
                    var away = __instance.transform.position - from.transform.position;
                    away.y = 0f;
                    if (away.sqrMagnitude > 0.0001f) dirs.Add(away.normalized);
                }
                Collider best = null;
                Vector3 bestPoint = center, bestDir = push;
                float bestDist = float.MaxValue;
                var trace = PinDiagnostics ? new StringBuilder() : null;
                // Every collider in reach is tested; the nearest one that qualifies becomes the
                // wall.
                foreach (var c in Physics.OverlapSphere(center, reach, pinMask, QueryTriggerInteraction.Ignore)) {
                    if (c == null || !c.enabled || c.transform.IsChildOf(__instance.transform)
                        || c.GetComponentInParent<Character>() != null) continue;
                    // Terrain and heightmap colliders are classed as ground, and ground never
                    // counts as a wall.
                    bool ground = c.GetType().Name == "TerrainCollider"
                        || c.GetComponentInParent<Heightmap>() != null;
                    // The closest point on the wall; a non-convex mesh collider only
                    // answers for its bounds.
                    Vector3 point = c is MeshCollider mc && !mc.convex
                        ? c.ClosestPointOnBounds(center) : c.ClosestPoint(center);
                    var to = point - center;
                    float up = to.y; to.y = 0f;
                    float dist = to.magnitude;
                    // dot is the best match between the direction to the wall and any push
                    // direction; wallDir remembers which direction matched.
                    float dot = -1f;
                    Vector3 wallDir = push;
                    if (dist < 0.05f) dot = 1f;   // the surface is at the body itself
                    else foreach (var d in dirs) {
                        float t = Vector3.Dot(to / dist, d);
                        if (t > dot) { dot = t; wallDir = d; }
                    }
                    // A wall must lie within 60° of a push direction (dot above 0.5), within 1.5 m
                    // of the centre's height, and closer than any earlier candidate.
                    bool taken = !ground && dot > 0.5f
                        && Mathf.Abs(up) < 1.5f          // about the body's own height
                        && dist < bestDist;
                    // The trace is capped at about 600 characters so the diagnostic string stays
                    // bounded.
                    if (trace != null && trace.Length < 600)
                        trace.Append($" {c.name}/{LayerMask.LayerToName(c.gameObject.layer)} {dist:0.00}m dot {dot:0.00}{(ground ? " ground" : "")}{(taken ? " TAKEN;" : ";")}");
                    if (taken) { bestDist = dist; best = c; bestPoint = point; bestDir = wallDir; }
                }
                // The stagger uses whichever direction found the wall, not necessarily the hit's
                // own.
                push = bestDir;   // the one that found the wall
                LastPin += $", origin {center.ToString("F1")}, dirs [{string.Join(" ", dirs.ConvertAll(d => d.ToString("F2")))}], reach {reach:0.0}, wall "
                    + (best != null ? bestDist.ToString("0.00") + " m (" + best.name + ", layer "
                        + LayerMask.LayerToName(best.gameObject.layer) + ")" : "none")
                    + (trace == null ? "" : ", seen:" + trace);
                // With no wall and diagnostics off, the hit is left as the engine applied it.
                if (bestDist == float.MaxValue && !PinDiagnostics) return;
                if (bestDist == float.MaxValue) {
                    // Diagnostics: what solid is near, and the nearest building piece.
                    var solid = Physics.OverlapSphere(center, 3f, pinMask, QueryTriggerInteraction.Ignore);
                    int shown = 0;
                    var sb = new StringBuilder();
                    foreach (var c in solid) {
                        if (c == null || c.transform.IsChildOf(__instance.transform)
                            || c.GetComponentInParent<Character>() != null) continue;
                        // At most four nearby solids are listed.
                        if (shown++ >= 4) break;
                        sb.Append(' ').Append(c.name).Append('/')
                          .Append(LayerMask.LayerToName(c.gameObject.layer))
                          .Append(c.enabled ? "" : "(off)").Append(' ')
                          .Append(Vector3.Distance(c.ClosestPoint(center), center).ToString("0.0"))
                          .Append("m;");
                    }
                    WearNTear wnt = null; float wd = float.MaxValue;
                    // Scans every WearNTear in the scene to report the nearest building piece;
                    // this only runs with diagnostics on.
                    foreach (var w in UnityEngine.Object.FindObjectsByType<WearNTear>(
                        FindObjectsSortMode.None)) {
                        float d = Vector3.Distance(w.transform.position, center);
                        if (d < wd) { wd = d; wnt = w; }
                    }
                    LastPin += ", solid within 3 m:" + (shown == 0 ? " none" : sb.ToString())
                        + ", nearest piece "
                        + (wnt != null ? wnt.name + " at " + wnt.transform.position.ToString("F1")
                            + ", " + wd.ToString("0.0") + " m, colliders "
                            + wnt.GetComponentsInChildren<Collider>().Length : "none");
                    return;
                }
                // The body is not carried into the wall; the push is paid as stagger.
                __instance.m_pushForce = Vector3.zero;
                // The stagger is the full push force times pin-stagger, in the push direction. The
                // body's pending push was cleared just above, so it does not move.
                __instance.AddStaggerDamage(hit.m_pushForce * Tunables.Of("jotun.pin-stagger"), push, hit);
                Pinned++;
                if (AscStats.Is("jotun_heir")) Link.Count("asc.jotun.pin");
                LastPin += ", pinned";
                // The effect sits at the wall's contact point, or at the body's edge when the wall
                // touches the body.
                Vector3 at = bestDist > 0.05f ? bestPoint : center + push * __instance.GetRadius();
                WaveFx.Play(WaveFx.Cue.Ridge, at, -push, 0.8f);
            }
        }
        // Diagnostics only: how the last pin was searched and what it found.
        public static string LastPin = "";

        // While a slam is out: more armour, less stagger and knockback taken.
        [HarmonyPatch]
        private static class Armour {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Patches Player.GetBodyArmor when Player declares it, and falls back to Humanoid's.
            /// </summary>
            private static MethodBase TargetMethod() {
                return AccessTools.Method(typeof(Player), "GetBodyArmor")
                    ?? AccessTools.Method(typeof(Humanoid), "GetBodyArmor");
            }
            [HarmonyPriority(600)]
            private static void Postfix(Humanoid __instance, ref float __result) {
                // Only positive armour on the local player mid-slam is scaled.
                if (__instance != Player.m_localPlayer || __result <= 0f || !Slamming) return;
                var st = S; if (st == null) return;
                // Additive then multiplicative: a 0.3 bonus with a 1.1 multiplier gives 1.3 × 1.1
                // = 1.43 times the armour.
                __result *= Mathf.Max(0f, 1f + st.Get(Stat.ArmorPct, SlamRows))
                            * st.MulOf(Stat.ArmorPct, SlamRows);
            }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
        [HarmonyPriority(600)]
        private static class Steady {
            private static bool Prepare() { return true; }
            private static void Prefix(Character __instance, ref float damage) {
                // Stagger damage to the local player is cut while a slam is out.
                if (__instance != Player.m_localPlayer || damage <= 0f || !Slamming) return;
                var st = S; if (st == null) return;
                // Resist is clamped to 0–1. A 0.25 resist leaves 75% of the stagger; 1 or more
                // removes it all.
                damage *= 1f - Mathf.Clamp01(st.Get(Stat.StaggerResistPct, SlamRows));
            }
        }
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) })]
        private static class Rooted {
            private static bool Prepare() { return true; }
            private static void Prefix(Character __instance, ref float pushForce) {
                // Knockback on the local player is cut the same way while a slam is out.
                if (__instance != Player.m_localPlayer || pushForce <= 0f || !Slamming) return;
                var st = S; if (st == null) return;
                // KnockbackTakenPct, clamped to 0–1, is the fraction of push removed. At 0.4, 60%
                // of the push remains.
                pushForce *= 1f - Mathf.Clamp01(st.Get(Stat.KnockbackTakenPct, SlamRows));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Only the local player's spawn clears the shared state.
            /// </summary>
            private static void Postfix(Player __instance) {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit {
            private static bool Prepare() { return true; }
            /// <summary>
            /// Runs before network shutdown so that no leap, fissure or pending request carries
            /// into the next session.
            /// </summary>
            private static void Prefix() { Reset(); }
        }
    }
}
