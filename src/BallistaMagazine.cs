/*
 * Keeps a per-player store of ballista bolts, one Entry per kind, packed with ZPackage into the
 * player's custom data under Key, with the chosen kind's Id under ActiveKey. Of loads that data
 * lazily and caches it for one owner. Deposit, Pay, Refund, Withdraw and CycleActive change the
 * cached entries and then call Save, which drops empty kinds, rewrites both keys and bumps
 * Revision. A ZNet.Shutdown prefix clears the cache. A Player.Update postfix on the local player
 * calls RetireNow every 5 seconds, which moves the stock back into the inventory and clears the
 * siege crossbow slot, and stops once nothing is left or an exception occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Bolt magazine: the ballista pulls from one store of bolts per kind instead
    /// of the backpack.
    /// </summary>
    public static class BallistaMagazine
    {
        const string Key = "pov.siege.mag";
        const string ActiveKey = "pov.siege.mag.active";
        /// <summary>
        /// Written first by Save; Of reads no entries from data whose first int differs.
        /// </summary>
        const int Version = 1;

        /// <summary>A kind of bolt the ballista can be loaded with.</summary>
        public sealed class Entry
        {
            /// <summary>
            /// IdOf of the built template, or Prefab + "|?" when the prefab could not be resolved
            /// at load.
            /// </summary>
            public string Id;
            public string Prefab;
            public string Crafter;
            /// <summary>
            /// Count is the number of bolts of this kind held; Save drops entries at zero or below.
            /// </summary>
            public int Quality = 1, Variant, WorldLevel, Count;
            public long CrafterId;
            public Dictionary<string, string> Custom = new Dictionary<string, string>();

            /// <summary>
            /// Built on first access of Template and reused afterwards.
            /// </summary>
            ItemDrop.ItemData template;

            /// <summary>Reference instance carrying the mods; cloned for every use and
            /// never handed out. Null when the prefab is no longer in the object db.</summary>
            public ItemDrop.ItemData Template
            {
                get
                {
                    // A null result is not cached, so a missing ObjectDB or prefab is retried on
                    // the next access.
                    if (template != null) return template;
                    var go = ObjectDB.instance?.GetItemPrefab(Prefab);
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null) return null;
                    var t = drop.m_itemData.Clone();
                    t.m_dropPrefab = go;
                    // Stored quality is raised to at least 1, and the stack is fixed at 1 so each
                    // clone starts as a single bolt.
                    t.m_quality = Mathf.Max(1, Quality);
                    t.m_variant = Variant;
                    t.m_worldLevel = WorldLevel;
                    t.m_crafterID = CrafterId;
                    t.m_crafterName = Crafter ?? "";
                    t.m_customData = new Dictionary<string, string>(Custom);
                    t.m_stack = 1;
                    return template = t;
                }
            }

            /// <summary>
            /// Falls back to the raw prefab name when no template can be built.
            /// </summary>
            public string Name => Template == null ? Prefab : Localization.instance.Localize(Template.m_shared.m_name);
        }

        /// <summary>
        /// Increases on every reload in Of, every Save and every Forget, so a changed value means
        /// the store may differ from what was last read.
        /// </summary>
        public static int Revision { get; private set; }

        // Entries live in the player's custom data between loads; this instance
        // holds one copy per run and writes it back on every change.
        static Player owner;
        static List<Entry> entries = new List<Entry>();
        /// <summary>
        /// May name an Id no longer present, in which case Active falls back to the first entry.
        /// </summary>
        static string active;
        // The kind most recently charged by Pay, kept so a Refund can restore it after Save prunes it.
        static Entry lastPaid;

        /// <summary>Everything the magazine holds.</summary>
        public static IReadOnlyList<Entry> All(Player p) => Of(p);

        /// <summary>
        /// A null id gives null without touching the store; Count then reports 0.
        /// </summary>
        public static Entry Find(Player p, string id) => id == null ? null : Of(p).FirstOrDefault(e => e.Id == id);
        public static int Count(Player p, string id) => Find(p, id)?.Count ?? 0;
        public static int Total(Player p) => Of(p).Sum(e => e.Count);

        /// <summary>True for the bolts the ballista uses.</summary>
        public static bool IsBolt(ItemDrop.ItemData it)
            => it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && it.m_shared.m_ammoType == "$ammo_bolts" && it.m_dropPrefab != null;

        /// <summary>Kind identity. Traces differ by mods, so the mod values are part of it.</summary>
        public static string IdOf(ItemDrop.ItemData it)
        {
            // Builds prefab name (or shared name without a drop prefab), quality, variant, world
            // level and crafter id joined by '|'; e.g. BoltIron at quality 2, variant 0, world
            // level 1, crafter 0, no custom data gives "BoltIron|2|0|1|0".
            var s = new StringBuilder(it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name);
            s.Append('|').Append(it.m_quality).Append('|').Append(it.m_variant)
                .Append('|').Append(it.m_worldLevel).Append('|').Append(it.m_crafterID);
            // Null and empty custom data add nothing, so both give the same id.
            if (it.m_customData != null && it.m_customData.Count > 0)
            {
                int h = 17;
                // Keys are sorted ordinally so the same pairs in any insertion order fold to the
                // same hash.
                foreach (var kv in it.m_customData.OrderBy(k => k.Key, StringComparer.Ordinal))
                    h = h * 31 + (kv.Key + "=" + kv.Value).GetStableHashCode();
                s.Append('|').Append(h.ToString("x8"));
            }
            return s.ToString();
        }

        static List<Entry> Of(Player p)
        {
            // A null player gets a fresh list that is not kept, so anything added to it is lost.
            if (p == null) return new List<Entry>();
            if (owner == p) return entries;
            owner = p;
            entries = new List<Entry>();
            active = null;
            Revision++;
            // Switching owner resets the cache and active before parsing, so nothing from the
            // previous player survives.
            try
            {
                if (p.m_customData != null && p.m_customData.TryGetValue(Key, out var data) && !string.IsNullOrEmpty(data))
                {
                    var z = new ZPackage(data);
                    if (z.ReadInt() == Version)
                    {
                        int n = z.ReadInt();
                        for (int i = 0; i < n; i++)
                        {
                            // Fields are read in the exact order Save writes them.
                            var e = new Entry { Prefab = z.ReadString(), Quality = z.ReadInt(), Variant = z.ReadInt(), WorldLevel = z.ReadInt(), CrafterId = z.ReadLong(), Crafter = z.ReadString(), Count = z.ReadInt() };
                            int c = z.ReadInt();
                            for (int j = 0; j < c; j++) e.Custom[z.ReadString()] = z.ReadString();
                            // Kinds with no bolts or no prefab name are skipped.
                            if (e.Count > 0 && !string.IsNullOrEmpty(e.Prefab))
                            {
                                var t = e.Template;
                                e.Id = t != null ? IdOf(t) : e.Prefab + "|?";
                                entries.Add(e);
                            }
                        }
                    }
                }
                // The active id is read even when no entries are stored.
                if (p.m_customData != null && p.m_customData.TryGetValue(ActiveKey, out var a)) active = a;
            }
            catch (Exception e)
            {
                // Entries parsed before the failure stay in the list, and since owner is already
                // set, the data is not reread for this player.
                Plugin.Log?.LogWarning("[Ballista] bolt magazine unreadable, kept as it was: " + e.Message);
            }
            return entries;
        }

        static void Save(Player p)
        {
            // Without custom data, nothing is pruned or written and Revision does not change.
            if (p == null || p.m_customData == null) return;
            var z = new ZPackage();
            z.Write(Version);
            var keep = entries.Where(e => e.Count > 0).ToList();
            z.Write(keep.Count);
            foreach (var e in keep)
            {
                z.Write(e.Prefab); z.Write(e.Quality); z.Write(e.Variant); z.Write(e.WorldLevel); z.Write(e.CrafterId); z.Write(e.Crafter ?? ""); z.Write(e.Count);
                z.Write(e.Custom.Count);
                foreach (var kv in e.Custom) { z.Write(kv.Key); z.Write(kv.Value ?? ""); }
            }
            // The cache is replaced by the pruned list, so an entry that reached zero drops out of
            // it while outside references such as lastPaid still hold it.
            entries = keep;
            if (keep.Count == 0) p.m_customData.Remove(Key); else p.m_customData[Key] = z.GetBase64();
            // A vanished active kind moves to the first kept kind, or to null when the store is
            // empty.
            if (active != null && keep.All(e => e.Id != active)) active = keep.Count > 0 ? keep[0].Id : null;
            if (active == null) p.m_customData.Remove(ActiveKey); else p.m_customData[ActiveKey] = active;
            Revision++;
        }

        /// <summary>World change: drop the copy so the next read comes from the player's data.</summary>
        internal static void Forget()
        {
            // Clearing owner makes the next Of reload from the player's data.
            owner = null;
            entries = new List<Entry>();
            active = null;
            Revision++;
        }

        /// <summary>The active kind, else the first one; null when empty.</summary>
        public static Entry Active(Player p)
        {
            var all = Of(p);
            if (all.Count == 0) return null;
            // The stored active id wins; otherwise the first entry.
            return all.FirstOrDefault(e => e.Id == active) ?? all[0];
        }

        public static int ActiveCount(Player p) => Active(p)?.Count ?? 0;

        /// <summary>Template of the kind the weapon would use, or null for empty.</summary>
        public static ItemDrop.ItemData Display(Player p) => Active(p)?.Template;

        public static string Tooltip(Player p)
        {
            var all = Of(p);
            var s = new StringBuilder();
            s.Append(L.Id("ballista.mag.tip", "Bolts for ballistas. They weigh nothing here and stack without limit; a ballista set up now takes the active kind."));
            s.Append("\n\n");
            if (all.Count == 0) s.Append(L.Id("ballista.mag.empty", "Empty. Drop bolts here."));
            foreach (var e in all)
            {
                // The active kind's line gets a colored marker, with the quality shown only above
                // 1.
                bool on = e == Active(p);
                s.Append(on ? "<color=#FFC34D>▶ " : "   ").Append(e.Name);
                if (e.Quality > 1) s.Append(" ★").Append(e.Quality);
                s.Append(": ").Append(e.Count);
                if (on) s.Append("</color>");
                s.Append('\n');
            }
            s.Append('\n').Append(L.Id("ballista.mag.keys", "Left click: take the active kind out. Shift + left click: take everything out. Right click: next kind."));
            return s.ToString();
        }

        /// <summary>Moves `amount` bolts (all of the stack for 0) from the inventory
        /// into the store. Returns how many left the inventory.</summary>
        public static int Deposit(Player p, ItemDrop.ItemData item, int amount)
        {
            // Refuses non-bolts, items not in the inventory, and everything while Ballista.On is
            // false.
            if (p == null || !IsBolt(item) || !Ballista.On) return 0;
            var inv = p.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return 0;
            // Zero or negative means the whole stack, and larger amounts are capped by it: with a
            // stack of 80, amount 0 or 120 both become 80.
            amount = Mathf.Clamp(amount <= 0 ? item.m_stack : amount, 0, item.m_stack);
            if (amount <= 0) return 0;

            var all = Of(p);
            var id = IdOf(item);
            var e = all.FirstOrDefault(x => x.Id == id);
            // A new kind is added before the removal; if RemoveItem then fails, its zero count
            // makes the next Save prune it.
            if (e == null)
            {
                e = new Entry { Id = id, Prefab = item.m_dropPrefab.name, Quality = item.m_quality, Variant = item.m_variant, WorldLevel = item.m_worldLevel, CrafterId = item.m_crafterID, Crafter = item.m_crafterName, Custom = item.m_customData != null ? new Dictionary<string, string>(item.m_customData) : new Dictionary<string, string>() };
                all.Add(e);
            }
            if (!inv.RemoveItem(item, amount)) return 0;
            e.Count = (int)Mathf.Min(int.MaxValue, (long)e.Count + amount);
            // The first kind ever deposited becomes active when none was chosen.
            if (active == null) active = e.Id;
            Save(p);
            return amount;
        }

        /// <summary>Deposit every bolt stack of the kind (every kind for null).
        /// Equipped bolts stay out.</summary>
        public static int DepositAll(Player p, string id)
        {
            if (p == null) return 0;
            int n = 0;
            // Iterates a snapshot because Deposit removes items from the inventory during the
            // loop; stacks that Gear.Cells.Holds reports are skipped.
            foreach (var it in p.GetInventory().GetAllItems().ToList())
                if (IsBolt(it) && (id == null || IdOf(it) == id) && !Gear.Cells.Holds(p, it))
                    n += Deposit(p, it, it.m_stack);
            return n;
        }

        /// <summary>
        /// Takes one bolt of the kind, false when it has none.
        /// </summary>
        public static bool Pay(Player p, string id)
        {
            var e = Find(p, id);
            if (e == null || e.Count <= 0) return false;
            // Save prunes a kind that reaches zero from the cache, so Find would miss it; lastPaid
            // keeps it reachable for Refund.
            lastPaid = e;
            e.Count--;
            Save(p);
            return true;
        }

        public static void Refund(Player p, string id)
        {
            // Falls back to the last paid entry only when its Id matches.
            var e = Find(p, id) ?? (lastPaid != null && lastPaid.Id == id ? lastPaid : null);
            if (e == null) return;
            // The Contains check keeps a found entry from being added twice.
            if (!Of(p).Contains(e)) Of(p).Add(e);
            e.Count++;
            Save(p);
        }

        /// <summary>Moves bolts back into the inventory. Whatever does not fit stays.</summary>
        public static int Withdraw(Player p, bool all)
        {
            if (p == null) return 0;
            var inv = p.GetInventory();
            int moved = 0;
            // With all false only the active kind is taken; a null active entry is skipped below.
            var src = all ? Of(p).ToList() : new List<Entry> { Active(p) };
            foreach (var e in src)
            {
                if (e == null) continue;
                // Kinds whose prefab no longer resolves are skipped, and their bolts stay stored.
                var t = e.Template;
                if (t == null) continue;
                // Bolts leave in stacks of at most the max stack size: 250 bolts with a max of 100
                // go out as 100, 100, 50.
                int max = Mathf.Max(1, t.m_shared.m_maxStackSize);
                while (e.Count > 0)
                {
                    var it = t.Clone();
                    it.m_stack = Mathf.Min(max, e.Count);
                    it.m_customData = new Dictionary<string, string>(e.Custom);
                    if (!inv.CanAddItem(it, it.m_stack)) break;
                    // Count only what AddItem actually took.
                    int before = inv.CountItems(it.m_shared.m_name);
                    if (!inv.AddItem(it)) break;
                    // The difference counts every item with that shared name, so it measures only
                    // what this AddItem added.
                    int took = Mathf.Max(0, inv.CountItems(it.m_shared.m_name) - before);
                    if (took <= 0) break;
                    e.Count -= took;
                    moved += took;
                }
            }
            if (moved > 0) Save(p);
            else if (src.Any(x => x != null && x.Count > 0 && x.Template != null)) p.Message(MessageHud.MessageType.Center, "$inventory_full");
            return moved;
        }

        public static void CycleActive(Player p)
        {
            var all = Of(p);
            if (all.Count == 0) return;
            // When the active id is missing, Active returns the first entry, so cycling lands on
            // the second; with three kinds and index 2, it wraps to 0.
            int i = all.IndexOf(Active(p));
            active = all[(i + 1) % all.Count].Id;
            Save(p);
            p.Message(MessageHud.MessageType.TopLeft, L.Id("ballista.mag.active", "Ballista bolts: ") + Active(p).Name);
        }

        // Puts the stored bolts back into the inventory and clears the siege crossbow
        // slot. True while something is still left over.
        internal static bool RetireNow(Player p)
        {
            bool pending = false;
            // Pending stays true while any bolt could not be moved back.
            if (Total(p) > 0)
            {
                int n = Withdraw(p, true);
                if (n > 0) p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ballista.mag.returned", "{0} bolts from the old bolt magazine are back in your inventory"), n));
                pending |= Total(p) > 0;
            }
            // The slot is touched only while the gear module is on, and counts as pending if
            // clearing left an item there.
            if (Gear.Module.On && Gear.State.Item(p, Gear.Slot.SiegeCrossbow) != null)
            {
                Gear.State.Clear(p, Gear.Slot.SiegeCrossbow);
                pending |= Gear.State.Item(p, Gear.Slot.SiegeCrossbow) != null;
            }
            return pending;
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            /// <summary>
            /// Resetting retired lets the retire pass run again in the next world.
            /// </summary>
            static void Prefix()
            {
                Forget();
                retired = false;
            }
        }

        /// <summary>
        /// Set once a RetireNow pass leaves nothing pending, or after an exception.
        /// </summary>
        static bool retired;
        /// <summary>
        /// Earliest Time.time for the next retire attempt.
        /// </summary>
        static float retireAt;

        [HarmonyPatch(typeof(Player), "Update")]
        static class Retire
        {
            static void Postfix(Player __instance)
            {
                // Runs only for the local player and never while teleporting.
                if (retired || __instance != Player.m_localPlayer || Time.time < retireAt || __instance.IsTeleporting()) return;
                // Only done once the whole bolt stock is back in the inventory.
                retireAt = Time.time + 5f;
                try { retired = !RetireNow(__instance); }
                catch (Exception e) { retired = true; Guard.Report("ballista magazine retire", e); }
            }
        }
    }
}
