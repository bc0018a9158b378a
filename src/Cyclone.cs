/*
 * Turns a weapon's primary attack into a held spin built from the atgeir's round attack. Provider
 * makes the attack. On each physics tick, Run decides whether the local player still holds it,
 * charges stamina and publishes the state in the player's network data, while Legs and Stick steer
 * the walk and two more patches remove root motion and hit freeze. Turn adjusts every trigger of
 * the spin. CycloneLoop, on every player, reads the published flag to loop the clip window and
 * turn the model.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// A held whirl in place of a weapon's primary attack.
    ///
    /// The whirl is the atgeir's round attack, cloned with the weapon's own costs and hitting all
    /// around at the node's radius. While it is held the wielder walks along a heading that turns
    /// towards the aim, pays a share of the attack's stamina each second, and the round of the
    /// clip is looped by a component on the wielder.
    /// </summary>
    public static class Cyclone
    {
        public static int Turns;       // swings that carried a whirl, for the test fixture
        public static float LastRadius; // the reach of the last whirl, for the test fixture

        internal const string Key = "pt.cyclone";

        // The atgeir's round clip and the window of it a loop paces.
        internal static readonly int AnimHash = Animator.StringToHash("atgeir_secondary");
        internal const string Animation = "atgeir_secondary";
        /// <summary>
        /// These are normalized clip times, and AnimFactor, InLoop and CycloneLoop all share this
        /// window, which is 0.215 of the clip long.
        /// </summary>
        internal const float LoopFrom = 0.44f, LoopTo = 0.655f;
        internal const float Deficit = 34.2f; // degrees the model's turn is eased by over a round

        internal static bool Applies(ItemDrop.ItemData w, StatSet s)
        {
            var sh = w?.m_shared;
            if (s == null || sh == null) return false;
            // One- and two-handed weapons, and left-hand two-handers that are staves; the whirl
            // comes from the Cyclone stat on the weapon's kind.
            if (sh.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon && sh.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon && !(sh.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft && StaffMelee.IsStaff(w))) return false;

            // The stat is read for the subject of the weapon's kind, and any value above zero
            // switches the spin on.
            return s.Get(Stat.Cyclone, Subjects.Of(Subjects.OfKind(WeaponAffixes.For(w).Kind)).Slotted()) > 0;
        }

        // The atgeir's secondary attack, from the first atgeir whose secondary plays the round clip.
        static Attack Spin()
        {
            // Returns null before the item database exists, in which case Make returns null and no
            // spin is made.
            var db = ObjectDB.instance;
            if (db == null) return null;
            foreach (var prefab in new[] { "AtgeirBronze", "AtgeirIron", "AtgeirBlackmetal" })
            {
                var a = db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
                // The three prefabs are tried in order. One is taken only if its secondary still
                // plays the round clip, because the loop window depends on that clip.
                if (a != null && a.m_attackAnimation == Animation) return a;
            }
            return null;
        }

        /// <summary>
        /// An attack counts as the spin only when AltAttacks records this Provider as its maker, so
        /// the atgeir's own secondary never matches.
        /// </summary>
        public static bool Is(Attack a) => a != null && AltAttacks.MadeBy(a) == Provider;

        /// <summary>
        /// Only Run sets this, for the local player. Other players' spins are seen through the
        /// network flag instead.
        /// </summary>
        public static bool Spinning { get; private set; }  // this wielder, right now

        static StatSet S => Progress.Current?.Stats;

        // While the whirl is held it costs a share of the attack's stamina each second.
        static void Run(Player me, float dt)
        {
            var atk = me.m_currentAttack;
            // Holding ends on release, on death or stagger, or once the current attack is no
            // longer the spin.
            var hold = Is(atk) && me.InAttack() && !me.IsDead() && !me.IsStaggering() && (me.m_attackHold || TestHold);

            if (hold)
            {
                // An empty bar ends the whirl like a released button.
                float owed = atk.GetAttackStamina() * StaminaShare * dt;
                // Each tick costs attack stamina × StaminaShare × dt: with 20 stamina, a share of
                // 0.5 and a 0.02 s tick, that is 0.2. When the bar cannot pay, the spin ends on
                // this tick and nothing is taken.
                if (owed > 0f && !me.HaveStamina(owed)) { hold = false; Hud.instance?.StaminaBarEmptyFlash(); }
                else if (owed > 0f) me.UseStamina(owed);
            }

            // Only a change of state goes further, so the network flag is written once per start
            // or stop rather than every tick.
            if (hold == Spinning) return;
            Spinning = hold;

            // The loop runs on everyone else's screen too, so the flag goes out with the player.
            if (me.m_nview != null && me.m_nview.IsValid()) me.m_nview.GetZDO().Set(Key, hold);
        }

        static Vector3 Aim(Player p)
        {
            var d = p.GetLookDir(); d.y = 0f;
            // The look direction is flattened to the ground. When it has almost no horizontal
            // length (squared length 1e-4 or less), the body's forward direction is used instead.
            return d.sqrMagnitude > 1e-4f ? d.normalized : p.transform.forward;
        }

        // The heading the wielder walks while spinning: the aim where the spin opened, then
        // turned towards the aim at TurnRate.
        static Vector3 dir;
        /// <summary>
        /// Legs sets this on the first spinning tick and clears it when the spin ends. While it is
        /// false, Walking reports zero.
        /// </summary>
        static bool moving;

        public static Vector3 Walking => moving ? dir : Vector3.zero;

        // In the round clip, past where the loop starts.
        internal static bool InLoop(Animator an)
        {
            if (an == null || an.IsInTransition(0)) return false;
            var st = an.GetCurrentAnimatorStateInfo(0);
            // Anything past LoopFrom counts, including time beyond LoopTo before CycloneLoop sends
            // the clip back.
            return st.shortNameHash == AnimHash && st.normalizedTime >= LoopFrom;
        }

        // The speed of the whirl's clip: sped up inside the looped window, plain elsewhere in it.
        public static float AnimFactor(Player p, Attack a, float factor)
        {
            // For any other attack the given factor passes through. For the spin, a transition,
            // another state or a time outside the window plays at 1 and drops the factor, and
            // inside the window the factor is multiplied by SpeedMore.
            if (!Is(a) || p == null || p.m_animator == null) return factor;
            var an = p.m_animator;
            if (an.IsInTransition(0)) return 1f;
            var st = an.GetCurrentAnimatorStateInfo(0);
            if (st.shortNameHash != AnimHash) return 1f;
            var t = st.normalizedTime;
            return t >= LoopFrom && t < LoopTo ? factor * SpeedMore : 1f;
        }

        /// <summary>
        /// These are tunables read by name. Make copies Radius and MoveMore into the attack it
        /// builds, and Turn and Legs set them again on each trigger and each tick.
        /// </summary>
        public static float Radius => Tunables.Of("cyclone.radius");
        public static float SpeedMore => Tunables.Of("cyclone.speed");
        public static float MoveMore => Tunables.Of("cyclone.move");
        public static float StaminaShare => Tunables.Of("cyclone.stamina");
        public static float TurnRate => Tunables.Of("cyclone.turn");

        // A test rig holds the whirl open in place of the button.
        public static bool TestHold;

        // The whirl as the weapon's primary, made from the atgeir's round attack with the
        // weapon's own costs.
        public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider
        {
            Id = "cyclone", Primary = true, Melee = true, Driver = Stat.Cyclone, Channel = true,
            Applies = (it, s) => Applies(it, s) && AltAttacks.OwnPrimary(it.m_shared) != null,
            Make = (it, own) =>
            {
                // Works on the clone c and keeps only the stamina and eitr costs from the weapon's
                // own primary. Health costs go to zero and damage is not scaled.
                var atk = Spin();
                if (atk == null || own == null) return null;
                var c = atk.Clone();
                c.m_attackStamina = own.m_attackStamina;
                c.m_attackEitr = own.m_attackEitr;
                c.m_attackHealth = 0f;
                c.m_attackHealthPercentage = 0f;
                c.m_damageMultiplier = 1f;
                c.m_attackType = Attack.AttackType.Horizontal;
                // A horizontal sweep of 360 degrees at Radius is what lets one trigger hit
                // everything around the wielder.
                c.m_attackAngle = 360f;
                c.m_attackRange = Radius;
                // One sweep all around, no chain behind it.
                c.m_attackChainLevels = 0;
                // Looping is left to CycloneLoop, which replays the clip window for as long as the
                // flag is set.
                c.m_loopingAttack = false;
                c.m_speedFactor = MoveMore;
                c.m_speedFactorRotation = 1f;
                // The atgeir's projectile, spawns, item use, reload and self-harm are cleared, so
                // the spin does only its sweep.
                c.m_attackProjectile = null;
                c.m_spawnOnTrigger = null;
                c.m_consumeItem = false;
                c.m_requiresReload = false;
                c.m_attackKillsSelf = false;
                c.m_selfDamage = 0;
                return c;
            },
            Name = () => L.Id("stat.Cyclone.ability", "Cyclone")
        };

        // Holding is decided every physics tick for the local player.
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                // Only the local player's spin is decided here. Exceptions go to Guard instead of
                // escaping FixedUpdate, and Legs' prefix sees the result on the next tick.
                if (__instance != Player.m_localPlayer) return;
                try { Run(__instance, Time.fixedDeltaTime); } catch (System.Exception e) { Guard.Report("cyclone", e); }
            }
        }

        // Each trigger of the whirl hits at the node's radius and reads to the gems as an area
        // and channelled hit. The weapon's own trigger effect is muted for it.
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Turn
        {
            [System.ThreadStatic] static ItemDrop.ItemData.SharedData mutedOf;
            [System.ThreadStatic] static EffectList muted;
            static readonly EffectList Silent = new EffectList();

            /// <summary>
            /// High priority puts this prefix ahead of other prefixes on OnAttackTrigger, so they
            /// already see the widened range and the pushed hit tags.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static void Prefix(Attack __instance, out HitTag? __state)
            {
                __state = null;
                if (__instance.m_character != Player.m_localPlayer || !Is(__instance)) return;

                // The range is set again on each trigger, so a changed Radius reaches a spin that
                // is already under way.
                __instance.m_attackRange = Radius;
                // The reach reported is the radius, lifted by what lifts an area blast.
                LastRadius = Radius * Blasts.AreaFactor(S, Blasts.SwingScope(WeaponAffixes.For(__instance), false, false));
                // The pushed tag is kept in __state, so the finalizer pops exactly what was
                // pushed.
                __state = HitContext.Push(HitTag.Area | HitTag.Channelled);
                Turns++;

                WaveFx.Play(WaveFx.Cue.Whirl, __instance.m_character.GetCenterPoint(), Vector3.up);

                var sh = __instance.m_weapon?.m_shared;
                // For this trigger only, the weapon's trigger effect is swapped for an empty list,
                // and the real one is held in the thread-static fields until the finalizer runs.
                if (sh != null) { mutedOf = sh; muted = sh.m_triggerEffect; sh.m_triggerEffect = Silent; }
            }

            /// <summary>
            /// A Harmony finalizer runs even when the original or a prefix threw, so the effect is
            /// restored and the tag popped in every case. Returning __exception unchanged lets any
            /// error still propagate.
            /// </summary>
            static System.Exception Finalizer(System.Exception __exception, HitTag? __state)
            {
                if (mutedOf != null) { mutedOf.m_triggerEffect = muted; mutedOf = null; muted = null; }
                if (__state.HasValue) HitContext.Pop(__state.Value);
                return __exception;
            }
        }

        // While spinning, the wielder walks along the heading at the whirl's move factor and
        // does not run.
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        static class Legs
        {
            /// <summary>
            /// As a prefix, this runs before the tick's own movement reads m_moveDir.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (!Spinning)
                {
                    moving = false; // let go: the next swing heads where it is aimed
                    return;
                }

                var atk = __instance.m_currentAttack;
                if (atk != null) { atk.m_speedFactor = MoveMore; atk.m_speedFactorRotation = 1f; }

                // The first spinning tick takes the aim outright. Later ticks turn at most
                // TurnRate degrees per second: at 90 degrees per second over a 0.02 s tick, that
                // is 1.8 degrees.
                if (!moving) { dir = Aim(__instance); moving = true; }
                else dir = Vector3.RotateTowards(dir, Aim(__instance), TurnRate * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
                // Keeps the heading a level unit vector.
                dir.y = 0f; dir.Normalize();

                __instance.m_moveDir = dir;
                __instance.m_run = false;
            }
        }

        // The controls write the move direction anew; the heading is put back after them.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static class Stick
        {
            static void Postfix(Player __instance)
            {
                // The heading is restored only once Legs has one, which is when moving is set.
                if (__instance != Player.m_localPlayer || !Spinning || !moving) return;
                __instance.m_moveDir = dir;
                __instance.m_run = false;
            }
        }

        // The clip's root motion would carry the spinning wielder along; only falling is kept.
        [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
        static class NoRootMotion
        {
            static void Prefix(Character __instance, ref Vector3 vel)
            {
                // Horizontal and upward motion are dropped, but a downward y is kept so the
                // wielder still falls.
                if (Spinning && __instance == Player.m_localPlayer)
                    vel = new Vector3(0f, Mathf.Min(0f, vel.y), 0f);
            }
        }

        // No hit freeze on the spinning wielder.
        [HarmonyPatch(typeof(Character), nameof(Character.FreezeFrame))]
        static class NoHitStop
        {
            /// <summary>
            /// Returning false skips FreezeFrame, and does so only for the local player while
            /// spinning.
            /// </summary>
            static bool Prefix(Character __instance) => !Spinning || __instance != Player.m_localPlayer;
        }
    }

    // On every player: while the player's spin flag is set, loops the round window of the clip
    // and turns the model so its turn counts from where the spin opened; once the spin is over,
    // the model turns back.
    public sealed class CycloneLoop : MonoBehaviour
    {
        // MeleeWeaponTrail keeps its trail in private fields, reached by reflection.
        static readonly System.Reflection.FieldInfo trailPoints = AccessTools.Field(typeof(MeleeWeaponTrail), "m_points");
        static readonly System.Reflection.FieldInfo trailSmooth = AccessTools.Field(typeof(MeleeWeaponTrail), "m_smoothedPoints");
        static readonly System.Reflection.FieldInfo trailMesh = AccessTools.Field(typeof(MeleeWeaponTrail), "m_trailMesh");
        static readonly System.Reflection.FieldInfo trailLast = AccessTools.Field(typeof(MeleeWeaponTrail), "m_lastPosition");
        static readonly System.Reflection.FieldInfo trailTip = AccessTools.Field(typeof(MeleeWeaponTrail), "_tip");

        // Clears the weapon trails, so the jump back in the clip draws no stripe across.
        static void CutTrails(Player p)
        {
            // AccessTools.Field yields null for a missing field, and the null-conditional calls
            // then do nothing. The last position is set to the tip, or to the trail's own
            // transform, so the next segment starts where the blade is now.
            foreach (var t in p.GetComponentsInChildren<MeleeWeaponTrail>())
            {
                (trailPoints?.GetValue(t) as System.Collections.IList)?.Clear();
                (trailSmooth?.GetValue(t) as System.Collections.IList)?.Clear();
                (trailMesh?.GetValue(t) as Mesh)?.Clear();
                var tip = trailTip?.GetValue(t) as Transform;
                trailLast?.SetValue(t, tip != null ? tip.position : t.transform.position);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        static class Add
        {
            static void Postfix(Player __instance)
            {
                // Added once per player object on Awake, for local and remote players alike, so
                // every client loops the clip for every player it sees.
                if (__instance.GetComponent<CycloneLoop>() == null)
                    __instance.gameObject.AddComponent<CycloneLoop>().p = __instance;
            }
        }

        Player p;
        // The degrees the model's turn is eased by over the round.
        float extra;
        public float Extra => extra;

        /// <summary>
        /// The model's turn away from the body around the vertical axis, in degrees. It eases back
        /// to zero after the spin.
        /// </summary>
        float offset;
        float yaw0;  // where the spin opened, to count the turn from
        /// <summary>
        /// turned records that localRotation was changed, so it is reset to identity exactly once.
        /// was holds last frame's flag so the start of a spin can be caught.
        /// </summary>
        bool turned, was;

        // Rounds looped, for the test fixture.
        public static int Loops;

        /// <summary>
        /// Runs in LateUpdate, after the animator has updated for the frame, so the state read and
        /// the rotation written here belong to the same frame.
        /// </summary>
        void LateUpdate()
        {
            if (p == null || p.m_nview == null || !p.m_nview.IsValid()) return;
            var an = p.m_animator;
            if (an == null) return;

            // Read from the player's network data, which Run writes on the owning client, so
            // remote copies of a player loop too.
            bool spin = p.m_nview.GetZDO().GetBool(Cyclone.Key, false);
            var st = an.GetCurrentAnimatorStateInfo(0);
            // round is false during a transition or in another state. Then, or once the flag
            // clears, the easing falls by Deficit / 0.2 per second and is gone within 0.2 s.
            bool round = !an.IsInTransition(0) && st.shortNameHash == Cyclone.AnimHash;

            // Held past the end of the window, the clip goes back into it by as much as it ran
            // over; inside the window the easing grows with the clip.
            if (spin && round)
            {
                var at = st.normalizedTime;
                // At 0.70 the overrun is 0.045, which Repeat keeps inside the 0.215 window, so the
                // clip restarts at 0.485 with trails cut first and the easing held at full
                // Deficit. Inside the window the easing grows linearly: at 0.5475 it is 17.1
                // degrees.
                if (at >= Cyclone.LoopTo)
                {
                    var span = Cyclone.LoopTo - Cyclone.LoopFrom;
                    float within = Mathf.Repeat(at - Cyclone.LoopTo, span);
                    CutTrails(p);
                    an.Play(Cyclone.AnimHash, 0, Cyclone.LoopFrom + within);
                    Loops++;
                    extra = Cyclone.Deficit;
                }
                else if (at >= Cyclone.LoopFrom)
                    extra = Cyclone.Deficit * (at - Cyclone.LoopFrom) / (Cyclone.LoopTo - Cyclone.LoopFrom);
            }
            else if (extra != 0f)
                extra = Mathf.MoveTowards(extra, 0f, Cyclone.Deficit * Time.deltaTime / 0.2f);

            float yaw = p.transform.eulerAngles.y;
            // yaw0 is the body's yaw on the frame the flag turns on.
            if (spin && !was) yaw0 = yaw;
            was = spin;

            // While spinning the model is held at the yaw the spin opened with, less the easing;
            // after it the model turns back to the body.
            if (spin) offset = Mathf.DeltaAngle(yaw, yaw0) - Extra;
            else offset = Mathf.MoveTowardsAngle(offset, 0f, 450f * Time.deltaTime);
            // Example: yaw0 of 10 and a body yaw of 100 give a DeltaAngle of −90, so with 17.1 of
            // easing the model is turned −107.1. After the spin the offset moves to zero at 450
            // degrees per second, and once it is under 0.01 the rotation snaps to identity once
            // and is then left alone.
            if (Mathf.Abs(offset) < 0.01f && !spin) { if (turned) { an.transform.localRotation = Quaternion.identity; turned = false; } return; }

            an.transform.localRotation = Quaternion.AngleAxis(offset, Vector3.up);
            turned = true;
        }
    }
}
