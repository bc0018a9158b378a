/*
 * Awards quest work credit for kills, animal loot and finds above y 3000 by patching game methods
 * with Harmony. Damage stores the crediting player's ID on the victim's network record. Death
 * patches load that ID and the normalized species into the shared static fields dying and hunter,
 * and ragdoll setup copies them onto the carcass so its later loot spawn can restore them. Item
 * drops that spawn while that context is set credit the hunter for animal loot. Chests above y
 * 3000 get a one-time stock snapshot per prefab that caps delver credit on transfers, and picks
 * there tag spawned items so picking them up credits the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class CraftQuestItemAdapters
{
    static Player Me => Player.m_localPlayer;
    /// <summary>
    /// Context for the death or loot spawn in progress: normalized species and crediting player ID.
    /// Patch prefixes set them and finalizers clear them; null and 0 mean no context.
    /// </summary>
    static string dying; static long hunter;
    const string RagdollKind = "pt.work.animal-kind", RagdollHunter = "pt.work.last-hunter";

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class LastHunter { static void Prefix(Character __instance, HitData hit)
    {
        var by = KillCredit.Of(hit);
        // Only the owner writes, and each crediting hit overwrites the stored ID, so the last such
        // hit before death is the one the death patches read.
        if (by != null && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
            __instance.m_nview.GetZDO().Set(RagdollHunter, by.GetPlayerID());
    } }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Died
    {
        static void Prefix(Character __instance)
        {
            try
            {
                if (RarityMods3.IsMinion(__instance)) return;
                // The species is set before the tamed check, so untamed deaths still leave context
                // for ragdoll and drop patches during this call.
                dying = CraftWorkRuntime.Normalize(RunicBiomeKin.Species(__instance.gameObject));
                hunter = __instance.m_nview?.IsValid() == true ? __instance.m_nview.GetZDO().GetLong(RagdollHunter, 0L) : 0L;
                // Herder credit needs a recorded hunter, a tamed victim and no Growup component on
                // it.
                if (hunter == 0 || !__instance.IsTamed() || __instance.GetComponent<Growup>() != null) return;
                // FirstOrDefault yields null when the hunter is not among the loaded players, and
                // that null is what Context receives.
                CraftWorkCredit.Give(hunter, CraftWorkCredit.Context(Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == hunter), "herder", "slaughter", Utils.GetPrefabName(__instance.gameObject), 1, __instance));
            }
            catch (Exception ex) { Guard.Report("смерть: " + nameof(Died), ex); }
        }
        /// <summary>
        /// The finalizer runs after OnDeath even when it throws, so this death's context is not
        /// left for unrelated drops.
        /// </summary>
        static void Finalizer() { dying = null; hunter = 0L; }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    static class DropContext
    {
        static void Prefix(CharacterDrop __instance)
        {
            var c = __instance.GetComponent<Character>();
            // Minions and objects without a Character get a null species, so AnimalDrop and
            // CarcassRemembers skip them even though hunter may still load.
            dying = c == null || RarityMods3.IsMinion(c) ? null : CraftWorkRuntime.Normalize(RunicBiomeKin.Species(c.gameObject));
            hunter = c?.m_nview?.IsValid() == true ? c.m_nview.GetZDO().GetLong(RagdollHunter, 0L) : 0L;
        }
        static void Finalizer() { dying = null; hunter = 0L; }
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
    static class CarcassRemembers { static void Postfix(Ragdoll __instance)
    {
        var v = __instance.GetComponent<ZNetView>();
        // Nothing is stored unless both species and hunter are known and this peer owns the
        // ragdoll.
        if (dying == null || hunter == 0 || v == null || !v.IsValid() || !v.IsOwner()) return;
        // The carcass keeps the context because its loot spawns in a later SpawnLoot call, after
        // the death-time statics were cleared.
        v.GetZDO().Set(RagdollKind, dying); v.GetZDO().Set(RagdollHunter, hunter);
    } }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
    static class CarcassDrops
    {
        static void Prefix(Ragdoll __instance)
        {
            var v = __instance.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return;
            // An empty stored kind becomes null, which turns off AnimalDrop for this spawn.
            var z = v.GetZDO(); var k = z.GetString(RagdollKind, ""); dying = k.Length > 0 ? k : null; hunter = z.GetLong(RagdollHunter, 0L);
        }
        static void Finalizer() { dying = null; hunter = 0L; }
    }

    static readonly HashSet<string> AnimalPrefabs = new()
    { "boar", "deer", "neck", "seagal", "crow", "serpent", "wolf", "bat", "hatchling", "lox", "hare", "hen", "asksvin", "volture", "bonemawserpent", "bjorn" };

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    static class AnimalDrop
    {
        static void Postfix(ItemDrop __instance)
        {
            // Species match is exact against the set. With dying "wolf" and a nonzero hunter,
            // every owned drop spawned in this context earns credit, and with "troll" none does.
            if (dying == null || hunter == 0 || !AnimalPrefabs.Contains(dying)) return;
            if (__instance.m_nview?.IsValid() != true || !__instance.m_nview.IsOwner()) return;
            // Amount is the stack size but at least 1, so a stack reading 0 still counts once.
            var w = CraftWorkCredit.Context(Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == hunter), "hunter", "animal-loot", Utils.GetPrefabName(__instance.gameObject), Math.Max(1, __instance.m_itemData.m_stack), __instance);
            // A fresh GUID gives each spawned drop its own token.
            w.Token = "animal-loot:" + Guid.NewGuid().ToString("N");
            CraftWorkCredit.Give(hunter, w);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    static class Collect
    {
        static void Prefix(Humanoid __instance, GameObject go)
        {
            var drop = go?.GetComponent<ItemDrop>();
            // Only the local player's pickups have the animal-drop marker stripped from the item's
            // custom data.
            if (__instance == Me && drop?.m_itemData?.m_customData != null) drop.m_itemData.m_customData.Remove("pt.quest.animal-drop");
        }
    }

    const string DungeonFind = "pt.quest.dungeon-find";
    static string findSource;

    public static string LocationKind(Component c)
    {
        // Anything below y 3000 is surface, unless it lies within 75 units horizontally of a
        // location whose prefab name contains CharredFortress.
        if (c.transform.position.y < 3000f)
            return Location.s_allLocations.Any(l => l != null && Utils.GetPrefabName(l.gameObject).Contains("CharredFortress") && Utils.DistanceXZ(l.transform.position, c.transform.position) <= 75f) ? "CharredFortress" : "surface";
        var dungeon = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None).OrderBy(d => Vector3.Distance(c.transform.position, d.transform.position)).FirstOrDefault();
        // Joins the lowercased names of the nearest generator and all its ancestors. With no
        // generator, the path stays empty and the result falls through to "burial".
        var path = ""; for (var t = dungeon?.transform; t != null; t = t.parent) path += " " + t.name.ToLowerInvariant();
        // Checks run in order and the first match wins, so a path containing both "sunken" and
        // "frost" yields "crypt".
        return path.Contains("sunken") ? "crypt" : path.Contains("mountaincave") || path.Contains("frost") ? "frost" : path.Contains("mistland") || path.Contains("dvergr") ? "mine" : "burial";
    }

    const string TreasureBudget = "pt.quest.treasure-budget";
    static string TreasureKey(string name) => "pt.quest.treasure:" + name;
    static void RememberTreasures(Container chest)
    {
        var v = chest?.GetComponent<ZNetView>();
        if (v == null || !v.IsValid() || !v.IsOwner() || !WorldChests.IsWorld(chest) || chest.transform.position.y < 3000f) return;
        // The budget flag limits the snapshot to the first owned open, so later opens never refill
        // the budget.
        var z = v.GetZDO(); if (z.GetBool(TreasureBudget, false)) return;
        foreach (var g in chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null).GroupBy(i => i.m_dropPrefab.name))
            z.Set(TreasureKey(g.Key), g.Sum(i => i.m_stack));
        z.Set(TreasureBudget, true);
    }
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
    static class TreasureStock { [HarmonyPriority(Priority.Last)] static void Postfix(Container __instance, bool granted) { if (granted) RememberTreasures(__instance); } }

    sealed class TreasureTransfer { public Container Chest; public Dictionary<string, int> Before; }
    [HarmonyPatch]
    static class TakeTreasures
    {
        /// <summary>
        /// Matches every overload named MoveAll or MoveItemToThis, public or not.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == "MoveAll" || m.Name == "MoveItemToThis");
        static void Prefix(Inventory __instance, object[] __args, out TreasureTransfer __state)
        {
            __state = null;
            if (Me == null || __instance != Me.GetInventory()) return;
            // The source is the first Inventory argument, and it must be the currently open world
            // chest's inventory.
            var source = __args.OfType<Inventory>().FirstOrDefault();
            var chest = InventoryGui.instance?.m_currentContainer;
            if (chest == null || source != chest.GetInventory() || !WorldChests.IsWorld(chest) || chest.transform.position.y < 3000f) return;
            RememberTreasures(chest);
            // Per-prefab totals before the move. The postfix compares them with what remains.
            __state = new TreasureTransfer { Chest = chest, Before = source.GetAllItems().Where(i => i.m_dropPrefab != null).GroupBy(i => i.m_dropPrefab.name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack)) };
        }
        static void Postfix(TreasureTransfer __state)
        {
            if (__state == null || Me == null) return;
            var chest = __state.Chest; var v = chest?.GetComponent<ZNetView>(); if (v == null || !v.IsValid() || !v.IsOwner()) return;
            var now = chest.GetInventory(); var z = v.GetZDO();
            foreach (var kv in __state.Before)
            {
                int after = now.GetAllItems().Where(i => i.m_dropPrefab?.name == kv.Key).Sum(i => i.m_stack);
                // Taken items are capped by the remaining budget. Before 5, after 2 and budget 4
                // give 3, leaving budget 1. Items added back count as 0.
                var items = Math.Min(Math.Max(0, kv.Value - after), z.GetInt(TreasureKey(kv.Key), 0));
                // Credit is 1 per prefab per move, whatever the count. The first group fact is
                // rewritten with the prefab name appended.
                if (items > 0) { z.Set(TreasureKey(kv.Key), z.GetInt(TreasureKey(kv.Key), 0) - items); var w = CraftWorkCredit.Context(Me, "delver", "dungeon-resource", CraftWorkRuntime.Normalize(kv.Key), 1, chest); var group = w.Facts.FirstOrDefault(f => f.StartsWith("group:")); if (group != null) { w.Facts.Remove(group); w.Facts.Add(group + ":" + kv.Key); } CraftWorkCredit.Give(Me, w); }
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    static class FindDrop
    {
        static void Postfix(ItemDrop __instance)
        {
            // Owned drops spawned during a tagged pick carry the pick ID.
            if (findSource != null && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
                __instance.m_nview.GetZDO().Set(DungeonFind, findSource);
        }
    }
    [HarmonyPatch]
    static class FindSource
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Pickable), nameof(Pickable.RPC_Pick));
            yield return AccessTools.Method(typeof(PickableItem), nameof(PickableItem.RPC_Pick));
        }
        /// <summary>
        /// Each pick above y 3000 gets a new ID. Lower picks get null, so their drops stay
        /// untagged.
        /// </summary>
        static void Prefix(MonoBehaviour __instance) => findSource = __instance != null && __instance.transform.position.y > 3000f ? Guid.NewGuid().ToString("N") : null;
        static void Finalizer() => findSource = null;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    static class FindPickup
    {
        static void Prefix(Humanoid __instance, GameObject go, out string __state)
        {
            __state = null;
            if (__instance != Me || go == null) return;
            var drop = go.GetComponent<ItemDrop>();
            if (drop?.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData?.m_dropPrefab == null) return;
            var source = drop.m_nview.GetZDO().GetString(DungeonFind, "");
            // Packs the pick ID and prefab name as "id|prefab". GUID "N" format has no '|', so the
            // first '|' separates them.
            if (source.Length > 0) __state = source + "|" + drop.m_itemData.m_dropPrefab.name;
        }
        static void Postfix(bool __result, string __state)
        {
            // Credit is given only when the pickup succeeded.
            if (!__result || __state == null || Me == null) return;
            var index = __state.IndexOf('|');
            var w = CraftWorkCredit.Context(Me, "delver", "dungeon-resource", CraftWorkRuntime.Normalize(__state.Substring(index + 1)), 1, null);
            // The token comes from the pick ID, so every item spawned by one pick shares it.
            w.Token = "dungeon-find:" + __state.Substring(0, index);
            CraftWorkCredit.Give(Me, w);
        }
    }
}
