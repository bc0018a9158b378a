using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Second progression track for crafting professions. It does not cap the
    /// vanilla skill; every vanilla gain feeds this separate tree progress.
    /// </summary>
    public class CraftProgress
    {
        private const string KXp = "pt.craft.xp";
        private const string KLevel = "pt.craft.level";
        private const string KTaken = "pt.craft.taken";
        private const string KChoice = "pt.craft.choice";
        private const string KOpen = "pt.craft.open";
        private const string KBalance = "pt.craft.balance.v2";
        private const string KTotal = "pt.craft.total.v2";
        private const string KIssued = "pt.craft.issued.v2";
        private const string KProfession = "pt.craft.profession.v2.";
        private const string KQuestPoints = "pt.craft.quest-points";
        private const string KEureka = "pt.craft.eureka.v2";
        private readonly Progress owner;
        public float Xp;
        public int Level = 1;
        public readonly HashSet<string> Taken = new HashSet<string>();
        public readonly Dictionary<string, string> Choice = new Dictionary<string, string>();
        public readonly HashSet<string> Opened = new HashSet<string>();
        public readonly CraftQuestJournal Quests = new CraftQuestJournal();
        public readonly CraftWorkState Work = new CraftWorkState();
        private readonly Dictionary<string, double> professionXP = new Dictionary<string, double>();
        /// <summary>Areas whose opening quest has already been fulfilled once.</summary>
        public readonly HashSet<string> PaidAreas = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> eureka = new Dictionary<string, int>();
        private const string KPaidAreas = "pt.craft.paid-areas";
        private int version;
        private int batch;
        private bool batchDirty;
        private bool dirty;
        private float nextWrite;
        private bool migrated;
        private const string KIssuedFix = "pt.craft.issued-fix-v1";
        private int issued;
        public const int AreaCost = 3;
        /// <summary>Quest points are no longer earned; the stored count is kept but not counted.</summary>
        public const bool QuestsOn = false;
        private double vanillaUnsaved;
        private bool issueFromSpent;
        // Reachable capacity is memoised on the tree text and the node, link,
        // opened and taken counts.
        private int capacityCache = -1;
        private string capacityTree;
        private int capacityNodes, capacityLinks, capacityOpened, capacityTaken;
        /// <summary>Areas are not opened separately; the tree reaches them directly.</summary>
        public const bool NoAreas = true;
        public static bool DebugInfinite;
        private readonly Dictionary<string, bool> masteredMemo = new Dictionary<string, bool>();
        private int masteredAt = -1;

        public CraftProgress(Progress owner)
        {
            this.owner = owner;
        }

        static CraftProgress()
        {
            CraftProfessionRates.ApplyStage = delegate(string prof, int stage)
            {
                Progress.Current?.Craft?.SetStage(prof, stage);
            };

            LevelButtons.ApplyCraftLevel = delegate(int level)
            {
                Progress.Current?.Craft?.SetLevel(level);
            };
        }

        private Player player { get { return owner.Owner; } }

        public bool IsOpened(string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return false;
            // Both the bare id and its "area."-prefixed form count as opened, so a chunk stored in
            // either spelling is found.
            return Opened.Contains(chunk)
                || Opened.Contains(chunk.StartsWith("area.", StringComparison.Ordinal) ? chunk.Substring(5) : "area." + chunk);
        }

        public void Open(string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return;
            // An area that is not ready yet is refused. Debug infinite mode or the debug all-deeds
            // switch lets any chunk open anyway.
            if (Balanced && !AreaReady(chunk) && !DebugInfinite && !PassiveTree.UI.TreeWindow.DebugAllDeeds) return;
            // Save and Changed run only when the chunk was new, so opening the same chunk twice
            // does nothing.
            if (Opened.Add(chunk))
            {
                Save();
                Changed?.Invoke();
            }
        }

        public void Close(string chunk)
        {
            if (!string.IsNullOrEmpty(chunk) && Opened.Remove(chunk))
            {
                Save();
                Changed?.Invoke();
            }
        }

        /// <summary>Sets the craft-tree level directly, for admin/testing. Nodes that
        /// no longer fit the points of the new level are dropped.</summary>
        public void SetLevel(int target)
        {
            // Level 1 means zero earned levels, so targets below 1 are clamped up to it. For
            // example, a target of 5 gives 4 earned levels.
            target = Math.Max(1, target);
            int earnedLevels = target - 1;
            if (Balanced)
            {
                EnsureBalance();
                // In the balanced model the level is not stored directly. The total XP is set to
                // the exact cost of the earned levels, and RefreshBalance derives Level and Xp
                // from it.
                TotalXp = CraftProgressionModel.Cost(earnedLevels);
            }
            else
            {
                Level = target;
                Xp = 0f;
            }
            // Debug, rune and Eureka points are added to the budget, so nodes they paid for survive the trim.
            int budget = Plugin.CraftPointsForLevels(earnedLevels) + Plugin.DebugCraftPointsNow
                + (Balanced ? RunePoints + EurekaPoints : 0);
            int removed = TrimTo(budget);
            if (Balanced)
            {
                // Issued points are capped to the new level's allowance before the refresh.
                // Without the cap, lowering the level would leave the old issued count standing.
                issued = Math.Min(issued, Plugin.CraftPointsForLevels(earnedLevels));
                RefreshBalance();
            }
            Save();
            owner.RecomputeStats();
            Changed?.Invoke();
            Plugin.Log?.LogInfo($"[Ремёсла] уровень ремесла {Level}, снято узлов {removed}");
            ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center,
                "Craft level " + Level, 0, null);
        }

        /// <summary>Drops nodes until the used Points fit the budget; dependent ones go too.</summary>
        private int TrimTo(int budget)
        {
            if (!CraftTree.Loaded) CraftTree.Load();
            var adj = new Dictionary<string, List<string>>();
            foreach (var e in CraftTree.Links)
            {
                if (!adj.ContainsKey(e.Key)) adj[e.Key] = new List<string>();
                if (!adj.ContainsKey(e.Value)) adj[e.Value] = new List<string>();
                adj[e.Key].Add(e.Value);
                adj[e.Value].Add(e.Key);
            }
            // Flood fill from roots and entries that passes only through held nodes. The candidate
            // being removed is treated as already gone.
            bool StillConnected(string without)
            {
                var seen = new HashSet<string>();
                var q = new Queue<string>();
                foreach (var n in CraftTree.Nodes.Values)
                    if (n.Size == NodeSize.Root || n.Entry) { seen.Add(n.Id); q.Enqueue(n.Id); }
                while (q.Count > 0)
                {
                    var cur = q.Dequeue();
                    if (!adj.TryGetValue(cur, out var ns)) continue;
                    foreach (var n in ns)
                        if (n != without && Taken.Contains(n) && seen.Add(n)) q.Enqueue(n);
                }
                // A node may go only if every other held node stays reachable.
                return Taken.All(t => t == without || seen.Contains(t));
            }
            // The farthest nodes from the tree origin are tried first, so trimming eats the outer
            // edges before the core.
            var order = Taken.OrderByDescending(id =>
                CraftTree.Nodes.TryGetValue(id, out var n) ? n.Pos.magnitude : 0f).ToList();
            // Greedy removal while over budget; once the budget is reached nothing more goes.
            int removed = 0;
            // Each pass removes at most one node and then re-checks Spent. A two-step node with a
            // bought option frees two points at once.
            while (Spent > budget)
            {
                string id = order.FirstOrDefault(x => Taken.Contains(x) && StillConnected(x));
                // Stops when no held node can go without cutting others off, so Spent can stay
                // above the budget.
                if (id == null) break;
                Taken.Remove(id);
                Choice.Remove(id);
                removed++;
                // Bumping version invalidates the mastered-access memo.
                version++;
            }
            return removed;
        }

        /// <summary>Sets how many areas of a profession are opened (0..area count).</summary>
        public void SetStage(string profession, int stage)
        {
            var list = CraftProgressionCatalog.Areas.Values.Where(
                a => a.Profession == profession && !a.Reserved).ToList();
            // A profession with no non-reserved areas is left untouched.
            if (list.Count == 0) return;
            EnsureBalance();
            // The stage is clamped to 0..area count. For example, stage 9 with 4 areas becomes 4.
            stage = Math.Max(0, Math.Min(stage, list.Count));
            double progressXp = stage;
            Quests.SetCompleted(profession, CraftProgressionModel.TasksFor(stage));
            // Open quest tasks of this profession are discarded after the completed count is
            // reset.
            foreach (var old in Quests.Of(profession).ToList()) Quests.Tasks.Remove(old.Key);
            // The highest-numbered openings beyond the stage are closed.
            var openedHere = Opened.Where(id =>
                {
                        return CraftProgressionModel.TryArea(id, out var a)
                            && a.Profession == profession && !a.Reserved;
                }).OrderByDescending(id =>
                    CraftProgressionModel.TryArea(id, out var a) ? a.Number : 0)
                    .ToList();
            // Only openings beyond the stage are closed, highest area number first. With 5 opened
            // and stage 2, the top 3 close.
            var closed = new HashSet<string>(openedHere.Take(Math.Max(0, openedHere.Count - stage)));
            foreach (string id in closed) Opened.Remove(id);
            if (!CraftTree.Loaded) CraftTree.Load();
            // Nodes that belong to a closed chunk are returned, along with their option choice.
            var returned = Taken.Where(n =>
                CraftTree.Nodes.TryGetValue(n, out var node) && node.Chunk != null && closed.Contains(node.Chunk)).ToList();
            foreach (string n in returned) { Taken.Remove(n); Choice.Remove(n); }
            version++;
            RefreshBalance();
            Save();
            Changed?.Invoke();
            Plugin.Log?.LogInfo($"[Ремёсла] {profession}: этап {stage}, опыт {progressXp}, закрыто областей {closed.Count}, возвращено узлов {returned.Count}");
            ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center,
                profession + ": stage " + stage, 0, null);
        }

        // Vanilla skill progress becomes craft progress: gains add to the total
        // XP, from which the level and the issued points follow.
        public bool Balanced { get { return true; } }
        /// <summary>
        /// Running craft XP since level 1. Level, Xp and issued points are all derived from it.
        /// </summary>
        public double TotalXp { get; private set; }
        public double ProfessionXp(string profession) { return professionXP.TryGetValue(profession, out var v) ? v : 0; }

        public float XpToNext
        {
            get
            {
                if (!Balanced) return Plugin.XpForLevel(Level);
                // XP between the current and next level thresholds of the balanced cost curve.
                return (float)(CraftProgressionModel.Cost(Level) - CraftProgressionModel.Cost(Level - 1));
            }
        }

        public int ProfessionLevel(string profession) { return CraftProgressionModel.OpenedCount(profession, Opened); }

        public int Unlocks(string profession) { return 0; }

        public int TowardNext(string profession)
        {
            int tasks = Quests.CompletedOf(profession);
            // Tasks done past the last full opening: completed tasks minus the tasks the reached
            // openings required.
            return tasks - CraftProgressionModel.TasksFor(CraftProgressionModel.Openings(tasks));
        }

        public int NextCost(string profession)
        {
            int openings = CraftProgressionModel.Openings(Quests.CompletedOf(profession));
            return CraftProgressionModel.TaskCost(openings + 1);
        }

        /// <summary>Whether any profession has a new opening ready to buy.</summary>
        public bool HasRevealableArea { get { return false; } }
        /// <summary>A profession reached the next level. The opening waits in its window, so
        /// the player learns about it even if the level-up moment passed unnoticed.</summary>
        public void AnnounceUnlock(string profession)
        {
            // Notifications are shown only for the local player. Other players' progress objects
            // stay silent.
            if (player == null || player != Player.m_localPlayer) return;
            string prof = L.Id("craft.prof." + profession, PassiveTree.UI.TreeWindow.ProfessionName(profession));
            PassiveTree.UI.RewardNotification.Show(player,
                string.Format(L.Id("ui.craft.area-unlocked", "{0}: a new area can be opened! Choose which one"), prof),
                PassiveTree.UI.RewardKind.Level);
        }

        public bool AreaReady(string id) { return IsOpened(id); }

        /// <summary>No areas are paid any more; kept because the tree's links still call it.</summary>
        public bool OpenPaid(string chunk) { return false; }

        private void SyncAreas()
        {
            if (!Balanced) return;
        }

        /// <summary>How many Points each opened area, or each first fulfilled opening
        /// of an area, gives (admin config, 0 up to the LEVEL cap).</summary>
        public static int AreaPointValue { get { return Plugin.CraftAreaPoints == null ? 0 : Math.Max(0, Plugin.CraftAreaPoints.Value); } }

        /// <summary>Areas opened AS AREAS: each chunk counts once no matter how often its
        /// id was opened (legacy ids map to their new area).</summary>
        public int AreasOpened
        {
            get
            {
                // The "area." prefix is stripped before Distinct, so "x" and "area.x" count as one
                // area.
                return Opened.Select(id => id.StartsWith("area.", StringComparison.Ordinal) ? id.Substring(5) : id)
                    .Distinct().Count(id => CraftProgressionModel.TryArea(id, out var a) && !a.Reserved);
            }
        }

        public int QuestPoints { get; private set; }

        public int EurekaOf(string profession)
        {
            return profession != null && eureka.TryGetValue(profession, out var n) ? n : 0;
        }

        /// <summary>All Eureka points, for showing them in the points popup.</summary>
        public int EurekaPoints { get { return eureka.Values.Sum(); } }

        public Player Owner => owner?.Owner;

        /// <summary>One Eureka point for a profession. Admin/script facing.</summary>
        internal void AddEurekaPoint(string profession)
        {
            // The count saturates at Eureka.Cap. Extra calls at the cap still save and raise
            // Changed.
            eureka[profession] = Math.Min(Eureka.Cap, EurekaOf(profession) + 1);
            Save();
            Changed?.Invoke();
        }

        /// <summary>How many Points the LEVEL alone can give (admin config, default 250).
        /// The whole tree sums near 300, so the cap has to be configurable.</summary>
        public static int LevelCap { get { return Plugin.CraftLevelPoints == null ? 250 : Math.Max(0, Plugin.CraftLevelPoints.Value); } }

        /// <summary>Quest points can never get counted any more; the total is the
        /// level plus the rune points, and that is always the whole tree.</summary>
        public static int QuestCap { get { return 0; } }

        public void AddQuestPoints(int n) { }

        /// <summary>Always true now: quests are off and the stored count is ignored.</summary>
        public bool QuestPointsFull { get { return true; } }

        /// <summary>The quest points actually counted right now.</summary>
        private int QuestPointsCounted { get { return 0; } }

        /// <summary>Highest total the tree can reach: LEVEL cap + counted quests + rune
        /// cap + Eureka cap.</summary>
        public int MaxTotalPoints
        {
            // The Eureka term takes whichever is larger, the cap or the points actually held, so
            // held points above the cap are not cut from the maximum.
            get { return Plugin.CraftPointsForLevels(LevelCap) + QuestPointsCounted + Runestones.CraftCap + Math.Max(Eureka.TotalCap, EurekaPoints); }
        }

        /// <summary>Feeds a profession gain into the craft XP total, optionally at
        /// the profession's rate.</summary>
        public void AwardProfession(string profession, double amount, bool applyRate = true)
        {
            // No explicit multiplication here: AwardProfession(p, actionXp, taskXp, work)
            // is the single place that accounts the craft XP bonus.
            if (applyRate)
                amount *= CraftProfessionRates.Of(profession);
            AwardProfession(profession, amount, 0d);
        }

        public void AwardProfession(string profession, double actionXp, double taskXp, double work = 6d)
        {
            // Gains for a profession that owns no catalogued area are dropped.
            if (!Balanced || !CraftProgressionCatalog.Areas.Values.Any(a => a.Profession == profession)) return;
            double boost = Boost() * (Plugin.XpMultiplier == null ? 1d : Math.Max(0f, Plugin.XpMultiplier.Value))
                * (Plugin.CraftXpMultiplier == null ? 1d : Math.Max(0f, Plugin.CraftXpMultiplier.Value));
            actionXp = Math.Max(0d, actionXp) * boost;
            taskXp = Math.Max(0d, taskXp) * boost;
            // NaN or infinite XP after the boost, or a zero sum, is discarded before any state
            // changes.
            if (!CraftProgressionModel.Valid(actionXp) || !CraftProgressionModel.Valid(taskXp) || actionXp + taskXp <= 0d) return;
            // Only the action XP earns points, at the profession's rate.
            double points = actionXp * CraftProfessionRates.Points(profession);
            if (points <= 0d) return;
            EnsureBalance();
            int levelWas = Level;
            double nextTotal = TotalXp + points;
            // A total that would become invalid, such as an overflow to infinity, is rejected and
            // the old total kept.
            if (!CraftProgressionModel.Valid(nextTotal)) return;
            TotalXp = nextTotal;
            if (player != null && player == Player.m_localPlayer)
            {
                PassiveTree.UI.HudWidget.XpGained(true, points);
            }
            RefreshBalance();
            Save();
            Changed?.Invoke();
            Announce(levelWas);
            // The Eureka roll happens after the save, so the XP is already recorded if the roll
            // adds a point.
            Eureka.Roll(this, profession, work);
        }

        private double Boost()
        {
            // Night adds its bonus only while night is active. A negative total multiplier is
            // clamped to 0.
            return Math.Max(0f, 1f + owner.Stats.Get(Stat.XpGainPct) +
                (Effects.Night ? Mathf.Max(0f, Plugin.NightXpBonus.Value) : 0f));
        }

        public void AddVanillaXp(double amount, bool travel = false)
        {
            if (!Balanced || !CraftProgressionModel.Valid(amount) || amount <= 0d) return;
            // Travel gains use the travel multiplier, everything else the work multiplier.
            double rate = travel
                ? ((object)Plugin.TravelXpMultiplier != null ? Plugin.TravelXpMultiplier.Value : 1f)
                : ((object)Plugin.WorkXpMultiplier != null ? Plugin.WorkXpMultiplier.Value : 1f);
            double boost = (Plugin.XpMultiplier == null ? 1d : Math.Max(0f, Plugin.XpMultiplier.Value))
                * (Plugin.CraftXpMultiplier == null ? 1d : Math.Max(0f, Plugin.CraftXpMultiplier.Value))
                * Math.Max(0d, rate) * Boost();
            amount *= boost;
            if (amount <= 0d) return;
            EnsureBalance();
            int levelWas = Level;

            double nextTotal = TotalXp + amount;
            if (!CraftProgressionModel.Valid(nextTotal)) return;
            TotalXp = nextTotal;
            if (player != null && player == Player.m_localPlayer) PassiveTree.UI.HudWidget.XpGained(true, amount);
            RefreshBalance();
            // Not every vanilla gain: tens of kilobytes rewritten per hit would
            // hitch while playing. Level ups and every ~25 unsaved points write.
            vanillaUnsaved += amount;
            // vanillaUnsaved resets only when a save is requested. Smaller gains keep accumulating
            // across calls.
            if (Level > levelWas || vanillaUnsaved >= 25d) { Save(); vanillaUnsaved = 0; }
            Changed?.Invoke();
            if (Level > levelWas && player != null && player == Player.m_localPlayer)
                PassiveTree.UI.RewardNotification.Show(player,
                    string.Format(L.Id("ui.craft.level-points", "Craft level {0}! Craft points available: {1}"), Level, Available),
                    PassiveTree.UI.RewardKind.Level);
        }

        private void Announce(int levelWas)
        {
            if (player == null || player != Player.m_localPlayer) return;
            // Quests are off and areas open from the tree, so the only reward a level
            // still pays out is the Point to spend there.
            if (Level > levelWas)
                PassiveTree.UI.RewardNotification.Show(player,
                    string.Format(L.Id("ui.craft.level-points", "Craft level {0}! Craft points available: {1}"), Level, Available),
                    PassiveTree.UI.RewardKind.Level);
        }

        private void EnsureBalance()
        {
            // Runs once per load. A save that already has the balanced key sets migrated during
            // Load and skips this.
            if (migrated) return;
            // Old level/xp saves are converted. The earned levels are at least the points already
            // spent, so no bought node ends up unpaid.
            int earnedLevels = Math.Max(Spent, Plugin.CraftPointsForLevels(Level - 1));
            // Fraction of the old level bar, clamped to 0..1. Its divisor is never below 1.
            double progress = Math.Min(1f, Math.Max(0f, Xp / Math.Max(1f, Plugin.XpForLevel(Level))));
            // Example: earned levels 3 with progress 0.5 gives Cost(3) plus half of (Cost(4) minus
            // Cost(3)).
            TotalXp = CraftProgressionModel.Cost(earnedLevels) +
                progress * (CraftProgressionModel.Cost(earnedLevels + 1) - CraftProgressionModel.Cost(earnedLevels));
            issued = earnedLevels;
            foreach (string id in Opened)
                if (CraftProgressionModel.TryArea(id, out var area) && !area.Reserved)
                    professionXP[area.Profession] = Math.Max(ProfessionXp(area.Profession), area.XP);
            migrated = true;
        }

        private void RefreshBalance()
        {
            EnsureBalance();
            // Issuing follows the total; runestone points are a separate stream,
            // so issuing waits until the runestone side is known.
            RefreshIssued(Runestones.Ready);
            // The shown level stops at LevelCap earned levels even if the total XP keeps growing.
            int earnedLevels = Math.Min(CraftProgressionModel.Earned(TotalXp), LevelCap);
            Level = earnedLevels + 1;
            // Xp is the remainder past the last reached threshold, clamped to be non-negative and
            // to fit a float.
            Xp = (float)Math.Min(float.MaxValue, Math.Max(0d, TotalXp - CraftProgressionModel.Cost(earnedLevels)));
        }

        // Issuing waits until the runestone side has told its number, and is
        // never kept above what spending or the shown level can use.
        private void RefreshIssued(bool runesKnown)
        {
            if (!runesKnown)
            {
                // Until the runestone side reports, issuing uses no spent-based floor and stays 10
                // below the level cap's points.
                issued = CraftProgressionModel.Issue(TotalXp,
                    Plugin.CraftPointsForLevels(LevelCap) - 10, issued, 0, Plugin.CraftPointsForLevels);
                return;
            }
            // Node spending not covered by rune or Eureka points, floored at 0.
            int spendable = Math.Max(0, Spent - QuestPointsCounted - RunePoints - EurekaPoints);
            int perLevel = Plugin.CraftPointsForLevels(Math.Min(CraftProgressionModel.Earned(TotalXp), LevelCap));
            // Levels fetch what the shown level allows; rune points raise none.
            issued = Math.Min(issued, Math.Max(spendable, perLevel));
            issued = CraftProgressionModel.Issue(TotalXp, Plugin.CraftPointsForLevels(LevelCap) - 10,
                issued, issueFromSpent ? spendable : 0, Plugin.CraftPointsForLevels);
        }

        /// <summary>Points that are on the books but not issued yet. The HUD states them.</summary>
        public int ReservedPoints
        {
            get
            {
                if (!Balanced) return 0;
                int earnedLevels = CraftProgressionModel.Earned(TotalXp);
                // Points the earned levels allow minus those already issued. Never negative.
                return Math.Max(0, Plugin.CraftPointsForLevels(earnedLevels) - issued);
            }
        }

        /// <summary>True when this node is reachable in the balanced model:
        /// its area is open, it has no chunk, or it is an area itself.</summary>
        private bool BalanceNodeOpen(CraftTree.CNode n)
        {
            // Held nodes, entries, roots, travel and cross nodes are always open, whatever their
            // chunk.
            if (Taken.Contains(n.Id) || n.Entry || n.Size == NodeSize.Root
                || n.Size == NodeSize.Travel || n.Size == NodeSize.Cross) return true;
            if (NoFog) return true;
            return string.IsNullOrEmpty(n.Chunk) || IsOpened(n.Chunk) || AreaReady(n.Chunk);
        }

        /// <summary>Points the present xp could spend right now in the balanced
        /// model: reachable nodes (open areas only, roads always passable) plus
        /// every mastery option that is distinct and not already taken.</summary>
        public int ReachableCapacity()
        {
            // The cached value is reused while the tree text reference and all four counts are
            // unchanged. A change that keeps the counts equal is not detected.
            if (capacityCache >= 0 && ReferenceEquals(capacityTree, CraftTree.Text)
                && capacityNodes == CraftTree.Nodes.Count && capacityLinks == CraftTree.Links.Count
                && capacityOpened == Opened.Count && capacityTaken == Taken.Count)
                return capacityCache;
            if (!CraftTree.Loaded) CraftTree.Load();
            var passable = new HashSet<string>();
            foreach (var n in CraftTree.Nodes.Values)
                if (BalanceNodeOpen(n) && (n.Size == NodeSize.Root || n.Entry || NodeOf(n.Id)?.Broken == false)) passable.Add(n.Id);
            // Reachable from the entries: areas behind a wall do not count.
            var seen = new HashSet<string>();
            var q = new Queue<string>();
            foreach (var n in CraftTree.Nodes.Values)
                if (n.Size == NodeSize.Root) { seen.Add(n.Id); q.Enqueue(n.Id); }
            var adj = new Dictionary<string, List<string>>();
            foreach (var e in CraftTree.Links)
            {
                if (!adj.ContainsKey(e.Key)) adj[e.Key] = new List<string>();
                if (!adj.ContainsKey(e.Value)) adj[e.Value] = new List<string>();
                adj[e.Key].Add(e.Value);
                adj[e.Value].Add(e.Key);
            }
            while (q.Count > 0)
            {
                string id = q.Dequeue();
                // A mastery is a stopping point, never a passage: options fan
                // out visually but an unbought mastery carries no further.
                if (CraftTree.Nodes[id].Size == NodeSize.Mastery) continue;
                if (!adj.TryGetValue(id, out var ns)) continue;
                foreach (var n in ns) if (passable.Contains(n) && seen.Add(n)) q.Enqueue(n);
            }
            int capacity = 0;
            var byProf = new Dictionary<string, HashSet<string>>();
            foreach (string id in seen)
            {
                var n = CraftTree.Nodes[id];
                // Roots and entries cost nothing, so they add no capacity.
                if (n.Size == NodeSize.Root || n.Entry) continue;
                if (n.Size != NodeSize.Mastery) { capacity += 1; continue; }
                var src = NodeOf(id);
                if (src == null) continue;
                // Masteries are grouped by profession; older adapters ship no prof
                // on their masteries, so the owning chunk's profession is used then.
                string prof = n.Prof
                    ?? CraftTree.Chunks.FirstOrDefault(c => c.Nodes.Contains(id))?.Prof
                    ?? id;
                if (!byProf.TryGetValue(prof, out var set)) byProf[prof] = set = new HashSet<string>();
                foreach (var o in src.Options)
                    if (!o.Broken && CraftMasteries.Works(o)) set.Add(o.Name ?? o.Id);
            }
            foreach (var group in byProf)
            {
                int bought = seen.Count(id => CraftTree.Nodes[id].Size == NodeSize.Mastery
                    && (CraftTree.Nodes[id].Prof
                        ?? CraftTree.Chunks.FirstOrDefault(c => c.Nodes.Contains(id))?.Prof
                        ?? id) == group.Key);
                // Each profession gains one point per reachable mastery slot, capped by its count
                // of distinct working options. For example, 3 slots with 2 distinct options give
                // 2.
                capacity += Math.Min(bought, group.Value.Count);
            }
            capacityTree = CraftTree.Text;
            capacityNodes = CraftTree.Nodes.Count;
            capacityLinks = CraftTree.Links.Count;
            capacityOpened = Opened.Count;
            capacityTaken = Taken.Count;
            // Capacity never reports less than what is already spent.
            return capacityCache = Math.Max(capacity, Spent);
        }

        /// <summary>Total points: issued level points plus rune and Eureka points
        /// (and debug points).</summary>
        public int Points
        {
            get
            {
                if (!Balanced)
                    return Plugin.CraftPointsForLevels(Math.Max(0, Level - 1)) + Plugin.DebugCraftPointsNow;
                return BalancePoints();
            }
        }

        /// <summary>Points the opened areas give, counted apart so the popup can
        /// show them. Tree-opened areas count as opened.</summary>
        public int AreaPoints { get { return AreasOpened * AreaPointValue; } }

        /// <summary>Runestone points, counted apart so the popup can show them.</summary>
        public int RunePoints { get { return Runestones.CraftPoints; } }

        /// <summary>Re-evaluate after a point source changed on the runestone
        /// side: the shown total is computed live, so it only needs its event.</summary>
        public void PointsChanged() { Changed?.Invoke(); }

        private int BalancePoints()
        {
            RefreshBalance();
            // Calls RefreshBalance as a side effect, so reading Points may change issued, Level
            // and Xp.
            return issued + QuestPointsCounted + RunePoints + EurekaPoints + Plugin.DebugCraftPointsNow;
        }

        /// <summary>Points the level itself has been given so far - what the HUD
        /// and the points popup name as "level".</summary>
        public int LevelPoints
        {
            get
            {
                RefreshBalance();
                return issued;
            }
        }

        /// <summary>Points spent: one per bought node, plus one per bought option (two-step).</summary>
        public int Spent
        {
            get
            {
                if (!CraftTree.Loaded) CraftTree.Load();
                int spent = 0;
                foreach (string id in Taken)
                {
                    // Ids missing from a loaded tree cost nothing. If the tree is empty, every
                    // held id counts.
                    if (CraftTree.Nodes.Count > 0 && !CraftTree.Nodes.ContainsKey(id)) continue;
                    spent++;
                    if (HasBoughtOption(id)) spent++;
                }
                return spent;
            }
        }

        private static bool TwoStep(Node n) { return Progress.TwoStep(n); }

        /// <summary>The fog never hides tree structure; only chunk-owned nodes remain locked.</summary>
        public static bool NoFog { get { return true; } }
        private static bool OldMastery(Node n) { return n != null && n.Size == NodeSize.Mastery; }
        /// <summary>True if a chosen option is paid - the two-step node has a choice.</summary>
        public bool HasBoughtOption(string id)
        {
            var n = NodeOf(id);
            // A two-step node's option counts as bought once any valid choice is recorded for it.
            return n != null && TwoStep(n) && Taken.Contains(id) && ChoiceOf(id) >= 0;
        }

        public bool BuyOption(string id, int index)
        {
            var n = NodeOf(id);
            // Only a held two-step node without a current choice can buy an option. Changing the
            // choice goes through Choose.
            if (n == null || !TwoStep(n) || !Taken.Contains(id) || ChoiceOf(id) >= 0) return false;
            if (Available <= 0) return false;
            if (index < 0 || index >= n.Options.Count || n.Options[index].Broken
                || !CraftMasteries.Works(n.Options[index]) || UsedElsewhere(n, index, id))
                return false;
            Choice[id] = KeyOf(n, index);
            AfterChange(); return true;
        }

        /// <summary>Takes a chosen option again; the node stays, the Point comes back.</summary>
        public bool DropOption(string id)
        {
            if (!HasBoughtOption(id)) return false;
            // The coin price is paid before the option is removed. If payment fails, nothing
            // changes.
            if (!DebugInfinite && !owner.PayCoins(Progress.OptionCost)) return false;
            Choice.Remove(id);
            AfterChange(); return true;
        }

        /// <summary>
        /// Debug infinite mode reports a fixed 9999 instead of the real balance.
        /// </summary>
        public int Available { get { return DebugInfinite ? 9999 : Points - Spent; } }

        /// <summary>Raised whenever craft progress changes.</summary>
        public event Action Changed;
        public void AddXp(float amount, string kind, Vector3? at)
        {
            // The balanced model sends "дорога" and "карта" sources to the travel multiplier and
            // drops position and biome scaling.
            if (Balanced) { AddVanillaXp(amount, kind == "дорога" || kind == "карта"); return; }
            if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            Vector3 pos = at ?? (player != null ? player.transform.position : Vector3.zero);
            amount *= BiomeLevels.ShareAt(pos, Level);
            if (amount <= 0f) return;

            float night = Effects.Night ? Mathf.Max(0f, Plugin.NightXpBonus.Value) : 0f;
            amount *= Plugin.XpMultiplier.Value * Mathf.Max(0f, Plugin.CraftXpMultiplier?.Value ?? 1f)
                * Progress.SourceXpMultiplier(kind, 1f, Plugin.WorkXpMultiplier?.Value ?? 1f, Plugin.TravelXpMultiplier?.Value ?? 1f)
                * (1f + owner.Stats.Get(Stat.XpGainPct) + night);
            Xp += amount;
            if (player != null && player == Player.m_localPlayer) PassiveTree.UI.HudWidget.XpGained(true, amount);

            bool leveled = false;
            // Several levels can be reached from one large gain. XP is capped at one bar once
            // MaxLevel is reached.
            while (Level < Plugin.MaxLevel.Value && Xp >= XpToNext) { Xp -= XpToNext; Level++; leveled = true; }
            if (Level >= Plugin.MaxLevel.Value) Xp = Mathf.Min(Xp, XpToNext);
            if (leveled)
            {
                PassiveTree.UI.RewardNotification.Show(player,
                    string.Format(L.Id("ui.craft.level-points", "Craft level {0}! Craft points available: {1}"), Level, Available),
                    PassiveTree.UI.RewardKind.Level);
                Save();
            }
            Changed?.Invoke();
        }

        /// <summary>The node for an id; the bundled tree is loaded on first use.</summary>
        private static Node NodeOf(string id)
        {
            if (!CraftTree.Loaded) CraftTree.Load();
            return CraftTree.SearchNodes.TryGetValue(id, out var n) ? n : null;
        }

        /// <summary>Buys a node; two-step masteries buy no option yet.</summary>
        public bool Take(string id)
        {
            if (string.IsNullOrEmpty(id) || Taken.Contains(id) || Available <= 0) return false;
            var n = NodeOf(id);
            if (Balanced)
            {
                // The node must exist in the tree, be open, and be neither an entry nor a root.
                if (!CraftTree.Nodes.TryGetValue(id, out var c) || !BalanceNodeOpen(c)
                    || c.Entry || c.Size == NodeSize.Root) return false;
                // Adjacency needs a held neighbour that is not an old-style mastery, since
                // masteries do not act as passages.
                bool connected = CraftTree.Links.Any(e =>
                    (e.Key == id && Held(e.Value) && !OldMastery(NodeOf(e.Value)))
                    || (e.Value == id && Held(e.Key) && !OldMastery(NodeOf(e.Key))));
                if (!connected) return false;
                // Masteries are never bought into a dead end.
                if (n == null || n.Broken) return false;
                // A single-step mastery with every option used elsewhere is refused, so it cannot
                // be bought with nothing to give.
                if (n.IsMastery && !TwoStep(n) && FirstFree(n, id) < 0) return false;
            }
            Taken.Add(id);
            // Single-step masteries get their first free option at once.
            if (n != null && n.IsMastery && !TwoStep(n) && n.Options != null && n.Options.Count > 0
                && !Choice.ContainsKey(id))
            {
                int first = FirstFree(n, id);
                if (first >= 0) Choice[id] = KeyOf(n, first);
            }
            AfterChange(); return true;
        }

        private bool Held(string id)
        {
            return Taken.Contains(id) || (CraftTree.Nodes.TryGetValue(id, out var n) && (n.Entry || n.Size == NodeSize.Root));
        }

        /// <summary>
        /// Dropping does not prune nodes that depended on this one. DropPaid does that.
        /// </summary>
        public bool Drop(string id) { if (!Taken.Remove(id)) return false; Choice.Remove(id); AfterChange(); return true; }

        /// <summary>Choose/switch a mastery option; switching an already chosen option costs coins.</summary>
        public bool Choose(string id, int index)
        {
            var n = NodeOf(id);
            if (!Taken.Contains(id) || n == null || !n.IsMastery || index < 0 || index >= n.Options.Count || n.Options[index].Broken || !CraftMasteries.Works(n.Options[index])) return false;
            if (UsedElsewhere(n, index, id)) return false;
            // Re-choosing the current option is refused, so no switch fee is charged for it.
            if (ChoiceOf(id) == index) return false;
            // A first choice on a two-step node is a purchase that costs a point, not a coin
            // switch.
            if (TwoStep(n) && ChoiceOf(id) < 0) return BuyOption(id, index);

            // Switching an existing choice costs coins. The first choice on a single-step node is
            // free.
            if (ChoiceOf(id) >= 0 && !DebugInfinite && !owner.PayCoins(SwitchCost(n))) return false;

            Choice[id] = KeyOf(n, index); AfterChange(); return true;
        }

        /// <summary>Buys a node and the given option in one step.</summary>
        public bool TakeWith(string id, int index)
        {
            var n0 = NodeOf(id);
            // The option is checked before buying, so a node is never bought only to have its
            // option refused.
            if (n0 != null && n0.IsMastery && index >= 0 && index < n0.Options.Count
                && UsedElsewhere(n0, index, id)) return false;
            if (!Take(id)) return false;
            var n = NodeOf(id);
            // For two-step nodes the option purchase may fail, for example with no points left.
            // The node stays bought and true is still returned.
            if (n != null && TwoStep(n)) { BuyOption(id, index); return true; }   // the option is bought separately
            if (n != null && n.IsMastery && index >= 0 && index < n.Options.Count
                && !n.Options[index].Broken && CraftMasteries.Works(n.Options[index])
                && !UsedElsewhere(n, index, id) && ChoiceOf(id) != index)
            { Choice[id] = KeyOf(n, index); AfterChange(); }
            return true;
        }

        public int ChoiceOf(string id)
        {
            var n = NodeOf(id);
            if (n == null || n.Options == null) return -1;
            if (!Choice.TryGetValue(id, out var key)) return -1;
            for (int i = 0; i < n.Options.Count; i++) if (KeyOf(n, i) == key) return i;
            return -1;
        }

        /// <summary>
        /// Options without an id are keyed by position, such as "#2". Reordering such options
        /// changes which one a saved choice points to.
        /// </summary>
        private static string KeyOf(Node n, int i) { return string.IsNullOrEmpty(n.Options[i].Id) ? "#" + i : n.Options[i].Id; }

        /// <summary>Options with the same (legacy-mapped) name share one effect key.</summary>
        private static string Effect(Node n, int i)
        {
            // Names are trimmed and mapped to their legacy equivalents, so renamed duplicates
            // still collide.
            return n.Options[i].Name == null ? KeyOf(n, i) : CraftMasteries.LegacyName(n.Options[i].Name.Trim());
        }

        public static bool SameEffect(Node a, int i, Node b, int j)
        {
            return a != null && b != null && a.Options != null && b.Options != null
                && i >= 0 && j >= 0 && i < a.Options.Count && j < b.Options.Count
                && Effect(a, i) == Effect(b, j);
        }

        public bool UsedElsewhere(Node n, int index, string except)
        {
            string e = Effect(n, index);
            foreach (var kv in Choice)
            {
                // Choices on nodes that are no longer held are ignored.
                if (kv.Key == except || !Taken.Contains(kv.Key)) continue;
                var o = NodeOf(kv.Key);
                if (o == null || o.Options == null) continue;
                int c = ChoiceOf(kv.Key);
                if (c >= 0 && Effect(o, c) == e) return true;
            }
            return false;
        }

        /// <summary>True if an untaken mastery has working options but every one of
        /// them is already used elsewhere.</summary>
        public bool MasteredAccess(string id)
        {
            // The memo is cleared whenever version moved, and every progress change bumps version.
            if (masteredAt != version)
            {
                masteredMemo.Clear();
                masteredAt = version;
            }
            if (id == null) return false;
            return masteredMemo.TryGetValue(id, out var value) ? value : masteredMemo[id] = MasteredAccessNow(id);
        }

        private bool MasteredAccessNow(string id)
        {
            var n = NodeOf(id);
            // Two-step and already held nodes never count as mastered access.
            if (n == null || !n.IsMastery || TwoStep(n) || n.Options == null || Taken.Contains(id)) return false;
            bool anyFree = false;
            for (int i = 0; i < n.Options.Count; i++)
            {
                if (n.Options[i].Broken || !CraftMasteries.Works(n.Options[i])) continue;
                anyFree = true;
                if (!UsedElsewhere(n, i, id)) return false;   // there is still a free option
            }
            // False when the node has no working option at all.
            return anyFree;
        }

        public int FirstFree(Node n, string id)
        {
            for (int i = 0; i < n.Options.Count; i++)
                if (!n.Options[i].Broken && CraftMasteries.Works(n.Options[i]) && !UsedElsewhere(n, i, id)) return i;
            return -1;
        }

        public void AddStats(StatSet target, HashSet<string> masteryEffects)
        {
            foreach (string id in Taken)
            {
                var n = NodeOf(id);
                if (n == null) continue;
                int idx = ChoiceOf(id);
                // An option switched off keeps its choice but adds no stats.
                if (n.IsMastery && idx >= 0 && n.Options != null && idx < n.Options.Count && CraftMasterySwitches.Off(n.Options[idx])) idx = -1;
                Progress.AddNodeStats(target, n, idx, masteryEffects);
                if (n.IsMastery && idx >= 0 && idx < n.Options.Count)
                {
                    var opt = n.Options[idx];
                    // Options without explicit mods get their effect from the mastery's lines, or
                    // else a single flag mod of 1.
                    if (!opt.Broken && (opt.Mods == null || opt.Mods.Count == 0))
                    {
                        if (CraftMasteries.TryLines(opt, out var lines)) target.AddAll(lines);
                        else if (CraftMasteries.TryFlag(opt, out var flag)) target.AddAll(new[] { new Mod(flag, 1f) });
                    }
                }
            }
        }

        public void BeginBatch() { batch++; }

        public void EndBatch()
        {
            // Only the outermost EndBatch commits, and only if something changed inside the batch.
            // Unmatched calls at depth 0 do nothing.
            if (batch > 0 && --batch == 0 && batchDirty)
            {
                batchDirty = false;
                Commit();
            }
        }

        private void Commit()
        {
            using (var perf = PassiveTree.UI.CraftPerf.Time("craft.save")) Save();
            using (var perf = PassiveTree.UI.CraftPerf.Time("craft.stats")) owner.RecomputeStats();
            using (var perf = PassiveTree.UI.CraftPerf.Time("craft.changed")) Changed?.Invoke();
        }

        private void AfterChange()
        {
            version++;
            SyncAreas();
            // Inside a batch the save, stats and event are deferred to the final EndBatch.
            if (batch > 0) { batchDirty = true; return; }
            Commit();
        }

        public void Load()
        {
            var data = player?.m_customData;
            if (data == null) return;
            if (!CraftTree.Loaded) CraftTree.Load();
            Quests.Load(data);
            Work.Load(data);
            // Load bumps version and resets every derived field before reading, so reloading never
            // mixes two characters.
            version++;
            Taken.Clear(); Choice.Clear(); Opened.Clear(); professionXP.Clear();
            migrated = false;
            capacityCache = -1;
            TotalXp = 0d; issued = 0; Level = 1; Xp = 0f; PaidAreas.Clear();
            if (data.TryGetValue(KPaidAreas, out string paid) && !string.IsNullOrEmpty(paid))
                foreach (string id in paid.Split(',')) if (!string.IsNullOrEmpty(id)) PaidAreas.Add(id);
            if (data.TryGetValue(KOpen, out string opened) && !string.IsNullOrEmpty(opened))
                foreach (string id in opened.Split(','))
                    if (!string.IsNullOrEmpty(id)) Opened.Add(id);
            // Renamed area ids: openings stored under an old id that no longer names
            // an area are pointed at the area they were meant for.
            var legacy = new Dictionary<string, string>
            {
                { "cf43-m2", "cf43" }, { "cf43-m3", "cf43" },
                { "cf3-m2", "cf3" }, { "table.fisher.5-m2", "table.fisher.5" },
                { "wood.shipwright.6-m2", "cf56" }, { "wood.shipwright.6-m3", "cf56" },
                { "wood.shipwright.6-m4", "cf56" }, { "wood.shipwright.6-m5", "cf56" },
                { "wood.shipwright.6-m6", "cf56" },
                // Chunks split in two: the openings of the old ids follow their area.
                { "cf56-m2", "cf56" }, { "cf56-m3", "cf56" },
                { "table.farmer.6-m2", "table.farmer.6" }, { "table.farmer.6-m3", "table.farmer.6" }, { "table.farmer.6-m4", "table.farmer.6" }, { "table.farmer.6-m5", "table.farmer.6" },
                { "beast.armorer.2-m2", "beast.armorer.2" }, { "beast.armorer.2-m3", "beast.armorer.2" }, { "beast.armorer.2-m4", "beast.armorer.2" },
                { "wood.builder.5-m2", "wood.builder.5" }, { "wood.builder.5-m3", "wood.builder.5" }, { "wood.builder.5-m4", "wood.builder.5" },
                { "wood.woodcutter.1-m2", "wood.woodcutter.1" }, { "wood.woodcutter.1-m3", "wood.woodcutter.1" },
                { "wood.woodcutter.3-m2", "wood.woodcutter.3" }, { "wood.woodcutter.3-m3", "wood.woodcutter.3" },
                { "road.delver.2-m2", "road.delver.2" }, { "beast.armorer.1-m2", "beast.armorer.1" }, { "mead.forager.2-m2", "mead.forager.2" }, { "table.cook.2-m2", "table.cook.2" },
                // Moved areas: the old node was replaced or renamed in the catalogue.
                { "mead.brewer.2", "cf38" },
                { "add-fisher-1", "cf12" }, { "wood.woodcutter.7", "cf13" }, { "acltg91", "cf27" }, { "cf21", "cf27" }, { "road.pathfinder.7", "cf33" }, { "mead.beekeeper.7", "mead.beekeeper.5" },
                { "wood.shipwright.6", "cf56" }
            };
            foreach (string old in Opened.ToList())
            {
                // Ids are compared without the "area." prefix. Renamed ids are stored back with
                // the prefix.
                string id = old.StartsWith("area.", StringComparison.Ordinal) ? old.Substring(5) : old;
                // An id that still names an area is never remapped, even if it also appears in the
                // table.
                if (!CraftProgressionModel.TryArea(id, out _) && legacy.TryGetValue(id, out string to)
                    && CraftProgressionModel.TryArea(to, out _)) { Opened.Remove(old); Opened.Add("area." + to); }
            }
            if (data.TryGetValue(KLevel, out string l) && int.TryParse(l, out int lv)) Level = Mathf.Max(1, lv);
            if (data.TryGetValue(KXp, out string x) && float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float xp)) Xp = Mathf.Max(0f, xp);
            if (data.TryGetValue(KTaken, out string t) && !string.IsNullOrEmpty(t))
                foreach (string id in t.Split(',')) if (!string.IsNullOrEmpty(id)) Taken.Add(id);
            if (data.TryGetValue(KChoice, out string c) && !string.IsNullOrEmpty(c))
                foreach (string pair in c.Split(';')) { int i = pair.IndexOf('='); if (i > 0) Choice[pair.Substring(0, i)] = pair.Substring(i + 1); }
            QuestPoints = data.TryGetValue(KQuestPoints, out string qp) && int.TryParse(qp, out int q) ? Math.Max(0, q) : 0;
            eureka.Clear();
            if (data.TryGetValue(KEureka, out string er) && !string.IsNullOrEmpty(er))
                foreach (string part in er.Split(','))
                {
                    var kv = part.Split(':');
                    // Malformed or non-positive Eureka entries are dropped.
                    if (kv.Length == 2 && int.TryParse(kv[1], out int n) && n > 0) eureka[kv[0]] = n;
                }

            // With the balanced key present, the stored total is used directly and the old
            // level/xp migration is skipped.
            if (data.ContainsKey(KBalance))
            {
                migrated = true;
                if (data.TryGetValue(KTotal, out string total) && double.TryParse(total, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double totalXp) && CraftProgressionModel.Valid(totalXp)) TotalXp = totalXp;
                if (data.TryGetValue(KIssued, out string issuedText) && int.TryParse(issuedText, out int issuedValue)) issued = Math.Max(0, issuedValue);
                foreach (string prof in CraftProgressionCatalog.Areas.Values.Select(a => a.Profession).Distinct())
                    if (data.TryGetValue(KProfession + prof, out string profText)
                        && double.TryParse(profText, NumberStyles.Float, CultureInfo.InvariantCulture, out double profXp)
                        && CraftProgressionModel.Valid(profXp)) professionXP[prof] = profXp;
            }
            if (Balanced) RefreshBalance();
            // Old quest data is converted once. Completed counts are rebuilt from openings plus
            // any surplus at the legacy per-area rate.
            if (!Quests.CompletedKnown || !Quests.CostSchemeKnown)
            {
                foreach (string prof in CraftProgressionCatalog.Areas.Values.Select(a => a.Profession).Distinct())
                {
                    int openings = ProfessionLevel(prof);
                    int oldDone = 0;
                    if (Quests.CompletedKnown)
                        oldDone = Math.Max(0, Quests.CompletedOf(prof) / CraftProgressionModel.LegacyTasksPerArea(prof) - openings);
                    Quests.SetCompleted(prof, CraftProgressionModel.TasksFor(openings + oldDone));
                    foreach (var old in Quests.Of(prof).Where(kv => kv.Value.Finished).ToList())
                        Quests.Tasks.Remove(old.Key);
                }
            }
            Quests.MarkCostScheme();
            Quests.RestoreOpeningBaseline(CraftProgressionCatalog.Areas.Values.Select(area => area.Profession)
                .Distinct().ToDictionary(prof => prof, prof => ProfessionLevel(prof)));
            SyncAreas();
            // Older saves could hold an issued number above the spendable one;
            // recompute it once from what was spent.
            if (Balanced && !data.ContainsKey(KIssuedFix))
            {
                // Issued points are rebuilt from zero, with spent points as the floor while
                // issueFromSpent is set.
                issued = 0;
                capacityCache = -1;
                // Only the genuine Points of this character (nodes, options, runestones)
                // count as spent; legacy quest points are not income any more.
                issueFromSpent = true;
                // The finally block resets the flag even if the refresh throws, so later refreshes
                // use the normal rule.
                try { RefreshBalance(); }
                finally { issueFromSpent = false; }
                data[KIssuedFix] = "1";
            }
            // The same mastery taken on two nodes returns its Point.
            int returned = DropDoubledMasteries();
            if (returned > 0)
                ((Character)Player.m_localPlayer)?.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.craft.doubled-masteries", "The same mastery was taken twice: {0} craft point(s) returned"), returned), 0, null);
            // The save writes back the migration results and any dropped masteries.
            if (Balanced) Save();
        }

        /// <summary>Drops doubled masteries (keeping the earlier buy) and returns the count.</summary>
        private int DropDoubledMasteries()
        {
            var seen = new HashSet<string>();
            var dropped = new List<string>();
            // Ids are visited in ordinal order. For each repeated effect, the node with the
            // smaller id keeps it.
            foreach (var id in Taken.OrderBy(x => x, StringComparer.Ordinal))
            {
                var n = NodeOf(id);
                if (n == null || !n.IsMastery || n.Options == null) continue;
                int idx = ChoiceOf(id);
                if (idx < 0) continue;
                if (!seen.Add(Effect(n, idx))) dropped.Add(id);
            }
            foreach (var id in dropped)
            {
                if (!TwoStep(NodeOf(id))) Taken.Remove(id);   // two-step keeps the node, drops the option
                Choice.Remove(id);
            }
            if (dropped.Count > 0)
            {
                version++;
                Plugin.Log?.LogInfo("[Ремёсла] одна опция мастери на нескольких узлах - сняты " + string.Join(", ", dropped) + ", очки возвращены");
            }
            return dropped.Count;
        }

        /// <summary>
        /// Only marks dirty. The actual write happens in FlushIfDirty or SaveNow.
        /// </summary>
        public void Save() { dirty = true; }

        internal void FlushIfDirty(bool force = false)
        {
            // Without force, writes happen at most once every 60 unscaled seconds.
            if (!dirty || (!force && Time.unscaledTime < nextWrite)) return;
            dirty = false;
            nextWrite = Time.unscaledTime + 60f;
            SaveNow();
        }

        public void SaveNow()
        {
            dirty = false;
            var data = player?.m_customData;
            if (data == null) return;
            if (Balanced)
            {
                // Runs the migration first, so the balanced keys are never written from
                // unconverted totals.
                EnsureBalance();
                Quests.Save(data);
                Work.Save(data);
                data[KBalance] = "1";
                // The "R" format with the invariant culture round-trips the double across locales.
                data[KTotal] = TotalXp.ToString("R", CultureInfo.InvariantCulture);
                data[KIssued] = issued.ToString(CultureInfo.InvariantCulture);
                data[KQuestPoints] = QuestPoints.ToString(CultureInfo.InvariantCulture);
                data[KEureka] = string.Join(",", eureka.Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture)));
                foreach (var kv in professionXP) data[KProfession + kv.Key] = kv.Value.ToString("R", CultureInfo.InvariantCulture);
            }
            else
            {
                data[KLevel] = Level.ToString(CultureInfo.InvariantCulture);
                data[KXp] = Xp.ToString("R", CultureInfo.InvariantCulture);
            }
            data[KTaken] = string.Join(",", Taken.OrderBy(x => x, StringComparer.Ordinal));
            data[KOpen] = string.Join(",", Opened.OrderBy(x => x, StringComparer.Ordinal));
            data[KPaidAreas] = string.Join(",", PaidAreas.OrderBy(x => x, StringComparer.Ordinal));
            // Choices for nodes that are no longer held are not written.
            data[KChoice] = string.Join(";", Choice.Where(kv => Taken.Contains(kv.Key)).Select(kv => kv.Key + "=" + kv.Value));
        }
        /// <summary>
        /// Respec is free here. Coin costs apply only in DropPaid and DropOption.
        /// </summary>
        public void Respec() { Taken.Clear(); Choice.Clear(); AfterChange(); }

        /// <summary>Coins the owned nodes fetched: each node's permanent cost plus one
        /// option cost per two-step option. The one formula the tooltips and the
        /// Drop button both use, so what a node says it shows is what it refunds.</summary>
        public int RefundCost(IEnumerable<string> ids)
        {
            int coins = 0;
            foreach (string id in ids)
                if (Taken.Contains(id))
                    if (NodeOf(id) is Node n) coins += Progress.NodeCost(n) + (HasBoughtOption(id) ? Progress.OptionCost : 0);
            return coins;
        }

        public static int SwitchCost(Node n)
        {
            // A two-step switch costs one option fee; a single-step switch costs the whole node's
            // price.
            return TwoStep(n) ? Progress.OptionCost : Progress.NodeCost(n);
        }

        /// <summary>Coins refunded, paid up front like a node: taking a node off has a
        /// price, so nothing is taken off for free and nothing is re-bought cheaper.
        /// Debug keeps the nodes and refunds too.</summary>
        public bool DropPaid(ICollection<string> ids)
        {
            var owned = ids.Where(id => Taken.Contains(id)).ToList();
            if (owned.Count == 0) return false;
            // The whole refund price is paid at once before anything is removed. If payment fails,
            // nothing is dropped.
            if (!DebugInfinite && !owner.PayCoins(RefundCost(owned))) return false;
            foreach (string id in owned) { Taken.Remove(id); Choice.Remove(id); }
            // Pruning runs after the removal, so nodes reachable only through dropped ones go too,
            // without any extra coins.
            PruneDisconnected();
            AfterChange(); return true;
        }

        /// <summary>Drops every held node the character's roots can no longer reach.</summary>
        public int PruneDisconnected()
        {
            if (!Balanced || Taken.Count == 0) return 0;
            if (!CraftTree.Loaded) CraftTree.Load();
            var adj = new Dictionary<string, List<string>>();
            foreach (var e in CraftTree.Links)
            {
                if (!adj.TryGetValue(e.Key, out var x)) adj[e.Key] = x = new List<string>();
                if (!adj.TryGetValue(e.Value, out var y)) adj[e.Value] = y = new List<string>();
                x.Add(e.Value); y.Add(e.Key);
            }
            var seen = new HashSet<string>();
            var q = new Queue<string>();
            foreach (var n in CraftTree.Nodes.Values)
                if (n.Entry || n.Size == NodeSize.Root) { seen.Add(n.Id); q.Enqueue(n.Id); }
            while (q.Count > 0)
            {
                string cur = q.Dequeue();
                // Old-style masteries are walked into but not through.
                if (!OldMastery(NodeOf(cur)) && adj.TryGetValue(cur, out var ns))
                    foreach (string n in ns)
                        if (Taken.Contains(n) && seen.Add(n)) q.Enqueue(n);
            }
            // Unknown ids are kept, since they have no links that could be checked.
            var cut = Taken.Where(id => CraftTree.Nodes.ContainsKey(id) && !seen.Contains(id)).ToList();
            foreach (string id in cut) { Taken.Remove(id); Choice.Remove(id); }
            if (cut.Count > 0)
            {
                version++;
                Plugin.Log?.LogInfo($"[Ремёсла] без дороги от входа снято узлов: {cut.Count} ({string.Join(", ", cut.Take(8))})");
            }
            return cut.Count;
        }
    }
}
