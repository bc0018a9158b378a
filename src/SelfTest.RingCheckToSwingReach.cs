/*
 * Helper classes for the in-game self-test routines. Most hold public fields that the calling test
 * fills in, plus checks and coroutines that act on the live player, world and inventory. The
 * classes with a `bad` or `fails` counter raise it in Check on each false result while printing
 * the line, and the caller reads the total afterwards. Coroutines yield W(...) waits between steps
 * so that equips, inventory edits and projectiles settle before the next step reads them. Item
 * identity is compared through State.Prefab or the shared item name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using PassiveTree.Gear;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
	private sealed partial class RingCheck
	{
		/// <summary>
		/// Counts scene drops whose item's drop prefab name equals the given name and lies within
		/// 12 m of the player. Drops without item data or a drop prefab are skipped rather than
		/// dereferenced. NoneNear is just this count compared with zero.
		/// </summary>
		internal int DropsNear(string prefab)
		{
			return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d =>
				d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == prefab &&
				Vector3.Distance(d.transform.position, p.transform.position) < 12f);
		}

		internal bool HasKey(GlobalKeys k)
		{
			return zs.GetGlobalKey(k);
		}

		/// <summary>
		/// True sets the global key and false removes it. Together with HasKey this lets a test
		/// read a key's earlier value and restore it afterwards.
		/// </summary>
		internal void SetKey(GlobalKeys k, bool on)
		{
			if (on)
			{
				zs.SetGlobalKey(k);
				return;
			}
			zs.RemoveGlobalKey(k);
		}

		/// <summary>
		/// Equips a helmet and belt through EquipItem, then puts the ring and wood arrows into
		/// their slots through State.Assign. It then polls Ring0 every 0.2 s until that slot
		/// reports ringId, giving up after about 4 s (20 polls). A timeout is not reported; the
		/// caller's later checks see the result.
		/// </summary>
		internal IEnumerator EquipKit()
		{
			Clear(p);
			Rows(Array.Empty<Mod>());
			yield return W(0.3f);

			ItemDrop.ItemData helmet = GiveRaw(p, "HelmetBronze");
			p.EquipItem(helmet, true);
			yield return W(1.5f);

			ItemDrop.ItemData belt = GiveRaw(p, "BeltStrength");
			p.EquipItem(belt, true);
			yield return W(0.8f);

			ItemDrop.ItemData ring = GiveRaw(p, ringId);
			// GiveRaw can return null here, and in that case the slot is simply left unassigned.
			if (ring != null)
				State.Assign(p, Slot.Ring0, ring);

			ItemDrop.ItemData arrows = GiveRaw(p, "ArrowWood");
			if (arrows != null)
				State.Assign(p, Slot.Arrow0, arrows);

			for (float t = 0f; t < 4f && SlotPrefab(Slot.Ring0) != ringId; t += 0.2f)
				yield return W(0.2f);

			yield return W(0.5f);
		}

		internal IEnumerator DropTombstone()
		{
			p.CreateTombStone();
			yield return W(0.8f);
		}

		/// <summary>
		/// All three IsRing helpers compare against the same ringId, so they give the same answer
		/// for any item.
		/// </summary>
		internal bool IsRing1(ItemDrop.ItemData i) => State.Prefab(i) == ringId;

		internal bool IsRing2(ItemDrop.ItemData i) => State.Prefab(i) == ringId;

		internal bool IsRing3(ItemDrop.ItemData i) => State.Prefab(i) == ringId;

		internal bool NoneNear(string w) => DropsNear(w) == 0;
	}

	private sealed class GraveContents
	{
		public Inventory ginv;

		/// <summary>
		/// True if any item in the grave inventory has the given prefab; false for an empty
		/// inventory.
		/// </summary>
		internal bool Holds(string w)
		{
			return ginv.GetAllItems().Any(i => State.Prefab(i) == w);
		}
	}

	private sealed class SlotCheck
	{
		public int bad;
		public Player p;
		public ZoneSystem zs;
		public Inventory inv;

		/// <summary>
		/// Prints the line indented and appends "! FAIL" only when ok is false, counting that
		/// failure in bad.
		/// </summary>
		internal void Check(bool ok, string s)
		{
			if (!ok)
				bad++;
			Line("  " + s + (ok ? "" : "  ! FAIL"));
		}

		internal string SlotPrefab(Slot sl)
		{
			return State.Prefab(EquipRows.At(p, sl));
		}

		internal bool HasKey(GlobalKeys k)
		{
			return zs.GetGlobalKey(k);
		}

		internal void SetKey(GlobalKeys k, bool on)
		{
			if (on)
			{
				zs.SetGlobalKey(k);
				return;
			}
			zs.RemoveGlobalKey(k);
		}

		internal bool Holds(string prefab)
		{
			return inv.GetAllItems().Any(i => State.Prefab(i) == prefab);
		}

		/// <summary>
		/// Equips and then unequips the helmet, so it ends up as an ordinary inventory item. It
		/// then sets its durability to zero and moves it to the Helmet cell of the equip rows if
		/// that cell is empty. If another item occupies the home cell, the helmet stays at its
		/// current position.
		/// </summary>
		internal IEnumerator BreakHelmet()
		{
			ItemDrop.ItemData helm = GiveRaw(p, "HelmetBronze");
			p.EquipItem(helm, true);
			yield return W(1f);

			p.UnequipItem(helm, false);
			yield return W(0.3f);

			helm.m_durability = 0f;
			Vector2i home = EquipRows.Pos(inv, Slot.Helmet);
			if (helm.m_gridPos != home && inv.GetItemAt(home.x, home.y) == null)
				helm.m_gridPos = home;
			// Signals the inventory change after the direct writes to m_durability and m_gridPos.
			inv.Changed(false, false);
			yield return W(0.3f);
		}

		/// <summary>
		/// Moves the item to the first empty cell, scanning row by row from the top and left to
		/// right, but only within the rows EquipRows.Visible reports. For example, with (0,0) taken
		/// and (1,0) empty, the item moves to (1,0). A null item, an item not in inv, or a full
		/// grid leaves everything unchanged.
		/// </summary>
		internal void ToFreeCell(ItemDrop.ItemData it)
		{
			if (it == null || !inv.ContainsItem(it))
				return;

			for (int y = 0; y < EquipRows.Visible(inv); y++)
			{
				for (int x = 0; x < inv.GetWidth(); x++)
				{
					if (inv.GetItemAt(x, y) == null)
					{
						it.m_gridPos = new Vector2i(x, y);
						inv.Changed(false, false);
						return;
					}
				}
			}
		}
	}

	private sealed class WispCheck
	{
		public int bad;
		public ItemDrop.ItemData wisp;

		internal void Check(bool ok, string text)
		{
			if (!ok)
				bad++;
			Line("  " + text + (ok ? "" : "  ! FAIL"));
		}

		internal bool IsWispEffect(StatusEffect se)
		{
			// Matches by name hash against the wisp's equip status effect. It is false when either
			// effect is null.
			return se != null && wisp.m_shared.m_equipStatusEffect != null && se.NameHash() == wisp.m_shared.m_equipStatusEffect.NameHash();
		}

		/// <summary>
		/// Compares shared names, so any copy of the same item type counts, not only this instance.
		/// </summary>
		internal bool IsWisp(ItemDrop.ItemData i) => i.m_shared.m_name == wisp.m_shared.m_name;
	}

	private sealed class OldData
	{
		public ItemDrop.ItemData old;

		/// <summary>
		/// True when the old item's custom data holds exactly this value under the pair's key.
		/// </summary>
		internal bool Kept(KeyValuePair<string, string> kv) => old.m_customData[kv.Key] == kv.Value;
	}

	private sealed class SmallRock
	{
		public MineRock small;

		/// <summary>
		/// Builds a pickaxe hit with 1 damage and tool tier 100 at the rock's position. It targets
		/// the first non-trigger collider among the rock's children, or null if there is none.
		/// </summary>
		internal HitData PickaxeHit()
		{
			Collider solid = small.GetComponentsInChildren<Collider>().FirstOrDefault(x => x != null && !x.isTrigger);
			HitData hit = new HitData
			{
				m_point = small.transform.position,
				m_dir = Vector3.up,
				m_toolTier = 100,
				m_hitCollider = solid
			};
			hit.m_damage.m_pickaxe = 1f;
			return hit;
		}
	}

	private sealed class RockHit
	{
		public string raw;
		public SmallRock rock;

		/// <summary>
		/// Applies the hit to the rock. On an exception, raw records the type name of the inner
		/// exception when there is one, so errors wrapped by reflection report their underlying
		/// type. Without an exception, raw keeps its earlier value.
		/// </summary>
		internal void Strike()
		{
			try
			{
				rock.small.Damage(rock.PickaxeHit());
			}
			catch (Exception ex)
			{
				raw = (ex.InnerException ?? ex).GetType().Name;
			}
		}
	}

	private sealed class RoadScope
	{
		public Dictionary<string, List<string>> adj;
		public List<string> road;
		public SocketScope socketScope;

		/// <summary>
		/// Adds a one-way edge from x to y, ignoring duplicates, so a two-way link needs two calls.
		/// </summary>
		internal void Link(string x, string y)
		{
			if (!adj.TryGetValue(x, out List<string> list))
				adj[x] = list = new List<string>();
			if (!list.Contains(y))
				list.Add(y);
		}

		/// <summary>
		/// For an unknown id this returns a new empty list. For a known id it returns the stored
		/// list itself, so a caller that edits the result also edits adj.
		/// </summary>
		internal List<string> Next(string id)
		{
			if (!adj.TryGetValue(id, out List<string> list))
				return new List<string>();
			return list;
		}

		internal bool Open(string l)
		{
			// A node is open when it exists, is neither a portal nor a socket, is not concealed
			// per JewelReveal, and is not already on the road.
			return Tree.Nodes.TryGetValue(l, out Node node) && node.Size != NodeSize.Portal && node.Size != NodeSize.Socket && !JewelReveal.Concealed(node) && !road.Contains(l);
		}

		internal bool Walkable(string l)
		{
			// Looser than Open: only portals and nodes already on the road are excluded, so
			// sockets and concealed nodes can be walked through.
			return Tree.Nodes.TryGetValue(l, out Node node) && node.Size != NodeSize.Portal && !road.Contains(l);
		}

		internal bool OpenNotTarget(string l) => l != socketScope.target && Open(l);
	}

	private sealed class SocketReport
	{
		public StringBuilder sb;
		public int fails;
		public string target;

		internal void Log(string s)
		{
			sb.AppendLine(s);
			Say(s);
		}

		/// <summary>
		/// Counts a failure and logs "what: detail -&gt; PASS" or "-&gt; FAIL" to both the builder
		/// and Say.
		/// </summary>
		internal void Check(string what, bool ok, string detail)
		{
			if (!ok)
				fails++;
			Log(what + ": " + detail + " -> " + (ok ? "PASS" : "FAIL"));
		}

		internal bool NotTarget(string t) => t != target;
	}

	private sealed class StaffShots
	{
		public int bad;
		public Character boar;
		public Player p;
		public long id;
		public bool landed;
		public Vector3 aimed;
		public ItemDrop.ItemData staff;
		public GameObject shot;

		internal void Check(bool ok, string s)
		{
			if (!ok)
				bad++;
			Line("  " + s + (ok ? "" : "  ! FAIL"));
		}

		/// <summary>The horizontal sideways direction, across the line from the player to the boar.</summary>
		internal Vector3 Side()
		{
			Vector3 flat = Vector3.ProjectOnPlane(boar.transform.position - p.transform.position, Vector3.up);
			// If the boar is within 0.1 m horizontally (squared length 0.01), it falls back to the
			// player's forward. Crossing up with a flat direction of +z gives +x.
			Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : Fwd(p);
			return Vector3.Cross(Vector3.up, dir).normalized;
		}

		internal int PatchesNear(Vector3 at, float r)
		{
			// Now is read once so every patch is judged at the same moment. Distance uses only x
			// and z, so height differences are ignored.
			double now = GroundEffects.Now;
			return GroundEffects.All.Count(g =>
				g != null && g.Owner == id && g.Live(now) &&
				new Vector2(g.transform.position.x - at.x, g.transform.position.z - at.z).magnitude < r);
		}

		/// <summary>
		/// Makes up to three attempts and stops once one lands. Each attempt waits up to 6 s for
		/// the target, and if it is not ready it only logs and moves on.
		/// </summary>
		internal IEnumerator ShootAt(bool atGround)
		{
			landed = false;
			int attempt = 1;

			while (attempt <= 3 && !landed)
			{
				ResetTarget();
				yield return WaitReady(boar, 6f);

				if (!targetReady)
				{
					Line(string.Format("  {0} shot {1}: target not ready ({2})", atGround ? "ground" : "boar", attempt, targetWhy));
				}
				else
				{
					Vector3 from;
					Vector3 to;

					if (atGround)
					{
						// The ground shot aims at terrain height ArenaFlat to the side of the
						// boar. It fires from 1 m further out and 4 m up, so the bolt comes down
						// beside the boar rather than at it.
						Vector3 side = Side();
						Vector3 spot = boar.transform.position + side * ArenaFlat;
						to = new Vector3(spot.x, TgGround(spot), spot.z);
						from = to + side * 1f + Vector3.up * 4f;
					}
					else
					{
						to = boar.GetCenterPoint();
						// The boar shot starts 3 m back along the player-to-boar line. It is
						// raised to at least 0.4 m above the ground there so it does not spawn
						// inside the terrain.
						Vector3 flat = Vector3.ProjectOnPlane(to - p.transform.position, Vector3.up);
						from = to - (flat.sqrMagnitude > 0.01f ? flat.normalized : Fwd(p)) * 3f;
						float floor = TgGround(from);
						if (from.y < floor + 0.4f)
							from.y = floor + 0.4f;
					}

					aimed = to;
					float hp = boar.GetHealth();
					// Cleared before firing, so any non-empty value afterwards belongs to this
					// shot.
					GroundEffects.LastImpact = "";
					Projectile proj = Shoot(p, staff, null, shot, from, (to - from).normalized * 30f);
					float t0 = Time.realtimeSinceStartup;
					Vector3 end = from;

					// Follows the projectile for up to 2 s of real time, recording its last
					// position. It stops early when the projectile is gone, reports a hit, the
					// terrain logs an impact, or the boar loses health.
					while (Time.realtimeSinceStartup - t0 < 2f)
					{
						if (proj == null || proj.m_didHit || GroundEffects.LastImpact.Length > 0 || boar.GetHealth() < hp)
							break;
						end = proj.transform.position;
						yield return null;
					}

					yield return W(0.3f);

					bool groundHit = GroundEffects.LastImpact.Length > 0;
					bool boarHit = boar.GetHealth() < hp;
					// A ground shot lands on any terrain impact. A boar shot lands only if the
					// boar lost health and no terrain impact was logged, so a shot that also
					// struck the ground counts as a miss.
					landed = atGround ? groundHit : boarHit && !groundHit;

					Line(string.Format("  {0} shot {1}: {2} ({3}), boar hit {4}, ", atGround ? "ground" : "boar", attempt, landed ? "as sent" : "MISS", targetWhy, boarHit) +
						string.Format("last seen {0:0.##} m from the aim point, terrain impact: {1}", Vector3.Distance(end, to), groundHit ? GroundEffects.LastImpact : AgNone));
				}

				attempt++;
			}
		}

		internal bool IsLivePatch(GroundPatch g)
		{
			return g != null && g.Owner == id && g.Live(GroundEffects.Now);
		}
	}

	private sealed class RunProbe
	{
		public Player p;

		/// <summary>
		/// Reads the Run cost percentage stat and the passive-tree effect's run drain modifier,
		/// which is NaN when that effect is absent. It then passes a drain of 10 through
		/// ModifyRunStaminaDrain. used is always 0, and the return value equals runDrain.
		/// </summary>
		internal float Read(out float costRun, out float seMod, out float runDrain, out float used)
		{
			costRun = Progress.Current.Stats.Get(Stat.CostPct, Subjects.Of(new[] { Subject.Run }));
			SE_Stats stats = p.GetSEMan().GetStatusEffect(SE_PassiveTree.Hash) as SE_Stats;
			seMod = stats != null ? stats.m_runStaminaDrainModifier : float.NaN;
			float drain = 10f;
			p.GetSEMan().ModifyRunStaminaDrain(10f, ref drain, p.transform.forward, true);
			runDrain = drain;
			used = 0f;
			return drain;
		}
	}

	private sealed class StaminaProbe
	{
		public MethodInfo getStamina;
		public ItemDrop.ItemData sword;
		public ItemDrop.ItemData pick;
		public RunProbe run;

		/// <summary>
		/// Clones the weapon's attack so the shared definition is not touched. It sets the private
		/// m_character field through HarmonyLib's Traverse and invokes getStamina on the clone. It
		/// returns NaN when the weapon or the method is missing.
		/// </summary>
		internal float Cost(ItemDrop.ItemData w)
		{
			if (w == null || getStamina == null)
				return float.NaN;

			Attack attack = w.m_shared.m_attack.Clone();
			Traverse.Create(attack).Field("m_character").SetValue(run.p);
			attack.m_weapon = w;
			return (float)getStamina.Invoke(attack, null);
		}

		internal IEnumerator Measure(Mod[] rows, float[] into)
		{
			Rows(rows);
			yield return W(0.5f);

			// God mode is turned off so stamina really drains, and stamina is topped up so it
			// cannot run out during the sample.
			run.p.SetGodMode(false);
			run.p.AddStamina(9999f);

			float t = 0f;
			// Runs forward for 0.7 s first so the measured window starts already running.
			while (t < 0.7f)
			{
				run.p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
				yield return null;
				t += Time.deltaTime;
			}

			float s0 = run.p.GetStamina();
			float t0 = Time.time;
			float costRun = 0f;
			float seMod = 0f;
			float runDrain = 0f;
			float swordCost = 0f;
			float pickCost = 0f;
			t = 0f;

			// Samples for 1.5 s, re-sending input every frame. The probe values kept are those
			// from the last frame.
			while (t < 1.5f)
			{
				run.p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
				run.Read(out costRun, out seMod, out runDrain, out float used);
				swordCost = Cost(sword);
				pickCost = Cost(pick);
				yield return null;
				t += Time.deltaTime;
			}

			// This is stamina lost per second. For example, 100 down to 85 over 1.5 s gives 10.
			// The 0.01 floor keeps a zero elapsed time from dividing by zero.
			float drained = (s0 - run.p.GetStamina()) / Mathf.Max(0.01f, Time.time - t0);

			// Stops input, restores god mode and refills stamina so later tests start as before.
			run.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
			run.p.SetGodMode(true);
			run.p.AddStamina(9999f);

			// into must have at least six entries, filled in this fixed order.
			into[0] = costRun;
			into[1] = seMod;
			into[2] = runDrain;
			into[3] = drained;
			into[4] = swordCost;
			into[5] = pickCost;
			yield return W(0.5f);
		}
	}

	private sealed class CraftState
	{
		public Inventory inv;
		public CraftingStation station;
		public int index;
		public RecipeScope recipeScope;

		/// <summary>
		/// Builds one diagnostic line for the recipe from ctx.p, ctx.gui, inv and station. The
		/// distance shows -1 when there is no station. Each material appears as "name have/need"
		/// for one item.
		/// </summary>
		internal string Describe(ref CraftContext ctx)
		{
			CraftingStation current = ctx.p.GetCurrentCraftingStation();
			Recipe recipe = recipeScope.recipe;
			string materials = string.Join(AgComma, recipe.m_resources
				.Where(r => r?.m_resItem != null)
				.Select(r => r.m_resItem.name + " " + CountOf(inv, r.m_resItem.name).ToString() + "/" + r.GetAmount(1).ToString())
				.ToArray());

			return string.Format("station {0} (distance {1:0.0} m, use {2}, needs L{3}), ",
					current != null ? current.m_name + " L" + current.GetLevel(true).ToString() : AgNone,
					station != null ? Vector3.Distance(station.transform.position, ctx.p.transform.position) : -1f,
					station?.m_useDistance,
					recipe.m_minStationLevel) +
				string.Format("known {0}, listed at {1}, selected {2}, station ok {3}, ",
					ctx.p.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name),
					index,
					ctx.gui.m_selectedRecipe.Recipe == recipe,
					ctx.p.RequiredCraftingStation(recipe, 1, true)) +
				string.Format("have requirements {0}, materials [{1}], room {2}, crafting timer {3:0.00}",
					ctx.p.HaveRequirements(recipe, false, 1, 1),
					materials,
					inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount),
					ctx.gui.m_craftTimer);
		}
	}

	private sealed class DropCheck
	{
		public int bad;
		public ItemDrop.ItemData helm;
		public ItemDrop.ItemData chest;
		public Player p;

		internal void Check(bool ok, string s)
		{
			if (!ok)
				bad++;
			Line("  " + s + (ok ? "" : "  ! FAIL"));
		}

		internal bool IsDroppedArmor(ItemDrop d)
		{
			// True only for a drop of the same helm or chest type lying within 6 m of the player.
			if (d != null && (d.m_itemData.m_shared.m_name == helm.m_shared.m_name || d.m_itemData.m_shared.m_name == chest.m_shared.m_name))
				return Vector3.Distance(d.transform.position, p.transform.position) < 6f;
			return false;
		}
	}

	private sealed class MeleeCheck
	{
		public int bad;
		public Player p;
		public Vector3 fwd;

		internal void Check(bool ok, string t)
		{
			if (!ok)
				bad++;
			Line("  " + t + (ok ? "" : "  ! FAIL"));
		}

		/// <summary>Waits out any running attack, stands just outside the mob's radius facing it, and swings.</summary>
		internal IEnumerator SwingAt(Character mob)
		{
			// Waits out a running attack in 0.1 s steps, for at most 2 s.
			for (float t = 0f; t < 2f && p.InAttack(); t += 0.1f)
				yield return W(0.1f);

			if (mob != null)
			{
				Vector3 dir = mob.transform.position - p.transform.position;
				dir.y = 0f;
				if (dir.sqrMagnitude < 0.01f)
					dir = fwd;
				dir.Normalize();

				// Stands radius plus 1 m back from the mob along the flat direction, snapping to
				// solid ground height when one is found.
				Vector3 stand = mob.transform.position - dir * (mob.GetRadius() + 1f);
				if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(stand, out float height, 1000))
					stand.y = height;

				p.transform.position = stand;
				// Moves both the transform and the rigidbody and clears velocity so physics does
				// not carry the player off the chosen spot.
				p.m_body.position = stand;
				p.m_body.linearVelocity = Vector3.zero;
				p.SetLookDir(dir, 0f);
				p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(dir);
			}

			// One frame passes after the move, and stamina is topped up so the swing is not
			// refused for lack of it.
			yield return null;
			p.AddStamina(999f);
			p.StartAttack(null, false);
			yield return W(1f);
		}

		/// <summary>True when no living creature stands within 7 m of the spot or of the player.</summary>
		internal bool AreaClear(Vector3 at)
		{
			foreach (Character c in Character.GetAllCharacters())
			{
				// 49 is 7 m squared. The player, dead characters and other players are ignored.
				if (c != null && c != p && !c.IsDead() && !c.IsPlayer() &&
					((c.transform.position - at).sqrMagnitude < 49f || (c.transform.position - p.transform.position).sqrMagnitude < 49f))
					return false;
			}
			return true;
		}
	}

	private sealed class BallistaCheck
	{
		public Player p;
		public Vector3 fwd;
		public int view;
		public Character minion;

		/// <summary>Builds a ballista facing away from a held target and counts how often it fires within 14 seconds.</summary>
		internal IEnumerator Fire(string crossbow, string boltId, int want)
		{
			Clear(p);
			yield return W(0.2f);

			ItemDrop.ItemData weapon = GiveRaw(p, crossbow);
			if (weapon == null)
			{
				Ac(false, crossbow + ": no such item");
				yield break;
			}

			OnHotbar(p, weapon);
			// Adds 100 bolts and equips them as ammunition.
			ItemDrop.ItemData bolts = p.GetInventory().AddItem(boltId, 100, 1, 0, 0L, "", false, false);
			if (bolts != null)
				p.EquipItem(bolts, true);

			Line(string.Format("  {0}: ammo type {1}, bolts {2} of type {3}, reload {4:0.##}, speed {5:0}",
				crossbow, weapon.m_shared.m_ammoType, boltId, bolts?.m_shared?.m_ammoType,
				weapon.m_shared.m_attack.m_reloadTime, weapon.m_shared.m_attack.m_projectileVel));

			Vector3 at = Ground(p.transform.position + fwd * 3f);
			// The ballista stands 3 m ahead and faces -fwd, away from the target spawned 10 m
			// further along fwd.
			p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(-fwd), false, false);
			// Picks the latest listed ballista within about 1.41 m (squared 2) of the placement
			// point.
			BallistaPiece ballista = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 2f);
			if (ballista == null)
			{
				Ac(false, crossbow + ": no ballista set up");
				yield break;
			}

			Vector3 spot = Ground(at + fwd * 10f);
			Character mob = Mob(p, "Greyling", spot);
			if (mob == null)
			{
				Ac(false, "no target");
				yield break;
			}

			// AI off, huge health, zero speeds and a SiegeHold keep the target alive and in place
			// for the whole count.
			MonsterAI ai = mob.GetComponent<MonsterAI>();
			if (ai != null)
				ai.enabled = false;
			mob.SetMaxHealth(100000f);
			mob.SetHealth(100000f);
			mob.m_speed = mob.m_runSpeed = mob.m_walkSpeed = 0f;

			SiegeHold hold = mob.gameObject.AddComponent<SiegeHold>();
			hold.At = mob.transform.position;

			// Lift the target until the turret's eye has a clear line to it.
			for (int i = 0; i < 12 && Physics.Linecast(ballista.Turret.m_eye.transform.position, mob.GetCenterPoint(), view, QueryTriggerInteraction.Ignore); i++)
			{
				hold.At += Vector3.up * 0.25f;
				mob.transform.position = hold.At;
				if (mob.m_body != null)
					mob.m_body.position = hold.At;
				Physics.SyncTransforms();
			}

			float t0 = Time.time;
			float firstAt = -1f;
			int shots = 0;

			// Polls every 0.1 s for 14 s, or until the ballista is destroyed. firstAt stays -1 if
			// it never fires.
			while (ballista != null && Time.time - t0 < 14f)
			{
				if (firstAt < 0f && ballista.ShotsFired > 0)
					firstAt = Time.time - t0;
				shots = ballista.ShotsFired;
				yield return W(0.1f);
			}

			float stood = Time.time - t0;

			// Passes when the count reaches want. Both the ballista and the target are then
			// removed so later tests start clear.
			Ac(shots >= want, string.Format("{0}: built facing away it fired {1} times (at least {2}), first after {3:0.0} s, stood {4:0.0} s, last refusal {5}, state {6}, arc {7:0}",
				crossbow, shots, want, firstAt, stood,
				ballista != null ? ballista.LastRefusal : "-",
				ballista != null ? ballista.CurrentState.ToString() : "fallen",
				Ballista.PiecePrefab.GetComponent<Turret>().m_horizontalAngle));

			if (ballista != null)
				ZNetScene.instance.Destroy(ballista.gameObject);
			if (mob != null)
				ZNetScene.instance.Destroy(mob.gameObject);

			yield return W(0.5f);
		}

		internal Character SpawnDeer()
		{
			// Spawns a deer 5 m ahead with its AI disabled. It returns null if the spawn fails.
			Character deer = Mob(p, "Deer", Ground(p.transform.position + fwd * 5f));
			BaseAI ai = deer != null ? deer.GetComponent<BaseAI>() : null;
			if (ai != null)
				ai.enabled = false;
			return deer;
		}

		internal void Kill(Character d)
		{
			HitData hit = new HitData
			{
				m_point = d.GetCenterPoint(),
				m_dir = fwd
			};
			// 100000 slash damage, with the minion set as attacker so the hit is attributed to it.
			hit.m_damage.m_slash = 100000f;
			hit.SetAttacker(minion);
			d.Damage(hit);
		}
	}

	private sealed partial class SwingReach
	{
		public float reach;
	}
}
