/*
 * Turns game events into craft quest progress for the local player. Per-quest numbers live in
 * CP.Work under keys that start with "q:<serial>:". Started writes the origin and the start time
 * there, and Movement and Reset later read or clear them. Harmony patches on Fireplace credit wood
 * burned at campfires, and patches on FishingFloat tell a landed fish from a lost one. Two static
 * fields are shared across calls: the burnWoods cache and landedFrame.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftQuestEvents
    {
        private static Player Me => Player.m_localPlayer;
        private static CraftProgress CP => Progress.Current?.Craft;

        public static bool Current(string prof, string action, out CraftQuestJournal.Active q, out CraftTaskSpec spec)
            => Current(prof, action, out q, out spec, out _);

        /// <summary>
        /// Returns the first unfinished quest of the profession whose catalog task has this action.
        /// It returns false, with all outputs null, when progress is missing or not Balanced.
        /// </summary>
        public static bool Current(string prof, string action, out CraftQuestJournal.Active q, out CraftTaskSpec spec, out string key)
        {
            (q, spec, key) = ((CraftQuestJournal.Active)null, (CraftTaskSpec)null, (string)null);
            if (CP?.Balanced != true) return false;
            foreach (var pair in CP.Quests.Of(prof))
                if (!pair.Value.Finished && CraftTaskCatalog.All.TryGetValue(pair.Value.Task, out var one) && one.Action == action)
                {
                    (q, spec, key) = (pair.Value, one, pair.Key);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// For example, serial 7 gives keys such as "q:7:x" and "q:7:distance".
        /// </summary>
        private static string Key(CraftQuestJournal.Active q) => "q:" + q.Serial + ":";
        public static void Started(CraftQuestJournal.Active q)
        {
            if (q == null || Me == null || CP == null) return;
            string key = Key(q);
            // Only the first call records the origin. The start time falls back to 1 when there is
            // no ZNet, so it still reads as non-zero and a second call still returns here.
            if (CP.Work.Get(key + "start") != 0) return;
            Vector3 point = Me.transform.position;
            CP.Work.Set(key + "x", point.x); CP.Work.Set(key + "y", point.y); CP.Work.Set(key + "z", point.z);
            CP.Work.Set(key + "start", ZNet.instance?.GetTimeSeconds() ?? 1);
            CP.Work.Set(key + "night", EnvMan.IsNight() ? 1 : 0);
        }

        private static Vector3 Origin(CraftQuestJournal.Active q) => new Vector3((float)CP.Work.Get(Key(q) + "x"), (float)CP.Work.Get(Key(q) + "y"), (float)CP.Work.Get(Key(q) + "z"));
        private static void Give(string prof, string action, string subject = "", int count = 1)
            => CraftWorkCredit.Give(Me, CraftWorkCredit.Context(Me, prof, action, subject, count));

        /// <summary>
        /// The metres are added to the quest's "distance" key. For example, with 480 stored, 30
        /// more metres and a count of 500, the total is 510. The quest is then credited if the
        /// player is within 30 m of the origin. Credit is given on every call for as long as both
        /// conditions hold.
        /// </summary>
        public static void Movement(int meters)
        {
            if (meters <= 0 || CP == null) return;
            if (Current("pathfinder", "round-trip", out var q, out var spec))
            {
                double total = CP.Work.Get(Key(q) + "distance") + meters;
                CP.Work.Set(Key(q) + "distance", total);
                if (total >= spec.Count && Vector3.Distance(Me.transform.position, Origin(q)) <= 30f) Give("pathfinder", "round-trip", "", spec.Count);
            }
            if (Current("herder", "lead-pair", out q, out spec))
            {
                // Keeps only live, tamed creatures whose normalized prefab equals the task subject
                // and whose ZDO "pt.work.herder" value is this player's ID.
                var tamed = Character.GetAllCharacters().Where(c => c != null && c.IsTamed() && !c.IsDead()
                    && CraftWorkRuntime.Normalize(Utils.GetPrefabName(c.gameObject)) == spec.Subject && c.m_nview != null
                    && c.m_nview.IsValid() && c.m_nview.GetZDO().GetLong("pt.work.herder", 0) == Me.GetPlayerID()).ToArray();
                // The pair is fixed once, as the first two such creatures within 30 m of the
                // origin. If fewer than two are there, nothing is stored and the next call tries
                // again.
                if (q.Objects.Count == 0)
                {
                    var near = tamed.Where(c => Vector3.Distance(c.transform.position, Origin(q)) <= 30).Take(2).ToArray();
                    if (near.Length == 2) foreach (var c in near) q.Objects.Add(CraftWorkCredit.Id(c));
                }
                var pair = tamed.Where(c => q.Objects.Contains(CraftWorkCredit.Id(c))).ToArray();
                // Credit needs both chosen animals to be at least spec.Count metres from the
                // origin and closer than 20 m to the player.
                if (pair.Length == 2 && pair.All(c => Vector3.Distance(c.transform.position, Origin(q)) >= spec.Count
                    && Vector3.Distance(c.transform.position, Me.transform.position) < 20)) Give("herder", "lead-pair", spec.Subject, spec.Count);
            }
        }

        /// <summary>
        /// For every quest whose spec lists this cause, the outbound, distance and elapsed counters
        /// are set to zero. Bed-return quests are also reset on "new-bed" and "teleport". The
        /// origin and start keys are left as they are.
        /// </summary>
        public static void Reset(string cause)
        {
            if (CP == null) return;
            foreach (var q in CP.Quests.Tasks.Values)
                if (CraftTaskCatalog.All.TryGetValue(q.Task, out var spec) && (spec.Reset.Contains(cause) || ((cause == "new-bed" || cause == "teleport") && spec.Action == "bed-return")))
                {
                    CP.Work.Set(Key(q) + "outbound", 0); CP.Work.Set(Key(q) + "distance", 0); CP.Work.Set(Key(q) + "elapsed", 0);
                }
        }

        /// <summary>
        /// Only these three prefab names count as campfires.
        /// </summary>
        private static bool Campfire(Fireplace f) => new[] { "fire_pit", "hearth", "bonfire" }.Contains(Utils.GetPrefabName(f.gameObject));
        private static HashSet<string> burnWoods;
        /// <summary>
        /// Built once, on first use, from the aliases of every "burn" template's targets, using
        /// ordinal matching.
        /// </summary>
        private static HashSet<string> BurnWoods()
        {
            if (burnWoods != null) return burnWoods;
            CraftQuestComposer.Ensure();
            return burnWoods = new HashSet<string>(CraftQuestComposer.Templates.Values.Where(t => t.Action == "burn")
                .SelectMany(t => t.Targets).SelectMany(x => x.Aliases), StringComparer.Ordinal);
        }
        /// <summary>
        /// Counts the player's items that carry the fire's fuel item name. It returns 0 when there
        /// is no player or no fuel item.
        /// </summary>
        private static int FuelCount(Fireplace f)
            => Me == null || f?.m_fuelItem == null ? 0 : Me.GetInventory().CountItems(f.m_fuelItem.m_itemData.m_shared.m_name);
        private static void Burned(Fireplace f, string prefab)
        {
            if (Me == null || !Campfire(f) || CP?.Balanced != true || f.m_infiniteFuel || f.m_nview == null || !f.m_nview.IsValid()) return;
            CraftWorkCredit.Give(Me, CraftWorkCredit.Context(Me, "woodcutter", "burn", prefab, 1, f));
        }

        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static class BurnByHand
        {
            /// <summary>
            /// Stores the fuel count before Interact runs, or -1 for any other user. Postfix
            /// credits a burn if the count has dropped, meaning the game used up the fire's own
            /// fuel.
            /// </summary>
            private static void Prefix(Fireplace __instance, Humanoid user, out int __state)
            {
                __state = -1;
                try { __state = user == Me ? FuelCount(__instance) : -1; }
                catch (Exception ex) { Guard.Report("огонь: дрова рукой", ex); }
            }
            private static void Postfix(Fireplace __instance, Humanoid user, int __state)
            {
                try { if (__state > 0 && user == Me && FuelCount(__instance) < __state) Burned(__instance, Utils.GetPrefabName(__instance.m_fuelItem.gameObject)); }
                catch (Exception ex) { Guard.Report("огонь: дрова рукой", ex); }
            }
        }

        [HarmonyPatch(typeof(Fireplace), "UseItem")]
        private static class BurnByItem
        {
            /// <summary>
            /// If anything throws, the error is reported and the method returns true, so the game's
            /// own UseItem still runs.
            /// </summary>
            private static bool Prefix(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, out int __state)
            {
                __state = -1;
                try { return Use(__instance, user, item, ref __result, ref __state); }
                catch (Exception ex) { Guard.Report("огонь: дрова из руки", ex); return true; }
            }
            private static bool Use(Fireplace __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result, ref int __state)
            {
                // The count is stored first so that Postfix can compare it whenever the game's
                // code goes on to run.
                __state = user == Me ? FuelCount(__instance) : -1;
                if (user != Me || item?.m_dropPrefab == null || !Campfire(__instance) || __instance.m_fuelItem == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
                string prefab = Utils.GetPrefabName(item.m_dropPrefab);
                // The fire's own fuel item and woods that no burn template lists are left to the
                // game. Postfix then catches any drop in the count.
                if (prefab == Utils.GetPrefabName(__instance.m_fuelItem.gameObject) || !BurnWoods().Contains(prefab)) return true;
                // When the fire is within one unit of full, the game's "can't add more" message is
                // shown and the use is marked as handled, without taking the item.
                if (__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > __instance.m_maxFuel - 1)
                {
                    ((Character)user).Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", item.m_shared.m_name));
                    __result = true;
                    return false;
                }
                // If the item cannot be removed, the game's code handles the use instead.
                if (!Me.GetInventory().RemoveItem(item, 1)) return true;
                ((Character)user).Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", item.m_shared.m_name));
                // The fuel is added through the RPC and then credited. Setting __state to -1 keeps
                // Postfix from crediting it again.
                __instance.m_nview.InvokeRPC("RPC_AddFuel");
                Burned(__instance, prefab);
                (__result, __state) = (true, -1);
                return false;
            }
            private static void Postfix(Fireplace __instance, Humanoid user, bool __result, int __state)
            {
                try { if (__state > 0 & __result && user == Me && FuelCount(__instance) < __state) Burned(__instance, Utils.GetPrefabName(__instance.m_fuelItem.gameObject)); }
                catch (Exception ex) { Guard.Report("огонь: дрова из руки", ex); }
            }
        }

        /// <summary>
        /// Holds the frame of the last Catch call. A SetCatch(null) in that same frame is the fish
        /// being landed, not lost.
        /// </summary>
        private static int landedFrame = -1;
        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        private static class Landed
        {
            private static void Prefix() => landedFrame = Time.frameCount;
        }

        [HarmonyPatch(typeof(FishingFloat), "SetCatch")]
        private static class LostFish
        {
            /// <summary>
            /// A catch counts as lost when the local player's float clears an existing catch
            /// outside the landing frame. That resets the work with the "fish-lost" cause.
            /// </summary>
            private static void Prefix(FishingFloat __instance, Fish fish)
            {
                if (landedFrame != Time.frameCount && fish == null && __instance.GetCatch() != null && __instance.GetOwner() == Me)
                    CraftWorkRuntime.Reset("fish-lost");
            }
        }
    }
}
