/*
 * Self-test helpers that query game state, build test fixtures and report results as indented
 * lines through Line. Counters read the local player's inventory and count either stack sizes or
 * entries, while world probes scan live objects for drops, tombstones and feasts near a spot.
 * Fixture builders spawn creatures with their AI switched off, create wanderer records, ground
 * patches, attack clones and feasts, and record some of them in a.made. Coroutines for respawn and
 * tombstone looting yield W pauses between game requests. Several small reporters add one to a.bad
 * when a check fails and mark that line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Extensions;
using BepInEx;
using PassiveTree.UI;
using PassiveTree.Loot;

namespace PassiveTree {
    public static partial class SelfTest {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct oq { public int bad; }
        private struct pb { public int bad; }
        private struct pi { public int bad; }
        private struct po { public int bad; }
        private struct qa { public int bad; }
        private struct qg { public int bad; public Character c; }
        private struct um { public int bad; }
        private struct qx { public Vector3 fwd; }
        private struct qy { public int solids; }
        private struct rh { public GameObject seedName; }
        private struct rj { public Inventory inv; public string seed; }
        private struct rm { public Player p; public Vector3 fw; }
        private struct rn { public int bad; public Player p; public int impact; public WeaponProfile staff; public List<Attack> made; }
        private struct si { public int bad; public ObjectDB db; }
        private struct th { public Piece portal; public Inventory inv; }
        private struct ti { public Player p; public Inventory inv; }
        private struct tl { public Piece feastPiece; }
        private struct uk { public List<(Implicits.Def, int, int, int, bool)> rows; }
        private sealed class ul {
            public string id;
            internal bool yef((Implicits.Def, int, int, int, bool) r) => r.Item1.Id == id;
        }
        private sealed partial class ih {
#if !PT_TEST_HOOKS
            public static readonly ih lrs = new ih();
#endif
            public static Func<(Implicits.Def, int, int, int, bool), float> orj;
            // A row's rolled value.
            internal float uoj((Implicits.Def, int, int, int, bool) r) => r.Item4;
        }
        /// <summary>
        /// Adds up stack sizes, not entries, of the items whose hall key tier equals tier, so two
        /// stacks of 3 tier-2 keys give 6 for tier 2.
        /// </summary>
        internal static int HallKeyCount(int tier) => ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems()
            .Where(i => Encounters.Halls.HallsKeys.TierOf(i) == tier).Sum(i => i.m_stack);

        /// <summary>
        /// Looks up the biome of the sector containing the point and returns its name.
        /// </summary>
        internal static string ixq(Vector3 at) => WorldGenerator.instance.GetBiomeSector(at, false).GetName(false);

        internal static void ixr() {
            // God mode is turned off before the hit so the 1e7 damage is not blocked, and one hit
            // that large is meant to kill at once.
            LetDie = true;
            Player p = Player.m_localPlayer;
            p.SetGodMode(false);
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e7f }, m_point = p.transform.position });
        }

        private static void ixs(bool ok, string s, ref oq a) {
            // A failed check adds one to a.bad and gets "  ! FAIL" appended; a passing line prints
            // indented with nothing added.
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Null when there is no current progress, because of the ?. lookup.
        /// </summary>
        internal static StatSet ixt() => Progress.Current?.Stats;

        private static void ixu(bool ok, string s, ref pb a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        // Open cells of a hall map that are neither the entry nor the boss cell.
        internal static int ixv(Encounters.HallMaps.HallMap m) {
            // Scans every cell; for example, a fully open 3 by 3 map with one entry and one boss
            // cell gives 7.
            int n = 0;
            for (int y = 0; y < m.H; y++)
                for (int x = 0; x < m.W; x++)
                    if (m.Open(x, y) && !m.IsEntry(x, y) && !m.IsBoss(x, y)) n++;
            return n;
        }

        private static void ixw(bool ok, string s, ref pi a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        // Shortest node path from `from` to `to` that never enters a gate other than `from` itself.
        // Returns the node path, empty if unreachable.
        internal static List<string> ixx(string from, string to) {
            // prev is both the visited set and the parent links; from maps to null, which stops
            // the walk back later.
            Dictionary<string, string> prev = new Dictionary<string, string> { [from] = null };
            Queue<string> q = new Queue<string>();
            q.Enqueue(from);
            while (q.Count > 0) {
                string n = q.Dequeue();
                // Breadth-first order means the first time to is dequeued it was reached by the
                // fewest edges, so the search can stop there.
                if (n == to) break;
                foreach (string t in TreeTraversal.Outgoing(Tree.Nodes[n])) {
                    // Root is never entered, already-seen nodes are not queued twice, and ids
                    // missing from Tree.Nodes are dropped so the Tree.Nodes[n] lookup on dequeue
                    // cannot fail.
                    if (t == "root" || prev.ContainsKey(t) || !Tree.Nodes.ContainsKey(t)) continue;
                    // Because gates are skipped, a to that is itself a gate other than from is
                    // never reached and the result is empty.
                    if (Tree.IsGate(t) && t != from) continue;
                    prev[t] = n;
                    q.Enqueue(t);
                }
            }
            var path = new List<string>();
            if (!prev.ContainsKey(to)) return path;
            // Follows parent links from to back to from; when from equals to the path is just
            // [from].
            for (string n = to; n != null; n = prev[n]) path.Add(n);
            path.Reverse();
            return path;
        }

        private static void ixy(bool ok, string s, ref po a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void ixz(string what, bool ok, string got, ref qa a) {
            // Output looks like "  implicits what: got", with the failure mark appended.
            if (!ok) a.bad++;
            Line("  implicits " + what + ": " + got + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// ["a","b"] gives "[a | b]"; an empty list gives "[]".
        /// </summary>
        internal static string iya(List<string> l) => "[" + string.Join(" | ", l.ToArray()) + "]";

        private static void iyb(bool ok, string s, ref qg a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        // Counts star icons inside our modifier row on the enemy's health bar; -1 if the bar is not there.
        // Walks EVERY child of our row, so an Image nested in a plain container is found too.
        private static int iyc(out bool vanilla, ref qg a) {
            // Returns -1 only when the enemy has no hud entry or gui; a hud whose row is missing
            // or hidden reports 0 stars.
            vanilla = false;
            int stars = 0;
            if (EnemyHud.instance == null || !EnemyHud.instance.m_huds.TryGetValue(a.c, out EnemyHud.HudData h)
                || h.m_gui == null) return -1;
            // vanilla is true when the game's own level 2 or level 3 star object is active.
            vanilla = (h.m_level2 != null && h.m_level2.gameObject.activeInHierarchy)
                || (h.m_level3 != null && h.m_level3.gameObject.activeInHierarchy);
            // Tries a direct child first, then a deep search of the gui.
            Transform row = h.m_gui.transform.Find("PT_RarityModifiers")
                         ?? FindDeep(h.m_gui.transform, "PT_RarityModifiers");
            // The game's star sprite is read from the first child of level_2 on the base hud, so
            // icons matching it count even if their sprite name lacks "star".
            Transform starsLevel2 = EnemyHud.instance.m_baseHud != null
                ? EnemyHud.instance.m_baseHud.transform.Find("level_2") : null;
            Image starImg = starsLevel2 != null && starsLevel2.childCount > 0
                ? starsLevel2.GetChild(0).GetComponent<Image>() : null;
            Sprite gameStar = starImg != null ? starImg.sprite : null;
            var icons = new List<string>();
            if (row != null && row.gameObject.activeInHierarchy) {
                // Passing false leaves out inactive children, and the row's own Image is skipped
                // so only nested icons count.
                foreach (Image im in row.GetComponentsInChildren<Image>(false)) {
                    if (im == null || im.sprite == null || im.transform == row) continue;
                    icons.Add(im.sprite.name);
                    if (im.sprite == gameStar
                        || im.sprite.name.IndexOf("star", StringComparison.OrdinalIgnoreCase) >= 0) stars++;
                }
            }
            // Prints the row state, every icon name, the reference sprite and the level for
            // diagnosis, whatever the count.
            Line($"    our row: {(row == null ? AgNone : row.gameObject.activeInHierarchy ? "shown" : "hidden")}, "
                 + $"icons [{string.Join(AgComma, icons)}], game's star sprite {(gameStar != null ? gameStar.name : AgNone)}, "
                 + $"level {a.c.GetLevel()}, modifier display {RarityHud.Chosen}");
            Line("    why: " + RarityHud.Why(h, a.c));
            return stars;
        }

        // Copies of that item in the inventory.
        internal static int iyd(Inventory i, string prefab) => i == null ? 0 : i.GetAllItems()
            .Where(x => Gear.State.Prefab(x) == prefab).Sum(x => x.m_stack);

        // The tombstone a death spawned: any tombstone that did not exist before it (none was in range, so
        // this is unambiguous).
        internal static TombStone iye(System.Collections.Generic.List<TombStone> olds)
            => UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .FirstOrDefault(t => !olds.Contains(t));

        /// <summary>
        /// Null whenever there is no local player.
        /// </summary>
        internal static Player iyf() => Player.m_localPlayer;

        // Copies of this item in the inventory.
        internal static int iyg(Inventory i, string prefab) => i == null ? 0 : i.GetAllItems()
            .Where(x => Gear.State.Prefab(x) == prefab).Sum(x => x.m_stack);

        /// <summary>
        /// Counts entries, not stack sizes: two stacks of 5 give 2 here.
        /// </summary>
        internal static int iyh(Inventory i, string prefab) => i == null ? 0 : i.GetAllItems()
            .Count(x => Gear.State.Prefab(x) == prefab);

        // World ItemDrops of this prefab within 15 m of the player.
        internal static int iyi(string prefab) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Count(d => d != null && d.m_itemData?.m_dropPrefab != null
                && d.m_itemData.m_dropPrefab.name == prefab
                && (d.GetComponent<ZNetView>()?.IsValid() ?? false)
                && iyf() != null
                && Vector3.Distance(d.transform.position, iyf().transform.position) < 15f);

        // What is in `slot` right now.
        internal static string iyj(Gear.Slot s) => Gear.State.Prefab(Gear.EquipRows.At(iyf(), s));

        // Occupied; for the first four slots the item must also be equipped.
        internal static bool iyk(Gear.Slot s) {
            // Slots cast to 0 through 3 must also be equipped; later slots only need to hold an
            // item.
            var it = Gear.EquipRows.At(iyf(), s);
            return it != null && ((int)s > 3 || iyf().IsItemEquiped(it));
        }

        // Respawn through the game's own request, wait for the new local player to arrive and finish
        // teleporting, then turn god mode back on.
        internal static System.Collections.IEnumerator iyl(bool afterDeath) {
            // The old player object is kept so the first loop can tell when a different player
            // instance has appeared.
            Player old = iyf();
            Game.instance.RequestRespawn(0f, afterDeath);
            float t0 = 0f;
            // Gives up after 120 passes, t0 reaching 30 at 0.25 per pass, and carries on even if
            // no new player arrived.
            while (t0 < 30f && (iyf() == null || iyf() == old)) {
                yield return W(0.25f);
                t0 += 0.25f;
            }
            t0 = 0f;
            // A second limit of 80 passes covers the teleport, followed by a fixed 3 pause before
            // god mode is restored.
            while (t0 < 20f && iyf() != null && iyf().IsTeleporting()) {
                yield return W(0.25f);
                t0 += 0.25f;
            }
            yield return W(3f);
            if (iyf() != null) iyf().SetGodMode(true);
        }

        // The tombstone a death spawned; none was in range, so anything new is it.
        internal static TombStone iym(System.Collections.Generic.List<TombStone> olds)
            => UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .FirstOrDefault(t => !olds.Contains(t));

        // Takes everything from the tombstone through its container's own take-all response.
        internal static System.Collections.IEnumerator iyn(TombStone g) {
            // A null tombstone ends the coroutine without yielding anything.
            if (g == null) yield break;
            // Calls the container's private take-all handler by reflection through Harmony's
            // Traverse, passing 0L and true.
            Traverse.Create(g.GetComponent<Container>()).Method("RPC_TakeAllResponse", 0L, true).GetValue();
            yield return W(3f);
        }

        /// <summary>
        /// This reporter prefixes PASS or FAIL instead of appending a mark.
        /// </summary>
        private static void Verify(bool ok, string s, ref Inbox1117aScope a) {
            if (!ok) a.bad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + s);
        }

        // A Wanderer record with a unique serial.
        private static ZDO MakeWandererRecord(Vector3 at, int serial, ref Inbox1117aScope a) {
            // The record is created and given the wanderer prefab hash, then marked persistent;
            // its id is built from the serial, so 7 gives "wand-7".
            ZDO z = ZDOMan.instance.CreateNewZDO(at, Encounters.Wanderer.Hash);
            z.SetPrefab(Encounters.Wanderer.Hash);
            z.Persistent = true;
            z.Set("pt.enc.id", "wand-" + serial);
            z.Set("pt.enc.state", 0);
            z.Set("pt.enc.lvl", 1);
            z.Set("pt.wand.serial", serial);
            // The uid is kept in a.made along with the record.
            a.made.Add(z.m_uid);
            return z;
        }

        // The point lifted to one metre above the creature ground.
        internal static UnityEngine.Vector3 iyq(UnityEngine.Vector3 at) {
            // Only y changes; x and z stay, and the caller's vector is untouched because Vector3
            // is a struct.
            at.y = CreatureGround(at) + 1f;
            return at;
        }

        // Straight-line sight between two points: a 0.5 m sphere cast that hits nothing solid.
        private static bool iyr(UnityEngine.Vector3 x, UnityEngine.Vector3 y, ref qy a) {
            // Casts from x toward y over their full distance on a.solids, ignoring triggers.
            UnityEngine.Vector3 d = y - x;
            return !UnityEngine.Physics.SphereCast(x, 0.5f, d.normalized, out _, d.magnitude, a.solids, UnityEngine.QueryTriggerInteraction.Ignore);
        }

        private static Character iys(UnityEngine.Vector3 at, ref qx a) {
            // Faces the Greydwarf along -a.fwd, gives it 2000 health and switches its AI off so it
            // stays put as a target; returns null when the spawn fails.
            Character ch = RcSpawn("Greydwarf", at, -a.fwd);
            if (ch != null) {
                ch.SetMaxHealth(2000f);
                ch.SetHealth(2000f);
                BaseAI ai = ch.GetBaseAI();
                if (ai != null) ai.enabled = false;
            }
            return ch;
        }

        private static void iyt(int n, ref rh a, ref rj b) {
            // All seeds are removed first, so the seed count afterwards is exactly n, or zero when
            // n is not positive.
            b.inv.RemoveItem(b.seed, b.inv.CountItems(b.seed, -1, true), -1, true);
            if (n > 0) b.inv.AddItem(a.seedName.name, n, 1, 0, 0L, "", false, false);
        }

        // No non-terrain obstacle along a 0.8 m sphere sweep from just behind `a` in `dir`.
        internal static bool iyu(Vector3 a, Vector3 dir) {
            // The sweep starts 0.8 m behind a and 0.6 m up, with radius 0.8 over 6.4 m, reaching
            // 5.6 m past a; dir should be unit length for those distances to hold.
            foreach (RaycastHit h in Physics.SphereCastAll(a - dir * 0.8f + Vector3.up * 0.6f, 0.8f, dir,
                                                           6.4f, AreaReach.Mask,
                                                           QueryTriggerInteraction.Ignore)) {
                // Terrain-layer hits and anything under a Heightmap are ignored; the first other
                // hit means blocked.
                if (h.collider == null || h.collider.gameObject.layer == LayerMask.NameToLayer("terrain")) continue;
                if (h.collider.GetComponentInParent<Heightmap>() != null) continue;
                return false;
            }
            return true;
        }

        // Spawns a level-1 copy of the prefab ahead of the player, facing it, with its AI off.
        private static Character iyv(string prefab, float ahead, ref rm a) {
            // Null when the prefab is unknown or has no Character component.
            var go = ZNetScene.instance.GetPrefab(prefab);
            if (go == null) return null;
            // Placed ahead along a.fw at ground height and rotated to face back toward the player.
            Character ch = UnityEngine.Object.Instantiate(go,
                Ground(a.p.transform.position + a.fw * ahead), Quaternion.LookRotation(-a.fw)).GetComponent<Character>();
            if (ch == null) return null;
            ch.SetLevel(1);
            BaseAI bai = ch.GetBaseAI();
            if (bai != null) bai.enabled = false;
            return ch;
        }

        private static void iyw(bool ok, string s, ref rn a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// A flat CreateGround modifier of 1 that applies only to spells of the given element.
        /// </summary>
        internal static Mod iyx(Subject el)
            => new Mod(Stat.CreateGround, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Spell, el } };

        /// <summary>
        /// Damage with fire only; every other type stays zero.
        /// </summary>
        internal static HitData.DamageTypes iyy(float v) => new HitData.DamageTypes { m_fire = v };

        // Remove every ground patch so the test patch is the only one in play.
        internal static void iyz() {
            // Walks a snapshot from ToArray, so the loop does not depend on what Remove does to
            // All.
            foreach (GroundPatch g in GroundEffects.All.ToArray())
                if (g != null) GroundEffects.Remove(g);
        }

        // A fire ground patch from the staff just above the player's feet.
        private static GroundPatch iza(float dmg,
            [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] float[] infused,
            ref rn a) {
            Player p = a.p;
            Vector3 at = a.p.transform.position + Vector3.up * 0.3f;
            // Post-increment gives each patch a new impact number, passed twice to FromSpell.
            int impact = a.impact++;
            return GroundEffects.FromSpell(p, at, iyy(dmg), null, a.staff, impact, impact, true, infused);
        }

        /// <summary>
        /// Unlike ixt there is no null check, so Progress.Current must be set.
        /// </summary>
        internal static StatSet izb() => Progress.Current.Stats;

        // Area of a circle of radius r.
        internal static float izc(float r) => Mathf.PI * r * r;

        // A clone of the item's attack with the given projectile count, tracked for cleanup.
        private static Attack izd(ItemDrop.ItemData it, int projectiles, ref rn a) {
            // Cloning keeps the item's shared attack unchanged; bursts are forced to 1 so only the
            // projectile count varies.
            if (it == null) return null;
            Attack at = it.m_shared.m_attack.Clone();
            at.m_character = a.p;
            at.m_weapon = it;
            at.m_projectiles = projectiles;
            at.m_projectileBursts = 1;
            // The clone goes into a.made.
            a.made.Add(at);
            return at;
        }

        private static void ize(bool ok, string s, ref si a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Null when the id is unknown or any link in the chain is missing.
        /// </summary>
        private static ItemDrop.ItemData.SharedData izf(string id, ref si a) =>
            a.db.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;

        // Does the cultivator offer a wild plant that grows this crop?
        internal static bool izg(string crop) {
            // False when the Cultivator or its piece table is missing; otherwise true if some
            // "PT_wild_" piece has a Plant whose grown prefabs drop crop when picked.
            var ct = ObjectDB.instance?.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            return ct != null && ct.m_pieces.Exists(g =>
                g != null && g.name.StartsWith("PT_wild_")
                && g.GetComponent<Plant>()?.m_grownPrefabs is GameObject[] gp
                && gp.Any(x => x != null && x.GetComponent<Pickable>()?.m_itemPrefab?.name == crop));
        }

        /// <summary>
        /// Null gives "-".
        /// </summary>
        internal static string izh(ItemDrop.ItemData i) => i == null ? "-"
            : string.Join(" | ", PassiveTree.UI.ItemTooltip.MainProbe(i));

        // The nearest ascension target further up the biome ladder than the item's own biome.
        internal static string izi(ItemDrop.ItemData it) {
            // A biome not on the ladder gets index -1; an item like that accepts any target on the
            // ladder, and an off-ladder target never wins.
            var ladder = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
                Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
            int at = System.Array.IndexOf(ladder, Loot.ItemAscension.BiomeOf(it));
            string best = null; int bestR = int.MaxValue;
            foreach (var t in Loot.ItemAscension.Targets) {
                int r = System.Array.IndexOf(ladder, t.Value);
                // Swamp sits at 2, so with targets at Mountain 3 and Plains 4 the Mountain key
                // wins; on a tie the first target seen stays, because the test is strict, and null
                // is returned when nothing lies higher.
                if (r > at && r < bestR) { best = t.Key; bestR = r; }
            }
            return best;
        }

        // world-space rect of a RectTransform (GetWorldCorners is BOTTOM-LEFT, TOP-LEFT, TOP-RIGHT,
        // BOTTOM-RIGHT)
        internal static Rect izj(RectTransform t) {
            var c = new Vector3[4];
            t.GetWorldCorners(c);
            // Corner 0 gives the minimum and corner 2 the maximum.
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        private static void izk(bool add, ref th a) {
            // Adding puts each requirement's amount at slot (0,0); removing takes up to 9999 by
            // shared name, so all copies go; requirements without an item are skipped.
            foreach (var rq in a.portal.m_resources)
                if (rq.m_resItem != null) {
                    if (add) Items1109Put(a.inv, rq.m_resItem.name, rq.m_amount, new Vector2i(0, 0));
                    else a.inv.RemoveItem(rq.m_resItem.m_itemData.m_shared.m_name, 9999, -1, true);
                }
        }

        // Absolute closeness within d.
        internal static bool izl(float a, float b, float d) => Mathf.Abs(a - b) <= d;

        /// <summary>
        /// Network time in whole milliseconds; 12.3456 s gives 12345.
        /// </summary>
        internal static long izm() => (long)(ZNet.instance.GetTimeSeconds() * 1000);

        /// <summary>
        /// A null name gives null; the pattern skips foods with no item or no shared data before
        /// the name is compared.
        /// </summary>
        private static Player.Food izn(string name, ref ti a) => name == null ? null
            : a.p.GetFoods().FirstOrDefault(f => (f is { m_item: { m_shared: { } } })
                                     && f.m_item.m_shared.m_name == name);

        // Places a feast in front of the player with the given custom data stamped on its material,
        // and returns the nearest feast at that spot.
        private static Feast izo(System.Collections.Generic.Dictionary<string, string> stamps, ref ti a, ref tl b) {
            // Stamps the keys onto the given material before placing, so the piece is built with
            // them.
            ItemDrop.ItemData fe = Give(a.p, "FeastMeadows_Material");
            if (fe != null && stamps != null)
                foreach (var kv in stamps) fe.m_customData[kv.Key] = kv.Value;
            // The spot is 2.2 m in front at ground height, and the piece faces back toward the
            // player.
            Vector3 pos = Ground(a.p.transform.position + Fw(a.p) * 2.2f);
            a.p.PlacePiece(b.feastPiece, pos, Quaternion.LookRotation(-Fw(a.p)), false, false);
            // Any material still in the inventory after placing is removed.
            if (fe != null && a.inv.ContainsItem(fe)) a.inv.RemoveItem(fe);
            // Only feasts within 2 m count, since the squared distance must be under 4; the
            // nearest wins and null comes back when there is none.
            return UnityEngine.Object.FindObjectsByType<Feast>(FindObjectsSortMode.None)
                .Where(f => f != null && (f.transform.position - pos).sqrMagnitude < 4f)
                .OrderBy(f => (f.transform.position - pos).sqrMagnitude).FirstOrDefault();
        }

        // The item a feast serves.
        internal static ItemDrop.ItemData izp(Feast f)
            => f != null && f.m_foodItem != null ? f.m_foodItem.m_itemData : null;

        // The prefab's own item data, straight off ObjectDB.
        internal static ItemDrop.ItemData izq(string prefab) =>
            ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;

        // Does this item's tag list contain the word (case-insensitive)?
        internal static bool izr(string tags, string w) => tags.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        // The item's implicit probe lines joined, with link tags stripped.
        internal static string izs(ItemDrop.ItemData it) =>
            System.Text.RegularExpressions.Regex.Replace(string.Join(" || ", PassiveTree.UI.ItemTooltip.ImplicitProbe(it)),
                                                          "<link=[^>]*>|</link>", "");

        /// <summary>
        /// Sets b.id, keeps the rows of a.rows that b.yef accepts and sums a float per row; the
        /// delegate is created on first use and then kept in SelfTest.ih.orj for reuse.
        /// </summary>
        private static float izt(string id, ref uk a) {
            ul b = new ul();
            b.id = id;
            return a.rows.Where(b.yef).Sum(SelfTest.ih.orj
                ?? (SelfTest.ih.orj = new Func<ValueTuple<Implicits.Def, int, int, int, bool>, float>(SelfTest.ih.lrs.uoj)));
        }

        private static void izu(bool ok, string s, ref um a) {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        // An affix with exactly one modifier of this stat, coupled to exactly one subject.
        internal static bool izv(Loot.LootCatalog.AffixDef d, Stat s, Subject chip)
            => d != null && d.Mods.Count == 1 && d.Mods[0].Stat == s
               && d.Mods[0].Overs != null && d.Mods[0].Overs.Length == 1 && d.Mods[0].Overs[0] == chip;

        // A clean copy of the prefab's own item data: clone, with empty custom data.
        internal static ItemDrop.ItemData izw(UnityEngine.GameObject pf) {
            // Null for a null prefab or one with no ItemDrop.
            var id = pf != null ? pf.GetComponent<ItemDrop>() : null;
            if (id == null) return null;
            // The clone gets the prefab as its drop prefab and a new empty dictionary for custom
            // data.
            var it = id.m_itemData.Clone();
            it.m_dropPrefab = pf;
            it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
            return it;
        }

        // Rare results out of 2e4 seeded rolls at one rarity.
        internal static int izx(float rarity) {
            // The fixed seed 77 makes the 20000 rolls repeat exactly, so two rarities can be
            // compared count for count.
            var r = new System.Random(77);
            int tot = 0;
            for (int i = 0; i < 2e4; i++)
                if (PassiveTree.Loot.LootRoller.RollMagicPlus(r, 80, rarity) == ItemRarity.Rare) tot++;
            return tot;
        }
    }
}
