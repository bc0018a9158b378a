/*
 * Supplies craft-tree titles, tooltip lines, footnotes and chosen options to the shared tree
 * window, mostly by asking the window or the Craft progress object. RunBuildTree advances the
 * BuildTree enumerator one step per frame. It stops early on an exception, on a newer buildGen or
 * a lost root; once finished it reveals and refreshes the tree, hides loading visuals and starts
 * PrebuildCraft. BuildCraftView waits for CraftFog layout, then builds the craft hierarchy in
 * stages with yields between them. Finally it restores taken nodes and state and shows the root
 * only in craft mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Bootstrap;
using Jewels;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

namespace PassiveTree.UI;

public partial class TreeWindow
{
	private sealed partial class CraftTreeModel : ITreeModel
	{
		/// <summary>
		/// An option that Craft reports as bought is dropped through Craft; otherwise, including
		/// when Craft is null, the window's CraftDropNow handles it.
		/// </summary>
		public bool DropNow(string id)
			=> Craft?.HasBoughtOption(id) == true ? Craft.DropOption(id) : w.CraftDropNow(id);

		public string TitleOf(Node n)
		{
			// Every Travel-size node shares one generic localized title.
			if (n.Size == NodeSize.Travel)
				return L.Id("ui.crafttree.path", "Path");
			// The fallback text prefers the CraftTree node's name and uses the Node's own name
			// only when the id is not in CraftTree.Nodes.
			return L.Id($"craft.node.{n.Id}.name",
				CraftTree.Nodes.TryGetValue(n.Id, out var cn) ? cn.Name : n.Name);
		}

		public string KindLine(Node n, string kind)
		{
			string shelf = ShelfOf(n);
			// The shelf prefix and dim separator appear only for a non-empty shelf. For example,
			// shelf "A" and kind "B" give tinted "A", a dim " · ", then coloured "B"; with no
			// shelf only the coloured kind remains.
			return (string.IsNullOrEmpty(shelf) ? "" : $"<color=#{ColorUtility.ToHtmlStringRGB(TreeWindow.CraftNodeTint)}>{shelf}</color>"
			                           + $"<color=#{ColorUtility.ToHtmlStringRGB(TipDimC)}> · </color>")
			       + $"<color=#{ColorUtility.ToHtmlStringRGB(TipKindC)}>{kind}</color>";
		}

		public string ShelfOf(Node n) => w.CraftShelf(n.Id);

		/// <summary>
		/// Returns null unless Craft exists and reports mastered access for this node.
		/// </summary>
		public string FootNote(Node n)
			=> Craft?.MasteredAccess(n.Id) == true
				? L.Id("ui.craft.mastered-access", "All mastery effects are learned. This extra access point requires no skill point.")
				: null;

		/// <summary>
		/// Picks the option index in this order: two-step nodes use the lit choice; taken nodes use
		/// a non-negative switch choice, else their stored choice; nodes not pending return -1;
		/// pending nodes with no choice get Craft's first free option, or 0 when Craft is null.
		/// </summary>
		public int ChosenFor(Node n)
		{
			if (Progress.TwoStep(n))
				return w.LitChoice(n.Id);
			if (w.craftTaken.Contains(n.Id))
			{
				if (w.SwitchChoiceOf(n.Id) >= 0)
					return w.SwitchChoiceOf(n.Id);
				return ChoiceOf(n.Id);
			}
			if (!w.pendingAdd.Contains(n.Id))
				return -1;
			if (!w.pendingChoice.TryGetValue(n.Id, out int cur))
				return Craft?.FirstFree(n, n.Id) ?? 0;
			return cur;
		}

		public (string, string, RowPick) OptionRow(Node n, int i, int chosen)
			=> w.CraftOptionRow(n, i, chosen);

		/// <summary>
		/// Craft nodes never show an all-taken note.
		/// </summary>
		public string AllTakenNote(Node n, int chosen) => null;
	}

	/// <summary>
	/// gen is compared with buildGen after every frame, so starting a newer build makes this one
	/// abandon itself.
	/// </summary>
	private IEnumerator RunBuildTree(int gen)
		{
			IEnumerator step = BuildTree();
			var total = System.Diagnostics.Stopwatch.StartNew();
			var req = new System.Diagnostics.Stopwatch();   // сколько сама работа, без шторки
			// work sums only the time spent inside MoveNext, while total also counts the frames
			// waited between steps.
			double work = 0;
			int frames = 0;
			while (true)
			{
				req.Restart();
				bool more;
				// A throwing step counts as a failed attempt, stamps lastFail and abandons the
				// build instead of retrying here.
				try { more = step.MoveNext(); }
				catch (Exception e)
				{
					buildFails++;
					lastFail = Time.realtimeSinceStartup;
					Plugin.Log?.LogError($"Сборка дерева упала (попытка {buildFails} из 3): {e}");
					Abandon(gen);
					yield break;
				}
				work += req.Elapsed.TotalMilliseconds;
				if (!more) break;
				// buildPulse marks the moment of the latest step.
				buildPulse = Time.unscaledTime;
				frames++;
				yield return step.Current;

				// buildClock restarts when the coroutine resumes, so it measures from the start of
				// each step.
				buildClock.Restart();
				if (gen != buildGen || root == null)
				{
					Abandon(gen);
					yield break;
				}
			}

			// Checked once more after the last step, since the generation can change after the
			// final resume check.
			if (gen != buildGen)
			{
				Abandon(gen);
				yield break;
			}
			buildFails = 0;
			Building = false;

			// A hidden window gets its root activated with canvas and raycaster disabled, so the
			// tree is active but neither drawn nor hit by clicks.
			if (!shown && root != null && !root.activeSelf)
			{
				if (canvas != null) canvas.enabled = false;
				var ray = GetComponent<GraphicRaycaster>();
				if (ray != null) ray.enabled = false;
				root.SetActive(true);
			}

			PauseInside();
			Plugin.Log?.LogInfo($"[Дерево] собрано за {total.Elapsed.TotalSeconds:0.0} с по часам, " +
			                    $"работы {work / 1000:0.00} с, кадров {frames}, " +
			                    $"узлов {Tree.Nodes.Count}, окно {(IsOpen ? "открыто" : "закрыто")}");
			// Refresh runs only when something is bound; the first such completion also fits the
			// tree to the screen.
			if (bound != null)
			{
				Refresh();
				if (firstOpen)
				{
					FitToScreen();
					firstOpen = false;
				}
			}

			if (loading != null) loading.gameObject.SetActive(false);
			if (loadTrack != null) loadTrack.gameObject.SetActive(false);
			Veil(false);

			// The craft view is prebuilt only after the main tree is complete.
			PrebuildCraft();
		}

	private IEnumerator BuildCraftView()
		{
			var clock = System.Diagnostics.Stopwatch.StartNew();
			// Captured before waiting and used only for the final log line.
			bool onScreen = craftMode && IsOpen;
			CraftWaitShow();
			// The first half of the progress bar tracks fog layout: a LayoutProgress of 0.4 shows
			// 0.2. If layout fails, craft mode is switched off.
			while (!CraftFog.Ready)
			{
				if (CraftFog.Failed)
				{
					CraftWaitHide();
					craftBuilding = false;
					SetCraftMode(false);
					yield break;
				}
				CraftWaitProgress(0.5f * CraftFog.LayoutProgress);
				yield return null;
			}

			craftViewGen = CraftTree.Generation;
			CraftWaitProgress(0.5f);
			GameObject go = UiKit.Go("CraftTree", content);
			// Kept inactive so a half-built view is never visible between yields.
			go.SetActive(false);
			craftRoot = go.GetComponent<RectTransform>();
			craftRoot.anchorMin = craftRoot.anchorMax = new Vector2(0.5f, 0.5f);
			craftRoot.pivot = new Vector2(0.5f, 0.5f);
			craftRoot.anchoredPosition = Vector2.zero;
			craftRoot.sizeDelta = Vector2.zero;
			go.AddComponent<CraftKeeper>().Window = this;

			// radius is the largest node distance from the centre and sizes every layer built
			// below.
			float radius = 0f;
			foreach (var cn in CraftTree.Nodes.Values)
				radius = Mathf.Max(radius, cn.Pos.magnitude);

			craftHaloLayer = UiKit.Go("CraftHalos", craftRoot).transform;
			BuildCraftLinkParts(radius);
			CraftCentre();
			Transform nodes = UiKit.Go("Nodes", craftRoot).transform;
			craftFog = CraftFog.Create(craftRoot);
			yield return null;

			var dashes = Layer<CraftDashes>("FogSeams", radius);
			dashes.Segments = craftFog.Dashes;
			craftFog.DashGraphic = dashes;
			dashes.SetVerticesDirty();
			craftFog.EdgeRunes = Layer<CraftRunes>("EdgeRunes", radius);
			var seamRunes = Layer<CraftRunes>("SeamRunes", radius);
			craftFog.EdgeRunes.Tint = new Color(HelpScale, 0.9f, 1f, 0.95f);
			seamRunes.Tint = new Color(AttrScale, 0.82f, 1f, 0.55f);
			craftFog.SeamRunes = seamRunes;
			craftFog.SeamGraphic = Layer<CraftSeams>("SeamLines", radius);
			craftSketch = Layer<CraftSketch>("PathSketch", radius);
			craftFog.Sketch = craftSketch;
			craftSketchParts.Clear();
			// The empty key holds the shared sketch; each sector with a non-empty id gets its own.
			craftSketchParts[""] = craftSketch;
			foreach (var sector in CraftTree.Sectors)
			{
				if (!string.IsNullOrEmpty(sector.Id))
					craftSketchParts[sector.Id] = Layer<CraftSketch>("PathSketch_" + sector.Id, radius);
			}
			craftChunkSig.Clear();
			craftFog.SketchStrokes = Layer<CraftSketch>("PathStrokes", radius);
			craftStrokes.Clear();
			craftPlannedGlow = Layer<CraftPlannedGlow>("PlannedAreas", radius);
			// NoFog hides the fog itself and every fog-related graphic layer.
			if (CraftProgress.NoFog)
			{
				Component[] fogParts = { craftFog, dashes, craftFog.EdgeRunes, seamRunes, craftFog.SeamGraphic, craftPlannedGlow };
				foreach (var part in fogParts)
				{
					if (part != null)
						part.gameObject.SetActive(false);
				}
			}

			Transform badges = UiKit.Go("Badges", craftRoot).transform;
			if (CraftProgress.NoFog)
				badges.gameObject.SetActive(false);
			if (CraftProgress.NoFog)
			{
				foreach (var sketch in craftSketchParts.Values)
				{
					if (sketch != null)
						sketch.gameObject.SetActive(false);
				}
				if (craftFog.SketchStrokes != null)
					craftFog.SketchStrokes.gameObject.SetActive(false);
			}
			badges.gameObject.AddComponent<Canvas>().overrideSorting = false;
			badges.gameObject.AddComponent<GraphicRaycaster>();

			Transform labels = UiKit.Go("SectorLabels", craftRoot).transform;
			craftArrowLayer = UiKit.Go("StartArrows", craftRoot).transform;
			craftCurveCache.Clear();
			craftAreaEntranceCache.Clear();
			craftFogVisibility.Clear();
			craftAdj.Clear();
			// Adjacency is undirected: each link is added in both directions, so a repeated link
			// gives repeated neighbours.
			foreach (var link in CraftTree.Links)
			{
				if (!craftAdj.TryGetValue(link.Key, out var from))
					craftAdj[link.Key] = from = new List<string>();
				if (!craftAdj.TryGetValue(link.Value, out var to))
					craftAdj[link.Value] = to = new List<string>();
				from.Add(link.Value);
				to.Add(link.Key);
			}

			craftViews.Clear();
			foreach (var cn in CraftTree.Nodes.Values)
			{
				// Each node view is created and then hidden; later state refreshes decide
				// visibility.
				CraftNode(CraftNodePart(nodes, cn), cn, !craftMode);
				craftViews[cn.Id].Go.SetActive(false);
			}

			craftCorridors.Clear();
			craftClusterFog.Clear();
			craftTaken.Clear();
			craftAnchors.Clear();
			// Every entry node opens a fog corridor of width 120 at its own position before the
			// Changed callback is attached.
			foreach (var cn in CraftTree.Nodes.Values)
			{
				if (cn.Entry)
					craftFog.AddCorridor(cn.Pos, cn.Pos, 120f, true);
			}
			craftFog.Changed = CraftFogChanged;

			foreach (var sector in CraftTree.Sectors)
			{
				CraftTree.CNode entry = null;
				foreach (var cn in CraftTree.Nodes.Values)
				{
					if (cn.Entry && cn.Sector == sector.Id)
					{
						entry = cn;
						break;
					}
				}
				// The sector's first entry node is used, else a node named with the sector id plus
				// "_in"; sectors with neither get no label.
				if (entry == null)
					CraftTree.Nodes.TryGetValue(sector.Id + "_in", out entry);
				if (entry == null)
					continue;

				// Labels sit 124 units outward from the centre past the entry: an entry at (0,
				// 200) puts the label at (0, 324). Entries within 1 unit of the centre point up.
				Vector2 dir = entry.Pos.sqrMagnitude > 1f ? entry.Pos.normalized : Vector2.up;
				string title = L.Id("craft.sector." + sector.Id + ".name", sector.Name);
				Vector2 at = entry.Pos + dir * 124f;

				Image glow = UiKit.Image(labels, "SectorGlow_" + sector.Id, UiKit.SoftGlow, new Color(0f, 0f, 0f, 0.55f), Image.Type.Simple);
				UiKit.Rect(glow.gameObject, new Vector2(0.5f, 0.5f), at, new Vector2(340f, 90f), null);
				glow.raycastTarget = false;

				TextMeshProUGUI shadow = UiKit.Text(labels, "SectorShadow_" + sector.Id, title, TabH, new Color(0f, 0f, 0f, ArrowMinScale), TextAlignmentOptions.Center, true);
				// The shadow copy is offset by (2, -3) behind the main label.
				UiKit.Rect(shadow.gameObject, new Vector2(0.5f, 0.5f), at + new Vector2(2f, -3f), new Vector2(460f, HeadH), null);
				shadow.characterSpacing = 2f;
				shadow.raycastTarget = false;

				TextMeshProUGUI label = UiKit.Text(labels, "Sector_" + sector.Id, title, TabH, new Color(0.96f, 0.84f, 0.58f, 1f), TextAlignmentOptions.Center, true);
				UiKit.Rect(label.gameObject, new Vector2(0.5f, 0.5f), at, new Vector2(460f, HeadH), null);
				label.characterSpacing = 2f;
				label.raycastTarget = false;
			}
			yield return null;

			// Chunk i gets its badge at the position the fog reports for index i.
			for (int i = 0; i < CraftTree.Chunks.Count; i++)
				CraftBadge(badges, CraftTree.Chunks[i], craftFog.BadgeAt(i));

			BuildCraftTip();
			BuildCraftPoints();
			OpenEarnedChunks(true);
			RestoreCraftTaken();
			RefreshCraftState();
			craftBuilding = false;
			// Records which player the view was built for, or 0 when there is no local player.
			craftOwner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
			CheckClearings();
			CraftWaitHide();
			// The finished root becomes visible only if craft mode is on at this moment.
			craftRoot.gameObject.SetActive(craftMode);
			if (craftPoints != null)
				craftPoints.gameObject.SetActive(craftMode);
			BuildCraftPlaque();
			RefreshCraftBadges();
			if (CraftFog.Dev)
				StartCoroutine(CraftLayerProbe());
			Plugin.Log?.LogInfo($"[Ремесло] вид собран за {clock.Elapsed.TotalSeconds:0.0} с по часам, узлов {CraftTree.Nodes.Count}, " +
			                    (onScreen ? "на глазах (вкладку открыли раньше)" : "в фоне"));
		}
}
