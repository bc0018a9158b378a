/*
 * Builds and refreshes a single cached window for the Link Warden tree. Each entry of
 * LinkWarden.Pairs becomes a title, a small node and a notable node joined by a line, and a
 * description. Open builds the window once and keeps it in static fields. Make wires each node
 * button to LinkWarden.Toggle and records it in the shared nodes list. Refresh rereads the local
 * player's choices and restyles every recorded node, so it relies on Open having created points
 * and filled nodes.
 */
using System;
using System.Linq;
using Data; using Keys; using Structs; using UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class LinkWardenWindow
    {
        private static RectTransform window;
        private static TMPro.TextMeshProUGUI heading;
        private static TMPro.TMP_Text points;
        /// <summary>
        /// Each entry keeps the node's button, frame image, pair id and whether it is the notable
        /// side, so Refresh can rebuild the choice key and restyle the node without searching the
        /// hierarchy.
        /// </summary>
        private static readonly System.Collections.Generic.List<(Button button, Image image, string pair, bool notable)> nodes
            = new System.Collections.Generic.List<(Button, Image, string, bool)>();

        public static void Open(Transform parent)
        {
            // Reopening reuses the window built on the first call and only re-shows, re-orders and
            // refreshes it; when the window is built again the old node list is cleared first.
            if (window != null) { window.gameObject.SetActive(true); window.SetAsLastSibling(); Refresh(); return; }
            nodes.Clear();
            window = RefinedUI.Window(parent, "LinkWardenTree", 880, 630, out heading, "");
            window.SetAsLastSibling();
            heading.text = L.Id("class.link_warden.name", "Link Warden");
            points = UiKit.Text(window, "Points", "", 16, Color.white, TMPro.TextAlignmentOptions.Center);
            UiKit.Rect(points.gameObject, new Vector2(.5f, 1), new Vector2(0, -44), new Vector2(650, 26));
            UiKit.Button(window, L.Id("ui.close", "Close"), new Vector2(1, 1), new Vector2(-58, -22), new Vector2(90, 28), () => window.gameObject.SetActive(false), 14);
            for (int i = 0; i < LinkWarden.Pairs.Length; i++)
            {
                var pair = LinkWarden.Pairs[i];
                // Pairs are laid out in three columns 275 apart, centred on x = 0, with rows 165
                // apart; for example i = 4 gives x = 0 and y = -285.
                float x = -275 + i % 3 * 275, y = -120 - i / 3 * 165;
                var title = UiKit.Text(window, "Pair" + pair.Id, L.Id("class.link_warden.node." + pair.Id + ".name", pair.Title), 17, Color.white, TMPro.TextAlignmentOptions.Center);
                UiKit.Rect(title.gameObject, new Vector2(.5f, 1), new Vector2(x, y + 26), new Vector2(240, 32)); title.alignment = TMPro.TextAlignmentOptions.Center;
                var link = UiKit.Image(window, "Link" + pair.Id, null, new Color(.65f, .54f, .82f));
                UiKit.Rect(link.gameObject, new Vector2(.5f, 1), new Vector2(x, y - 39), new Vector2(74, 2)); link.raycastTarget = false;
                // The small node sits 49 left of the column centre and the notable node 49 right,
                // at the connector's height, so the 74-wide line runs between them.
                Make(pair, false, new Vector2(x - 49, y - 39)); Make(pair, true, new Vector2(x + 49, y - 39));
                var text = UiKit.Text(window, "Description" + pair.Id, L.Id("class.link_warden.node." + pair.Id + ".description", pair.Description), 12, new Color(.82f, .80f, .86f), TMPro.TextAlignmentOptions.Center);
                UiKit.Rect(text.gameObject, new Vector2(.5f, 1), new Vector2(x, y - 93), new Vector2(250, 61)); text.alignment = TMPro.TextAlignmentOptions.Center; text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            }
            Refresh();
        }

        private static void Make(LinkWarden.Pair pair, bool notable, Vector2 pos)
        {
            // Notable nodes are 58 square with the keystone frame; small nodes are 40 square with
            // the normal frame.
            var go = UiKit.Go(pair.Id + (notable ? ":notable" : ":small"), window); UiKit.Rect(go, new Vector2(.5f, 1), pos, new Vector2(notable ? 58 : 40, notable ? 58 : 40));
            var image = UiKit.Image(go.transform, "Frame", UiKit.NodeFrame(notable ? NodeSize.Keystone : NodeSize.Normal), Color.white); UiKit.Stretch(image.gameObject); image.raycastTarget = true;
            var button = go.AddComponent<Button>(); button.targetGraphic = image; button.transition = Selectable.Transition.None;
            // The sound and the restyle happen only when Toggle reports a change.
            button.onClick.AddListener(() => { if (LinkWarden.Toggle(pair.Id, notable)) { Sfx.Pick(); Refresh(); } });
            var tip = go.AddComponent<UITooltip>(); tip.m_topic = L.Id("class.link_warden.node." + pair.Id + ".name", pair.Title);
            tip.m_text = StatText.DescribeAll(notable ? pair.Notable : pair.Minor) + "\n" + L.Id("class.link_warden.node." + pair.Id + ".description", pair.Description);
            // Pending pairs still get buttons and tooltips, but Refresh greys them out and makes
            // them non-interactable.
            if (pair.Pending) tip.m_text += "\n" + L.Id("ui.linkwarden.pending", "This branch is not available yet.");
            nodes.Add((button, image, pair.Id, notable));
        }

        private static void Refresh()
        {
            var selected = LinkWarden.Choices(Player.m_localPlayer);
            var chosen = Subclasses.Find("link_warden"); bool trialed = Subclasses.Usable(chosen) && Subclasses.Unlocked(chosen);
            // The count of selected keys is shown against the fixed total of 8 written in the
            // format text.
            points.text = string.Format(L.Id("ui.linkwarden.points", "Dedication: {0}/8 nodes · four minor and four notable selections"), selected.Count);
            if (!trialed) points.text += "\n" + L.Id("ui.linkwarden.trial", "Complete the runestone trial to allocate nodes.");
            foreach (var node in nodes)
            {
                // The choice key is the pair id plus ":notable" or ":small", the same suffixes
                // Make uses for object names. First throws if no pair has the recorded id.
                var pair = LinkWarden.Pairs.First(x => x.Id == node.pair); bool active = selected.Contains(node.pair + (node.notable ? ":notable" : ":small"));
                // Selected nodes use frame variant 2 and unselected nodes variant 0.
                node.image.sprite = UiKit.NodeFrame(node.notable ? NodeSize.Keystone : NodeSize.Normal, active ? 2 : 0);
                // A node is clickable only while the subclass is usable and unlocked and its pair
                // is not pending.
                node.image.color = pair.Pending ? new Color(.40f, .40f, .40f) : Color.white; node.button.interactable = trialed && !pair.Pending;
            }
        }
    }
}
