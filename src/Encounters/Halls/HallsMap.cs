/*
 * Lays out the crypt's parchment map as UI on a fixed 1536 by 1024 board and supplies the embedded
 * art it draws with. Callers fill Room and Link lists in board coordinates, with Y counting down
 * from the top edge, and Build turns them into a scaled, centred map. Build draws the parchment
 * and an optional title first, then every link as one line mesh, then the room cells over it. Room
 * kind strings pick each cell's icon through Drawing and Art, and Art caches each sprite it loads
 * in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PassiveTree.UI;

namespace PassiveTree.Encounters.Halls
{
	/// <summary>The parchment map's geometry as data; the new tree screen reads this too.</summary>
	public static class HallsMap
	{
		/// <summary>The board's native size. Node spacing is one uniform pitch; a
		/// special is that pitch times the cluster's size. Specials draw bigger, link
		/// from different cut points, and the ink between clusters shrinks as clusters grow.</summary>
		public const float MapW = 1536f, MapH = 1024f;
		public const float Node = 92.4f;
		public const float Special = 123.2f;
		public const float Cut = 30.8f;
		public const float CutSpecial = 44.8f;

		public sealed class Room
		{
			public string Id;
			public string Kind;
			public string Topic;
			public string Text;
			public float X;
			public float Y;
			public bool Special;
			/// <summary>
			/// Build reads three values: "future" draws the cell at 0.8 alpha with no ink mark,
			/// "current" and "visited" show the mark, and any other value draws opaque with no
			/// mark.
			/// </summary>
			public string State = "future";
		}
		public sealed class Link { public string A; public string B; public bool Walked; }

		public static readonly string[] Kinds = {
			"battle", "rest", "shrine", "treasure", "boss", "event", "door", "horn",
			"vigil",
			"seals",
			"gauntlet",
			"bowls",
			"gate-warden",
			"braziers",
			"relic",
			"rift",
			"hunt",
			"altars",
			"monolith",
			"corruption", "keeper", "vault",
		};

		/// <summary>
		/// Every name returned here appears in Kinds, and any trial not listed falls back to
		/// "battle".
		/// </summary>
		public static string KindOf(Trial t)
		{
			switch (t) {
				case Trial.Watch: return "vigil";
				case Trial.Bowls: return "bowls";
				case Trial.Gatekeeper: return "gate-warden";
				case Trial.Seals: return "seals";
				case Trial.Embers: return "gauntlet";
				case Trial.Hearths: return "braziers";
				case Trial.Relic: return "relic";
				case Trial.Rift: return "rift";
				case Trial.Hunt: return "hunt";
				case Trial.Altars: return "altars";
				case Trial.Monolith: return "monolith";
				case Trial.Blight: return "corruption";
				case Trial.Boss: return "boss";
				case Trial.Treasury: return "treasure";
				default: return "battle";
			}
		}

		/// <summary>
		/// Keyed by the name without extension; a name that fails to load is not stored, so the
		/// next call searches the resources again.
		/// </summary>
		static readonly Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();

		/// <summary>png embedded at PassiveTree.hallsmap.NAME.*</summary>
		public static Sprite Art(string name)
		{
			Sprite hit;
			if (art.TryGetValue(name, out hit) && hit != null) return hit;
			Assembly asm = typeof(HallsMap).Assembly;
			foreach (string ext in new[] { ".png", ".jpg" }) {
				using (Stream s = asm.GetManifestResourceStream("PassiveTree.hallsmap." + name + ext)) {
					if (s == null) continue;
					MemoryStream ms = new MemoryStream();
					s.CopyTo(ms);
					Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
						wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
					};
					t.name = "PT halls map " + name;
					// A failed decode falls through to the next extension instead of ending the
					// search.
					if (!UiKit.LoadPng(t, ms.ToArray(), false)) continue;
					t.wrapMode = TextureWrapMode.Clamp;
					t.filterMode = FilterMode.Bilinear;
					// Uploads to the GPU and drops the CPU copy of the pixels, which is why the
					// settings are applied before this call.
					t.Apply(false, true);
					// Keeps the texture alive across scene loads, to match the static cache that
					// outlives them.
					UnityEngine.Object.DontDestroyOnLoad(t);
					art[name] = hit = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
				}
				break;
			}
			return hit;
		}

		/// <summary>The drawing for a hall kind; one icon, no variants.</summary>
		public static Sprite Drawing(string kind)
		{
			return Art("icon-" + kind);
		}

		/// <summary>
		/// Positions take a top-left origin with Y running down, matching room coordinates, so y is
		/// negated into Unity's upward anchored space.
		/// </summary>
		static RectTransform R(string name, Transform parent, float x, float y, float w, float h)
		{
			RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
			r.SetParent(parent, false);
			r.pivot = new Vector2(0f, 1f);
			r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
			r.anchoredPosition = new Vector2(x, -y);
			r.sizeDelta = new Vector2(w, h);
			return r;
		}

		/// <summary>The map, scaled. Alpha on cells and ink is how unwalked-but-seen passages and a firm
		/// floor read at a glance.</summary>
		public static HallsMapView Build(RectTransform area, Vector2 areaSize, string title, Func<Transform, TMP_Text> titleMaker, List<Room> rooms, List<Link> links)
		{
			// Uniform fit keeps the aspect: a 768 by 768 area gives s = min(0.5, 0.75) = 0.5, a
			// 768 by 512 map, offset 128 down to centre it. Children stay in native board units
			// because only the root is scaled.
			float s = Mathf.Min(areaSize.x / MapW, areaSize.y / MapH);
			RectTransform map = R("PT_HallsMap", area, (areaSize.x - MapW * s) / 2f, (areaSize.y - MapH * s) / 2f, MapW, MapH);
			map.localScale = new Vector3(s, s, 1f);
			HallsMapView view = map.gameObject.AddComponent<HallsMapView>();

			Image paper = R("Paper", map, 0, 0, MapW, MapH).gameObject.AddComponent<Image>();
			paper.sprite = Art("parchment"); paper.preserveAspect = true; paper.raycastTarget = false;
			if (paper.sprite == null) paper.color = new Color(0.78f, 0.66f, 0.46f, 1f);
			if (titleMaker != null) {
				// 480 × 0.96 = 460.8 and 600 × 1.024 = 614.4, so the title spans 460.8 to 1075.2,
				// centred on the 768 midline.
				TMP_Text t = titleMaker(R("Title", map, 480f * 0.96f, 44f, 600f * 1.024f, 84f));
				if (t != null) {
					t.text = title; t.color = new Color32(59, 42, 26, 255); t.alignment = TextAlignmentOptions.Center;
					t.enableAutoSizing = true; t.fontSizeMax = 56f; t.fontSizeMin = 30f;
					t.raycastTarget = false; t.outlineWidth = 0f; t.fontStyle = FontStyles.UpperCase; t.characterSpacing = 6f;
				}
			}

			HallsMapLinks lines = R("Links", map, 0, 0, MapW, MapH).gameObject.AddComponent<HallsMapLinks>();
			// Duplicate room Ids make ToDictionary throw, so Ids must be unique.
			Dictionary<string, Room> at = rooms.ToDictionary(r => r.Id);
			foreach (Link l in links) {
				Room a, b;
				// A link naming a room not in the list is silently dropped.
				if (!at.TryGetValue(l.A, out a) || !at.TryGetValue(l.B, out b)) continue;
				lines.Edges.Add(new HallsMapLinks.Edge {
					A = new Vector2(a.X, -a.Y), B = new Vector2(b.X, -b.Y),
					CutA = a.Special ? CutSpecial : Cut, CutB = b.Special ? CutSpecial : Cut, Walked = l.Walked
				});
			}
			// Edges were added after the component existed, so its mesh must be rebuilt.
			lines.SetVerticesDirty();
			view.Links = lines;

			foreach (Room r in rooms) {
				float z = r.Special ? Special : Node;
				// Cells are centred on the room point: a plain room at (300, 200) gets a 92.4 cell
				// whose top-left is (253.8, 153.8).
				RectTransform cell = R("Cell", map, r.X - z / 2f, r.Y - z / 2f, z, z);
				Image img = cell.gameObject.AddComponent<Image>();
				img.sprite = Drawing(r.Kind); img.preserveAspect = true; img.type = Image.Type.Simple;
				img.raycastTarget = true;
				img.color = r.State == "future" ? new Color(1f, 1f, 1f, 0.8f) : Color.white;
				HallsInkMark mark = R("InkMark", cell, 0, 0, z, z).gameObject.AddComponent<HallsInkMark>();
				mark.raycastTarget = false;
				mark.Visited = r.State == "visited";
				mark.gameObject.SetActive(r.State == "current" || r.State == "visited");

				UITooltip tip = cell.gameObject.AddComponent<UITooltip>();
				tip.m_topic = r.Topic; tip.m_text = r.Text;
				view.Rooms.Add(new System.ValueTuple<HallsMap.Room, Image, HallsInkMark>(r, img, mark));
			}
			return view;
		}
	}
}
