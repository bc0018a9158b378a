/*
 * Builds and runs a skill-gem board panel inside the inventory screen. It shows a header with
 * capacity, reserved-eitr and stamina-cost text, a status banner, three rows of skill buttons with
 * row heads, an auto-weapon check box, a honeycomb of cell views joined by link lines, and a strip
 * of granted-skill cells under the board. Build creates every element once, and Layout sizes and
 * places them from the panel size and the inventory icon size, running again whenever the size or
 * the set of granted cells changes. Tick runs each frame while the panel is shown: it animates the
 * links and calls Refresh when the change counter moves or half a second passes. Hover, Click and
 * Dropped come from the cell views, change gem state through GemPlayer and GemHand, and reset
 * seenChanges so the next Tick redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
namespace PassiveTree.Gems;

/// <summary>
/// A plain class, not a component, so its owner must call Tick every frame and Dispose when done.
/// </summary>
internal sealed class GemBoardPanel
{
	private readonly RectTransform root;

	/// <summary>
	/// One view per cell of GemBoard.Cells, keyed by cell id and filled once in Build.
	/// </summary>
	private readonly Dictionary<string, HexView> hexes = new Dictionary<string, HexView>();

	/// <summary>
	/// Views for granted-skill cells, keyed by home id, are added and removed by SyncHomes and laid
	/// out under the board box.
	/// </summary>
	private readonly Dictionary<string, HexView> homes = new Dictionary<string, HexView>();

	/// <summary>
	/// A pool of link views reused on every redraw: DrawLinks fills it from index 0 and hides the
	/// rest, so it grows but never shrinks.
	/// </summary>
	private readonly List<LinkView> lines = new List<LinkView>();

	/// <summary>
	/// Nine cells, three rows of three, with row i and column j stored at index i * 3 + j.
	/// </summary>
	private readonly SkillButtonsView.ButtonCell[] buttons = new SkillButtonsView.ButtonCell[9];

	private readonly SkillButtonsView.RowHead[] heads = new SkillButtonsView.RowHead[3];

	private readonly TMP_FontAsset font;

	private readonly InventoryGui gui;

	private RectTransform board;

	private RectTransform boardBox;

	private RectTransform links;

	private RectTransform header;

	private RectTransform separator;

	private Image braidL;

	private Image braidR;

	private TMP_Text title;

	private TMP_Text budget;

	private TMP_Text banner;

	private TMP_Text homeCaption;

	private TMP_FontAsset homeFont;

	/// <summary>
	/// The board box's bottom, left edge and width, saved by Layout so PlaceHomes can put the
	/// granted strip under it.
	/// </summary>
	private float boxBottom;

	private float boxLeft;

	private float boxWidth;

	private AutoWeaponGem.Check autoCheck;

	private Vector2 size;

	private SkillStatsWindow stats;

	/// <summary>
	/// Tick compares this with GemPlayer.Changes, and the methods here set it to -1 to ask for a
	/// redraw on the next Tick.
	/// </summary>
	private int seenChanges = -1;

	/// <summary>
	/// Unscaled time after which Tick refreshes even if the change counter has not moved, so text
	/// stays current at least every half second.
	/// </summary>
	private float nextRefresh;

	/// <summary>
	/// When both hover and selected are set, hover wins as the focus for highlights and links.
	/// </summary>
	private string hover;

	private string selected;

	/// <summary>
	/// Points at the panel built most recently, and Dispose clears it only while it still points at
	/// this one.
	/// </summary>
	public static GemBoardPanel Current;

	internal const float Sqrt3 = 1.7320508f;

	/// <summary>
	/// Spacing radius given to HexCentre: neighbouring centres on one row are hexR * √3 apart, and
	/// rows are 1.5 * hexR apart.
	/// </summary>
	private float hexR;

	private float hexGap;

	private float boardTopY;

	private float homeSide;

	private const float HomeGap = 6f;

	/// <summary>
	/// Set by Layout and never below 1, so the division and modulo in PlaceHomes are safe.
	/// </summary>
	private int homesPerRow;

	/// <summary>
	/// When true, Ctrl reads as held without a key press.
	/// </summary>
	internal static bool TestCtrl;

	/// <summary>
	/// These sprites are static and shared by every panel: the hex pair is built once by
	/// MakeSprites, and Soft and Dot are built on first use.
	/// </summary>
	private static Sprite hexFill;

	private static Sprite hexRim;

	private static Sprite lockGlyph;

	private static Sprite soft;

	private static Sprite dot;

	/// <summary>
	/// Share of the bag icon side used as a hex's radius: Layout uses it for the drawn size, and
	/// HexK uses it for the texture's hexagon.
	/// </summary>
	internal const float HexShare = 0.49f;

	public RectTransform Root => root;

	/// <summary>
	/// The window is made on first access and parented to root, so Dispose and Show(false) only
	/// touch it if something has opened it.
	/// </summary>
	internal SkillStatsWindow Stats => stats ?? (stats = new SkillStatsWindow(root, gui, font));

	public bool Shown
	{
		get
		{
			if ((bool)root)
			{
				return ((Component)root).gameObject.activeSelf;
			}
			return false;
		}
	}

	internal Button InventorySlotButton
	{
		get
		{
			// Gives the button of the inventory grid's slot prefab, or null when the gui, the grid
			// or the prefab is missing.
			GameObject prefab = (((Object)(object)gui != (Object)null && (Object)(object)gui.m_playerGrid != (Object)null) ? gui.m_playerGrid.m_elementPrefab : null);
			if (!((Object)(object)prefab != (Object)null))
			{
				return null;
			}
			return prefab.GetComponent<InventoryElement>()?.m_button;
		}
	}

	internal float TestHexSide
	{
		get
		{
			if (hexes.Count <= 0)
			{
				return 0f;
			}
			// Divides the first cell's Drawn by HexShare; with a drawn value of 31.36 this gives
			// 64.
			return hexes.Values.First().Drawn / HexShare;
		}
	}

	internal float TestBagIconSide => BagIconSide();

	internal float TestR => hexR;

	internal float TestGap => hexGap;

	internal RectTransform BoardBox => boardBox;

	internal SkillButtonsView.ButtonCell[] Buttons => buttons;

	internal SkillButtonsView.RowHead[] RowHeads => heads;

	internal RectTransform AutoCheckRect
	{
		get
		{
			if (!((Object)(object)autoCheck != (Object)null))
			{
				return null;
			}
			return (RectTransform)(object)((Component)autoCheck).transform;
		}
	}

	internal static Sprite Fill => hexFill;

	internal static Sprite Rim => hexRim;

	internal static Sprite LockGlyph => lockGlyph;

	internal static Sprite Soft
	{
		get
		{
			if ((Object)(object)soft == (Object)null)
			{
				// A 64 by 32 soft bar whose alpha fades toward the top and bottom and drops
				// sharply at the left and right ends.
				soft = Glow(64, 32, round: false);
			}
			return soft;
		}
	}

	internal static Sprite Dot
	{
		get
		{
			if ((Object)(object)dot == (Object)null)
			{
				// A 32 by 32 round spot whose alpha fades from the centre to the rim.
				dot = Glow(32, 32, round: true);
			}
			return dot;
		}
	}

	public GemBoardPanel(RectTransform parent, TMP_FontAsset font, InventoryGui gui)
	{
		this.font = font;
		this.gui = gui;
		// Starts at 400 by 600, and Fit sets the real size later.
		root = Rect("Skill board", (Transform)(object)parent, 0f, 0f, 400f, 600f);
		Current = this;
		Build();
	}

	public void Show(bool on)
	{
		((Component)root).gameObject.SetActive(on);
		if (on)
		{
			// Forces a Refresh on the next Tick and lays out again, so positions match the current
			// size and bag icon size.
			seenChanges = -1;
			Layout();
		}
		else
		{
			// Hiding the panel also closes the stats window if one exists.
			stats?.Close();
		}
	}

	public void Fit(Vector2 pos, Vector2 sz)
	{
		root.anchoredPosition = pos;
		// sqrMagnitude above 4 means a change of more than 2 units; for example 400x600 to 401x601
		// gives 2, so it does not lay out again. The position is applied on every call.
		if ((sz - size).sqrMagnitude > 4f)
		{
			size = sz;
			root.sizeDelta = sz;
			Layout();
		}
	}

	public void Dispose()
	{
		if (Current == this)
		{
			Current = null;
		}
		stats?.Dispose();
		if ((bool)root)
		{
			Object.Destroy((Object)(object)((Component)root).gameObject);
		}
	}

	private void Build()
	{
		MakeSprites();
		((Component)root).gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
		GemBoardLook.Wood(gui, root);
		header = Rect("Header", (Transform)(object)root, 0f, 0f, 400f, 96f);
		braidL = GemBoardLook.Braid(gui, Rect("Braid left", (Transform)(object)header, 0f, 0f, 10f, 10f), "BraidLineHorisontalMediumHalfL");
		braidR = GemBoardLook.Braid(gui, Rect("Braid right", (Transform)(object)header, 0f, 0f, 10f, 10f), "BraidLineHorisontalMediumHalfR");
		// Header parts get their starting rects here, and Layout moves them to the real width.
		title = Label((Transform)(object)header, L.Id("gem.tab", "Skills"), 16f, 10f, 368f, 38f, 30f, TextAlignmentOptions.Center, GemBoardLook.Text.Header);
		((TMP_Text)title).textWrappingMode = TextWrappingModes.NoWrap;
		budget = Label((Transform)(object)header, "", 16f, 52f, 368f, 42f, 15f, TextAlignmentOptions.Center, GemBoardLook.Text.Body);
		((TMP_Text)budget).richText = true;
		separator = Rect("Separator", (Transform)(object)root, 0f, 0f, 400f, 14f);
		GemBoardLook.Separator(gui, separator);
		banner = Label((Transform)(object)root, "", 16f, 112f, 368f, 22f, 15f, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);
		boardBox = Rect("Board box", (Transform)(object)root, 0f, 0f, 400f, 400f);
		GemBoardLook.Sunken(gui, boardBox);
		// Board and Links are later siblings than the board box, and Unity draws later siblings on
		// top, so link lines cover the cells.
		board = Rect("Board", (Transform)(object)root, 0f, 0f, 400f, 400f);
		links = Rect("Links", (Transform)(object)root, 0f, 0f, 400f, 400f);
		TMP_FontAsset source = GemBoardLook.FontOf(gui, GemBoardLook.Text.Body, font);
		homeFont = source;
		homeCaption = Label((Transform)(object)root, L.Id("gem.ui.granted", "Granted skills"), 16f, 0f, 368f, 18f, 13f, TextAlignmentOptions.Center, GemBoardLook.Text.Accent);
		((Component)homeCaption).gameObject.SetActive(false);
		// Each of the three rows gets a head strip and three button cells.
		for (int i = 0; i < heads.Length; i++)
		{
			RectTransform c = Rect("Skill row strip " + (i + 1), (Transform)(object)root, 0f, 0f, 10f, 10f);
			heads[i] = SkillButtonsView.RowHead.Make(root, c, i, source);
			for (int j = 0; j < 3; j++)
			{
				buttons[i * 3 + j] = SkillButtonsView.ButtonCell.Make(root, i, j, source);
			}
		}
		autoCheck = AutoWeaponGem.Check.Make(root, source);
		foreach (Cell cell in GemBoard.Cells)
		{
			GameObject gameObject = new GameObject("Cell " + cell.Id, typeof(RectTransform));
			HexView hexView = gameObject.AddComponent<HexView>();
			// Each cell view is parented to board, so its positions are local to the board rect.
			hexView.Init(this, cell, board, source);
			hexes[cell.Id] = hexView;
		}
	}

	/// <summary>
	/// Axial hex coordinates with vertical sides: with R = 10, cell Q=1, R=2 gives x = 10 * 1.732 *
	/// (1 + 1) = 34.64 and y = 10 * 1.5 * 2 = 30.
	/// </summary>
	internal static Vector2 HexCentre(Cell c, float R)
	{
		return new Vector2(R * Sqrt3 * ((float)c.Q + (float)c.R / 2f), R * 1.5f * (float)c.R);
	}

	private void Layout()
	{
		if (!(bool)root)
		{
			return;
		}
		// Sizes below 300 wide or 400 high are treated as those minimums.
		float width = Mathf.Max(300f, root.sizeDelta.x);
		float height = Mathf.Max(400f, root.sizeDelta.y);
		Place(header, 0f, 0f, width, 96f);
		Place(title.rectTransform, 16f, 10f, width - 32f, 38f);
		// braidGap is half the title's width plus 10, clamped to [40, width/4], and the braids start
		// that far either side of the centre. With width 400 and a title 100 wide, braidGap = 60 and
		// braidWidth = min(241, 128) = 128, so the left braid sits at x = 12 and the right one at x =
		// 260.
		float braidGap = Mathf.Clamp(title.GetPreferredValues(title.text).x / 2f + 10f, 40f, width / 4f);
		float braidWidth = Mathf.Min(241f, width / 2f - braidGap - 12f);
		Place(((Graphic)braidL).rectTransform, width / 2f - braidGap - braidWidth, 13f, braidWidth, 32f);
		Place(((Graphic)braidR).rectTransform, width / 2f + braidGap, 13f, braidWidth, 32f);
		Place(budget.rectTransform, 16f, 50f, width - 32f, 44f);
		Place(separator, 12f, 96f, width - 24f, 14f);
		Place(banner.rectTransform, 16f, 112f, width - 32f, 22f);
		// y is a vertical cursor that moves down past the banner, the skill rows, the auto
		// check and the board.
		float y = 138f;
		float innerWidth = width - 20f;
		float iconSide = BagIconSide();
		int count = 3;
		// With a 64 icon: button side 42.24, step 63.36, head gap 23.23, row width 234.43, left
		// margin (400 - 234.43) / 2 = 82.78, and row pitch 50.24.
		float buttonSide = Mathf.Clamp(iconSide * 0.66f, 30f, 48f);
		float buttonStep = buttonSide + Mathf.Clamp(buttonSide * 0.5f, 14f, 22f);
		float headGap = Mathf.Clamp(buttonSide * 0.55f, 14f, 24f);
		float rowWidth = buttonSide + headGap + (float)(count - 1) * buttonStep + buttonSide;
		float rowLeft = (width - rowWidth) / 2f;
		float rowPitch = buttonSide + 8f;
		y += 18f;
		for (int i = 0; i < heads.Length; i++)
		{
			float rowY = y + (float)i * rowPitch;
			heads[i].Place(rowLeft, rowY, buttonSide, rowLeft - 8f, rowWidth + 16f);
			for (int j = 0; j < count; j++)
			{
				// Buttons start after the head cell and its gap, then step buttonStep apart.
				buttons[i * count + j].Place(rowLeft + buttonSide + headGap + (float)j * buttonStep, rowY, buttonSide, buttonStep);
			}
		}
		y += (float)heads.Length * rowPitch;
		// The check sits under the last row, lined up with the head strips' left edge, and is at
		// least 60 wide.
		autoCheck.Place(rowLeft - 8f, y + 2f, Mathf.Max(60f, width - (rowLeft - 8f) - 12f), 20f);
		y += 24f;
		// Height left for the board box and the granted strip together.
		float spaceLeft = height - y - 10f;
		float share = iconSide * HexShare;
		// With a 64 icon, share is 31.36 and the gap is clamp(2.51, 2, 4) = 2.51.
		hexGap = Mathf.Clamp(share * 0.08f, 2f, 4f);
		float homesWidth = Mathf.Max(24f, innerWidth - 12f);
		homeSide = Mathf.Min(iconSide, homesWidth);
		// With an inner width of 368 and a home side of 64: floor(374 / 70) = 5 per row. Seven
		// homes make 2 rows, and the strip needs 24 + 2 * 70 - 6 = 158.
		homesPerRow = Mathf.Max(1, Mathf.FloorToInt((homesWidth + HomeGap) / (homeSide + HomeGap)));
		int homeRows = (homes.Count + homesPerRow - 1) / homesPerRow;
		float homesHeight = ((homeRows > 0) ? (24f + (float)homeRows * (homeSide + HomeGap) - HomeGap) : 0f);
		// The largest radius that fits both the width and the height left after the strip, never
		// below 1.
		float fitR = Mathf.Max(1f, Mathf.Min((innerWidth - 24f) / 8.660254f, (spaceLeft - 16f - homesHeight) / 8f));
		// Also capped by the icon size: 31.36 + 2.51 / 1.732 ≈ 32.81 for a 64 icon, so big panels
		// do not grow cells past the bag icons.
		hexR = Mathf.Min(fitR, share + hexGap / Sqrt3);
		// The box is 8.660254 * hexR + 24 wide and 8 * hexR + 16 high, centred across the width
		// and, if there is room, centred down together with the strip.
		float boxW = 8.660254f * hexR + 24f;
		float boxH = 8f * hexR + 16f;
		float boxX = 10f + (innerWidth - boxW) / 2f;
		float boxY = y + Mathf.Max(0f, (spaceLeft - boxH - homesHeight) / 2f);
		Place(boardBox, boxX, boxY, boxW, boxH);
		Place(board, boxX, boxY, boxW, boxH);
		Place(links, boxX, boxY, boxW, boxH);
		Vector2 rectCentre = new Vector2(boxW / 2f, boxH / 2f);
		foreach (KeyValuePair<string, HexView> hex in hexes)
		{
			// Each cell's centre is its HexCentre offset from the middle of the box.
			hex.Value.Place(rectCentre + HexCentre(hex.Value.Cell, hexR), hexR, hexGap);
		}
		boxBottom = boxY + boxH;
		boxLeft = boxX;
		boxWidth = boxW;
		boardTopY = boxY;
		PlaceHomes();
		// Any layout change asks Tick for a full redraw.
		seenChanges = -1;
	}

	private void PlaceHomes()
	{
		if (!((Object)(object)homeCaption == (Object)null))
		{
			((Component)homeCaption).gameObject.SetActive(homes.Count > 0);
			if (homes.Count != 0)
			{
				// The caption sits 4 below the board box, and the granted cells start under it.
				Place(homeCaption.rectTransform, boxLeft, boxBottom + 4f, boxWidth, 18f);
				float pitch = homeSide + HomeGap;
				// The first row's centre y is measured from the board's top: box height, 24 for
				// the caption, then half a cell.
				float firstY = boxBottom - boardTopY + 24f + homeSide / 2f;
				int index = 0;
				// Ordinal id order keeps each granted cell in the same slot from one layout to the
				// next.
				foreach (KeyValuePair<string, HexView> home in homes.OrderBy((KeyValuePair<string, HexView> k) => k.Key, StringComparer.Ordinal))
				{
					int row = index / homesPerRow;
					int col = index % homesPerRow;
					// Number of cells in this row, so a short last row is centred. With 7 homes
					// and 5 per row, row 1 holds 2, at -35 and +35 from the middle.
					int inRow = Mathf.Min(homesPerRow, homes.Count - row * homesPerRow);
					home.Value.PlaceHome(new Vector2(boxWidth / 2f + ((float)col - (float)(inRow - 1) / 2f) * pitch, firstY + (float)row * pitch), homeSide);
					index++;
				}
			}
		}
	}

	private void SyncHomes(StatSet s)
	{
		// The wanted set is the homes of the current gem grants plus the local player's item
		// grants, with duplicates merged.
		HashSet<string> wanted = new HashSet<string>(from d in GemGrants.Current(s)
			select GemBoard.HomeOf(d), StringComparer.Ordinal);
		foreach (string home in ItemGrants.Homes(Player.m_localPlayer))
		{
			wanted.Add(home);
		}
		bool changed = false;
		// Iterates over a copy of the keys because the loop removes entries from homes.
		foreach (string home in homes.Keys.ToArray())
		{
			if (!wanted.Contains(home))
			{
				Object.Destroy((Object)(object)((Component)homes[home]).gameObject);
				homes.Remove(home);
				changed = true;
			}
		}
		foreach (string home in wanted)
		{
			if (!homes.ContainsKey(home))
			{
				GameObject gameObject = new GameObject("Cell " + home, typeof(RectTransform));
				HexView hexView = gameObject.AddComponent<HexView>();
				hexView.Init(this, GemBoard.CellOf(home), board, homeFont);
				homes[home] = hexView;
				changed = true;
			}
		}
		// Layout runs only when a view was added or removed, and it also places the strip and asks
		// for a redraw.
		if (changed)
		{
			Layout();
		}
	}

	private float BagIconSide()
	{
		// Measures a real inventory icon so cells match bag slots in size.
		InventoryGrid grid = (((Object)(object)gui != (Object)null) ? gui.m_playerGrid : null);
		RectTransform icon = null;
		if ((Object)(object)grid != (Object)null)
		{
			foreach (Transform child in ((Component)grid).GetComponentsInChildren<Transform>(includeInactive: true))
			{
				// Takes the first child named "icon" more than 1 wide, including inactive ones;
				// unbuilt rects report 0 width and are skipped.
				if (((Object)child).name == "icon")
				{
					RectTransform candidate = child as RectTransform;
					if ((object)candidate != null && candidate.rect.width > 1f)
					{
						icon = candidate;
						break;
					}
				}
			}
			if ((Object)(object)icon == (Object)null && (Object)(object)grid.m_elementPrefab != (Object)null)
			{
				// If the grid has no sized icon yet, the prefab's icon is used instead.
				icon = grid.m_elementPrefab.transform.Find("icon") as RectTransform;
			}
		}
		if ((Object)(object)icon == (Object)null || icon.rect.width < 1f)
		{
			// 64 is used when no icon with a usable width is found.
			return 64f;
		}
		float side = icon.rect.width;
		// A live icon's width is turned into root's units by the ratio of lossy scales: 64 at
		// scale 1.5 with root at 1 gives 96. A prefab asset is not in a valid scene, so its width
		// is used as it is.
		if (((Component)icon).gameObject.scene.IsValid() && (Object)(object)root != (Object)null && ((Transform)root).lossyScale.x > 0.0001f)
		{
			side = side * ((Transform)icon).lossyScale.x / ((Transform)root).lossyScale.x;
		}
		return Mathf.Clamp(side, 24f, 160f);
	}

	private static void Place(RectTransform r, float x, float y, float w, float h)
	{
		// Same top-left convention as Rect: y counts downward, so it is negated.
		r.anchoredPosition = new Vector2(x, 0f - y);
		r.sizeDelta = new Vector2(w, h);
	}

	public void Tick(Player p)
	{
		if (Shown && (Object)(object)p != (Object)null)
		{
			Animate();
			Scheme scheme = GemPlayer.Scheme;
			foreach (KeyValuePair<string, HexView> hex in hexes)
			{
				hex.Value.Energy(scheme);
			}
			stats?.Tick(p);
			// Refreshes when the counter differs from the last one seen, or once unscaledTime
			// reaches nextRefresh.
			if (GemPlayer.Changes != seenChanges || !(Time.unscaledTime < nextRefresh))
			{
				seenChanges = GemPlayer.Changes;
				nextRefresh = Time.unscaledTime + 0.5f;
				Refresh(p);
			}
		}
	}

	private void Refresh(Player p)
	{
		BoardState state = GemPlayer.State;
		Scheme sc = GemPlayer.Scheme;
		// One colour for the capacity figures when over capacity, another otherwise.
		string colour = (sc.OverCapacity ? "#ff6a5a" : "#e8c06a");
		StringBuilder stringBuilder = new StringBuilder();
		// Used is rounded up and capacity rounded down, so 9.2 of 10.8 shows as 10 / 10 and never
		// looks roomier than it is.
		stringBuilder.Append(Wiki.Wrap("gem:capacity", L.Id("gem.ui.capacity", "Capacity"))).Append(": <color=").Append(colour).Append('>')
			.Append(Mathf.CeilToInt(sc.CapacityUsed))
			.Append(" / ")
			.Append(Mathf.FloorToInt(sc.Capacity))
			.Append("</color>");
		stringBuilder.Append("    ").Append(Wiki.Wrap("gem:reserve", L.Id("gem.ui.reserved", "Reserved eitr"))).Append(": <color=#7fb8ff>")
			.Append(Mathf.CeilToInt(sc.Reserved))
			.Append("</color>");
		// Surcharges are fractions shown as percents: 0.15 becomes +15%.
		stringBuilder.Append('\n').Append(L.Id("gem.ui.attack-cost", "Attack stamina")).Append(": <color=#e8c06a>+")
			.Append(Mathf.RoundToInt(sc.AttackSurcharge * 100f))
			.Append("%</color>")
			.Append("    ")
			.Append(L.Id("gem.ui.block-cost", "Block stamina"))
			.Append(": <color=#e8c06a>+")
			.Append(Mathf.RoundToInt(sc.BlockSurcharge * 100f))
			.Append("%</color>");
		budget.text = stringBuilder.ToString();
		// Banner priority runs over capacity, then items waiting for bag room, then skill buttons
		// resting with no weapon set in hand (only while nothing is lifted), then carrying a gem,
		// then the general help.
		banner.text = ((!sc.OverCapacity) ? ((GemPlayer.Queued(p) > 0) ? string.Format(L.Id("gem.ui.queued", "{0} items wait for room in the bag"), GemPlayer.Queued(p)) : ((GemHand.Lifted == null && SkillButtons.Bound > 0 && SkillButtons.ActiveSet(p) < 0) ? L.Id("gem.ui.no-row2", "No weapon or shield of hotbar slots 1-3 in hand: the skill buttons rest") : ((GemHand.Lifted != null) ? L.Id("gem.ui.carrying", "Left-click a cell to put the gem there; a bag cell or the ground takes it too.") : L.Id("gem.ui.help-rows", "The skill buttons follow the first three hotbar slots: each row is the weapon of its slot")))) : L.Id("gem.ui.over", "Over capacity: the board does not work until gems leave it or capacity grows."));
		// Runs before the cell loops so newly granted cells are drawn in this same pass; it may
		// also call Layout.
		SyncHomes(Progress.Current?.Stats);
		foreach (KeyValuePair<string, HexView> hex in hexes)
		{
			// The third argument marks the hovered or selected cell, the fourth its related cells.
			hex.Value.Show(state, sc, hex.Key == hover || hex.Key == selected, Related(sc, hex.Key));
		}
		foreach (KeyValuePair<string, HexView> home in homes)
		{
			// Granted cells never take the related highlight.
			home.Value.Show(state, sc, home.Key == hover || home.Key == selected, related: false);
		}
		foreach (SkillButtonsView.RowHead rowHead in heads)
		{
			rowHead.Show(p);
		}
		foreach (SkillButtonsView.ButtonCell button in buttons)
		{
			button.Show(p);
		}
		autoCheck.Show();
		DrawLinks(sc);
		foreach (KeyValuePair<string, HexView> hex in hexes)
		{
			// Tooltips are set after everything else is shown.
			hex.Value.Tip(state);
		}
		foreach (KeyValuePair<string, HexView> home in homes)
		{
			home.Value.Tip(state);
		}
	}

	private bool Related(Scheme sc, string cell)
	{
		// Focus is the hovered cell, or the selected one when nothing is hovered. The focus cell
		// itself is never related to itself.
		string focus = hover ?? selected;
		if (focus == null || focus == cell)
		{
			return false;
		}
		if (!sc.Nodes.TryGetValue(focus, out var focusNode) || !sc.Nodes.TryGetValue(cell, out var cellNode))
		{
			return false;
		}
		// Input and support links count in either direction, while effects and curses count only
		// from the focus node's own lists.
		return focusNode.Input == cellNode || cellNode.Input == focusNode || focusNode.Supports.Contains(cellNode) || focusNode.Supporting.Contains(cellNode) || focusNode.Effects.Contains(cellNode) || focusNode.Curses.Contains(cellNode);
	}

	private void DrawLinks(Scheme sc)
	{
		// used counts pool entries filled in this pass, and Line raises it.
		int used = 0;
		string focus = hover ?? selected;
		foreach (Node node in sc.Nodes.Values)
		{
			if (node.Input != null)
			{
				// An input link is live only when both nodes work.
				Line(ref used, node.Input.Cell, node.Cell, GemCatalog.Colour(node.Input.Def), node.Works && node.Input.Works, focus);
			}
			foreach (Node supporting in node.Supporting)
			{
				// A support link takes the supporter's colour when its def has Gifts, and the
				// supported node's colour otherwise.
				Line(ref used, node.Cell, supporting.Cell, GemCatalog.Colour(supporting.Def.Gifts ? supporting.Def : node.Def), node.Works && supporting.Works, focus);
			}
		}
		// Pool entries left over from an earlier, busier pass are hidden.
		for (int i = used; i < lines.Count; i++)
		{
			lines[i].Hide();
		}
	}

	private void Line(ref int used, Cell a, Cell b, Color c, bool live, string focus)
	{
		// Links whose ends are not both in hexes are not drawn and take no pool entry.
		if (hexes.TryGetValue(a.Id, out var aView) && hexes.TryGetValue(b.Id, out var bView))
		{
			if (used >= lines.Count)
			{
				lines.Add(new LinkView(links));
			}
			// A link is highlighted when either end is the focus cell.
			bool focused = focus != null && (focus == a.Id || focus == b.Id);
			lines[used++].Set(aView.Centre, bView.Centre, aView.Radius, c, live, focused);
		}
	}

	private void Animate()
	{
		foreach (LinkView line in lines)
		{
			line.Animate();
		}
	}

	internal void TestHover(string cell)
	{
		hover = cell;
		seenChanges = -1;
	}

	/// <summary>
	/// Leaving a cell clears hover only if that cell is still the hovered one, so a late exit from
	/// the old cell does not wipe a new hover.
	/// </summary>
	internal void Hover(string cell, bool on)
	{
		if (on)
		{
			hover = cell;
		}
		else if (hover == cell)
		{
			hover = null;
		}
		seenChanges = -1;
	}

	internal void Click(string cell, PointerEventData.InputButton button)
	{
		Player localPlayer = Player.m_localPlayer;
		if ((Object)(object)localPlayer == (Object)null)
		{
			return;
		}
		BoardState state = GemPlayer.State;
		// Any click asks for a redraw, whether or not it changed anything.
		seenChanges = -1;
		switch (button)
		{
		case PointerEventData.InputButton.Right:
			// Right-click places a lifted gem. With nothing lifted and nothing dragged from the
			// inventory, it switches an occupied cell when SwitchKind allows.
			if (GemHand.Lifted != null)
			{
				GemHand.PlaceAt(GemHand.Lifted);
			}
			else if (!((Object)(object)gui != (Object)null) || gui.m_dragItem == null)
			{
				if (state.At(cell) != null && GemPlayer.SwitchKind(cell) != null)
				{
					GemPlayer.Switch(cell);
				}
			}
			break;
		case PointerEventData.InputButton.Left:
		{
			// A closed cell shows a centre message: a fixed text for sealed cells, otherwise the
			// cell's task text on one line, or an empty message when there is none.
			if (!state.IsOpen(cell))
			{
				((Character)localPlayer).Message(MessageHud.MessageType.Center, GemBoard.IsSealed(cell) ? L.Id("gem.refuse.sealed", "This cell is sealed: nothing opens it") : (CellTasks.How(cell) ?? "").Replace("\n", " "), 0);
				break;
			}
			if (GemHand.Lifted != null)
			{
				GemHand.PlaceAt(cell);
				break;
			}
			ItemDrop.ItemData dragged = (((Object)(object)gui != (Object)null) ? gui.m_dragItem : null);
			// An inventory item being dragged is put into the cell if it is a gem, and the drag is
			// cleared only when Insert returns null.
			if (dragged != null)
			{
				if (GemItems.IsGem(dragged) && GemPlayer.Insert(dragged, cell) == null)
				{
					gui.SetupDragItem((ItemDrop.ItemData)null, (Inventory)null, 1);
				}
				break;
			}
			if (state.At(cell) == null)
			{
				break;
			}
			// Ctrl with a board gem removes it at once. On a granted cell it moves the gem to the
			// first open, empty cell in GemBoard.Cells order, or shows a message when there is
			// none. Moves that return null add to QuickMoves.
			if (Ctrl)
			{
				if (!GemBoard.IsHome(cell))
				{
					if (GemPlayer.Remove(cell) == null)
					{
						GemHand.QuickMoves++;
					}
					break;
				}
				foreach (Cell target in GemBoard.Cells)
				{
					if (state.IsOpen(target.Id) && state.At(target.Id) == null)
					{
						if (GemPlayer.Move(cell, target.Id) == null)
						{
							GemHand.QuickMoves++;
						}
						return;
					}
				}
				((Character)localPlayer).Message(MessageHud.MessageType.Center, L.Id("gem.refuse.no-free", "No free open cell on the board"), 0);
			}
			else
			{
				// A plain left-click on an occupied cell lifts its gem.
				GemHand.Lift(cell);
			}
			break;
		}
		}
	}

	private static bool Ctrl
	{
		get
		{
			if (!TestCtrl && !Input.GetKey(KeyCode.LeftControl))
			{
				return Input.GetKey(KeyCode.RightControl);
			}
			return true;
		}
	}

	internal void Dropped(string from, string to)
	{
		if (from != null)
		{
			if (to == null)
			{
				// A drop on no cell removes the gem only when the pointer is outside the panel; a
				// drop inside the panel but off any cell does nothing.
				if (!RectTransformUtility.RectangleContainsScreenPoint(root, (Vector2)Input.mousePosition))
				{
					GemPlayer.Remove(from);
				}
			}
			else
			{
				GemPlayer.Move(from, to);
			}
		}
	}

	internal static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
	{
		RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
		((Transform)rt).SetParent(parent, false);
		((Component)rt).gameObject.layer = ((Component)parent).gameObject.layer;
		// Anchors and pivot at the top-left corner, so x and y count right and down from the
		// parent's top-left.
		rt.pivot = (rt.anchorMax = (rt.anchorMin = new Vector2(0f, 1f)));
		rt.anchoredPosition = new Vector2(x, 0f - y);
		rt.sizeDelta = new Vector2(w, h);
		return rt;
	}

	private TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size, TextAlignmentOptions align, GemBoardLook.Text kind)
	{
		TextMeshProUGUI label = UiKit.TextOn(((Component)Rect("Label", parent, x, y, w, h)).gameObject, GemBoardLook.FontOf(gui, kind, font));
		GemBoardLook.Style(label, gui, kind);
		((TMP_Text)label).fontSize = size;
		((TMP_Text)label).text = text;
		((TMP_Text)label).alignment = align;
		((Graphic)label).raycastTarget = false;
		((TMP_Text)label).textWrappingMode = TextWrappingModes.Normal;
		((TMP_Text)label).overflowMode = TextOverflowModes.Ellipsis;
		return (TMP_Text)(object)label;
	}

	private GameObject Button(Transform parent, string text, float x, float y, float w, float h, Action action)
	{
		// Builds a button from the inventory craft button's look through NativeVisual and hooks
		// the action to its click.
		NativeVisual visual = new NativeVisual((RectTransform)(object)((Component)gui.m_craftButton).transform, parent);
		RectTransform rt = visual.Root;
		((Object)rt).name = "Button";
		rt.pivot = (rt.anchorMax = (rt.anchorMin = new Vector2(0f, 1f)));
		rt.anchoredPosition = new Vector2(x, 0f - y);
		rt.sizeDelta = new Vector2(w, h);
		((Transform)rt).localScale = Vector3.one;
		((Component)rt).gameObject.SetActive(true);
		visual.Button(gui.m_craftButton).onClick.AddListener(delegate
		{
			action();
		});
		TMP_Text caption = ((Component)rt).GetComponentInChildren<TMP_Text>(true);
		if ((bool)caption)
		{
			caption.text = text;
			((Behaviour)caption).enabled = true;
			caption.fontSize = 13f;
		}
		return ((Component)rt).gameObject;
	}

	private static void MakeSprites()
	{
		// hexFill acts as the marker for all three statics, which are created together.
		if (!((Object)(object)hexFill != (Object)null))
		{
			hexFill = HexSprite(rim: false);
			hexRim = HexSprite(rim: true);
			lockGlyph = UiKit.Padlock;
		}
	}

	private static Sprite Glow(int w, int h, bool round)
	{
		Color[] pixels = new Color[w * h];
		for (int i = 0; i < h; i++)
		{
			for (int j = 0; j < w; j++)
			{
				// Pixel-centre distances from the middle, running from 0 at the centre to 1 at the
				// edges.
				float dy = Mathf.Abs(((float)i + 0.5f) / (float)h * 2f - 1f);
				float dx = Mathf.Abs(((float)j + 0.5f) / (float)w * 2f - 1f);
				// Round uses radial distance. The bar fades across height and drops steeply at the
				// ends, reaching zero 1/6 of the way in from each side.
				float value = (round ? Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)) : (Mathf.Clamp01(1f - dy) * Mathf.Clamp01((1f - dx) * 6f)));
				// Smoothstep softens the falloff so the edges blend without a hard ramp.
				value = value * value * (3f - 2f * value);
				pixels[i * w + j] = new Color(1f, 1f, 1f, value);
			}
		}
		Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false);
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.SetPixels(pixels);
		// The pixel copy is dropped after upload, and DontDestroyOnLoad keeps the texture alive
		// across scene loads for the static sprite.
		texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		Object.DontDestroyOnLoad((Object)(object)texture);
		return Sprite.Create(texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
	}

	internal static float HexK(float x, float y, int S)
	{
		float ax = Mathf.Abs(x);
		float ay = Mathf.Abs(y);
		float apothem = (float)S * HexShare * 0.8660254f;
		// Hex distance with vertical sides, scaled so the hexagon edge gives 1. For S = 128 the
		// apothem is 128 * 0.49 * 0.866 ≈ 54.32, so the point (54.32, 0) gives 1.
		return Mathf.Max(ax, ax * 0.5f + ay * 0.8660254f) / apothem;
	}

	private static Sprite HexSprite(bool rim)
	{
		Color[] pixels = new Color[16384];
		for (int i = 0; i < 128; i++)
		{
			for (int j = 0; j < 128; j++)
			{
				// Pixel centres are measured from the middle of the 128 texture.
				float k = HexK((float)j + 0.5f - 64f, (float)i + 0.5f - 64f, 128);
				// Fill alpha fades out over k from 0.97 to 1. Rim alpha rises from 0.86 to 0.91
				// and then fades over the same outer band, making a thin ring.
				float alpha = (rim ? (Mathf.Clamp01((k - 0.86f) / 0.05f) * Mathf.Clamp01((1f - k) / 0.03f)) : Mathf.Clamp01((1f - k) / 0.03f));
				// Fill shade goes from 1 at the centre to 0.78 at the edge, and the rim stays at
				// 1.
				float shade = (rim ? 1f : Mathf.Lerp(1f, 0.78f, Mathf.Clamp01(k)));
				pixels[i * 128 + j] = new Color(shade, shade, shade, alpha);
			}
		}
		Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, mipChain: false);
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		((Object)texture).name = (rim ? "pt_hex_rim" : "pt_hex");
		texture.SetPixels(pixels);
		texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		Object.DontDestroyOnLoad((Object)(object)texture);
		return Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
	}

	internal IEnumerable<(Cell cell, Vector2 at, Vector2 rectAt, float drawn, float rimScale)> TestCells()
	{
		foreach (HexView hex in hexes.Values)
		{
			yield return (cell: hex.Cell, at: hex.Centre, rectAt: hex.RectCentre, drawn: hex.Drawn, rimScale: hex.RimScale);
		}
	}

	internal IEnumerable<float> TestLinkAngles()
	{
		foreach (LinkView line in lines)
		{
			if (line.Shown)
			{
				yield return line.Angle;
			}
		}
	}

	internal UITooltip TestHexTip(string cell)
	{
		if (!hexes.TryGetValue(cell, out var view))
		{
			return null;
		}
		return view.TestTip;
	}

	internal RectTransform HomeRect(string id)
	{
		HexView view;
		// Null when the id is null, unknown, or its view has been destroyed.
		return (id == null || !homes.TryGetValue(id, out view) || !((Object)view)) ? null : ((RectTransform)(object)((Component)view).transform);
	}

	internal IEnumerable<RectTransform> EmptyOpenCells()
	{
		// State is read when enumeration starts, not when this method is called.
		BoardState st = GemPlayer.State;
		foreach (KeyValuePair<string, HexView> hex in hexes)
		{
			if ((bool)hex.Value && st.IsOpen(hex.Key) && st.At(hex.Key) == null)
			{
				yield return (RectTransform)(object)((Component)hex.Value).transform;
			}
		}
	}

	internal IEnumerable<SkillButtonsView.ButtonCell> Row(int set)
	{
		// Button cells whose Set matches, in row-major order; null entries are skipped.
		return buttons.Where((SkillButtonsView.ButtonCell b) => (Object)(object)b != (Object)null && b.Set == set);
	}

	internal RectTransform HexRect(string id)
	{
		HexView view;
		return (id == null || !hexes.TryGetValue(id, out view) || !((Object)view)) ? null : ((RectTransform)(object)((Component)view).transform);
	}

	internal void TestRefresh()
	{
		// Forces a full redraw now, provided there is a local player.
		seenChanges = -1;
		Player localPlayer = Player.m_localPlayer;
		if ((Object)(object)localPlayer != (Object)null)
		{
			Refresh(localPlayer);
		}
	}

	internal IEnumerable<(string id, GemDef def, bool artShown, int artSide)> TestArt()
	{
		foreach (HexView hex in hexes.Values)
		{
			yield return (id: hex.Cell.Id, def: GemPlayer.State.At(hex.Cell.Id)?.Def, artShown: hex.ArtShown, artSide: hex.ArtSide);
		}
	}

	internal void TestSelect(string cell)
	{
		selected = cell;
		seenChanges = -1;
	}
}
