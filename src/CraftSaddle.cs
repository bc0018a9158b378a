/*
 * At ZNetScene.Awake, each tameable prefab that has no saddle and is not in NoSeat gets a hidden
 * Sadle object named Mark. Its settings are copied from the Lox saddle, and its attach point is
 * placed on a spine bone or above the collider capsule. For these saddles, Tameable.SetSaddle only
 * toggles the object on and off. With the AnySaddle stat, crouch plus use on a tamed beast calls
 * Ride. Ride requests the saddle over RPC when needed and sets pending; a Player.Update postfix
 * then mounts once the saddle becomes active, waiting at most 3 seconds. While the player rides
 * such a saddle, attack input is redirected into Order, which sends StrikeRpc. The handler for
 * StrikeRpc is registered at Character.Awake and runs Strike where the beast is owned.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    // "Седло на всех" — приручённые звери получают невидимое седло по образцу седла локса.
    // Присесть и "использовать" — сесть верхом; атака седока приказывает зверю ударить.
    public static class CraftSaddle
    {
        private static StatSet S
        {
            get
            {
                return Progress.Current?.Stats;
            }
        }

        private static bool Has(Stat s)
        {
            return S?.Has(s) ?? false;
        }

        /// <summary>
        /// Returns true when a saddle was added or its seat moved. It returns false without a Lox
        /// saddle template, or when the object lacks Tameable, MonsterAI or Character, or is a
        /// boss, or already has a saddle of its own.
        /// </summary>
        internal static bool Give(ZNetScene scene, GameObject go, float up, float back)
        {
            Tameable src = (scene?.GetPrefab("Lox"))?.GetComponent<Tameable>();
            Sadle seat = src?.m_saddle;
            Tameable tam = (go != null) ? go.GetComponent<Tameable>() : null;
            if (seat == null || tam == null || go.GetComponent<MonsterAI>() == null)
                return false;
            Character ch = go.GetComponent<Character>();
            if (ch == null || ch.IsBoss())
                return false;
            // Седло уже наше — только переставить точку сиденья.
            if (Ours(tam))
            {
                // Moving the seat creates a new attach object, so the old one is destroyed. The
                // true flag allows destruction on objects that belong to assets, such as the
                // prefabs Scene_Awake passes in.
                Transform stale = tam.m_saddle.m_attachPoint;
                tam.m_saddle.m_attachPoint = Seat(go, tam.m_saddle.transform, up, back);
                if (stale != null && stale != tam.m_saddle.m_attachPoint)
                    Object.DestroyImmediate(stale.gameObject, true);
                return true;
            }
            if (tam.m_saddle != null)
                return false;
            GameObject sadleGo = new GameObject(Mark);
            // The object is created inactive, so the saddle stays off until Tameable_SetSaddle
            // switches it on.
            sadleGo.SetActive(false);
            sadleGo.transform.SetParent(go.transform, false);
            Sadle s = sadleGo.AddComponent<Sadle>();
            // Only these fields are copied from the Lox saddle; any other Sadle field keeps its
            // default.
            s.m_hoverText = seat.m_hoverText;
            s.m_maxUseRange = seat.m_maxUseRange;
            s.m_detachOffset = seat.m_detachOffset;
            s.m_attachAnimation = seat.m_attachAnimation;
            s.m_maxStamina = seat.m_maxStamina;
            s.m_runStaminaDrain = seat.m_runStaminaDrain;
            s.m_swimStaminaDrain = seat.m_swimStaminaDrain;
            s.m_staminaRegen = seat.m_staminaRegen;
            s.m_staminaRegenHungry = seat.m_staminaRegenHungry;
            s.m_drownEffects = seat.m_drownEffects;
            s.m_mountIcon = seat.m_mountIcon;
            s.m_attachPoint = Seat(go, sadleGo.transform, up, back);
            tam.m_saddle = s;
            // There is no saddle item behind this seat, so nothing should drop on death.
            tam.m_dropSaddleOnDeath = false;
            return true;
        }

        // Убрать своё седло вместе с точкой сиденья.
        internal static void Take(GameObject go)
        {
            // Only a saddle carrying the Mark name is removed. A seat parented to the spine bone
            // is not under the saddle, so it is destroyed separately; a seat under the saddle goes
            // with it.
            Tameable tam = (go != null) ? go.GetComponent<Tameable>() : null;
            if (!Ours(tam))
                return;
            Sadle s = tam.m_saddle;
            tam.m_saddle = null;
            if (s.m_attachPoint != null && !s.m_attachPoint.IsChildOf(s.transform))
                Object.DestroyImmediate(s.m_attachPoint.gameObject, true);
            Object.DestroyImmediate(s.gameObject, true);
        }

        // Нормализация имён костей: "Spine 1", "Spine_1", "spine.01" → "spine1".
        private static string Norm(string n)
        {
            // Example: "Spine_01" keeps only letters and digits to give "spine01", then the regex
            // splits it into "spine" and "1", giving "spine1". A name such as "spine1a" does not
            // match and is returned as "spine1a".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string lower = n.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
            }
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(sb.ToString(), "^([a-z]+)0*([0-9]*)$");
            return m.Success ? (m.Groups[1].Value + m.Groups[2].Value) : sb.ToString();
        }

        // Кость спины: Spine1, иначе Spine2, иначе Spine.
        // Зверь без спины сидит на капсуле.
        private static Transform SpineBone(Transform root)
        {
            Transform s1 = null;
            Transform s2 = null;
            Transform s3 = null;
            // Inactive children are included. The first "spine1" found ends the search; for
            // "spine2" and "spine" only the first one in traversal order is kept.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = Norm(t.name);
                if (n == "spine1")
                {
                    s1 = t;
                    break;
                }
                if (n == "spine2" && s2 == null)
                    s2 = t;
                if (n == "spine" && s3 == null)
                    s3 = t;
            }
            return s1 ?? s2 ?? s3;
        }

        private static float CapsuleTop(CapsuleCollider cap)
        {
            if (cap == null)
                return 1f;
            // Direction 1 is the Y axis, so the top is half the height above the centre; for other
            // axes the radius is used. Example: height 2 with centre y 1 gives 1 + 1 - 0.15 =
            // 1.85, and no capsule gives 1.
            float half = (cap.direction == 1) ? cap.height * 0.5f : cap.radius;
            return cap.center.y + half - 0.15f;
        }

        // Точка сиденья — дочка кости спины, поднята вдоль up самого зверя; без спины — над капсулой.
        private static Transform Seat(GameObject go, Transform fallbackParent, float up = 0f, float back = 0f)
        {
            Transform spine = SpineBone(go.transform);
            GameObject at = new GameObject("attach");
            if (spine == null)
            {
                at.transform.SetParent(fallbackParent, false);
                // On the fallback path, up raises the seat and back moves it along negative local
                // Z of the fallback parent.
                at.transform.localPosition = new Vector3(0f, CapsuleTop(go.GetComponent<CapsuleCollider>()) + up, -back);
                return at.transform;
            }
            float raise;
            // A per-species raise is looked up by the object's name, falling back to SeatRaise.
            if (!SeatRaiseOf.TryGetValue(go.name, out raise))
                raise = SeatRaise;
            // The seat is parented with world position kept and then placed in world space. The
            // offset therefore follows the beast's own up and forward axes, whatever the bone's
            // axes are.
            at.transform.SetParent(spine, true);
            at.transform.position = spine.position + go.transform.up * (raise + up) - go.transform.forward * back;
            at.transform.rotation = go.transform.rotation;
            return at.transform;
        }

        private static bool Ours(Tameable t)
        {
            // Ownership is decided only by the saddle object's name, so renaming Mark stops every
            // check from recognising existing saddles.
            return t != null && t.m_saddle != null && t.m_saddle.name == Mark;
        }

        internal static bool CanRide(Tameable t)
        {
            return Has(Stat.AnySaddle) && Ours(t) && t.IsTamed();
        }

        internal static void Cancel()
        {
            pending = null;
        }

        // Надеть седло (если не надето) и через кадр-другой сесть верхом.
        internal static void Ride(Tameable t)
        {
            // Ride does nothing while the player is carrying a pet, already riding, or attached to
            // something.
            if (t == null || !CanRide(t) || PetCarry.Carrying)
                return;
            Player p = Player.m_localPlayer;
            if (p != null && (p.IsRiding() || p.IsAttached()))
                return;
            if (!t.HaveSaddle())
                t.m_nview.InvokeRPC("AddSaddle");
            // pending is consumed by Player_Mount, which gives the RPC up to 3 seconds to enable
            // the saddle.
            pending = t;
            pendingUntil = Time.time + 3f;
        }

        private static Character Mount(Player p)
        {
            // Returns null unless the player is riding a saddle named Mark, so ordinary mounts
            // keep their normal controls.
            Sadle s = (p != null && p.IsRiding()) ? p.GetDoodadController() as Sadle : null;
            if (s == null || s.name != Mark)
                return null;
            return s.GetTameable()?.GetComponent<Character>();
        }

        private static void Order(Player p, Character mount, bool secondary, bool tell)
        {
            // A beast that cannot fight gets no order. The message is shown only when tell is set,
            // so held input does not repeat it every 0.3 seconds.
            if (!Companions.CanFight(mount))
            {
                if (tell)
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.saddle.cannot-fight", "{0} cannot fight"), mount.GetHoverName()), 0, null, false);
                return;
            }
            if (mount.m_nview != null && mount.m_nview.IsValid())
                mount.m_nview.InvokeRPC(StrikeRpc, secondary);
        }

        // Удар зверя у владельца: без оружия в руках берёт боевое с наименьшей дистанцией.
        internal static void Strike(Character c, bool secondary)
        {
            // LastStrike is cleared first, so it is false after any early return.
            LastStrike = false;
            if (c == null || c.m_nview == null || !c.m_nview.IsOwner() || c.IsDead())
                return;
            Humanoid h = c as Humanoid;
            if (h == null)
                return;
            if (h.GetCurrentWeapon() == null || h.GetCurrentWeapon() == h.m_unarmedWeapon?.m_itemData)
            {
                ItemDrop.ItemData best = null;
                foreach (ItemDrop.ItemData item in h.GetInventory().GetAllItems())
                {
                    // Among enemy-targeting weapons, the one with the smallest minimum AI attack
                    // range wins; with ranges 0 and 2, the 0 weapon is equipped. Equipping happens
                    // only when the beast has no weapon or only its unarmed one.
                    if (item != null && item.IsWeapon() && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && (best == null || item.m_shared.m_aiAttackRangeMin < best.m_shared.m_aiAttackRangeMin))
                        best = item;
                }
                if (best != null)
                    h.EquipItem(best, false);
            }
            // If the secondary attack cannot start, a primary attack is tried instead.
            LastStrike = h.StartAttack(null, secondary) || (secondary && h.StartAttack(null, false));
        }

        // Виды, которым седло не выдаётся.
        internal static readonly HashSet<string> NoSeat = new HashSet<string>();

        // Подъём точки сиденья над костью спины; по видам — SeatRaiseOf.
        internal static float SeatRaise = 0.18f;

        internal static readonly Dictionary<string, float> SeatRaiseOf = new Dictionary<string, float>();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    // The loop is wrapped in a try block so that one failing prefab only logs a
                    // warning; prefabs already handled keep their saddles.
                    int found = 0;
                    foreach (GameObject go in __instance.m_prefabs)
                    {
                        Tameable tam = (go != null) ? go.GetComponent<Tameable>() : null;
                        // Prefabs that already have a saddle are skipped here, so Give is called
                        // only for beasts without one.
                        if (tam == null || tam.m_saddle != null)
                            continue;
                        if (!NoSeat.Contains(go.name) && Give(__instance, go, 0f, 0f))
                            found++;
                    }
                    if (found > 0)
                        Plugin.Log?.LogInfo($"[Any Saddle] невидимое седло получили {found} видов зверей");
                }
                catch (System.Exception e)
                {
                    Plugin.Log?.LogWarning("any saddle: " + e.Message);
                }
            }
        }

        // Своё седло только включается и выключается.
        [HarmonyPatch(typeof(Tameable), "SetSaddle")]
        private static class Tameable_SetSaddle
        {
            private static bool Prefix(Tameable __instance, bool enabled)
            {
                Sadle s = __instance?.m_saddle;
                // Saddles not named Mark go through the original method; the result of Give only
                // has its object toggled.
                if (s == null || s.gameObject.name != Mark)
                    return true;
                s.gameObject.SetActive(enabled);
                return false;
            }
        }

        // Присев и "использовать" по приручённому зверю со своим седлом — сесть верхом.
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static class Tame_Interact
        {
            [HarmonyPriority(600)]
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result, bool __runOriginal)
            {
                Player p = user as Player;
                if (!__runOriginal)
                    return false;
                // Held or alternate use, another player, standing rather than crouching, a missing
                // stat, a foreign saddle or an untamed beast all leave the original Interact
                // untouched.
                if ((hold | alt) || p != Player.m_localPlayer || !p.IsCrouching() || !CraftSaddle.Has(Stat.AnySaddle) || !CraftSaddle.Ours(__instance) || !__instance.IsTamed())
                    return true;
                if (PetCarry.Carrying)
                    return true;
                if (p.IsRiding() || p.IsAttached())
                    return true;
                CraftSaddle.Ride(__instance);
                // Reports the interaction as handled and stops the original from also running.
                __result = true;
                return false;
            }
        }

        // Сесть, как только седло появилось и активно; ждём не дольше 3 с.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Mount
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || CraftSaddle.pending == null)
                    return;
                // Pending is dropped after 3 seconds, once the player is attached by any means, or
                // when a pet is picked up.
                if (Time.time > CraftSaddle.pendingUntil || __instance.IsAttached() || PetCarry.Carrying)
                {
                    CraftSaddle.pending = null;
                    return;
                }
                Sadle sadle = CraftSaddle.pending.m_saddle;
                // Mounting waits until the RPC has marked the saddle present and the saddle object
                // is active.
                if (!CraftSaddle.pending.HaveSaddle() || sadle == null || !sadle.gameObject.activeInHierarchy)
                    return;
                CraftSaddle.pending = null;
                // The normal saddle interaction performs the actual mount.
                sadle.Interact(__instance, false, false);
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class Tame_Hover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // Hover lines are added only when the player could actually ride; the fight hint
                // also needs a beast that can fight.
                if (!CraftSaddle.Has(Stat.AnySaddle) || !CraftSaddle.Ours(__instance) || !__instance.IsTamed())
                    return;
                __result += "\n" + Wiki.Live(L.Id("ui.saddle.ride", "{key.crouch} + {key.use} Ride"));
                if (Companions.CanFight(__instance.GetComponent<Character>()))
                    __result += "\n" + Wiki.Live(L.Id("ui.saddle.fight", "Riding: {key.attack} - the beast strikes"));
            }
        }

        // Верхом на своём седле атака седока уходит зверю; удержание — не чаще раза в 0.3 с.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class RiderControls
        {
            [HarmonyPriority(600)]
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold)
            {
                if (!(attack | attackHold | secondaryAttack | secondaryAttackHold) || __instance != Player.m_localPlayer)
                    return;
                Character mount = CraftSaddle.Mount(__instance);
                if (mount == null)
                    return;
                // m1 is a fresh press this frame, and m2 picks the secondary attack. A secondary
                // press alone gives a secondary strike with a message; a secondary hold alone
                // gives a throttled secondary strike without a message.
                bool m1 = attack | secondaryAttack;
                bool m2 = m1 ? (secondaryAttack && !attack) : (secondaryAttackHold && !attackHold);
                // All four inputs are cleared before the throttle check, so the rider never
                // attacks, even on frames that are throttled.
                attack = (attackHold = (secondaryAttack = (secondaryAttackHold = false)));
                // A press always goes through; holds are limited to once every 0.3 seconds by
                // nextHeld.
                if (!m1 && Time.time < CraftSaddle.nextHeld)
                    return;
                CraftSaddle.nextHeld = Time.time + 0.3f;
                CraftSaddle.Order(__instance, mount, m2, m1);
            }
        }

        // Собственная атака седока верхом заменяется приказом зверю.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class RiderAttack
        {
            [HarmonyPriority(600)]
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                Player p = __instance as Player;
                if (p == null || p != Player.m_localPlayer)
                    return true;
                Character mount = CraftSaddle.Mount(p);
                if (mount == null)
                    return true;
                // The attack is reported as not started, while the beast receives the order
                // instead.
                __result = false;
                CraftSaddle.Order(p, mount, secondaryAttack, true);
                return false;
            }
        }

        // Зверю со своим седлом регистрируется RPC удара.
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class RegisterStrike
        {
            private static void Postfix(Character __instance)
            {
                // The handler is registered only on networked non-player characters whose Tameable
                // already carries a Mark saddle at Awake.
                if (__instance == null || __instance.IsPlayer() || __instance.m_nview == null || __instance.m_nview.GetZDO() == null)
                    return;
                if (!CraftSaddle.Ours(__instance.GetComponent<Tameable>()))
                    return;
                Character c = __instance;
                // Each character's handler captures that character, and passes only the secondary
                // flag to Strike.
                __instance.m_nview.Register<bool>(StrikeRpc, (long sender, bool secondary) => CraftSaddle.Strike(c, secondary));
            }
        }

        private const string Mark = "PT_AnySaddle";

        /// <summary>
        /// Set by Ride and cleared by Player_Mount or Cancel.
        /// </summary>
        private static Tameable pending;

        private static float pendingUntil;

        private const string StrikeRpc = "PT_SaddleStrike";

        private const float HeldEvery = 0.3f;

        /// <summary>
        /// The earliest time at which a held attack may send another order.
        /// </summary>
        private static float nextHeld;

        /// <summary>
        /// Records whether the last Strike started an attack.
        /// </summary>
        internal static bool LastStrike;
    }
}
