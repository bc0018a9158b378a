/*
 * Sizes the info panel to the screen and runs a stack of article plates for wiki terms and stat
 * tips. The page given to Attach is page 0; hovering a term in any page's body reaches ShowChild
 * through a Host that carries that page's depth, so a child opens one level deeper beside it.
 * Closing is deferred: RequestClose records a depth and a deadline, and Update hides that depth
 * and everything past it only once the grace time has run out and the pointer is over none of
 * those pages.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Size and place of the unified info panel. The whole panel scales as a unit.
    internal struct UnifiedInfoLayout
    {
        public const float Width = 440f, CollapsedHeight = 194f, BodyInsets = 60f;
        public float Scale, Left, Top, BodyHeight;

        public static UnifiedInfoLayout For(float width, float height, float configuredScale)
        {
            // A configured scale of 0.55 maps to 1, and the result is held to 0.65–1.35. Next it
            // is capped so a 740-unit span plus 40 px of margin fits the width, though never below
            // 0.30. At width 1280 the cap is 1240 / 740 ≈ 1.68, so a scale of 1 stands.
            float scale = Math.Max(0.65f, Math.Min(1.35f, configuredScale / 0.55f));
            scale = Math.Min(scale, Math.Max(0.30f, (width - 40f) / 740f));
            // The top offset is 24 when the screen is at least 1620 × scale + 80 wide, and 112 ×
            // scale otherwise. At scale 1, width 1920 gives 24 and width 1600 gives 112.
            float minimap = width >= 1620f * scale + 80f ? 24f : 112f * scale;
            // The scale is also capped so the 194-unit collapsed panel fits below the top offset
            // with 40 px to spare.
            scale = Math.Min(scale, Math.Max(0.30f, (height - minimap - 40f) / CollapsedHeight));
            // BodyHeight is in unscaled units and never negative. At height 1080, top 24 and scale
            // 1 it is (1080 − 24 − 20) − 194 = 842.
            return new UnifiedInfoLayout
            {
                Scale = scale,
                Left = 20f,
                Top = minimap,
                BodyHeight = Math.Max(0f, (height - minimap - 20f) / scale - CollapsedHeight)
            };
        }
    }

    internal sealed class WikiArticleStack : MonoBehaviour
    {
        public static WikiArticleStack Attach(RectTransform panel, TextMeshProUGUI title, TextMeshProUGUI body,
            RectTransform area, StatSet stats = null)
        {
            // A second Attach on the same panel reuses the component and keeps its original page
            // 0, while area and stats are replaced on every call.
            var stack = panel.GetComponent<WikiArticleStack>() ?? panel.gameObject.AddComponent<WikiArticleStack>();
            if (stack.pages.Count == 0)
            {
                stack.pages.Add(new Page { Panel = panel, Title = title, Body = body });
            }
            stack.area = area;
            stack.stats = stats;
            return stack;
        }

        // Open the top article. Hovering a related term opens another beside it, so the path of
        // inspection stays on the screen instead of being replaced by the next paragraph.
        public void Open(Wiki.Term term)
        {
            // A fresh top article drops every child page and cancels any pending close, so a close
            // timer from the old path cannot hide the new one.
            CloseFrom(1);
            closeDepth = -1;
            SetPage(0, term);
        }

        private void SetPage(int depth, Wiki.Term term)
        {
            SetPage(depth, term.Key, term.Shown, Wiki.Article(term));
        }

        // Stat definitions need no catalogue entry, so a page can also take its key, title and
        // body directly.
        private void SetPage(int depth, string key, string title, string body)
        {
            var page = pages[depth];
            page.Key = key;
            page.Panel.gameObject.SetActive(true);
            page.Panel.SetAsLastSibling();
            // A plate with its own Canvas receives pointer events only through a GraphicRaycaster,
            // and the hover check depends on the panel image being a raycast target.
            if (page.Panel.GetComponent<Canvas>() != null && page.Panel.GetComponent<GraphicRaycaster>() == null)
            {
                page.Panel.gameObject.AddComponent<GraphicRaycaster>();
            }
            Image panelImage = page.Panel.GetComponent<Image>();
            if (panelImage != null)
            {
                panelImage.raycastTarget = true;
            }
            page.Title.raycastTarget = false;
            page.Title.text = title;
            page.Body.text = body;
            RefinedUI.LayoutPlate(page.Panel, page.Title, page.Body, Width);
            // The Host is bound to this depth, so hovers inside this body open pages at depth + 1
            // and close the ones beyond them.
            var sense = TermSense.Attach(page.Body, new Host(this, depth));
            sense.ResetHover();
            sense.Underline();
        }

        // Stat tips are looked up before wiki terms. A key already open on the path only closes
        // the pages beyond its parent.
        internal void ShowChild(int parent, string key)
        {
            StatText.ScaleTip stat = StatText.Scale(key, stats);
            Wiki.Term term = stat == null ? Wiki.Find(key) : null;
            if (stat == null && term == null)
            {
                return;
            }
            // If the key is already open at or above the parent, the deeper pages are closed
            // instead of opening a duplicate. From parent 2, hovering page 0's key closes pages 3
            // and up.
            for (int old = 0; old <= parent; old++)
            {
                if (pages[old].Key == key)
                {
                    CloseFrom(parent + 1);
                    return;
                }
            }

            int depth = parent + 1;
            // With MaximumDepth 6, depths 0 to 5 can open.
            if (depth >= MaximumDepth)
            {
                return;
            }
            closeDepth = -1;
            CloseFrom(depth);
            // Child plates are built once per depth and reused after that; pages never shrinks.
            if (pages.Count <= depth)
            {
                RectTransform panel = RefinedUI.Plate(area, "WikiRelated" + depth.ToString(), Width,
                    out TextMeshProUGUI title, out TextMeshProUGUI body);
                panel.anchorMin = panel.anchorMax = Vector2.zero;
                panel.pivot = new Vector2(0f, 1f);
                // Each deeper page gets its own sorting canvas above the first page's canvas,
                // with a raycaster so it still takes the pointer.
                Canvas firstCanvas = pages[0].Panel.GetComponentInParent<Canvas>();
                Canvas arc = panel.gameObject.AddComponent<Canvas>();
                arc.overrideSorting = true;
                // Each depth sorts one step above the first page's canvas, so deeper pages draw on
                // top.
                arc.sortingOrder = (firstCanvas != null ? firstCanvas.sortingOrder : 0) + depth;
                panel.gameObject.AddComponent<GraphicRaycaster>();
                pages.Add(new Page { Panel = panel, Title = title, Body = body });
            }
            if (stat != null)
            {
                SetPage(depth, key, stat.Title, TreeWindow.ScaleBody(stat));
            }
            else
            {
                SetPage(depth, term);
            }
            // Roam for room: the child appears to the right of its parent on the same rows when
            // it fits, else to the left, always anchored inside the area.
            var parentPanel = pages[parent].Panel;
            var childPanel = pages[depth].Panel;
            Vector2 size = area.rect.size;
            // In an area 1000 wide with the parent at x 600 and width 320, x is 928. Since 928 +
            // 320 > 992 it flips to 600 − 328 = 272. The pivot is the top-left corner over a
            // bottom-left anchor, so y is the top edge and is clamped to keep the whole child
            // visible.
            float x = parentPanel.anchoredPosition.x + parentPanel.sizeDelta.x + 8f;
            if (x + Width > size.x - 8f)
            {
                x = parentPanel.anchoredPosition.x - Width - 8f;
            }
            x = Mathf.Clamp(x, 8f, Mathf.Max(8f, size.x - Width - 8f));
            float y = Mathf.Clamp(parentPanel.anchoredPosition.y, childPanel.sizeDelta.y + 8f,
                Mathf.Max(childPanel.sizeDelta.y + 8f, size.y - 8f));
            childPanel.anchoredPosition = new Vector2(x, y);
        }

        public void RequestClose(int depth = 0)
        {
            // While a shallower close is pending, a deeper request is ignored. An equal or
            // shallower request replaces it and restarts the grace timer.
            if (closeDepth >= 0 && closeDepth < depth)
            {
                return;
            }
            closeDepth = depth;
            closeAt = Time.unscaledTime + Grace;
        }

        private void Update()
        {
            if (closeDepth < 0 || Time.unscaledTime < closeAt)
            {
                return;
            }
            // While the pointer rests on any page in the closing range, Update returns with the
            // request still set, so the check runs again each frame.
            for (int depth = closeDepth; depth < pages.Count; depth++)
            {
                RectTransform panel = pages[depth].Panel;
                if (panel != null && panel.gameObject.activeInHierarchy &&
                    RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null))
                {
                    return;
                }
            }
            // The pending depth is cleared before hiding.
            int closing = closeDepth;
            closeDepth = -1;
            CloseFrom(closing);
        }

        private void CloseFrom(int depth)
        {
            for (int i = pages.Count - 1; i >= depth; i--)
            {
                if (pages[i].Panel != null)
                {
                    pages[i].Panel.gameObject.SetActive(false);
                }
            }
        }

        public void CloseNow()
        {
            closeDepth = -1;
            CloseFrom(0);
        }

        /// <summary>
        /// Disabling hides only the child pages and leaves page 0 to its owner.
        /// </summary>
        private void OnDisable()
        {
            closeDepth = -1;
            CloseFrom(1);
        }

        private void OnDestroy()
        {
            // Only the plates this component built are destroyed; page 0 belongs to the caller.
            for (int i = 1; i < pages.Count; i++)
            {
                if (pages[i].Panel != null)
                {
                    Destroy(pages[i].Panel.gameObject);
                }
            }
        }

        /// <summary>
        /// Grace is in seconds of unscaled time.
        /// </summary>
        private const float Width = 320f, Grace = 0.30f;
        private const int MaximumDepth = 6;
        private RectTransform area;
        private StatSet stats;
        private readonly List<Page> pages = new List<Page>();
        /// <summary>
        /// A value of -1 means no close is pending.
        /// </summary>
        private int closeDepth = -1;
        private float closeAt;

        private sealed class Page
        {
            public RectTransform Panel;
            public TextMeshProUGUI Title, Body;
            public string Key;
        }

        private sealed class Host : IWikiHost
        {
            public Host(WikiArticleStack owner, int depth)
            {
                this.owner = owner;
                this.depth = depth;
            }

            public void ShowWikiTip(string key, Vector2 at)
            {
                owner.ShowChild(depth, key);
            }

            /// <summary>
            /// Leaving a term asks to close only the pages past this one, so this page and its
            /// parents stay open.
            /// </summary>
            public void HideWikiTip()
            {
                // Keep the whole path readable briefly while the pointer crosses open menus.
                owner.RequestClose(depth + 1);
            }

            private readonly WikiArticleStack owner;
            private readonly int depth;
        }
    }
}
