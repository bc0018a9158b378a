using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PassiveTree.UI;

// Queue for multicraft: don't hold, but enter the amount. Amount field between "<" and ">";
// the existing button is the Start/Stop; Enter and the wheel change the same value.
// The affordable amount is checked by Player.HaveRequirements for the whole batch.
public static class CraftQueue
{
	private const int Cap = 999;
	private static int want = 1;
	private static int left, total;
	private static Recipe queued;
	private static Recipe seenRecipe;
	// Set while the queue itself presses the craft button.
	private static bool continuing;
	// Whether the queue draws the craft panel.
	internal static bool Draws(InventoryGui g) => On(g);
	// A recipe is selected (not an item upgrade) on the shown craft page.
	private static bool On(InventoryGui g) => CraftCategories.Active(g) && CraftCategories.GridShown
		&& g.m_selectedRecipe.Recipe != null && g.m_selectedRecipe.ItemData == null;
	// There is a backlog or a craft in progress: that's what the button is for.
	private static bool Running(InventoryGui g) => left > 0 || g.m_craftTimer >= 0f;
	private static void Stop(InventoryGui g)
	{
		Reset();
		g.m_craftTimer = -1f;
	}
	private static void Reset() { left = 0; total = 0; queued = null; }
	// After the craft completes: if there are resources and the backlog, we craft once more in the same way.
	private static void Next(InventoryGui g, Player p)
	{
		// Runs only between crafts: while the timer is still counting, the current craft has not
		// finished yet.
		if (queued == null || g.m_craftTimer >= 0f) return;
		// A changed selection or missing materials ends the batch instead of crafting a different
		// recipe.
		if (left <= 0 || g.m_selectedRecipe.Recipe != queued || !CanOne(g, p))
		{
			Reset();
			return;
		}
		// Marks the press as the queue's own, so the OnCraftPressed prefix lets it through instead
		// of treating it as Stop or as a new Start.
		continuing = true;
		try { g.OnCraftPressed(); } finally { continuing = false; }
		// The vanilla press may turn native multicraft on; the queue counts crafts itself, one at
		// a time.
		g.m_multiCrafting = false;
		// The press did not start a craft timer, so nothing is running and the batch is dropped.
		if (g.m_craftTimer < 0f) Reset();
	}
	// Crafting takes nothing from the player: cheat (NoCostCheat())
	// or the world's global key.
	private static bool Free(Player p)
	{
		return p.NoCostCheat() || (ZoneSystem.instance != null
			&& ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench));
	}

	private static bool CanOne(InventoryGui g, Player p)
	{
		if (Free(p)) return true;
		return InventoryFrameCache.HaveRequirements(p, g.m_selectedRecipe.Recipe, false, 1, 1);
	}
	// How many times we can craft at once = the maximum n with HaveRequirements.
	// The counter is clamped to this value.
	private static int affordable = 1;
	// Cached for 2 s per recipe and station: the binary search is a number of checks of the same thing
	// that need not be repeated every frame. Recipe or station change - recount immediately.
	private static Recipe affordFor;
	private static CraftingStation affordAtStation;
	private static int affordStamp = -1;
	private static float affordAt = -10f;
	private static int Afford(InventoryGui g, bool now = false)
	{
		var p = Player.m_localPlayer; var r = g.m_selectedRecipe.Recipe;
		if (p == null || r == null) return 1;
		var at = p.GetCurrentCraftingStation();
		// The cache is reused only when the recipe, the station and the inventory stamp all match
		// and less than 2 s have passed; any input change from the arrows, the field or Start
		// passes now = true.
		if (!now && r == affordFor && at == affordAtStation && affordStamp == InventoryFrameCache.Stamp
			&& Time.unscaledTime - affordAt < 2f) return affordable;
		affordFor = r; affordAt = Time.unscaledTime; affordAtStation = at; affordStamp = InventoryFrameCache.Stamp;
		// Free crafting skips the search and allows the full Cap.
		if (Free(p)) return affordable = Cap;
		int lo = 0, hi = 1;
		// Doubling probe: hi goes 1, 2, 4, ... while the whole batch is affordable, so lo ends at
		// the last affordable power of two. With 37 on hand, lo = 32 and the loop stops at hi =
		// 64.
		for (; hi <= Cap && p.HaveRequirements(r, false, 1, hi); hi *= 2) lo = hi;
		// The first failing probe minus one is the upper bound for the search; with Cap 999 the
		// probe can reach 1024, so it is cut back to 999.
		hi = Mathf.Min(hi - 1, Cap);
		// Rounding mid up keeps lo = mid from looping forever when hi = lo + 1. For 37 this
		// narrows 32..63 down to 37. Returns 0 when even one craft is short.
		while (lo < hi) { int mid = (lo + hi + 1) / 2; if (p.HaveRequirements(r, false, 1, mid)) lo = mid; else hi = mid - 1; }
		return affordable = lo;
	}
	// The "Multicraft" hints belong to the native multicraft; the queue replaces it,
	// so they would be wrong. We gather them from KeyHints (both panels) and hide them for the
	// duration of the CraftQueue panel.
	private static readonly List<GameObject> multiHints = new();
	private static bool hintsHidden;
	private static void Hint(bool show)
	{
		// Returns early when the hints already are in the requested state, so the toggle runs once
		// per change rather than every frame.
		if (show != hintsHidden) return;
		var kh = KeyHints.instance;
		if (kh == null) return;
		// Collected once, including inactive children; the list is cleared on leaving the world
		// because those objects go away with it.
		if (multiHints.Count == 0)
		{
			foreach (var root in new[] { kh.m_inventoryHints, kh.m_inventoryWithContainerHints })
			{
				if (root == null) continue;
				foreach (var t in root.GetComponentsInChildren<Transform>(true))
					if (t.name == "Multicraft") multiHints.Add(t.gameObject);
			}
		}
		foreach (var h in multiHints) if (h != null) h.SetActive(show);
		hintsHidden = !show;
	}
	// The amount panel (same height as the crafting button) sits at the left edge of the Craft button:
	// we shorten the Craft button on the left, the panel takes its place.
	private static RectTransform block, strip, fill;
	// For the panel's time we raise the "requirements" block by 18.
	private static Vector2? reqPos;
	private static void Step(int d)
	{
		var g = InventoryGui.instance;
		// The amount is locked while a batch or a craft is running.
		if (g == null || Running(g)) return;
		// Clamped to at least 1 even when nothing is affordable, so the field never shows 0.
		want = Mathf.Clamp(want + d, 1, Mathf.Max(1, Afford(g, true)));
		if (field != null) field.SetTextWithoutNotify(want.ToString());
	}
	// Text typed by hand counts on Start even if it was not confirmed with Enter.
	private static void Commit(InventoryGui g)
	{
		// Only a field that is still being edited needs committing; otherwise onEndEdit has
		// already applied the value.
		if (field == null || !field.isFocused) return;
		if (int.TryParse(field.text, out var n))
			want = Mathf.Clamp(n, 1, Mathf.Max(1, Afford(g, true)));
		field.DeactivateInputField();
	}
	private static TMP_InputField field;
	private static Button less, more;
	// The panel is overlaid on the craft button from the left; the original offset is restored upon exit.
	private static Vector2? craftMin;
	private static void Show(InventoryGui g, int max)
	{
		var panel = g.m_craftButton.transform.parent as RectTransform;
		if (block == null) Build(g, panel);
		if (strip == null) BuildStrip(g, panel);
		block.gameObject.SetActive(true);
		Lift(g, true);
		var cBtn = g.m_craftButton.transform as RectTransform;
		// The original offset is saved only once, so calling this every frame does not push the
		// button further right each time.
		craftMin ??= cBtn.offsetMin;
		// The button's left edge moves past the panel width plus a 6-unit gap.
		cBtn.offsetMin = new Vector2(craftMin.Value.x + block.rect.width + 6f, craftMin.Value.y);
	}
	private static void Hide(InventoryGui g)
	{
		if (block != null) block.gameObject.SetActive(false);
		if (g == null) return;
		Lift(g, false);
		if (craftMin != null && g.m_craftButton != null)
		{
			(g.m_craftButton.transform as RectTransform).offsetMin = craftMin.Value;
			craftMin = null;
		}
		// restore hides our strip and leaves the native progress panel as it is, without hiding it
		// again.
		Bar(g, false, restore: true);
	}
	// Meter: the native craft progress panel is hidden; our own strip above the top edge
	// of the panel shows the progress of the whole amount.
	private static void Bar(InventoryGui g, bool running, bool restore = false)
	{
		if (g.m_craftProgressPanel != null && !restore)
			g.m_craftProgressPanel.gameObject.SetActive(false);
		if (strip != null) strip.gameObject.SetActive(running && !restore);
	}
	private static void Fill(InventoryGui g)
	{
		if (fill == null) return;
		// Progress of the current craft: the craft timer against the native bar's maximum.
		float cur = g.m_craftTimer >= 0f && g.m_craftProgressBar != null
			&& g.m_craftProgressBar.m_maxValue > 0f
				? Mathf.Clamp01(g.m_craftTimer / g.m_craftProgressBar.m_maxValue)
				: 0f;
		// Keeps the division valid when no batch was set up (total 0).
		int n = Mathf.Max(1, total);
		// Finished crafts plus the fraction of the current one, over the batch size. With total 5,
		// left 3 and cur 0.5 the strip shows (2 + 0.5) / 5 = 0.5. Once left reaches 0 the partial
		// part is dropped so the strip never goes past full.
		float done = Mathf.Clamp01((Mathf.Clamp(n - Mathf.Max(0, left), 0, n) + (left > 0 ? cur : 0f)) / n);
		fill.anchorMax = new Vector2(done, 1f);
	}

	private static void Lift(InventoryGui g, bool on)
	{
		var req = g.m_craftButton.transform.parent?.parent?.Find("requirements") as RectTransform;
		if (req == null) return;
		if (on)
		{
			// Remembering the position guards against lifting by 18 again on each frame.
			if (reqPos == null)
			{
				reqPos = req.anchoredPosition;
				req.anchoredPosition += new Vector2(0f, 18f);
			}
		}
		else if (reqPos != null)
		{
			req.anchoredPosition = reqPos.Value;
			reqPos = null;
		}
	}
	// Meter above the panel: our node, anchored to the top of the panel. Hidden while not started.
	private static void BuildStrip(InventoryGui g, RectTransform panel)
	{
		var go = new GameObject("PT_CraftQueueBar", typeof(RectTransform), typeof(Image));
		strip = (RectTransform)go.transform;
		strip.SetParent(panel, false);
		strip.anchorMin = new Vector2(0f, 1f); strip.anchorMax = new Vector2(1f, 1f);
		strip.pivot = new Vector2(0.5f, 0f);
		// just above the panel's top edge
		strip.offsetMin = new Vector2(0f, 1f); strip.offsetMax = new Vector2(0f, 13f);
		var bg = go.GetComponent<Image>(); bg.color = new Color(0, 0, 0, 0.55f); bg.raycastTarget = false;

		var fgo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
		fill = (RectTransform)fgo.transform;
		fill.SetParent(strip, false);
		fill.anchorMin = Vector2.zero; fill.anchorMax = new Vector2(0f, 1f); // the width is set in Fill()
		fill.offsetMin = new Vector2(2f, 2f); fill.offsetMax = new Vector2(-2f, -2f);
		var im = fgo.GetComponent<Image>(); im.raycastTarget = false;
		// The fill uses the game's bar sprite (sliced) and its color: we take them from m_bar.
		var bar = g.m_craftProgressBar != null && g.m_craftProgressBar.m_bar != null
			? g.m_craftProgressBar.m_bar.GetComponent<Image>() : null;
		if (bar != null) { im.sprite = bar.sprite; im.type = Image.Type.Sliced; im.color = bar.color; }
		else im.color = new Color(1f, 0.69f, 0.24f, 1f);
		go.SetActive(false);
	}

	// Our three mini nodes (copies of the craft button's look): “<”, “Amount”, “>”.
	private static void Build(InventoryGui g, RectTransform panel)
	{
		var go = new GameObject("PT_CraftAmount", typeof(RectTransform));
		block = (RectTransform)go.transform;
		block.SetParent(panel, false);
		var cBtn = g.m_craftButton.transform as RectTransform;
		// At the left edge of the craft button, its height.
		block.anchorMin = new Vector2(0, 0); block.anchorMax = new Vector2(0, 1);
		block.pivot = new Vector2(0, .5f);
		float w = 132f;
		block.offsetMin = new Vector2(cBtn.offsetMin.x, cBtn.offsetMin.y);
		block.offsetMax = new Vector2(cBtn.offsetMin.x + w, cBtn.offsetMax.y);
		less = Arrow(g, block, "<", 0, () => Step(-1));
		more = Arrow(g, block, ">", 98, () => Step(1));
		// “Amount” = a copy of the button just to take its look (background + border), but inside we put not
		// the plain text, but an editable field: its logic is TMP_InputField, its sprite is the craft button's.
		var amt = Copy(g, block, "Amount");
		var at = (RectTransform)amt.transform;
		at.anchorMin = new Vector2(0, 0); at.anchorMax = new Vector2(0, 1);
		at.pivot = new Vector2(0, .5f);
		at.offsetMin = new Vector2(36, 0);
		at.offsetMax = new Vector2(96, 0);
		var srcTxt = amt.GetComponentInChildren<TMP_Text>(true);
		// Viewport (RectMask2D) is a separate node between the field and its text.
		var viewport = new GameObject("Viewport", typeof(RectTransform))
			.GetComponent<RectTransform>();
		viewport.SetParent(at, false);
		viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
		viewport.offsetMin = new Vector2(4, 2); viewport.offsetMax = new Vector2(-4, -2);
		viewport.gameObject.AddComponent<RectMask2D>();
		srcTxt.transform.SetParent(viewport, false);
		var tr = srcTxt.rectTransform;
		tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
		tr.offsetMin = tr.offsetMax = Vector2.zero;
		srcTxt.alignment = TextAlignmentOptions.Center;
		srcTxt.enableWordWrapping = false; srcTxt.richText = false;
		srcTxt.text = "1";
		// The input field is added while the object is inactive, so it does not initialise before
		// the viewport and text component are set.
		amt.SetActive(false); // the field is assembled while inactive.
		field = amt.AddComponent<TMP_InputField>();
		field.targetGraphic = amt.GetComponent<Image>();
		field.transition = Selectable.Transition.None; // the sprite is fixed, without color transitions
		field.textViewport = viewport; field.textComponent = srcTxt;
		// Editing: a whole number, up to 3 digits, Enter - confirm, Esc - restore, select all on focus.
		field.contentType = TMP_InputField.ContentType.IntegerNumber;
		field.lineType = TMP_InputField.LineType.SingleLine;
		field.characterLimit = 3;
		field.onFocusSelectAll = true;
		field.restoreOriginalTextOnEscape = true;
		field.customCaretColor = true;
		field.caretColor = new Color32(244, 199, 111, 255); // #F4C76F
		field.caretWidth = 2;
		field.selectionColor = new Color(1f, 0.72f, 0.28f, 0.45f);
		field.navigation = new Navigation { mode = Navigation.Mode.None };
		field.onEndEdit.AddListener(v =>
		{
			var gg = InventoryGui.instance;
			// Anything that does not parse as a number leaves want unchanged; the text is then
			// rewritten with the clamped value.
			if (gg != null && int.TryParse(v, out var n))
				want = Mathf.Clamp(n, 1, Mathf.Max(1, Afford(gg, true)));
			field.SetTextWithoutNotify(want.ToString());
		});
		// Scroll over the amount steps it like the arrows.
		amt.AddComponent<Wheel>();
		amt.SetActive(true);
	}
	private sealed class Wheel : MonoBehaviour, IScrollHandler
	{
		public void OnScroll(PointerEventData e)
		{
			if (e.scrollDelta.y > 0) Step(1);
			else if (e.scrollDelta.y < 0) Step(-1);
		}
	}
	// Mini arrow = clone of the craft button (background and border of the same sprite), a single letter, inside.
	private static Button Arrow(InventoryGui g, RectTransform parent, string sign, float x, Action click)
	{
		var b = Copy(g, parent, sign == "<" ? "Less" : "More");
		var t = (RectTransform)b.transform;
		t.anchorMin = new Vector2(0, 0); t.anchorMax = new Vector2(0, 1);
		t.pivot = new Vector2(0, .5f);
		t.offsetMin = new Vector2(x, 0);
		t.offsetMax = new Vector2(x + 34, 0);
		var txt = b.GetComponentInChildren<TMP_Text>(true);
		if (txt != null) { txt.text = sign; txt.enableWordWrapping = false; }
		var btn = b.AddComponent<Button>();
		btn.targetGraphic = b.GetComponent<Image>();
		// the game's own button look (transition, colors, pressed/disabled sprite)
		var src = g.m_craftButton;
		btn.transition = src.transition;
		btn.colors     = src.colors;
		btn.spriteState = src.spriteState;
		btn.navigation = new Navigation { mode = Navigation.Mode.None }; // don't steal the arrows from the grid
		btn.onClick.AddListener(() => click());
		return btn;
	}
	// Clone of the craft button: Transform, Image, TMP_Text and CanvasRenderer remain, every other component
	// is destroyed, and so are the children that carry no TMP_Text.
	private static GameObject Copy(InventoryGui g, RectTransform parent, string name)
	{
		var go = Object.Instantiate(g.m_craftButton.gameObject, parent, false);
		go.name = "PT_" + name;
		var comps = go.GetComponentsInChildren<Component>(true);
		// Goes backwards so that destroying components does not disturb the ones still to be
		// visited. DestroyImmediate makes the removal take effect before the copy is used.
		for (int i = comps.Length - 1; i >= 0; i--)
		{
			var c = comps[i];
			if (c == null) continue;
			if (c is Transform || c is Image || c is TMP_Text || c is CanvasRenderer) continue;
			Object.DestroyImmediate(c);
		}
		// Children without text, such as icons or effects of the source button, are removed; the
		// label child stays.
		for (int i = go.transform.childCount - 1; i >= 0; i--)
		{
			var ch = go.transform.GetChild(i);
			if (ch.GetComponent<TMP_Text>() == null) Object.DestroyImmediate(ch.gameObject);
		}
		go.SetActive(true);
		return go;
	}
	// UpdateRecipe: time to update the panel - after vanilla.
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
	private static class Gui_Update
	{
		[HarmonyPriority(Priority.Last)]
		private static void Postfix(InventoryGui __instance, Player player)
		{
			var g = __instance;
			try
			{
				if (!On(g))
				{
					// We don't clear the queue if a craft is already running.
					if (queued != null && !Running(g)) Reset();
					Hide(g); Hint(true);
					return;
				}
				Hint(false);
				Next(g, player);       // if there is a backlog, do the next one
				// A different recipe starts the counter at 1 again, unless a queue is running.
				if (g.m_selectedRecipe.Recipe != seenRecipe) { seenRecipe = g.m_selectedRecipe.Recipe; if (queued == null) want = 1; }
				int max = Afford(g);
				if (queued == null) want = Mathf.Clamp(want, 1, Mathf.Max(1, max));
				Show(g, max);
				// Progress strip above the panel - turns on only while the craft is running.
				bool carrying = Running(g);
				// The requirements show the amount for the whole batch, or for what is left of it.
				int show = carrying ? Mathf.Max(1, left) : want;
				InventoryFrameCache.Requirements(g, 1, player, true, show);
				// The caption: during the craft - "Stop" on the same button.
				var lbl = g.m_craftButton.GetComponentInChildren<TMP_Text>();
				g.m_craftButton.gameObject.SetActive(true);
				if (carrying)
				{
					if (lbl != null) lbl.text = L.Id("ui.craft.stop", "Stop");
					g.m_craftButton.interactable = true;
					Bar(g, true); Fill(g);
				}
				else
				{
					if (lbl != null) lbl.text = Localization.instance.Localize("$inventory_craftbutton");
					// Station check the same way as vanilla.
					var st = g.m_selectedRecipe.Recipe.GetRequiredStation(1);
					var now = player.GetCurrentCraftingStation();
					// Needs no station, or the current station must be usable.
					bool ok = st == null || (now != null && now.CheckUsable(player, false));
					g.m_craftButton.interactable = ok && CanOne(g, player);
					Bar(g, false);
				}
				if (field != null && !field.isFocused) field.SetTextWithoutNotify(show.ToString());
				if (less != null) less.interactable = !carrying && want > 1;
				// max can be 0 when nothing is affordable; then > stays disabled.
				if (more != null) more.interactable = !carrying && want < max;
				if (field != null) field.interactable = !carrying;
			}
			catch (Exception ex) { LogOnce.Say("[Очередь крафта]", ex.ToString(), true); Hide(g); }
		}
	}
	// Start and Stop of the queue on the craft button.
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
	private static class Gui_Press
	{
		// If a craft is running, "Stop" is pressed. Otherwise, the usual single craft starts,
		// and the amount is remembered as the backlog.
		private static bool Prefix(InventoryGui __instance)
		{
			var g = __instance;
			// Presses made by the queue itself, and presses outside the recipe page, follow
			// vanilla behaviour.
			if (continuing || !On(g)) return true;
			if (Running(g)) { Stop(g); return false; }
			Commit(g);
			// The amount is checked again against the current materials right before the batch
			// starts.
			left = total = Mathf.Clamp(want, 1, Mathf.Max(1, Afford(g, true)));
			queued = g.m_selectedRecipe.Recipe;
			return true;
		}
		// The native multicraft is switched off: the queue crafts one at a time.
		private static void Postfix(InventoryGui __instance)
		{
			if (queued == null) return;
			__instance.m_multiCrafting = false;
			// The press did not start a craft, for example at an unusable station, so no backlog
			// is left behind.
			if (__instance.m_craftTimer < 0f) Reset(); // there is no craft -> reset immediately
		}
	}
	// Canceling clears the backlog.
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftCancelPressed))]
	private static class Gui_Cancel
	{
		private static void Prefix() => Reset();
	}
	// A finished craft of the queued recipe counts one off the backlog.
	[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
	private static class Gui_Done
	{
		[HarmonyPriority(Priority.Last)]
		private static void Postfix(InventoryGui __instance)
		{
			// Only crafts of the queued recipe count, and left never goes below zero.
			if (queued != null && __instance.m_craftRecipe == queued && left > 0) left--;
		}
	}
	// On leaving the world the state is cleared.
	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
	private static class Exit
	{
		private static void Prefix()
		{
			// The UI objects are owned by the scene and get destroyed with it, so the references
			// are dropped and rebuilt the next time.
			Reset(); want = 1;
			multiHints.Clear(); hintsHidden = false;
			block = null; field = null; more = null; less = null;
			craftMin = default; fill = null; strip = null;
			reqPos = default;
		}
	}
}
