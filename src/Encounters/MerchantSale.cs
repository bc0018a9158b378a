using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Selling to a merchant. The item is marked with a nonce, the sale is
    // asked of the merchant's owner, and only when the reply comes back is
    // the item removed from the bag and the coins paid out.
    public static class MerchantSale
    {
        public const string MarkKey = "pt.merch.selling";

        // Coins per unit for each sale kind, read from the tunables.
        internal static int Unit(int kind)
        {
            // Any kind outside the Knobs table yields -1, and callers treat a unit of zero or
            // below as "not for sale".
            return kind < 0 || kind >= Knobs.Length
                ? -1 : Mathf.RoundToInt(Tunables.Of(Knobs[kind]));
        }

        /// <summary>
        /// The order must match enum K, since a kind's integer value indexes this array.
        /// </summary>
        private static readonly string[] Knobs =
        { "merch.sell.magic", "merch.sell.rare", "merch.sell.unique",
          "merch.sell.cur1", "merch.sell.cur2", "merch.sell.cur3" };

        public sealed class Quote
        {
            public int Kind;
            public int Unit;
            public int Count;
            public bool Confirm;
            public int Total => Unit * Count;
        }

        /// <summary>
        /// Kept in step with Knobs; Quote.Kind carries the integer value of this enum.
        /// </summary>
        private enum K { Magic, Rare, Unique, Cur1, Cur2, Cur3 }

        private static bool Currency(ItemDrop.ItemData it)
        {
            return Runes.IsCurrency(it)
                || Gems.GemItems.IsUncut(it) || Gems.GemItems.IsChisel(it);
        }

        private static K CurrencyKind(ItemDrop.ItemData it)
        {
            LootCatalog.Ensure();
            LootCatalog.CurrencyDef c = LootCatalog.Currency.Find(x =>
                x.Id == it.m_dropPrefab.name);
            int tier = c != null ? c.Tier : 1;
            // A currency missing from the catalog counts as tier 1; tier 3 and above all share
            // Cur3.
            return tier >= 3 ? K.Cur3 : tier == 2 ? K.Cur2 : K.Cur1;
        }

        private static K? RarityKind(ItemDrop.ItemData it, bool gem)
        {
            ItemRarity r = Rarity.Of(it);
            if (r == ItemRarity.Magic) return K.Magic;
            if (r == ItemRarity.Rare) return K.Rare;
            if (r == ItemRarity.Unique) return K.Unique;
            // A gem with no magic, rare or unique rarity is still bought, at the magic price.
            return gem ? (K?)K.Magic : null;
        }

        private static bool Barred(Player p, ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null || it.m_dropPrefab == null
                || it.m_shared.m_questItem || it.m_equipped) return true;
            if (Encounters.HallMaps.HallMapItems.IsRoom(it)
                || TreasureMaps.IsMap(it)) return true;
            if (Gear.EquipRows.Holds(p, it)) return true;
            // Items in a locked slot are kept on purpose.
            return Selnotix.Api.QuickStack.IsLocked(p, it.m_gridPos);
        }

        public static Quote Of(Player p, ItemDrop.ItemData it)
        {
            // Barred items get no quote, so they never show in Offers and Sell refuses them.
            if (p == null || it == null || Barred(p, it)) return null;
            K? k = null;
            if (Currency(it)) k = CurrencyKind(it);
            else if (Gems.GemItems.IsGem(it)) k = RarityKind(it, true);
            else if (Rarity.CanHave(it)) k = RarityKind(it, false);
            if (k == null) return null;
            int unit = Unit((int)k.Value);
            // A tunable of zero or less disables buying that kind entirely.
            if (unit <= 0) return null;
            // Rare, unique, top-tier currency and any gem ask the player to confirm before
            // selling.
            bool heavy = k == K.Rare || k == K.Unique || k == K.Cur3
                || Gems.GemItems.IsGem(it);
            return new Quote { Kind = (int)k.Value, Unit = unit,
                Count = Mathf.Max(1, it.m_stack), Confirm = heavy };
        }

        // The items the merchant would buy, in bag order (row, then column).
        public static List<(ItemDrop.ItemData, Quote)> Offers(Player p)
        {
            var r = new List<(ItemDrop.ItemData, Quote)>();
            Inventory inv = p?.GetInventory();
            if (inv == null) return r;
            var all = new List<ItemDrop.ItemData>(inv.GetAllItems());
            // Sorting a copy by y, then x, keeps the list steady however the inventory stores its
            // items.
            all.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
                : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            foreach (ItemDrop.ItemData it in all)
            {
                Quote q = Of(p, it);
                if (q != null) r.Add((it, q));
            }
            return r;
        }

        // A signature over the whole bag, so a change in its contents can be
        // noticed.
        public static long BagSig(Player p)
        {
            // Overflow wraps on purpose; the value only has to change when the bag does.
            unchecked
            {
                long h = 17;
                Inventory inv = p?.GetInventory();
                if (inv == null) return h;
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    h = h * 31 + (it.m_dropPrefab != null
                        ? it.m_dropPrefab.name.GetStableHashCode() : 0)
                        + it.m_stack * 7 + (it.m_equipped ? 3 : 0)
                        + it.m_gridPos.x * 11 + it.m_gridPos.y * 13;
                return h;
            }
        }

        public static string NameOf(ItemDrop.ItemData it)
        {
            return Localization.instance.Localize(it.m_shared.m_name)
                + (it.m_stack > 1 ? " x" + it.m_stack : "");
        }

        internal static string Hint => L.Id("enc.sell.hint",
            "Equipped and locked items are not offered.");

        private static void Mark(ItemDrop.ItemData it, string nonce)
        {
            if (it.m_customData == null)
                it.m_customData = new Dictionary<string, string>();
            it.m_customData[MarkKey] = nonce;
        }

        private static void Unmark(ItemDrop.ItemData it)
        {
            it?.m_customData?.Remove(MarkKey);
        }

        private static ItemDrop.ItemData Marked(Player p, string nonce)
        {
            // With an unknown nonce, nothing matches and the caller treats the item as gone.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_customData != null
                    && it.m_customData.TryGetValue(MarkKey, out string n)
                    && n == nonce) return it;
            return null;
        }

        // Raised after a completed sale with its nonce and the coins paid.
        public static event Action<string, int> Sold;

        // Returns a reason when the sale cannot start, null when it was sent.
        public static string Sell(Player p, ItemDrop.ItemData it, ZDOID zid,
            Action<string, int, bool> done)
        {
            Quote q = Of(p, it);
            if (q == null)
                return L.Id("enc.sell.refused", "The merchant does not buy that");
            if (zid.IsNone())
                return L.Id("enc.sell.failed", "The merchant did not buy it - nothing changed");
            // A purse that is known and too small refuses the sale up front.
            int bag = Merchants.PurseOf(zid);
            // A negative purse means unknown, and the owner decides then.
            if (bag >= 0 && bag < q.Total)
                return string.Format(L.Id("enc.sell.short",
                    "The merchant cannot pay that: {0} coins in the purse"), bag);
            string nonce = Merchants.NewNonce();
            // The mark goes on before the request, so the reply can find this exact item even
            // after it moves in the bag.
            Mark(it, nonce);
            Merchants.Send(Merchants.Op.Sell, zid, nonce, q.Kind, q.Count, null,
                (code, list) =>
                {
                    // Only the first entry of an accepted reply is completed.
                    if (code == Merchants.Code.Ok && list != null && list.Count > 0)
                    {
                        if (Complete(list[0], zid, out int coins, out string m))
                            done?.Invoke(m, coins, false);
                        else
                            done?.Invoke(m, 0, true);
                        return;
                    }
                    // On any refusal the mark is removed and the bag stays as it was.
                    Unmark(it);
                    done?.Invoke(code == Merchants.Code.NoFunds
                        ? string.Format(L.Id("enc.sell.short",
                            "The merchant cannot pay that: {0} coins in the purse"),
                            Merchants.PurseOf(zid))
                        : L.Id("enc.sell.failed", "The merchant did not buy it - nothing changed"), 0, true);
                });
            return null;
        }

        // Completes an accepted sale on the seller's side: removes the marked
        // item, pays the coins and tells the merchant it is done. The
        // Delivering set keeps one delivery per nonce at a time.
        internal static bool Complete(Merchants.Entry e, ZDOID zid,
            out int coins, out string text)
        {
            coins = 0;
            text = "";
            Player p = Player.m_localPlayer;
            // Entries for another player are never delivered here.
            if (e == null || p == null || e.Player != p.GetPlayerID()) return false;
            if (Merchants.WasDelivered(p, e.Nonce)
                || !Merchants.Delivering.Add(e.Nonce))
            {
                // Already delivered or in progress: just confirm it again.
                if (!zid.IsNone())
                    Merchants.Send(Merchants.Op.Done, zid, e.Nonce, 0, 0);
                return false;
            }
            try
            {
                ItemDrop.ItemData it = Marked(p, e.Nonce);
                Quote q = it != null ? Of(p, it) : null;
                // The merchant's Level field carries the stack count that was quoted, so a changed
                // stack cancels the sale.
                if (q == null || q.Count != e.Level)
                {
                    // The item is gone or changed: the sale is cancelled.
                    if (it != null) Unmark(it);
                    if (!zid.IsNone())
                        Merchants.Send(Merchants.Op.Cancel, zid, e.Nonce, 0, 0);
                    text = L.Id("enc.sell.moved", "The item is no longer there - nothing was sold");
                    return false;
                }
                Inventory inv = p.GetInventory();
                string name = NameOf(it);
                Sprite icon = it.GetIcon();
                // Coins are paid only after the item is really removed, so a failed removal sells
                // nothing.
                if (!inv.RemoveItem(it))
                {
                    Unmark(it);
                    if (!zid.IsNone())
                        Merchants.Send(Merchants.Op.Cancel, zid, e.Nonce, 0, 0);
                    text = L.Id("enc.sell.failed", "The merchant did not buy it - nothing changed");
                    return false;
                }
                GiveCoins(p, e.Price);
                // The nonce is recorded as delivered before Done is sent, so a crash after payment
                // is confirmed, not paid again, on the next Reconcile.
                Merchants.MarkDelivered(p, e.Nonce);
                Merchants.SaveSoon();
                // The merchant is told only after the coins are paid.
                if (!zid.IsNone())
                    Merchants.Send(Merchants.Op.Done, zid, e.Nonce, 0, 0);
                coins = e.Price;
                text = string.Format(L.Id("enc.sell.sold", "Sold: {0} for {1} coins"), name, e.Price);
                p.Message(MessageHud.MessageType.TopLeft, text, 0, icon);
                Plugin.Log?.LogInfo($"[Торговцы] продано {e.Nonce}: {name} за {e.Price}");
                // A failing listener is logged but cannot undo or repeat a finished sale.
                try { Sold?.Invoke(e.Nonce, e.Price); }
                catch (Exception ex) { LogOnce.Say("[Торговцы]", "после продажи: " + ex.Message, true); }
                return true;
            }
            finally { Merchants.Delivering.Remove(e.Nonce); }
        }

        private static void GiveCoins(Player p, int n)
        {
            GameObject coinPf = ObjectDB.instance?.GetItemPrefab("Coins");
            ItemDrop coinDrop = coinPf != null ? coinPf.GetComponent<ItemDrop>() : null;
            // A zero or negative amount, or a missing coin prefab, pays nothing.
            if (coinDrop == null || n <= 0) return;
            Inventory inv = p.GetInventory();
            if (inv.CanAddItem(coinPf, n) && inv.AddItem(coinPf, n)) return;
            // No room in the bag: the coins are kept as pending.
            ItemDrop.ItemData d = coinDrop.m_itemData.Clone();
            d.m_dropPrefab = coinPf;
            d.m_stack = n;
            // Coins that do not fit are not lost; they wait in the pending store.
            Merchants.AddPending(p, d);
        }

        // Settles a sale entry that is not being completed here: a delivered
        // sale is confirmed as done, anything else is unmarked and cancelled.
        internal static void Reconcile(Merchants.Entry e, ZDOID zid)
        {
            Player p = Player.m_localPlayer;
            if (p == null || e == null) return;
            // A sale still in flight settles itself.
            if (Merchants.Delivering.Contains(e.Nonce)
                || Merchants.Waiting(e.Nonce)) return;
            // Payment already happened, so the merchant only needs the Done it may have missed.
            if (Merchants.WasDelivered(p, e.Nonce))
            {
                Merchants.Send(Merchants.Op.Done, zid, e.Nonce, 0, 0);
                return;
            }
            ItemDrop.ItemData it = Marked(p, e.Nonce);
            if (it != null) Unmark(it);
            // Neither delivered nor in flight: the sale never finished, so it is cancelled and the
            // item keeps its place.
            Merchants.Send(Merchants.Op.Cancel, zid, e.Nonce, 0, 0);
        }
    }
}
