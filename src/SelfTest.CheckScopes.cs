/*
 * Helper classes that hold the state one SelfTest check shares between its steps, such as a
 * failure count, the player, an inventory, a recipe or a treasure-map record. They also hold the
 * predicates and coroutines that the check bodies call. The check bodies set the public fields
 * first, because the methods read them without null guards. Most classes count failures in `bad`
 * and print one indented line per check through Line. At, Walk, Hold and Outfit are coroutines:
 * they advance only when a Unity coroutine runner drives them, and they wait across frames between
 * their steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Gear;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Pairs the recipe under test with a snapshot of the drops that existed before crafting,
        /// so drops that appear afterwards can be picked out.
        /// </summary>
        private sealed class CraftCheck
        {
            public int bad;

            /// <summary>
            /// IsNewDrop reads this snapshot without a null check, so it must be filled before that
            /// method is used.
            /// </summary>
            public HashSet<ItemDrop> before;

            public Recipe recipe;

            /// <summary>
            /// Every call prints the text indented by two spaces. A failure also adds one to bad
            /// and appends " ! FAIL", with a single space here where the other check classes use
            /// two.
            /// </summary>
            internal void Check(bool ok, string text)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + text + (ok ? "" : " ! FAIL"));
            }

            internal bool IsNewDrop(ItemDrop d)
            {
                // A drop with no item data yields a null name through ?., so it can only match if
                // the recipe item's name is also null. Matching is by shared name, so quality and
                // stack size are ignored.
                return !before.Contains(d) && d.m_itemData?.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
            }

            internal bool MatchesRecipe(ItemDrop.ItemData i)
            {
                return i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
            }

            /// <summary>
            /// Same comparison as MatchesRecipe: any item with the recipe item's shared name
            /// passes, whatever its quality or stack.
            /// </summary>
            internal bool MatchesRecipeInBag(ItemDrop.ItemData i)
            {
                return i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name;
            }
        }

        /// <summary>
        /// Holds the creature whose ground telegraphs are being checked, and counts failed checks.
        /// </summary>
        private sealed class TelegraphCheck
        {
            public int bad;

            public Character reek;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool FollowsReek(GroundTelegraph t)
            {
                // A null telegraph is rejected before Follows is read, and the match is by
                // reference to reek.
                return t != null && t.Follows == reek;
            }
        }

        /// <summary>
        /// Runs one portal trip with the TeleportAll global key set or cleared as asked. It then
        /// judges whether the trip started and whether the iron ore in the bag shrank.
        /// </summary>
        private sealed class TeleportAllScope
        {
            public ZoneSystem zs;

            public Vector3 home;

            public TeleportWorld ta;

            /// <summary>
            /// toll means the portal is expected to take some ore. Without toll, the ore count must
            /// come out exactly unchanged.
            /// </summary>
            internal IEnumerator At(string what, bool modifier, bool expect, bool toll = false)
            {
                // The key is changed only when it differs from the wanted state, so a matching
                // state causes no key traffic.
                if (modifier && !zs.GetGlobalKey(GlobalKeys.TeleportAll))
                {
                    zs.SetGlobalKey(GlobalKeys.TeleportAll);
                }

                if (!modifier && zs.GetGlobalKey(GlobalKeys.TeleportAll))
                {
                    zs.RemoveGlobalKey(GlobalKeys.TeleportAll);
                }

                // Polls up to ten times for the key to read back as wanted. If it never does, the
                // trip goes ahead anyway, and the report line shows the key's real value.
                for (int i = 0; i < 10 && zs.GetGlobalKey(GlobalKeys.TeleportAll) != modifier; i++)
                {
                    yield return W(0.2f);
                }

                Player me = Player.m_localPlayer;
                // The player is pulled back to home when more than five metres away, so every trip
                // starts from the same spot beside the portal.
                if (Vector3.Distance(me.transform.position, home) > 5f)
                {
                    me.TeleportTo(home, me.transform.rotation, false);
                    for (int i = 0; i < 40 && me.IsTeleporting(); i++)
                    {
                        yield return W(0.25f);
                    }
                }

                yield return W(2.5f);
                // Clearing lastMessage means the message in the report cannot be a leftover from
                // an earlier step.
                lastMessage = null;
                // Both teleportability flags are only printed in the report line; they do not
                // decide pass or fail.
                bool inv = me.GetInventory().IsTeleportable(false);
                bool pl = me.IsTeleportable(false);
                // The iron ore in the bag, over every stack.
                int OreCount() => me.GetInventory().GetAllItems().Where(x => x.m_dropPrefab?.name == "IronOre").Sum(x => x.m_stack);
                int before = OreCount();
                ta.Teleport(me);
                // Read straight after the Teleport call, so went records whether a teleport
                // started, not whether it finished.
                bool went = me.IsTeleporting();
                for (int i = 0; i < 60 && me.IsTeleporting(); i++)
                {
                    yield return W(0.25f);
                }

                int after = OreCount();
                // With toll, before 20 and after 15 passes as long as went equals expect. Without
                // toll, 20 and 20 is the only passing pair.
                Ac(went == expect && (toll ? after < before : after == before), $"{what}: key TeleportAll {zs.GetGlobalKey(GlobalKeys.TeleportAll)}, bag passes {inv}, player passes {pl}, went {went}, message '{lastMessage}', ore {before} -> {after} (expected went {expect}, {(toll ? "the portal's cut taken" : "no cut")})");
                // Tops ore back up to 20 in the first ore stack so the next call starts from the
                // same amount. For example, after 15 adds 5. If no ore stack is left, nothing is
                // added.
                if (after < 20)
                {
                    ItemDrop.ItemData item = me.GetInventory().GetAllItems().FirstOrDefault((ItemDrop.ItemData x) => x.m_dropPrefab?.name == "IronOre");
                    if (item != null)
                    {
                        item.m_stack += 20 - after;
                        me.GetInventory().Changed(false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the player whose projectiles are inspected, and counts failed checks.
        /// </summary>
        private sealed class ProjectileCheck
        {
            public int bad;

            public Player p;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal bool IsOwnChangedShot(Projectile x)
            {
                // Only shots owned by p that have a visual and have m_changedVisual set pass.
                return x != null && x.m_owner == p && x.m_visual != null && x.m_changedVisual;
            }
        }

        /// <summary>
        /// Fills inventory grids with swords, then probes every shown cell for whether hovering it
        /// opens that cell's own tooltip beside the pointer.
        /// </summary>
        private sealed class TooltipsInInventoryScope
        {
            public int bad;

            public Inventory inv;

            public Player p;

            public InventoryGui gui;

            /// <summary>
            /// Counts screenshots across every Walk call on this object, so the cap of three covers
            /// all modes together.
            /// </summary>
            public int shots;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Puts one SwordIron into every active grid element whose cell in into is empty. Cells
            /// that are already occupied are left alone.
            /// </summary>
            internal void Fill(InventoryGrid grid, Inventory into)
            {
                int spin = 0;
                foreach (InventoryElement el in grid.m_elements)
                {
                    if (el == null || !el.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Vector2i at = el.Position;
                    if (into.GetItemAt(at.x, at.y) == null)
                    {
                        // The player's own inventory is filled through GiveRaw. Any other
                        // inventory gets a direct AddItem stamped with the player's ID and name.
                        ItemDrop.ItemData one = into == inv ? GiveRaw(p, "SwordIron") : into.AddItem("SwordIron", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                        // The first failed add, for example on a full inventory, ends the whole
                        // fill.
                        if (one == null)
                        {
                            return;
                        }

                        one.m_gridPos = at;
                        // spin advances only for cells actually filled, so qualities cycle 1, 2,
                        // 3, 4, 1 over the placed swords.
                        one.m_quality = 1 + (spin++ % 4);
                        into.Changed(false, false);
                    }
                }
            }

            /// <summary>
            /// Hovers six points of each cell and raycasts from each. It records what is hit, which
            /// tooltip opens, and where its panel lands relative to the pointer. It finishes with
            /// four checks that add to bad.
            /// </summary>
            internal IEnumerator Walk(string mode)
            {
                UnityEngine.EventSystems.EventSystem es = UnityEngine.EventSystems.EventSystem.current;
                // Only active elements that carry a tooltip component are probed.
                List<InventoryElement> cells = gui.GetComponentsInChildren<InventoryElement>(false).Where((InventoryElement e) => e != null && e.m_tooltip != null).ToList();
                Line($"== {mode}: {cells.Count} shown cells, screen {Screen.width}x{Screen.height}, canvas {gui.GetComponentInParent<Canvas>()?.rootCanvas?.renderMode}");
                List<UnityEngine.EventSystems.RaycastResult> hits = new List<UnityEngine.EventSystems.RaycastResult>();
                (string Label, float X, float Y)[] points = new (string, float, float)[]
                {
                    ("centre", 0.5f, 0.5f),
                    ("top-left", 0f, 1f),
                    ("top-right", 1f, 1f),
                    ("bottom-left", 0f, 0f),
                    ("bottom-right", 1f, 0f),
                    ("top-right-inner", 0.85f, 0.85f),
                };
                Dictionary<string, int> tops = new Dictionary<string, int>();
                int foreignHits = 0;
                int otherOwner = 0;
                int far = 0;
                int spreadBad = 0;
                int tested = 0;
                int noTip = 0;
                int closed = 0;
                int printed = 0;
                float worstFar = 0f;
                float worstSpread = 0f;
                foreach (InventoryElement el in cells)
                {
                    RectTransform me = el.transform as RectTransform;
                    Rect cell = TooltipBeside.ScreenRect(me);
                    // Corner points sit inside the cell by the larger of 2 px and 5% of the width.
                    // For example, a 70 px cell gets 3.5 px.
                    float inset = Mathf.Max(2f, cell.width * 0.05f);
                    string where = TcPath(el.transform, gui.transform);
                    bool hasText = el.m_tooltip.m_text != "" || el.m_tooltip.m_topic != "";
                    float panelDxMin = float.MaxValue;
                    float panelDxMax = float.MinValue;
                    List<string> line = new List<string>();
                    foreach ((string Label, float X, float Y) in points)
                    {
                        // For X = 0.85, xMin = 100 and width 70: 100 + 59.5 − 3.5 = 156. A point
                        // with X = 0 lands at xMin + inset, and X = 0.5 takes the exact centre.
                        float x = X == 0.5f ? cell.center.x : X <= 0.5f ? cell.xMin + inset + (cell.width * X) : cell.xMin + (cell.width * X) - inset;
                        float y = Y == 0.5f ? cell.center.y : Y <= 0.5f ? cell.yMin + inset + (cell.height * Y) : cell.yMin + (cell.height * Y) - inset;
                        Vector2 at = new Vector2(x, y);

                        // Hiding the last tooltip and waiting a frame lets every hover start with
                        // no window open.
                        UITooltip.HideTooltip();
                        yield return null;
                        // These shared fields carry the probe's pointer position and stay set
                        // until the loop ends, where tcOn is cleared.
                        tcPointer = at;
                        tcOn = true;
                        hits.Clear();
                        // hits[0] is the front-most object, because EventSystem sorts raycast
                        // results front first.
                        es.RaycastAll(new UnityEngine.EventSystems.PointerEventData(es) { position = at }, hits);
                        GameObject hit = hits.Count > 0 ? hits[0].gameObject : null;
                        // A point that hits nothing is counted with the foreign hits and skips the
                        // hover.
                        if (hit == null)
                        {
                            foreignHits++;
                            Line($"  {where} {Label}: nothing is hit at {at}");
                            continue;
                        }

                        // A hit counts as the cell's own when it is the cell or any descendant of
                        // it.
                        bool own = hit == el.gameObject || hit.transform.IsChildOf(el.transform);
                        string name = own ? (hit == el.gameObject ? "<cell>" : TcPath(hit.transform, el.transform)) : TcPath(hit.transform, gui.transform);
                        string hitKey = Label + " -> " + (own ? "own " + name : "OTHER " + name);
                        // Tallies hits per point label and target for the sorted summary printed
                        // at the end.
                        tops[hitKey] = tops.TryGetValue(hitKey, out int q) ? q + 1 : 1;
                        // The array starts at the hit object and walks upward, so up[0] is the
                        // nearest tooltip.
                        UITooltip[] up = hit.GetComponentsInParent<UITooltip>();
                        // A foreign hit is logged but still hovered below, using whatever tooltips
                        // lie above the hit object.
                        if (!own)
                        {
                            foreignHits++;
                            Line($"  {where} {Label}: hit {TcPath(hit.transform, gui.transform)}, not the cell; tooltips up from it: {string.Join(AgComma, up.Select(t => TcPath(t.transform, gui.transform)).ToArray())}");
                        }
                        else if (up.Length == 0 || up[0] != el.m_tooltip)
                        {
                            otherOwner++;
                            Line($"  {where} {Label}: first tooltip up from {name} is " + (up.Length > 0 ? TcPath(up[0].transform, gui.transform) : AgNone) + ", not the cell's");
                        }

                        // A cell whose text and topic are both empty adds to noTip once per point,
                        // without a hover.
                        if (!hasText)
                        {
                            noTip++;
                            continue;
                        }

                        UnityEngine.EventSystems.PointerEventData data = new UnityEngine.EventSystems.PointerEventData(es)
                        {
                            position = at,
                            pointerEnter = hit,
                        };
                        UITooltip[] touched = up;
                        // Each tooltip from the hit object upward gets a pointer-enter, the way
                        // the real pointer would reach them.
                        for (int i = 0; i < touched.Length; i++)
                        {
                            touched[i].OnPointerEnter(data);
                        }

                        GameObject win = UITooltip.m_tooltip;
                        UITooltip cur = UITooltip.m_current;
                        if (win == null || cur == null)
                        {
                            noTip++;
                            Line($"  {where} {Label}: hover on {name} opened no tooltip");
                            continue;
                        }

                        // The window is forced active, then left alone for five frames so any
                        // logic that would close or move it has run before measuring.
                        win.SetActive(true);
                        for (int rest = 0; rest < 5; rest++)
                        {
                            yield return null;
                        }

                        win = UITooltip.m_tooltip;
                        cur = UITooltip.m_current;
                        if (win == null || !win.activeSelf)
                        {
                            closed++;
                            Line($"  {where} {Label}: the tooltip closed itself while the pointer stayed on {name}");
                            continue;
                        }

                        tested++;
                        // The panel measured is the window's first child.
                        RectTransform panel = win.transform.GetChild(0) as RectTransform;
                        Rect shown = TooltipBeside.ScreenRect(panel);
                        int side = TooltipBeside.Side(cur);
                        // dx and dy are zero while the pointer lies within the panel's span on
                        // that axis. For example, panel xMin 300 with x 250 gives dx 50, and with
                        // y inside, the gap is 50.
                        float dx = Mathf.Max(shown.xMin - x, 0f, x - shown.xMax);
                        float dy = Mathf.Max(shown.yMin - y, 0f, y - shown.yMax);
                        float gap = Mathf.Sqrt((dx * dx) + (dy * dy));
                        // The panel's left edge minus the pointer x. Its minimum and maximum over
                        // the points of one cell give the spread.
                        float relX = shown.xMin - x;
                        if (relX < panelDxMin)
                        {
                            panelDxMin = relX;
                        }

                        if (relX > panelDxMax)
                        {
                            panelDxMax = relX;
                        }

                        // Only side-0 tooltips are judged by distance: a cell width of 70 flags
                        // any gap over 140 px.
                        bool offside = side == 0 && gap > cell.width * 2f;
                        if (side == 0 && gap > worstFar)
                        {
                            worstFar = gap;
                        }

                        // A tooltip that belongs to another element also counts as far, even when
                        // it is close.
                        if (offside || cur != el.m_tooltip)
                        {
                            far++;
                            Line($"  FAR {where} {Label}: pointer ({x:0},{y:0}), cell {Rr(cell)}, tooltip {Rr(shown)}, gap {gap:0}px, side {side}, hit {name}, owner {TcPath(cur.transform, gui.transform)}");
                            // The compare happens before the increment, so the shots are named
                            // far-1 to far-3 and then stop.
                            if (shots++ < 3)
                            {
                                yield return Shot("tipcorner-far-" + shots, 0.3f);
                            }
                        }

                        line.Add($"{Label} gap {gap:0} rel {shown.xMin - x:0},{shown.yMin - y:0} side {side}");
                    }

                    // A cell with no measured point keeps the float.MaxValue start and gets spread
                    // 0.
                    float spread = panelDxMin == float.MaxValue ? 0f : panelDxMax - panelDxMin;

                    // Cells whose tooltip reports a non-zero side are treated as equipment and
                    // skipped in the spread checks.
                    bool equipment = el.m_tooltip != null && TooltipBeside.Side(el.m_tooltip) != 0;
                    if (!equipment && spread > worstSpread)
                    {
                        worstSpread = spread;
                    }

                    if (!equipment && spread > cell.width)
                    {
                        spreadBad++;
                        Line($"  SPREAD {where}: the tooltip's x against the pointer moves by {spread:0}px between points of one cell: {string.Join("; ", line.ToArray())}");
                    }

                    // printed is shared, so equipment samples use whatever is left of a seven-line
                    // budget after up to four plain samples.
                    if (printed < 4 && line.Count > 0 && !equipment)
                    {
                        printed++;
                        Line($"  sample {where} cell {Rr(cell)}: " + string.Join("; ", line.ToArray()));
                    }

                    if (equipment && printed < 7 && line.Count > 0)
                    {
                        printed++;
                        Line($"  sample (equipment) {where} cell {Rr(cell)}: " + string.Join("; ", line.ToArray()));
                    }
                }

                UITooltip.HideTooltip();
                tcOn = false;
                foreach (KeyValuePair<string, int> k in tops.OrderBy(k => k.Key))
                {
                    Line($"  hit {k.Key}: {k.Value}");
                }

                Line($"  {mode}: hovers measured {tested}, without a tooltip {noTip}, closed by themselves {closed}, worst gap pointer-tooltip outside the equipment window {worstFar:0}px, worst x spread inside one cell {worstSpread:0}px");
                // Foreign hits include points that hit nothing, as counted above.
                Check(foreignHits == 0, $"{mode}: every corner of every cell hits the cell itself ({foreignHits} did not)");
                Check(otherOwner == 0, $"{mode}: the cell's own tooltip owns every hit ({otherOwner} did not)");
                Check(far == 0, $"{mode}: no tooltip away from the hovered cell ({far} were)");
                Check(spreadBad == 0, $"{mode}: the tooltip's place does not depend on the point of the cell ({spreadBad} cells did)");
            }
        }

        private sealed partial class RingCheck
        {

            public ItemDrop.ItemData ringA;

            /// <summary>
            /// Matches by shared name, so any copy of the same ring passes.
            /// </summary>
            internal bool SameRing(ItemDrop.ItemData r)
            {
                return r.m_shared.m_name == ringA.m_shared.m_name;
            }
        }

        private sealed partial class Tally
        {

            /// <summary>
            /// Prints every result with an OK or FAIL prefix. Count instead records a failure
            /// without printing anything.
            /// </summary>
            internal void Report(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + (ok ? "OK   " : "FAIL ") + s);
            }

            internal void Count(bool ok)
            {
                if (!ok)
                {
                    bad++;
                }
            }
        }

        /// <summary>
        /// Predicates that compare items with one treasure-map record and drops with the cache's
        /// lid position.
        /// </summary>
        private sealed class TreasureMapCheck
        {
            public TreasureMaps.Record rec;

            public TreasureMapCache cache;

            /// <summary>
            /// A comma-separated list of name:count pairs, read by KindCount.
            /// </summary>
            public string kinds;

            public bool rpcAgain;

            internal bool IsThisMap(ItemDrop.ItemData i)
            {
                return TreasureMaps.IdOf(i) == rec.Id;
            }

            internal bool ShowsLevel(string l)
            {
                // A plain substring match on the invariant-culture number, so level 3 matches
                // "Level 3" and also "13".
                return l.Contains(rec.Level.ToString(CultureInfo.InvariantCulture));
            }

            internal bool NearLid(ItemDrop d)
            {
                // Full 3D distance to the lid top, with a limit of eight metres.
                return Vector3.Distance(d.transform.position, cache.LidTop) < 8f;
            }

            /// <summary>
            /// For "Coins:3,Ruby:1" and "Ruby" this returns 1. A missing name returns −1, and a
            /// pair with extra colons is skipped. int.Parse throws if the count is not a number.
            /// </summary>
            internal int KindCount(string name)
            {
                foreach (string part in kinds.Split(','))
                {
                    string[] two = part.Split(':');
                    if (two.Length == 2 && two[0] == name)
                    {
                        return int.Parse(two[1], CultureInfo.InvariantCulture);
                    }
                }

                return -1;
            }

            internal bool IsThisMapStill(ItemDrop.ItemData i)
            {
                return TreasureMaps.IdOf(i) == rec.Id;
            }

            internal void SetRpcAgain(bool ok)
            {
                rpcAgain = ok;
            }

            internal bool NearLidAfter(ItemDrop d)
            {
                return Vector3.Distance(d.transform.position, cache.LidTop) < 8f;
            }

            internal bool IsThisMapAfter(ItemDrop.ItemData i)
            {
                return TreasureMaps.IdOf(i) == rec.Id;
            }
        }

        private sealed class MapMarkCheck
        {
            public Vector2 cross;

            public ZoneSystem.LocationInstance at;

            internal bool OffCross(TreasureMapMarks.Drawn d)
            {
                // Chebyshev distance in pixels: with dx 20 and dy 26 the larger value, 26, is at
                // least 25.5, so the mark is off the cross.
                return Mathf.Max(Mathf.Abs(d.Px.x - cross.x), Mathf.Abs(d.Px.y - cross.y)) >= 25f + 0.5f;
            }

            internal bool AtLocation(TreasureMapMarks.Drawn d)
            {
                // Compares only X and Z, so height differences are ignored.
                return Utils.DistanceXZ(d.World, at.m_position) < 1.5f;
            }
        }

        private sealed class KindCheck
        {
            public int bad;

            public List<string> kinds;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            internal int CountOf(string k)
            {
                // Counts exact, case-sensitive matches in the list.
                return kinds.Count(x => x == k);
            }
        }

        private sealed partial class TreeCheck
        {
            public Progress pr;

            internal void Report(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + (ok ? "OK   " : "FAIL ") + s);
            }

            internal bool IsAllocated(Node s)
            {
                // A node counts as allocated when its Id is in pr.Allocated.
                return pr.Allocated.Contains(s.Id);
            }
        }

        private sealed partial class TextMatch
        {
            internal bool ContainsWant(string t)
            {
                // string.Contains here is ordinal and case-sensitive.
                return t.Contains(want);
            }
        }

        private sealed class GearSlotsScope
        {
            public CraftingStation st;

            public Player p;

            public Inventory inv;

            public ItemDrop.ItemData worn;

            public ItemDrop.ItemData hot;

            public ItemDrop.ItemData loose;

            /// <summary>
            /// Calls the player's SetCraftingStation through Harmony's Traverse reflection. Nothing
            /// happens when no station is set.
            /// </summary>
            internal void UseStation()
            {
                if (st != null)
                {
                    Traverse.Create(p).Method("SetCraftingStation", new object[]
                    {
                        st,
                    }).GetValue();
                }
            }

            internal void MoveTo(ItemDrop.ItemData it, int x, int y)
            {
                // The item moves only into an empty cell or a cell it already holds; otherwise the
                // call does nothing.
                if (inv.GetItemAt(x, y) == null || inv.GetItemAt(x, y) == it)
                {
                    it.m_gridPos = new Vector2i(x, y);
                    inv.Changed(false, false);
                }
            }

            internal string Describe((ItemDrop.ItemData, bool) r)
            {
                // For example, (hot, true) gives "hotbar+tip". An item with no role prints its
                // shared name, which is null for a null item.
                return (r.Item1 == worn ? "worn" : r.Item1 == hot ? "hotbar" : r.Item1 == loose ? "bag" : r.Item1?.m_shared?.m_name) + (r.Item2 ? "+tip" : "");
            }
        }

        private sealed class FrameStudyScope
        {
            public float worst;

            /// <summary>
            /// Keeps the longest unscaled frame time seen over real seconds, so time scale has no
            /// effect. worst is never reset, so it accumulates across calls.
            /// </summary>
            internal IEnumerator Hold(float seconds)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < until)
                {
                    worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                    yield return null;
                }
            }
        }

        private sealed class EquipRowsScope
        {
            public Inventory inv;

            public Player p;

            public Gear.Slot[] cells;

            public Vector2i[] spots;

            /// <summary>
            /// If the add fails, this can return an earlier matching item, or null.
            /// </summary>
            internal ItemDrop.ItemData AddAny(GameObject k)
            {
                inv.AddItem(k.name, 1, 1, 0, 0L, "", false, false);
                return inv.GetAllItems().LastOrDefault(i => i.m_dropPrefab?.name == k.name || i.m_shared.m_name == k.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            }

            internal string Describe(Gear.Slot c)
            {
                return c + "=" + (State.Item(p, c)?.m_shared.m_name ?? "-");
            }

            internal bool IsFilled(Gear.Slot c)
            {
                return State.Item(p, c) != null;
            }

            internal Vector2i PosOf(Gear.Slot c)
            {
                return EquipRows.Pos(inv, State.Item(p, c) == null ? c : c);
            }

            /// <summary>
            /// cells and spots are parallel arrays. The check passes only when the slot holds an
            /// item sitting at the spot with the same index.
            /// </summary>
            internal bool AtSpot(int i)
            {
                ItemDrop.ItemData it = State.Item(p, cells[i]);
                return it != null && it.m_gridPos == spots[i];
            }

            internal string DescribeSpot(int i)
            {
                return cells[i] + " " + (State.Item(p, cells[i])?.m_gridPos.ToString() ?? "-") + " (cell " + spots[i] + ")";
            }

            internal ItemDrop.ItemData AddLoose(GameObject k)
            {
                inv.AddItem(k.name, 1, 1, 0, 0L, "", false, false);
                // Returns the last unequipped item with the same shared name, so equipped copies
                // are never picked.
                return inv.GetAllItems().LastOrDefault(i => i.m_shared.m_name == k.GetComponent<ItemDrop>().m_itemData.m_shared.m_name && !i.m_equipped);
            }

            internal bool IsEquippedInBag(ItemDrop.ItemData it)
            {
                // True only for an equipped item whose row lies inside the inventory's height.
                return it != null && it.m_equipped && it.m_gridPos.y < inv.GetHeight();
            }
        }

        /// <summary>
        /// Checks that visual and sound cues fire, using mark as a snapshot of WeaverFx.Shown.
        /// MarkFx must run before the action and ExpectFx after it.
        /// </summary>
        private sealed class ExerciseXpScope
        {
            public int bad;

            public int[] mark;

            public Player p;

            public Quaternion face;

            public GameCamera cam0;

            public bool hud0;

            public float dist0;

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// mark is indexed the same way as WeaverFx.Shown, so it must not be longer than Shown.
            /// </summary>
            internal void MarkFx()
            {
                for (int i = 0; i < mark.Length; i++)
                {
                    mark[i] = WeaverFx.Shown[i];
                }

                // Clearing every Seen set means ExpectFx sees only pieces recorded after this
                // mark.
                foreach (HashSet<string> s in WeaverFx.Seen)
                {
                    s.Clear();
                }
            }

            internal void ExpectFx(string notable, params WeaverFx.Cue[] cues)
            {
                foreach (WeaverFx.Cue c in cues)
                {
                    HashSet<string> seen = WeaverFx.Seen[(int)c];
                    // A cue passes when its counter rose past the mark and at least one piece was
                    // seen since MarkFx.
                    Check(WeaverFx.Shown[(int)c] > mark[(int)c] && seen.Count > 0, $"{notable} look/sound {c}: shown {WeaverFx.Shown[(int)c] - mark[(int)c]}, pieces [{string.Join(AgComma, seen)}] (expected 1+: drawn flash/ring and a sound)");
                }
            }

            /// <summary>
            /// Strips the player, then equips a mage set and feeds them. It then waits while the
            /// staff is wielded and tops up eitr last, so the staff is ready to cast. Any piece
            /// that fails to arrive is simply skipped.
            /// </summary>
            internal IEnumerator Outfit()
            {
                Clear(p);
                string[] pieces = new string[]
                {
                    "HelmetMage",
                    "ArmorMageChest",
                    "ArmorMageLegs",
                    "CapeFeather",
                };
                foreach (string name in pieces)
                {
                    ItemDrop.ItemData it = Kit(GiveRaw(p, name));
                    if (it != null)
                    {
                        p.EquipItem(it, true);
                    }
                }

                ItemDrop.ItemData food = GiveRaw(p, "YggdrasilPorridge");
                if (food != null)
                {
                    p.EatFood(food);
                }

                ItemDrop.ItemData staff = Kit(GiveRaw(p, "StaffFireball"));
                if (staff != null)
                {
                    yield return Wield(p, staff, 4f);
                }

                p.AddEitr(999f);
            }
        }
    }
}
