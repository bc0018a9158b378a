/*
 * Builds and refreshes parts of the passive-tree window. The points plaque shows spent against
 * maximum points and turns a warning colour when the local area's experience share falls below
 * full. Boss and dungeon strips show greyed icons for what is already cleared. The file also
 * builds tooltip shells, the phantom-preview toggle and the header layout. The bar helpers take
 * design-space pixels and pass every coordinate through B, so bar art follows UiKit.BarScale,
 * while LayoutHeader re-applies its layout only when the root size or bar scale changes.
 */
using System;
using System.Linq;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace PassiveTree.UI
{
	public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
	{
		private void BiomeSourceIcons()
		{
			var p = Player.m_localPlayer;
			// Slots 1 and 2 are written, so fewer than three icons means nothing is done; when an
			// icon lookup finds nothing, the slot keeps its previous sprite.
			if (p == null || helpIcons.Count < 3) return;
			var b = p.GetCurrentBiome();
			var bossIcon = IconRegistry.Maybe("source:src-" + BossOfBiome(b));
			if (bossIcon != null) helpIcons[1].sprite = bossIcon;
			var toriIcon = SourceArt(DungeonOfBiome(b));
			if (toriIcon != null) helpIcons[2].sprite = toriIcon;
		}

		/// <summary>
		/// Adds text only when the all-worlds count exceeds the local one: all=5, here=3 gives a
		/// leading space plus the formatted "All your worlds: 5."; all=3, here=3 gives an empty
		/// string.
		/// </summary>
		static string AllWorlds(int all, int here) =>
			all <= here ? ""
			: " " + string.Format(L.Id("ui.tree.all-worlds", "All your worlds: {0}."), all);

		void RefreshBossStrip()
		{
			var p = Player.m_localPlayer;
			foreach (var boss in bossStrip)
			{
				var done = Dungeons.BossSlain(p, boss.Key);
				// A slain boss is shown grey at 45% alpha, and an unslain boss is hidden entirely,
				// so the white branch only applies to an object that is being deactivated.
				boss.Img.color = done ? new Color(0.55f, 0.55f, 0.55f, 0.45f) : Color.white;
				boss.Obj.SetActive(done);
			}
			foreach (var kind in dungeonStrip)
			{
				var full = Dungeons.KindFull(kind.Key);
				kind.Img.color = full ? new Color(0.55f, 0.55f, 0.55f, 0.45f) : Color.white;
				kind.Obj.SetActive(full);
			}
		}

		void TickXpPenalty(bool now)
		{
			// Unless forced with now, this runs at most once per second of unscaled time, so the
			// throttle keeps ticking while the game's time scale is changed.
			if (!now && Time.unscaledTime < penaltyAt) return;
			penaltyAt = Time.unscaledTime + 1f;
			var p = Player.m_localPlayer;
			var prog = Progress.Current;
			// With no local player or no progress, the share falls back to 1, meaning no reduction
			// and a white plaque.
			penaltyShare = p != null && prog != null
				? BiomeLevels.ShareAt(p.transform.position, prog.Level) : 1f;
			if (plaqueInfo != null)
				plaqueInfo.color = penaltyShare < 0.995f ? PenaltyC : Color.white;
		}

		void RefreshPlaque()
		{
			if (plaqueBig == null || bound == null) return;
			plaqueBig.text = bound.SpentPoints.ToString();
			// The measured width of the spent count places the " / max" text right after it; if
			// bigW is 30, its x is Pq(26f) plus 30.
			float bigW = plaqueBig.GetPreferredValues(plaqueBig.text, 200f, 0).x;
			plaqueOf.text = string.Format(" / {0}", MaxPoints);
			plaqueOf.rectTransform.anchoredPosition = new Vector2(Pq(26f) + bigW, -Pq(26f));
			if (className != null)
				className.text = TreePaths.Chosen != null
					? TreePaths.Chosen.Shown : L.Id("ui.tree.class-plaque-none", "No path yet");
			RefreshBadges();
		}

		static float At(float d) => d * AttrScale;

		/// <summary>
		/// The root starts 140 high; the panel and border fill it, with their top edge lowered by
		/// the header height h. The header is drawn over that strip, and the returned title is
		/// empty for the caller to fill.
		/// </summary>
		RectTransform TipShell(Transform parent, string name, float w, out TextMeshProUGUI title)
		{
			var go = UiKit.Go(name, parent);
			var rt = go.GetComponent<RectTransform>();
			rt.sizeDelta = new Vector2(w, 140f);
			float h = HeadH;
			UiKit.SurfaceShadow(go.transform, h * 0.25f);
			var panel = UiKit.Image(go.transform, "Panel", UiKit.White, TipSheet, Image.Type.Simple);
			panel.preserveAspect = false;
			panel.raycastTarget = true;
			var pr = panel.rectTransform;
			pr.anchorMin = new Vector2(0, 0);
			pr.anchorMax = new Vector2(1, 1);
			pr.pivot = new Vector2(0.5f, 1);
			pr.offsetMin = Vector2.zero;
			pr.offsetMax = new Vector2(0, -h);
			var frame = UiKit.Image(go.transform, "Border", UiKit.Tip("border-tile", TipBorder),
				Color.white, Image.Type.Sliced);
			frame.preserveAspect = false;
			// Only the panel catches pointer events; the border overlay lets them through.
			frame.raycastTarget = false;
			var fr = frame.rectTransform;
			fr.anchorMin = new Vector2(0, 0);
			fr.anchorMax = new Vector2(1, 1);
			fr.pivot = new Vector2(0.5f, 1);
			fr.offsetMin = Vector2.zero;
			fr.offsetMax = new Vector2(0, -h);
			var bg = UiKit.Image(go.transform, "HeadBg", UiKit.White, Color.clear, Image.Type.Simple).rectTransform;
			bg.anchorMin = bg.anchorMax = new Vector2(0.5f, 1);
			bg.pivot = new Vector2(0.5f, 1);
			bg.anchoredPosition = new Vector2(0, -h * HeadBgY);
			bg.sizeDelta = new Vector2(w * HeadBgW, h * HeadBgH);
			var head = RefinedUI.Header(go.transform, w, h, true).rectTransform;
			head.anchorMin = head.anchorMax = new Vector2(0.5f, 1);
			head.pivot = new Vector2(0.5f, 1);
			head.anchoredPosition = Vector2.zero;
			head.sizeDelta = new Vector2(w, h);
			title = UiKit.Text(go.transform, "Title", "", 20f, TipTitleC, TextAlignmentOptions.Center, true);
			return rt;
		}

		void BuildPhantomEye()
		{
			// The 44×44 ring sits 14 px from the bar's left edge, vertically centred, and holds a
			// 28×28 eye icon.
			var ring = UiKit.Image(phantomBar, "EyeRing", RefinedUI.Row("hover"), Color.white, Image.Type.Sliced);
			ring.preserveAspect = false;
			ring.raycastTarget = true;
			UiKit.Rect(ring.gameObject, new Vector2(0, 0.5f), new Vector2(14, 0),
				new Vector2(44, 44), new Vector2(0, 0.5f));
			phantomEye = UiKit.Image(ring.transform, "Eye", BuildsWindow.Icon("eye"),
				TreeStyle.PhantomRing, Image.Type.Simple);
			phantomEye.preserveAspect = true;
			phantomEye.raycastTarget = false;
			UiKit.Rect(phantomEye.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero,
				new Vector2(28, 28));
			var btn = ring.gameObject.AddComponent<Button>();
			btn.targetGraphic = ring;
			// No button transition is used because the Hover handler below does the tinting.
			btn.transition = Selectable.Transition.None;
			btn.onClick.AddListener(() =>
			{
				// Flipping phantomDiff is followed by refreshing the class tree before the full
				// Refresh, so both reflect the new preview state.
				phantomDiff = !phantomDiff;
				if (phantomDiff) Sfx.Pick(); else Sfx.Unpick();
				RefreshClassTree();
				Refresh();
			});
			ring.gameObject.AddComponent<SettingsWindow.Hover>().On = on =>
				ring.color = on ? new Color(1f, 0.93f, 0.8f) : Color.white;
		}
		void LayoutHeader()
		{
			if (topTitleGroup == null) return;
			float w = rootRect.rect.width;
			float s = UiKit.BarScale;
			// Width, height and scale are compared against the last applied values with small
			// tolerances, which skips the re-layout when nothing meaningful changed.
			if (Mathf.Abs(lastHeaderWidth - w) < 0.1f &&
				Mathf.Abs(lastHeaderScale - s) < 0.001f &&
				Mathf.Abs(lastHeaderHeight - rootRect.rect.height) < 0.1f) return;
			lastHeaderWidth = w;
			lastHeaderScale = s;
			lastHeaderHeight = rootRect.rect.height;
			// one shared scale for the title, the phantom bar and the info group
			var l = UnifiedInfoLayout.For(w, rootRect.rect.height, s);
			topTitleGroup.localScale =
				topInfoGroup.localScale = Vector3.one * l.Scale;
			if (phantomBar != null)
			{
				phantomBar.localScale = Vector3.one * l.Scale;
				// The -104 offset is multiplied by the shared scale so the phantom bar keeps its
				// gap below the title at any size.
				phantomBar.anchoredPosition = new Vector2(0f, -104f) * l.Scale;
			}
			topTitleGroup.anchoredPosition = new Vector2(0f, -18f) * l.Scale;
			topInfoGroup.anchoredPosition = new Vector2(l.Left, -l.Top);
			if (controlsHelp != null)
				controlsHelp.Place(l.Scale, Plugin.DebugButtons.Value);
			SizeBonusPanel();
		}
		static float B(float px) => px * UiKit.BarScale;

		UnityEngine.UI.Image BarPiece(Transform parent, string id,
			float x, float y, float w, float h, Vector4? border = null)
		{
			var im = UiKit.Image(parent, id, UiKit.Bar(id, border),
				Color.white, border.HasValue ? Image.Type.Sliced : Image.Type.Simple);
			im.preserveAspect = false;
			im.raycastTarget = false;
			UiKit.Rect(im.gameObject, new Vector2(0, 1), new Vector2(B(x), -B(y)),
				new Vector2(B(w), B(h)), new Vector2(0, 1));
			return im;
		}

		UnityEngine.UI.Image BarRight(Transform parent, string id,
			float x, float y, float w, float h, Vector4? border = null)
		{
			var im = BarPiece(parent, id, 0, y, w, h, border);
			var rt = im.rectTransform;
			rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
			rt.pivot = new Vector2(1, 1);
			// BarRight anchors to the right edge with an inset of BarW-(x+w). With BarW 1000, x
			// 900 and w 60, the inset is 40, scaled by B. The x of 0 passed to BarPiece is
			// replaced here.
			rt.anchoredPosition = new Vector2(-B(BarW - (x + w)), -B(y));
			return im;
		}

		UnityEngine.UI.Image BarSpan(Transform parent, string id,
			float left, float right, float y, float h, Vector4? border = null)
		{
			var im = UiKit.Image(parent, id, UiKit.Bar(id, border),
				Color.white, border.HasValue ? Image.Type.Sliced : Image.Type.Simple);
			im.preserveAspect = false;
			im.raycastTarget = false;
			var rt = im.rectTransform;
			rt.anchorMin = new Vector2(0, 1);
			rt.anchorMax = new Vector2(1, 1);
			rt.pivot = new Vector2(0.5f, 1);
			rt.offsetMin = new Vector2(B(left), 0);
			rt.offsetMax = new Vector2(-B(right), 0);
			// With stretched anchors and a centred pivot, this x equals the midpoint of the
			// insets, so the horizontal insets stay put while the top moves to y. sizeDelta then
			// sets only the height.
			rt.anchoredPosition = new Vector2((B(left) - B(right)) / 2f, -B(y));
			rt.sizeDelta = new Vector2(rt.sizeDelta.x, B(h));
			return im;
		}

		TMPro.TextMeshProUGUI BarText(Transform parent, string name,
			float x, float baseline, float size, Color c,
			TextAlignmentOptions align = TextAlignmentOptions.Left,
			float width = 600f, bool title = true)
		{
			var t = UiKit.Text(parent, name, "", B(size), c, align, title: title);
			// The box top sits at baseline minus size and is 1.5× size tall. With baseline 40 and
			// size 20, the top is at 20 design pixels.
			UiKit.Rect(t.gameObject, new Vector2(0, 1), new Vector2(B(x), -B(baseline - size)),
				new Vector2(B(width), B(size * 1.5f)), new Vector2(0, 1));
			return t;
		}
	}
}
