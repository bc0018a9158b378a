/*
 * Manages the saved builds in a window that can be opened, closed, rebuilt and looked up from
 * anywhere through one static Instance. Toggle builds the window once per parent and language,
 * Build lays out its fixed controls, and Repaint rebuilds the list rows from BuildLibrary.All each
 * time the library raises Changed or the selection moves. Clicks on rows, the eye icons and the
 * buttons all name builds by their index in BuildLibrary.All, and the index in selected is checked
 * against the current count before each use. Showing a build on the tree goes through TreeWindow,
 * and the row whose code matches the tree's phantom gets the open eye.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The Builds manager: the builds kept in BuildLibrary, one row each. A click selects a row;
    // the selected build can be shown on the tree as a phantom, renamed, copied as a code or
    // deleted. A pasted code, or the tree as it stands, is added as a new build.
    public sealed class BuildsWindow : MonoBehaviour
    {
        public static BuildsWindow Instance;
        public static bool IsOpen => Instance != null && Instance.shown;
        /// <summary>
        /// Other windows can read this to keep their hotkeys off while the user types a name or a
        /// code here.
        /// </summary>
        public static bool Typing => IsOpen && TypingInside(Instance.transform);

        private const float Width = 640f, Height = 760f, Pad = 20f, RowH = 56f, RowGap = 4f, ListH = 400f;

        private RectTransform win, listContent;
        private TextMeshProUGUI detail, note;
        private TMP_InputField nameBox, codeBox;
        private Button showButton, copyButton, deleteButton;
        private readonly List<GameObject> rows = new List<GameObject>();
        /// <summary>
        /// An index into BuildLibrary.All; −1 means nothing is selected.
        /// </summary>
        private int selected = -1;
        // The entry this window put on the tree, null when none (or when it was forgotten).
        private BuildLibrary.Entry shownEntry;
        private bool shown;
        /// <summary>
        /// The language the window was built in; Toggle compares it with the current one and
        /// rebuilds the window on a change.
        /// </summary>
        private string lang;

        /// <summary>
        /// True while a text field under <paramref name="root"/> has the keyboard, so hotkeys of
        /// the windows behind it stay off.
        /// </summary>
        public static bool TypingInside(Transform root)
        {
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            // Returns false with no root or no selected object. IsChildOf also counts the root
            // itself, so a field sitting on the root would count.
            if (root == null || go == null || !go.transform.IsChildOf(root)) return false;
            var field = go.GetComponent<TMP_InputField>();
            return field != null && field.isFocused;
        }

        /// <summary>The window's small icons ("eye", "eye-off"), from the refined art set; null when missing.</summary>
        public static Sprite Icon(string name) => RefinedUI.Art(name, null, 100f);

        public static void Hide()
        {
            if (Instance != null) Instance.Show(false);
        }

        // Toggle(parent) means the same thing Settings and the wiki get: make sure the window
        // exists under THIS parent and in the current language, then flip it.
        public static void Toggle(Transform parent)
        {
            // The labels are fixed when the window is built, so a change of language or parent
            // throws the old window away and builds a new one.
            if (Instance != null && (Instance.lang != L.CurrentLanguage() || Instance.transform.parent != parent))
            {
                // Instance is cleared before Destroy, which only takes effect later. When
                // OnDestroy finally runs it sees that Instance is no longer itself, so it leaves
                // the new window's Instance alone.
                var dead = Instance; Instance = null;
                Destroy(dead.gameObject);
            }
            if (Instance == null)
            {
                var go = UiKit.Go("BuildsWindow", parent);
                var built = go.AddComponent<BuildsWindow>();
                try { built.lang = L.CurrentLanguage(); built.Build(); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[Builds] window build failed: " + e);
                    // The object is deactivated first so the half-built window does not show for
                    // the rest of the frame. Instance stays null, so the next Toggle tries to
                    // build it again.
                    go.SetActive(false);
                    Destroy(go);
                    return;
                }
                Instance = built;
            }
            // A freshly built window starts with shown false, so its first Toggle opens it.
            Instance.Show(!Instance.shown);
        }

        /// <summary>Escape takes one layer a press: the selection first, then the window.</summary>
        public static void Escape()
        {
            if (Instance == null) return;
            if (Instance.selected >= 0) Instance.Select(-1);
            else Hide();
        }

        private void Show(bool on)
        {
            shown = on;
            // Showing the window hides Settings and the wiki and puts this window last among its
            // siblings, so it is drawn on top.
            if (win != null) win.gameObject.SetActive(on);
            if (!on) return;
            SettingsWindow.Hide();
            WikiWindow.Hide();
            transform.SetAsLastSibling();
            // With build codes closed, the note explains why the eye, Show and Copy controls are
            // disabled. Otherwise the note is cleared.
            note.text = BuildLibrary.Open ? "" : L.Id("ui.builds.codes-are-locked", "Build codes are not open.");
            Fit();
            Repaint();
        }

        /// <summary>
        /// The window repaints on every library change, even while hidden, and stops listening when
        /// it is destroyed.
        /// </summary>
        private void Awake() { BuildLibrary.Changed += Repaint; }

        private void OnDestroy()
        {
            BuildLibrary.Changed -= Repaint;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The window is refitted each frame while it is shown, so it follows canvas resizes.
        /// </summary>
        private void Update() { if (shown) Fit(); }

        private void Fit()
        {
            var canvas = win.GetComponentInParent<Canvas>();
            var ui = canvas != null ? canvas.transform as RectTransform : null;
            if (ui == null || ui.rect.width < 1f) return;
            // Fits inside the canvas with a 24 px margin each side, between 0.45 and 1.
            float s = Mathf.Max(0.45f, Mathf.Min(1f, (ui.rect.width - 48f) / Width, (ui.rect.height - 48f) / Height));
            // For example, a 1280 × 720 canvas gives min(1, 1232 / 640, 672 / 760) = min(1, 1.925,
            // 0.884), so the scale is 0.884.
            win.localScale = Vector3.one * s;
        }

        // ---------------------------------------------------------------- build

        private void Build()
        {
            win = RefinedUI.Window(transform, "Window", Width, Height, out _, L.Id("ui.tree.builds-manager", "Builds Manager"));
            win.anchorMin = win.anchorMax = win.pivot = new Vector2(.5f, .5f);
            win.anchoredPosition = Vector2.zero;
            // Clicks on empty parts of the window stop here instead of reaching the tree.
            var blocker = win.gameObject.AddComponent<Image>(); blocker.color = Color.clear; blocker.raycastTarget = true;

            var close = UiKit.Image(win, "Close", RefinedUI.Art("close-round", null, 100f), Color.white);
            close.raycastTarget = true;
            UiKit.Rect(close.gameObject, new Vector2(1f, 1f), new Vector2(-28f, -26f), new Vector2(34f, 34f));
            var closeBtn = close.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = close;
            closeBtn.onClick.AddListener(() => Show(false));

            // The layout runs downward from just under the header bar. Each control's top edge
            // sits at y, with inner = 600 as the usable width inside the padding.
            float top = -(RefinedUI.HeaderHeight + 12f), inner = Width - 2f * Pad;
            var view = UiKit.Rect(UiKit.Go("List", win), new Vector2(0f, 1f), new Vector2(Pad, top), new Vector2(inner, ListH), new Vector2(0f, 1f));
            // RectMask2D clips the rows to the 600 × 400 list area while it scrolls.
            view.gameObject.AddComponent<RectMask2D>();
            var back = view.gameObject.AddComponent<Image>(); back.color = new Color(0f, 0f, 0f, 0.25f); back.raycastTarget = true;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view; scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped;
            UiKit.Wheel(scroll, 110f);
            // The content stretches across the list's width and hangs from its top. Repaint sets
            // its height to fit the rows.
            listContent = UiKit.Go("Rows", view).GetComponent<RectTransform>();
            listContent.anchorMin = new Vector2(0f, 1f); listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0f, 1f); listContent.anchoredPosition = Vector2.zero; listContent.sizeDelta = Vector2.zero;
            scroll.content = listContent;

            float y = top - ListH - 14f;
            nameBox = Field("Name", L.Id("ui.builds.name", "Build name"), y, 48);
            // A rename is applied only when the edit ends and only if a build is selected. The
            // name field takes at most 48 characters.
            nameBox.onEndEdit.AddListener(v => { if (selected >= 0) BuildLibrary.Rename(selected, v); });
            y -= 40f;
            detail = UiKit.Text(win, "Detail", "", 15f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(detail.gameObject, new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(inner, 44f), new Vector2(0f, 1f));
            y -= 52f;
            // Three buttons with two 10-unit gaps share the row: (600 − 20) / 3 ≈ 193.3 each.
            // Their centres sit at Pad + bw / 2, then one width and one gap further each time.
            float bw = (inner - 2f * 10f) / 3f;
            showButton = UiKit.Button(win, L.Id("ui.builds.show-on-tree", "Show on tree"), new Vector2(0f, 1f),
                new Vector2(Pad + bw / 2f, y - 20f), new Vector2(bw, 40f), () => ToggleOnTree(selected, true), 16f);
            copyButton = UiKit.Button(win, L.Id("ui.builds.copy-code", "Copy code"), new Vector2(0f, 1f),
                new Vector2(Pad + bw * 1.5f + 10f, y - 20f), new Vector2(bw, 40f), CopySelected, 16f);
            deleteButton = UiKit.Button(win, L.Id("ui.builds.delete", "Delete"), new Vector2(0f, 1f),
                new Vector2(Pad + bw * 2.5f + 20f, y - 20f), new Vector2(bw, 40f), DeleteSelected, 16f);
            y -= 58f;
            // A limit of 0 leaves the code field without a length limit.
            codeBox = Field("Code", L.Id("ui.builds.paste-code", "Paste a build code"), y, 0);
            y -= 44f;
            float hw = (inner - 10f) / 2f;
            UiKit.Button(win, L.Id("ui.builds.add-code", "Add code"), new Vector2(0f, 1f),
                new Vector2(Pad + hw / 2f, y - 20f), new Vector2(hw, 40f), AddPasted, 16f);
            UiKit.Button(win, L.Id("ui.builds.save-current", "Save current tree"), new Vector2(0f, 1f),
                new Vector2(Pad + hw * 1.5f + 10f, y - 20f), new Vector2(hw, 40f), AddCurrent, 16f);
            y -= 52f;
            note = UiKit.Text(win, "Note", "", 15f, RefinedUI.Gold, TextAlignmentOptions.TopLeft);
            UiKit.Rect(note.gameObject, new Vector2(0f, 1f), new Vector2(Pad, y), new Vector2(inner, 40f), new Vector2(0f, 1f));
            // The window is built hidden; the Show that Toggle calls makes it visible.
            win.gameObject.SetActive(false);
        }

        private TMP_InputField Field(string name, string hint, float y, int limit)
        {
            var field = SettingsWindow.MakeSearchField(win, new Vector2(Pad, y), new Vector2(Width - 2f * Pad, 32f), hint, null, out Image clear, null);
            field.name = name;
            // Field passes the same limit to characterLimit: 48 for the name and 0 for the code.
            field.characterLimit = limit;
            // The clear cross is a search-box affordance; these fields keep what they hold.
            Destroy(clear.gameObject);
            return field;
        }

        // ---------------------------------------------------------------- list

        private void Repaint()
        {
            if (win == null) return;
            // All rows are destroyed and made again on each repaint, so no row keeps stale state.
            foreach (var r in rows) Destroy(r);
            rows.Clear();
            var all = BuildLibrary.All;
            // The library may have shrunk since the last repaint, so a selection past its end is
            // dropped.
            if (selected >= all.Count) selected = -1;
            float y = 0f;
            for (int i = 0; i < all.Count; i++)
            {
                // The index is copied so each row's click handlers keep their own row.
                int index = i;
                var e = all[i];
                var row = UiKit.Image(listContent, "Build" + i, RefinedUI.Row(i == selected ? "selected" : null), Color.white, Image.Type.Sliced);
                row.preserveAspect = false; row.raycastTarget = true;
                UiKit.Rect(row.gameObject, new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(Width - 2f * Pad, RowH), new Vector2(0f, 1f));
                var btn = row.gameObject.AddComponent<Button>();
                btn.targetGraphic = row; btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() => Select(index));
                var title = UiKit.Text(row.transform, "Name", e.Name, 17f, RefinedUI.Ink, TextAlignmentOptions.Left);
                UiKit.Rect(title.gameObject, new Vector2(0f, 1f), new Vector2(14f, -6f), new Vector2(Width - 2f * Pad - 70f, 24f), new Vector2(0f, 1f));
                title.textWrappingMode = TextWrappingModes.NoWrap; title.overflowMode = TextOverflowModes.Ellipsis;
                var sub = UiKit.Text(row.transform, "State", Line(e), 13f, RefinedUI.Muted, TextAlignmentOptions.Left);
                UiKit.Rect(sub.gameObject, new Vector2(0f, 1f), new Vector2(14f, -30f), new Vector2(Width - 2f * Pad - 70f, 20f), new Vector2(0f, 1f));
                sub.textWrappingMode = TextWrappingModes.NoWrap; sub.overflowMode = TextOverflowModes.Ellipsis;
                // The eye toggles the build on the tree without selecting it first.
                var eye = UiKit.Image(row.transform, "Eye", Icon(OnTree(e) ? "eye" : "eye-off"), OnTree(e) ? TreeStyle.PhantomRing : RefinedUI.Muted);
                eye.raycastTarget = true;
                UiKit.Rect(eye.gameObject, new Vector2(1f, 0.5f), new Vector2(-30f, 0f), new Vector2(30f, 30f));
                var eyeBtn = eye.gameObject.AddComponent<Button>();
                eyeBtn.targetGraphic = eye;
                eyeBtn.interactable = BuildLibrary.Open;
                eyeBtn.onClick.AddListener(() => ToggleOnTree(index, false));
                rows.Add(row.gameObject);
                // Each row moves the next one down by RowH + RowGap = 60, so three builds need a
                // content height of 180.
                y += RowH + RowGap;
            }
            if (all.Count == 0)
            {
                var empty = UiKit.Text(listContent, "Empty", L.Id("ui.builds.empty", "No builds yet. Paste a code or save the current tree."), 15f, RefinedUI.Muted, TextAlignmentOptions.Center);
                UiKit.Rect(empty.gameObject, new Vector2(0f, 1f), new Vector2(0f, -20f), new Vector2(Width - 2f * Pad, 40f), new Vector2(0f, 1f));
                // The placeholder is kept in rows so the next repaint destroys it along with the
                // build rows.
                rows.Add(empty.gameObject);
            }
            listContent.sizeDelta = new Vector2(0f, y);
            PaintSelected();
        }

        // "v6.0.15 · by Name · outdated": what the list tells about a build without opening it.
        private static string Line(BuildLibrary.Entry e)
        {
            // An entry with an empty code is a draft and shows no version, author or status.
            if (e.Code.Length == 0) return L.Id("ui.builds.draft", "Draft: paste a code to fill it");
            var parts = new List<string>();
            if (e.Version.Length > 0) parts.Add("v" + e.Version);
            // The author is named only when ShowAuthor allows it; otherwise the "from" name is
            // used if there is one.
            if (e.Author.Length > 0 && e.ShowAuthor) parts.Add(string.Format(L.Id("ui.builds.by", "by {0}"), e.Author));
            else if (e.From.Length > 0) parts.Add(string.Format(L.Id("ui.builds.from", "from {0}"), e.From));
            // The code is read again on every call. A code that fails to read is not marked
            // outdated.
            if (BuildCode.TryRead(e.Code, out var b, out _) && BuildCode.Check(b).Outdated)
                parts.Add(L.Id("ui.builds.outdated", "outdated: the tree has changed since"));
            return string.Join("  ·  ", parts);
        }

        // The tree's phantom is this build when its code is the one shown, whoever showed it.
        private static bool OnTree(BuildLibrary.Entry e) =>
            e != null && e.Code.Length > 0 && TreeWindow.PhantomShown && TreeWindow.PhantomCode == e.Code;

        private void PaintSelected()
        {
            var all = BuildLibrary.All;
            // e is null when nothing is selected or the selection is past the end of the list.
            var e = selected >= 0 && selected < all.Count ? all[selected] : null;
            nameBox.SetTextWithoutNotify(e != null ? e.Name : "");
            nameBox.interactable = e != null;
            detail.text = e == null ? L.Id("ui.builds.pick-one", "Pick a build from the list.") : Line(e);
            // Show and Copy need open build codes and a non-empty code. Delete only needs a
            // selection.
            showButton.interactable = BuildLibrary.Open && e != null && e.Code.Length > 0;
            copyButton.interactable = BuildLibrary.Open && e != null && e.Code.Length > 0;
            deleteButton.interactable = e != null;
            showButton.GetComponentInChildren<TextMeshProUGUI>().text = OnTree(e)
                ? L.Id("ui.builds.hide-from-tree", "Hide from tree") : L.Id("ui.builds.show-on-tree", "Show on tree");
        }

        private void Select(int index)
        {
            selected = index >= 0 && index < BuildLibrary.All.Count ? index : -1;
            // A new selection clears any earlier message in the note.
            note.text = "";
            Repaint();
        }

        /// <summary>
        /// Shows the build on the tree as a phantom, or takes it off when it is the one shown.
        /// With close set the window steps aside once the build is shown.
        /// </summary>
        private void ToggleOnTree(int index, bool close)
        {
            var all = BuildLibrary.All;
            var tree = TreeWindow.Instance;
            // Nothing happens while codes are closed, while there is no tree window, or for an
            // index out of range.
            if (!BuildLibrary.Open || tree == null || index < 0 || index >= all.Count) return;
            var e = all[index];
            if (OnTree(e))
            {
                tree.ClearPhantom();
                shownEntry = null;
            }
            else
            {
                // ShowBuildCode returns the message for the note and reports in ok whether the
                // build was shown. Only a build that was shown is remembered as this window's.
                note.text = tree.ShowBuildCode(e.Code, out bool ok);
                shownEntry = ok ? e : null;
                // When the window closes here it is not repainted. Show repaints it when it opens
                // again.
                if (ok && close) { Show(false); return; }
            }
            Repaint();
        }

        /// <summary>
        /// Deletes the selected build, and with it the phantom when that build is on the tree.
        /// Nothing stays selected, so a second call deletes nothing.
        /// </summary>
        private void DeleteSelected()
        {
            var all = BuildLibrary.All;
            if (selected < 0 || selected >= all.Count) return;
            var e = all[selected];
            // The phantom is cleared both when this window put the build up and when the tree
            // shows the same code from anywhere else.
            if (e == shownEntry || OnTree(e)) TreeWindow.Instance?.ClearPhantom();
            if (e == shownEntry) shownEntry = null;
            int at = selected;
            // The selection is cleared before Remove, so any repaint that happens during the
            // removal already sees no selection.
            selected = -1;
            BuildLibrary.Remove(at);
            Repaint();
        }

        private void CopySelected()
        {
            var all = BuildLibrary.All;
            if (!BuildLibrary.Open || selected < 0 || selected >= all.Count) return;
            // Outgoing produces the code text that goes on the clipboard.
            GUIUtility.systemCopyBuffer = BuildLibrary.Outgoing(all[selected]);
            note.text = L.Id("ui.builds.copied", "Code copied.");
        }

        private void AddPasted()
        {
            // Add returns null on success and a refusal message otherwise. The new build gets an
            // empty name.
            string refused = BuildLibrary.Add("", codeBox.text);
            note.text = refused ?? "";
            // On a refusal the pasted text stays in the box so it can be corrected.
            if (refused != null) return;
            codeBox.text = "";
            // The last entry in the library is selected.
            selected = BuildLibrary.All.Count - 1;
            Repaint();
        }

        private void AddCurrent()
        {
            var tree = TreeWindow.Instance;
            // Without a tree window there is no current tree to save, and nothing is added.
            if (tree == null) return;
            string refused = BuildLibrary.Add("", tree.CurrentBuildCode());
            note.text = refused ?? "";
            if (refused != null) return;
            selected = BuildLibrary.All.Count - 1;
            Repaint();
        }
    }
}
