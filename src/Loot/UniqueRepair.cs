using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.RunicCraft;
using PassiveTree.UI;

namespace PassiveTree.Loot
{
    /// Uniques are repairable - at a Runic Anvil or a Rune Carver Table, for azurite dust.
    public static class UniqueRepair
    {
        /// <summary>
        /// A negative or fractional tunable becomes a whole cost of zero or more; zero makes every
        /// repair free, because Pay returns before checking stock.
        /// </summary>
        public static int Cost => Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("unique.repair-dust")));

        /// A unique can wear, in any slot.
        public static bool Applies(ItemDrop.ItemData it) =>
            it?.m_shared != null && it.m_shared.m_useDurability && it.GetMaxDurability() > 0f && UniqueGear.Is(it);

        /// And needs it.
        public static bool Worn(ItemDrop.ItemData it) => Applies(it) && it.m_durability < it.GetMaxDurability();

        /// <summary>
        /// Null until ObjectDB is ready or when the dust prefab is absent; Stock then reports
        /// nothing and no payment can be checked.
        /// </summary>
        static string DustName => ObjectDB.instance?.GetItemPrefab("PT_AzuriteDust")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;

        public static string Short(int n) => string.Format(L.Id("runic.why.dust", "Not enough azurite dust: {0} needed"), n);

        /// The stock that pays a unique: the pack's own azurite dust, and then the dust around the anvil or near the player.
        public static int Stock(Player p, Container anvil)
        {
            if (p == null || DustName == null) return 0;
            // Without an anvil, the dust near the player counts instead of the dust around the
            // anvil, so the table path passes null here.
            return Conveniences.RepairStock(p, DustName) + (anvil != null ? Anvil.DustAround(p, anvil, "PT_AzuriteDust") : Anvil.NearDust(p, "PT_AzuriteDust"));
        }

        static bool Pay(Player p, Container anvil, out string why)
        {
            why = null;
            int cost = Cost;
            // The no-cost cheat and a zero cost both succeed without touching any inventory.
            if (cost <= 0 || p.NoCostCheat()) return true;
            if (Stock(p, anvil) < cost) { why = Short(cost); return false; }
            // The pack is drawn on first, and the surroundings only for the remainder; with a cost
            // of 10 and 6 dust carried, 4 come from around.
            int taken = Conveniences.RepairTake(p, DustName, cost);
            if (taken < cost) taken += anvil != null ? Anvil.TakeDustAround(p, anvil, "PT_AzuriteDust", cost - taken) : Anvil.TakeNearDust(p, "PT_AzuriteDust", cost - taken);
            if (taken >= cost) return true;
            // A partial take is refunded into the player's own inventory, not back to the chest it
            // came from, so a failed payment can move dust.
            if (taken > 0) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("PT_AzuriteDust"), taken);
            why = Short(cost);
            return false;
        }

        static void Say(Player p, string text)
        {
            LastSaid = text;
            p.Message(MessageHud.MessageType.Center, text);
        }

        /// The unique an anvil menu is open over - the targeted menu's item, or a worn one.
        public static ItemDrop.ItemData AtAnvil(Container c)
        {
            var target = Anvil.Target(c);
            if (Worn(target)) return target;
            var p = Player.m_localPlayer;
            if (p == null) return null;
            var worn = new List<ItemDrop.ItemData>();
            p.GetInventory().GetWornItems(worn);
            foreach (var it in worn) if (Worn(it)) return it;
            return null;
        }

        /// Repair one unique at an anvil, for its azurite dust.
        public static bool RepairAtAnvil(Container c, ItemDrop.ItemData it, out string why)
        {
            var p = Player.m_localPlayer;
            why = null;
            // A full or non-unique item is refused before any dust is taken.
            if (p == null || !Worn(it)) return false;
            if (!Pay(p, c, out why))
            {
                LastSaid = why;
                return false;
            }
            // The skill gain is the fraction restored: at 30 of 120 durability it rises by 0.75.
            p.RaiseSkill(Skills.SkillType.Crafting, 1f - it.m_durability / it.GetMaxDurability());
            it.m_durability = it.GetMaxDurability();
            // Only the anvil's targeted item sits in its container; the change notice refreshes
            // that view, while a worn item needs none.
            if (Anvil.Target(c) == it) c.GetInventory().Changed(false, false);
            return true;
        }

        static bool Usable(Player p)
        {
            var cs = p.GetCurrentCraftingStation();
            return RuneCarverTable.Is(cs) && cs.CheckUsable(p, false);
        }

        static bool AnyWorn(Player p, List<ItemDrop.ItemData> into)
        {
            // Passing null gives a fresh buffer; a given list is cleared and refilled, so its
            // earlier content is lost.
            var buf = into ?? new List<ItemDrop.ItemData>();
            buf.Clear();
            p.GetInventory().GetWornItems(buf);
            foreach (var it in buf) if (Worn(it)) return true;
            return false;
        }

        static string Where() => string.Format(L.Id("ui.unique.repair.hint", "Repaired at a Runic Anvil or a Rune Carver Table for {0} azurite dust"), Cost);

        static bool hintAdded;

        internal static void RegisterHint()
        {
            // ObjectDB.Awake runs on every load, and the flag keeps the tooltip hint from being
            // added more than once.
            if (hintAdded) return;
            hintAdded = true;
            ItemTooltip.UseHints.Add(it => Applies(it) ? Where() : null);
        }

        /// <summary>
        /// While set, the table patches stand aside, and the vanilla repair logic decides alone.
        /// </summary>
        internal static bool Auto;
        internal static string LastSaid;

        /// The repair button is allowed at the table for a unique while the dust to pay for it is at hand.
        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        static class Can
        {
            static void Postfix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!Applies(item)) return;
                var p = Player.m_localPlayer;
                if (p == null || p.NoCostCheat()) return;
                // For a unique this overrides the vanilla answer in both directions: stock on hand
                // at the table allows it, and anywhere else it is refused.
                __result = !Auto && Anvil.AtTable(p) && Stock(p, null) >= Cost;
            }
        }

        /// At a usable Rune Carver Table, a worn unique counts as something to repair.
        [HarmonyPatch(typeof(InventoryGui), "HaveRepairableItems")]
        static class Have
        {
            static void Postfix(ref bool __result)
            {
                // An existing true is kept; this only adds uniques when vanilla found nothing to
                // repair.
                if (__result || Auto) return;
                var p = Player.m_localPlayer;
                if (p == null || p.NoCostCheat() || !Usable(p)) return;
                if (AnyWorn(p, null)) __result = true;
            }
        }

        /// The button repairs one item. Without the dust and with nothing else to repair,
        /// the click is refused with a message.
        [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
        static class One
        {
            /// <summary>
            /// The state pairs each worn unique with its durability before the vanilla pass, so the
            /// postfix can tell which one it repaired.
            /// </summary>
            static bool Prefix(InventoryGui __instance, out List<(ItemDrop.ItemData it, float from)> __state)
            {
                __state = null;
                var p = Player.m_localPlayer;
                if (p == null || Auto || p.NoCostCheat() || !Usable(p)) return true;
                var worn = new List<ItemDrop.ItemData>();
                p.GetInventory().GetWornItems(worn);
                __state = new List<(ItemDrop.ItemData, float)>();
                foreach (var it in worn) if (Worn(it)) __state.Add((it, it.m_durability));
                // With no worn unique there is nothing to price, and the vanilla click runs
                // untouched.
                if (__state.Count == 0) { __state = null; return true; }
                if (Stock(p, null) >= Cost) return true;
                // Short of dust, the click still goes through if any worn item passes CanRepair,
                // so vanilla can repair something else.
                foreach (var it in worn) if (__instance.CanRepair(it)) return true;
                Say(p, Short(Cost));
                return false;
            }

            /// A unique the pass repaired is paid for, or put back.
            static void Postfix(List<(ItemDrop.ItemData it, float from)> __state)
            {
                var p = Player.m_localPlayer;
                if (p == null || __state == null) return;
                foreach (var (it, from) in __state)
                {
                    // The small margin keeps float noise from being charged as a repair.
                    if (it.m_durability <= from + 0.001f) continue;
                    // Payment comes after the repair, one cost per repaired unique; when it fails
                    // the durability is set back and the message shown.
                    if (Pay(p, null, out string why)) continue;
                    it.m_durability = from;
                    Say(p, why);
                }
            }
        }

        /// At any other repairing station, a worn unique gets a hint where it is repaired,
        /// at most once in 30 seconds.
        [HarmonyPatch(typeof(CraftingStation), "Interact")]
        static class AtOrdinaryStation
        {
            static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
            {
                var p = Player.m_localPlayer;
                // A repeated interaction, another user, a station not actually entered, one that
                // cannot repair, or the Rune Carver Table itself gets no hint.
                if (repeat || p == null || user != p || p.GetCurrentCraftingStation() != __instance || !__instance.m_canRepair || RuneCarverTable.Is(__instance)) return;
                if (Time.time - HintAt < 30f || !AnyWorn(p, null)) return;
                HintAt = Time.time;
                LastSaid = Where();
                p.Message(MessageHud.MessageType.TopLeft, L.Id("ui.unique.repair.station", "Uniques are not repaired here.") + " " + LastSaid);
            }
        }

        /// <summary>
        /// Starting far in the past lets the first hint show at once.
        /// </summary>
        internal static float HintAt = -999f;

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Boot
        {
            static void Postfix() => RegisterHint();
        }
    }
}
