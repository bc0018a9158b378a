/*
 * Turns physical deeds with items into quest credit for the local player: sinking thrown loads in
 * the sea, dropping them at least twenty meters, carrying brews, hauling ore through a portal, and
 * dying with full ore stacks. Harmony patches watch item drops, portal teleports and death, and
 * two static flags say whether a patched call is running inside another. A throw writes the owner,
 * the open task keys with their serials, the spawn point and the stack size into the drop's ZDO.
 * Tick, called with the local player, later reads that record from every item drop and pays out
 * the tasks whose condition is met.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Quest loads that are proven by physical deeds: ocean sacrifice (sunk below
// sea level after a throw), wind sacrifice (a fall of at least 20m), ore
// carried through a portal, full ore stacks held at death and brews carried
// over a distance.
public static class CraftQuestCargo
{
    /// <summary>
    /// Set only while Humanoid.DropItem runs, so the Thrown postfix knows which humanoid spawned
    /// the drop; the Finalizer clears it even when the call throws.
    /// </summary>
    static Player dropper;
    /// <summary>
    /// True only while TeleportWorld.Teleport runs, so a TeleportTo that happens inside it is known
    /// to come from a portal.
    /// </summary>
    static bool portal;
    static Player Me => Player.m_localPlayer;
    /// <summary>
    /// Returns null for a missing drop, a drop without a view, or a view that is no longer valid,
    /// so callers test a single value.
    /// </summary>
    static ZDO Z(ItemDrop d) => d != null && d.m_nview != null && d.m_nview.IsValid() ? d.m_nview.GetZDO() : null;
    static bool Ore(string n) => Array.Exists(new[] { "CopperOre", "TinOre", "SilverOre", "IronScrap", "FlametalOre", "FlametalOreNew" }, x => x == n);
    static bool Ingot(string n) => Array.Exists(new[] { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew" }, x => x == n);
    // A thrown load that meets water or falls from the sky completes its task.
    // The load belongs to the dropper; any other player may still pick it up.
    public static void Tick(Player p)
    {
        if (p != Me || Progress.Current?.Craft.Balanced != true) return;
        // Iterates a snapshot, so drops destroyed or spawned during the loop do not disturb the
        // enumeration.
        foreach (var drop in ItemDrop.s_instances.ToArray())
        {
            var z = Z(drop);
            // Only drops the throw patch marked with this player's ID are considered.
            if (z == null || z.GetLong("pt.work.cargo.owner", 0L) != p.GetPlayerID()) continue;
            var at = drop.transform.position;
            // With no stored origin the current position is used, so the fall height is zero and
            // only the sea test can succeed.
            var origin = z.GetVec3("pt.work.cargo.origin", at);
            // The sea counts only in the ocean biome and more than one meter below the water
            // level, so a drop floating on the surface does not qualify.
            var ocean = WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f) == Heightmap.Biome.Ocean
                && at.y < ZoneSystem.instance.m_waterLevel - 1f;
            var high = origin.y - at.y >= 20f;
            if (!ocean && !high) continue;
            // A throw may serve several quest tasks at once; each is judged
            // by its own criterion (sea or twenty meters).
            var ready = new List<CraftWork>();
            // The task list was written by the throw patch as escaped key, a bar, then serial,
            // with entries separated by semicolons; malformed entries are skipped.
            foreach (var part in z.GetString("pt.work.cargo.tasks").Split(';'))
            {
                var f = part.Split('|');
                if (f.Length != 2 || !long.TryParse(f[1], out var serial)) continue;
                var key = Uri.UnescapeDataString(f[0]);
                // A task is skipped if it is gone, finished, or has a serial different from the
                // one recorded at the throw.
                if (!Progress.Current.Craft.Quests.Tasks.TryGetValue(key, out var task)
                    || task.Serial != serial || task.Finished
                    || !CraftTaskCatalog.All.TryGetValue(task.Task, out var spec)) continue;
                // Sea tasks need the ocean test; every other action here is judged by the twenty
                // meter fall.
                if (!(spec.Action == "sea-sacrifice" ? ocean : high)) continue;
                var w = CraftWorkCredit.Context(p, spec.Profession, spec.Action,
                    drop.m_itemData.m_dropPrefab.name,
                    Math.Min(drop.m_itemData.m_stack, z.GetInt("pt.work.cargo.amount")), drop);
                // The task serial rides along as a fact.
                w.Facts.Add("quest-serial:" + task.Serial);
                w.Token = "sacrifice:" + w.Object + ":" + key;
                // The materials of the item's recipe ride along as facts.
                var recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
                if (recipe != null) foreach (var res in recipe.m_resources ?? Array.Empty<Piece.Requirement>())
                        if (res?.m_resItem != null) w.Facts.Add("material:" + res.m_resItem.name);
                ready.Add(w);
            }
            if (ready.Count == 0) continue;
            // Only the ZDO owner may write the drop; if the claim has not taken effect yet,
            // nothing is cleared and the next tick tries again.
            drop.m_nview.ClaimOwnership();
            if (!drop.m_nview.IsOwner()) continue;
            {
                // Clearing the owner makes later ticks skip this drop, so each throw pays out
                // once.
                z.Set("pt.work.cargo.owner", 0L);
                // The throw patch refuses items carrying this flag, so a load that has been
                // credited can be picked up but never thrown for a sacrifice again.
                drop.m_itemData.m_customData["pt.work.wind-used"] = "1";
                drop.Save();
                foreach (var w in ready) CraftWorkCredit.Give(p, w);
                // A sea sacrifice consumes the load.
                if (ready.Any(w => w.Action == "sea-sacrifice"))
                    ZNetScene.instance.Destroy(drop.gameObject);
            }
        }
    }

    // The brewer's carry task needs three of the carrier's own brew batches
    // in the inventory; a batch missing from the tracked ones resets the
    // progress, otherwise the meters carried are credited.
    public static void Carry(int meters)
    {
        if (!CraftQuestEvents.Current("brewer", "carry-brews", out var task, out _, out var id)) return;
        // Collects the distinct brew batch tags in the inventory that begin with this player's ID,
        // so brews made by others never count.
        var batches = ((Humanoid)Me).GetInventory().GetAllItems()
            .Select(CraftWorkProvenance.BrewBatch).Where(o =>
                o.StartsWith("brew:" + Me.GetPlayerID() + ":")).Distinct().ToArray();
        if (batches.Length < 3) { Progress.Current.Craft.Quests.ResetProgress(id); return; }
        // The first three batches join the tracked set; if any tracked batch has left the
        // inventory, the check below resets progress. Example: tracked A, B, C with inventory A,
        // B, D finds C missing.
        if (!task.Objects.Any()) foreach (var id_ in batches.Take(3)) task.Objects.Add(id_);
        if (task.Objects.Any(id_ => !batches.Contains(id_))) { Progress.Current.Craft.Quests.ResetProgress(id); return; }
        CraftWorkCredit.Give(Me, new CraftWork("brewer", "carry-brews", "", meters));
    }

    // The cargo belongs to whoever throws it.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    static class Drop
    {
        /// <summary>
        /// Records the dropping humanoid as a Player, or null for any other humanoid, so only the
        /// local player's throws get marked.
        /// </summary>
        static void Prefix(Humanoid __instance) => dropper = __instance as Player;
        static void Finalizer() => dropper = null;
    }
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    static class Thrown
    {
        // Marks a load thrown by the local player with the open sacrifice
        // tasks it may complete; wind sacrifices count only in the mountains.
        static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            // A drop is marked only when it was spawned inside the local player's DropItem, has a
            // valid ZDO and the balanced craft mode is on.
            if (dropper != Me || Me == null || __result == null || Z(__result) == null
                || Progress.Current?.Craft.Balanced != true) return;
            var keys = new List<string>();
            foreach (var k in Progress.Current.Craft.Quests.Tasks)
            {
                if (k.Value.Finished || !CraftTaskCatalog.All.TryGetValue(k.Value.Task, out var s)) continue;
                var tpl = CraftQuestComposer.TemplateOf(s);
                // Only open sea or wind sacrifice tasks whose template accepts the item qualify.
                // Wind tasks also need the thrower to stand in the mountains at the moment of the
                // throw.
                if (tpl is null || s.Action != "wind-sacrifice" && s.Action != "sea-sacrifice"
                    || !CraftQuestComposer.AcceptsItem(tpl, s, item) || item.m_customData.ContainsKey("pt.work.wind-used")
                    || s.Action == "wind-sacrifice" && Me.GetCurrentBiome() != Heightmap.Biome.Mountain) continue;
                keys.Add(Uri.EscapeDataString(k.Key) + "|" + k.Value.Serial);
            }
            if (keys.Count == 0) return;
            var z = Z(__result);
            z.Set("pt.work.cargo.owner", Me.GetPlayerID());
            z.Set("pt.work.cargo.tasks", string.Join(";", keys));
            // The spawn position is the base for the twenty meter fall test in Tick.
            z.Set("pt.work.cargo.origin", __result.transform.position);
            // The number thrown is the carry count of the load itself.
            z.Set("pt.work.cargo.amount", __result.m_itemData.m_stack);
        }
    }
    // The flag marks teleports that go through a portal.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    static class Portal
    {
        static void Prefix() => portal = true;
        static void Finalizer() => portal = false;
    }
    // After a successful portal teleport of the local player: notes that ore
    // was carried through and credits the miner's portal cargo task with the
    // player's own ore that has not yet counted for this task.
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    static class Crossed
    {
        static void Postfix(Player __instance, bool __result)
        {
            // Only a successful TeleportTo of the local player made while a portal teleport is
            // running counts.
            if (!portal || !__result || __instance != Me || Progress.Current?.Craft.Balanced != true) return;
            // Only ore the crosser carries counts.
            var hauled = ((Humanoid)Me).GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && Ore(i.m_dropPrefab.name)).ToArray();
            // This flag is set whenever any ore crosses, even with no portal task active.
            if (hauled.Length != 0) Progress.Current.Craft.Work.Set("portal-metals-known", 1);
            if (!CraftQuestEvents.Current("miner", "portal-cargo", out var a, out var s)) return;
            // Counts personal ore of the task subject that has not yet been stamped with this
            // task's serial.
            var fresh = hauled
                .Where(i => CraftWorkProvenance.Personal(i, Me.GetPlayerID())
                    && CraftWorkRuntime.Normalize(i.m_dropPrefab.name) == s.Subject
                    && (!i.m_customData.TryGetValue("pt.work.portal", out var used) || used != a.Serial.ToString()))
                .ToArray();
            var crossed = fresh.Sum(i => i.m_stack);
            // Stamping the serial stops the same stack from paying twice. Example: 30 copper ore
            // carried through twice credits 30, then 0. A task with a new serial counts the ore
            // again.
            foreach (var i in fresh) i.m_customData["pt.work.portal"] = a.Serial.ToString();
            if (crossed > 0) { var w = new CraftWork("miner", "portal-cargo", s.Subject, crossed); w.Facts.Add("personal"); CraftWorkCredit.Give(Me, w); }
        }
    }
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class Died
    {
        /// <summary>
        /// Runs before OnDeath, so the inventory is counted while the player still carries it.
        /// </summary>
        static void Prefix(Player __instance)
        {
            if (__instance != Me || !CraftQuestEvents.Current("miner", "death-cargo", out var a, out var s)) return;
            // Counts only full stacks of the subject ore that are the player's own.
            var n = ((Humanoid)Me).GetInventory().GetAllItems().Count(i =>
                i.m_dropPrefab != null && Ore(i.m_dropPrefab.name)
                && CraftWorkRuntime.Normalize(i.m_dropPrefab.name) == s.Subject
                && i.m_stack == i.m_shared.m_maxStackSize && CraftWorkProvenance.Personal(i, Me.GetPlayerID()));
            // Three or more full stacks pay a fixed 3. Four full stacks still credit 3.
            if (n >= 3) { var w = new CraftWork("miner", "death-cargo", s.Subject, 3); w.Facts.Add("personal"); CraftWorkCredit.Give(Me, w); }
        }
    }
}
