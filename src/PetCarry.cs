/*
 * Lets a crouching player with the BeastCarry stat pick up a small tamed creature and set it down
 * again, and only one creature can be carried at a time. The Tameable.Interact prefix decides what
 * a press does. For a creature that can be ridden, the decision moves to Player.Update: letting go
 * within HoldToCarry rides it, and holding longer picks it up. Pick saves the creature's AI,
 * rigidbody, sleep and collider state in static fields and switches them off. LateUpdate and the
 * teleport hook keep the creature in front of the player. Release finds ground with a ray and
 * places the creature there, then Drop restores the saved state. Further patches block attacks
 * while carrying, add a hover hint and hand back the saddle of the carried creature.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Присесть + ПКМ по прирученному существу размером с овцу — взять его на руки;
    // присесть + ПКМ — положить. Пока зверь в руках, атака отключена.
    // Если на звере можно ездить, короткое нажатие — седло, удержание — взять на руки.
    public static class PetCarry
    {
        /// <summary>
        /// False when Progress or its Stats is null.
        /// </summary>
        private static bool Has => Progress.Current?.Stats?.Has(Stat.BeastCarry) == true;

        /// <summary>
        /// This field and the next ones hold the one carried creature and the state it had before
        /// Pick. Drop puts that state back and clears the references.
        /// </summary>
        private static Character carried;
        private static BaseAI brain;
        private static bool brainWas;
        private static Rigidbody body;
        private static bool kinematicWas;
        private static bool gravityWas;
        private static bool sleepWas;
        // Нажатие по зверю с седлом: ждём, отпустят кнопку или будут держать.
        private static Tameable deciding;
        /// <summary>
        /// The Time.time when the press on a creature with a saddle began.
        /// </summary>
        private static float decideFrom;
        /// <summary>
        /// Serves as the hold threshold in seconds and also as extra forward distance when the
        /// creature is held in front of the player.
        /// </summary>
        private const float HoldToCarry = 0.35f;
        /// <summary>
        /// Zero means the mask is not built yet. Release builds it on first use.
        /// </summary>
        private static int solidMask;
        /// <summary>
        /// Each collider of the carried creature, with the enabled state it had before Pick.
        /// </summary>
        private static readonly List<(Collider, bool)> colliders = new List<(Collider, bool)>();

        public static bool Carrying => carried != null;

        /// <summary>
        /// Requires a valid network view and a live tamed creature that nobody is riding and that
        /// passes the size test.
        /// </summary>
        private static bool CanCarry(Tameable t) =>
            t != null && t.m_nview != null && t.m_nview.IsValid()
            && t.m_character != null && t.IsTamed() && !t.m_character.IsDead() && !t.HaveRider()
            && Small(t.m_character);

        // Размер — высота или поперечник капсульного коллайдера с учётом масштаба.
        private static bool Small(Character c)
        {
            var cap = c.GetComponent<CapsuleCollider>();
            // A creature without a capsule collider can never be carried.
            if (cap == null) return false;
            var s = c.transform.lossyScale;
            float scale = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            // The larger of the height and the diameter is scaled by the largest axis. For
            // example, height 1.2, radius 0.4 and scale 1.5 give 1.8. The 0.001 allows a size
            // exactly equal to the limit to pass despite float rounding.
            return Mathf.Max(cap.height, cap.radius * 2f) * scale <= Tunables.Of("beastcarry.size") + 0.001f;
        }

        private static bool Pick(Player p, Tameable t)
        {
            var c = t.m_character;
            CraftSaddle.Cancel();
            c.m_nview.ClaimOwnership();  // свой ZDO — позицию пишем сами
            carried = c;
            brain  = c.GetComponent<BaseAI>();
            // The enabled state is recorded first so that Drop restores it exactly, including AI
            // that was already off.
            brainWas = brain != null && brain.enabled;
            if (brain != null) brain.enabled = false;

            body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                kinematicWas = body.isKinematic;
                gravityWas   = body.useGravity;
                body.isKinematic = true;     // физика не двигает зверя в руках
                body.useGravity  = false;
            }

            sleepWas = c.m_disableWhileSleeping;
            // Turned off while the creature is carried and restored in Drop.
            c.m_disableWhileSleeping = false;

            colliders.Clear();
            // Inactive children are included too, and each collider gets back its own state later.
            foreach (var col in c.GetComponentsInChildren<Collider>(true))
            {
                colliders.Add((col, col.enabled));
                col.enabled = false;
            }

            if (t.m_petEffect != null)
                t.m_petEffect.Create(c.transform.position, c.transform.rotation);
            // The creature is moved into the player's hands in the same frame it is picked up.
            Follow(p);
            p.Message(MessageHud.MessageType.Center,
                string.Format(L.Id("ui.pet.carrying", "You carry {0} · crouch + {1} to set it down"),
                    c.GetHoverName(), Localization.instance.Localize("$KEY_Use")));
            return true;
        }

        private static bool Release(Player p)
        {
            var c = carried;
            if (c == null) return false;

            // Перед игроком: луч вниз, чтобы положить на пол или на полку.
            var at = p.transform.position + p.transform.forward * (1f + Radius(c));
            if (solidMask == 0) solidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            // The ray starts 1.5 m above the point and is 4 m long, so it finds surfaces from 1.5
            // m above to 2.5 m below it.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, solidMask))
                at.y = hit.point.y;
            else
                at.y = p.transform.position.y; // опоры нет — на уровне ног

            // Place runs before Drop while body is still set, so the rigidbody is moved too. Drop
            // then restores physics with zero velocity.
            Place(c, at, p.transform.rotation);
            Drop();
            p.Message(MessageHud.MessageType.TopLeft,
                string.Format(L.Id("ui.pet.released", "You set down {0}"), c.GetHoverName()));
            return true;
        }

        private static void Drop()
        {
            // Also used when the creature or the player dies. It restores state but does not move
            // the creature.
            if (carried != null) carried.m_disableWhileSleeping = sleepWas;
            if (brain != null) brain.enabled = brainWas;
            if (body != null)
            {
                body.isKinematic = kinematicWas;
                body.useGravity  = gravityWas;
                body.linearVelocity  = Vector3.zero;
            }
            foreach (var (col, was) in colliders)
                if (col != null) col.enabled = was;
            colliders.Clear();
            carried = null; brain = null; body = null;
        }

        private static float Radius(Character c)
        {
            var cap = c.GetComponent<CapsuleCollider>();
            if (cap == null) return 0.5f;
            // Only the x scale is used here. Without a capsule the radius falls back to 0.5.
            return cap.radius * c.transform.lossyScale.x;
        }

        // Позиция зверя пишется и в его ZDO, иначе синхронизация вернёт его на старое место.
        private static void Place(Character c, Vector3 at, Quaternion rot)
        {
            c.transform.SetPositionAndRotation(at, rot);
            if (body != null)
            {
                body.position = at; body.rotation = rot;
            }
            c.m_nview.GetZDO()?.SetPosition(at);
        }

        private static void Follow(Player p)
        {
            var c = carried;
            if (c == null) return;
            // Carrying detaches the player from any seat or saddle, and this happens on every
            // frame it runs.
            if (p.IsAttached() || p.IsRiding()) p.AttachStop();
            float r = HoldToCarry + Radius(c);
            // For example, a radius of 0.4 puts the creature 0.75 m ahead and 0.9 m up.
            Vector3 at = p.transform.position + p.transform.forward * r + Vector3.up * 0.9f;
            Place(c, at, p.transform.rotation);
        }

        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static class Tame_Interact
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                var p = user as Player;
                // Only a crouching local player's primary use is handled here. Anything else goes
                // to the original Interact.
                if (alt || p == null || p != Player.m_localPlayer || !p.IsCrouching()) return true;
                // While riding or attached, the press is swallowed and reported as not handled.
                if (p.IsRiding() || p.IsAttached())
                {
                    __result = false;
                    return false;
                }
                if (hold)
                {
                    // Repeated hold calls are swallowed while carrying or deciding, so they cannot
                    // set off the original interaction.
                    if (Carrying || deciding != null)
                    {
                        __result = true;
                        return false;
                    }
                    return true;
                }
                if (Carrying)
                {
                    // A tap releases the carried creature, whichever tameable is under the cursor.
                    __result = Release(p);
                    return false;
                }
                if (!Has || !CanCarry(__instance)) return true;
                // A creature that can be ridden is not picked up yet. Player_Update decides once
                // the button is let go or the hold passes the threshold.
                if (CraftSaddle.CanRide(__instance))
                {
                    deciding = __instance;
                    decideFrom = Time.time;
                    __result = true;
                    return false;
                }
                __result = Pick(p, __instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (deciding != null)
                {
                    var t = deciding;
                    bool held = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
                    // If the creature's view is gone, the pending choice is dropped without riding
                    // or picking up.
                    if (t == null || t.m_nview == null || !t.m_nview.IsValid())
                    {
                        deciding = null;
                        return;
                    }
                    if (!held)
                    {
                        deciding = null;
                        CraftSaddle.Ride(t);
                        return;
                    }
                    // The creature is checked again because it may have changed, or the player may
                    // have been attached, during the hold.
                    if (Time.time - decideFrom >= HoldToCarry)
                    {
                        deciding = null;
                        if (CanCarry(t) && !__instance.IsRiding() && !__instance.IsAttached())
                            Pick(__instance, t);
                    }
                    return;
                }
                if (!Carrying) return;
                // The creature is released where it last was if it or the player dies, or if its
                // network view becomes invalid.
                if (carried == null || carried.IsDead() || carried.m_nview == null
                    || !carried.m_nview.IsValid() || __instance.IsDead())
                {
                    Drop();
                    return;
                }
                // The Interact prefix only runs when a tameable is hovered. This covers crouch
                // plus use with nothing under the cursor.
                if (__instance.TakeInput() && __instance.IsCrouching() && ZInput.GetButtonDown("Use")
                    && __instance.GetHoverObject() == null)
                    Release(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "LateUpdate")]
        private static class Player_LateUpdate
        {
            private static void Postfix(Player __instance)
            {
                // Done in LateUpdate so that the creature is placed after the player has moved
                // this frame.
                if (__instance == Player.m_localPlayer && Carrying)
                    Follow(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        private static class Player_Teleport
        {
            private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || !Carrying) return;
                // Puts the creature at the same offset in front of the player, taken from the
                // teleport target and its rotation.
                Place(carried, pos + rot * Vector3.forward * (HoldToCarry + Radius(carried)) + Vector3.up * 0.9f, rot);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class NoAttack
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // The local player cannot start an attack while carrying, and the call reports
                // failure.
                if (__instance != Player.m_localPlayer || !Carrying) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class Tame_Hover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // The hint is added only to non-empty hover text, and only while nothing is
                // carried and this creature could be picked up.
                if (string.IsNullOrEmpty(__result) || !Has || Carrying || !CanCarry(__instance)) return;
                string keys = CraftSaddle.CanRide(__instance)
                    ? "$KEY_Crouch + " + L.Id("ui.pet.hold", "hold") + " $KEY_Use"
                    : "$KEY_Crouch + $KEY_Use";
                __result = __result + Localization.instance.Localize("\n[<color=yellow><b>" + keys + "</b></color>] ")
                    + L.Id("ui.pet.pick-up", "Pick up");
            }
        }

        // Седло зверя в руках не берём: управление сразу отдаётся обратно.
        [HarmonyPatch(typeof(Sadle), "RPC_RequestRespons")]
        private static class Saddle_Answer
        {
            private static bool Prefix(Sadle __instance, bool granted)
            {
                if (!granted || !Carrying || __instance == null) return true;
                // Only the saddle of the carried creature is affected. Requests for any other
                // saddle go through as usual.
                if (__instance.GetComponentInParent<Character>() != carried) return true;
                var p = Player.m_localPlayer;
                if (p != null)
                    __instance.m_nview?.InvokeRPC("ReleaseControl", p.GetPlayerID());
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                // The references are dropped without restoring anything, so a new scene starts
                // with nothing carried.
                colliders.Clear();
                carried = null;
                brain = null;
                body = null;
            }
        }
    }
}
