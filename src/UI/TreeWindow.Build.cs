using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        /// <summary>The craft tree's path modes (CraftPathMode): 0 clears corridors through the fog, 1 only marks the map.</summary>
        private enum CraftPath { Treasury, Map }

        /// <summary>A size of the card and panels in design units (the card is laid out 1:1).</summary>
        private static float S(float v) => v;

        /// <summary>Hint cards for the wiki links of a text; runs after the text is set.</summary>
        private void Dress(TextMeshProUGUI t)
        {
            if (t != null) TermSense.Attach(t, this).Underline();
        }

        /// <summary>A full-width text band of the card at y (already negative), pad in from each side.</summary>
        private static void Bar(RectTransform rt, float y, float h, float pad)
            => Place(rt, pad, y, 480f - 2f * pad, h, new Vector2(0f, 1f));

        /// <summary>The bullet dot of marked body line i, made on first use.</summary>
        private Image Marker(int i)
        {
            while (tipMarkers.Count <= i)
            {
                var dot = UiKit.Image(tipBody.transform, "Marker", UiKit.Diamond, RefinedUI.Gold);
                dot.raycastTarget = false;
                var rt = dot.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(S(8f), S(8f));
                tipMarkers.Add(dot);
            }
            return tipMarkers[i];
        }

        /// <summary>The parts of offered option row i, made on first use: frame, title, text and button.</summary>
        private (Image img, TextMeshProUGUI title, TextMeshProUGUI text, Button btn) Row(int i)
        {
            while (tipRows.Count <= i)
            {
                int idx = tipRows.Count;
                var box = UiKit.Image(tooltip, "Option", UiKit.Ctl("option-normal", RowBorder), Color.white, Image.Type.Sliced);
                box.preserveAspect = false;
                box.raycastTarget = true;
                var btn = box.gameObject.AddComponent<Button>();
                btn.targetGraphic = box;
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.onClick.AddListener(() => PickOption(idx));
                var hover = box.gameObject.AddComponent<HoverShow>();
                hover.Enter = () => HoverOption(idx, true);
                hover.Exit = () => HoverOption(idx, false);
                var sel = UiKit.Image(box.transform, "Selector", UiKit.Ctl("selector-normal", null), Color.white);
                sel.raycastTarget = false;
                UiKit.Rect(sel.gameObject, new Vector2(0f, 0.5f), new Vector2(S(36f), 0f), Vector2.one * S(30f), new Vector2(0.5f, 0.5f));
                rowSelectors.Add(sel);
                var title = UiKit.Text(box.transform, "Title", "", 17f, RowTitleC, TextAlignmentOptions.TopLeft, true);
                var text = UiKit.Text(box.transform, "Text", "", 15f, RowTextC, TextAlignmentOptions.TopLeft);
                tipRows.Add((box, title, text, btn));
            }
            return tipRows[i];
        }

        /// <summary>The parts of trailing block i (an ability and its wording), made on first use.</summary>
        private (Image img, TextMeshProUGUI head, TextMeshProUGUI body) Block(int i)
        {
            while (tipBlocks.Count <= i)
            {
                var panel = UiKit.Image(tooltip, "Block", UiKit.Ctl("option-normal", RowBorder), new Color(0.82f, 0.85f, 0.86f), Image.Type.Sliced);
                panel.preserveAspect = false;
                panel.raycastTarget = false;
                var head = UiKit.Text(panel.transform, "Head", "", 17f, TipTitleC, TextAlignmentOptions.TopLeft, true);
                var body = UiKit.Text(panel.transform, "Body", "", 15f, TipTextC, TextAlignmentOptions.TopLeft);
                tipBlocks.Add((panel, head, body));
            }
            return tipBlocks[i];
        }

        /// <summary>An image centred on the tree's middle, half wide each way; the class frame and art are kept.</summary>
        private Image Centred(string name, Sprite sprite, float half)
        {
            var img = UiKit.Image(content, name, sprite, Color.white);
            img.raycastTarget = false;
            UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(half * 2f, half * 2f), new Vector2(0.5f, 0.5f));
            if (name == "ClassFrame") classFrame = img;
            else if (name == "ClassArt") classArt = img;
            return img;
        }

        /// <summary>A group of the top corridor under root, with a panel behind it when backed.</summary>
        private RectTransform HeaderGroup(string name, Vector2 anchor, Vector2 pivot, Vector2 size, bool backed)
        {
            var rt = UiKit.Rect(UiKit.Go(name, root.transform), anchor, Vector2.zero, size, pivot);
            if (backed)
            {
                var bg = UiKit.Image(rt, "Back", UiKit.ArtPanel, Color.white, Image.Type.Sliced);
                bg.preserveAspect = false; bg.raycastTarget = false;
                UiKit.Stretch(bg.gameObject, 0f, 0f, 0f, 0f);
            }
            return rt;
        }

        /// <summary>Grows the loading bar's fill with the share of build steps done.</summary>
        private void ShowProgress()
        {
            if (loadFill == null) return;
            var well = (RectTransform)loadFill.rectTransform.parent;
            float share = Mathf.Clamp01(buildDone / (float)Mathf.Max(1, buildTotal));
            loadFill.rectTransform.sizeDelta = new Vector2(well.rect.width * share, 0f);
        }

        /// <summary>Keeps the painted background covering the window at its own aspect, cropping the overflow.</summary>
        private void UpdateBackgroundCover()
        {
            if (bgTexture == null || bgTexture.texture == null || bgTextureRect == null) return;
            Rect r = bgTextureRect.rect;
            if (r == lastBgRect || r.width <= 0f || r.height <= 0f) return;
            lastBgRect = r;
            float texAspect = bgTexture.texture.width / (float)Mathf.Max(1, bgTexture.texture.height);
            float aspect = r.width / r.height;
            bgTexture.uvRect = aspect > texAspect
                ? new Rect(0f, (1f - texAspect / aspect) / 2f, 1f, texAspect / aspect)
                : new Rect((1f - aspect / texAspect) / 2f, 0f, aspect / texAspect, 1f);
        }
        /// <summary>
        /// Makes the node card once, hidden: panel, grain, head band, title and rune line, kind line
        /// and its ornaments, body, the Alt field list, the footer rule and footer, and the caution
        /// band. LayoutTooltip places the pieces and sizes the card each time it is shown.
        /// </summary>
        private void BuildTooltip()
        {
            GameObject go = UiKit.Go("Tooltip", root.transform);
            tooltip = go.GetComponent<RectTransform>();
            // Bottom-left anchor and top-left pivot: PositionTooltip writes the top-left corner.
            tooltip.anchorMin = tooltip.anchorMax = Vector2.zero;
            tooltip.pivot = new Vector2(0f, 1f);
            tooltip.sizeDelta = new Vector2(TipW, S(200f));
            TipSurface.Mark(tooltip, () => TipTakes(), () => TipOpened());
            var panel = UiKit.Image(tooltip, "Panel", UiKit.TipPanel, Color.white, Image.Type.Sliced);
            panel.preserveAspect = false; panel.raycastTarget = true;
            UiKit.Stretch(panel.gameObject, 0f, 0f, 0f, 0f);
            var grainGo = UiKit.Go("Grain", tooltip);
            UiKit.Stretch(grainGo, 0f, 0f, 0f, 0f);
            tipGrain = grainGo.AddComponent<RawImage>();
            tipGrain.texture = UiKit.TipGrain;
            tipGrain.raycastTarget = false;
            if (tipGrain.texture == null) tipGrain.enabled = false;
            // The head band across the top; its backdrop is a share of the card's width.
            tipHead = UiKit.Image(tooltip, "Head", UiKit.White, new Color(0f, 0f, 0f, 0.25f));
            tipHead.preserveAspect = false; tipHead.raycastTarget = false;
            Place(tipHead.rectTransform, 0f, 0f, TipW, HeadH, new Vector2(0f, 1f));
            tipHeadBg = UiKit.Image(tooltip, "HeadBg", UiKit.SoftGlow, new Color(TipTitleC.r, TipTitleC.g, TipTitleC.b, 0.18f));
            tipHeadBg.preserveAspect = false; tipHeadBg.raycastTarget = false;
            Place(tipHeadBg.rectTransform, TipW / 2f, -HeadH * HeadBgY, TipW * HeadBgW, HeadH * HeadBgH, new Vector2(0.5f, 1f));
            tipTitle = UiKit.Text(tooltip, "Title", "", 44.8f * 0.6f, TipTitleC, TextAlignmentOptions.Center, true);
            var runeGo = UiKit.Go("Runes", tooltip);
            tipRunes = runeGo.AddComponent<RuneLine>();
            tipRunes.raycastTarget = false;
            runeGo.SetActive(false);
            tipKind = UiKit.Text(tooltip, "Kind", "", 14f, TipKindC, TextAlignmentOptions.Center);
            tipDivL = UiKit.Image(tooltip, "DivL", UiKit.White, TipRuleC);
            tipDivR = UiKit.Image(tooltip, "DivR", UiKit.White, TipRuleC);
            tipDiamond = UiKit.Image(tooltip, "Diamond", UiKit.Diamond, TipRuleC);
            tipBody = UiKit.Text(tooltip, "Body", "", 17f, TipTextC, TextAlignmentOptions.TopLeft);
            tipExtraRule = UiKit.Image(tooltip, "ExtraRule", UiKit.White, TipRuleC);
            tipKeys = UiKit.Text(tooltip, "Keys", "", 13f, TipDimC, TextAlignmentOptions.TopLeft);
            tipVals = UiKit.Text(tooltip, "Values", "", 13f, TipTextC, TextAlignmentOptions.TopLeft);
            tipFootLine = UiKit.Image(tooltip, "FootRule", UiKit.White, TipRuleC);
            tipFoot = UiKit.Text(tooltip, "Foot", "", 15f, TipDimC, TextAlignmentOptions.TopLeft);
            tipCorrupt = UiKit.Text(tooltip, "Caution", L.Id("ui.tree.fallen-runes-caution", "Heart of Fallen Runes: this node is replaced inside its area."), 15f, PenaltyC, TextAlignmentOptions.Center);
            tipCorrupt.gameObject.SetActive(false);
            foreach (var img in new[] { tipDivL, tipDivR, tipDiamond, tipExtraRule, tipFootLine }) { img.preserveAspect = false; img.raycastTarget = false; }
            foreach (var t in new[] { tipTitle, tipKind, tipKeys, tipVals, tipCorrupt }) t.raycastTarget = false;
            go.SetActive(false);
        }
        /// <summary>
        /// Writes the attribute cells' totals and, while the bonus card is open, refills it: every
        /// stat the owner has, under the heading its tags give, headings in their set order.
        /// </summary>
        private void RefreshAttrs()
        {
            foreach (var c in attrCells)
                if (c.val != null) c.val.text = (bound != null ? bound.Stats.Get(c.st) : 0f).ToString("0");
            if (attrFull != null && attrFull.gameObject.activeSelf != attrOpen) attrFull.gameObject.SetActive(attrOpen);
            SizeBonusPanel();
            if (!attrOpen || bonusContent == null) return;
            var scope = new AttrScope { buckets = new System.Collections.Generic.List<(string title, System.Collections.Generic.List<Mod> list)>(), width = bonusContent.rect.width };
            if (scope.width <= 0f) scope.width = 400f;
            if (bound != null)
                foreach (var kv in bound.Stats.All)
                    if (kv.Value != 0f) Bucket(BonusSection(kv.Key), ref scope).Add(new Mod(kv.Key, kv.Value, false));
            float y = 0f;
            foreach (string title in BonusSectionOrder)
            {
                System.Collections.Generic.List<Mod> list = null;
                foreach (var b in scope.buckets) if (b.title == title) list = b.list;
                if (list == null || list.Count == 0) continue;
                BonusHeading(scope.row++, title, list.Count, ref y, scope.width);
                bool zebra = false;
                foreach (var m in list)
                {
                    BonusRow(scope.row++, StatText.DescribeMod(m), "", RefinedUI.Good, ref y, scope.width, zebra);
                    zebra = !zebra;
                }
            }
            // Rows left over from a longer list are switched off, never removed.
            for (int i = scope.row; i < bonusRows.Count; i++)
            {
                bonusRows[i].Item1.gameObject.SetActive(false);
                bonusRows[i].label.gameObject.SetActive(false);
                bonusRows[i].value.gameObject.SetActive(false);
            }
            bonusContent.sizeDelta = new Vector2(bonusContent.sizeDelta.x, y);
        }
    }
}
