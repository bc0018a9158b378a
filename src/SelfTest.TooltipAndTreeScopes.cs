/*
 * Helper scopes for coroutine-driven self-tests, each holding the state one test needs (player,
 * inventory, tree progress, counters, baselines) plus small predicates the test passes to LINQ
 * queries and waits. Callers must fill the public fields before using any member, since none check
 * them. Most scopes keep a bad counter: Check adds one per false assertion and writes the line
 * with a FAIL suffix through SelfTest.Line, and the test reads the total afterwards. The
 * IEnumerator members press buttons, show tooltips or start attacks, wait, and then measure, so
 * the test's coroutine runner must run them. Scopes share state by reference: JunctionScope and
 * LumScope reach TreeScope's Progress through RadiusScope, and CorruptedScope measures against
 * AffixScope.active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// cells and spots are parallel: AtSpot and DescribeSpot pair cells[i] with spots[i], so
        /// both arrays must be at least as long as any index used.
        /// </summary>
        private sealed class GridBoardScope // t106,t109,t110,t112
        {
            public Inventory inv; public Player p;
            public Slot[] cells; public Vector2i[] spots;

            // Add an item, return it
            internal ItemDrop.ItemData AddAndFind(GameObject k)
            {
                // Adds one copy by prefab name, then matches either on drop prefab name or on the
                // shared display name, so the new item is found even without a drop prefab;
                // returns null if nothing matches.
                inv.AddItem(k.name, 1, 1, 0, 0L, "", false, false);
                return inv.GetAllItems().LastOrDefault(i =>
                    i.m_dropPrefab?.name == k.name || i.m_shared.m_name == k.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            }

            /// <summary>
            /// Gives "slot=item name", or "slot=-" when the slot is empty, for log lines.
            /// </summary>
            internal string Describe(Slot c)
            {
                var it = State.Item(p, c);
                return c + "=" + (it?.m_shared.m_name ?? "-");
            }

            internal bool Has(Slot c)
            {
                return State.Item(p, c) != null;
            }

            internal Vector2i PosOf(Slot c)
            {
                return EquipRows.Pos(inv, State.Item(p, c) == null ? c : c);
            }

            /// <summary>
            /// True only when the slot holds an item and that item sits exactly on the expected
            /// grid cell; an empty slot is false rather than an error.
            /// </summary>
            internal bool AtSpot(int i)
            {
                var it = State.Item(p, cells[i]);
                return it != null && it.m_gridPos == spots[i];
            }

            internal string DescribeSpot(int i)
            {
                return cells[i] + " " + (State.Item(p, cells[i])?.m_gridPos.ToString() ?? "-") + " (cell " + spots[i] + ")";
            }

            /// <summary>
            /// Matches on shared name only and skips equipped items, so a worn copy of the same
            /// kind is never returned; this gives a spare copy to move or equip.
            /// </summary>
            internal ItemDrop.ItemData AddUnequipped(GameObject k)
            {
                inv.AddItem(k.name, 1, 1, 0, 0L, "", false, false);
                return inv.GetAllItems().LastOrDefault(i =>
                    i.m_shared.m_name == k.GetComponent<ItemDrop>().m_itemData.m_shared.m_name && !i.m_equipped);
            }

            /// <summary>
            /// Needs the item equipped and on a row below GetHeight(); an equipped item with y at
            /// or beyond the inventory height counts as off the board.
            /// </summary>
            internal bool EquippedOnBoard(ItemDrop.ItemData it)
            {
                return it != null && it.m_equipped && it.m_gridPos.y < inv.GetHeight();
            }
        }

        /// <summary>
        /// active and idle are stat snapshots taken with and without the item, so their difference
        /// isolates the item's own mods.
        /// </summary>
        private sealed partial class AffixScope // t1550,t1587
        {
            public System.Text.StringBuilder sb; public string marker;
            public Loot.ItemTags profile;
            public StatSet active, idle;

            /// <summary>
            /// Writes each line both to the report builder and through Say, so the report and the
            /// live log match.
            /// </summary>
            internal void Log(string s) { this.sb.AppendLine(s); SelfTest.Say(s); }
            internal bool HasMarker(string l) { return l.Contains(this.marker); }
            /// <summary>
            /// Endgame trinket affixes that fit the profile, except the board-capacity affix, which
            /// is left out by its id.
            /// </summary>
            internal bool IsEndgameTrinket(Loot.LootCatalog.AffixDef d) { return d.EndgameTrinket && !(d.Id == "trinket.skill-board-capacity") && d.FitsTags(profile); }

            /// <summary>
            /// Checks the level gates on both sides of each edge: the affix must be refused at 129
            /// and allowed at 130, and have exactly two tiers, with T6 open at 130 and T8 shut at
            /// 299 but open at 300.
            /// </summary>
            internal bool TiersAtLevels(Loot.LootCatalog.AffixDef d)
            {
                return !d.Fits(profile, 129) && d.Fits(profile, 130)
                    && d.Tiers.Count == 2 && d.Tier("T6").Allows(130) && !d.Tier("T8").Allows(299) && d.Tier("T8").Allows(300);
            }

            /// <summary>
            /// The mod is scoped to its subject overrides, or to Subjects.None when it has none,
            /// and the active minus idle difference must equal its value within 0.001. For example,
            /// value 12 with idle 5 and active 17 passes, while active 29 means it was counted
            /// twice.
            /// </summary>
            internal bool AppliedOnce(Loot.GearEnvelope.RawMod raw)
            {
                var mod = raw.ToMod();
                var subs = mod.Overs == null ? Subjects.None : Subjects.Of(mod.Overs);
                return Mathf.Abs(this.active.Get(mod.Key, subs) - this.idle.Get(mod.Key, subs) - mod.Value) < 0.001f;
            }
        }


        /// <summary>
        /// Compares a corrupted item's stats with AffixScope.active, so affixScope must be set
        /// first.
        /// </summary>
        private sealed class CorruptedScope // t1588
        {
            public StatSet corruptedActive;
            public SelfTest.AffixScope affixScope;

            /// <summary>
            /// The gain over the uncorrupted snapshot must be twice the mod value. For example,
            /// value 10 with active 30 needs corruptedActive 50.
            /// </summary>
            internal bool AppliedTwice(Loot.GearEnvelope.RawMod raw)
            {
                var mod = raw.ToMod();
                var subs = mod.Overs == null ? Subjects.None : Subjects.Of(mod.Overs);
                return Mathf.Abs(this.corruptedActive.Get(mod.Key, subs) - this.affixScope.active.Get(mod.Key, subs) - 2f * mod.Value) < 0.001f;
            }
        }


        /// <summary>
        /// mine holds local node ids, and mineCheck lets a test pass IsMine as a delegate.
        /// </summary>
        private sealed class HallsScope // t1636
        {
            public int bad; public string said;
            public Inventory inv; public Player p;
            public HashSet<string> mine;
            public Func<ClassTrees.ClassNode, bool> mineCheck;

            internal void Check(bool ok, string s) { if (!ok) this.bad++; SelfTest.Line("  " + s + (ok ? "" : " ! FAIL")); }
            /// <summary>
            /// Keeps only the latest message; each call replaces the one before.
            /// </summary>
            internal void Remember(string s) { this.said = s; }
            /// <summary>
            /// Reads only the top row (y = 0), at column x.
            /// </summary>
            internal ItemDrop.ItemData ItemAt(int x) { return this.inv.GetItemAt(x, 0); }
            /// <summary>
            /// Straight-line world distance, height included.
            /// </summary>
            internal float DistanceTo(HallsGate g) { return Vector3.Distance(g.transform.position, this.p.transform.position); }
            /// <summary>
            /// Start nodes never count, even when their local id is in mine.
            /// </summary>
            internal bool IsMine(ClassTrees.ClassNode n) { return !n.Start && this.mine.Contains(n.Local); }
        }


        /// <summary>
        /// api is a type whose static RollMagicItemJson and ApplyMagicItemJson methods are called
        /// by reflection, and only when epic is set.
        /// </summary>
        private sealed class TooltipScope // t1902,t1903
        {
            public int bad; public bool epic; public Type api;
            public InventoryGrid grid; public ItemDrop.ItemData probe;

            internal void Check(bool ok, string s) { if (!ok) this.bad++; SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL")); }
            internal bool RollEpic(ItemDrop.ItemData it)
            {
                // Returns false without trying when epic rolling is off or there is no item.
                if (!this.epic || it == null) return false;
                try
                {
                    // Rolls a payload string for the item with arguments 5 and 0f, then applies
                    // it; the apply call's bool is the result.
                    var payload = (string)AccessTools.Method(this.api, "RollMagicItemJson").Invoke(null, new object[] { 5, it, 0f });
                    return (bool)AccessTools.Method(this.api, "ApplyMagicItemJson").Invoke(null, new object[] { it, payload });
                }
                catch (Exception e) { SelfTest.Line("  ! epic roll: " + e.Message); return false; }
            }

            /// <summary>
            /// Shows the probe item's tooltip with comparison windows forced on, measures each
            /// window's screen rectangle against the tooltip, then resets the forced state and
            /// hides the tooltip.
            /// </summary>
            internal IEnumerator CheckCompare(string label)
            {
                ItemTooltip.Compare.Clear();
                // First frame may land while the vanilla tooltip is not up yet; retry until it is.
                for (int k = 0; k < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); k++)
                    yield return SelfTest.SgShow(this.grid, this.probe);
                // The loop runs zero times when the tooltip is already up, so this extra show
                // makes sure it is showing the probe before measuring.
                yield return SelfTest.SgShow(this.grid, this.probe);
                // The flag is set after the tooltip is up, and the 0.8 s wait lets the comparison
                // windows build and lay out before their rectangles are read.
                ItemTooltip.Compare.ForceShift = true;
                yield return SelfTest.W(0.8f);

                var root = UITooltip.m_tooltip;
                // With no tooltip, or one with no children, nothing can be measured, so this
                // counts one failure and stops.
                if (root == null || root.transform.childCount == 0)
                {
                    this.Check(false, label + ": no tooltip");
                    ItemTooltip.Compare.ForceShift = false;
                    ItemTooltip.Compare.Clear();
                    UITooltip.HideTooltip();
                    yield break;
                }
                var kids = new List<string>();
                foreach (Transform c in root.transform) kids.Add(c.name + (c.gameObject.activeSelf ? "" : "(off)"));
                SelfTest.Line("  " + label + ": tooltip children: " + string.Join(AgComma, kids.ToArray()));

                // The tooltip's visible rectangle is taken from the root's first child, in screen
                // space.
                var tipRect = TooltipBeside.ScreenRect(root.transform.GetChild(0) as RectTransform);
                // The slot rectangle is only logged; it is Rect.zero when no element is current.
                var slotRect = UITooltip.m_current != null ? TooltipBeside.ScreenRect(UITooltip.m_current.transform as RectTransform) : Rect.zero;
                // Inactive children are included, so hidden comparison windows still count against
                // the expected layout.
                var compares = root.GetComponentsInChildren<RectTransform>(true).Where(t => t.name == "PT_Compare").ToList();
                int offScreen = 0, onTip = 0, beside = 0, left = 0, below = 0, above = 0, right = 0;
                foreach (var pc in compares)
                {
                    // When the compare plate carries its own backing, the containment test measures that body.
                    var body = pc.Cast<Transform>().FirstOrDefault(c => c.name == "TooltipBodySurface") as RectTransform;
                    var win = TooltipBeside.ScreenRect(body != null ? (RectTransform)body : pc);
                    var hint = pc.Cast<Transform>().FirstOrDefault(c => c.name == "PT_UseHint") as RectTransform;
                    // woff stretches the window down to the use hint's bottom, so a hint hanging
                    // below counts for the off-screen and overlap tests, while the
                    // beside/above/below classification uses win alone.
                    var woff = hint != null ? Rect.MinMaxRect(win.xMin, Mathf.Min(win.yMin, TooltipBeside.ScreenRect(hint).yMin), win.xMax, win.yMax) : win;
                    // Allows 1 px of slack on each screen edge, so a rectangle at -0.5 still
                    // counts as on screen.
                    var off = woff.xMin < -1 || woff.yMin < -1 || woff.xMax > Screen.width + 1 || woff.yMax > Screen.height + 1;
                    if (off) offScreen++;
                    if (woff.Overlaps(tipRect)) onTip++;
                    // A window ending at or under the tooltip's yMin (within 1 px) is below, one
                    // starting at or past yMax is above, and anything else is beside. For example,
                    // tip yMin 200 and window yMax 200.5 gives 200.5 <= 201, so below.
                    if (win.yMax <= tipRect.yMin + 1) below++;
                    else if (win.yMin >= tipRect.yMax - 1) above++;
                    else beside++;
                    // Counted separately from the vertical classes: the window must start at or
                    // past the tooltip's right edge, less 1 px.
                    if (win.xMin >= tipRect.xMax - 1) right++;
                    SelfTest.Line("    comparison window " + SelfTest.jsp(woff) + (off ? " off screen" : ""));
                }
                bool tipOn = tipRect.xMin >= -1 && tipRect.yMin >= -1 && tipRect.xMax <= Screen.width + 1 && tipRect.yMax <= Screen.height + 1;
                SelfTest.Line($"    cell {SelfTest.jsp(slotRect)}, tooltip {SelfTest.jsp(tipRect)} (on screen {tipOn})");
                // Every window must be both beside and to the right, and there must be at least
                // one. For example, two windows with beside 2 and right 1 fail.
                this.Check(compares.Count > 0 && beside == compares.Count && right == compares.Count && below == 0 && above == 0,
                    $"t1903 {label}: {compares.Count} comparison window(s) beside {beside}, right of the tooltip {right}, below {below}, above {above} (expected all beside, on the right)");
                // A second check: no window off screen or over the tooltip, and the tooltip itself
                // fully on screen.
                this.Check(compares.Count > 0 && offScreen == 0 && onTip == 0 && tipOn,
                    $"t1903 {label}: off screen {offScreen}, over the tooltip {onTip}, tooltip on screen {tipOn} (expected 0, 0, True)");
                yield return SelfTest.Shot("ttip1029-" + label, ArenaBumpsMax);

                // Resets the forced comparison and clears it, so later tests see normal tooltips.
                ItemTooltip.Compare.ForceShift = false;
                ItemTooltip.Compare.Clear();
                UITooltip.HideTooltip();
                yield return SelfTest.W(ArenaBumpsMax);
            }
        }


        /// <summary>
        /// Wraps one Progress so tree predicates can be passed straight to LINQ.
        /// </summary>
        private sealed class TreeScope // t1950
        {
            public int bad; public Progress pr;

            internal void Check(bool ok, string s) { if (!ok) this.bad++; SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL")); }
            internal bool OnRoad(string id) { return RavenTree.OnRoad(this.pr, id); }
            /// <summary>
            /// The "root" link never counts as allocated here.
            /// </summary>
            internal bool AllocatedLink(string l) { return l != "root" && this.pr.Allocated.Contains(l); }
            internal bool VisibleMasteryOutsideClass(Node n) { return n.IsMasteryNotable && !ClassTrees.IsClassNode(n) && TreeAreas.Visible(n, this.pr); }
            internal bool VisibleMastery(Node n) { return n.IsMasteryNotable && TreeAreas.Visible(n, this.pr); }
            /// <summary>
            /// A plain visible node is one that is not skeleton, not a mastery notable and not a
            /// socket.
            /// </summary>
            internal bool VisiblePlain(Node n) { return !TreeAreas.Skeleton(n) && !n.IsMasteryNotable && n.Size != NodeSize.Socket && TreeAreas.Visible(n, this.pr); }
            internal bool MutedAsleep(Node n) { return this.pr.AreaFx.Muted.Contains(n.Id) && RavenTree.Sleeps(this.pr, n); }
            /// <summary>
            /// Takes the node from the first tuple item and ignores the other items.
            /// </summary>
            internal bool NotMuted(ValueTuple<Node, NodeSize, List<Mod>, string> s) { return !this.pr.AreaFx.Muted.Contains(s.Item1.Id); }
            internal bool Muted(Node n) { return this.pr.AreaFx.Muted.Contains(n.Id); }
            internal bool OpenMasteryNotable(Node n) { return n.Size == NodeSize.Notable && n.IsMasteryNotable && !this.pr.Allocated.Contains(n.Id); }
            internal bool Awake(Node n) { return !RavenTree.Sleeps(this.pr, n); }
            /// <summary>
            /// Looks the id up in Tree.Nodes directly, so the id must exist there.
            /// </summary>
            internal bool OpenNonSocket(string id) { return Tree.Nodes[id].Size != NodeSize.Socket && !this.pr.Allocated.Contains(id); }
        }


        /// <summary>
        /// Compares squared distances with R*R, which avoids square roots. For example, R 100 and
        /// an offset of (60, 80) give 10000 &lt;= 10000, which is inside.
        /// </summary>
        private sealed class RadiusScope
        {
            public float R; public Node centre; public SelfTest.TreeScope tree;

            internal bool InRadius(Node n)
            {
                // Class nodes are never in the radius, but DistanceSq below measures them anyway.
                return !ClassTrees.IsClassNode(n) && (n.Pos - this.centre.Pos).sqrMagnitude <= this.R * this.R;
            }

            internal float DistanceSq(Node n)
            {
                return (n.Pos - this.centre.Pos).sqrMagnitude;
            }
        }


        /// <summary>
        /// mid is the junction node, k the node under test, and otherAllocatedCheck caches the
        /// delegate FitsJunction uses.
        /// </summary>
        private sealed class JunctionScope // t186
        {
            public string mid; public Node k; public SelfTest.RadiusScope radius;
            public Func<string, bool> otherAllocatedCheck;

            // A small node fitted around the junction, its other links dormant.
            internal bool FitsJunction(Node n)
            {
                // The node must be off the road, unallocated, small and linked to mid. The
                // delegate is built once and cached, and a check a caller set in advance is used
                // instead of OtherAllocated.
                if (!RavenTree.OnRoad(this.radius.tree.pr, n.Id) && !this.radius.tree.pr.Allocated.Contains(n.Id)
                    && n.Size == NodeSize.Small && Tree.Around(n).Contains(this.mid)) return !Tree.Around(n).Any(this.otherAllocatedCheck ?? (this.otherAllocatedCheck = this.OtherAllocated));
                return false;
            }

            /// <summary>
            /// mid itself is ignored, so only allocated links other than the junction disqualify a
            /// node.
            /// </summary>
            internal bool OtherAllocated(string l) { return l != this.mid && this.radius.tree.pr.Allocated.Contains(l); }
            /// <summary>
            /// Keeps neighbours other than k whose link list does not include mid.
            /// </summary>
            internal bool OtherWithoutMid(ValueTuple<Node, List<string>> o) { return o.Item1 != this.k && !o.Item2.Contains(this.mid); }
        }


        private sealed class LumScope
        {
            public Node c; public SelfTest.RadiusScope radius;

            /// <summary>
            /// Scales the squared radius by LumShare, so the real reach is R times its square root.
            /// For example, LumShare 0.25 gives half of R.
            /// </summary>
            internal bool InLum(Node m)
            {
                return (m.Pos - this.c.Pos).sqrMagnitude <= this.radius.R * this.radius.R * LumShare;
            }
        }


        private sealed class ChargeScope // t372,t375
        {
            /// <summary>
            /// charged latches true once charging is seen, and routed is how many inputs the skill
            /// buttons routed during the hold.
            /// </summary>
            public Player p; public bool charged; public int routed;

            internal void Hold(bool b0, bool b1, bool b2)
            {
                // The test button state lasts for exactly one SetControls call, and finally clears
                // it even if that call throws, so later frames read normal input.
                SkillButtons.TestDown = new[] { b0, b1, b2 };
                try { this.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); }
                finally { SkillButtons.TestDown = null; }
            }

            internal void Release()
            {
                // Same call without a test override, so the buttons read as released.
                this.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }

            internal IEnumerator HoldCharge()
            {
                this.charged = false;
                int r0 = SkillButtons.Routed;
                float t0 = Time.time;
                // Presses the third button again every frame for ArenaFlat seconds, because the
                // state lasts one call; charged stays true once ShieldOps.Charging has been seen
                // even once.
                while (Time.time - t0 < ArenaFlat) { this.Hold(false, false, true); if (ShieldOps.Charging) this.charged = true; yield return null; }
                this.routed = SkillButtons.Routed - r0;
                // Releases, waits for the skill to settle, and tops up stamina so the next step
                // starts fresh.
                this.Release(); yield return W(0.6f);
                this.p.AddStamina(500);
            }
        }


        private sealed class ButtonScope // t376
        {
            public Player p;

            internal void Hold(bool b0, bool b1, bool b2)
            {
                SkillButtons.TestDown = new[] { b0, b1, b2 };
                try { this.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); }
                finally { SkillButtons.TestDown = null; }
            }

            internal void Release()
            {
                this.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }

            /// <summary>
            /// Passes only if the press was not refused (Idled unchanged), was routed at least
            /// once, the skill iid is live, and cast still reports true. A k outside 0..2 presses
            /// no button.
            /// </summary>
            internal IEnumerator CastByButton(int k, string iid, string name, Func<bool> cast)
            {
                // Refills eitr and stamina first so the cost cannot block the cast, and records
                // the counters as baselines.
                this.p.AddEitr(600); this.p.AddStamina(500);
                int idled = SkillButtons.Idled, routed = SkillButtons.Routed;
                this.Hold(k == 0, k == 1, k == 2); yield return W(0.1f); this.Release();
                // Waits up to 4 s for the cast, then up to 4 s for the attack to end, then settles
                // before reading the counters.
                yield return SpWait(() => cast(), 4f);
                yield return SpWait(() => !this.p.InAttack(), 4f);
                yield return W(0.6f);
                Ac(SkillButtons.Idled == idled && SkillButtons.Routed > routed && SkillButtons.IsLive(iid) && cast(),
                    $"{name} by its button: refused {SkillButtons.Idled - idled}, routed {SkillButtons.Routed - routed}, live {SkillButtons.IsLive(iid)}, cast {cast()}");
            }
        }


        private sealed class SummonScope // t434
        {
            /// <summary>
            /// before is a snapshot of the characters taken before casting; warded0 and warded1 are
            /// StaffSpells.Casts baselines taken before each of two casts.
            /// </summary>
            public HashSet<Character> before;
            public int warded0, warded1;
            /// <summary>
            /// Any non-player character missing from the snapshot counts as summoned.
            /// </summary>
            internal bool AnyNew() { return Character.GetAllCharacters().Any(c => c != null && !this.before.Contains(c) && !c.IsPlayer()); }
            internal bool CastAfterFirst() { return StaffSpells.Casts > this.warded0; }
            internal bool IsNew(Character c) { return c != null && !this.before.Contains(c) && !c.IsPlayer(); }
            internal bool CastAfterSecond() { return StaffSpells.Casts > this.warded1; }
        }


        private sealed class PanelScope // t630,t635,t636
        {
            public int bad; public InventoryGui gui; public RectTransform weight; public Transform panel;
            public CraftingStation st; public Player p; public Inventory inv; public ItemDrop.ItemData magic, plain;

            internal void Check(bool ok, string s) { if (!ok) this.bad++; SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL")); }
            /// <summary>
            /// Armour resolves to the armour label's parent, Weight to the stored rect, and any
            /// other name to a child of panel. The result is "name top..bottom" from the
            /// world-corner y values, or "name -" when missing or inactive.
            /// </summary>
            internal string Span(string name)
            {
                var rt = name == "Armour" ? (this.gui.m_armor ? this.gui.m_armor.transform.parent as RectTransform : null) :
                         name == "Weight" ? this.weight : this.panel.Find(name) as RectTransform;
                if (!rt || !rt.gameObject.activeInHierarchy) return name + " -";
                var c = new Vector3[4]; rt.GetWorldCorners(c);
                return $"{name} {c[2].y:0}..{c[0].y:0}";
            }

            /// <summary>
            /// Raycasts at the plate's centre and logs every hit, with * marking objects inside the
            /// plate, plus the plate's images and parent canvas groups. It returns the hit names
            /// joined by " &gt; " in raycast order.
            /// </summary>
            internal string HitsOver(string name)
            {
                var rt = this.panel.Find(name) as RectTransform;
                if (!rt || EventSystem.current == null) return "-";
                var c = new Vector3[4]; rt.GetWorldCorners(c);
                var can = rt.GetComponentInParent<Canvas>();
                // The centre is the midpoint of the bottom-left and top-right corners; overlay
                // canvases pass a null camera to WorldToScreenPoint.
                var screen = RectTransformUtility.WorldToScreenPoint(can && can.renderMode != RenderMode.ScreenSpaceOverlay ? can.worldCamera : null, (c[0] + c[2]) * 0.5f);
                var hits = new List<RaycastResult>();
                EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = screen }, hits);
                foreach (var h in hits)
                {
                    var g = h.gameObject.GetComponent<Graphic>();
                    var hc = h.gameObject.GetComponentInParent<Canvas>();
                    SelfTest.Line($"    hit {h.gameObject.name}{(h.gameObject.transform.IsChildOf(rt) ? "*" : "")}: canvas {hc?.name} order {hc?.sortingOrder} depth {h.depth}, raycastTarget {g?.raycastTarget}, path {SelfTest.PathOf(h.gameObject.transform)}");
                }
                // Everything in the plate that could block the cursor, whether it is the plate's target.
                foreach (var g in rt.GetComponentsInChildren<Image>(true))
                    SelfTest.Line($"    plate image {g.name}: enabled {((Behaviour)g).enabled}, active {g.gameObject.activeInHierarchy}, raycastTarget {g.raycastTarget}, alpha {g.color.a:0.##}, size {g.rectTransform.rect.size}");
                foreach (var cg in rt.GetComponentsInParent<CanvasGroup>(true))
                    SelfTest.Line($"    canvas group {cg.name}: blocksRaycasts {cg.blocksRaycasts}, interactable {cg.interactable}, alpha {cg.alpha:0.##}");
                var dropArea = this.gui.m_dropButton ? ((Component)this.gui.m_dropButton).transform : null;
                SelfTest.Line($"    plate path {SelfTest.PathOf(rt)}; drop area path {(dropArea ? SelfTest.PathOf(dropArea) : "-")}");
                return string.Join(" > ", hits.Select(h => h.gameObject.name + (h.gameObject.transform.IsChildOf(rt) ? "*" : "")).ToArray());
            }
            /// <summary>
            /// Calls the player's SetCraftingStation with the stored station through Traverse; does
            /// nothing when there is no station.
            /// </summary>
            internal void CloseStation()
            {
                if (this.st != null)
                    Traverse.Create(this.p).Method("SetCraftingStation", new object[] { this.st }).GetValue();
            }
            /// <summary>
            /// Writes the grid position directly, with no occupancy check, then calls Changed.
            /// </summary>
            internal void MoveTo(ItemDrop.ItemData it, int x, int y) { it.m_gridPos = new Vector2i(x, y); this.inv.Changed(false, false); }
            /// <summary>
            /// Matches by reference to the stored magic or plain item, not by name.
            /// </summary>
            internal bool IsMagic(ValueTuple<ItemDrop.ItemData, Color> r) { return r.Item1 == this.magic; }
            internal bool IsPlain(ValueTuple<ItemDrop.ItemData, Color> r) { return r.Item1 == this.plain; }
        }


        private sealed class BowScope // t812,t816
        {
            /// <summary>
            /// bow may be null; MentionsBow then falls back to the finewood bow name token.
            /// </summary>
            public int bad; public ItemDrop.ItemData bow;

            internal void Check(bool ok, string s) { if (!ok) this.bad++; SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL")); }
            /// <summary>
            /// Localizes the bow's shared name, or the fallback token, and looks for it as a
            /// substring of the line.
            /// </summary>
            internal bool MentionsBow(string l) { return l.Contains(Localization.instance.Localize(this.bow?.m_shared?.m_name ?? "$item_bow_finewood")); }
        }


        private sealed class MasterySwitchScope // t576
        {
            public int bad; public CraftMasterySwitches.Entry entry;

            internal void Check(bool ok, string s) { if (!ok) this.bad++; SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL")); }
            /// <summary>
            /// A node with no options never offers the entry.
            /// </summary>
            internal bool Offers(Node n) { return n.Options != null && n.Options.Contains(this.entry.Option); }
        }


        private sealed class StaffVolley // t1028 which the staff's projectile skill reads
        {
            public Vector3 dir; public SelfTest.StaffScope staff;

            /// <summary>
            /// Resets the shared u24 records, points the player at the target and starts a staff
            /// attack. Recording stays on only while the attack and its 4 s of waits run.
            /// </summary>
            internal IEnumerator Fire()
            {
                SelfTest.u24Hits.Clear(); SelfTest.u24Born.Clear(); SelfTest.u24Other = 0; SelfTest.u24Splinter = 0;
                if (SelfTest.u24Target != null)
                {
                    // Health is set to 1e6 so the target survives the whole volley.
                    SelfTest.u24Target.SetHealth(1e6f);
                    // The aim point is placed back along dir by the target's radius plus
                    // ArenaFlat, then dropped to the ground before aiming.
                    var spot = SelfTest.u24Target.transform.position - this.dir * (SelfTest.u24Target.GetRadius() + ArenaFlat);
                    spot.y = SelfTest.RcGround(spot);
                    yield return SelfTest.RcAimAt(this.staff.p, spot);
                }
                this.staff.p.AddEitr(999f); this.staff.p.AddStamina(999f);
                SelfTest.u24Rec = true;
                bool started = this.staff.p.StartAttack(null, false);
                // Forty 0.1 s waits give the projectiles about 4 s to land while recording is on.
                for (float t = 0; t < 4f; t += 0.1f) yield return SelfTest.W(0.1f);
                SelfTest.u24Rec = false;
                if (!started) SelfTest.Line("  ! the staff attack did not start");
            }
        }

        private sealed class BowSocketScope // t1028 a marked socket that takes an "X Damage with Bows" notable
        {
            public Progress pr;

            internal bool TakesBowDamage(Node n)
            {
                // Needs an unallocated, non-mastery node with a DamagePct mod that is either
                // unrestricted (null or empty Overs) or covers Bows or Projectile.
                return !this.pr.Allocated.Contains(n.Id) && !n.IsMastery && n.Mods != null
                    && n.Mods.Any(m => m.Key == Stat.DamagePct &&
                           (m.Overs == null || m.Overs.Length == 0 || m.Overs.Contains(Subject.Bows) || m.Overs.Contains(Subject.Projectile)));
            }
        }


        private sealed class AttributeLine // t1437,t1498 the attribute line with this name
        {
            public string name;

            internal bool Matches(Preview.Line l)
            {
                // Exact, case-sensitive match on the line name.
                return l.Name == this.name;
            }
        }


        private sealed partial class CalloutBand // t1442 the callouts stacked beside one column
        {
            public UnityEngine.Rect band;
            public System.Collections.Generic.List<System.ValueTuple<string, UnityEngine.Rect>> boxes;

            /// <summary>
            /// Checks vertical containment only, with half a pixel of slack. For example, band
            /// 100..200 takes a box at 99.6..200.4, and horizontal position is ignored.
            /// </summary>
            internal bool InBand(System.ValueTuple<string, UnityEngine.Rect> b)
            {
                return b.Item2.yMax <= this.band.yMax + 0.5f && b.Item2.yMin >= this.band.yMin - 0.5f;
            }
        }
    }
}
