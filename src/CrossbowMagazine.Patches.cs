using System;
using System.Collections.Generic;

using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree
{
    public static partial class CrossbowMagazine
    {
        // Tags the hits of a crossbow shot with the shot's position in the magazine.
        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Position
        {
            /// <summary>
            /// High priority so the hit tag is pushed before other prefixes run on the burst.
            /// </summary>
            [HarmonyPriority(800)]
            private static void Prefix(Attack __instance, out HitTag __state)
                => __state = HitContext.Push(__instance.m_character == Player.m_localPlayer && Is(__instance.m_weapon) ? ShotPosition(__instance.m_weapon) : HitTag.None);
            /// <summary>
            /// A finalizer pops the tag even when the burst throws, keeping the context stack
            /// balanced.
            /// </summary>
            private static void Finalizer(HitTag __state) => HitContext.Pop(__state);
        }

        /// <summary>
        /// Loading the crossbow fills the magazine: the capacity is rolled once and the loaded ammo is noted.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetWeaponLoaded))]
        private static class Fill
        {
            /// <summary>
            /// The magazine fills only on a real load by the local player, not during our own
            /// restore and not when this weapon is already loaded.
            /// </summary>
            private static void Prefix(Player __instance, ItemDrop.ItemData weapon, out bool __state)
                => __state = !restoring && weapon != null && Mine(__instance) && __instance.m_weaponLoaded != weapon;

            private static void Postfix(Player __instance, ItemDrop.ItemData weapon, bool __state)
            {
                if (!__state || !Is(weapon)) return;
                try
                {
                    var cap = Capacity(weapon, S, roll: true, out _);
                    // Counts capacity rolls for diagnostics.
                    Rolls++;
                    // A fresh fill resets the shot count to 0 and records which ammo was loaded.
                    Write(weapon, cap, cap, Id(NextAmmo(__instance, weapon)), shots: 0);
                }
                catch (Exception e) { Guard.Report("магазин арбалета: заполнение", e); }
            }
        }

        /// <summary>
        /// Marks the local player's crossbow attack as firing while its trigger runs; an attack whose shot was
        /// already counted does not trigger again.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Shot
        {
            private static bool Prefix(Attack __instance, out Attack __state)
            {
                // The previous value is saved so nested triggers are restored on exit.
                __state = firing;
                firing = __instance.m_requiresReload && __instance.m_character is Player p && Mine(p) && Is(__instance.m_weapon)
                    ? __instance : null;
                // An attack whose shot was already counted is skipped, so one attack cannot spend
                // two bolts.
                if (firing != null && shotDone.TryGetValue(__instance, out _))
                {
                    firing = null;
                    return false;
                }
                return true;
            }
            private static void Finalizer(Attack __state) => firing = __state;
        }

        /// <summary>A shot from the magazine spends a bolt (unless the ammo was saved) and keeps the crossbow loaded
        /// while bolts remain. An empty magazine is the vanilla situation: the crossbow is unloaded and reloaded.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ResetLoadedWeapon))]
        private static class KeepLoaded
        {
            private static bool Prefix(Player __instance)
            {
                var a = firing;
                // Only the vanilla unload caused by our own firing attack is intercepted; every
                // other reset runs normally.
                if (a == null || a.m_character != (Character)__instance) return true;
                var loadedBow = a.m_weapon;
                try
                {
                    var saved = ProjectileMods.LastAmmoSaved;
                    // Without magazine state the crossbow holds the one vanilla bolt.
                    var rem = HasState(loadedBow) ? Remaining(loadedBow) : 1;
                    // A saved shot keeps the bolt count and flashes the counter briefly.
                    if (!saved) rem--; else SavedFlashUntil = Time.time + 0.35f;
                    Measure(a, loadedBow);
                    var t = T(loadedBow);
                    // The next shot's interval counts from this attack's start, not from its
                    // release.
                    t.LastShotStart = t.PendingStart;
                    ShotsFired++; LastShotAt = Time.time;
                    // Remove before Add because the table refuses duplicate keys.
                    shotDone.Remove(a); shotDone.Add(a, null);
                    ShotTimes.Add(Time.time);
                    // Keeps only the last 32 timestamps.
                    if (ShotTimes.Count > 32) ShotTimes.RemoveAt(0);
                    if (rem > 0)
                    {
                        // Capacity never drops below remaining; returning false skips the vanilla
                        // unload.
                        Write(loadedBow, rem, Math.Max(rem, Loaded(loadedBow)), AmmoOf(loadedBow), ShotsUsed(loadedBow) + 1);
                        fired = a;
                        return false;
                    }
                    // Empty magazine: the state is cleared and the vanilla unload runs.
                    Clear(loadedBow);  // empty magazine: back to the vanilla reload
                }
                catch (Exception e) { Guard.Report("магазин арбалета: выстрел", e); }
                // On an exception the vanilla unload also runs, so the weapon is never stuck
                // loaded.
                return true;
            }
        }

        /// <summary>Gate on the local player's crossbow attack:
        /// * Another ammo type than the loaded one: the magazine is emptied and the crossbow unloaded.
        /// * Empty magazine: no shot.
        /// * Shots are spaced by the fire interval.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Gate
        {
            /// <summary>
            /// High priority so a refused attack is stopped before lower-priority prefixes see it.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.High)]
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (!(__instance is Player p) || !Mine(p)) return true;
                var w = p.GetCurrentWeapon();
                if (!Is(w) || !p.IsWeaponLoaded()) return true;
                var a = secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
                if (a == null || !a.m_requiresReload) return true;
                if (HasState(w))
                {
                    var nid = Id(NextAmmo(p, w));
                    // A change of ammo counts only when both ids are known; unknown ammo keeps the
                    // magazine.
                    if (nid.Length > 0 && AmmoOf(w).Length > 0 && nid != AmmoOf(w))
                    {
                        Clear(w);
                        p.ResetLoadedWeapon();
                        __result = false;
                        return false;
                    }
                    if (Remaining(w) <= 0)
                    {
                        __result = false;
                        return false;
                    }
                }
                // The gate applies even without magazine state, so vanilla single bolts are also
                // spaced by fire rate.
                if (Time.time < T(w).LastShotStart + Interval(w, S))
                {
                    __result = false;
                    return false;
                }
                return true;
            }

            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer) return;
                var w = __instance.GetCurrentWeapon();
                if (!Is(w)) return;
                var a = secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
                // Start time of the accepted attack; Measure and the interval gate read it.
                if (a != null && a.m_requiresReload) T(w).PendingStart = Time.time;
            }
        }

        /// <summary>While the magazine still holds bolts, the crossbow is put back to loaded without a reload — unless a
        /// reload is queued, or the ammo in use changed (then the magazine is emptied).</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateWeaponLoading))]
        private static class Restore
        {
            private static void Prefix(Player __instance, ItemDrop.ItemData weapon)
            {
                // Only an unloaded crossbow of the local player that still has bolts is restored.
                if (!Mine(__instance) || weapon == null || __instance.m_weaponLoaded == weapon || !Is(weapon)) return;
                if (!HasState(weapon) || Remaining(weapon) <= 0) return;
                // A queued reload wins over restoring, so the dodge or manual reload proceeds.
                foreach (var q in __instance.m_actionQueue)
                    if (q.m_type == Player.MinorActionData.ActionType.Reload) return;
                var nid = Id(NextAmmo(__instance, weapon));
                if (nid.Length > 0 && AmmoOf(weapon).Length > 0 && nid != AmmoOf(weapon)) { Clear(weapon); return; }
                // The flag stops the fill patch from re-rolling the magazine during this load.
                restoring = true;
                try { __instance.SetWeaponLoaded(weapon); }
                finally { restoring = false; }
            }
        }

        /// <summary>After a shot from the magazine the attack chains into the next one once the fire interval has
        /// passed, as long as bolts remain.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveQueuedChain))]
        private static class NextShot
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                // Another true result is left alone; only the chain after our own kept-loaded shot
                // is added.
                if (__result || !Mine(__instance)) return;
                var a = __instance.m_currentAttack;
                if (a == null || a != fired || !a.m_requiresReload) return;
                var w = a.m_weapon;
                if (w == null || w != __instance.GetCurrentWeapon() || !Is(w) || !__instance.IsWeaponLoaded()) return;
                if (HasState(w) && Remaining(w) <= 0) return;
                // The chain waits for the full fire interval since the last shot start.
                if (Time.time < T(w).LastShotStart + Interval(w, S)) return;
                __result = true;
            }
        }

        /// <summary>When the reload key is bound to the Hide key, holding it on a crossbow must not sheathe the
        /// crossbow: the Hide press is suppressed.</summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static class KeepCrossbow
        {
            private static bool Prefix(string name, ref bool __result)
            {
                // Only the Hide button is affected.
                if (name != "Hide") return true;
                var p = Player.m_localPlayer;
                if (p == null || !HideSuppressed(p)) return true;
                __result = false;
                return false;
            }
        }

        // ---------------------------------------------------------------------
        // Manual reload key: a press opens a short request window; transient blocks wait it out, other blocks
        // show why the reload was refused.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class ReloadKey
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Plugin.ReloadKey == null) return;
                try
                {
                    // A simulated press is consumed once per frame.
                    var pressed = TestPress; TestPress = false;
                    if (!pressed)
                    {
                        // Game hotkeys only: no reload requests from menus, the map or the build menu.
                        if (!Plugin.KeysFree() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible())
                        { requestUntil = -1f; return; }
                        pressed = Plugin.Pressed(Plugin.ReloadKey);
                    }
                    // A press opens a request window of at least 0.1 s.
                    if (pressed) requestUntil = Time.time + Mathf.Max(0.1f, Tunables.Of("reload.key-buffer"));
                    if (requestUntil < 0f) return;
                    var block = Block(__instance);
                    if (block == null) { requestUntil = -1f; LastManualBlock = null; ManualReload(__instance); return; }
                    LastManualBlock = block;
                    // Transient blocks keep the request open until the window expires.
                    if (Transient(block) && Time.time < requestUntil) return;
                    requestUntil = -1f;
                    // These reasons get no message: another player, or a reload already under way.
                    if (block == "not the local player" || block == "already reloading") return;
                    __instance.Message(MessageHud.MessageType.TopLeft, ReloadRefusal(block), 0, null);
                }
                catch (Exception e) { Guard.Report("магазин арбалета: ручная перезарядка", e); }
            }
        }

        /// <summary>Manual reload: empties the magazine and unloads the crossbow so the game reloads it.</summary>
        public static bool ManualReload(Player p)
        {
            if (ManualReloadBlock(p) != null) return false;
            Clear(p.GetCurrentWeapon());
            p.ResetLoadedWeapon();
            return true;
        }

        /// <summary>Why a manual reload cannot run now; null when it can.</summary>
        public static string ManualReloadBlock(Player p)
        {
            if (!Mine(p) || p.IsDead()) return "not the local player";
            var w = p.GetCurrentWeapon();
            if (!Is(w)) return "no crossbow in hand";
            int rem, cap; float dummy;
            // A full magazine is reported first, ahead of attack and busy states.
            if (p.IsWeaponLoaded())
            {
                // Without state a loaded crossbow counts as one bolt, compared against the
                // unrolled capacity.
                rem = HasState(w) ? Remaining(w) : 1; cap = HasState(w) ? Math.Max(rem, Loaded(w)) : Capacity(w, S, false, out dummy);
                if (rem >= cap) return "magazine full";
            }
            if (p.InAttack()) return "attacking";
            foreach (var q in p.m_actionQueue)
                if (q.m_type == Player.MinorActionData.ActionType.Reload) return "already reloading";
            if (p.InMinorAction()) return "busy";
            if (p.InPlaceMode()) return "building";
            // Unloaded means the game reloads on its own; treated as transient.
            if (!p.IsWeaponLoaded()) return "not loaded";
            rem = HasState(w) ? Remaining(w) : 1; cap = HasState(w) ? Math.Max(rem, Loaded(w)) : Capacity(w, S, false, out dummy);
            if (rem >= cap) return "magazine full";
            return null;
        }

        /// <summary>
        /// Blocks that can clear within the request window.
        /// </summary>
        private static bool Transient(string why) => why == "attacking" || why == "busy" || why == "sprinting" || why == "not loaded";
        private static string Block(Player p)
        {
            var why = ManualReloadBlock(p);
            // Sprinting blocks a reload unless the player can reload on the move.
            if (why == null && p.IsRunning() && !ReloadOnTheMove.Has(p)) why = "sprinting";
            return why;
        }
        private static string ReloadRefusal(string why)
            => why == "no crossbow in hand" ? L.Id("reload.no-crossbow", "Reload: no crossbow in hand")
             : why == "magazine full" ? L.Id("reload.full", "Reload: the magazine is full")
             : why == "sprinting" ? L.Id("reload.sprinting", "Reload: not while sprinting")
             : why == "building" ? L.Id("reload.building", "Reload: not while building")
             : L.Id("reload.busy", "Reload: busy");
    }
}
