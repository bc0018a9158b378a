/*
 * Helpers for an in-game self-test that spawn creatures, build hits, place chests, roll and
 * reshape items, search the passive tree, install Harmony patches and write results. The many
 * Check* methods share one pattern: a false result increments a failure counter the caller owns
 * and passes by ref, and an indented line is printed with a "! FAIL" marker. The Log-style helpers
 * append to a caller's StringBuilder and also Say the same text, so the saved report matches the
 * live output. The class-level lists p33Mine, raHits and dHits are read or refilled here; creature
 * spawns and hit checks therefore depend on the order tests run in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Returns the horizontal distance to the nearest entry in busy, with its name in what. The
        /// y component is zeroed, so height differences are ignored: from (0,5,0), an entry at
        /// (3,0,4) is 5 away. An empty sequence gives float.MaxValue and an empty name. Because the
        /// test is strict, the first of two equally near entries wins.
        /// </summary>
        private static float NearestBusy(Vector3 at, out string what, IEnumerable<(Vector3, string)> busy)
        {
            var best = float.MaxValue;
            what = "";
            foreach (var (p, name) in busy)
            {
                var d = p - at;
                d.y = 0f;
                if (d.magnitude < best)
                {
                    best = d.magnitude;
                    what = name;
                }
            }

            return best;
        }

        private static void SpawnDraugrs(bool frail, List<Character> list, Player p, Vector3 fwd, Vector3 right, out Character A, out Character Bd, out Character side)
        {
            // Earlier spawns are removed before both lists are cleared, so list and p33Mine end up
            // holding only this call's creatures.
            Gone(list);
            list.Clear();
            p33Mine.Clear();
            // The two elites stand 1.3 ahead of the player and 0.7 to either side. The plain
            // Draugr stands 2.6 ahead and 1.8 to the right. All three face the player (-fwd).
            A = RcSpawn("Draugr_Elite", p.transform.position + fwd * 1.3f - right * 0.7f, -fwd);
            Bd = RcSpawn("Draugr_Elite", p.transform.position + fwd * 1.3f + right * 0.7f, -fwd);
            side = RcSpawn("Draugr", p.transform.position + fwd * 2.6f + right * 1.8f, -fwd);
            foreach (var c in new[] { A, Bd, side })
            {
                // A failed spawn is skipped rather than added, so list may hold fewer than three
                // creatures.
                if (c != null)
                {
                    list.Add(c);
                    p33Mine.Add(c);
                    // With frail set, only the two elites get 1 health; the side Draugr always
                    // gets 100000. Max health is floored at 10, so a frail elite ends at 1 of 10.
                    var h = frail && c != side ? 1f : 100000f;
                    c.SetMaxHealth(Mathf.Max(h, 10f));
                    c.SetHealth(h);
                }
            }

            // Calm runs after the list is filled, so it covers exactly the creatures spawned here.
            Calm(list);
        }

        /// <summary>A blockable, dodgeable hit from the front of the player.</summary>
        private static HitData SweepHit(Character from, Player p, Vector3 fwd)
        {
            // The impact point sits 0.4 in front of the player's centre. The direction is -fwd, so
            // the hit travels back toward the player as if struck from the front.
            var h = new HitData
            {
                m_point = p.GetCenterPoint() + fwd * 0.4f,
                m_dir = -fwd,
                m_blockable = true,
                m_dodgeable = true,
                m_hitType = HitData.HitType.EnemyHit,
                m_pushForce = 20f
            };
            // SweepRadius is reused here as the slash damage amount, on top of a fixed 10 blunt.
            h.m_damage.m_slash = SweepRadius;
            h.m_damage.m_blunt = 10f;
            h.SetAttacker(from);
            return h;
        }

        private static void RaiseShield(Player p, Vector3 fwd)
        {
            // Blocking is forced on and the timer set near zero. The body and look direction are
            // turned toward fwd, so a hit arriving from fwd lands on the raised shield.
            p.m_blocking = true;
            p.m_blockTimer = 0.01f;
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.SetLookDir(fwd, 0f);
        }

        private static string OptionTitle(int i, IList<string> titles)
        {
            // Any index outside the list, negative ones included, prints as "-".
            return i >= 0 && i < titles.Count ? titles[i] : "-";
        }

        private static void CheckOptions(bool ok, string s, ref int bad)
        {
            // Shared check pattern: a false result increments the caller's counter, and every
            // result is printed either plain or with a two-space "! FAIL" suffix.
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckFeed(bool ok, string text, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            // This variant puts a single space before "! FAIL", unlike the two-space variants.
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void ExpireDeadline<T>(ConditionalWeakTable<T, StrongBox<float>> deadlines, T sm, MethodInfo feed) where T : class
        {
            // GetOrCreateValue adds a box if sm has none yet. The deadline is zeroed before feed
            // runs, so feed sees the zeroed value. feed must be static (its target is null) and
            // take sm as its only argument.
            deadlines.GetOrCreateValue(sm).Value = 0f;
            feed.Invoke(null, new object[] { sm });
        }

        private static void Log(string s, StringBuilder sb)
        {
            // Writes to the report buffer first, then to the live output. LogReport, LogLine,
            // LogRing and LogResist do the same.
            sb.AppendLine(s);
            Say(s);
        }

        internal static bool IsPhantomStrikeMod(Mod m)
        {
            // Matches either phantom strike stat key, or any mod whose Overs list includes
            // PhantomStrike. A null Overs is treated as no match. && binds tighter than ||, so the
            // null check guards only the IndexOf.
            return m.Key is Stat.PhantomStrikeChance or Stat.PhantomStrikeChain || m.Overs != null && Array.IndexOf(m.Overs, Subject.PhantomStrike) >= 0;
        }

        internal static string DescribeSprite(Sprite s)
        {
            // Gives "name WxH", for example "icon 64x64". A null sprite or a null texture gives
            // AgNone.
            return s != null && s.texture != null ? s.texture.name + " " + s.texture.width + "x" + s.texture.height : AgNone;
        }

        private static void CheckSprite(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckChest(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static Container PlaceChest(Vector3 at, List<GameObject> made, Player p)
        {
            // The chest is recorded in made so the caller can destroy it afterwards. The creator
            // is set only when the object has a Piece, using the player ID and the local platform
            // user ID.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity);
            made.Add(go);
            go.GetComponent<Piece>()
                ?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            return go.GetComponent<Container>();
        }

        internal static ItemDrop.ItemData AddTemplateItem(Inventory to, string prefab, int n, Vector2i at)
        {
            // Template yields null for an unknown prefab, and the method then returns null without
            // touching the inventory.
            var it = Template(prefab);
            if (it == null)
            {
                return null;
            }

            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_stack = n;
            it.m_gridPos = at;
            // The item goes straight into the backing list at the given grid position, with no
            // search for a free slot. The caller must pass an empty cell. Changed() is called
            // afterwards so that listeners refresh.
            to.m_inventory.Add(it);
            to.Changed();
            return it;
        }

        internal static void EmptyChest(Container c)
        {
            c.GetInventory().RemoveAll();
        }

        private static void CheckPath(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Breadth-first shortest link path, passing through gates only when one is the target.
        /// </summary>
        internal static List<string> LinkPath(string from, string to)
        {
            // prev is both the visited set and the parent map. The start maps to null, and that
            // null ends the walk back. from must exist in Tree.Nodes, unless it equals to, in
            // which case the search stops before the lookup.
            var prev = new Dictionary<string, string> { [from] = null };
            var q = new Queue<string>();
            q.Enqueue(from);
            while (q.Count > 0)
            {
                var n = q.Dequeue();
                // The search stops once the target is dequeued. BFS order means the first path
                // found has the fewest links.
                if (n == to)
                {
                    break;
                }

                foreach (var o in TreeTraversal.Outgoing(Tree.Nodes[n]))
                {
                    // The root, unknown ids and already-seen nodes are skipped. A gate is entered
                    // only when it is the target itself, so paths never pass through a gate.
                    if (o != "root" && !prev.ContainsKey(o) && Tree.Nodes.ContainsKey(o) && (!Tree.IsGate(o) || o == to))
                    {
                        prev[o] = n;
                        q.Enqueue(o);
                    }
                }
            }

            var path = new List<string>();
            if (!prev.ContainsKey(to))
            {
                // An unreachable target gives an empty list. from == to gives a one-element list.
                return path;
            }

            // The walk runs from the target back to the start and is then reversed. For links
            // A→B→C, the walk collects [C,B,A] and the result is [A,B,C].
            for (string n = to; n != null; n = prev[n])
            {
                path.Add(n);
            }

            path.Reverse();
            return path;
        }

        private static float DamageDummy(Character from, Character dummy)
        {
            // Reports actual health lost, not nominal damage. The hit can be neither blocked nor
            // dodged, so resistances and death are the only things that change the result.
            var before = dummy.GetHealth();
            var hit = new HitData
            {
                m_point = dummy.GetCenterPoint(),
                m_dodgeable = false,
                m_blockable = false,
                m_hitType = HitData.HitType.EnemyHit,
                m_dir = Vector3.forward
            };
            hit.m_damage.m_blunt = SweepRadius;
            hit.SetAttacker(from);
            dummy.Damage(hit);
            return before - dummy.GetHealth();
        }

        private static void CheckDummy(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckRoll(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckRolled(bool ok, string text, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// name must be a known item prefab, or GetComponent throws. The item data is cloned so the
        /// prefab's own data is not changed. It gets empty custom data before Generate fills it.
        /// Generate's reason output is discarded.
        /// </summary>
        private static ItemDrop.ItemData RollItem(string name, ItemRarity r, System.Random rng)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_customData = new Dictionary<string, string>();
            LootRoller.Generate(it, 60, r, 0f, rng, "drop", out var why);
            return it;
        }

        /// <summary>Trim the envelope to n affixes and write it back.</summary>
        internal static void TrimAffixes(ItemDrop.ItemData it, int n)
        {
            var env = GearEnvelope.Of(it);
            // Removal starts at the end, so the first n affixes are kept. An n at or above the
            // count leaves the list untouched. Write then stores the result on the item.
            while (env.Affixes.Count > n)
            {
                env.Affixes.RemoveAt(env.Affixes.Count - 1);
            }

            env.Write(it);
        }

        internal static void AscendFully(ItemDrop.ItemData it)
        {
            // Ascent is applied at most 8 times. The loop stops early once the rune can no longer
            // target the item or an application fails. The title and damage outputs are ignored.
            for (var i = 0; i < 8 && RuneActions.CanTarget("PT_RuneOfAscent", it); i++)
            {
                string title;
                string damage;
                if (!RuneActions.Apply("PT_RuneOfAscent", it, out title, out damage, null))
                {
                    break;
                }
            }
        }

        private static void CheckAscent(bool ok, string text, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void LogReport(string s, StringBuilder sb)
        {
            sb.AppendLine(s);
            Say(s);
        }

        private static void Report(string what, bool ok, string detail, StringBuilder sb, ref int fails)
        {
            if (!ok)
            {
                fails++;
            }

            // Prints, for example, "Armor: 12 vs 12 -> PASS". fails grows only on failure.
            LogReport(what + ": " + detail + " -> " + (ok ? "PASS" : "FAIL"), sb);
        }

        private static void CheckSkipped(bool ok, string text, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckGround(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckClone(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static ItemDrop.ItemData CloneItem(string id, ObjectDB db)
        {
            var prefab = db.GetItemPrefab(id);
            // Returns null both for an unknown id and for a prefab without an ItemDrop. The result
            // is a clone tied back to its prefab.
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }

            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            return it;
        }

        internal static bool AffixOvers(LootCatalog.AffixDef a, Subject o)
        {
            // Null mods and mods with a null Overs list are skipped.
            return a.Mods.Any(m => m?.Overs != null && m.Overs.Contains(o));
        }

        internal static string AffixesOver(List<LootCatalog.AffixDef> pool, params Subject[] no)
        {
            // Lists the ids of affixes covering any of the given subjects, capped at six and
            // joined with AgComma. It is empty when nothing matches or no subjects are passed.
            return string.Join(AgComma, pool.Where(a => no.Any(o => AffixOvers(a, o))).Select(a => a.Id).Take(6));
        }

        private static void CheckPool(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static int LitCount(UnityEngine.Object view)
        {
            if (view == null)
            {
                return -1;
            }

            // The "lit" field is read by reflection. The method returns -1 both for a null view
            // and when the field reads as null, so -1 means "unknown" and 0 means an empty list.
            var l = Traverse.Create(view).Field("lit").GetValue<List<Container>>();
            return l != null ? l.Count : -1;
        }

        private static void CheckLit(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static void CheckSpawn(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static Vector3 GroundAt(Vector3 at, ZoneSystem zs)
        {
            // On success, y is replaced with the solid height found by ZoneSystem. When the lookup
            // fails, the point comes back unchanged.
            if (zs.GetSolidHeight(at, out var y, 1000))
            {
                at.y = y;
            }

            return at;
        }

        private static Character SpawnStill(string prefab, Vector3 at, ZNetScene scene, ZoneSystem zs, Vector3 fw)
        {
            var pre = scene.GetPrefab(prefab);
            if (pre == null)
            {
                return null;
            }

            // The creature is placed on the ground facing -fw. Its AI is disabled so it stays put.
            // The result is null when the prefab has no Character.
            var c = UnityEngine.Object.Instantiate(pre, GroundAt(at, zs), Quaternion.LookRotation(-fw)).GetComponent<Character>();
            var ai = c != null ? c.GetComponent<BaseAI>() : null;
            if (ai != null)
            {
                ai.enabled = false;
            }

            return c;
        }

        /// <summary>Was there a direct Slam hit on this body, not an aftershock?</summary>
        internal static bool SlamHit(Character c)
        {
            return raHits.Any(x => x.C == c && (x.Tags & HitTag.Slam) != 0 && (x.Tags & HitTag.Aftershock) == 0);
        }

        internal static bool AftershockHit(Character c)
        {
            // Any hit tagged Aftershock counts here, whether or not it is also tagged Slam.
            return raHits.Any(x => x.C == c && (x.Tags & HitTag.Aftershock) != 0);
        }

        internal static string DescribeBonuses(Character c)
        {
            if (c == null)
            {
                return "-";
            }

            // For an increase of 0.25, a health factor of 1.5 and a taken factor of 0.8, this
            // gives "damage +25%, health x1.50, taken x0.80".
            return $"damage +{CreatureBonuses.DamageIncrease(c) * 100f:0}%, health x{CreatureBonuses.HealthFactor(c):0.00}, taken x{CreatureBonuses.TakenFactor(c):0.00}";
        }

        private static void PatchPostfix(MethodBase m, string fn, Harmony h, int prio = 400)
        {
            // A missing target is logged and skipped rather than thrown, so one absent method does
            // not stop the other patches. fn must name a static method on SelfTest. The default of
            // 400 is Harmony's normal priority.
            if (m == null)
            {
                Line("  ! patch target missing for " + fn);
                return;
            }

            h.Patch(m, null, new HarmonyMethod(typeof(SelfTest), fn) { priority = prio });
        }

        private static void PatchPrefix(MethodBase m, string fn, Harmony h, int prio = 400)
        {
            if (m == null)
            {
                Line("  ! patch target missing for " + fn);
                return;
            }

            h.Patch(m, new HarmonyMethod(typeof(SelfTest), fn) { priority = prio });
        }

        internal static string DHitMark(Character c)
        {
            // Gives "hit" if any recorded hit names this character, otherwise "-".
            return dHits.Any(x => x.C == c) ? "hit" : "-";
        }

        private static HitData BlockableHit(Player p, Character foe)
        {
            // 15 blunt, travelling toward the player from the front. The hit cannot be dodged, so
            // blocking is the only way to avoid it.
            var h = new HitData
            {
                m_point = p.GetCenterPoint(),
                m_dir = -Fw(p),
                m_hitType = HitData.HitType.EnemyHit,
                m_blockable = true,
                m_dodgeable = false
            };
            h.m_damage.m_blunt = 15f;
            h.SetAttacker(foe);
            return h;
        }

        internal static double CostStep(int n)
        {
            // The marginal cost of step n. For example, CostStep(1) is Cost(1) - Cost(0).
            return CraftProgressionModel.Cost(n) - CraftProgressionModel.Cost(n - 1);
        }

        internal static double ExpectedCostStep(int n)
        {
            // A linear step means a quadratic total. Worked values: n=1 gives 243.42413633374196 +
            // 0.9751 = 244.39923633374196; n=2 adds 2.9253 to the base, giving 246.34943633374196.
            // The gap between steps is always 1.9502.
            return 243.42413633374196 + 0.9751 * (2 * n - 1);
        }

        private static void CheckCost(bool ok, string text, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static float BluntTaken(Player p)
        {
            // Health is refilled first, so the loss is not capped by leftover health from earlier
            // tests. It can still be capped by full health if 100 blunt exceeds it. The hit has no
            // attacker and cannot be blocked or dodged.
            p.SetHealth(p.GetMaxHealth());
            var before = p.GetHealth();
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 100f }, m_point = p.transform.position, m_blockable = false, m_dodgeable = false });
            return before - p.GetHealth();
        }

        internal static IEnumerator Kill(Character c)
        {
            var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.down };
            // The huge generic damage is meant to kill through resistances. The two-second wait
            // gives death handling time to run, so the caller must yield this as a coroutine.
            hit.m_damage.m_damage = 1e7f;
            c.Damage(hit);
            yield return W(2f);
        }

        private static void CheckKill(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static string RingHash(Rings.Kind k)
        {
            // The kind's id is turned into a stable decimal hash string. RingKindHash computes the
            // same value.
            return k.Id.GetStableHashCode().ToString();
        }

        internal static bool ClearLine(Vector3 at, Vector3 dir, float dist)
        {
            // The ray starts 0.06 out along dir so that a surface at the start point itself is not
            // reported. The default raycast layers are tested, so ordinary obstacles block the line.
            // Triggers are ignored.
            return !Physics.Raycast(at + dir * 0.06f, dir, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }

        private static void LogLine(string s, StringBuilder sb)
        {
            sb.AppendLine(s);
            Say(s);
        }

        internal static string DescribeAffixes(ItemDrop.ItemData it)
        {
            var lines = new List<string>();
            // Tags matching "<[^>]+>" are stripped, so "<color=red>+5</color> Armor" becomes "+5
            // Armor". Implicits show their min-max range.
            foreach (var i in Selnotix.Api.Items.Implicits(it))
            {
                lines.Add("  implicit: " + Regex.Replace(i.Text, "<[^>]+>", "") + $"  ({i.Min}-{i.Max})");
            }

            foreach (var a in Selnotix.Api.Items.Affixes(it))
            {
                // Each affix is prefixed by its lowercased placement, and its tier is shown in
                // brackets only when non-empty. With no lines at all, the result is an empty
                // string.
                lines.Add("  " + a.Place.ToString().ToLower() + ": " + Regex.Replace(a.Text, "<[^>]+>", "") + (a.Tier.Length > 0 ? "  [" + a.Tier + "]" : ""));
            }

            return string.Join("\n", lines);
        }

        private static void LogRing(string s, StringBuilder sb)
        {
            sb.AppendLine(s);
            Say(s);
        }

        internal static string RingKindHash(Rings.Kind k)
        {
            return k.Id.GetStableHashCode().ToString();
        }

        private static void ReportRingSeats(Player p, StringBuilder sb)
        {
            // Checks all six finger seats and logs any seat without a worn ring instead of
            // stopping.
            for (var i = 0; i < 6; i++)
            {
                var seat = Utils.FindChild(p.transform, Rings.FingerOfSeat(i));
                var ring = seat != null ? seat.Find("PT_WornRing") : null;
                if (ring == null)
                {
                    LogRing($"  seat {i} {Rings.FingerOfSeat(i)}: NO RING", sb);
                    continue;
                }

                // The bone tip is the seat's first child other than the ring. If the ring is the
                // seat's only child, the tip resolves to the ring itself.
                var tip = seat.GetChild(0) == ring && seat.childCount > 1 ? seat.GetChild(1) : seat.GetChild(0);
                var m = ring.GetComponent<MeshFilter>().sharedMesh;
                // Hole gives the ring hole's local centre in xyz and its radius in w. The centre
                // is moved to world space, and the radius is scaled by the ring's x scale.
                var hole = Rings.Hole(m, m.bounds);
                var centre = ring.TransformPoint(new Vector3(hole.x, hole.y, hole.z));
                var axis = (tip.position - seat.position).normalized;
                var from = centre - seat.position;
                // along is the centre's projection onto the seat-to-tip axis, and off is its
                // perpendicular distance from that axis.
                var along = Vector3.Dot(from, axis);
                var off = (from - axis * along).magnitude;
                var r = hole.w * ring.lossyScale.x;
                var bone = (tip.position - seat.position).magnitude;
                var gemUp = ring.TransformDirection(Vector3.forward);
                // Lengths are printed in millimetres (×1000). The along fraction divides by the
                // bone length floored at 1e-6, so a zero-length bone cannot divide by zero: along
                // 0.012 on a 0.03 bone prints 0.40. A gem·up of 1 means the ring's forward points
                // straight up.
                LogRing($"  seat {i} {Rings.FingerOfSeat(i)}: {m.name}, hole r {r * 1000f:F1} mm, bone {bone * 1000f:F1} mm, centre {along / Mathf.Max(1e-6f, bone):F2} along / {off * 1000f:F1} mm off the bone, gem·up {Vector3.Dot(gemUp, Vector3.up):F2}", sb);
            }
        }

        private static void LogResist(string s, StringBuilder sb)
        {
            sb.AppendLine(s);
            Say(s);
        }

        internal static float FireResistance()
        {
            // Reads fire resistance from the current progress stats, passing 0 as the third
            // argument.
            return Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f);
        }

        internal static string BadgeColour(string chosen, params string[] owned)
        {
            return Badges.ColourOf(owned, chosen);
        }

        private static ItemDrop.ItemData AddToInventory(string id, Inventory inv, int n = 1)
        {
            // n is the stack count; the remaining AddItem arguments are fixed values.
            return inv.AddItem(id, n, 1, 0, 0L, "", false, false);
        }

        internal static PassiveTree.Encounters.HallMaps.RoomDef RoomOf(ItemDrop.ItemData it)
        {
            return PassiveTree.Encounters.HallMaps.HallMapItems.DefOf(it);
        }

        private static bool ApplyIdentify(ItemDrop.ItemData it, out string why, Inventory inv, ItemDrop.ItemData rune)
        {
            // The rune is identified by its drop prefab name, so rune.m_dropPrefab must be set.
            // The second output is discarded.
            return Identify.ApplyIn(inv, rune.m_dropPrefab.name, it, out why, out _);
        }

        private static void CheckRaven(bool ok, string text, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        private static void SummonRaven(Vector3 at, Player p)
        {
            // The raven is placed first, and the private nextReach is then zeroed by reflection.
            // The private ShowReach is invoked for p afterwards, so it runs with nextReach at
            // zero.
            HuginFlight.PutRavenForTest(at);
            AccessTools.Field(typeof(HuginFlight), "nextReach").SetValue(null, 0f);
            AccessTools.Method(typeof(HuginFlight), "ShowReach", null, null).Invoke(null, new object[] { p });
        }

        private static bool CanPlaceOnShip(MethodInfo method, GameObject shipPiece, Player p)
        {
            // method must be static, take the player and the piece in that order, and return bool,
            // because the result is unboxed directly.
            return (bool)method.Invoke(null, new object[] { p, shipPiece });
        }

        private static void CheckFinal(bool ok, string s, ref int bad)
        {
            if (!ok)
            {
                bad++;
            }

            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }
    }
}
