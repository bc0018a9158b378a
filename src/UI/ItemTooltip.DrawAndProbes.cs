/*
 * Replaces the content of the game's item pop-up with a drawn card. Draw removes any earlier card
 * and picks a body width from the window box, an enclosing scroll view or the text itself. It pins
 * the vanilla text to that width, lays the card out on a Sheet, adds a hint, then stretches the
 * text to the sheet's final height so the window grows to fit. Build wraps BuildCore, which
 * gathers the item's raw lines and runs each renderer block through Safe, so a failing block is
 * logged and skipped; lines no block claims end up in Unknown. The probe and Api methods all call
 * Build and flatten parts of the model into strings or rows for tests and other add-ons.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>Widens and stretches the vanilla item window, then draws the item card into it.</summary>
    public static partial class ItemTooltip
    {
        /// <summary>
        /// The steps run in a fixed order: width first, then the card body, then the hint, then
        /// Stretch, because Stretch needs the final sheet height in s.Y.
        /// </summary>
        static void Draw(GameObject host, TMP_Text vanilla, ItemDrop.ItemData item)
        {
            // DestroyImmediate removes the old body now rather than at the end of the frame, so it
            // is gone before a new child with the same BodyName is made under the text.
            var old = Utils.FindChild(host.transform, BodyName);
            if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            // linked and glyphs are shared across draws and would otherwise still hold entries
            // from the card just destroyed.
            linked.Clear();
            glyphs.Clear();

            // The window box behind the text keeps its margin around the text when both are widened.
            var shell = host.transform.childCount > 0 ? host.transform.GetChild(0) as RectTransform : null;
            var vanillaRt = vanilla.rectTransform;
            float extra = 24f;
            // extra is the margin the box keeps around the text. For example, a box 424 wide
            // around text 400 wide gives 24. A text 40 wide or less has no usable measure yet, so
            // the default 24 stays, and Mathf.Max turns a text wider than its box into 0.
            if (shell != null && vanillaRt.rect.width > 40f) extra = Mathf.Max(0f, shell.rect.width - vanillaRt.rect.width);
            // 400 is both the default and the upper bound; it stays in force outside a scroll view
            // and whenever no measure below comes out above 180.
            float bodyW = 400f;

            // Inside a scroll view, fit the width to what that view actually has room for.
            var scroller = vanilla.GetComponentInParent<UnityEngine.UI.ScrollRect>();
            if (scroller != null)
            {
                var panel = scroller.GetComponent<RectTransform>();
                var viewport = scroller.viewport != null ? scroller.viewport : panel;
                // Forcing the rebuild makes the rect widths read below reflect the current layout
                // instead of the previous pass.
                if (shell != null) UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(shell);
                if (panel != null) UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
                if (viewport != null && viewport != panel)
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);

                float availW = LayoutWidth(viewport);
                var vlg = scroller.content != null ? scroller.content.GetComponent<UnityEngine.UI.VerticalLayoutGroup>() : null;
                // For example, a viewport 380 wide with padding 10 on each side gives 380 - 20 =
                // 360, clamped to 1..400.
                if (EpicLootTooltipLayout.Fit != null && vlg != null && availW > 0f)
                {
                    // With Epic Loot's layout in place, take its content padding off the viewport width.
                    bodyW = Mathf.Clamp(availW - vlg.padding.horizontal, 1f, 400f);
                }
                else
                {
                    // When the viewport gives no usable width, measure off the panel, then the window
                    // box, then the text itself.
                    if (availW <= 180f && panel != null) availW = LayoutWidth(panel) - 24f;
                    if (availW <= 180f && shell != null) availW = LayoutWidth(shell) - extra;
                    if (availW <= 180f) availW = LayoutWidth(vanillaRt);
                    if (availW > 180f) bodyW = Mathf.Clamp(availW - 10f, 220f, 400f);
                }
            }

            // Pin the text to the chosen width; the box behind it follows only outside a scroll view.
            var shellEl = vanilla.GetComponent<LayoutElement>() ?? vanilla.gameObject.AddComponent<LayoutElement>();
            shellEl.preferredWidth = bodyW;
            shellEl.minWidth = bodyW;
            // rect.width - sizeDelta.x is the width the anchors give, so subtracting it yields the
            // sizeDelta that makes the rect exactly bodyW. For example, anchors giving 300 with
            // sizeDelta -20 make a 280 rect; the new sizeDelta is 400 - 300 = 100, giving 400.
            vanillaRt.sizeDelta = new Vector2(bodyW - (vanillaRt.rect.width - vanillaRt.sizeDelta.x), vanillaRt.sizeDelta.y);
            // Inside a scroll view the box is sized by the scroll view's own layout, so only the
            // text is pinned.
            if (shell != null && scroller == null)
            {
                // Adding extra back keeps the same margin between box and text that was measured
                // before widening.
                float totalW = bodyW + extra;
                shell.sizeDelta = new Vector2(totalW - (shell.rect.width - shell.sizeDelta.x), shell.sizeDelta.y);
            }

            // A font size of 1 or less is treated as unset and 16 is used.
            float bodyPx = vanilla.fontSize > 1f ? vanilla.fontSize : 16f;
            var go = UiKit.Go(BodyName, vanilla.transform);

            // The row layout must see the same insets as the measure, or a line that just fits in one
            // will not fit in the other and a span gets split across two rows.
            var s = new Sheet(go.transform, bodyW, bodyPx);
            UiKit.Stretch(go, s.ContentInsetX, s.ContentInsetX, 0, 0);
            // sheetGo keeps the current card body for code outside this method.
            sheetGo = go;

            var topic = Utils.FindChild(host.transform, "Topic");
            // The window's Topic child is switched off while the card is shown, and only when it
            // is still active.
            if (topic != null && topic.gameObject.activeSelf) topic.gameObject.SetActive(false);

            var m = Build(item);
            Show(s, m);
            // heldSig is taken after the model is built and shown, from the same item.
            heldSig = HeldSig(item);
            s.DrawSurface();
            // The use hint shows with details on or while the currency has been used fewer than ten
            // times; an item without one may get the gear hint instead.
            if (!string.IsNullOrEmpty(m.UseHint))
            {
                // With a use hint present, the gear hint is never considered, even when the use
                // hint itself is not shown.
                if (Details || Runes.CurrencyUses() < 10) s.Hint(m.UseHint);
            }
            else if (GearHint.For(item)) s.Hint(GearHint.Text);
            // Stretch throws when the sheet ended up shorter than 24, so this must run after
            // everything has been drawn onto the sheet.
            Stretch(vanilla, s.Y, bodyW);

            // Let Epic Loot's layout measure the window again at its new height.
            EpicLootTooltipLayout.Invalidate(vanilla);

            // With the card design on, the image of the window's 'Bkg' box is hidden.
            SetHiddenPlate(CardsV2 && shell != null && shell.name == "Bkg" ? shell.GetComponent<Image>() : null);

            // Dump returns at once after its first run, so this costs nothing on later draws.
            Dump(host);
        }

        /// <summary>How many pixels of real width a window gets, measured with whatever is visible
        /// right now. Zero when it is not laid out yet.</summary>
        static float LayoutWidth(RectTransform rt)
        {
            // A null transform counts as having no width, which lets callers chain fallbacks
            // without null checks.
            if (rt == null) return 0f;
            float own = rt.rect.width;
            // A rect already wider than one pixel is taken as laid out; otherwise the width is
            // derived from the parent and the anchors.
            if (own > 1f) return own;
            var p = rt.parent as RectTransform;
            if (p == null) return 0f;
            // The parent width times the anchor span, plus sizeDelta. For example, a parent 500
            // wide with anchors 0..1 and sizeDelta -40 gives 460; with a point anchor the span is
            // 0 and only sizeDelta counts. Negative results become 0.
            return Mathf.Max(0f, p.rect.width * (rt.anchorMax.x - rt.anchorMin.x) + rt.sizeDelta.x);
        }

        static void Stretch(TMP_Text vanilla, float height, float width)
        {
            // The check stops the window from being set to a height too small to hold any card.
            if (height < 24f) throw new InvalidOperationException("tooltip height " + height);
            // The vanilla text is emptied; the card, a child of this text object, is what remains
            // visible.
            vanilla.text = "";

            var el = vanilla.GetComponent<LayoutElement>() ?? vanilla.gameObject.AddComponent<LayoutElement>();
            el.preferredHeight = height;
            el.minHeight = height;
            // flexibleHeight 0 keeps a parent layout group from handing the text spare height
            // beyond the card.
            el.flexibleHeight = 0f;
            el.preferredWidth = width;
            el.minWidth = width;

            // sizeDelta is set by hand only when nothing drives the size: no ContentSizeFitter on
            // the text and no LayoutGroup on its parent. Otherwise those would overwrite it, and
            // they read the LayoutElement values instead.
            if (!(vanilla.GetComponent<ContentSizeFitter>() != null ||
                (vanilla.transform.parent != null && vanilla.transform.parent.GetComponent<LayoutGroup>() != null)))
            {
                var rt = vanilla.rectTransform;
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
            }
            // This only marks the layout; the rebuild happens in the next layout pass, not here.
            LayoutRebuilder.MarkLayoutForRebuild(vanilla.rectTransform);
        }

        static void Dump(GameObject host)
        {
            // dumped is set before the walk, so even a throw during the walk keeps the dump from
            // being tried again.
            if (dumped || Plugin.Log == null) return;
            dumped = true;
            var sb = new StringBuilder("item tooltip: how the window is built\n");
            // Walk prints each object indented two spaces per depth, with its component types and
            // rect size, then recurses into children in order.
            void Walk(Transform t, int depth)
            {
                var rt = t as RectTransform;
                sb.Append(' ', depth * 2).Append(t.name).Append("  [");
                var comps = t.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    // A null component entry prints as '?' rather than stopping the walk.
                    sb.Append(comps[i] == null ? "?" : comps[i].GetType().Name);
                }
                sb.Append(']');
                if (rt != null)
                    sb.Append("  ").Append(rt.rect.width.ToString("0")).Append('x').Append(rt.rect.height.ToString("0"));
                sb.Append('\n');
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
            }
            Walk(host.transform, 0);
            // Logged once per session.
            Plugin.Log.LogInfo(sb.ToString());
        }

        static Dictionary<string, Desc> Index()
        {
            var d = new Dictionary<string, Desc>();
            // Registry entries that share a Token overwrite earlier ones, so the last one
            // registered wins.
            foreach (var x in Registry) d[x.Token] = x;
            return d;
        }

        /// <summary>The icon registered for a token, or null for any token that has none.</summary>
        static string IconOf(string token)
        {
            Desc d;
            // A null token returns null without touching the dictionary.
            return token != null && ByToken.TryGetValue(token, out d) ? d.Icon : null;
        }

        static string LabelOf(string token)
        {
            // A null token gives an empty label, an unregistered token or one with no short form
            // gives its translation, and a registered short form is looked up by language id. For
            // example, token "$abc" reads the id "ui.item.label.abc", falling back to Short.
            if (token == null) return "";
            Desc d;
            if (!ByToken.TryGetValue(token, out d) || d.Short == null) return T(token);
            return L.Id("ui.item.label." + d.Token.TrimStart('$'), d.Short);
        }

        static string WikiOf(string token)
        {
            Desc d;
            return token != null && ByToken.TryGetValue(token, out d) ? d.Wiki : null;
        }

        /// <summary>
        /// Maps the item type to the card section it is drawn as. Torches and both kinds of ammo
        /// count as weapons, tools fall to Other, and any type not listed also gives Other.
        /// </summary>
        static Sort SortOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Sort.Weapon;
                case ItemDrop.ItemData.ItemType.Tool: return Sort.Other;
                case ItemDrop.ItemData.ItemType.Shield: return Sort.Shield;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder: return Sort.Armor;
                case ItemDrop.ItemData.ItemType.Consumable: return Sort.Food;
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Trophy:
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Fish: return Sort.Resource;
                default: return Sort.Other;
            }
        }

        /// <summary>Debug probe: the rarity and the tint of the space under the title.</summary>
        internal static string DescProbe(ItemDrop.ItemData item)
        {
            // Each probe below builds a fresh model for the item and reports one part of it, so
            // they share Build's side effects.
            var m = Build(item);
            return "rarity " + m.Rare + ", desc tint #" +
                ColorUtility.ToHtmlStringRGB(m.LoreTint) + ", desc '" + m.Desc + "', unknown " + m.Unknown.Count;
        }
        internal static bool CorruptedProbe(ItemDrop.ItemData item) { return Build(item).Corrupted; }
        internal static string InactiveProbe(ItemDrop.ItemData item) { return Build(item).Inactive; }
        /// <summary>Probe for the reflected flag.</summary>
        internal static bool ReflectedProbe(ItemDrop.ItemData item) { return Build(item).Reflected; }

        /// <summary>Probe for the gem card. Built without the widget.</summary>
        internal static Gems.GemText.GemCard GemCardProbe(ItemDrop.ItemData item)
        {
            return Build(item).GemCard;
        }

        /// <summary>How many lines the metrics wrap to at a width. Measured off a scratch sheet on a
        /// detached panel, so nothing is built into a window or left behind.</summary>
        internal static int MetricRowsProbe(Gems.GemText.GemCard g, float width)
        {
            // The scratch sheet lives on a new GameObject that is destroyed in finally, so it goes
            // away even when MetricRow throws.
            var go = new GameObject("PT_MetricProbe", typeof(RectTransform));
            try { return MetricRow(new Sheet(go.transform, width, 16f), g.Metrics); }
            finally { UnityEngine.Object.Destroy(go); }
        }
        internal static string KindProbe(ItemDrop.ItemData item) { return Build(item).Kind ?? ""; }
        internal static System.Collections.Generic.List<string> MainProbe(ItemDrop.ItemData item)
        {
            // Each line is the label, or the token when there is no label, or empty, then a space
            // and the value.
            return Build(item).Main.ConvertAll(c => (c.Label ?? c.Token ?? "") + " " + c.Value);
        }
        internal static string DamageProbe(ItemDrop.ItemData item)
        {
            var m = Build(item);
            var types = new System.Collections.Generic.List<string>();
            // The "$inventory_" prefix is dropped from each damage token, and the second value is
            // appended only when present.
            foreach (var t in m.Types) types.Add(t.Token.Replace("$inventory_", "") + " " + t.Value + (t.Second != null ? " " + t.Second : ""));
            // A missing total prints as "-", and the bonus appears only when set.
            return "total " + (m.Total ?? "-") + (m.Bonus != null ? " " + m.Bonus : "") + " " + m.Range + " | " + string.Join(", ", types.ToArray());
        }
        /// <summary>The rarity line as it is drawn: rarity and kind together, or only the kind when
        /// the item shows no rarity.</summary>
        static string RarityLabel(Model m, Rarity.Style st)
        {
            // An item that shows no rarity gives the kind alone, or an empty string when it has no
            // kind.
            if (m.NoRarity) return m.TypeWord ?? "";
            if (!string.IsNullOrEmpty(m.TypeWord))
            {
                // The order of the parts and the case of the kind come from the language.
                return string.Format(L.Id("ui.item.rarity-type", "{0} {1}"),
                    RarityFor(st, m.TypeKey), TypeAfterRarity(m.TypeWord));
            }
            // With no kind word, the rarity's shown name stands alone.
            return st.Shown;
        }

        internal static string PlusProbe(ItemDrop.ItemData item) { return Build(item).Plus ?? ""; }
        internal static string LabelProbe(ItemDrop.ItemData item)
        {
            var m = Build(item);
            return RarityLabel(m, Rarity.Of(m.Rare));
        }
        internal static CardInfo CardProbe(ItemDrop.ItemData item)
        {
            var m = Build(item);
            // The card name has Plus appended directly, and the description is translated before
            // it is handed out.
            var c = new CardInfo { Name = m.Name + m.Plus, TypeWord = m.TypeWord ?? "", Desc = T(m.Desc ?? ""), NoRarity = m.NoRarity, Rare = m.Rare };
            foreach (var x in m.Implicits) c.Implicits.Add(x.Name ?? "");
            foreach (var x in m.Affixes) c.Affixes.Add(x.Name ?? "");
            return c;
        }
        internal static string TypeWordProbe(ItemDrop.ItemData item) { return TypeWord(item) ?? ""; }
        internal static System.Collections.Generic.List<string> AffixProbe(ItemDrop.ItemData item)
        {
            var m = Build(item);
            var l = new System.Collections.Generic.List<string>();
            foreach (var a in m.Affixes) l.Add(a.Name);
            return l;
        }
        internal static System.Collections.Generic.List<string> EffectProbe(ItemDrop.ItemData item)
        {
            var l = new System.Collections.Generic.List<string>();
            foreach (var a in Build(item).Affixes) l.Add(a.Name + " | " + a.Effect);
            return l;
        }
        internal static System.Collections.Generic.List<string> AffixProbe(ItemDrop.ItemData item,
            System.Collections.Generic.List<string> socketKeys = null)
        {
            var l = new System.Collections.Generic.List<string>();
            foreach (var a in Build(item).Affixes)
            {
                l.Add(a.Name ?? "");
                if (a.SocketKey != null) socketKeys?.Add(a.SocketKey);
            }
            return l;
        }
        internal static System.Collections.Generic.List<string> FactProbe(ItemDrop.ItemData item)
        {
            var l = new System.Collections.Generic.List<string>();
            foreach (var c in Build(item).Facts)
                l.Add(c.Label + " " + c.Value + (c.Master ? " (colour #D8C3A0)" : ""));
            return l;
        }
        internal static System.Collections.Generic.List<string> MarkProbe(ItemDrop.ItemData item)
        {
            var l = new System.Collections.Generic.List<string>();
            foreach (var a in Build(item).Affixes)
                if (a.Mark) l.Add(a.Name + " | second line '" + a.Effect + "' | colour #D8C3A0");
            return l;
        }
        internal static System.Collections.Generic.List<string> SectionProbe(ItemDrop.ItemData item)
        {
            return Build(item).Sections.ConvertAll(x => x.Title ?? "");
        }
        internal static System.Collections.Generic.List<string> RawLinesProbe(ItemDrop.ItemData item)
        {
            // The raw lines come straight from Collect, before any renderer has claimed them, so
            // every block is listed.
            var src = Collect(item, item.m_quality, item.m_worldLevel);
            return src.ConvertAll(l => l.Block + ": " + l.Text);
        }
        internal static System.Collections.Generic.List<string> ImplicitProbe(ItemDrop.ItemData item)
        {
            return Build(item).Implicits.ConvertAll(a => a.Name ?? "");
        }
        internal static System.Collections.Generic.List<string> UnknownProbe(ItemDrop.ItemData item)
        { return new System.Collections.Generic.List<string>(Build(item).Unknown); }
        internal static System.Collections.Generic.List<string> CombatProbe(ItemDrop.ItemData item)
        {
            // Forcing probeDetails makes Build include detail-only rows; finally restores the old
            // value even when Build throws.
            bool was = probeDetails;
            probeDetails = true;
            try
            {
                var l = new System.Collections.Generic.List<string>();
                foreach (var sec in Build(item).Sections)
                {
                    foreach (var r in sec.Rows) l.Add(r.Label + " = " + r.Value);
                }
                return l;
            }
            finally { probeDetails = was; }
        }
        /// <summary>Implicit lines built with the details flag set as given.</summary>
        internal static System.Collections.Generic.List<string> ImplicitProbe(ItemDrop.ItemData item, bool details)
        {
            bool was = probeDetails;
            probeDetails = details;
            try { return ImplicitProbe(item); }
            finally { probeDetails = was; }
        }
        internal static string KindProbeDetails(ItemDrop.ItemData item)
        {
            bool was = probeDetails;
            probeDetails = true;
            try { return Build(item).Kind ?? ""; }
            finally { probeDetails = was; }
        }
        internal static string HoverProbe(string key, Vector2 screen)
        {
            // The tip is opened at the given screen point, and its shown text is read back at
            // once.
            wiki.ShowWikiTip(key, screen);
            return WikiTip.Shown;
        }
        internal static void HoverClose() { wiki.CloseNow(); }

        /// <summary>The typed affix list of an item, for the item API provider.</summary>
        internal static string ApiDescribe(ItemDrop.ItemData item, System.Collections.Generic.List<Selnotix.Api.AffixRow> rows)
        {
            var m = Build(item);
            // The fifth value is true only for an affix with a socket whose key begins with
            // SocketKeyOf; everything else is copied as it stands, with null texts turned into
            // empty strings.
            foreach (var a in m.Affixes)
                rows.Add(new Selnotix.Api.AffixRow(a.Name ?? "", a.Effect ?? "", a.Tint, a.Socket,
                    a.Socket != null && a.SocketKey != null && a.SocketKey.StartsWith(SocketKeyOf, StringComparison.Ordinal), a.Warn));
            // The kind word comes back as the result, or an empty string when the item has none.
            return m.TypeWord ?? "";
        }

        /// <summary>The item's implicit lines, verbatim, tinted by a leading colour tag when one is
        /// present.</summary>
        internal static void ApiImplicits(ItemDrop.ItemData item,
            System.Collections.Generic.List<Selnotix.Api.AffixRow> rows)
        {
            foreach (var a in Build(item).Implicits)
            {
                var tint = Color.white;
                string name = a.Name ?? "";
                // Only a colour tag at the very start of the name counts, with six to eight hex
                // digits; a tag that does not parse leaves the tint white, and the name keeps its
                // tag.
                var cm = System.Text.RegularExpressions.Regex.Match(name, @"^<color=(#[0-9A-Fa-f]{6,8})>");
                if (cm.Success && ColorUtility.TryParseHtmlString(cm.Groups[1].Value, out Color tagged)) tint = tagged;
                rows.Add(new Selnotix.Api.AffixRow(name, "", tint, null, false, false));
            }
        }

        static Model Build(ItemDrop.ItemData item)
        {
            // allShown and tipItem are saved and restored around the build, so a Build run while
            // another one is in progress leaves the outer state as it found it.
            bool was = allShown;
            var prevItem = tipItem;
            // allShown is true only for an item with shared data that Equipment does not accept.
            allShown = item?.m_shared != null && !Equipment(item);
            tipItem = item;
            try { return BuildCore(item); }
            finally { allShown = was; tipItem = prevItem; }
        }

        /// <summary>The stat set the window is read against: the saved allocation, or the same spent
        /// as if the weapon were in hand.</summary>
        static StatSet TipStats { get { return AsIfWorn(tipItem); } }

        /// <summary>The set a hand-held item that is not equipped is read against: the whole allocation,
        /// spent as if the item were held in place of whatever it displaces. Cached for up to two
        /// seconds per item and recompute, so a screen full of item frames does not re-run the whole
        /// pipeline for each of them.</summary>
        static StatSet AsIfWorn(ItemDrop.ItemData item)
        {
            // Anything other than an unequipped hand-held item, or a missing progress or player,
            // reads the saved stats; with no progress the result is null.
            var prog = Progress.Current;
            var player = Player.m_localPlayer;
            if (prog == null || player == null || item?.m_shared == null || item.m_equipped
                || !HandHeld(item.m_shared.m_itemType))
                return prog?.Stats;

            // The same item with no recompute since means the same set; the two-second cap covers
            // changes the recompute counter does not see.
            if (wornSet != null && ReferenceEquals(wornItem, item) && wornCount == Progress.RecomputeCount
                && Time.unscaledTime - wornAt < 2f)
                return wornSet;

            // The pieces come off in the order TakesOff lists them.
            wornSet = prog.StatsAsIfWorn(item, TakesOff(player, item));
            wornItem = item;
            wornCount = Progress.RecomputeCount;
            wornAt = Time.unscaledTime;
            return wornSet;
        }

        /// <summary>Whether an item of this type is held in a hand.</summary>
        internal static bool HandHeld(ItemDrop.ItemData.ItemType t)
        {
            // Shields and torches count as hand-held along with the weapons and bows; ammo and
            // tools do not.
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield
                || t == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// What has to come off for this item to be held, in the order it comes off: a shield takes
        /// the left hand, and the right too when that holds a two-hander; a two-hander or a bow takes
        /// both hands; anything else takes the right hand, and the left too when that holds a bow or a
        /// left-handed two-hander.
        /// </summary>
        internal static System.Collections.Generic.List<ItemDrop.ItemData> TakesOff(Player p, ItemDrop.ItemData item)
        {
            // For example, a shield while the right hand holds a TwoHandedWeapon gives [left,
            // right] when the left hand is full. A one-hander while the left holds a Bow gives
            // [right, left]. Empty hands add nothing, so the list may be empty.
            var off = new System.Collections.Generic.List<ItemDrop.ItemData>();
            var t = item.m_shared.m_itemType;
            var right = p.m_rightItem;
            var left = p.m_leftItem;
            bool twoHanded = t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || t == ItemDrop.ItemData.ItemType.Bow;
            bool needsLeftFree = left != null
                && (left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
            bool needsRightFree = right != null && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;

            if (t == ItemDrop.ItemData.ItemType.Shield)
            {
                // A shield takes the left hand; a two-hander in the right hand has to go as well.
                if (left != null) off.Add(left);
                if (needsRightFree) off.Add(right);
            }
            else if (twoHanded)
            {
                if (right != null) off.Add(right);
                if (left != null) off.Add(left);
            }
            else
            {
                if (right != null) off.Add(right);
                if (needsLeftFree) off.Add(left);
            }
            return off;
        }

        static Model BuildCore(ItemDrop.ItemData item)
        {
            var m = new Model { Item = item };
            var sh = item.m_shared;
            int q = item.m_quality;
            float world = item.m_worldLevel;

            // Renderers mark the lines they use as Taken; what remains untaken after all blocks is
            // sorted out at the end.
            var lines = Collect(item, q, world);
            var sort = SortOf(item);
            m.Sort = sort;

            // The head runs first and on every item. A gem card, once produced, clears the weight
            // so it is not drawn.
            Safe("head", () => Head(m, item, q, lines, sort));
            if (Gems.GemItems.IsGem(item))
                Safe("gem card", () => { m.GemCard = Gems.GemText.Card(item); if (m.GemCard != null) m.Weight = null; });

            if (sh.m_useDurability)
            {
                float max = item.GetMaxDurability(q);
                // Durability is shown only when the maximum is positive and the current value is a
                // finite number; it is clamped into range, so 120 against a maximum of 100 shows
                // 100.
                if (max > 0f && !float.IsNaN(item.m_durability) && !float.IsInfinity(item.m_durability))
                {
                    m.MaxDurability = max;
                    m.Durability = Mathf.Clamp(item.m_durability, 0f, max);
                }
            }

            Safe("main", () => MainStats(m, item, q, world, sort));
            // Which blocks run depends on the sort: consumable and throw facts for food, combat
            // and projectile for weapons, and defence for shields and armour.
            if (sort == Sort.Food) Safe("food", () => ConsumableFacts(m, item));
            if (sort == Sort.Food) Safe("mead throw", () => MeadThrow(m, item));
            if (sort == Sort.Weapon)
            {
                Safe("combat", () => Combat(m, item, q));
                Safe("projectile", () => Projectile(m, item, lines));
            }
            if (sort == Sort.Shield || sort == Sort.Armor) Safe("defence", () => Defence(m, lines));

            Safe("trinket activation", () => TrinketActivation(m, item, lines));
            // Weapons skip the modifier block; influence runs only while Details is on.
            if (sort != Sort.Weapon) Safe("modifiers", () => Modifiers(m, item, lines));
            Safe("own resistances", () => OwnResists(m, item));
            Safe("property rows", () => PropertyRowsOf(m, item));
            if (Details) Safe("influence", () => Influence(m, item));
            Safe("implicits", () => ImplicitRows(m, item, lines));
            Safe("affixes", () => Affixes(m, item, q));

            Safe("epic loot", () => EpicLoot(m, item, lines));
            Safe("meta", () => Meta(m, lines));

            // The use hint is read outside Safe, so a throw here escapes Build.
            m.UseHint = UseHintOf(item);

            // Whatever our renderers claimed is theirs now; the blocks they do not own pass through.
            foreach (var l in lines)
            {
                if (l.Taken) continue;
                var tok = TokenOf(l.Text);
                // A line whose token is in the registry is marked taken even when no renderer drew
                // it, so it never shows up as unknown.
                if (tok != null && ByToken.ContainsKey(tok)) l.Taken = true;
            }
            foreach (var l in lines)
            {
                if (l.Taken) continue;
                // Lines that are empty after translation and tag stripping are dropped rather than
                // listed as unknown.
                if (StripTags(T(l.Text ?? "")).Trim().Length == 0) continue;
                m.Unknown.Add(l.Text);
            }
            return m;
        }

        static void Safe(string block, Action build)
        {
            // On a throw the partly filled model is kept and the error is reported through LogOnce
            // under the block name.
            try { build(); }
            catch (Exception e) { LogOnce.Say("[Item card] " + block, e.ToString(), true); }
        }

        static string TagsOf(ItemDrop.ItemData item)
        {
            // Built from the weapon profile and the item's damage types; the item's type word is
            // used only when neither gives a word.
            Subjects known = default(Subjects);
            var sh = item.m_shared;
            var p = sh == null ? default(WeaponProfile) : WeaponAffixes.For(item, false, false, null);
            // A weapon profile adds its fighting subjects only when it names a weapon kind; damage
            // types are added for any item with shared data.
            if (p.Kind != WeaponKind.None) known.AddAll(Subjects.Fighting(p));
            if (sh != null) known.AddAll(Subjects.TypesOn(sh.m_damages));

            var words = new List<string>();
            foreach (Subject s in Enum.GetValues(typeof(Subject)))
            {
                // Words come in Subject enum order; an adjective is preferred, the plain name is
                // the fallback, and duplicates are skipped.
                if (s == Subject.None || !known.Fits(s)) continue;
                string w = SubjectText.Adjective(s);
                if (string.IsNullOrEmpty(w)) w = SubjectText.Say(s);
                if (!string.IsNullOrEmpty(w) && !words.Contains(w)) words.Add(w);
            }
            if (words.Count == 0)
            {
                var fallback = TypeWord(item);
                if (!string.IsNullOrEmpty(fallback)) words.Add(fallback);
            }
            // Each word gets its first letter upper-cased; empty words never reach the list, so
            // indexing the first character is within range.
            for (int i = 0; i < words.Count; i++) words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return string.Join(", ", words);
        }

        // Looks up a type word and remembers its key for the rarity line.
        static string Word(string key, string fallback)
        {
            // The key is kept in lastTypeKey as a side effect, so the word looked up last decides
            // the grammar of the rarity line.
            lastTypeKey = key;
            return L.Id(key, fallback);
        }

        /// <summary>The rarity word in the grammatical gender of the kind it comes before, when the
        /// language gives one.</summary>
        internal static string RarityFor(Rarity.Style st, string typeKey)
        {
            // The kind's grammatical gender is read from its key plus ".g" and defaults to "m".
            // For "m" the plain rarity name is used; for any other value, say "f", the id
            // "rarity.<style id>.f" is looked up with the plain name as fallback.
            string ep = string.IsNullOrEmpty(typeKey) ? "m" : L.Id(typeKey + ".g", "m");
            return ep == "m" ? st.Shown : L.Id("rarity." + st.Id + "." + ep, st.Shown);
        }

        /// <summary>The kind with its first letter lowered when the language asks for it.</summary>
        internal static string TypeAfterRarity(string word)
        {
            // The first letter is lowered only when the language sets this id to "1"; an empty or
            // null word comes back unchanged.
            if (string.IsNullOrEmpty(word) || L.Id("ui.item.rarity-type.lower", "0") != "1") return word;
            char c = char.ToLowerInvariant(word[0]);
            return c + word.Substring(1);
        }
    }
}
