/*
 * Turns the game's store window into a front end for two merchants. One is a gamble stall that
 * sells a random item for each equipment category; the other is a trader whose store gets tabs for
 * its own goods, one-copy finds, and buying the player's gear. Harmony patches on StoreGui and
 * Trader replace the trader's stock with rows built here, restyle those rows, send the buy key to
 * Buy or SellSelected, and keep a details pane and a purse label beside the window. Two parallel
 * lists, rows (what the game draws) and meta (what each row means), are rebuilt together by Build
 * and share one index. Request callbacks clear the busy flag and call Refresh, and a per-frame
 * Update patch times out silent requests, polls the purse and rebuilds when a signature string
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters
{
    // The merchants on the game's store window:
    //  - Ragn's stall sells a random item of an equipment category at the
    //    stall's level; the list shows the rarity odds and the uniques that
    //    may drop.
    //  - Haldor's store gets three tabs: his own goods, his finds (one copy
    //    for everyone) and selling the player's gear to his purse.
    // Each request is answered by the merchant's side; a pane beside the list
    // shows the details of the selected row and the merchant's purse.
    public static class MerchantsUi
    {
        // Haldor's own goods, his finds, Ragn's gamble and selling to Haldor
        public enum Mode { Goods, Finds, Gamble, Sell }

        /// <summary>
        /// The active mode. In Goods every patch below returns early, so the game's own store
        /// behaviour runs untouched.
        /// </summary>
        public static Mode Now { get; private set; }
        /// <summary>
        /// OnShow and OpenRagn set at most one of Ragn and Haldor; which one is set decides the
        /// pages, tabs and purse shown.
        /// </summary>
        public static RagnStall Ragn { get; private set; }
        public static Trader Haldor { get; private set; }
        /// <summary>
        /// Index of the selected row in rows and meta. OnSelect's postfix keeps it in step with the
        /// game's list, and every mode switch or store open resets it to 0.
        /// </summary>
        static int selected;
        /// <summary>
        /// True from sending a request until its callback runs, or until OnUpdate sees busyUntil
        /// (send time plus 10 s) pass; Buy and SellSelected refuse while it is set.
        /// </summary>
        static bool busy;
        static float busyUntil;
        /// <summary>
        /// calmUntil is set 0.35 s after each send, a short lockout against a double press.
        /// nextLook and nextPurse pace the 0.5 s signature check and the 2 s purse request.
        /// </summary>
        static float calmUntil;
        static float nextLook;
        static float nextPurse;
        /// <summary>
        /// The sale item waiting for a second Sell press, compared by reference. armedUntil is the
        /// first press plus 6 s; OnBuyButton clears armed once that time has passed.
        /// </summary>
        static ItemDrop.ItemData armed;
        static float armedUntil;

        /// <summary>
        /// These field refs read private StoreGui state through AccessTools; m_trader tells which
        /// trader the open window belongs to.
        /// </summary>
        static readonly AccessTools.FieldRef<StoreGui, Trader> traderOf = AccessTools.FieldRefAccess<StoreGui, Trader>("m_trader");
        static readonly AccessTools.FieldRef<StoreGui, List<GameObject>> itemList = AccessTools.FieldRefAccess<StoreGui, List<GameObject>>("m_itemList");
        /// <summary>
        /// Private StoreGui methods called by reflection; Fill and Select check them for null
        /// before invoking.
        /// </summary>
        static readonly MethodInfo fill = AccessTools.Method(typeof(StoreGui), "FillList");
        static readonly MethodInfo select = AccessTools.Method(typeof(StoreGui), "SelectItem");

        /// <summary>
        /// Re-runs the game's list fill for g, after which the OnFill postfix restyles the new
        /// rows.
        /// </summary>
        static void Fill( StoreGui g ) { if (g != null && fill != null) fill.Invoke(g, null); }

        /// <summary>
        /// What one list row means. Gamble rows use Cat, Bases, Level, Odds and Uniques; find rows
        /// use Item, Slot, Level and Locked; sell rows use Item, Sale and Cat. A Slot of -1 marks a
        /// row that is not a find.
        /// </summary>
        sealed class Row
        {
            public Merchants.Cat Cat;
            public int Bases;
            public int Level;
            public float[] Odds;
            public List<string> Uniques = new List<string>();
            public ItemDrop.ItemData Item;
            public int Slot = -1;
            public bool Locked;
            public MerchantSale.Quote Sale;
        }

        /// <summary>
        /// Build appends to rows and meta in the same step, so entry i of one always describes
        /// entry i of the other.
        /// </summary>
        static readonly List<Trader.TradeItem> rows = new List<Trader.TradeItem>();
        static readonly List<Row> meta = new List<Row>();
        static string status = "";
        static string sig = "";

        internal static int RowCount { get { return meta.Count; } }
        internal static bool Busy { get { return busy; } }
        internal static string Status { get { return status; } }

        /// <summary>
        /// The accessors below bounds-check against their own list and return a neutral value out
        /// of range: null, -1, Sword, 0 or false.
        /// </summary>
        internal static ItemDrop.ItemData RowItem( int i )
        {
            return i >= 0 && i < meta.Count ? meta[i].Item : null;
        }

        internal static int RowSlot( int i )
        {
            return i >= 0 && i < meta.Count ? meta[i].Slot : -1;
        }

        internal static Merchants.Cat RowCat( int i )
        {
            return i >= 0 && i < meta.Count ? meta[i].Cat : Merchants.Cat.Sword;
        }

        /// <summary>
        /// Reads the price from rows, not meta, since only the drawn trade item carries it.
        /// </summary>
        internal static int RowPrice( int i )
        {
            return i >= 0 && i < rows.Count ? rows[i].m_price : 0;
        }

        internal static bool RowLocked( int i )
        {
            return i >= 0 && i < meta.Count && meta[i].Locked;
        }

        internal static string Details
        {
            // Empty until Make has created the pane's text.
            get { return info != null ? info.text : ""; }
        }

        internal static void Select( int i )
        {
            // Goes through the game's SelectItem so the OnSelect patches run; nothing happens
            // unless the store is visible with a trader and i lies within the drawn list.
            StoreGui g = StoreGui.instance;
            if (g != null && select != null && StoreGui.IsVisible() &&
                traderOf(g) != null && i >= 0 && i < itemList(g).Count)
                select.Invoke(g, new object[] { i, false });
        }

        /// <summary>
        /// Switch ignores the call when no Haldor is set or the mode is already m.
        /// </summary>
        internal static void SetTab( Mode m ) { Switch(m); }

        // The screen's own sell action: sells the selected row
        internal static bool Sell( int i )
        {
            // Sets selected directly rather than through SelectItem, then takes the same path as
            // the buy key on the sell page.
            if (i < 0 || i >= meta.Count) return false;
            selected = i;
            return SellSelected();
        }

        internal static bool Armed { get { return armed != null; } }

        // What the sell purse row currently shows (reader tests)
        internal static string PurseLabelText
        {
            get
            {
                // Empty while the purse label is hidden, which is the case for Ragn and the plain
                // store.
                return purseLabel != null && purseLabel.gameObject.activeInHierarchy
                    ? purseLabel.text : "";
            }
        }

        // rows with the game's tooltip wired (reader tests)
        internal static int TipsBound()
        {
            // Counts rows whose UITooltip topic equals the item's raw shared name, the topic
            // OnFill sets. Gamble rows have no Item and never count.
            StoreGui g = StoreGui.instance;
            if (g == null) return 0;
            int n = 0;
            List<GameObject> box = itemList(g);
            for (int i = 0; i < box.Count && i < meta.Count; i++)
            {
                UITooltip tip = box[i] != null ? box[i].GetComponent<UITooltip>() : null;
                if (tip != null && meta[i].Item != null &&
                    tip.m_topic == meta[i].Item.m_shared.m_name) n++;
            }
            return n;
        }

        // The icon of a category: the base with the lowest craft level
        static Sprite IconOf( List<GameObject> bases )
        {
            // Keeps the first base with the lowest craft level; for levels 3, 1, 1 the second base
            // wins. An empty list, or bases that all report int.MaxValue, leave best null and give
            // no icon.
            GameObject best = null;
            int bestLevel = int.MaxValue;
            foreach (GameObject b in bases)
            {
                int lvl = CraftLevel.OfPrefab(b.name);
                if (lvl < bestLevel) { bestLevel = lvl; best = b; }
            }
            ItemDrop drop = best != null ? best.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData.m_shared.m_icons.Length > 0
                ? drop.m_itemData.m_shared.m_icons[0] : null;
        }

        // The rows of the open store: Ragn's categories, the items Haldor
        // would buy, or Haldor's finds
        static void Build()
        {
            // Both lists are cleared first, so a missing player or merchant, or the Goods mode,
            // leaves an empty list.
            rows.Clear();
            meta.Clear();
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (Now == Mode.Gamble && Ragn != null)
            {
                // The stall's own level drives bases, odds, price and the loot context; the
                // context is only used here to ask which uniques can drop.
                int n = Ragn.Level;
                LootDrops.Context ctx = Merchants.Ctx(p, "ragn", Ragn.transform.position,
                    n, Merchants.BiomeOf(Ragn.transform.position));
                foreach (Merchants.Cat c in Merchants.Cats)
                {
                    List<GameObject> bases = Merchants.Bases(c, p, n);
                    // A category with no base open to the player at this level gets no row; an
                    // all-empty result makes Details_ say Ragn has nothing yet.
                    if (bases.Count == 0) continue;
                    List<LootCatalog.EntryDef> uq = Merchants.Uniques(c, ctx);
                    Row r = new Row
                    {
                        Cat = c, Bases = bases.Count, Level = n,
                        Odds = Merchants.Odds(c, uq.Count > 0)
                    };
                    foreach (LootCatalog.EntryDef e in uq)
                    {
                        // every unique that may drop, by its name
                        GameObject prefab = ObjectDB.instance?.GetItemPrefab(e.Id);
                        // Ids without a prefab in ObjectDB are skipped, so the shown names can be
                        // fewer than uq, while the odds still used uq's count.
                        if (prefab != null)
                            r.Uniques.Add(Localization.instance.Localize(
                                prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
                    }
                    // meta is filled before rows within the same iteration, which keeps the two
                    // lists aligned.
                    meta.Add(r);
                    // the list carries the name and a short odds tooltip; the
                    // full odds live in the panel beside it
                    rows.Add(new Trader.TradeItem
                    {
                        m_name = Merchants.CatName(c), m_icon = IconOf(bases),
                        m_price = Merchants.Price(c, n), m_tooltip = OddsText(r, false),
                        m_buyPlayerEffects = new EffectList()
                    });
                }
                return;
            }
            if (Now == Mode.Sell && Haldor != null)
            {
                // One row per offer from MerchantSale.Offers. Cat comes from the item's drop
                // prefab and falls back to the enum default when there is no prefab or CatOf gives
                // none.
                foreach ((ItemDrop.ItemData item, MerchantSale.Quote q) in
                    MerchantSale.Offers(p))
                {
                    meta.Add(new Row
                    {
                        Item = item, Sale = q,
                        Cat = item.m_dropPrefab != null ? Merchants.CatOf(item.m_dropPrefab).GetValueOrDefault() : default(Merchants.Cat)
                    });
                    // the price stands on its own line; the name stays bare
                    rows.Add(new Trader.TradeItem
                    {
                        m_name = MerchantSale.NameOf(item), m_icon = item.GetIcon(),
                        m_price = q.Total, m_tooltip = "",
                        m_buyPlayerEffects = new EffectList()
                    });
                }
                return;
            }
            if (Now == Mode.Finds && Haldor != null)
            {
                // The find stock lives on Haldor's ZDO; without a valid network view there are no
                // rows.
                ZNetView v = Haldor.GetComponent<ZNetView>();
                ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
                if (z == null) return;
                // Stock that is not current is built once by EnsureStock and then checked again;
                // if it is still not current, the list stays empty and Details_ shows the
                // unpacking message.
                if (!Finds.Current(z))
                {
                    // no stock for the current period yet: let Haldor build it
                    Finds.EnsureStock(Haldor);
                    if (!Finds.Current(z)) return;
                }
                int level = z.GetInt("pt.finds.lvl", 1);
                List<string> items = Finds.Items(z);
                // sold has one entry per stock item, and a non-empty entry means that copy is
                // gone. Because sold items are skipped, a row's list index can differ from its
                // Slot, which keeps the stock position for the purchase request.
                string[] sold = Finds.Sold(z, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    if (sold[i].Length > 0) continue;
                    ItemDrop.ItemData it = Merchants.Unpack(items[i]);
                    if (it == null) continue;
                    Row r = new Row
                    {
                        Slot = i, Item = it, Level = level,
                        Locked = !Finds.OpenTo(p, it, level),
                        Cat = Merchants.CatOf(it.m_dropPrefab).GetValueOrDefault()
                    };
                    meta.Add(r);
                    rows.Add(new Trader.TradeItem
                    {
                        m_name = Localization.instance.Localize(it.m_shared.m_name),
                        m_icon = it.GetIcon(), m_price = Merchants.FindPrice(it, level),
                        // the details panel describes the item
                        m_tooltip = "", m_buyPlayerEffects = new EffectList()
                    });
                }
            }
        }

        /// <summary>
        /// Uses one decimal for a positive share below 1 percent, or when the percent's fractional
        /// part is above 0.05. Examples: 0.125 gives 12.5%, 0.25 gives 25%, 0.004 gives 0.4%.
        /// </summary>
        static string Pct( float f )
        {
            float p = f * 100f;
            string s = f < 0.01f && f > 0f ? "0.0" : (f * 100f % 1f > 0.05f ? "0.0" : "0");
            return p.ToString(s) + "%";
        }

        /// <summary>
        /// Six-digit HTML colour without alpha, for TextMeshPro rich-text color tags.
        /// </summary>
        static string Hex( Color c ) { return "#" + ColorUtility.ToHtmlStringRGB(c); }

        // the odds tooltip / the lore panel: one table and its in-game share
        static string OddsText( Row r, bool full )
        {
            // Odds is read as common, magic, rare, unique at indices 0 to 3, matching tier and
            // rar, so it must hold at least four entries.
            StringBuilder a = new StringBuilder();
            string[] tier = { Rarity.Of(ItemRarity.Common).Shown, Rarity.Of(ItemRarity.Magic).Shown,
                              Rarity.Of(ItemRarity.Rare).Shown, Rarity.Of(ItemRarity.Unique).Shown };
            ItemRarity[] rar = { ItemRarity.Common, ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Unique };
            a.Append(string.Format(L.Id("enc.level", "Level {0}"), r.Level)).Append('\n');
            // Common and magic are always listed; the rare line is dropped when its odds are 0,
            // and the unique line when its odds are 0.
            for (int i = 0; i < 4; i++)
                // the table lists the rare and unique odds only when they can
                // land
                if ((i != 3 || r.Odds[3] > 0f) && (i != 2 || r.Odds[2] > 0f))
                    a.Append("<color=").Append(Hex(Rarity.Of(rar[i]).Name)).Append('>')
                        .Append(tier[i]).Append("  ").Append(Pct(r.Odds[i])).Append("</color>\n");
            // With no unique chance a grey note replaces the names. Otherwise the full text names
            // at most three uniques: five names show the first three plus " and 2 more".
            if (r.Odds[3] <= 0f)
                a.Append("<color=#9A9A9A>").Append(L.Id("enc.ragn.no-unique",
                    "No unique of this kind at this level")).Append("</color>\n");
            else if (full)
            {
                int show = Mathf.Min(3, r.Uniques.Count);
                a.Append("<color=#9A9A9A>").Append(L.Id("enc.ragn.uniques", "Uniques:")).Append(' ')
                    .Append(string.Join(", ", r.Uniques.GetRange(0, show)));
                if (r.Uniques.Count > show)
                    a.Append(string.Format(L.Id("enc.ragn.more", " and {0} more"),
                        r.Uniques.Count - show));
                a.Append("</color>\n");
            }
            // a trinket rolls no higher than magic, whatever the level
            if (r.Cat == Merchants.Cat.Trinket && full)
                a.Append("<color=#9A9A9A>").Append(L.Id("enc.ragn.trinket-cap",
                    "Trinkets are magic at most")).Append("</color>\n");
            if (full)
                a.Append('\n').Append(string.Format(L.Id("enc.ragn.bases",
                    "{0} possible bases"), r.Bases)).Append('\n');
            // The trailing newline is trimmed so callers add their own spacing.
            return a.ToString().TrimEnd('\n');
        }

        static void Details_()
        {
            // Rewrites the whole pane from Now and the selected row and does nothing before Make.
            // Goods has no branch because the pane is hidden there.
            if (info == null) return;
            StringBuilder a = new StringBuilder();
            Row r = selected >= 0 && selected < meta.Count ? meta[selected] : null;
            if (Now == Mode.Gamble)
            {
                if (r == null) a.Append(L.Id("enc.ragn.nothing",
                    "Ragn has nothing for you yet: no kind of equipment is open to you at this level"));
                else
                {
                    a.Append("<size=120%><b>").Append(Merchants.CatName(r.Cat)).Append("</b></size>\n");
                    // The price comes from rows at the same index as the meta row.
                    a.Append("<color=#9A9A9A>").Append(string.Format(
                        L.Id("enc.merch.price", "{0} coins"), rows[selected].m_price)).Append("</color>\n\n");
                    a.Append(OddsText(r, true)).Append("\n\n");
                    a.Append("<color=#9A9A9A>").Append(L.Id("enc.ragn.rule",
                        "The bundle is opened after paying. Level and odds come from this stall.")).Append("</color>");
                }
            }
            else if (Now == Mode.Finds)
            {
                // Three empty cases, checked in order: nothing at this level, an empty list while
                // the stock is not current (unpacking), and otherwise everything sold.
                if (r == null) a.Append(Finds.NoneAtLevel
                        ? L.Id("enc.finds.none", "Haldor found nothing worth selling this time. New finds come soon.")
                        : (rows.Count == 0 && Haldor != null &&
                          !Finds.Current(Haldor.GetComponent<ZNetView>()?.GetZDO())
                          ? L.Id("enc.finds.unpacking", "Haldor is unpacking new finds...")
                          : L.Id("enc.finds.empty", "Everything is sold. New finds come soon.")));
                else
                {
                    ItemDrop.ItemData it = r.Item;
                    // first the name's own rarity colour, then the tier label
                    Rarity.Style s = Rarity.Of(Rarity.Of(it));
                    a.Append("<size=120%><b><color=").Append(Hex(s.Name)).Append('>')
                        .Append(Localization.instance.Localize(it.m_shared.m_name))
                        .Append("</color></b></size>\n");
                    a.Append("<color=").Append(Hex(s.Label)).Append('>').Append(s.Shown)
                        .Append("</color>  <color=#9A9A9A>").Append(string.Format(
                        L.Id("enc.level", "Level {0}"), r.Level)).Append(" · ")
                        .Append(string.Format(L.Id("enc.merch.price", "{0} coins"), rows[selected].m_price))
                        .Append("</color>\n");
                    if (r.Locked) a.Append("<color=#e07a5f>").Append(L.Id("enc.finds.locked",
                        "Not open to you yet: learn the materials of its recipe")).Append("</color>\n");
                    a.Append("<color=#9A9A9A>").Append(L.Id("enc.finds.one",
                        "One copy for everyone: you get exactly this item")).Append("</color>\n\n");
                    // the item's own tooltip
                    a.Append("<size=85%>").Append(Localization.instance.Localize(
                        it.GetTooltip(-1))).Append("</size>");
                }
                // The countdown shows with or without a selection and is floored at 0.1, so it
                // never reads zero. With "0.#", 2.46 days reads 2.5 and 3 reads 3.
                a.Append("\n\n<color=#9A9A9A>").Append(string.Format(
                    L.Id("enc.finds.next", "New finds in {0} days"),
                    Mathf.Max(0.1f, Finds.DaysLeft()).ToString("0.#"))).Append("</color>");
            }
            else if (Now == Mode.Sell)
            {
                if (r == null) a.Append(L.Id("enc.sell.none",
                    "You carry nothing this merchant buys: gear with a rarity, uniques, runes and currency, jewels, skill gems."));
                else
                {
                    ItemDrop.ItemData it = r.Item;
                    // the coloured name, its rarity, the price on its own
                    // line, then the current tooltip
                    Rarity.Style s = Rarity.Of(Rarity.Of(it));
                    a.Append("<size=120%><b><color=").Append(Hex(s.Name)).Append('>')
                        .Append(MerchantSale.NameOf(it)).Append("</color></b></size>\n");
                    a.Append("<color=").Append(Hex(s.Label)).Append('>').Append(s.Shown)
                        .Append("</color>\n");
                    // The paid sum is the quote's Total, the same number the sell button shows.
                    a.Append("<color=#e5c581>").Append(string.Format(
                        L.Id("enc.sell.pays", "The merchant pays {0} coins"), r.Sale.Total)).Append("</color>\n\n");
                    a.Append("<size=85%>").Append(Localization.instance.Localize(
                        it.GetTooltip(-1))).Append("</size>");
                }
                a.Append("\n\n<color=#9A9A9A>").Append(MerchantSale.Hint).Append("</color>");
            }
            // Status comes last in every mode, so request results and confirm hints sit under the
            // details.
            if (status.Length > 0) a.Append("\n\n<color=#E7BE55>").Append(status).Append("</color>");
            info.text = a.ToString();
        }

        static void Make( StoreGui g )
        {
            // Builds the pane, tabs and purse label once per StoreGui instance; the early return
            // also needs panel to still exist, so a destroyed pane is rebuilt.
            if (madeFor == g && panel != null) return;
            madeFor = g;
            RectTransform root = (RectTransform)g.m_rootPanel.transform;
            panel = new GameObject("PoV_MerchDetails", typeof(RectTransform));
            panel.transform.SetParent(root, false);
            RectTransform r = (RectTransform)panel.transform;
            // Anchored at the window's top-right corner with the pivot at the pane's top-left, so
            // the x offset of 10 leaves a 10-unit gap right of the window.
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(10f, 0f);
            // a pane right of the store window, top-aligned with it and at
            // least 360 tall, drawn with the window's own frame graphic
            r.sizeDelta = new Vector2(340f, Mathf.Max(360f, root.rect.height));
            // Copying sprite, type, colour and material makes the pane look like the window;
            // without a frame image it gets a dark translucent fill.
            Image frame = panel.AddComponent<Image>();
            Image ikea = g.m_rootPanel.GetComponent<Image>();
            if (ikea == null)
            {
                // the window's frame may sit on a direct child
                foreach (Image im in g.m_rootPanel.GetComponentsInChildren<Image>(true))
                    if (im.transform.parent == root && im.sprite != null) { ikea = im; break; }
            }
            if (ikea != null)
            {
                frame.sprite = ikea.sprite;
                frame.type = ikea.type;
                frame.color = ikea.color;
                frame.material = ikea.material;
            }
            else frame.color = new Color(0.08f, 0.07f, 0.06f, 0.92f);
            GameObject t = new GameObject("text", typeof(RectTransform));
            t.transform.SetParent(panel.transform, false);
            RectTransform tr = (RectTransform)t.transform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(18f, 16f); tr.offsetMax = new Vector2(-18f, -16f);
            // the game's own font, left-aligned inside the pane
            TextMeshProUGUI t2 = t.AddComponent<TextMeshProUGUI>();
            t2.font = g.m_coinText.font;
            t2.fontSize = 18f;
            t2.color = UiKit.Body; t2.richText = true;
            t2.alignment = TextAlignmentOptions.TopLeft;
            t2.textWrappingMode = TextWrappingModes.Normal;
            // Long tooltips are cut with an ellipsis instead of spilling past the pane, and
            // raycastTarget off keeps the text from catching clicks.
            t2.overflowMode = TextOverflowModes.Ellipsis;
            t2.raycastTarget = false;
            info = t2;
            // three tab buttons above the store window
            float regBtnW = Mathf.Min(148f, (root.rect.width - 28f - 16f) / 3f);
            goods = Tab(g, root, 0, regBtnW, L.Id("enc.finds.tab-goods", "Goods"),
                () => Switch(Mode.Goods));
            finds = Tab(g, root, 1, regBtnW, L.Id("enc.finds.tab", "Finds"),
                () => Switch(Mode.Finds));
            sell = Tab(g, root, 2, regBtnW, L.Id("enc.sell.tab", "Sell"),
                () => Switch(Mode.Sell));
            // Everything starts hidden; Show and Tabs reveal the parts each mode needs.
            panel.SetActive(false);
            goods.gameObject.SetActive(false);
            finds.gameObject.SetActive(false);
            sell.gameObject.SetActive(false);
            // the merchant's purse at the bottom right of the store window
            GameObject pl = new GameObject("PoV_MerchPurse", typeof(RectTransform));
            pl.transform.SetParent(root, false);
            RectTransform prt = (RectTransform)pl.transform;
            // Bottom-right anchor and pivot, inset by 14 and 16, 36 percent of the window wide and
            // 50 tall.
            prt.anchorMin = prt.anchorMax = new Vector2(1f, 0f);
            prt.pivot = new Vector2(1f, 0f);
            prt.anchoredPosition = new Vector2(-14f, 16f);
            prt.sizeDelta = new Vector2(root.rect.width * 0.36f, 50f);
            purseLabel = pl.AddComponent<TextMeshProUGUI>();
            purseLabel.font = g.m_coinText.font;
            purseLabel.fontSize = 15f;
            purseLabel.color = new Color(0.63f, 0.79f, 0.90f);
            purseLabel.alignment = TextAlignmentOptions.BottomRight;
            purseLabel.textWrappingMode = TextWrappingModes.Normal;
            purseLabel.raycastTarget = false;
            purseLabel.richText = true;
            pl.SetActive(false);

            // the game's buy text, whatever it currently says
            buyLabel = g.m_buyButton != null
                ? g.m_buyButton.GetComponentInChildren<TMP_Text>(true) : null;
            buyWord = buyLabel != null ? buyLabel.text : "";
        }

        // the game's buy button, cloned at a slot, relabelled, with its own
        // handler; its gamepad prompt and its tooltip go
        static UnityEngine.UI.Button Tab( StoreGui g, RectTransform root, int i, float w,
            string label, Action click )
        {
            // The clone is parented to the window root. Its UIGamePad components and hint objects
            // are destroyed so it has no gamepad prompt, and its tooltip goes too.
            GameObject b = UnityEngine.Object.Instantiate(g.m_buyButton.gameObject, root, false);
            b.name = "PoV_MerchTab" + i;
            foreach (UIGamePad p in b.GetComponentsInChildren<UIGamePad>(true))
            {
                if (p.m_hint != null) UnityEngine.Object.Destroy(p.m_hint);
                UnityEngine.Object.Destroy(p);
            }
            UITooltip tip = b.GetComponent<UITooltip>();
            if (tip != null) UnityEngine.Object.Destroy(tip);
            RectTransform rr = (RectTransform)b.transform;
            // just above the top-left corner of the store window
            rr.anchorMin = rr.anchorMax = new Vector2(0f, 1f);
            rr.pivot = new Vector2(0f, 0f);
            // Pivot at the bottom-left with a top-left anchor puts the button 6 units above the
            // window. With w = 118 the three x positions are 14, 140 and 266.
            rr.anchoredPosition = new Vector2(14f + i * (w + 8f), 6f);
            rr.sizeDelta = new Vector2(w, 40f);
            UnityEngine.UI.Button bt = b.GetComponent<UnityEngine.UI.Button>();
            // A fresh event drops any listeners serialized on the cloned buy button, so a click
            // runs only click.
            bt.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
            bt.onClick.AddListener(() => click());
            bt.interactable = true;
            TMP_Text l = b.GetComponentInChildren<TMP_Text>(true);
            if (l != null) l.text = label;
            return bt;
        }

        static void Tabs()
        {
            if (goods == null || finds == null || sell == null) return;
            // The tabs show only for Haldor outside the gamble mode; the active tab's label is
            // gold and the others dim.
            bool two = Haldor != null && Now != Mode.Gamble;
            goods.gameObject.SetActive(two);
            finds.gameObject.SetActive(two);
            sell.gameObject.SetActive(two);
            if (!two) return;
            foreach (var pair in new[] { (goods, Mode.Goods), (finds, Mode.Finds), (sell, Mode.Sell) })
            {
                TMP_Text l = pair.Item1.GetComponentInChildren<TMP_Text>(true);
                if (l != null) l.color = Now == pair.Item2 ? UiKit.Gold : UiKit.Dim;
            }
        }

        static void Switch( Mode m )
        {
            StoreGui g = StoreGui.instance;
            // Needs an open store and Haldor, and a different mode; otherwise nothing changes.
            if (g == null || Haldor == null || Now == m) return;
            Now = m;
            selected = 0;
            status = "";
            armed = null;
            // Rows and sig are rebuilt before Fill, so the next signature check in OnUpdate sees
            // no change and does not rebuild again.
            Build();
            sig = Sig();
            if (m == Mode.Finds)
            {
                // Opening the finds page settles with Haldor's ZDO id, or ZDOID.None when he has
                // no ZDO.
                var id = Haldor.GetComponent<ZNetView>()?.GetZDO()?.m_uid;
                Merchants.Settle(id ?? ZDOID.None, Haldor.transform.position);
            }
            Fill(g);
            Show(g);
        }

        static ZDOID MerchantZid
        {
            get
            {
                // Haldor's ZDO id when he is set, else Ragn's stall id, else ZDOID.None.
                if (Haldor != null)
                    return Haldor.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
                return Ragn != null ? Ragn.Zid : ZDOID.None;
            }
        }

        static void Show( StoreGui g )
        {
            // Make must come first, since Tabs and the pane below use what it creates.
            Make(g);
            Tabs();
            bool shown = Now != Mode.Goods;
            panel.SetActive(shown);
            if (g.m_sellButton != null)
                g.m_sellButton.gameObject.SetActive(Now != Mode.Gamble && Now != Mode.Sell);
            purseLabel.gameObject.SetActive(Haldor != null);
            if (Haldor != null)
            {
                // Zeroing nextPurse makes the next Update ask for the purse at once instead of
                // waiting up to 2 s.
                nextPurse = 0f;
                UpdatePurseLabel();
            }
            if (shown) Details_();
        }

        // the merchant's purse, "..." until Merchants.AskPurse has answered
        static void UpdatePurseLabel()
        {
            if (purseLabel == null) return;
            // PurseOf gives a negative value while the amount is unknown, shown as "...".
            int mine = Merchants.PurseOf(MerchantZid);
            purseLabel.text = string.Format(L.Id("enc.sell.purse", "Merchant's purse: {0}"),
                mine >= 0 ? mine.ToString() : "...");
        }

        // the full odds text of a row (tooltip in Ragn's shop window)
        internal static string RowTip( int i )
        {
            return i >= 0 && i < meta.Count ? OddsText(meta[i], true) : "";
        }

        // Talking to Ragn's stall opens his own shop window
        internal static void OpenRagn( RagnStall s )
        {
            // The rows and sig are built before the window opens, so its first Rows call has data.
            Ragn = s;
            Haldor = null;
            Now = Mode.Gamble;
            selected = 0;
            status = "";
            busy = false;
            Build();
            sig = Sig();
            HallMapShopWindow.Open(new RagnShop(s));
            // opening the window may have reset Ragn and its rows
            Now = Mode.Gamble;
            Ragn = s;
            if (rows.Count == 0) Build();
            // Settle runs after the window is open, with the stall's id and position.
            Merchants.Settle(s.Zid, s.transform.position);
        }

        // One buy request, type by which store is open (Ragn's bundle needs
        // the category, Haldor's find needs the period and slot)
        internal static bool Buy( int index )
        {
            Player p = Player.m_localPlayer;
            StoreGui g = StoreGui.instance;
            // The gamble mode may run without a StoreGui, since Ragn uses his own window. The
            // checks run in order: player, store and index; busy or calm; a free slot; enough
            // coins; locked. The last three tell the player why; with price 50 and 40 coins the
            // missing-requirement message shows.
            if (p == null || (g == null && Now != Mode.Gamble) ||
                index < 0 || index >= meta.Count) return false;
            if (busy || Time.unscaledTime < calmUntil) return false;
            Row r = meta[index];
            int price = rows[index].m_price;
            if (!p.GetInventory().HaveEmptySlot())
            {
                p.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }
            if (Merchants.Coins(p) < price)
            {
                p.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                return false;
            }
            if (r.Locked)
            {
                p.Message(MessageHud.MessageType.Center, L.Id("enc.finds.locked",
                    "Not open to you yet: learn the materials of its recipe"));
                return false;
            }
            // The flags are set before sending: a 10 s answer window, and a 0.35 s calm against
            // repeat presses.
            busy = true;
            busyUntil = Time.unscaledTime + 10f;
            calmUntil = Time.unscaledTime + 0.35f;
            string nonce = Merchants.NewNonce();
            if (Now == Mode.Gamble && Ragn != null)
            {
                // The stall, its id and its position are captured, so the callback can deliver
                // there even after Ragn has been cleared.
                RagnStall rg = Ragn;
                ZDOID rz = rg.Zid;
                Vector3 rp = rg.transform.position;
                status = L.Id("enc.ragn.rolling", "Ragn throws the bones...");
                Details_();
                // The category is sent as its integer value, with 0 in the slot field.
                Merchants.Send(Merchants.Op.Gamble, rz, nonce, (int)r.Cat, 0, null,
                    (code, list) =>
                    {
                        busy = false;
                        status = "";
                        // Only the first returned entry is delivered; any other answer shows the
                        // refused message, and Refresh redraws either way.
                        if (code == Merchants.Code.Ok && list != null && list.Count > 0)
                            Merchants.Deliver(list[0], rz, rp);
                        else status = L.Id("enc.merch.refused",
                            "The merchant could not sell that - nothing was paid");
                        Refresh();
                    });
                return true;
            }
            if (Now == Mode.Finds && Haldor != null)
            {
                ZDO hz = Haldor.GetComponent<ZNetView>()?.GetZDO();
                // Without Haldor's ZDO no request goes out, so busy is cleared again.
                if (hz == null) { busy = false; return false; }
                ZDOID zid = hz.m_uid;
                Vector3 pos = Haldor.transform.position;
                // Sends the stock period read from the ZDO (-1 when absent) and the row's Slot,
                // the find's position in the stock rather than its list index. A Gone answer gets
                // its own sold-out message.
                Merchants.Send(Merchants.Op.Find, zid, nonce,
                    hz.GetInt("pt.finds.period", -1), r.Slot, null,
                    (code, list) =>
                    {
                        busy = false;
                        status = "";
                        if (code == Merchants.Code.Ok && list != null && list.Count > 0)
                            Merchants.Deliver(list[0], zid, pos);
                        else status = code == Merchants.Code.Gone
                            ? L.Id("enc.finds.gone", "Someone was quicker - this find is sold")
                            : L.Id("enc.merch.refused",
                                "The merchant could not sell that - nothing was paid");
                        Refresh();
                    });
                return true;
            }
            // Any other mode and merchant pair sends nothing and releases busy.
            busy = false;
            return false;
        }

        static void Refresh()
        {
            // In the gamble mode only the lists are rebuilt; Ragn's window reads them through
            // RagnShop and notices the change through its Sig.
            if (Now == Mode.Gamble)
            {
                Build();
                sig = Sig();
                return;
            }
            StoreGui g = StoreGui.instance;
            // Other modes redraw only while the store is visible and not on Goods, and sig is
            // updated so OnUpdate does not rebuild a second time.
            if (g == null || !StoreGui.IsVisible() || Now == Mode.Goods) return;
            Rebuild(g);
            sig = Sig();
        }

        // refill the window; on the sell page the selection stays on the same
        // item while it is there, else on the same place
        static void Rebuild( StoreGui g )
        {
            // On the sell page the selection follows the same item object; if it is gone, the old
            // index is clamped. For example, selection 4 with 3 rows left becomes 2.
            ItemDrop.ItemData was = Now == Mode.Sell && selected >= 0 && selected < meta.Count
                ? meta[selected].Item : null;
            int keep = selected;
            Build();
            Fill(g);
            // Other modes return after Fill without selecting again.
            if (Now != Mode.Sell) return;
            int i = was != null ? meta.FindIndex(r => r.Item == was) : -1;
            if (i < 0) i = Mathf.Min(keep, meta.Count - 1);
            if (select != null) select.Invoke(g, new object[] { i, false });
        }

        // Sells the selected row to Haldor; an item whose quote asks for it
        // needs a second press within six seconds
        internal static bool SellSelected()
        {
            Player p = Player.m_localPlayer;
            StoreGui g = StoreGui.instance;
            // Works only on the sell page with Haldor, an open store, no request in flight, the
            // calm time passed and a selected row.
            if (p == null || g == null || Now != Mode.Sell || Haldor == null ||
                busy || Time.unscaledTime < calmUntil) return false;
            Row r = selected >= 0 && selected < meta.Count ? meta[selected] : null;
            if (r == null) return false;
            // A quote that asks for confirmation first arms its item, shows the hint and returns
            // false; a second press on the same item, by reference, goes through. Pressing on
            // another row arms that row instead.
            if (r.Sale.Confirm && !ReferenceEquals(armed, r.Item))
            {
                armed = r.Item;
                armedUntil = Time.unscaledTime + 6f;
                status = string.Format(L.Id("enc.sell.confirm-hint",
                    "Click Sell again to part with {0} for {1} coins"),
                    MerchantSale.NameOf(r.Item), r.Sale.Total);
                Details_();
                return false;
            }
            ItemDrop.ItemData item = r.Item;
            // The id, trader and player position are captured before sending, so the callback uses
            // them even if the store has changed since.
            ZDOID zid = MerchantZid;
            busy = true;
            busyUntil = Time.unscaledTime + 10f;
            calmUntil = Time.unscaledTime + 0.35f;
            armed = null;
            status = "";
            Trader trader = traderOf(g);
            Vector3 at = p.transform.position;
            // The callback clears busy, shows the returned text, plays the sell effects and calls
            // the trader's OnSold when coins were paid, then refreshes. Exceptions from OnSold are
            // swallowed.
            string refused = MerchantSale.Sell(p, item, zid, (text, coins, bad) =>
            {
                busy = false;
                status = text;
                if (coins > 0 && StoreGui.instance != null)
                {
                    StoreGui.instance.m_sellEffects.Create(at, Quaternion.identity);
                    if (trader != null) try { trader.OnSold(); } catch { }
                }
                Refresh();
            });
            // A non-null return is handled as an immediate refusal: busy is cleared and the text
            // is shown.
            if (refused != null)
            {
                busy = false;
                status = refused;
                Details_();
                return false;
            }
            return true;
        }

        static string Sig()
        {
            // A cheap summary of what the current page's rows depend on; OnUpdate compares it
            // every 0.5 s and rebuilds on any difference. For finds it joins the period now, the
            // stored period, the sold record, the stock string's length and the player's coins.
            if (Now == Mode.Finds && Haldor != null)
            {
                ZDO z = Haldor.GetComponent<ZNetView>()?.GetZDO();
                return z != null
                    ? Finds.PeriodNow(z) + "/" + z.GetInt("pt.finds.period", -1) + "/" +
                      z.GetString("pt.finds.sold", "") + "/" +
                      z.GetString("pt.finds.items", "").Length + "/" + Merchants.Coins(Player.m_localPlayer)
                    : "";
            }
            // The letter prefixes keep the sell and gamble signatures distinct; Goods always gives
            // an empty one.
            if (Now == Mode.Sell) return "s" + MerchantSale.BagSig(Player.m_localPlayer);
            if (Now == Mode.Gamble) return "g" + Merchants.Coins(Player.m_localPlayer);
            return "";
        }

        // the details pane and its controls
        static StoreGui madeFor;
        static GameObject panel;
        static TMP_Text info;
        static TMP_Text purseLabel;
        static TMP_Text buyLabel;
        static string buyWord;
        static UnityEngine.UI.Button goods;
        static UnityEngine.UI.Button finds;
        static UnityEngine.UI.Button sell;

        // the store opens: which merchant it is, and our rows for it
        [HarmonyPatch(typeof(StoreGui), "Show")]
        static class OnShow
        {
            /// <summary>
            /// Reopening the same trader while the window is visible keeps the current state.
            /// Otherwise a stall trader becomes Ragn, a trader that Finds.IsHaldor accepts becomes
            /// Haldor, and any other leaves both null in Goods, so every patch stays out.
            /// </summary>
            static void Prefix( StoreGui __instance, Trader trader )
            {
                RagnStall stall = trader != null ? trader.GetComponent<RagnStall>() : null;
                if (traderOf(__instance) == trader && StoreGui.IsVisible()) return;
                Ragn = stall;
                Haldor = stall == null && Finds.IsHaldor(trader) ? trader : null;
                Now = Ragn != null ? Mode.Gamble : Mode.Goods;
                selected = 0;
                status = "";
                busy = false;
                // The rows are built in the prefix, before the game's Show body runs.
                Build();
                sig = Sig();
            }

            static void Postfix( StoreGui __instance )
            {
                try
                {
                    // A failure here is logged once instead of breaking the game's Show; pending
                    // deliveries for the local player are handed out on every open.
                    Show(__instance);
                    if (Ragn != null) Merchants.Settle(Ragn.Zid, Ragn.transform.position);
                    if (Haldor != null)
                    {
                        ZDOID id = MerchantZid;
                        if (!id.IsNone())
                        {
                            // For Haldor the purse is asked for right away, so the label soon
                            // replaces "...".
                            Merchants.Settle(id, Haldor.transform.position);
                            Merchants.AskPurse(id);
                        }
                    }
                    Merchants.GivePending(Player.m_localPlayer);
                }
                catch (Exception e) { LogOnce.Say("[Торговцы]", "окно: " + e.Message, true); }
            }
        }

        // the store closes: our state and controls go, the game's buy text
        // and sell button come back
        [HarmonyPatch(typeof(StoreGui), "Hide")]
        static class OnHide
        {
            static void Postfix( StoreGui __instance )
            {
                // Resets every piece of merchant state and hides this file's controls. The game's
                // buy text and sell button come back, since Show and OnBuyButton changed them.
                Now = Mode.Goods;
                Ragn = null;
                Haldor = null;
                rows.Clear();
                meta.Clear();
                busy = false;
                status = "";
                if (panel != null) panel.SetActive(false);
                if (goods != null) goods.gameObject.SetActive(false);
                if (finds != null) finds.gameObject.SetActive(false);
                if (sell != null) sell.gameObject.SetActive(false);
                if (purseLabel != null) purseLabel.gameObject.SetActive(false);
                armed = null;
                if (buyLabel != null) buyLabel.text = buyWord;
                if (__instance.m_sellButton != null)
                    __instance.m_sellButton.gameObject.SetActive(true);
            }
        }

        // the open trader lists our rows instead of its own stock
        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        static class Items
        {
            static void Postfix( Trader __instance, ref List<Trader.TradeItem> __result )
            {
                // The stock is replaced only outside Goods and only for the trader the open window
                // belongs to, with a new list copied from rows.
                if (Now == Mode.Goods) return;
                StoreGui g = StoreGui.instance;
                if (g == null || traderOf(g) != __instance) return;
                __result = new List<Trader.TradeItem>(rows);
            }
        }

        // Our rows get the item's tooltip and the name's rarity colour
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        static class OnFill
        {
            static void Postfix( StoreGui __instance )
            {
                // box and meta are walked together by index, stopping at the shorter one.
                if (Now == Mode.Goods) return;
                try
                {
                    List<GameObject> box = itemList(__instance);
                    RectTransform anchor = __instance.m_tooltipAnchor;
                    for (int i = 0; i < box.Count && i < meta.Count; i++)
                    {
                        GameObject row = box[i];
                        Row r = meta[i];
                        if (row == null) continue;
                        TMP_Text title = row.transform.Find("name")?.GetComponent<TMP_Text>();
                        // On the sell page the row's icon and price are forced to white.
                        if (Now == Mode.Sell)
                        {
                            // on the sell page icon and price are drawn white
                            Image ic = row.transform.Find("icon")?.GetComponent<Image>();
                            if (ic != null) ic.color = Color.white;
                            TMP_Text pr = Utils.FindChild(row.transform, "price",
                                Utils.IterativeSearchType.DepthFirst)?.GetComponent<TMP_Text>();
                            if (pr != null) pr.color = Color.white;
                        }
                        // Gamble rows have no Item and keep the tooltip text that Build put in
                        // m_tooltip; item rows get the item's own tooltip and rarity colour, and
                        // locked finds are grey.
                        if (r.Item == null) continue;
                        UITooltip tip = row.GetComponent<UITooltip>();
                        if (tip != null)
                        {
                            ItemTooltip.Bind(tip, r.Item);
                            tip.Set(r.Item.m_shared.m_name,
                                r.Item.GetTooltip(-1), anchor,
                                default(Vector2));
                        }
                        // the row name's own rarity colour
                        if (title != null)
                            title.color = r.Locked ? Color.grey : Rarity.Of(Rarity.Of(r.Item)).Name;
                    }
                    // The pane is rewritten after every fill, so it matches the new rows.
                    Details_();
                }
                catch (Exception e) { LogOnce.Say("[Торговцы]", "список: " + e.Message, true); }
            }
        }

        // keyboard/pad: the cursor never passes our last row
        [HarmonyPatch(typeof(StoreGui), "SelectItem")]
        static class OnSelect
        {
            static void Prefix( ref int index )
            {
                // Clamps the cursor to the last row; with no rows this gives -1.
                if (Now != Mode.Goods && index >= rows.Count) index = rows.Count - 1;
            }

            static void Postfix( int index )
            {
                if (Now == Mode.Goods) return;
                // Moving to another row drops a pending sell confirmation.
                if (index != selected) armed = null;
                selected = index;
                Details_();
            }
        }

        // the buy button follows our rows: the sell page names the price, a
        // busy or locked row disables it
        [HarmonyPatch(typeof(StoreGui), "UpdateBuyButton")]
        static class OnBuyButton
        {
            static void Postfix( StoreGui __instance )
            {
                // Outside the sell page, whatever the game wrote on the button is replaced by the
                // saved buy word.
                if (Now != Mode.Sell && buyLabel != null &&
                    buyWord != null && buyLabel.text != buyWord)
                    buyLabel.text = buyWord;   // the game wrote a price
                if (Now == Mode.Goods) return;
                UITooltip tip = __instance.m_buyButton.GetComponent<UITooltip>();
                Row r = selected >= 0 && selected < meta.Count ? meta[selected] : null;
                if (Now == Mode.Sell)
                {
                    // An expired confirmation is dropped first, so the label goes back to the
                    // price.
                    if (armed != null && Time.unscaledTime > armedUntil) armed = null;
                    int purse = Merchants.PurseOf(MerchantZid);
                    // Selling needs a row, no request in flight, the calm time passed, and a purse
                    // that is unknown (negative) or covers the total. A purse of 80 against a
                    // total of 120 disables the button.
                    __instance.m_buyButton.interactable = r != null && !busy &&
                        Time.unscaledTime >= calmUntil &&
                        (purse < 0 || purse >= r.Sale.Total);
                    if (tip != null) tip.m_text = "";
                    if (buyLabel != null)
                        buyLabel.text = r == null ? L.Id("enc.sell.tab", "Sell")
                            : (ReferenceEquals(armed, r.Item)
                                ? L.Id("enc.sell.confirm", "Sure?")
                                : string.Format(L.Id("enc.sell.btn", "Sell for {0}"), r.Sale.Total));
                    return;
                }
                // In the gamble and finds modes a request in flight or the calm time disables the
                // button; a locked row disables it with the lock reason as tooltip; with no row it
                // is disabled. Otherwise the game's own state stays.
                if (busy || Time.unscaledTime < calmUntil)
                {
                    __instance.m_buyButton.interactable = false;
                    if (tip != null) tip.m_text = "";
                    return;
                }
                if (r != null && r.Locked)
                {
                    __instance.m_buyButton.interactable = false;
                    if (tip != null) tip.m_text = L.Id("enc.finds.locked",
                        "Not open to you yet: learn the materials of its recipe");
                    return;
                }
                if (r == null)
                    __instance.m_buyButton.interactable = false;
            }
        }

        // a purchase of Haldor's own goods pays into his purse: the coins the
        // player lost go to it
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        static class GoodsPaid
        {
            static void Prefix( out int __state )
            {
                // Keeps the coin count from before a Goods purchase from Haldor, or -1 otherwise.
                // Outside Goods OnBuy skips the game's method, but this postfix still runs and
                // returns at -1.
                __state = Now == Mode.Goods && Haldor != null
                    ? Merchants.Coins(Player.m_localPlayer) : -1;
            }

            static void Postfix( int __state )
            {
                if (__state < 0) return;
                // Going from 200 to 150 coins tops Haldor's purse up by 50; no loss means no
                // top-up.
                int spent = __state - Merchants.Coins(Player.m_localPlayer);
                if (spent > 0) Merchants.TopUp(MerchantZid, spent);
            }
        }

        // the store's buy key: Ragn's button buys from him, Haldor's buys the
        // selected find, Haldor's sell page sells the selected item; Goods
        // goes to the game unchanged
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        static class OnBuy
        {
            static bool Prefix()
            {
                // Outside Goods, returning false skips the game's purchase, and an exception still
                // releases busy.
                if (Now == Mode.Goods) return true;
                try
                {
                    if (Now == Mode.Sell) SellSelected();
                    else Buy(selected);
                }
                catch (Exception e) { LogOnce.Say("[Торговцы]", "покупка: " + e.Message, true); busy = false; }
                return false;
            }
        }

        // gamepad tab switch, a request without an answer, the purse poll,
        // and a rebuild when the stock, the period or the coins changed
        // under the player
        [HarmonyPatch(typeof(StoreGui), "Update")]
        static class OnUpdate
        {
            static void Postfix( StoreGui __instance )
            {
                // Does nothing unless a merchant is set. The request timeout comes before the
                // visibility check, so it also serves Ragn's own window.
                if (Ragn == null && Haldor == null) return;
                if (busy && Time.unscaledTime > busyUntil)
                {
                    busy = false;
                    status = Now == Mode.Sell
                        ? L.Id("enc.sell.timeout", "No answer - the item stays with you. Try again.")
                        : L.Id("enc.merch.timeout", "No answer - nothing was paid. Try again.");
                    Details_();
                }
                // Ragn's own shop window needs only the timeout above; the rest needs the store.
                if (!StoreGui.IsVisible()) return;
                if (Haldor != null)
                {
                    // Tab left goes from Sell to Finds, and from Finds or Goods to Goods. Tab
                    // right goes from Goods to Finds, and from Finds or Sell to Sell.
                    if (ZInput.GetButtonDown("JoyTabLeft")) Switch(Now == Mode.Sell ? Mode.Finds : Mode.Goods);
                    else if (ZInput.GetButtonDown("JoyTabRight"))
                        Switch(Now == Mode.Goods ? Mode.Finds : Mode.Sell);
                    if (Time.unscaledTime >= nextPurse)
                    {
                        // The purse is asked for every 2 s, while the label is updated every frame
                        // from the last answer.
                        nextPurse = Time.unscaledTime + 2f;
                        Merchants.AskPurse(MerchantZid);
                    }
                    UpdatePurseLabel();
                }
                if (Time.unscaledTime < nextLook) return;
                nextLook = Time.unscaledTime + 0.5f;
                if (Now == Mode.Goods) return;
                string now = Sig();
                // An unchanged signature still rewrites the pane, which keeps the days countdown
                // and the status current.
                if (now != sig) { sig = now; Rebuild(__instance); }
                else Details_();
            }
        }

        // Ragn's rows for his own shop window; buying goes through Buy
        sealed class RagnShop : ShopSource
        {
            /// <summary>
            /// Feeds HallMapShopWindow from this file's shared rows, status and busy flag.
            /// </summary>
            readonly RagnStall stall;
            public RagnShop( RagnStall s ) { stall = s; }
            public override string Title { get { return RagnStall.Name; } }
            public override string Info { get { return status.Length > 0 ? status : string.Format(L.Id("enc.level", "Level {0}"), stall.Level); } }
            public override ZDOID PurseZid { get { return stall != null ? stall.Zid : ZDOID.None; } }
            public override void SoldOne() { if (stall != null && stall.Trader != null) try { stall.Trader.OnSold(); } catch { } }
            /// <summary>
            /// Mixes the status hash with the row count, so a new status or a changed number of
            /// rows reads as a change.
            /// </summary>
            public override long Sig { get { return StringExtensionMethods.GetStableHashCode(status ?? "") * 31L + rows.Count; } }
            public override bool Busy { get { return busy; } }
            /// <summary>
            /// The player counts as at the stall within 8 units of it.
            /// </summary>
            public override bool Here { get { return stall != null && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, stall.transform.position) < 8f; } }
            public override List<ShopRow> Rows()
            {
                List<ShopRow> l = new List<ShopRow>();
                for (int i = 0; i < rows.Count; i++)
                    l.Add(new ShopRow { Icon = rows[i].m_icon, Name = rows[i].m_name, Tip = RowTip(i), Cost = rows[i].m_price, Price = string.Format(L.Id("enc.sig.price", "{0} coins"), rows[i].m_price) });
                return l;
            }
            /// <summary>
            /// The say callback goes unused; results reach the window through status in Info.
            /// </summary>
            public override void Buy( int i, Action<string, bool> say ) { MerchantsUi.Buy(i); }
            public override void Closed()
            {
                // Clears the same merchant state as OnHide, without touching the store window's
                // controls.
                Now = Mode.Goods;
                Ragn = null;
                rows.Clear();
                meta.Clear();
                busy = false;
                status = "";
            }
        }

        // Talking to Ragn's stall opens his shop window instead of the game's
        // store; the high priority runs this before other patches on the
        // same trader.
        [HarmonyPatch(typeof(Trader), "Interact")]
        static class TalkToRagn
        {
            [HarmonyPriority(Priority.High)]
            static bool Prefix( Trader __instance, bool hold, ref bool __result )
            {
                // Any trader without a RagnStall goes to the game's Interact unchanged.
                var stall = __instance != null ? __instance.GetComponent<RagnStall>() : null;
                if (stall == null) return true;
                // For the stall the game's Interact is always skipped with a false result. A hold
                // does nothing; a press opens Ragn's window and plays the start-trade line and
                // effect.
                __result = false;
                if (hold) return false;
                MerchantsUi.OpenRagn(stall);
                __instance.Say(__instance.m_randomStartTrade, "Talk");
                __instance.m_randomStartTradeFX.Create(__instance.transform.position,
                    Quaternion.identity);
                return false;
            }
        }

        // a delivered purchase plays the store's effects and is announced in
        // the panel
        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            static void Postfix()
            {
                // Removing before adding keeps a single subscription however many times Game.Start
                // runs.
                Merchants.Delivered -= OnDelivered;
                Merchants.Delivered += OnDelivered;
            }
        }

        static void OnDelivered( Merchants.Entry e, ItemDrop.ItemData it )
        {
            StoreGui g = StoreGui.instance;
            // Runs during a gamble with Ragn set, or while the store is visible; otherwise the
            // delivery passes silently.
            bool gamble = Now == Mode.Gamble && Ragn != null;
            if (!gamble && (g == null || !StoreGui.IsVisible())) return;
            Trader ragn = gamble ? Ragn.Trader : traderOf(g);
            Player p = Player.m_localPlayer;
            if (p != null && g != null)
                g.m_buyEffects.Create(p.transform.position, Quaternion.identity);
            // The trader's OnBought is called with a null trade item, and any exception from it is
            // swallowed.
            if (ragn != null) try { ragn.OnBought((Trader.TradeItem)null); } catch { }
            // a unique gets an extra effect at the player
            if (Rarity.Of(it) == ItemRarity.Unique && p != null)
            {
                GameObject fx = ZNetScene.instance?.GetPrefab("fx_GP_Activation");
                if (fx != null)
                    UnityEngine.Object.Instantiate(fx, p.transform.position,
                        Quaternion.identity);
            }
            // The result stays in status, which Refresh and the next Details_ show under the pane.
            status = string.Format(L.Id("enc.merch.got", "You got: {0}"),
                "<color=" + Hex(Rarity.Of(Rarity.Of(it)).Name) + ">" +
                Localization.instance.Localize(it.m_shared.m_name) + "</color>");
            Refresh();
        }
    }
}
