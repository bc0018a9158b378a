using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// Turns the player toward the clearest of 24 directions: the longest open line out to `need`
        /// metres, less a penalty for every metre the ground along it rises or falls past the first.
        private static Vector3 MkClearLine(Player p, float need)
        {
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");
            Vector3 best = p.transform.forward;
            float bestScore = float.MinValue;
            for (int step = 0; step < 24; step++)
            {
                var dir = Quaternion.Euler(0f, step * 15f, 0f) * Vector3.forward;
                // A sphere that hits nothing counts as fully open at need + 2 m, so an empty line
                // always scores highest among those with equal rise.
                float open = Physics.SphereCast(p.transform.position + Vector3.up * ArenaFlat, 0.6f, dir, out var hit, need + 2f, mask, QueryTriggerInteraction.Ignore)
                    ? hit.distance : need + 2f;
                float rise = 0f;
                // Samples the ground every 4 m out to `need`; a sample with no solid height leaves
                // the rise unchanged.
                for (float d = 4f; d <= need; d += 4f)
                {
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p.transform.position + dir * d, out float h, 1000))
                        rise = Mathf.Max(rise, Mathf.Abs(h - p.transform.position.y));
                }
                // Only a climb or drop of more than 1 m counts, at 4 points per metre. Example:
                // open 30 m with a 3 m rise scores 30 - 2*4 = 22, so a 24 m flat line at 24 wins.
                float score = Mathf.Min(open, need + 2f) - Mathf.Max(0f, rise - 1f) * 4f;
                // Strict greater-than keeps the earliest direction on a tie, starting at straight
                // north (step 0).
                if (score > bestScore) { bestScore = score; best = dir; }
            }
            RcLook(p, best);
            return best;
        }

        /// A shot from a placed camera at clear noon with the HUD hidden; the camera is kept above the ground.
        private static System.Collections.IEnumerator MkCamAt(Vector3 from, Vector3 at, string name, float delay = 0.15f)
        {
            var gc = GameCamera.instance;
            if (gc == null)
            {
                yield return Shot(name, delay);
                yield break;
            }
            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool hudWas = hud != null && hud.activeSelf;
            var env = EnvMan.instance;
            bool tod = env != null && env.m_debugTimeOfDay;
            float time = env != null ? env.m_debugTime : 0.5f;
            string force = env != null ? (Traverse.Create(env).Field("m_forceEnv").GetValue<string>() ?? "") : "";
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                // The forced "Clear" environment is set here and put back afterwards, along with the
                // time-of-day flag and time.
                env.SetForceEnvironment("Clear");
            }
            bool was = gc.enabled;
            // The game camera is turned off first so it does not pull the placed position back in
            // the next frame.
            gc.enabled = false;
            // Lifts the camera to 1.6 m above solid ground when it would sit lower, so it never
            // looks out from under the terrain.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(from, out float ground, 1000) && from.y < ground + 1.6f)
                from.y = ground + 1.6f;
            gc.transform.position = from;
            gc.transform.LookAt(at);
            if (hud != null) hud.SetActive(false);
            // The wait is never shorter than 0.15 s, so the hidden HUD and noon light have time to
            // take effect before the shot.
            yield return Shot(name, Mathf.Max(0.15f, delay));
            if (hud != null) hud.SetActive(hudWas);
            if (env != null)
            {
                env.m_debugTimeOfDay = tod;
                env.m_debugTime = time;
                env.SetForceEnvironment(force);
            }
            gc.enabled = was;
        }

        /// Pins the local player's random skill factor at its centre value and keeps skills from rising,
        /// so the rolls of a test repeat.
        internal static void PinSkillRoll()
        {
            // Patching twice would stack postfixes; a live Harmony instance means the pin is
            // already in place.
            if (skillPin != null) return;
            skillPin = new HarmonyLib.Harmony("pov.selftest.skillpin");
            var m = typeof(Player).GetMethod("GetRandomSkillFactor", BindingFlags.Public | BindingFlags.Instance);
            // Priority.Last runs this postfix after the others, so its value is the one the attack
            // finally sees.
            skillPin.Patch(m, postfix: new HarmonyMethod(typeof(SelfTest).GetMethod(nameof(MkSteadySkill), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last });
            skillPin.Patch(AccessTools.Method(typeof(Skills), "RaiseSkill"),
                prefix: new HarmonyMethod(typeof(SelfTest).GetMethod(nameof(MkNoRaise), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        private static void MkSteadySkill(Player __instance, Skills.SkillType skill, ref float __result)
        {
            // Other characters and skills with no attribute keep the game's own roll.
            if (__instance != Player.m_localPlayer || !StatText.HasAttribute(skill)) return;
            __result = StatText.SkillCenter(skill, Progress.Current?.Stats,
                __instance.m_currentAttack?.m_weapon ?? __instance.GetCurrentWeapon());
            Effects.LastSkillFactor = __result;
        }
        /// <summary>
        /// Returning false skips the original RaiseSkill, so skill levels stay put across runs.
        /// </summary>
        private static bool MkNoRaise() => false;

        /// Holds the local player's secondary attack down while the suite presses it.
        private static void MkAltCtl(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // Only forces the input while the suite's flag is up, and only for the local player.
            if (mkAlt && __instance == Player.m_localPlayer) { secondaryAttack = true; secondaryAttackHold = true; }
        }
        private static System.Collections.IEnumerator MkAltPress()
        {
            // The flag stays up for three physics steps, long enough for the input patch to see
            // the held button.
            mkAlt = true;
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            mkAlt = false;
        }

        /// The first piece in the bag that was not in `before`, coins aside.
        private static ItemDrop.ItemData NewIn(Player p, List<ItemDrop.ItemData> before) =>
            Bag(p).FirstOrDefault(i => !before.Contains(i) && i.m_dropPrefab != null && i.m_dropPrefab.name != "Coins");
        /// Item level from the gear envelope, else from the unique level.
        private static int LevelOfItem(ItemDrop.ItemData it)
        {
            var env = Loot.GearEnvelope.Of(it);
            return env != null ? env.ItemLevel : Loot.UniqueLevel.Of(it);
        }

        private static void TakeAway(Player p, ItemDrop.ItemData it) { if (it != null) p.GetInventory().RemoveItem(it); }

        /// Removes every creature but players within 80 m of a spot.
        private static void NoMobs(Vector3 at)
        {
            foreach (var c in Character.GetAllCharacters().ToArray())
            {
                if (c == null || c is Player) continue;
                // Only networked creatures with a valid view are destroyed through the scene;
                // others are left.
                if (Vector3.Distance(c.transform.position, at) < 80f && c.m_nview != null && c.m_nview.IsValid())
                    ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        private static System.Collections.IEnumerator Open(Player p, Trader t, Vector3 stand)
        {
            var stall = t.GetComponent<Encounters.RagnStall>();
            if (stall != null)
            {
                // Ragn's stall has a window of its own instead of the base store: stand at the spot and open it.
                NoMobs(t.transform.position);
                // The small lift keeps the player from being placed inside the ground at the stand
                // spot.
                p.transform.position = stand + Vector3.up * 0.1f;
                // Putting the body to sleep stops leftover velocity from carrying the player off
                // the spot before the window opens.
                p.m_body?.Sleep();
                yield return W(0.3f);
                // Skips the call when the window is already open, so it is not opened twice.
                if (!Encounters.HallMaps.HallMapShopWindow.IsOpen) Encounters.MerchantsUi.OpenRagn(stall);
                yield return W(0.6f);
                yield break;
            }
            // The store may not open on the first attempt, so stand at the spot, face the trader and
            // show it again, up to three times.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Stops early only when the window shows and the player is within 4.5 m of the
                // trader.
                if (StoreGui.IsVisible() && Vector3.Distance(p.transform.position, t.transform.position) < 4.5f) break;
                NoMobs(t.transform.position);
                p.transform.position = stand + Vector3.up * 0.1f;
                p.m_body?.Sleep();
                p.SetLookDir((t.transform.position + Vector3.up * 1f - p.transform.position).normalized);
                yield return W(0.3f);
                StoreGui.instance.Show(t);
                yield return W(0.6f);
            }
            // Report a store that never opened.
            if (!StoreGui.IsVisible())
                Line("  ! the store window did not stay open (distance " + Vector3.Distance(p.transform.position, t.transform.position).ToString("0.0") + " m)");
        }

        /// Sends a sell request to the merchant and hands back the answer code and the first entry,
        /// waiting up to 4 s for the answer.
        private static System.Collections.IEnumerator SellWait(string nonce, Encounters.Merchants.Code? code,
            ZDOID zid, Encounters.MerchantSale.Quote q, Action<Encounters.Merchants.Code, Encounters.Merchants.Entry> got)
        {
            var ans = new System.Collections.Generic.List<Encounters.Merchants.Code>();
            Encounters.Merchants.Entry entry = null;
            Encounters.Merchants.Send(Encounters.Merchants.Op.Sell, zid, nonce, q.Kind, q.Count, null,
                (c, l) => { ans.Add(c); if (l != null && l.Count > 0) entry = l[0]; });
            // Gives up after 4 s; with no answer the caller receives Code.Timeout and a null
            // entry.
            yield return Until(() => ans.Count > 0, 4f);
            got(ans.Count > 0 ? ans[0] : Encounters.Merchants.Code.Timeout, entry);
        }

        /// Shoots the Grave Call ring worn on all six fingers on a hidden stage above the player, then in
        /// the Ring0 slot of the character sheet, then lying on the ground in front of the player.
        private static System.Collections.IEnumerator GraveRingShots(Player p, Action<bool, string> check)
        {
            var home = p.transform.position;
            var stage = GameObject.CreatePrimitive(PrimitiveType.Cube);
            stage.name = "PT_RingLookStage";
            // The stage sits 40 m above the player with its mesh hidden, so the shots show the
            // player against the sky.
            stage.transform.position = home + Vector3.up * 40f;
            stage.transform.localScale = new Vector3(6f, 0.2f, 6f);
            var mr = stage.GetComponent<MeshRenderer>(); if (mr != null) mr.enabled = false;
            p.transform.position = stage.transform.position + Vector3.up * 0.2f;
            var rb = p.GetComponent<Rigidbody>();
            // Zeroing the velocity keeps a fall in progress from carrying on after the teleport.
            if (rb != null) rb.linearVelocity = Vector3.zero;
            yield return W(1.5f);

            bool put = false;
            try
            {
                var key = "PT_Ring_GraveCall".GetStableHashCode().ToString();
                // The same key six times puts the ring on every seat at once.
                Rings.TestKey = string.Join(",", Enumerable.Repeat(key, 6));
                yield return W(1.2f);
                Fits(p, "Grave Call Ring (ringskull) on all six seats");
                int worn = 0;
                for (int s = 0; s < 6; s++)
                {
                    var wrist = Utils.FindChild(p.transform, Rings.FingerOfSeat(s));
                    // A seat counts as worn when its finger holds either a ring object or a ring
                    // skin.
                    if (wrist != null && (wrist.Find("PT_WornRing") != null ||
                        Utils.FindChild(p.transform, "PT_WornRingSkin_" + Rings.FingerOfSeat(s)) != null)) worn++;
                }
                check(worn == 6, $"Grave Call Ring worn on {worn} of 6 fingers");
                yield return RingShots(p, ntBase + "-minions1023-ring");
                Rings.TestKey = null;
                yield return W(0.5f);

                var r = Give(p, "PT_Ring_GraveCall");
                put = r != null && PassiveTree.Gear.UtilitySlots.PutRing(p, r);
                yield return W(0.8f);
                InventoryGui.instance?.Show(null, 1);
                yield return W(1.2f);
                var doll = PassiveTree.Gear.Module.CurrentSheet?.Doll;
                doll?.Focus(PassiveTree.Gear.Slot.Ring0);
                yield return W(1.3f);
                yield return Shot("minions1023-ring-doll", 0.3f);
                doll?.Focus(null);
                InventoryGui.instance?.Hide();
                yield return W(0.4f);
                // Take every worn ring back off.
                foreach (var w in PassiveTree.Gear.UtilitySlots.Rings(p).ToList()) PassiveTree.Gear.UtilitySlots.PutRing(p, w);
                check(put, "Grave Call Ring worn in Ring0: " + put);
            }
            finally
            {
                Rings.TestKey = null;
                p.transform.position = home;
                if (stage != null) UnityEngine.Object.Destroy(stage);
            }

            // The ring lying on the ground in front of the player.
            yield return W(1.5f);
            var prefab2 = ObjectDB.instance.GetItemPrefab("PT_Ring_GraveCall");
            var ahead = p.transform.forward; ahead.y = 0; ahead.Normalize();
            bool hadPickup = Player.m_enableAutoPickup;
            // Auto pickup is off so the player does not collect the ring before the ground shot.
            Player.m_enableAutoPickup = false;
            var dropped = prefab2 != null
                ? UnityEngine.Object.Instantiate(prefab2, p.transform.position + ahead * 1.6f + Vector3.up * 0.3f, Quaternion.identity)
                : null;
            yield return W(2f);
            if (dropped != null && GameCamera.instance != null)
            {
                // Camera close over the dropped ring.
                var t = GameCamera.instance.transform;
                var bp = dropped.transform.position;
                bool was = GameCamera.instance.enabled;
                GameCamera.instance.enabled = false;
                t.position = bp + new Vector3(0.25f, 0.2f, -0.25f);
                t.LookAt(bp);
                yield return Shot("minions1023-ring-ground", 0.3f);
                GameCamera.instance.enabled = was;
                var nv = dropped.GetComponent<ZNetView>();
                // A networked drop must be owned before the scene can destroy it for everyone.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(dropped); }
                else UnityEngine.Object.Destroy(dropped);
            }
            else
            {
                Line("  ! ring on the ground: " + (dropped == null ? "not there" : "no camera"));
            }
            // Put back whether or not the shot was taken.
            Player.m_enableAutoPickup = hadPickup;
            yield return W(1f);
        }

        private static System.Collections.IEnumerator CallThralls(Player p, int n)
        {
            called.Clear();
            int start = UI.MinionHud.Mine(p).Count;
            // Stops once n new thralls exist, even if some casts are still left.
            for (int i = 0; i < n && UI.MinionHud.Mine(p).Count < start + n; i++)
            {
                int had = UI.MinionHud.Mine(p).Count;
                // Waits up to 3 s for an earlier attack to end, since a new one cannot start
                // during it.
                for (float wait = 0; p.InAttack() && wait < 3f; wait += 0.1f) yield return W(0.1f);
                p.AddStamina(999f);
                p.StartAttack(null, false);
                // Waits up to 6 s for this cast to add a thrall before trying the next.
                for (float t = 0; t < 6f && UI.MinionHud.Mine(p).Count <= had; t += 0.25f) yield return W(0.25f);
            }
            for (float wait = 0; p.InAttack() && wait < 3f; wait += 0.1f) yield return W(0.1f);
            yield return W(0.6f);
            // Every thrall the player owns is recorded, not only the new ones.
            called.AddRange(UI.MinionHud.Mine(p));
        }

        /// Casts once with what the player holds and logs whether the attack started and ran.
        private static System.Collections.IEnumerator CastOnce(Player p)
        {
            for (float wait = 0; p.InAttack() && wait < 3f; wait += 0.1f) yield return W(0.1f);
            p.AddStamina(999f);
            bool started = p.StartAttack(null, false);
            bool seen = false;
            // Watches the whole 4 s, since the attack may begin a moment after StartAttack
            // returns.
            for (float t = 0; t < 4f; t += 0.1f)
            {
                if (p.InAttack()) seen = true;
                yield return W(0.1f);
            }
            var weapon = p.GetCurrentWeapon();
            Line($"    cast: weapon {weapon?.m_dropPrefab?.name}, started {started}, in attack {seen}, held {MinionReserve.Count}, staggering {p.IsStaggering()}");
        }
    }
}
