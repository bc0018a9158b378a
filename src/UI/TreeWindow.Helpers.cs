using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        /// <summary>True from the start of a tree build until BuildTreeStaged has gone through.</summary>
        public bool Building { get; private set; }

        private static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out var c); return c; }

        // A node lights its portal beams and zone links while it is held or waiting to be taken.
        private bool Lit(string id) => IsHeldOrPending(id);

        /// <summary>
        /// Counts one build step and reports whether this frame's share of the build is used up:
        /// 30 ms while the window is watched, 4 ms while it builds in the background.
        /// </summary>
        private bool Spent()
        {
            stepsInFrame++;
            if (BuildInOnePass) return false;
            if (buildClock.Elapsed.TotalMilliseconds < (IsOpen ? BuildMsWatching : BuildMsBackground)) return false;
            stepsInFrame = 0;
            return true;
        }

        /// <summary>The body of a stat's scaling tip: its base, each source, then the total.</summary>
        internal static string ScaleBody(StatText.ScaleTip t)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(t.Base)) sb.Append(L.Id("ui.tree.scale-base", "Base")).Append(": ").Append(t.Base).Append('\n');
            foreach (var kv in t.From) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append('\n');
            sb.Append(L.Id("ui.tree.scale-total", "Total")).Append(": ").Append(t.Value);
            return sb.ToString();
        }

        /// <summary>
        /// The wiki plate beside the pointer: a stat key gets its scaling, any other key its
        /// article, with related terms opening beside it. An unknown key hides the plate.
        /// </summary>
        public void ShowWikiTip(string key, Vector2 screenPos)
        {
            if (rootRect == null) return;
            var scale = StatText.Scale(key, bound?.Stats);
            var term = scale == null ? Wiki.Find(key) : null;
            if (scale == null && term == null) { HideWikiTip(); return; }
            if (wikiTip == null)
            {
                wikiTip = RefinedUI.Plate(rootRect, "WikiTip", WikiTipW, out wikiTitle, out wikiText);
                wikiTip.anchorMin = wikiTip.anchorMax = Vector2.zero;
                wikiTip.pivot = new Vector2(0f, 1f);
            }
            wikiTip.gameObject.SetActive(true);
            wikiTip.SetAsLastSibling();
            if (scale != null)
            {
                // A stat tip is plain text: any article pages left open from before are closed.
                wikiTip.GetComponent<WikiArticleStack>()?.CloseNow();
                wikiTip.gameObject.SetActive(true);  // CloseNow hid page 0 as well
                wikiTitle.text = scale.Title; wikiText.text = ScaleBody(scale);
                RefinedUI.LayoutPlate(wikiTip, wikiTitle, wikiText, WikiTipW);
            }
            else
            {
                wikiTitle.text = term.Shown; wikiText.text = Wiki.Article(term);
                WikiArticleStack.Attach(wikiTip, wikiTitle, wikiText, rootRect, bound?.Stats).Open(term);
                RefinedUI.LayoutPlate(wikiTip, wikiTitle, wikiText, WikiTipW);
            }
            TipSurface.NearPointer(wikiTip, rootRect, screenPos, null);
            TipSurface.Mark(wikiTip, TipSurface.Readable, null);
        }

        public void HideWikiTip()
        {
            if (wikiTip == null) return;
            var stack = wikiTip.GetComponent<WikiArticleStack>();
            // An article stack closes itself after its grace, so the pointer can reach its pages.
            if (stack != null) { stack.RequestClose(0); return; }
            wikiTip.gameObject.SetActive(false);
        }

        // One row of the tooltip's Alt tail: the key in the left column, its value in the right;
        // a missing value adds no row, so the two columns stay line for line.
        private void AddTail(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (extraKeys.Length > 0) { extraKeys += "\n"; extraVals += "\n"; }
            extraKeys += key; extraVals += value;
        }

        // Parts of the tracked build's seat line (PhantomSeat): the painted line colours them,
        // the plain one keeps the bare words.
        private static string SeatTint(bool paint, Color c, string text) =>
            paint ? "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + text + "</color>" : text;

        // A name with a note on why the seat is not the player's: "Ranger (not your path)".
        private static string SeatNote(bool paint, string name, string note) =>
            name + " " + SeatTint(paint, RefinedUI.Muted, "(" + note + ")");

        // The scopes that the lifted local helpers of TreeWindow.ViewTypes.cs (Bucket, ShotRow,
        // IsPhantomOrStart, AddHay, Glyph) take by reference: the locals they share with the
        // method that declared them.
        private struct AttrScope
        {
            public List<(string title, List<Mod> list)> buckets;
            public ItemDrop.ItemData held;
            public int row;
            public float shot, width;
            public bool shotShown;
        }

        private struct PhantomScope { public ClassTrees.Def d; }

        private struct HayScope { public StringBuilder hay; }

        private struct GlyphScope { public GameObject root; }
    }
}
