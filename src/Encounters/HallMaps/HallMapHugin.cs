using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps {

	/// <summary>
	/// The map book's tutorial beats, told by Hugin: near a book, a raven guide point perches
	/// on its top with the player's next unseen beat. After a beat is seen, the next one
	/// waits until the player has walked away from the books and come back.
	///
	/// Keys pt_hmap_1..5, added to the game's tutorial texts once.
	/// </summary>
	public static class HallMapHugin {
		// the beats in order: rooms, the board, map and runes, ascension, boss rooms
		public static readonly string[] Keys = new[] {"pt_hmap_1", "pt_hmap_2", "pt_hmap_3", "pt_hmap_4", "pt_hmap_5"};

		// near: a book this close raises the perch; away: past this the player counts as gone
		// and the perch is dropped
		const float Near = 14f;
		/// <summary>
		/// Larger than Near, so there is a 10-unit band where the perch stays up but no new perch
		/// is raised.
		/// </summary>
		const float Away = 24f;

		static bool registered;
		/// <summary>
		/// Starts true so the first beat after loading can show at once.
		/// </summary>
		static bool away = true;
		/// <summary>
		/// -1 means no count yet, so the first Step cannot mistake the beats already seen for new
		/// ones.
		/// </summary>
		static int heardBefore = -1;

		static (string topic, string label, string text) Text(int i) {
			switch (i) {
				case 0: return (L.Id("enc.hmap.hugin.1.topic", "The Halls"), L.Id("enc.hmap.hugin.1.label", "Rooms"),
					L.Id("enc.hmap.hugin.1", "The halls are built from rooms. Rooms drop from enemies, elites, dungeons and bosses, and the room merchant in the lobby sells them."));
				case 1: return (L.Id("enc.hmap.hugin.2.topic", "The Halls"), L.Id("enc.hmap.hugin.2.label", "The board"),
					L.Id("enc.hmap.hugin.2", "Lay rooms from your bag on the book's board: a stack is taken whole, each click lays one. A path must lead from the entrance to the top row. Into the top cell goes a boss room: whichever biome, that boss."));
				case 2: return (L.Id("enc.hmap.hugin.3.topic", "The Halls"), L.Id("enc.hmap.hugin.3.label", "Map and runes"),
					L.Id("enc.hmap.hugin.3", "Pack the board into a map. Runes give the map properties: danger and reward."));
				case 3: return (L.Id("enc.hmap.hugin.4.topic", "The Halls"), L.Id("enc.hmap.hugin.4.label", "Ascension"),
					L.Id("enc.hmap.hugin.4", "Ascension and the tier's points come only from the boss of the top cell. The tier follows the halls: the Black Forest and the Swamp are the first, the Mountains and the Plains the second, the Mistlands the third, the Ashlands the fourth."));
				default: return (L.Id("enc.hmap.hugin.5.topic", "The Halls"), L.Id("enc.hmap.hugin.5.label", "Boss rooms"),
					L.Id("enc.hmap.hugin.5", "The rooms of the biomes' bosses drop once that boss has been defeated in this world. Brenna, Geirrhafa, Zil and Thungr and Lord Reto are the halls' own bosses: their rooms drop in their lands from the start."));
			}
		}

		static void Register() {
			if (registered) {
				return;
			}

			Tutorial map = Tutorial.instance;
			if (map == null || map.m_texts == null) {
				return;
			}

			for (int i = 0; i < Keys.Length; i++) {
				// Adds only missing keys, so repeated registration never duplicates the game's
				// entries.
				if (!map.m_texts.Exists(t => t.m_name == Keys[i])) {
					var (topic, label, text) = Text(i);
					map.m_texts.Add(new Tutorial.TutorialText {m_name = Keys[i], m_topic = topic, m_label = label, m_text = text});
				}
			}

			// Left false while the tutorial instance is missing, so Register runs again on the
			// next Step.
			registered = true;
		}

		/// <summary>The first beat the player has not seen yet, -1 when all are seen.</summary>
		public static int Next(Player p) {
			for (int i = 0; i < Keys.Length; i++) {
				if (!p.HaveSeenTutorial(Keys[i])) {
					return i;
				}
			}

			return -1;
		}

		static HallMapProp BoardNear(Player p, float within) {
			HallMapProp hit = null;
			// Only books strictly closer than the given distance count; the closest one wins.
			float best = within;
			foreach (HallMapProp prop in HallMapProp.Live) {
				if (prop == null || prop.Kind != HmKind.Book) {
					continue;
				}

				float d = Vector3.Distance(prop.transform.position, p.transform.position);
				if (d < best) {
					best = d;
					hit = prop;
				}
			}

			return hit;
		}

		static GameObject perch;
		static HallMapProp perchBoard;
		static int perchFor = -1;
		internal static int LastPerched = -1;

		static void Drop() {
			if (perch != null) {
				Object.Destroy(perch);
			}

			perch = null;
			perchFor = -1;
			perchBoard = null;
		}

		/// <summary>the perch: a guide point on top of the book that brings the raven with beat i</summary>
		static void Perch(HallMapProp board, int i) {
			// The same beat on the same book keeps the existing perch, so the raven is not
			// respawned each tick.
			if (perch != null && perchFor == i && perchBoard == board) {
				return; // already guiding to this book
			}

			Drop();
			var (topic, label, text) = Text(i);
			perch = new GameObject("PT_HMapRavenPerch");
			perch.transform.SetParent(board.transform, false);

			// the raven sits on top of the book
			float top = 1.4f;
			foreach (Renderer r in board.GetComponentsInChildren<Renderer>()) {
				// Top of the tallest child renderer, in world height above the book's origin, but
				// never under 1.4.
				top = Mathf.Max(top, r.bounds.max.y - board.transform.position.y);
			}

			perch.transform.localPosition = new Vector3(0f, top + 0.1f, 0f);

			var g = perch.AddComponent<GuidePoint>();
			g.m_ravenPrefab = Tutorial.instance != null ? Tutorial.instance.m_ravenPrefab : null;
			g.m_text = new Raven.RavenText {
				m_alwaysSpawn = false, m_priority = 90, m_isTutorial = true, m_key = Keys[i],
				m_topic = topic, m_label = label, m_text = text
			};
			perchFor = i;
			perchBoard = board;
			LastPerched = i;
		}

		/// <summary>Counts the player as away, so the next beat may show without walking off.</summary>
		internal static void TestAway() {
			away = true;
		}

		/// <summary>On the player's update: a book in range raises the perch with the next unseen beat.</summary>
		internal static void Step(Player p) {
			int i = Next(p);
			if (i < 0) {
				Drop();
				return;
			}

			int done = 0;
			foreach (string k in Keys) {
				if (p.HaveSeenTutorial(k)) {
					done++;
				}
			}

			// a beat seen since the last check: the next one waits until the player has
			// walked away and come back
			if (heardBefore >= 0 && done > heardBefore) {
				away = false;
				Drop();
			}
			heardBefore = done;

			HallMapProp board = BoardNear(p, Near);
			if (board == null) {
				// Counts as away only once past Away, not merely outside Near.
				if (BoardNear(p, Away) == null) {
					away = true;
				}

				if (perch != null && (perchBoard == null || Vector3.Distance(perchBoard.transform.position, p.transform.position) > Away)) {
					Drop();
				}

				return;
			}

			// The first beat always shows; later ones only after the player has been away.
			if (i > 0 && !away) {
				return; // later beats wait until the player has been away
			}

			Register();

			// no tutorial instance yet: wait rather than raise an unregistered key
			if (!registered) {
				return;
			}

			Perch(board, i);
		}

		[HarmonyPatch(typeof(Player), "Update")]
		static class Tick {
			static float next;

			static void Postfix(Player __instance) {
				// Runs for the local player only, at most twice a second.
				if (__instance != Player.m_localPlayer || Time.time < next) {
					return;
				}

				next = Time.time + 0.5f;
				try {
					HallMapHugin.Step(__instance);
				} catch (System.Exception e) {
					LogOnce.Say("[Чертоги/карты]", "Хугин: " + e.Message, true);
				}
			}
		}
	}
}
