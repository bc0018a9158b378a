/*
 * Runs a one-time first-gems lesson for the local player, saved across sessions in the player's
 * m_customData under the keys below. TryGive puts two uncut blanks in the bag once. Tick is then
 * called repeatedly with the character sheet, and Run works out from the saved keys, the bag, the
 * board and the open windows which single control the Tutor coach highlights next. The cut
 * window's calls OnCut, HoldsSuitable and LessonCut act only while the latest Run showed a step.
 * The lesson ends through Finish, Learnt, or End when Stuck finds it cannot go on, and Reset
 * clears every key.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using PassiveTree.Gear;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gems
{
    // The first-gems lesson.
    // A character with no gem gets two free blanks once. The coach shows what each
    // control is, a line moving a supporting gem, then one above it, then the three
    // skill buttons; the lesson ends there and moving the gems is the player's work.
    internal static class GemStarter
    {
        /// <summary>
        /// Set once the blanks are in the bag. Only its presence is tested, which stops TryGive
        /// from giving again; the value is never read.
        /// </summary>
        public const string GrantedKey = "pt.gem.starter";
        /// <summary>
        /// Set together with GrantedKey. Waiting needs it present and DoneKey absent.
        /// </summary>
        public const string LessonKey = "pt.tut.starter";
        /// <summary>
        /// Holds the instance id of the skill gem cut under the lesson, written by OnCut.
        /// </summary>
        public const string SkillKey = "pt.tut.starter.skill";
        /// <summary>
        /// Holds the instance id of the support gem. OnCut writes it only once SkillKey is set and
        /// the support links to that skill.
        /// </summary>
        public const string SupportKey = "pt.tut.starter.support";
        /// <summary>
        /// Any value ends the lesson. Finish and Learnt write it.
        /// </summary>
        public const string DoneKey = "pt.tut.starter.done";
        /// <summary>
        /// The skill LessonCut recommends for the skill blank. With SupportId it is the pair that
        /// gets the strike wording in the choose step, and both ids feed NeedCapacity.
        /// </summary>
        public const string SkillId = "tech-heavy-strike";
        public const string SupportId = "knockback";

        /// <summary>
        /// Tutor owner id: every Show and Hide of this lesson goes through it.
        /// </summary>
        const string Who = "gem-starter";
        /// <summary>
        /// How long, in unscaled seconds, the pair must stay linked before Run moves past the Link
        /// step.
        /// </summary>
        const float LinkSeconds = 6f;
        /// <summary>
        /// Maps a skill id to the support LessonCut recommends for it. A skill that is not listed
        /// gets no recommendation.
        /// </summary>
        static readonly Dictionary<string, string> pairs = new Dictionary<string, string>
        {
            { SkillId, SupportId },
            { "renewal-aura", "support-aura-life" },
        };
        /// <summary>
        /// Unscaled time the pair was first seen linked. It is -1 while not linked and is reset
        /// whenever the link breaks or the lesson ends.
        /// </summary>
        static float linkSince = -1f;

        static float NeedCapacity
        {
            get
            {
                // Board capacity the skill and the support take, read from the catalog. If an id
                // is not in the catalog, its part counts as 3 or 1, so the total is 4 when both
                // are absent.
                return (GemCatalog.Find(SkillId)?.P("capacity") ?? 3f)
                    + (GemCatalog.Find(SupportId)?.P("capacity") ?? 1f);
            }
        }

        internal static void TryGive(Player p)
        {
            if (!GemSystem.On) return;
            try
            {
                // Only the local, living player with custom data who has not been granted
                // qualifies. Give sets GrantedKey only on success, so a full bag or a missing
                // prefab leaves the gift for a later call.
                if (p != null && p == Player.m_localPlayer && p.m_customData != null
                    && !Granted(p) && !p.IsDead()) Give(p);
            }
            catch (System.Exception e) { Guard.Report("gem starter: give", e); }
        }

        static bool Granted(Player p)
        {
            // Granted is decided by key presence alone.
            return p.m_customData != null && p.m_customData.ContainsKey(GrantedKey);
        }

        // Two uncut blanks straight into the bag. Bag full: nothing is given.
        static bool Give(Player p)
        {
            Inventory inv = p.GetInventory();
            var add = new List<ItemDrop.ItemData>();
            // Both items are built before the bag is touched. If either prefab or its ItemDrop is
            // missing, Give returns false with nothing added and no message.
            foreach (string prefab in new[] { "PT_GemUncutEffect", "PT_GemUncutSupport" })
            {
                GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
                if (drop == null) return false;
                // A clone of the prefab's item data is placed rather than the prefab's own, with
                // stack and quality forced to one.
                ItemDrop.ItemData d = drop.m_itemData.Clone();
                d.m_dropPrefab = obj;
                d.m_stack = 1;
                d.m_quality = 1;
                add.Add(d);
            }
            // Fit both or none.
            var probe = new Inventory("probe", null, inv.GetWidth(), inv.GetHeight());
            foreach (ItemDrop.ItemData d in inv.GetAllItems()) probe.AddItem(d.Clone());
            // All stops at the first blank that does not fit.
            if (!add.All(it => probe.AddItem(it.Clone())))
            {
                p.Message(MessageHud.MessageType.Center,
                    L.Id("gem.starter.no-room-bag", "Your first skill gems wait for two free places in the bag"));
                return false;
            }
            // The keys are written only after both items are added, so a failed probe leaves the
            // player eligible for another try.
            foreach (ItemDrop.ItemData d in add) inv.AddItem(d);
            p.m_customData[GrantedKey] = "1";
            p.m_customData[LessonKey] = "1";
            JewelSfx.Place();
            p.Message(MessageHud.MessageType.Center,
                L.Id("gem.starter.got2", "Your first skill gems are in your bag: an uncut skill gem and an uncut support gem. Right-click one to cut it"));
            return true;
        }

        static string Get(Player p, string k)
        {
            string v;
            // Returns null for a null player, missing custom data or an absent key, so callers
            // test key presence against null.
            return p?.m_customData != null && p.m_customData.TryGetValue(k, out v) ? v : null;
        }

        public static bool Waiting(Player p)
        {
            // True from the grant until Finish or Learnt writes DoneKey. After Reset it stays
            // false until the next grant.
            return Get(p, LessonKey) != null && Get(p, DoneKey) == null;
        }

        // A gem cut under the lesson gets remembered by its instance id.
        internal static void OnCut(ItemDrop.ItemData blank, GemInstance gem)
        {
            Player p = Player.m_localPlayer;
            // The call is ignored unless the latest Run showed the lesson, so a cut made while the
            // coach is off screen is not recorded.
            if (p == null || gem == null || !Waiting(p) || !shown) return;
            string kind = blank?.m_dropPrefab != null ? blank.m_dropPrefab.name : null;
            // Only the first effect blank cut is recorded as the skill; later ones are ignored
            // because SkillKey is already set.
            if (kind == "PT_GemUncutEffect" && Get(p, SkillKey) == null)
            {
                p.m_customData[SkillKey] = gem.Iid;
            }
            else if (kind == "PT_GemUncutSupport" && Get(p, SkillKey) != null
                && Get(p, SupportKey) == null)
            {
                // A support cut is recorded only if it links to the recorded skill gem, found on
                // the board or in the bag. Otherwise the blank is used up, and unless another
                // support blank is in the bag, the next Stuck reports it gone.
                GemInstance sk = Find(p, Get(p, SkillKey));
                if (sk?.Def != null && GemBoard.Supports(gem.Def, sk.Def))
                    p.m_customData[SupportKey] = gem.Iid;
            }
        }

        // Whether a blank of this kind is the one the lesson waits for right now.
        internal static bool HoldsSuitable(string blankKind)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Waiting(p) || !shown) return false;
            GemDef noSupport;
            // No blank counts as suitable while the lesson is stuck.
            if (Stuck(p, out noSupport) != null) return false;
            string skill = Get(p, SkillKey);
            // The effect blank suits only before a skill is recorded, and only while Room finds
            // enough capacity and two adjacent free cells.
            if (blankKind == "PT_GemUncutEffect") return skill == null && Room();
            if (blankKind == "PT_GemUncutSupport")
                return skill != null && CellOf(skill) != null && Get(p, SupportKey) == null;
            return false;
        }

        // The gem the lesson wants cut right now, so the cut window can put it first.
        internal static string LessonCut(string blankKind)
        {
            if (!HoldsSuitable(blankKind)) return null;
            // The skill blank always gets the strike recommendation.
            if (blankKind == "PT_GemUncutEffect") return SkillId;
            if (blankKind != "PT_GemUncutSupport") return null;
            Player p = Player.m_localPlayer;
            // The recommendation follows the skill actually cut. A recorded renewal-aura gem gives
            // support-aura-life; a skill not in pairs gives null.
            string skillEffect = Find(p, Get(p, SkillKey))?.Def?.Id;
            return skillEffect != null && pairs.TryGetValue(skillEffect, out string support)
                ? support : null;
        }

        public static bool Pinned(GemInstance g)
        {
            Player p = Player.m_localPlayer;
            if (g == null || p == null || !Waiting(p)) return false;
            if (Get(p, SkillKey) != g.Iid) return false;
            // End can finish the lesson as a side effect, so asking whether a gem is pinned may
            // end the lesson.
            if (End(p)) return false;
            string cell = CellOf(g.Iid);
            // The gem stays pinned while it is off the board, while it still has a free neighbour
            // for the support, or once the support sits on the board. A placed skill gem boxed in
            // with no placed support is left free to move.
            return cell == null || FreeAround(cell).Any() || SupportCell(p) != null;
        }

        public static string PinnedWhy
        {
            get
            {
                return L.Id("gem.starter.pinned", "This gem stays on the board until the lesson ends");
            }
        }

        // Why the lesson cannot get past the support step, null while it can. A skill
        // gem whose supports are all cut above character level also ends the lesson:
        // GemBoard.Supports ignores the level, so its "support" line would stick forever.
        static string Stuck(Player p, out GemDef noSupport)
        {
            noSupport = null;
            if (p == null || !Waiting(p)) return null;
            string skill = Get(p, SkillKey);
            string support = Get(p, SupportKey);
            // The checks follow the lesson's order: the skill blank, the skill gem, the support
            // blank, a cuttable support, and finally the placed support's link.
            if (skill == null)
                return HasBlank(p, "PT_GemUncutEffect") ? null : "the skill blank left the bag";
            GemInstance sg = Find(p, skill);
            if (sg?.Def == null) return "the skill gem left the bag and the board";
            if (support == null)
            {
                if (!HasBlank(p, "PT_GemUncutSupport")) return "the support blank left the bag";
                // A support qualifies only if it is visible in the catalog, opens from the support
                // blank, links to the skill and passes GemCut.WhyNot right now.
                bool any = GemCatalog.All.Any(g => !g.Hidden && GemItems.Opens("PT_GemUncutSupport", g)
                    && GemBoard.Supports(g, sg.Def) && GemCut.WhyNot(g) == null);
                // noSupport is set only for this reason. It tells End to word its message around
                // levels.
                if (!any) noSupport = sg.Def;
                return any ? null : "no support of " + sg.Def.Id + " cuts at this level yet";
            }
            GemInstance sp = Find(p, support);
            if (sp?.Def == null) return "the support gem left the bag and the board";
            // A recorded support that no longer links also counts as stuck.
            if (!GemBoard.Supports(sp.Def, sg.Def)) return "the support does not link to the skill gem";
            return null;
        }

        // The lesson ends the moment it is stuck. When no support of the skill cuts
        // at all, the support blank stays in the bag for when one does.
        static bool End(Player p)
        {
            GemDef skill;
            string stuck = Stuck(p, out skill);
            if (stuck == null) return false;
            Plugin.Log?.LogInfo("[gems] the first-gems lesson ends: " + stuck);
            // Every other reason ends with the plain done message, because Finish turns a null
            // text into it.
            if (skill == null) { Finish(p, null); return true; }
            // Finds the lowest level above the character's among visible, droppable supports of
            // the skill; DefaultIfEmpty makes it 0 when there are none. For example, supports at
            // levels 5 and 8 with character level 3 give 5.
            int next = GemCatalog.All.Where(g => !g.Hidden && !g.NotInDrops
                        && GemItems.Opens("PT_GemUncutSupport", g) && GemBoard.Supports(g, skill)
                        && g.Level > GemCut.CharacterLevel)
                    .Select(g => g.Level).DefaultIfEmpty(0).Min();
            string gem = "<color=#ffd36a>" + GemCatalog.Name(skill) + "</color>";
            // When next is above 0 the message names that level; otherwise it gives no level.
            Finish(p, next > 0
                ? string.Format(L.Id("gem.starter.no-support-level", "No support for {0} can be cut yet, the first comes at character level {1}: the lesson ends here. Keep the uncut support gem for later"), gem, next)
                : string.Format(L.Id("gem.starter.no-support", "No support for {0} can be cut yet: the lesson ends here. Keep the uncut support gem for later"), gem));
            return true;
        }

        static bool HasBlank(Player p, string kind)
        {
            Inventory inv = p.GetInventory();
            // Items are matched by drop prefab name, so any item from the same prefab counts, not
            // only the granted one.
            return inv != null && inv.GetAllItems().Any(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == kind);
        }

        // A gem still on the board counts, so no later step waits on finding it in
        // the bag before it has been placed.
        static GemInstance Find(Player p, string iid)
        {
            // A null id, as when nothing is recorded yet, finds nothing.
            if (iid == null) return null;
            string cell = CellOf(iid);
            // The board is searched before the bag.
            if (cell != null) return GemPlayer.State.At(cell);
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData d in inv.GetAllItems())
            {
                GemInstance gem = GemItems.InstanceOf(d);
                if (gem != null && gem.Iid == iid) return gem;
            }
            return null;
        }

        // The cell id a gem sits on, or null.
        static string CellOf(string iid)
        {
            if (iid == null) return null;
            // Linear scan of every board cell; the first cell holding this instance id wins.
            foreach (KeyValuePair<string, GemInstance> kv in GemPlayer.State.Cells)
                if (kv.Value != null && kv.Value.Iid == iid) return kv.Key;
            return null;
        }

        /// <summary>
        /// Null when no support is recorded or it is off the board.
        /// </summary>
        static string SupportCell(Player p) => CellOf(Get(p, SupportKey));

        // A board cell that is not home, is open and holds no gem.
        static bool Free(string id)
        {
            BoardState board = GemPlayer.State;
            // A cell unknown to GemBoard, the home cell, a closed cell or an occupied cell is
            // never free.
            return GemBoard.CellOf(id) != null && !GemBoard.IsHome(id)
                && board.IsOpen(id) && board.At(id) == null;
        }

        static IEnumerable<string> FreeAround(string id)
        {
            Cell c = GemBoard.CellOf(id);
            // Lazy, so callers that only ask Any stop at the first free neighbour.
            if (c == null) yield break;
            foreach (Cell n in GemBoard.Neighbours(c)) if (Free(n.Id)) yield return n.Id;
        }

        internal static bool Room()
        {
            Scheme scheme = GemPlayer.Scheme;
            // A null scheme means no room. Example: capacity 10 with 6 used leaves 4, which passes
            // against a need of 4 because of the .001 tolerance, while 3.5 left fails.
            if (scheme == null || scheme.Capacity - scheme.CapacityUsed < NeedCapacity - .001f)
                return false;
            // Somewhere to put the skill gem and its support, next to each other.
            return GemBoard.Cells.Any(c => Free(c.Id) && FreeAround(c.Id).Any());
        }

        /// <summary>
        /// The step the coach is on. Run sets one each tick, Hide returns it to None, and
        /// OnBagClosed reads Link and Buttons.
        /// </summary>
        public enum Steps
        {
            None,
            OpenBlank,
            Choose,
            CutIt,
            OpenBoard,
            TakeGem,
            PutGem,
            Link,
            Buttons,
        }

        public static Steps Step { get; private set; }
        /// <summary>
        /// True once the skill gem sits on a board cell; recomputed on every Run.
        /// </summary>
        public static bool SupportPart { get; private set; }

        static readonly Coach coach = new Coach();
        /// <summary>
        /// True only if the latest Run highlighted something. It is cleared at the start of every
        /// Run and by Hide, and it gates OnCut and HoldsSuitable.
        /// </summary>
        static bool shown;

        public static void Hide()
        {
            Tutor.Hide(Who);
            Step = Steps.None;
            shown = false;
        }

        // A tutorial that throws must not hang the windows beneath it, so a fault ends it.
        internal static bool Tick(Player p, Sheet sheet)
        {
            try { return Run(p, sheet); }
            catch (System.Exception e)
            {
                Guard.Report("gem starter lesson", e);
                Hide();
                return false;
            }
        }

        static bool Run(Player p, Sheet sheet)
        {
            // Cleared first so that every early return below leaves the lesson unshown.
            shown = false;
            // End is evaluated on every tick, so a lesson that has become stuck finishes before
            // anything is highlighted.
            if (!GemSystem.On || p == null || sheet == null || p != Player.m_localPlayer
                || !Waiting(p) || End(p)) { Hide(); return false; }
            string skill = Get(p, SkillKey);
            string support = Get(p, SupportKey);
            // Without room the coach only hides and the lesson keeps waiting, so it resumes once
            // capacity or cells free up.
            if (skill == null && !Room()) { Hide(); return false; }
            InventoryGui gui = sheet.Gui;
            if (gui == null) { Hide(); return false; }
            Inventory inv = p.GetInventory();
            string skillCell = CellOf(skill), supCell = CellOf(support);
            SupportPart = skillCell != null;
            // Which control comes next: cut the skill blank, cut the support blank,
            // set the skill gem on the board, set the support, light the three slots.
            string blankKind = skill == null ? "PT_GemUncutEffect"
                : (skillCell != null && support == null ? "PT_GemUncutSupport" : null);
            if (blankKind != null)
            {
                bool supportPart = blankKind == "PT_GemUncutSupport";
                // Only a cut window open on the lesson's blank kind counts. A window open on
                // another item falls through to pointing at the bag cell.
                if (GemCutWindow.IsOpen && GemCutWindow.Blank?.m_dropPrefab?.name == blankKind)
                {
                    shown = true;
                    // With no gem chosen yet the coach points at the list; once one is chosen it
                    // points at the Cut button.
                    if (GemCutWindow.ChosenId == null)
                    {
                        Step = Steps.Choose;
                        string recommend = LessonCut(blankKind);
                        string name = recommend != null
                            ? "<color=#ffd36a>" + GemCatalog.Name(GemCatalog.Find(recommend)) + "</color>" : null;
                        // ready selects the strike and knockback wording. Any other recommendation
                        // gets the aura wording, which matches the other entry of pairs.
                        bool ready = recommend == GemStarter.SkillId || recommend == GemStarter.SupportId;
                        string words = recommend != null
                            ? (supportPart
                                ? (ready
                                    ? string.Format(L.Id("gem.starter.choose-support-strike", "A support gem strengthens the skill gem it links to. Choose {0}: the hits of your strike push enemies harder"), name)
                                    : string.Format(L.Id("gem.starter.choose-support-one", "A support gem strengthens the skill gem it links to. Choose {0}: it adds health regeneration to your aura"), name))
                                : (ready
                                    ? string.Format(L.Id("gem.starter.choose-strike", "Choose {0}: a slow, mighty blow with any weapon in your hands or with bare fists"), name)
                                    : string.Format(L.Id("gem.starter.choose-one", "Choose {0}: an aura that heals you and your allies nearby, with any weapon or none"), name))
                              )
                            : (supportPart
                                ? (GemCutWindow.OnSuitable
                                    ? L.Id("gem.starter.choose-support", "A support gem strengthens the skill gem it links to. Under each gem of your board are the supports that link to it: choose any to get it")
                                    : L.Id("gem.starter.choose-support-any", "A support gem strengthens the skill gem it links to. Choose any support to get it"))
                                : (GemCutWindow.OnSuitable
                                    ? L.Id("gem.starter.choose", "Choose any gem that suits your weapons to get it")
                                    : L.Id("gem.starter.choose-any", "Choose any gem to get it")));
                        RectTransform box = GemCutWindow.ListBox;
                        coach.Show(new[] { box }, box, words, true, false);
                    }
                    else
                    {
                        Step = Steps.CutIt;
                        RectTransform button = GemCutWindow.CutButtonRect;
                        coach.Show(new[] { button }, button, string.Format(L.Id("gem.starter.cut", "Press {0}: the blank becomes this gem"), "<color=#ffd36a>" + L.Id("gem.cut.cut", "Cut") + "</color>"), true, false);
                    }
                    return true;
                }
                // Takes the first blank of the wanted kind in the bag. If there is none, or its
                // grid cell is not found, the coach hides.
                var blank = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                    && i.m_dropPrefab.name == blankKind);
                if (blank == null) { Hide(); return false; }
                RectTransform cell = BagCell(gui, blank);
                if (cell == null) { Hide(); return false; }
                Step = Steps.OpenBlank;
                shown = true;
                coach.Show(new[] { cell }, cell,
                    supportPart ? L.Id("gem.starter.open-support", "Now the support gem: right-click it to cut it")
                                : L.Id("gem.starter.open", "Right-click the gem to cut it"), true, false);
                return true;
            }
            // The skill is placed first, and the support only once the skill is on the board. Null
            // here means both gems sit on cells.
            string placing = skillCell == null ? skill : (supCell == null ? support : null);
            GemBoardPanel board = sheet.Board;
            if (placing != null)
            {
                var gem = inv.GetAllItems().FirstOrDefault(i => GemItems.InstanceOf(i)?.Iid == placing);
                // The gem must be in the bag or held on the cursor. Anywhere else hides the coach
                // without ending the lesson.
                if (gem == null
                    && !(gui.m_dragItem != null && GemItems.InstanceOf(gui.m_dragItem)?.Iid == placing))
                {
                    Hide();
                    return false;
                }
                shown = true;
                // The board must be open before the gem is taken. The wording depends on whether
                // the sheet already shows the Character layer.
                if (board == null || !board.Shown)
                {
                    Step = Steps.OpenBoard;
                    string layer = "<color=#ffd36a>" + L.Id("charsheet.layer", "Character") + "</color>";
                    string tab = "<color=#ffd36a>" + L.Id("gem.tab", "Skills") + "</color>";
                    coach.Show(new[] { sheet.BoardOpener }, sheet.BoardOpener,
                        sheet.OnCharacterLayer
                        ? string.Format(L.Id("gem.starter.board", "Open {0}: gems work on the skill board"), tab)
                        : string.Format(L.Id("gem.starter.board2", "Open {0}, then {1}: gems work on the skill board"), layer, tab), true, false);
                    return true;
                }
                // The gem is not on the cursor yet, so the coach points at its bag cell. gem
                // cannot be null here, because the check above needs it in the bag whenever it is
                // not being dragged.
                if (!(gui.m_dragItem != null && GemItems.InstanceOf(gui.m_dragItem)?.Iid == placing))
                {
                    Step = Steps.TakeGem;
                    RectTransform cell = BagCell(gui, gem);
                    if (cell == null) { Hide(); return false; }
                    coach.Show(new[] { cell }, cell, L.Id("gem.starter.take", "Click the gem to take it"), true, false);
                    return true;
                }
                Step = Steps.PutGem;
                // Targets for the skill are free cells with a free neighbour, so the support will
                // fit beside it. Targets for the support are the skill's free neighbours. Cells
                // without a drawn hex are dropped.
                var free = (skillCell == null
                        ? GemBoard.Cells.Where(c => Free(c.Id) && FreeAround(c.Id).Any())
                            .Select(c => c.Id).ToList()
                        : FreeAround(skillCell).ToList())
                    .Select(c => board.HexRect(c)).Where(r => r != null).ToList();
                // With no target on screen, the whole board is framed with a request to free a
                // cell.
                if (free.Count == 0)
                {
                    coach.Show(new[] { board.BoardBox }, board.BoardBox,
                        L.Id("gem.starter.no-room", "Free a cell next to your skill gem"), true, false);
                    return true;
                }
                coach.Show(free, board.BoardBox,
                    skillCell == null
                        ? L.Id("gem.starter.put", "Put the gem into an empty cell of the board")
                        : L.Id("gem.starter.put-support", "Put the support into a cell next to your skill gem: neighbours link"), true, true, board.BoardBox);
                return true;
            }
            // Both gems are on the board: the pair lesson, one step at a time.
            if (board == null || !board.Shown) { Hide(); return false; }
            shown = true;
            Scheme scheme = GemPlayer.Scheme;
            // The pair counts as linked when the support's scheme node supports the lesson's skill
            // gem. supCell cannot be null here, since placing was null.
            bool linked = scheme != null && scheme.Nodes.TryGetValue(supCell, out Node n)
                && n.Supporting.Any(x => x.Cell?.Id == skillCell);
            RectTransform a = board.HexRect(skillCell);
            RectTransform b = board.HexRect(supCell);
            // A broken link or an undrawn hex drops back to PutGem and restarts the link timer.
            if (!linked || a == null || b == null)
            {
                Step = Steps.PutGem;
                linkSince = -1f;
                var near = FreeAround(skillCell).Select(c => board.HexRect(c)).Where(r => r != null).ToList();
                coach.Show(near.Count > 0 ? near : new List<RectTransform> { board.BoardBox }, board.BoardBox,
                    L.Id("gem.starter.move-support", "This support does not link here: move it next to your skill gem (click it, then a cell)"), true, near.Count > 0, board.BoardBox);
                return true;
            }
            // Set only on the first linked tick, so the count keeps running across ticks while the
            // link holds.
            if (linkSince < 0) linkSince = Time.unscaledTime;
            List<RectTransform> chips = board.Row(GemTutorial.LessonSet(p, GemPlayer.State.At(skillCell)?.Def))
                .Where(x => x.Rect != null).Select(x => x.Rect).ToList();
            // After the wait, a skill that can go on the skill buttons ends the lesson silently:
            // Finish with an empty text shows no message.
            if (Time.unscaledTime - linkSince > LinkSeconds
                && SkillButtons.Bindable(GemPlayer.State.At(skillCell)?.Def))
            { Finish(p, ""); return false; }
            // Otherwise, when the button row is drawn, the Buttons step explains the aura. Once
            // the pair has been linked for more than 20 s, Finish shows the done message and hides
            // this highlight.
            if (Time.unscaledTime - linkSince > LinkSeconds && chips.Count > 0)
            {
                Step = Steps.Buttons;
                GemDef gem = GemPlayer.State.At(skillCell)?.Def;
                string name = "<color=#ffd36a>" + GemCatalog.Name(gem) + "</color>";
                coach.Show(chips, chips[0], string.Format(L.Id("gem.starter.buttons2", "{0} is an aura: it works by itself while it stands on the board (a right click switches it off and on). An attack or a spell works only from one of these three skill buttons - the attack, the alternative attack, the right mouse button: left-click a button and choose the skill in the list"), name), true, false);
                if (Time.unscaledTime - linkSince > 20f) Finish(p);
                return true;
            }
            Step = Steps.Link;
            // The midpoint object is created once and reused. It is reparented into the board box
            // whenever it sits anywhere else.
            if (mid == null)
            {
                mid = new GameObject("PT starter link", typeof(RectTransform)).GetComponent<RectTransform>();
                mid.sizeDelta = new Vector2(20f, 20f);
            }
            if (mid.parent != board.BoardBox) mid.SetParent(board.BoardBox, false);
            // World-space midpoint of the two hexes: positions (100, 0) and (140, 0) put it at
            // (120, 0).
            mid.position = (a.position + b.position) / 2f;
            coach.Show(new[] { a, b }, mid,
                L.Id("gem.starter.link", "This line means the skill gem is linked to the support, and the link works: the support strengthens the skill"), true, true, mid);
            return true;
        }

        // Closing the bag hides whatever the coach is pointing at.
        internal static void OnBagClosed()
        {
            Player p = Player.m_localPlayer;
            // The lines stay once they have shown; leaving the bag means the pairs are the
            // player's to move, exactly the picture of what they are.
            if (Step == Steps.Link || Step == Steps.Buttons)
            {
                // Leaving the bag after the line has shown for more than 2 s counts as finishing
                // and shows the done message. An earlier exit only hides the coach.
                if (linkSince > 0f && Time.unscaledTime - linkSince > 2f && p != null) Finish(p);
            }
            Hide();
        }

        static void Finish(Player p, string words = null)
        {
            // DoneKey makes Waiting false, so every later Run hides at once.
            p.m_customData[DoneKey] = "1";
            linkSince = -1f;
            Hide();
            // An empty text finishes silently, null shows the default done message, and any other
            // text is shown as given.
            if (words != "")
                p.Message(MessageHud.MessageType.Center,
                    words ?? L.Id("gem.starter.done", "Lesson done: your gems are yours to move"));
        }

        // The cell a bag item shows in.
        static RectTransform BagCell(InventoryGui gui, ItemDrop.ItemData it)
        {
            InventoryGrid g = gui != null ? gui.m_playerGrid : null;
            if (g == null || it == null) return null;
            // Row-major index into the grid elements: in a grid 8 wide, position (3, 2) is element
            // 2 × 8 + 3 = 19. An index out of range or a destroyed element gives null.
            int i = it.m_gridPos.y * g.m_width + it.m_gridPos.x;
            if (i < 0 || i >= g.m_elements.Count || !g.m_elements[i]) return null;
            return g.m_elements[i].transform as RectTransform;
        }

        // The player learnt a gem: the lesson counts as taken and the line goes away.
        internal static void Learnt(Player p)
        {
            if (p?.m_customData == null) return;
            // Ends the lesson the same way as Finish, but shows no message.
            p.m_customData[DoneKey] = "1";
            linkSince = -1f;
            Hide();
        }

        // Start the lesson again: the next entry into the world gives the gems again.
        internal static void Reset(Player p)
        {
            // Every lesson key is removed, GrantedKey included, so TryGive grants again. A null
            // player or missing custom data is skipped.
            foreach (string k in new[] { GrantedKey, LessonKey, SkillKey, SupportKey, DoneKey })
                p?.m_customData?.Remove(k);
            linkSince = -1f;
        }

        // Tests give the two blanks directly.
        internal static bool TestGive(Player p) => Give(p);

        // The line joining two board gems: both attach to one tiny object, which the
        // highlight wraps between them - drawn in the board so Tutor scrolls it along.
        static RectTransform mid;

        /// <summary>
        /// Wraps Tutor.Show so that every highlight goes out under the Who id. hex selects the
        /// hexagon shape, otherwise a frame is used, and point is passed on as the spot's Point.
        /// </summary>
        sealed class Coach
        {
            public void Show(IList<RectTransform> targets, RectTransform anchor, string words,
                bool above, bool hex, RectTransform point = null)
            {
                var s = new Tutor.Spot
                {
                    Targets = targets, Anchor = anchor, Words = words,
                    Above = above, Shape = hex ? Tutor.Shape.Hex : Tutor.Shape.Frame,
                    Point = point,
                };
                Tutor.Show(Who, s);
            }
        }
    }
}
