/*
 * Holds the state and helper methods that the self-test coroutines share. Each class keeps public
 * fields that callers fill in before using its methods, such as the player, the inventory, a
 * facing direction or the probe item. Most classes also have a failure counter, bad, and a check
 * method that adds one to it on a false result and prints the line through SelfTest.Line with a
 * FAIL suffix. Their coroutines pose the player and camera, place, clear or kill creatures, start
 * attacks and take screenshots. One of them measures where item-tooltip comparison windows sit
 * relative to the tooltip and the screen edges. The predicates filter affixes, nodes, items and
 * preview lines by those preset fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class zp
        {
            /// <summary>
            /// Poses the player to face at on the level plane and tilts the look direction 55
            /// degrees to the left and slightly downward. It saves the HUD hidden flag into hud0
            /// and shortens the camera distance, and qjm puts both back afterwards, so qjl must run
            /// before qjm. When at is within 0.1 m horizontally (sqrMagnitude under 0.01), the
            /// player's own forward is used instead, which keeps LookRotation away from a zero
            /// vector.
            /// </summary>
            internal IEnumerator qjl(Vector3 at)
            {
                Vector3 to = at - p.transform.position;
                // Dropping the height keeps face upright even when at is above or below the
                // player.
                to.y = 0f;
                if (to.sqrMagnitude < 0.01f)
                {
                    to = p.transform.forward;
                }

                to.Normalize();
                face = Quaternion.LookRotation(to);
                Vector3 left = Quaternion.Euler(0f, -55f, 0f) * to;
                // The y is overwritten after the rotation, and normalized only when passed to
                // SetLookDir, so the downward tilt is a fixed share of the final direction.
                left.y = -0.22f;
                p.SetLookDir(left.normalized, 0f);
                // The rotation is written to both the transform and the rigidbody so that the two
                // agree.
                p.transform.rotation = face;
                if (p.m_body != null)
                {
                    p.m_body.rotation = face;
                }

                if (cam0 != null)
                {
                    cam0.m_distance = 3.2f;
                }

                if (Hud.instance != null)
                {
                    hud0 = Hud.instance.m_userHidden;
                    Hud.instance.m_userHidden = true;
                }

                yield return W(0.5f);
                // Writes face again after the wait, so the pose stands as qjl set it whatever
                // turned the player in between.
                p.transform.rotation = face;
                if (p.m_body != null)
                {
                    p.m_body.rotation = face;
                }
            }

            /// <summary>
            /// Re-applies the facing stored by qjl, takes the "weaver-" screenshot, and then
            /// restores the HUD flag from hud0 and the camera distance from dist0.
            /// </summary>
            internal IEnumerator qjm(string name)
            {
                p.transform.rotation = face;
                if (p.m_body != null)
                {
                    p.m_body.rotation = face;
                }

                yield return Shot("weaver-" + name, 0.06f);
                if (Hud.instance != null)
                {
                    Hud.instance.m_userHidden = hud0;
                }

                if (cam0 != null)
                {
                    cam0.m_distance = dist0;
                }
            }
        }

        /// <summary>
        /// Echoes each report line both into sb and through Say. It also tests affixes against the
        /// stat set held in s, which must be set before qjp runs.
        /// </summary>
        private sealed class zq
        {
            public StringBuilder sb;

            public StatSet s;

            public Func<GearEnvelope.RawMod, bool> qjn;

            internal void qjo(string s)
            {
                sb.AppendLine(s);
                SelfTest.Say(s);
            }

            // True when none of the affix's known mods shows in the stat set.
            internal bool qjp(GearEnvelope.Affix a)
            {
                // The method-group delegate is built on first use and cached in qjn, so later
                // calls reuse it. All returns true for an affix with no mods.
                return a.Mods.All(qjn ?? (qjn = qjq));
            }

            internal bool qjq(GearEnvelope.RawMod m)
            {
                // Unknown mods count as absent. A known mod counts as absent when its stat
                // magnitude is under 0.0001, so 0.00005 passes and 0.001 does not.
                return !m.Known || Mathf.Abs(s.Get(m.ToMod().Key)) < 0.0001f;
            }
        }

        /// <summary>
        /// Shared state for one test run: a failure count, the last message kept by qjt, the
        /// inventory and player, and the set of local node ids that qjw matches.
        /// </summary>
        private sealed class zr
        {
            public int bad;

            public string said;

            public Inventory inv;

            public Player p;

            public HashSet<string> mine;

            public Func<ClassNode, bool> qjr;

            internal void qjs(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : " ! FAIL"));
            }

            internal void qjt(string s)
            {
                said = s;
            }

            /// <summary>
            /// Reads row 0 of the inventory grid at column x. It returns whatever GetItemAt gives
            /// for an empty slot.
            /// </summary>
            internal ItemDrop.ItemData qju(int x)
            {
                return inv.GetItemAt(x, 0);
            }

            internal float qjv(PassiveTree.Encounters.Halls.HallsGate g)
            {
                return Vector3.Distance(g.transform.position, p.transform.position);
            }

            /// <summary>
            /// Start nodes are excluded even when their Local id is in mine.
            /// </summary>
            internal bool qjw(ClassNode n)
            {
                return !n.Start && mine.Contains(n.Local);
            }
        }

        /// <summary>
        /// State for the tooltip comparison check: the failure count, whether epic rolls are
        /// enabled, the type that holds the roll methods, and the grid cell and item to hover.
        /// </summary>
        private sealed class zt
        {
            public int bad;

            public bool epic;

            public Type api;

            public InventoryGrid grid;

            public ItemDrop.ItemData probe;

            internal void qjx(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Rerolls the item through two methods looked up by name on api. RollMagicItemJson
            /// receives 5, the item and 0f, and its string result is handed to ApplyMagicItemJson,
            /// whose boolean result is returned. When epic is off or the item is null, it returns
            /// false without calling anything. A missing method, a failed cast or a thrown call is
            /// logged and also gives false.
            /// </summary>
            internal bool qjy(ItemDrop.ItemData it)
            {
                if (!epic || it == null)
                {
                    return false;
                }

                try
                {
                    string tj = (string)AccessTools.Method(api, "RollMagicItemJson").Invoke(null, new object[] { 5, it, 0f });
                    return (bool)AccessTools.Method(api, "ApplyMagicItemJson").Invoke(null, new object[] { it, tj });
                }
                catch (Exception ex)
                {
                    SelfTest.Line("  ! epic roll: " + ex.Message);
                    return false;
                }
            }

            // A fresh tooltip may not be active after one hover, so the cell is shown up to three times, then once more.
            internal IEnumerator qjz(string label)
            {
                PassiveTree.UI.ItemTooltip.Compare.Clear();
                for (int k = 0; k < 3 && (!(UITooltip.m_tooltip != null) || !UITooltip.m_tooltip.activeInHierarchy); k++)
                {
                    yield return SelfTest.SgShow(grid, probe);
                }

                // One more hover happens after the loop, even when the tooltip is already up.
                yield return SelfTest.SgShow(grid, probe);
                // ForceShift is set before the 0.8 s wait, and every exit path clears it together
                // with Compare.
                PassiveTree.UI.ItemTooltip.Compare.ForceShift = true;
                yield return SelfTest.W(0.8f);
                GameObject tt = UITooltip.m_tooltip;
                // A missing tooltip, or one without children, counts as one failure and skips both
                // layout checks.
                if (tt == null || tt.transform.childCount == 0)
                {
                    qjx(false, label + ": no tooltip");
                    PassiveTree.UI.ItemTooltip.Compare.ForceShift = false;
                    PassiveTree.UI.ItemTooltip.Compare.Clear();
                    UITooltip.HideTooltip();
                    yield break;
                }

                List<string> kids = new List<string>();
                foreach (Transform c in tt.transform)
                {
                    kids.Add(c.name + (c.gameObject.activeSelf ? "" : "(off)"));
                }

                SelfTest.Line("  " + label + ": tooltip children: " + string.Join(SelfTest.AgComma, kids.ToArray()));
                // The tooltip's own box is taken from its first child. Comparison windows are
                // measured against this box.
                Rect tip = TooltipBeside.ScreenRect(tt.transform.GetChild(0) as RectTransform);
                // Without a current hover element the cell rect is Rect.zero. It is only printed.
                Rect cell = UITooltip.m_current != null
                    ? TooltipBeside.ScreenRect(UITooltip.m_current.transform as RectTransform)
                    : Rect.zero;
                // Passing true includes inactive comparison windows, so hidden ones are still
                // counted and measured.
                List<RectTransform> comps = tt.GetComponentsInChildren<RectTransform>(true)
                    .Where(delegate (RectTransform t) { return t.name == "PT_Compare"; })
                    .ToList();
                int off = 0;
                int over = 0;
                int below = 0;
                int above = 0;
                int right = 0;
                int beside = 0;
                foreach (RectTransform cmp in comps)
                {
                    RectTransform body = cmp.Cast<Transform>()
                        .FirstOrDefault(delegate (Transform c) { return c.name == "TooltipBodySurface"; })
                        as RectTransform;
                    // The window is the contents body, stretched down to the use hint when there is one.
                    Rect r = TooltipBeside.ScreenRect(body != null ? (RectTransform)(Transform)body : cmp);
                    RectTransform hint = cmp.Cast<Transform>()
                        .FirstOrDefault(delegate (Transform c) { return c.name == "PT_UseHint"; })
                        as RectTransform;
                    // If r runs from y 300 up to 500 and the hint starts at y 240, shown runs from
                    // 240 to 500. With no hint, shown equals r.
                    Rect shown = hint != null
                        ? Rect.MinMaxRect(r.xMin, Mathf.Min(r.yMin, TooltipBeside.ScreenRect(hint).yMin), r.xMax, r.yMax)
                        : r;
                    // Edges get a 1-pixel tolerance, so a window whose xMin is -0.5 still counts
                    // as on screen.
                    bool os = shown.xMin < -1f || shown.yMin < -1f
                        || shown.xMax > Screen.width + 1f || shown.yMax > Screen.height + 1f;
                    if (os)
                    {
                        off++;
                    }

                    if (shown.Overlaps(tip))
                    {
                        over++;
                    }

                    // Placement uses r, the body without the hint, and gives each window exactly
                    // one class: below if its top is within 1 px of the tooltip's bottom or lower,
                    // above if its bottom is within 1 px of the tooltip's top or higher, and
                    // beside otherwise. Being right of the tooltip is counted separately.
                    if (r.yMax <= tip.yMin + 1f)
                    {
                        below++;
                    }
                    else if (r.yMin >= tip.yMax - 1f)
                    {
                        above++;
                    }
                    else
                    {
                        beside++;
                    }

                    if (r.xMin >= tip.xMax - 1f)
                    {
                        right++;
                    }

                    SelfTest.Line("    comparison window " + SelfTest.gjv(shown) + (os ? " off screen" : ""));
                }

                bool fit = tip.xMin >= -1f && tip.yMin >= -1f
                    && tip.xMax <= Screen.width + 1f && tip.yMax <= Screen.height + 1f;
                SelfTest.Line(string.Format("    cell {0}, tooltip {1} (on screen {2})",
                    SelfTest.gjv(cell), SelfTest.gjv(tip), fit));
                // Passes only when at least one window exists and every window is both beside and
                // right of the tooltip. With two windows where one sits below, beside is 1 against
                // a count of 2, and the check fails.
                qjx(comps.Count > 0 && beside == comps.Count && right == comps.Count && below == 0 && above == 0,
                    string.Format("t1903 {0}: {1} comparison window(s) beside {2}, right of the tooltip {3}, below {4}, above {5} (expected all beside, on the right)",
                        label, comps.Count, beside, right, below, above));
                // The overlap test uses shown, hint included, so a use hint that reaches over the
                // tooltip also fails this check.
                qjx(comps.Count > 0 && off == 0 && over == 0 && fit,
                    string.Format("t1903 {0}: off screen {1}, over the tooltip {2}, tooltip on screen {3} (expected 0, 0, True)",
                        label, off, over, fit));
                yield return SelfTest.Shot("ttip1029-" + label, 0.3f);
                PassiveTree.UI.ItemTooltip.Compare.ForceShift = false;
                PassiveTree.UI.ItemTooltip.Compare.Clear();
                UITooltip.HideTooltip();
                yield return SelfTest.W(0.3f);
            }
        }

        /// <summary>
        /// State for the inventory panel checks: the failure count, the GUI, the weight block and
        /// panel, a crafting station, the player and inventory, and two items that qkf and qkg pick
        /// out by reference.
        /// </summary>
        private sealed class zv
        {
            public int bad;

            public InventoryGui gui;

            public RectTransform weight;

            public Transform panel;

            public CraftingStation st;

            public Player p;

            public Inventory inv;

            public ItemDrop.ItemData magic;

            public ItemDrop.ItemData plain;

            internal void qka(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            // World corners give the band the block occupies over Y.
            internal string qkb(string name)
            {
                // "Armour" resolves to the parent of gui.m_armor, "Weight" to the stored weight
                // rect, and any other name to a direct child of panel found with Find.
                RectTransform r = name == "Armour"
                    ? (gui.m_armor ? gui.m_armor.transform.parent as RectTransform : null)
                    : name == "Weight" ? weight : panel.Find(name) as RectTransform;
                if (!r || !r.gameObject.activeInHierarchy)
                {
                    return name + " -";
                }

                Vector3[] corner = new Vector3[4];
                r.GetWorldCorners(corner);
                // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
                // order, so the text reads as top y..bottom y.
                return string.Format("{0} {1:0}..{2:0}", name, corner[2].y, corner[0].y);
            }

            // What raycasts would hit at a control's centre, in order.
            internal string qkc(string name)
            {
                RectTransform rt = panel.Find(name) as RectTransform;
                // Returns "-" without logging anything when the control is missing or there is no
                // event system.
                if (!rt || EventSystem.current == null)
                {
                    return "-";
                }
                Vector3[] corner = new Vector3[4];
                rt.GetWorldCorners(corner);
                Canvas top = rt.GetComponentInParent<Canvas>();
                // An overlay canvas converts with a null camera. Other render modes use the
                // canvas's world camera.
                Camera cam = top && top.renderMode != RenderMode.ScreenSpaceOverlay ? top.worldCamera : null;
                // The midpoint of the bottom-left and top-right corners is the control's centre in
                // world space.
                Vector2 at = RectTransformUtility.WorldToScreenPoint(cam, (corner[0] + corner[2]) * 0.5f);
                var all = new List<RaycastResult>();
                EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = at }, all);
                foreach (RaycastResult h in all)
                {
                    Graphic g = h.gameObject.GetComponent<Graphic>();
                    Canvas hc = h.gameObject.GetComponentInParent<Canvas>();
                    SelfTest.Line(string.Format("    hit {0}{1}: canvas {2} order {3} depth {4}, raycastTarget {5}, path {6}",
                        h.gameObject.name,
                        h.gameObject.transform.IsChildOf(rt) ? "*" : "",
                        hc?.name, hc?.sortingOrder, h.depth,
                        g?.raycastTarget,
                        SelfTest.gjz(h.gameObject.transform)));
                }

                // Lists every image under the control, inactive ones included, with the settings
                // that decide whether it can take a raycast.
                foreach (Image img in rt.GetComponentsInChildren<Image>(true))
                {
                    SelfTest.Line(string.Format("    plate image {0}: enabled {1}, active {2}, raycastTarget {3}, alpha {4:0.##}, size {5}",
                        img.name, img.enabled, img.gameObject.activeInHierarchy,
                        img.raycastTarget, img.color.a, img.rectTransform.rect.size));
                }

                // Parent canvas groups are printed because blocksRaycasts or interactable on any
                // of them affects the control.
                foreach (CanvasGroup g in rt.GetComponentsInParent<CanvasGroup>(true))
                {
                    SelfTest.Line(string.Format("    canvas group {0}: blocksRaycasts {1}, interactable {2}, alpha {3:0.##}",
                        g.name, g.blocksRaycasts, g.interactable, g.alpha));
                }

                Transform drop = gui.m_dropButton ? gui.m_dropButton.transform : null;
                SelfTest.Line("    plate path " + SelfTest.gjz(rt) + "; drop area path "
                    + (drop ? SelfTest.gjz(drop) : "-"));
                // The returned chain keeps the order that RaycastAll produced.
                return string.Join(" > ", all.Select(h =>
                    h.gameObject.name + (h.gameObject.transform.IsChildOf(rt) ? "*" : "")).ToArray());
            }

            internal void qkd()
            {
                // With no station set, this does nothing.
                if (st != null)
                {
                    Traverse.Create(p).Method("SetCraftingStation", st).GetValue();
                }
            }

            /// <summary>
            /// Moves the item's grid position directly, then calls Changed so the inventory
            /// registers the move.
            /// </summary>
            internal void qke(ItemDrop.ItemData it, int x, int y)
            {
                it.m_gridPos = new Vector2i(x, y);
                inv.Changed(false, false);
            }

            /// <summary>
            /// Matches the row whose item is the same reference as magic. qkg does the same for
            /// plain.
            /// </summary>
            internal bool qkf((ItemDrop.ItemData, Color) r)
            {
                return r.Item1 == magic;
            }

            internal bool qkg((ItemDrop.ItemData, Color) r)
            {
                return r.Item1 == plain;
            }
        }

        private sealed class zz
        {
            /// <summary>
            /// The run that qkj matches against. qki stores it.
            /// </summary>
            public PassiveTree.Encounters.HallMaps.HallMapRun run;

            internal void qki(PassiveTree.Encounters.HallMaps.HallMapRun x)
            {
                run = x;
            }

            /// <summary>
            /// Returns the first live prop from this run that is marked as the arena exit, or null.
            /// FindObjectsSortMode.None leaves the order unspecified when more than one matches.
            /// </summary>
            internal PassiveTree.Encounters.HallMaps.HallMapProp qkj()
            {
                return UnityEngine.Object.FindObjectsByType<PassiveTree.Encounters.HallMaps.HallMapProp>(FindObjectsSortMode.None)
                    .FirstOrDefault(delegate (PassiveTree.Encounters.HallMaps.HallMapProp x)
                    {
                        return x != null && x.Run == run && x.ArenaExit;
                    });
            }
        }

        private sealed class aaa
        {
            public int bad;

            public ItemDrop.ItemData bow;

            internal void qkl(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Tests whether the line mentions the bow's localized name. When bow or its shared
            /// data is null, the "$item_bow_finewood" token is localized instead.
            /// </summary>
            internal bool qkm(string l)
            {
                return l.Contains(Localization.instance.Localize(bow?.m_shared?.m_name ?? "$item_bow_finewood"));
            }
        }

        private sealed class aac
        {
            public int bad;

            public CraftMasterySwitches.Entry entry;

            internal void qko(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Nodes without options never match.
            /// </summary>
            internal bool qkp(Node n)
            {
                return n.Options != null && n.Options.Contains(entry.Option);
            }
        }

        /// <summary>
        /// State for the spearman tests: the failure count, the player, and the forward direction
        /// along which targets are placed and attacks are aimed.
        /// </summary>
        private sealed class aad
        {
            public int bad;

            public Player p;

            public Vector3 fwd;

            internal void qkq(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }

            // A still target with health out of reach.
            internal Character qkr(float dist, string prefab = "Greyling")
            {
                // The mob is spawned dist metres ahead along fwd. If spawning fails, null is
                // returned before any changes are made.
                Character c = SelfTest.Mob(p, prefab, p.transform.position + fwd * dist);
                if (c == null)
                {
                    return null;
                }

                // With MonsterAI disabled the target stays where it was placed, and 50000 health
                // keeps it alive across repeated hits.
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.enabled = false;
                }

                c.SetMaxHealth(50000f);
                c.SetHealth(50000f);
                return c;
            }

            /// <summary>
            /// Refills stamina, then waits in 0.1 s steps, up to 20 steps or 2 s, while an attack
            /// is running or unfinished. After that it faces fwd and starts the next attack, so
            /// attacks begin one at a time.
            /// </summary>
            internal IEnumerator qks()
            {
                p.AddStamina(999f);
                for (float t = 0f; t < 2f && (p.InAttack() || (p.m_currentAttack != null && !p.m_currentAttack.IsDone())); t += 0.1f)
                {
                    yield return W(0.1f);
                }

                SelfTest.RcLook(p, fwd);
                p.StartAttack(null, false);
            }

            /// <summary>
            /// Strips the player, equips the bronze armour set and the cape, and wields a bronze
            /// spear. Pieces that GiveRaw does not return are skipped.
            /// </summary>
            internal IEnumerator qkt()
            {
                SelfTest.Clear(p);
                foreach (string q in new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeDeerHide" })
                {
                    ItemDrop.ItemData gear = SelfTest.GiveRaw(p, q);
                    if (gear != null)
                    {
                        p.EquipItem(gear);
                    }
                }

                ItemDrop.ItemData spear = SelfTest.GiveRaw(p, "SpearBronze");
                yield return SelfTest.Wield(p, spear, 4f);
                yield return W(0.3f);
            }

            internal void qku(string notable, string expected, params EchoFx.Cue[] cues)
            {
                // Each cue is shown with its fna text, or with AgNone when that text is empty. The
                // check passes only when every cue has some text, and an empty cue list passes.
                string seen = string.Join(" | ", cues.Select(c => c.ToString() + ": " + (SelfTest.fna(c).Length > 0 ? SelfTest.fna(c) : SelfTest.AgNone)).ToArray());
                qkq(cues.All(c => SelfTest.fna(c).Length > 0), notable + " fx: expected " + expected + "; seen " + seen);
            }

            /// <summary>
            /// Frames the nearest living character other than the player within 7 m (squared
            /// distance under 49) with the showcase, then takes a screenshot. Focus stays null when
            /// nothing is that close.
            /// </summary>
            internal IEnumerator qkv(string notable)
            {
                Character best = null;
                float bd = 49f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c == p || c.IsDead())
                    {
                        continue;
                    }

                    float d = (c.transform.position - p.transform.position).sqrMagnitude;
                    if (d < bd)
                    {
                        bd = d;
                        best = c;
                    }
                }

                EnvMan env = EnvMan.instance;
                if (env != null)
                {
                    // Fixes the time of day at 0.5 and forces "Clear" weather so that screenshots
                    // look alike.
                    env.m_debugTimeOfDay = true;
                    env.m_debugTime = 0.5f;
                    env.SetForceEnvironment("Clear");
                }

                bool hud = Hud.instance != null && Hud.instance.m_userHidden;
                if (Hud.instance != null)
                {
                    Hud.instance.m_userHidden = true;
                }

                SelfTest.ArenaShowcase.Player = p;
                SelfTest.ArenaShowcase.Focus = best;
                SelfTest.ArenaShowcase.Forward = fwd;
                SelfTest.ArenaShowcase.On = true;
                yield return null;
                yield return null;
                // CaptureScreenshot writes the image at the end of the frame, which is why the
                // showcase stays on for one more frame before being turned off.
                ScreenCapture.CaptureScreenshot(SelfTest.ntBase + "-spearman-" + notable + ".png");
                yield return null;
                SelfTest.ArenaShowcase.On = false;
                if (Hud.instance != null)
                {
                    Hud.instance.m_userHidden = hud;
                }

                yield return W(0.05f);
            }

            /// <summary>
            /// SeriesMade is read before the attack so that fmz can judge the new series against
            /// that baseline.
            /// </summary>
            internal IEnumerator qkw(params Mod[] rows)
            {
                SelfTest.Rows(rows);
                yield return W(0.3f);
                int s0 = ArenaSpearman.SeriesMade;
                yield return qks();
                yield return SelfTest.fmz(s0);
            }

            /// <summary>
            /// Moves the mob dist metres ahead along fwd. A null mob is returned unchanged.
            /// </summary>
            internal Character qkx(Character mob, float dist)
            {
                if (mob != null)
                {
                    SelfTest.PutAt(mob, p.transform.position + fwd * dist);
                }

                return mob;
            }

            /// <summary>
            /// Zeroes the value behind a.tr, applies 1 stagger damage from the direction of -fwd,
            /// reads back what was recorded and zeroes it again. The returned value therefore comes
            /// only from this one hit.
            /// </summary>
            internal float qky(float row, ref SelfTest.aae a)
            {
                a.tr.SetValue(0f);
                p.AddStaggerDamage(1f, -fwd, null);
                float m = a.tr.GetValue<float>();
                a.tr.SetValue(0f);
                return m;
            }
        }

        /// <summary>
        /// State for the clear-ground tests: the failure count, the player, and a forward direction
        /// that qlc updates after each move.
        /// </summary>
        private sealed class aaf
        {
            public int bad;

            public Player p;

            public Vector3 fwd;

            internal void qkz(bool ok, string t)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + t + (ok ? "" : "  ! FAIL"));
            }

            /// <summary>
            /// Kills c with an unblockable, undodgeable 1,000,000 blunt hit credited to the player.
            /// Null or dead characters, and ones without a valid network view, are skipped.
            /// </summary>
            internal void qla(Character c)
            {
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid())
                {
                    return;
                }

                HitData h = new HitData();
                h.m_point = c.GetCenterPoint();
                h.m_dir = Vector3.down;
                h.m_damage.m_blunt = 1000000f;
                h.m_blockable = false;
                h.m_dodgeable = false;
                h.SetAttacker(p);
                c.Damage(h);
            }

            /// <summary>
            /// False when any living non-player character stands within 7 m of at or within 7 m of
            /// the player.
            /// </summary>
            internal bool qlb(Vector3 at)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c != null && c != p && !c.IsDead() && !c.IsPlayer()
                        && ((c.transform.position - at).sqrMagnitude < 49f || (c.transform.position - p.transform.position).sqrMagnitude < 49f))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Makes up to six moves of 14 m along fwd while the spot 1.8 m ahead is not clear.
            /// Each move snaps to the solid ground height when it is found, stops the body, waits a
            /// second and picks a new open direction within 12 m. The final state is logged whether
            /// or not the ground was cleared.
            /// </summary>
            internal IEnumerator qlc()
            {
                for (int tries = 0; tries < 6 && !qlb(p.transform.position + fwd * 1.8f); tries++)
                {
                    Vector3 away = p.transform.position + fwd * 14f;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(away, out float gy, 1000))
                    {
                        away.y = gy;
                    }

                    p.transform.position = away;
                    p.m_body.position = away;
                    p.m_body.linearVelocity = Vector3.zero;
                    yield return W(1f);
                    fwd = SelfTest.RcOpen(p, 12f);
                }

                SelfTest.Line(string.Format("  ground clear of other creatures: {0} at {1}", qlb(p.transform.position + fwd * 1.8f), p.transform.position.ToString("F0")));
            }

            /// <summary>
            /// Waits up to 2 s for the current attack to end. It then steps to the near side of the
            /// mob, 1.1 m outside its radius, faces it, and one frame later refills stamina and
            /// attacks. For a radius of 0.5 the player stands 1.6 m from the mob's centre.
            /// </summary>
            internal IEnumerator qld(Character mob)
            {
                for (float t = 0f; t < 2f && p.InAttack(); t += 0.1f)
                {
                    yield return W(0.1f);
                }

                if (mob != null)
                {
                    Vector3 edge = mob.transform.position - p.transform.position;
                    edge.y = 0f;
                    if (edge.sqrMagnitude < 0.01f)
                    {
                        edge = fwd;
                    }

                    edge.Normalize();
                    // The spot keeps the player's height unless ground height is found, so a mob
                    // on a slope does not lift or sink the player.
                    Vector3 spot = mob.transform.position - edge * (mob.GetRadius() + 1.1f);
                    spot.y = p.transform.position.y;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float gy, 1000))
                    {
                        spot.y = gy;
                    }

                    p.transform.position = spot;
                    p.m_body.position = spot;
                    p.m_body.linearVelocity = Vector3.zero;
                    p.SetLookDir(edge, 0f);
                    p.transform.rotation = p.m_body.rotation = Quaternion.LookRotation(edge);
                }

                yield return null;
                p.AddStamina(999f);
                p.StartAttack(null, false);
            }
        }

        private sealed class aag
        {
            public int bad;

            public Player p;

            internal void qle(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }

                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }
        }

        /// <summary>
        /// Fires one staff attack at SelfTest.u24Target and records its effects. qlf must hold the
        /// player before qlg runs.
        /// </summary>
        private sealed class aah
        {
            public Vector3 dir;

            public aag qlf;

            internal IEnumerator qlg()
            {
                // Clears the shared u24 records before the attack so that only this attack's hits,
                // spawns and counts are seen.
                SelfTest.u24Hits.Clear();
                SelfTest.u24Born.Clear();
                SelfTest.u24Other = 0;
                SelfTest.u24Splinter = 0;
                if (SelfTest.u24Target != null)
                {
                    SelfTest.u24Target.SetHealth(1000000f);
                    // The aim point lies ArenaFlat beyond the target's radius, back along dir, at
                    // ground height.
                    Vector3 o = SelfTest.u24Target.transform.position - dir * (SelfTest.u24Target.GetRadius() + SelfTest.ArenaFlat);
                    o.y = SelfTest.RcGround(o);
                    yield return SelfTest.RcAimAt(qlf.p, o);
                }

                qlf.p.AddEitr(999f);
                qlf.p.AddStamina(999f);
                // Recording covers the full 4 s, 40 steps of 0.1 s, even when the attack did not
                // start.
                SelfTest.u24Rec = true;
                bool started = qlf.p.StartAttack(null, false);
                for (float t = 0f; t < 4f; t += 0.1f)
                {
                    yield return SelfTest.W(0.1f);
                }

                SelfTest.u24Rec = false;
                if (!started)
                {
                    SelfTest.Line("  ! the staff attack did not start");
                }
            }
        }

        /// <summary>
        /// pr must be set before qlh runs, since allocation is checked against it.
        /// </summary>
        private sealed class aai
        {
            public Progress pr;

            // Unallocated, non-mastery nodes with a damage mod that is unrestricted or applies to bows or projectiles.
            internal bool qlh(Node n)
            {
                return !pr.Allocated.Contains(n.Id) && !n.IsMastery
                    && n.Mods != null
                    && n.Mods.Any(delegate (Mod m)
                    {
                        return m.Key == Stat.DamagePct
                            && (m.Overs == null || m.Overs.Length == 0
                                || m.Overs.Contains(Subject.Bows) || m.Overs.Contains(Subject.Projectile));
                    });
            }
        }

        private sealed class aaj
        {
            public string name;

            /// <summary>
            /// Matches a preview line by exact, case-sensitive name.
            /// </summary>
            internal bool qli(Preview.Line l)
            {
                return l.Name == name;
            }
        }
    }
}
