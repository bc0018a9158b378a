/*
 * Helper classes for the self-test steps. Each one holds state that a step fills in before it
 * acts, such as counter baselines, health snapshots, spawned enemies or saved node data, and then
 * answers questions by comparing the live game against that state. All fields are public and are
 * assigned by the caller after construction, and most methods use them without null checks. The
 * classes that have a bad field count failures in Check, which also writes every result through
 * Line. The IEnumerator methods advance one frame per yield and must be run as Unity coroutines.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using PassiveTree.Gear;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		private sealed class RunStep { public RunLeg leg; }
		private sealed class RunLeg { public RunHall hall; }
		private sealed class RunHall { public PassiveTree.Encounters.Halls.HallsRun run; }
		private sealed class CheckpointCheck
		{
			/// <summary>
			/// Index of the checkpoint within step's hall run. Both methods below pass when the
			/// local player is less than 3 units from it, measured with Flat.
			/// </summary>
			public int cp;
			public SelfTest.RunStep step;
			public CheckpointCheck()
			{
			}
			internal bool AtCheckpoint() { return PassiveTree.Encounters.Halls.HallsRooms.Flat(Player.m_localPlayer.transform.position, step.leg.hall.run.CheckpointWorld(cp)) < 3f; }
			internal bool BackAtCheckpoint() { return PassiveTree.Encounters.Halls.HallsRooms.Flat(Player.m_localPlayer.transform.position, step.leg.hall.run.CheckpointWorld(cp)) < 3f; }
		}
		private sealed class SiteCount
		{
			/// <summary>
			/// Entrance sites being counted. biome and at feed IsOpen and DistanceTo, and zs
			/// answers whether a zone has been generated.
			/// </summary>
			public List<PassiveTree.Encounters.Halls.HallsGate.EntranceSite> sites;
			public ZoneSystem zs;
			public Heightmap.Biome biome;
			public Vector3 at;
			public SiteCount()
			{
			}
			internal int PinnedIn(Heightmap.Biome b)
			{
				// Only sites whose Key has a pin count, and the pin data returned through out is
				// discarded.
				return sites.Count(s => s.Biome == b && PassiveTree.Encounters.Pins.Has(s.Key, out _));
			}
			internal int Pinned()
			{
				return sites.Count(s => PassiveTree.Encounters.Pins.Has(s.Key, out _));
			}
			internal int OpenIn(Heightmap.Biome b)
			{
				// A site counts as open when it is Exact or its zone has not been generated yet.
				// An inexact site in a generated zone is never counted.
				return sites.Count(s => s.Biome == b && (s.Exact || !zs.IsZoneGenerated(ZoneSystem.GetZone(s.Pos))));
			}
			internal bool IsOpen(PassiveTree.Encounters.Halls.HallsGate.EntranceSite s)
			{
				// Applies the same open rule as OpenIn, but against the stored biome field, so it
				// can serve as a per-site predicate.
				return s.Biome == biome && (s.Exact || !zs.IsZoneGenerated(ZoneSystem.GetZone(s.Pos)));
			}
			internal float DistanceTo(PassiveTree.Encounters.Halls.HallsGate.EntranceSite s)
			{
				// DistanceXZ ignores height, so a site directly below the player reads as 0.
				return Utils.DistanceXZ(s.Pos, at);
			}
		}
		private sealed class MapMemory
		{
			public Minimap mm;
			/// <summary>
			/// Minimap pixel indexes that Forget has cleared, in the order they were cleared.
			/// </summary>
			public List<int> forgot;
			public PassiveTree.Encounters.HallMaps.HallMapRun run;
			public MapMemory()
			{
			}
			/// <summary>
			/// Walks a square of (2r+1) by (2r+1) minimap pixels centred on the pixel under at. For
			/// example, r = 2 covers 25 pixels. Pixels outside the texture are skipped.
			/// </summary>
			internal void Forget(Vector3 at, int r)
			{
				int  a, b;
				mm.WorldToPixel(at, out a, out b);
				var t = mm.m_textureSize;
				for (var y = b - r; y <= b + r; y++)
					for (var x = a - r; x <= a + r; x++)
					{
						if (x < 0 || y < 0 || x >= t || y >= t) { continue; }
						// Row-major index into the explored array. With a texture size of 256, x =
						// 10 and y = 3 give 3 * 256 + 10 = 778.
						int i = y * t + x;
						// Only pixels that were explored are cleared and recorded, so forgot lists
						// exactly the pixels this method changed.
						if (!mm.m_explored[i]) { continue; }
						mm.m_explored[i] = false; forgot.Add(i);
					}
			}
			/// <summary>
			/// Counts explored pixels in the same square Forget uses, so the result lies between 0
			/// and (2r+1) squared. With r = 0 it tests a single pixel.
			/// </summary>
			internal int Explored(Vector3 at, int r)
			{
				int  a, b;
				mm.WorldToPixel(at, out a, out b);
				var t = mm.m_textureSize;
				int  n = 0;
				for (var y = b - r; y <= b + r; y++)
					for (var x = a - r; x <= a + r; x++)
						if (x >= 0 && y >= 0 && x < t && y < t && mm.m_explored[y * t + x]) { n++; }
				return n;
			}
			internal int SavedPins()
			{
				int n = 0;
				// Null pin entries are skipped, and only pins marked m_save are counted.
				foreach (var v in mm.m_pins) { if (v != null && v.m_save) { n++; } }
				return n;
			}
			internal void Keep(PassiveTree.Encounters.HallMaps.HallMapRun x)
			{
				run = x;
			}
		}
		private sealed class PileBox
		{
			public Bounds box;
			public PileBox()
			{
			}
			/// <summary>
			/// Both methods apply the same test: the destructible is non-null, its position is
			/// inside box (edges included), and its prefab name matches the given name.
			/// </summary>
			internal bool InBox(Destructible d) { return d != null && box.Contains(d.transform.position) && Utils.GetPrefabName(d.gameObject) == "elaking_trashpile"; }
			internal bool StillInBox(Destructible d) { return d != null && box.Contains(d.transform.position) && Utils.GetPrefabName(d.gameObject) == "elaking_trashpile"; }
		}
		private sealed class PileMatch
		{
			public List<Destructible> after;
			public PileMatch()
			{
			}
			/// <summary>
			/// A squared distance below 0.01 means within 0.1 units of v. The after list and its
			/// entries must be non-null.
			/// </summary>
			internal bool StandsAt(Vector3 v) { return after.Exists(d => (d.transform.position - v).sqrMagnitude < 0.01f); }
		}
		private sealed class FoeArena
		{
			public Player p;
			/// <summary>
			/// Enemies spawned through Foe, kept so ClearFoes can remove them.
			/// </summary>
			public List<Character> foes;
			public FoeArena()
			{
			}
			internal Character Foe(Vector3 fwd, float ahead, float side = 0f)
			{
				// Cross(up, fwd) is the horizontal right-hand side of fwd. For fwd = (0,0,1) it
				// gives (1,0,0), so a positive side places the enemy to the right.
				var sd = Vector3.Cross(Vector3.up, fwd);
				// The offset becomes a direction plus a length. With ahead 3 and side 4 on a unit
				// horizontal fwd, the enemy goes 5 units away along 0.6 forward and 0.8 right.
				var f  = ArFoe(p, (fwd * ahead + sd * side).normalized, Mathf.Sqrt(ahead * ahead + side * side));
				// Only successful spawns are tracked, so ClearFoes never destroys a null.
				if (f != null) { foes.Add(f); }
				return f;
			}
			internal void ClearFoes() {
				// Entries already destroyed are skipped. The list is emptied afterwards, so a
				// second call does nothing.
				foreach (var f in foes) { if (f != null) { ZNetScene.instance.Destroy(f.gameObject); } }
				foes.Clear();
			}
			internal void Face(Vector3 dir)
			{
				// Body rotation, look direction, yaw and pitch are all set together so the player
				// ends up facing dir and looking level. dir must be non-zero.
				p.transform.rotation = Quaternion.LookRotation(dir);
				p.SetLookDir(dir, 0f);
				p.m_lookYaw   = Quaternion.LookRotation(dir);
				p.m_lookPitch = 0f;
			}
			/// <summary>
			/// Height is removed before normalising. If the transform points straight up or down,
			/// the result is the zero vector.
			/// </summary>
			internal Vector3 Forward() { var f = p.transform.forward; f.y = 0f; return f.normalized; }
			internal float DistanceTo(CreatedTarget c) { return Vector3.Distance(c.transform.position, p.transform.position); }
		}
		private sealed class SkillChecks
		{
			/// <summary>
			/// Per-enemy health before the first cast. It shares indexes with the enemy list that
			/// LostFirst is given, and hr does the same for the second cast.
			/// </summary>
			public float[] hf;
			public int r0;
			public int x0;
			public int sl0;
			public Vector3 home;
			public Vector3 fwd;
			public int pl0;
			public float[] hr;
			public int ro0;
			public Character doomed;
			public Character far;
			public int e0;
			public int li0;
			public SkillChecks()
			{
			}
			/// <summary>
			/// Health lost since the snapshot, with no decimals. Going from 250 to 180 gives "70".
			/// </summary>
			internal string LostFirst(Character f, int i) { return (hf[i] - f.GetHealth()).ToString("0"); }
			/// <summary>
			/// Passes if either the refund counter or the execution counter rose past its baseline.
			/// </summary>
			internal bool Refunded() { return PassiveTree.Gems.FinalPalm.Refunds > r0 || HitVerdicts.Executions > x0; }
			/// <summary>
			/// Requires that the last raise count reached Count() and that a slam happened after
			/// sl0 was taken.
			/// </summary>
			internal bool Slammed() { return PassiveTree.Gems.ShieldWallSkill.LastRaised >= PassiveTree.Gems.ShieldWallSkill.Count() && PassiveTree.Gems.ShieldWallSkill.Slams > sl0; }
			/// <summary>
			/// Distance from the spot 3 units ahead of home along fwd.
			/// </summary>
			internal float DistanceFromSpot(CreatedTarget c) { return Vector3.Distance(c.transform.position, home + fwd * 3f); }
			/// <summary>
			/// Needs at least three pulses beyond the baseline. For example, pl0 = 4 needs 7 or
			/// more.
			/// </summary>
			internal bool Pulsed() { return PassiveTree.Gems.ResonatingShield.Pulses >= pl0 + 3; }
			internal string LostSecond(Character f, int i) { return (hr[i] - f.GetHealth()).ToString("0"); }
			internal bool Roared() { return PassiveTree.Gems.InfernalCry.Roars > ro0; }
			internal bool IsBystander(Character f) { return f != doomed && f != far; }
			internal bool Exploded() { return PassiveTree.Gems.InfernalCry.Explosions > e0; }
			/// <summary>
			/// Like IsBystander, but also rejects enemies that are null or already destroyed.
			/// </summary>
			internal bool IsLiveBystander(Character f) { return f != null && f != doomed && f != far; }
			/// <summary>
			/// Passes when a new line of spikes appeared and LastSpikes is not below Count().
			/// </summary>
			internal bool SpikedLine() { return PassiveTree.Gems.RockSpikes.Lines > li0 && !(PassiveTree.Gems.RockSpikes.LastSpikes < PassiveTree.Gems.RockSpikes.Count()); }
		}
		private sealed class BurstCheck
		{
			/// <summary>
			/// Burst counter read before the action. Burst passes once the counter has risen above
			/// it.
			/// </summary>
			public int bu0;
			public BurstCheck()
			{
			}
			internal bool Burst() { return PassiveTree.Gems.ShieldWallSkill.Bursts > bu0; }
		}
		private sealed class ShatterCheck
		{
			/// <summary>
			/// Shatter counter read before the action. Shattered passes once the counter has risen
			/// above it.
			/// </summary>
			public int s0;
			public ShatterCheck()
			{
			}
			internal bool Shattered() { return PassiveTree.Gems.RockSpikes.Shatters > s0; }
		}
		private sealed class RestCheck
		{
			public SEMan sem;
			public Player p;
			public RestCheck()
			{
			}
			internal bool Resting() { return sem.HaveStatusEffect(SEMan.s_statusEffectResting); }
			/// <summary>
			/// Every frame, reports a fire at the player's own position and restarts the sit emote.
			/// It keeps doing this until the summed frame times reach seconds, so seconds &lt;= 0
			/// runs no frames.
			/// </summary>
			internal System.Collections.IEnumerator SitByFire(float seconds) {
				var t = 0f;
				while (t < seconds) {
					p.OnNearFire(p.transform.position);
					p.StartEmote("sit", false);
					yield return null;
					t += Time.deltaTime;
				}
			}
		}
		private sealed class SensedRestCheck
		{
			public SEMan sem;
			public Player p;
			public SensedRestCheck()
			{
			}
			internal bool Resting() { return sem.HaveStatusEffect(SEMan.s_statusEffectResting); }
			internal System.Collections.IEnumerator SitByFire(float seconds, bool sensed) {
				var t = 0f;
				while (t < seconds) {
					p.OnNearFire(p.transform.position);
					p.StartEmote("sit", false);
					// When sensed is true, the value sensedFor gives for this player is reset to 0
					// on every frame of the sit.
					if (sensed) { sensedFor(p) = 0f; }
					yield return null;
					t += Time.deltaTime;
				}
			}
		}
		private sealed class BarLayout
		{
			/// <summary>
			/// Number of failed checks. Check adds to it and writes each line with a FAIL mark.
			/// </summary>
			public int bad;
			public Player p;
			public Quaternion look;
			public Vector3 fwd;
			public List<Character> made;
			public Vector3[] corners;
			public RarityMods.Mod[] sets;
			public int[] starsOf;
			public System.Func<Image, Rect> toRect;
			public BarLayout()
			{
			}
			internal void Check(bool ok, string s)
			{
				if (!ok) { bad++; }
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}
			/// <summary>
			/// Re-applies the stored facing with a slight downward look of 0.05. It also sets each
			/// spawned enemy's bar hover timer to 0 so the bars stay on screen.
			/// </summary>
			internal void Hold()
			{
				p.transform.rotation = look;
				p.SetLookDir(fwd + Vector3.down * 0.05f, 0f);
				foreach (var c in made)
					if (c != null && EnemyHud.instance.m_huds.TryGetValue(c, out var h) && h != null) { h.m_hoverTimer = 0f; }
			}
			internal System.Collections.IEnumerator HoldFor() {
				// Uses real time, not game time, so the hold lasts one real second even when time
				// scale changes.
				var until = Time.realtimeSinceStartup + 1;
				while (Time.realtimeSinceStartup < until) {
					Hold();
					yield return null;
				}
			}
			/// <summary>
			/// Holds the view for ArenaBumpsMax real seconds, captures the screen to
			/// ntBase-name.png, then holds just as long again. Unity writes the capture at the end
			/// of the frame, so the layout is kept in place past that point.
			/// </summary>
			internal System.Collections.IEnumerator Shoot(string name) {
				var until = Time.realtimeSinceStartup + ArenaBumpsMax;
				while (Time.realtimeSinceStartup < until) {
					Hold();
					yield return null;
				}
				ScreenCapture.CaptureScreenshot(ntBase + "-" + name + ".png");
				until = Time.realtimeSinceStartup + ArenaBumpsMax;
				while (Time.realtimeSinceStartup < until) {
					Hold();
					yield return null;
				}
			}
			/// <summary>
			/// corners must have at least four entries. GetWorldCorners fills them bottom-left,
			/// top-left, top-right, bottom-right, so entries 0 and 2 give the minimum and maximum
			/// corners.
			/// </summary>
			internal Rect RectOf(RectTransform rt)
			{
				rt.GetWorldCorners(corners);
				return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
			}
			internal void Measure(string what)
			{
				for (var i = 0; i < made.Count; i++)
				{
					var c = made[i];
					// An enemy with no bar or no bar GUI counts as a failure, and measuring moves
					// on to the next enemy.
					if (c == null || !EnemyHud.instance.m_huds.TryGetValue(c, out var h) || h?.m_gui == null) { Check(false, what + " #" + i + ": no bar"); continue; }
					var g = h.m_gui;
					if (!RarityHud.Widths(g, out var bw, out var gw))
					{
						// When Widths fails, only enemy #0 can pass, and only if its row text is
						// empty.
						Check(i == 0 && RarityHud.RowText(g) == "", what + " #" + i + ": " + (i == 0 ? "no row, the game's bar untouched" : "the bar was not measured"));
						continue;
					}
					var discs = RarityHud.DiscsOf(g);
					var star  = RarityHud.StarDotOf(g);
					// Keeps discs whose sprite name is in Families, turns them into world rects
					// and sorts them left to right. ImageRect is cached into toRect on first use.
					var on    = discs.Where(d => RarityMods.Families.Contains(d.sprite?.name ?? "")).Select(toRect ?? (toRect = ImageRect)).OrderBy(r => r.xMin).ToArray();
					var hp    = (RectTransform)h.m_healthSlow.transform;
					var bar   = new BarSpan { bar = RectOf(hp) };
					var apart = true;
					// Icons may touch or overlap by up to 0.5. If one ends at 100, the next may
					// start at 99.6 but not at 99.4.
					for (var j = 1; j < on.Length; j++) { if (on[j].xMin < on[j - 1].xMax - 0.5f) { apart = false; } }
					if (star != null && star.gameObject.activeInHierarchy && on.Length > 0)
					{
						var times  = RectOf((RectTransform)star.transform.parent.Find("Times"));
						var leftAt = RectOf(star.rectTransform).xMax;
						var tx     = star.transform.parent.Find("Times").GetComponent<TextMeshProUGUI>();
						// The first icon must begin past both the star and the Times text. The
						// text's preferred width is converted to world units with the bar's lossy
						// scale.
						if (tx != null) { leftAt = Mathf.Max(leftAt, times.xMin + tx.preferredWidth * g.transform.lossyScale.x); }
						if (on[0].xMin < leftAt - 0.5f) { apart = false; }
					}
					var inside = on.All(bar.Holds);
					// Converts the first icon's world width back to local units. It passes within
					// 0.6 of IconBase * IconScale, clamped to 6..64; for example, 16 * 1.5 wants
					// 24.
					var icon   = on.Length > 0 ? on[0].width / g.transform.lossyScale.x : 0f;
					var want   = Mathf.Clamp(RarityHud.IconBase * RarityHud.IconScale, 6f, 64f);
					var same   = on.Length == 0 || Mathf.Abs(icon - want) < 0.6f;
					// The game's own bar width gw may exceed the measured bw by at most 0.5.
					Check(apart && inside && same && bw >= gw - 0.5f, $"{what} #{i} ({on.Length} icons, {starsOf[i]} stars): bar {bw:0} (game's {gw:0}), icon {icon:0.0} (want {want:0.0}), apart {apart}, inside {inside}");
				}
			}
			internal Rect ImageRect(Image d) { return RectOf(d.rectTransform); }
		}
		private sealed class BarSpan
		{
			public Rect bar;
			public BarSpan()
			{
			}
			/// <summary>
			/// Allows an icon to stick out up to 1 unit past either end of the bar.
			/// </summary>
			internal bool Holds(Rect r) { return r.xMin >= bar.xMin - 1f && r.xMax <= bar.xMax + 1f; }
		}
		private sealed class TreeChecks
		{
			public Progress pr;
			public string own;
			public Player p;
			public List<Character> made;
			public System.Func<Node, List<string>> routeOf;
			public System.Func<Node, bool> unallocatedNotable;
			public System.Func<Node, bool> allocatedNotable;
			public TreeChecks()
			{
			}
			internal bool GateAllowed(string g)
			{
				return pr.GateAllowedOwn(g);
			}
			/// <summary>
			/// Route from own to the given node, as RouteTo returns it.
			/// </summary>
			internal List<string> RouteOf(Node s) { return PathBetween(own, s.Id); }
			internal bool IsUnallocatedNotable(Node n) { return n.Size == NodeSize.Notable && !pr.IsAllocated(n.Id); }
			internal bool IsAllocatedNotable(Node n) { return n.Size == NodeSize.Notable && pr.IsAllocated(n.Id); }
			internal float MoveSpeed() { return pr.Stats.Get(Stat.MoveSpeedPct); }
			internal float AttackSpeed() { return pr.Stats.Get(Stat.AttackSpeedPct); }
			internal float Armor() { return pr.Stats.Get(Stat.ArmorPct); }
			internal System.Collections.IEnumerator SpawnAndKill(int level, ItemRarity tier, RarityMods.Mod mods) {
				// Spawns 6 units in front of the player and ends the coroutine early if no
				// creature was made.
				var c = RaMob("Greydwarf", p.transform.position + Fw(p) * 6f, 30f);
				if (c == null) { yield break; }
				made.Add(c);
				yield return W(0.5f);
				// Level, tier and mods are applied at 0.5 seconds and again at 1.1 seconds after
				// spawn.
				c.SetLevel(level);CreatureRarity.Set(c, tier);RarityMods.Set(c, mods);
				yield return W(0.6f);
				c.SetLevel(level);CreatureRarity.Set(c, tier);RarityMods.Set(c, mods);
				yield return W(ArenaBumpsMax);
				Line($"    spawned {c.m_name}: stars {CreatureStars.Of(c)}, tier {CreatureRarity.Of(c)}, mods [{RarityMods.Names(RarityMods.On(c))}]");
				// Lands up to 30 hits of 100000 damage, 0.1 seconds apart, and stops once the
				// creature is dead, destroyed or at zero health.
				for (var i = 0; i < 30 && c != null && !c.IsDead() && c.GetHealth() > 0f; i++)
				{
					var hit2 = new HitData { m_point = c.GetCenterPoint(), m_dir = Fw(p), m_skill = Skills.SkillType.Swords, m_hitType = HitData.HitType.PlayerHit };
					hit2.m_damage.m_damage = 100000f;
					hit2.SetAttacker(p);
					c.Damage(hit2);
					yield return W(0.1f);
				}
				yield return W(0.8f);
			}
		}
		private sealed class SocketChecks
		{
			public int bad;
			public Player p;
			public float radius;
			/// <summary>
			/// Name, icon and mods of each node id as they were saved. IsRestored compares against
			/// these values.
			/// </summary>
			public Dictionary<string, (string, string, Mod[])> original;
			public Dictionary<string, Sprite> icons;
			public SocketChecks()
			{
			}
			internal void Check(bool ok, string s)
			{
				if (!ok) { bad++; }
				Line("  " + s + (ok ? "" : " ! FAIL"));
			}
			internal bool IsEmptySocket(Node n) { return n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) == null; }
			/// <summary>
			/// Counts small and notable nodes strictly inside radius, using squared distances. The
			/// node s itself counts when it is small or notable.
			/// </summary>
			internal int NodesAround(Node s) { return Tree.Nodes.Values.Count(n => (n.Pos - s.Pos).sqrMagnitude < radius * radius && (n.Size == NodeSize.Small || n.Size == NodeSize.Notable)); }
			internal bool IsRestored(string id) {
				// Throws if id is missing from original or from Tree.Nodes. Mods must match in the
				// same order.
				return FallenRunes.SourceOf(id) == null && Tree.Nodes[id].Name == original[id].Item1 && Tree.Nodes[id].Icon == original[id].Item2 && Tree.Nodes[id].Mods.SequenceEqual(original[id].Item3);
			}
		}
		private sealed class IconCheck
		{
			public Dictionary<string, Sprite> now;
			public SelfTest.SocketChecks sockets;
			public IconCheck()
			{
			}
			/// <summary>
			/// Compares the sprite references. It is false when id has no entry in now, and it
			/// throws when sockets.icons lacks id.
			/// </summary>
			internal bool SameIcon(string id) { return now.TryGetValue(id, out var i) && i == sockets.icons[id]; }
		}
		private sealed class DemisterChecks
		{
			public int bad;
			public Player p;
			public ZoneSystem zs;
			public Inventory inv;
			public DemisterChecks()
			{
			}
			internal void Check(bool ok, string s)
			{
				if (!ok) { bad++; }
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}
			internal string Equipped(Slot sl) { return State.Prefab(EquipRows.At(p, sl)); }
			internal bool HasKey(GlobalKeys k) { return zs.GetGlobalKey(k); }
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
			/// Sums stack sizes, while Stacks counts cells. One stack of 3 gives 3 and 1; two
			/// stacks of 1 give 2 and 2.
			/// </summary>
			internal int Carried() { return inv.GetAllItems().Where(i => State.Prefab(i) == "Demister").Sum(i => i.m_stack); }
			internal int Stacks() { return inv.m_inventory.Count(i => State.Prefab(i) == "Demister"); }
			/// <summary>
			/// Scans every ItemDrop in the scene and counts those whose drop prefab is named
			/// Demister and that lie within GbClear of the player.
			/// </summary>
			internal int Dropped() { return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "Demister" && Vector3.Distance(d.transform.position, p.transform.position) < GbClear); }
		}
		private sealed class FoodMatch
		{
			public string food;
			public System.Func<ItemDrop.ItemData, bool> foodFilter;
			public FoodMatch()
			{
			}
			internal bool IsFood(ItemDrop.ItemData i) { return State.Prefab(i) == food; }
			internal bool IsFoodAgain(ItemDrop.ItemData i) { return State.Prefab(i) == food; }
		}
		private sealed class NewTombs
		{
			public List<TombStone> olds;
			public NewTombs()
			{
			}
			/// <summary>
			/// Matches by reference against the tombstones listed in olds.
			/// </summary>
			internal bool IsNew(TombStone t) { return !olds.Contains(t); }
		}
		private sealed class RingChecks
		{
			public int bad;
			public Player p;
			public ZoneSystem zs;
			public Inventory inv;
			public string ringId;
			public System.Func<ItemDrop.ItemData, bool> ringOrArrow;
			public System.Func<ItemDrop.ItemData, bool> ring;
			public System.Func<ItemDrop.ItemData, bool> theRing;
			public RingChecks()
			{
			}
			internal void Check(bool ok, string s)
			{
				if (!ok) { bad++; }
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}
			internal string Equipped(Slot sl) { return State.Prefab(EquipRows.At(p, sl)); }
			internal int DroppedNear(string prefab) { return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == prefab && Vector3.Distance(d.transform.position, p.transform.position) < GbClear); }
			internal bool HasKey(GlobalKeys k) { return zs.GetGlobalKey(k); }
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
			/// Moves the item to the first empty cell, scanning row by row and left to right,
			/// within the rows EquipRows.Visible reports. It does nothing if the item is absent or
			/// no cell is free.
			/// </summary>
			internal void MoveToVisible(ItemDrop.ItemData it) {
				if (it == null || !inv.ContainsItem(it)) { return; }
				for (var r = 0; r < EquipRows.Visible(inv); r++)
					for (var c = 0; c < inv.GetWidth(); c++)
						if (inv.GetItemAt(c, r) == null)
						{
							it.m_gridPos = new Vector2i(c, r);
							inv.Changed(false, false);
							return;
						}
			}
			internal bool IsRingOrArrow(ItemDrop.ItemData x) { return State.Prefab(x) == ringId || State.Prefab(x) == "ArrowWood"; }
			internal bool IsRing(ItemDrop.ItemData x) { return State.Prefab(x) == ringId; }
			/// <summary>
			/// Describes where the ring is as its grid position, adding "(its cell)" when it sits
			/// in Ring0's cell and "equipped" when worn. It returns "nowhere" if the ring is not
			/// carried.
			/// </summary>
			internal string WhereRing() { var i = inv.GetAllItems().FirstOrDefault(theRing ?? (theRing = IsTheRing)); return i != null ? $"{i.m_gridPos}{(i.m_gridPos == EquipRows.Pos(inv, Slot.Ring0) ? " (its cell)" : "")}{(i.m_equipped ? " equipped" : "")}" : "nowhere"; }
			internal bool IsTheRing(ItemDrop.ItemData x) { return State.Prefab(x) == ringId; }
		}
		private sealed partial class BeltChecks
		{
			/// <summary>
			/// Failure count. Check adds to it and writes each result line with a FAIL mark when
			/// the check fails.
			/// </summary>
			public int bad;
			public ZoneSystem zs;
			public List<(Slot, string)> plan;
			public string beltId;
			public System.Func<Slot, bool> slotFilter;
			public System.Func<Slot, bool> otherSlotFilter;
			public BeltChecks()
			{
			}
			internal void Check(bool ok, string s)
			{
				if (!ok) { bad++; }
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}
			internal bool HasKey(GlobalKeys k) { return zs.GetGlobalKey(k); }
			/// <summary>
			/// Sets the world-wide key k when on is true and removes it otherwise.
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
		}
	}
}
