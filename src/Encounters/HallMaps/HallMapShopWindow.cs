/*
 * Runs a merchant window inside the inventory's crafting panel and hides that panel's own crafting
 * widgets while it is shown. A ShopSource supplies the title, rows, change signature, purse and
 * buy action; Open(gateId) wraps a gate in RoomShop and asks HallMapShop for its view. A Harmony
 * postfix on InventoryGui.Update calls Refresh every frame. Refresh closes the window when the
 * inventory goes away, rebuilds the layout when the row count or host size changes, and redraws
 * when a combined signature changes or half a second has passed. A second mode lists sellable
 * backpack items from MerchantSale, with an optional second-click confirmation and a busy flag
 * held until the reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>Окно торговца в стиле Bonfire: ряды товаров, монеты, покупка просто ЛКМ.</summary>
    public static class HallMapShopWindow
    {
        /// <summary>
        /// Set only by Open(string), after the inner Open has reset it to null, so sources opened
        /// directly never report a gate.
        /// </summary>
        private static string gate;
        /// <summary>
        /// Non-null means the window is logically open. Every handler and Harmony patch checks this
        /// field, and only Restore clears it.
        /// </summary>
        private static ShopSource src;
        private static RectTransform window;
        private static TMP_Text info, coins, status, purseLabel;
        private static Button buy, renew, sellTab;
        private static TMP_Text buyLabel, renewLabel, sellTabLabel;
        private static readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Signature of the last Draw. Setting it to -1 is how the handlers below ask Refresh for a
        /// redraw on the next frame.
        /// </summary>
        private static long seen = -1;
        private static bool selling;
        /// <summary>
        /// Index in shown of the first visible row. Only sell mode uses it; buy mode always starts
        /// at 0 through SellOffset.
        /// </summary>
        private static int scroll;
        /// <summary>
        /// Item waiting for a second Sell click. It is compared by reference and dropped after
        /// armedUntil, six seconds after arming.
        /// </summary>
        private static ItemDrop.ItemData armed;
        private static float armedUntil;
        /// <summary>
        /// Earliest time for the next purse query, which throttles Merchants.AskPurse to one call
        /// every two seconds.
        /// </summary>
        private static float purseAt;
        /// <summary>
        /// True from sending a sale until its reply arrives or until saleUntil, ten seconds later,
        /// when Refresh gives up with a timeout toast.
        /// </summary>
        private static bool saleBusy;
        private static float saleUntil;
        /// <summary>
        /// Index into shown, not into rows. A value of -1 means nothing is selected.
        /// </summary>
        private static int sel = -1;
        /// <summary>
        /// Rows captured by the last Draw. Buy, Sell and Pad index into this list, so it reflects
        /// the state as of the most recent redraw.
        /// </summary>
        private static List<ShopRow> shown = new List<ShopRow>();
        private static float next;
        private static string toast;
        private static float toastUntil;
        private static bool toastBad;
        /// <summary>
        /// Host width plus height, and the row count used by the last Build. A mismatch with either
        /// makes Refresh rebuild.
        /// </summary>
        private static float builtFor;
        private static int builtRows;
        /// <summary>
        /// Handed to RunicAnvilWindow.Cover every frame and to Uncover in Restore, so the hidden
        /// crafting widgets come back when the window closes.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> covered = new Dictionary<GameObject, bool>();
        private static readonly string[] Covered =
        {
            "TabsButtons", "RecipeList", "Decription", "RepairButton", "RepairSimple",
            "selected_frame", "Level", "CraftButton", "RequirementList", "craftingBkg",
        };
        /// <summary>
        /// Starts far in the past, so the "closed right after opening" diagnostic cannot fire
        /// before the first Open.
        /// </summary>
        private static float openedAt = -99f;
        /// <summary>
        /// Even an empty or small list gets eight row slots. In buy mode the count grows beyond
        /// eight; in sell mode it is capped at MaxSellRows and the rest scrolls.
        /// </summary>
        private const int MinRows = 8;
        private const int MaxSellRows = 14;

        /// <summary>Окно открыто?</summary>
        public static bool IsOpen
        {
            // False between Open and the first Refresh, because the window only becomes active
            // once Refresh builds or shows it.
            get { return src != null && window != null && window.gameObject.activeInHierarchy; }
        }

        /// <summary>Ворота открытого окна, <c>null</c> если оно закрыто или открыто не у ворот.</summary>
        public static string OpenGate { get { return IsOpen ? gate : null; } }

        /// <summary>Цель смены ассортимента, <c>null</c> если окно закрыто.</summary>
        public static string OpenTarget { get { return IsOpen ? src.RenewTarget : null; } }

        /// <summary>Источник окна (для проверок), <c>null</c> если окно закрыто.</summary>
        public static ShopSource Source { get { return src; } }

        /// <summary>Известное состояние лавки у ворот, <c>null</c> если окно открыто не у ворот.</summary>
        public static HallMapShop.View View { get { return gate != null && HallMapShop.Views.TryGetValue(gate, out HallMapShop.View v) ? v : null; } }
        static int SellOffset { get { return selling ? scroll : 0; } }

        /// <summary>
        /// Choosing a row drops any pending sell confirmation, so a confirm never carries over to a
        /// different item.
        /// </summary>
        static void Pick(int i) { sel = i; seen = -1; armed = null; }

        static void Scroll(int d)
        {
            // Keeps a full page of rows visible. For example, 20 sellable items with 14 rows allow
            // scroll values from 0 to 6.
            scroll = Mathf.Clamp(scroll + d, 0, Mathf.Max(0, shown.Count - rows.Count));
            seen = -1;
        }

        /// <summary>Открыть окно лавки у ворот <paramref name="gateId"/>.</summary>
        public static void Open(string gateId)
        {
            Player p = Player.m_localPlayer;
            if (string.IsNullOrEmpty(gateId) || p == null || InventoryGui.instance == null) return;
            // Holding the alt-place button while carrying the rune renews the gate's stock instead
            // of opening the shop. The key format matches RoomShop.RenewTarget.
            if ((ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")) && HallMapShop.HasRune(p))
            {
                string err = HallMapShop.RenewNow(p, "gate:" + gateId);
                if (err != null) p.Message(MessageHud.MessageType.Center, err);
                return;
            }
            // The inner Open resets gate to null, so the gate id must be assigned after it.
            Open(new RoomShop(gateId));
            gate = gateId;
            // The view arrives asynchronously. Clearing seen makes the next Refresh draw it, and a
            // view that has a shop also settles the merchant near the player.
            HallMapShop.Ask(gate, v =>
            {
                seen = -1;
                if (v != null && !v.Shop.IsNone())
                {
                    Merchants.Settle(v.Shop, p.transform.position);
                }
            });
        }

        /// <summary>
        /// Leaves HallMapWindow and closes any previous source through Restore, which calls that
        /// source's Closed, before resetting every piece of per-window state.
        /// </summary>
        public static void Open(ShopSource s)
        {
            if (s == null || Player.m_localPlayer == null || InventoryGui.instance == null) return;
            HallMapWindow.Detach();
            if (src != null) Restore();
            src = s;
            gate = null;
            seen = -1;
            sel = -1;
            toastUntil = 0;
            selling = false;
            scroll = 0;
            armed = null;
            saleBusy = false;
            purseAt = 0;
            // Shows the inventory if it is hidden or still animating closed; otherwise Refresh
            // would immediately restore the window.
            if (!InventoryGui.IsVisible() || !InventoryGui.instance.m_animator.GetBool("visible"))
            {
                InventoryGui.instance.Show(null);
            }
            HallMapWindow.Fx("sfx_coins_placed");
            // Recorded only for the diagnostic in Refresh, which logs closes that happen within
            // two seconds of opening.
            openedAt = Time.unscaledTime;
        }

        internal static void Detach() { if (src != null) Restore(); }

        /// <summary>Закрыть окно торговца вместе с InventoryGui.</summary>
        public static void Close()
        {
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            else Restore();
        }

        /// <summary>
        /// Clears src before calling Closed on the captured source, so anything reached from Closed
        /// already sees the window as closed.
        /// </summary>
        static void Restore()
        {
            RunicAnvilWindow.Uncover(covered);
            if (window != null) window.gameObject.SetActive(false);
            UITooltip.HideTooltip();
            ShopSource left = src;
            src = null;
            gate = null;
            selling = false;
            armed = null;
            saleBusy = false;
            if (left != null) left.Closed();
        }

        static void Refresh(InventoryGui gui)
        {
            if (src == null) return;
            // The window only lives while the inventory is visible and not animating out, no
            // container is open, and the source still reports Here.
            if (!InventoryGui.IsVisible() || !gui.m_animator.GetBool("visible") ||
                gui.m_currentContainer != null || !src.Here)
            {
                if (Time.unscaledTime - openedAt < 2f)
                {
                    LogOnce.Say("[Торговцы]",
                        string.Format("окно закрылось сразу после открытия: видно {0}, анимация {1}, сундук {2}, торговец рядом {3}",
                            InventoryGui.IsVisible(), gui.m_animator.GetBool("visible"),
                            gui.m_currentContainer != null, src.Here));
                }
                // When the merchant is out of range the whole inventory is hidden. In the other
                // cases only this window is dropped and the inventory stays as the player left it.
                if (!src.Here) { Close(); return; }
                Restore();
                return;
            }
            RectTransform host = gui.m_crafting;
            if (host == null) return;
            // Sell mode uses 8 to 14 rows (20 items gives 14 rows plus scrolling). Buy mode fits
            // every ware: 11 wares give 11 rows, 3 give 8.
            int count = selling ? Mathf.Clamp(shown.Count, MinRows, MaxSellRows) : Mathf.Max(MinRows, shown.Count);
            // Rebuilds when the window is missing, the host changed, the row count changed, or the
            // host was resized.
            if (window == null || window.parent != host
                || count != builtRows || !Mathf.Approximately(builtFor, host.rect.width + host.rect.height))
            {
                Build(gui, host, count);
            }
            window.gameObject.SetActive(true);
            // Drawn last, so it sits above the crafting panel's own children.
            window.SetAsLastSibling();
            RunicAnvilWindow.Cover(host, covered, Covered);
            if (gui.m_craftingStationName != null) gui.m_craftingStationName.text = src.Title;

            if (saleBusy && Time.unscaledTime > saleUntil)
            {
                saleBusy = false;
                Say(L.Id("enc.sell.timeout", "No answer - the item stays with you. Try again."), true);
            }
            // Gamepad input runs before the signature is computed, so a moved selection is drawn
            // in the same frame.
            Pad();

            ZDOID pz = src.PurseZid;
            // Asks for the merchant's purse at most every two seconds, and only when the source
            // has one.
            if (!pz.IsNone() && Time.unscaledTime >= purseAt)
            {
                purseAt = Time.unscaledTime + 2f;
                Merchants.AskPurse(pz);
            }
            // Packs the bag or shop signature, scroll, coins, selection, purse and busy flag into
            // one number. When s is unchanged, Draw still reruns every 0.5 s so that toast and
            // confirmation timers expire on screen.
            long s = (selling ? MerchantSale.BagSig(Player.m_localPlayer) + scroll * 37L + 1L : src.Sig) * 7919L
                     + Merchants.Coins(Player.m_localPlayer) + sel * 31L
                     + Merchants.PurseOf(pz) * 13L + (saleBusy ? 5L : 0L);
            if (s == seen && Time.unscaledTime < next) return;
            seen = s;
            next = Time.unscaledTime + 0.5f;
            Draw();
        }

        static void Build(InventoryGui gui, RectTransform host, int count)
        {
            // Layout is never adjusted in place; each rebuild destroys the old window and
            // recreates every row and button.
            if (window != null) UnityEngine.Object.Destroy(window.gameObject);
            rows.Clear();
            builtFor = host.rect.width + host.rect.height;
            builtRows = count;
            window = UiKit.Go("PT_HallMapShop", host).GetComponent<RectTransform>();

            // Leaves room at the top for the crafting panel's title. The reserve is measured from
            // the host's top to the title's bottom in local units, plus 4, and clamped to 40..140.
            // For example, a world gap of 120 at scale 2 gives 64.
            float reserve = 74f;
            if (gui.m_craftingStationName != null)
            {
                Vector3[] n = new Vector3[4], h = new Vector3[4];
                ((RectTransform)gui.m_craftingStationName.transform).GetWorldCorners(n);
                host.GetWorldCorners(h);
                float s = host.lossyScale.y > 0 ? host.lossyScale.y : 1f;
                reserve = Mathf.Clamp((h[1].y - n[0].y) / s + 4f, 40f, 140f);
            }
            UiKit.Stretch(window.gameObject, 14, 14, reserve, 14);
            Image back = UiKit.Image(window, "Backdrop", null, Color.clear);
            UiKit.Stretch(back.gameObject);
            // A transparent backdrop that still receives pointer events, so clicks on empty space
            // land on the window and not on the hidden widgets beneath.
            back.raycastTarget = true;
            float w = host.rect.width - 28f;
            float usable = host.rect.height - reserve - 14f;
            info = HallMapWindow.Label(window, "", 0, 0, w, 22, 14, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);

            // Splits the height left after the 26-unit info line and a 144-unit footer evenly
            // between rows, clamped to 24..54. For example, 500 usable height over 8 rows gives
            // 41.25.
            float rowH = Mathf.Clamp((usable - 26f - 144f) / count, 24f, 54f);
            RectTransform offers = HallMapWindow.Rect("Offers", window, 0, 26, w, rowH * count + 8f);
            GemBoardLook.Sunken(gui, offers);
            for (int i = 0; i < count; i++)
            {
                RectTransform r = HallMapWindow.Rect("Offer", offers, 4, 4 + i * rowH, w - 8, rowH - 2);
                Image back2 = r.gameObject.AddComponent<Image>();
                back2.color = new Color(1, 1, 1, 0);
                back2.raycastTarget = true;
                Row row = r.gameObject.AddComponent<Row>();
                row.Index = i;
                row.Back = back2;
                // The item cell sits in a square of the row's height at the left edge. The name
                // takes the middle, and the last 108 units hold the right-aligned price.
                row.Slot = HallMapWindow.MakeCell(gui, r, rowH / 2f, (rowH - 2f) / 2f, rowH - 6);
                row.Name = HallMapWindow.Label(r, "", rowH + 6, 0, w - rowH - 110f, rowH - 2, 15, TextAlignmentOptions.Left, GemBoardLook.Text.Name);
                row.Price = HallMapWindow.Label(r, "", w - 108f, 0, 96f, rowH - 2, 15, TextAlignmentOptions.Right, GemBoardLook.Text.Body);
                rows.Add(row);
            }

            // The footer starts 14 units below the offers list. Coins, purse, buttons and status
            // are all placed relative to this y.
            float y = 26f + rowH * count + 14f;
            coins = HallMapWindow.Label(window, "", 4, y + 8, w * 0.3f, 24, 15, TextAlignmentOptions.Left, GemBoardLook.Text.Body);
            // Кошелёк торговца рядом с монетой игрока: владелец должен ВИДЕТЬ, сколько выручит за свой хлам, а не догадываться
            // об этом по промаху продажи.
            purseLabel = HallMapWindow.Label(window, "", 4, y + 30, w * 0.36f, 22, 15, TextAlignmentOptions.Left, GemBoardLook.Text.Body);
            Vector2 bs = new Vector2(Mathf.Min(170f, w * 0.32f), 40f);
            // Buy sits on the left, Renew below it, and the sell toggle to the right of Buy.
            // Button offsets grow downward as negative y.
            buy = RunicAnvilWindow.VanillaButton(gui, window, new Vector2(w * 0.02f, -y - 20), bs, Buy);
            buyLabel = buy.GetComponentInChildren<TMP_Text>(true);
            HallMapWindow.PadKey(buy, "JoyButtonX");
            renew = RunicAnvilWindow.VanillaButton(gui, window, new Vector2(w * 0.02f, -y - 64), bs, Renew);
            renewLabel = renew.GetComponentInChildren<TMP_Text>(true);
            sellTab = RunicAnvilWindow.VanillaButton(gui, window, new Vector2(w * 0.02f + bs.x + 8, -y - 20), bs, ToggleSell);
            sellTabLabel = sellTab.GetComponentInChildren<TMP_Text>(true);
            HallMapWindow.PadKey(sellTab, "JoyButtonY");
            status = HallMapWindow.Label(window, "", 4, y + 90, w - 8, 40, 13, TextAlignmentOptions.Center, GemBoardLook.Text.Body);
            // Stays hidden until Refresh activates it in the same frame.
            window.gameObject.SetActive(false);
            seen = -1;
        }

        // --- продажа: ДВА режима в одном окне, второй кнопкой. ---

        /// <summary>Список предметов в режиме продажи, не из лавки, а из рюкзака игрока (<see cref="MerchantSale.Offers"/>).</summary>
        static List<ShopRow> SaleRows(Player p)
        {
            List<ShopRow> r = new List<ShopRow>();
            foreach (var o in MerchantSale.Offers(p))
            {
                ItemDrop.ItemData item = o.Item1;
                MerchantSale.Quote q = o.Item2;
                r.Add(new ShopRow
                {
                    Item = item,
                    Icon = item.GetIcon(),
                    Name = MerchantSale.NameOf(item),
                    Colour = Rarity.CanHave(item) ? (Color?)Rarity.Of(Rarity.Of(item)).Name : null,
                    Cost = 0,
                    Price = string.Format(L.Id("enc.sig.price", "{0} coins"), q.Total),
                });
            }
            return r;
        }

        /// <summary>
        /// Re-quotes the selected item on every draw. An unknown purse (negative) counts as able to
        /// pay, and the sell button stays clickable even when the merchant is short; only the label
        /// turns grey.
        /// </summary>
        static void DrawSale(Player p)
        {
            int mine = Merchants.Coins(p);
            coins.text = L.Id("enc.hmap.shop-purse", "Coins") + ": <color=#e5c581>" + mine + "</color>";
            if (armed != null && Time.unscaledTime > armedUntil) armed = null;
            int purse = Merchants.PurseOf(src.PurseZid);
            purseLabel.text = PurseText(purse);
            ShopRow current = sel >= 0 && sel < shown.Count ? shown[sel] : null;
            MerchantSale.Quote q = current != null ? MerchantSale.Of(p, current.Item) : null;
            bool affordable = q != null && (purse < 0 || purse >= q.Total);
            buy.interactable = q != null && !saleBusy;
            buyLabel.text = q == null ? L.Id("enc.sell.tab", "Sell")
                : armed == current.Item
                    ? L.Id("enc.sell.confirm", "Sure?")
                    : string.Format(L.Id("enc.sell.btn", "Sell for {0}"), q.Total);
            buyLabel.color = affordable ? GemBoardLook.NameC : new Color(0.6f, 0.57f, 0.52f);
            renew.gameObject.SetActive(false);
            // Status priority: a live toast first, then an empty-bag notice, then the merchant
            // being short, then the confirmation hint, and last the general hint with a scroll
            // count when the list overflows.
            status.text = Time.unscaledTime < toastUntil
                ? (toastBad ? "<color=#f08269>" : "<color=#b7cd8b>") + toast + "</color>"
                : shown.Count == 0 ? "<color=#9A9A9A>" + L.Id("enc.sell.none",
                    "You carry nothing this merchant buys: gear with a rarity, uniques, runes and currency, jewels, skill gems.") + "</color>"
                : q != null && !affordable ? "<color=#f08269>" + string.Format(L.Id("enc.sell.short",
                    "The merchant cannot pay that: {0} coins in the purse"), purse) + "</color>"
                : armed != null && current != null && armed == current.Item
                    ? "<color=#E7BE55>" + string.Format(L.Id("enc.sell.confirm-hint",
                        "Click Sell again to part with {0} for {1} coins"), MerchantSale.NameOf(current.Item), q.Total) + "</color>"
                    : "<color=#9A9A9A>" + (shown.Count > rows.Count ? string.Format(L.Id("enc.sell.scroll", "Scroll the list: {0} items"), shown.Count) + "  ·  " : "") + MerchantSale.Hint + "</color>";
        }

        /// <summary>
        /// A negative purse means no answer has arrived yet, so "..." is shown instead of a number.
        /// </summary>
        static string PurseText(int purse)
        {
            return "<color=#a3c9e6>" + string.Format(L.Id("enc.sell.purse", "Merchant's purse: {0}"),
                purse >= 0 ? purse.ToString() : "...") + "</color>";
        }

        /// <summary>
        /// Fills every visible row from shown, starting at SellOffset, then hands the footer to
        /// DrawSale in sell mode or fills the buy footer itself.
        /// </summary>
        static void Draw()
        {
            Player p = Player.m_localPlayer;
            shown = selling ? SaleRows(p) : src.Rows();
            info.text = src.Info;
            // More wares than built rows: skip drawing and force another pass. The next Refresh
            // computes a larger count from shown and rebuilds before Draw runs again.
            if (!selling && shown.Count > builtRows) { seen = -1; return; }
            if (selling)
            {
                // The bag may have shrunk since the last draw, so the scroll is clamped again and
                // a selection past the end is dropped.
                scroll = Mathf.Clamp(scroll, 0, Mathf.Max(0, shown.Count - rows.Count));
                if (sel >= shown.Count) sel = -1;
            }
            else if (sel >= shown.Count) sel = -1;
            // The sell tab and purse line appear only for sources that report a purse.
            bool forSale = !src.PurseZid.IsNone();
            sellTab.gameObject.SetActive(forSale);
            if (forSale) sellTabLabel.text = selling ? L.Id("enc.finds.tab-goods", "Goods") : L.Id("enc.sell.tab", "Sell");
            purseLabel.text = forSale ? PurseText(Merchants.PurseOf(src.PurseZid)) : "";

            for (int i = 0; i < rows.Count; i++)
            {
                int m = SellOffset + i;
                Row row = rows[i];
                // Rows past the end of shown are hidden rather than cleared.
                bool has = m < shown.Count;
                row.gameObject.SetActive(has);
                if (!has) continue;
                ShopRow room = shown[m];
                row.Slot.Icon.sprite = room.Icon;
                row.Slot.Icon.enabled = room.Icon != null;
                row.Slot.Icon.color = room.Sold ? new Color(1, 1, 1, 0.3f) : Color.white;
                if (row.Slot.Tip != null)
                {
                    // Real items use the item tooltip binding. Rows without an item fall back to
                    // the row's own name and tip text.
                    if (room.Item != null)
                    {
                        ItemDrop.ItemData item = room.Item;
                        ItemTooltip.Bind(row.Slot.Tip, item);
                        row.Slot.Tip.m_topic = Localization.instance.Localize(item.m_shared.m_name);
                        row.Slot.Tip.m_text = item.GetTooltip(-1);
                    }
                    else
                    {
                        ItemTooltip.Unbind(row.Slot.Tip);
                        row.Slot.Tip.m_topic = room.Name;
                        row.Slot.Tip.m_text = room.Tip;
                    }
                }
                row.Name.text = room.Name;
                row.Name.color = room.Sold ? new Color(0.6f, 0.58f, 0.52f) : (room.Colour ?? GemBoardLook.NameC);
                row.Price.text = room.Sold ? "<color=#9A9A9A>" + L.Id("enc.hmap.shop-sold", "sold") + "</color>" : room.Price;
                // The highlight compares the shown index, not the row index, so it follows the
                // item while scrolling.
                row.Back.color = m == sel ? new Color(1f, 0.85f, 0.5f, 0.18f) : new Color(1, 1, 1, 0);
            }

            if (selling) { DrawSale(p); return; }

            ShopRow current = sel >= 0 ? shown[sel] : null;
            int coinsNow = Merchants.Coins(p);
            int cost = current != null ? current.Cost : 0;
            coins.text = L.Id("enc.hmap.shop-purse", "Coins") + ": <color=#e5c581>" + coinsNow + "</color>";
            // A row that can be bought but costs too much only greys the label. The button stays
            // clickable, so Buy explains the shortage in a toast.
            bool canBuy = current != null && !current.Sold && !src.Busy;
            bool afford = canBuy && coinsNow >= cost;
            buy.interactable = canBuy;
            // A source-supplied Button text replaces the default price label.
            buyLabel.text = current != null && current.Button != null ? current.Button
                          : current != null ? string.Format(L.Id("enc.hmap.shop-buy", "Buy for {0}"), cost)
                          : L.Id("enc.hmap.shop-buy-none", "Buy");
            buyLabel.color = afford ? GemBoardLook.NameC : new Color(0.6f, 0.57f, 0.52f);

            // Renew is shown only for sources with a renew target, and it is clickable only while
            // the player carries the rune.
            bool reroute = src.RenewTarget != null;
            bool haveRune = HallMapShop.HasRune(p);
            renew.gameObject.SetActive(reroute);
            renew.interactable = haveRune;
            renewLabel.text = L.Id("enc.hmap.shop-renew", "New wares (rune)");
            renewLabel.color = haveRune ? GemBoardLook.NameC : new Color(0.6f, 0.57f, 0.52f);
            status.text = Time.unscaledTime < toastUntil
                ? (toastBad ? "<color=#f08269>" : "<color=#b7cd8b>") + toast + "</color>"
                : current != null && coinsNow < cost ? "<color=#f08269>"
                    + L.Id("enc.hmap.shop-poor", "Not enough coins") + "</color>" : "";
        }

        /// <summary>
        /// Shows a toast for three seconds and forces a redraw so it appears at once.
        /// </summary>
        static void Say(string t, bool bad)
        {
            toast = t;
            toastBad = bad;
            toastUntil = Time.unscaledTime + 3f;
            seen = -1;
        }

        /// <summary>Покупка выбранной строки: <see cref="Sell"/> в режиме продажи, иначе покупка в лавке.</summary>
        internal static void Buy()
        {
            if (selling) { Sell(); return; }
            Player p = Player.m_localPlayer;
            if (src == null || p == null || sel < 0 || sel >= shown.Count || src.Busy) return;
            ShopRow current = shown[sel];
            if (current.Sold) { Say(L.Id("enc.hmap.shop-gone", "Somebody bought it first"), true); return; }
            if (Merchants.Coins(p) < current.Cost) { Say(L.Id("enc.hmap.shop-poor", "Not enough coins"), true); return; }
            // The source reports its outcome through Say, which also forces the redraw.
            src.Buy(sel, Say);
            seen = -1;
        }

        /// <summary>
        /// Only sources with a purse can switch modes. Each switch starts at the top with no
        /// selection or confirmation, and asks for the purse right away.
        /// </summary>
        static void ToggleSell()
        {
            if (src == null || src.PurseZid.IsNone()) return;
            selling = !selling;
            scroll = 0;
            sel = -1;
            armed = null;
            toastUntil = 0;
            seen = -1;
            Merchants.AskPurse(src.PurseZid);
        }

        internal static void Sell()
        {
            Player p = Player.m_localPlayer;
            // saleBusy blocks a second sale until the reply or the ten-second timeout.
            if (src == null || p == null || sel < 0 || sel >= shown.Count || saleBusy) return;
            ShopRow current = shown[sel];
            MerchantSale.Quote q = MerchantSale.Of(p, current.Item);
            if (q == null) { Say(L.Id("enc.sell.refused", "The merchant does not buy that"), true); return; }
            // Quotes that need confirmation take two clicks on the same item within six seconds;
            // the first click only arms it.
            if (q.Confirm && armed != current.Item)
            {
                armed = current.Item;
                armedUntil = Time.unscaledTime + 6f;
                seen = -1;
                return;
            }
            armed = null;
            saleBusy = true;
            saleUntil = Time.unscaledTime + 10f;
            // The callback clears the busy flag. A paid sale plays the coin sound, tells the
            // source, and clears the selection because the item has left the bag.
            string queued = MerchantSale.Sell(p, current.Item, src.PurseZid, (string text, int coins, bool bad) =>
            {
                saleBusy = false;
                if (coins > 0)
                {
                    HallMapWindow.Fx("sfx_coins_placed");
                    src?.SoldOne();
                    sel = -1;
                }
                if (!string.IsNullOrEmpty(text)) Say(text, bad);
                seen = -1;
            });
            // A non-null return means the sale was not sent, so the busy flag is released at once
            // and the text shown as an error.
            if (queued != null) { saleBusy = false; Say(queued, true); }
            seen = -1;
        }

        internal static void Renew()
        {
            Player p = Player.m_localPlayer;
            string target = src?.RenewTarget;
            if (p == null || target == null) return;
            if (!HallMapShop.HasRune(p)) { Say(L.Id("enc.hmap.renew.no-rune", "No Rune of Renewed Trade in the bag"), true); return; }
            // Renewal errors come back as text; null means success.
            string err = HallMapShop.RenewNow(p, target);
            if (err != null) Say(err, true);
            seen = -1;
        }

        /// <summary>
        /// Gamepad controls apply only while the crafting panel is the inventory's active UI group.
        /// </summary>
        static bool PadActive()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !ZInput.IsGamepadActive()) return false;
            int g = gui.ActiveGroup;
            return g >= 0 && g < gui.m_uiGroups.Length && gui.m_uiGroups[g].transform == gui.m_crafting;
        }

        /// <summary>
        /// Up and down keep sel within 0..count-1, and up from -1 lands on 0. In sell mode scroll
        /// follows the selection: with 14 rows, moving to index 15 sets scroll to 2.
        /// </summary>
        static void Pad()
        {
            if (src == null || !PadActive() || shown.Count == 0) return;
            // An open popup takes all pad input.
            if (UnifiedPopup.IsVisible()) return;
            if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
            {
                sel = Mathf.Min(shown.Count - 1, sel + 1); armed = null; seen = -1;
            }
            if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp"))
            {
                sel = Mathf.Max(0, sel - 1); armed = null; seen = -1;
            }
            if (selling && sel >= 0)
            {
                if (sel < scroll) scroll = sel;
                else if (sel >= scroll + rows.Count) scroll = sel - rows.Count + 1;
            }
            if (ZInput.GetButtonDown("JoyButtonY")) ToggleSell();
            // A with nothing selected picks the first row. X acts like the Buy button, which sells
            // in sell mode.
            if (sel < 0 && ZInput.GetButtonDown("JoyButtonA")) { sel = 0; seen = -1; }
            if (ZInput.GetButtonDown("JoyButtonX")) Buy();
        }

        internal static void TestSelling(bool on)
        {
            // Goes through ToggleSell, so a source without a purse leaves the mode unchanged.
            if (selling != on) ToggleSell();
        }

        internal static bool TestSale(out string statusText)
        {
            statusText = status != null ? status.text : "";
            // Returns whether a sell confirmation is currently armed, along with the status line
            // text.
            return armed != null;
        }
        internal static string TestPurse { get { return purseLabel != null ? purseLabel.text : ""; } }
        internal static bool TestSaleBusy { get { return saleBusy; } }

        internal static int TestShown { get { return shown.Count; } }
        internal static ShopRow TestShownRow(int i) { return i >= 0 && i < shown.Count ? shown[i] : null; }

        internal static void TestSelect(int i) { Pick(i); }

        internal static bool TestBusy { get { return src != null && src.Busy; } }
        /// <summary>
        /// Reads a fresh list from the source, not the shown snapshot.
        /// </summary>
        internal static int TestRows { get { return src?.Rows().Count ?? 0; } }
        internal static ShopRow TestRow(int i)
        {
            List<ShopRow> rs = src?.Rows();
            return rs != null && i >= 0 && i < rs.Count ? rs[i] : null;
        }

        /// <summary>Строка окна: выбор ЛКМ, покупка двойным щелчком, прокрутка колесом в режиме продажи.</summary>
        sealed class Row : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IScrollHandler
        {
            internal int Index;
            internal HallMapWindow.Cell Slot;
            internal TMP_Text Name;
            internal TMP_Text Price;
            internal Image Back;

            public void OnScroll(PointerEventData e)
            {
                // The wheel scrolls one item per notch, and only in sell mode. Wheel up moves
                // toward the start of the list.
                if (selling && e.scrollDelta.y != 0f) Scroll(e.scrollDelta.y > 0f ? -1 : 1);
            }

            public void OnPointerClick(PointerEventData e)
            {
                Pick(SellOffset + Index);
                // A double click buys in buy mode. Selling always goes through the button, which
                // keeps the confirmation step.
                if (!selling && e.clickCount >= 2) Buy();
            }

            public void OnPointerEnter(PointerEventData e)
            {
                if (Slot.Tip != null) Slot.Tip.OnHoverStart(Slot.gameObject);
            }

            public void OnPointerExit(PointerEventData e)
            {
                UITooltip.HideTooltip();
            }
        }

        // --- Источник комнаты: ассортимент из ответа Merchants.Find ---

        sealed class RoomShop : ShopSource
        {
            readonly string id;
            /// <summary>
            /// Guards against overlapping purchases; it is cleared only when the merchant replies.
            /// </summary>
            bool buying;
            public RoomShop(string id) { this.id = id; }
            HallMapShop.View V { get { return HallMapShop.Views.TryGetValue(id, out HallMapShop.View v) ? v : null; } }
            public override string Title { get { return L.Id("enc.hmap.shop", "Hallvard Stone-Tally"); } }
            public override string Info
            {
                get
                {
                    HallMapShop.View v = V;
                    // Days left is floored at 0.1 and printed with at most one decimal in
                    // invariant culture: 3.0 prints "3", 0.04 prints "0.1".
                    return v != null
                        ? string.Format(L.Id("enc.level", "Level {0}"), v.Level) + "  ·  "
                          + string.Format(L.Id("enc.hmap.shop-next", "New wares in {0} days"), Mathf.Max(0.1f, v.DaysLeft).ToString("0.#", CultureInfo.InvariantCulture))
                        : L.Id("enc.hmap.shop-opening", "The merchant lays out his wares...");
                }
            }
            public override long Sig { get { return HallMapShop.Changes; } }
            public override bool Busy { get { return buying; } }
            public override string RenewTarget { get { return "gate:" + id; } }
            /// <summary>
            /// None while no view has arrived, which keeps the sell tab hidden.
            /// </summary>
            public override ZDOID PurseZid { get { return V?.Shop ?? ZDOID.None; } }

            public override List<ShopRow> Rows()
            {
                List<ShopRow> r = new List<ShopRow>();
                HallMapShop.View v = V;
                if (v == null) return r;
                for (int i = 0; i < v.Items.Count; i++)
                {
                    ItemDrop.ItemData it = v.Items[i];
                    // A null item gives a "?" name and no icon; its price still comes from the
                    // item's room definition.
                    RoomDef d = HallMapItems.DefOf(it);
                    bool sold = v.IsSold(i);
                    int cost = HallMapShop.Price(d);
                    r.Add(new ShopRow
                    {
                        Item = it,
                        Icon = it?.GetIcon(),
                        Name = it != null ? Localization.instance.Localize(it.m_shared.m_name) : "?",
                        Sold = sold,
                        Cost = cost,
                        Price = cost + " " + L.Id("enc.hmap.shop-coins", "coins"),
                    });
                }
                return r;
            }

            public override void Buy(int i, Action<string, bool> say)
            {
                HallMapShop.View v = V;
                Player p = Player.m_localPlayer;
                // Ignored while a purchase is pending or no view has arrived.
                if (v == null || p == null || buying) return;
                buying = true;
                // The shop id and player position are captured when the request is sent, and are
                // the ones used for delivery.
                ZDOID zid = v.Shop;
                Vector3 pos = p.transform.position;
                Merchants.Send(Merchants.Op.Find, zid, Merchants.NewNonce(), v.Period, i, null,
                    (code, list) =>
                    {
                        buying = false;
                        if (code == Merchants.Code.Ok && list != null)
                        {
                            // Every returned entry is delivered. Any other code reports either
                            // "bought first" or a failure noting that nothing was paid.
                            foreach (Merchants.Entry e in list)
                                Merchants.Deliver(e, zid, pos);
                            HallMapWindow.Fx("sfx_coins_placed");
                            say(L.Id("enc.hmap.shop-bought", "Bought"), false);
                        }
                        else
                        {
                            say(code == Merchants.Code.Gone
                                    ? L.Id("enc.hmap.shop-gone", "Somebody bought it first")
                                    : L.Id("enc.merch.failed", "The merchant has nothing of that kind for you - nothing was paid"),
                                true);
                        }
                        // The view is requested again after every reply, so sold markers and stock
                        // update.
                        HallMapShop.Ask(id);
                    });
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        static class Tick
        {
            /// <summary>
            /// Runs after most other Update postfixes. Exceptions are logged so a fault here cannot
            /// break the inventory's own update.
            /// </summary>
            [HarmonyPriority(Priority.Last - 13)]
            static void Postfix(InventoryGui __instance)
            {
                try { Refresh(__instance); }
                catch (Exception e) { LogOnce.Say("[Торговцы]", "окно: " + e.Message, true); }
            }
        }

        /// <summary>Прямое закрытие InventoryGui должно закрыть и окно.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        static class Hide
        {
            /// <summary>
            /// Covers hides that do not go through Close, such as the player dismissing the
            /// inventory.
            /// </summary>
            static void Postfix() { if (src != null) Restore(); }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeGamepadInput")]
        static class NoRecipePad
        {
            /// <summary>
            /// Skips the recipe list's gamepad handling while a shop is open, so the pad drives
            /// this window only.
            /// </summary>
            static bool Prefix() { return src == null; }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        static class NoCraft
        {
            /// <summary>
            /// Blocks crafting while a shop covers the crafting panel.
            /// </summary>
            static bool Prefix() { return src == null; }
        }
    }
}
