/*
 * Keeps one player's passive-tree progression: level and XP, the point budget, allocated nodes
 * with their mastery choices, and the stat set built from them. A static cache holds one Progress
 * per Player. Get creates and loads it from the player's m_customData on first use, and loadingNow
 * hands the half-built instance to any Get reached while Load runs. Mutations such as allocate,
 * choose, refund, trim and reset end in AfterChange, which bumps Version, drops per-frame gate
 * caches and, unless a change is already running, notes gates, recomputes stats, writes the save
 * keys and raises Changed. Reachability walks from "root" and area anchors (Reach, Reached) decide
 * allocation, refunds and pruning. Budget trimming waits on trimPending and SettleAt until world
 * keys and host config are known, and SettleTick then runs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public class Progress
    {
        /// <summary>
        /// Shared across all instances; RecomputeStats increments it once per call.
        /// </summary>
        public static int RecomputeCount;
        /// <summary>
        /// One Progress per Player reference. Forget removes an entry, and Get sweeps out keys that
        /// compare equal to null, as destroyed Unity objects do.
        /// </summary>
        private static readonly Dictionary<Player, Progress> cache = new Dictionary<Player, Progress>();
        /// <summary>
        /// Holds an instance only while its Load runs. A Get for the same player from inside Load
        /// receives this partly built object instead of starting a second Load.
        /// </summary>
        private static readonly Dictionary<Player, Progress> loadingNow = new Dictionary<Player, Progress>();
        /// <summary>
        /// Shared empty set that JewelGates returns while it is computing or when there is no
        /// player; every caller gets the same instance, so it must stay empty.
        /// </summary>
        private static readonly HashSet<string> noGates = new HashSet<string>();

        /// <summary>
        /// When set, CanAllocate skips the path, gate and reachability checks after the basic ones,
        /// and PruneOrphans does nothing.
        /// </summary>
        public static bool FreeAllocation;
        /// <summary>
        /// When set, FinishStats adds only dev affixes, trade expansion and derived attributes,
        /// skipping the class, equipment, gem, jewel and buff sources.
        /// </summary>
        public static bool Offline;

        /// <summary>
        /// Null when there is no local player; otherwise it goes through Get, so the first access
        /// loads the save.
        /// </summary>
        public static Progress Current => Player.m_localPlayer != null ? Get(Player.m_localPlayer) : null;

        /// <summary>
        /// Returns the cached instance, or builds and loads one. An exception from Load leaves
        /// nothing cached, so the next call retries.
        /// </summary>
        public static Progress Get(Player p)
        {
            if (p == null) return null;
            if (!cache.TryGetValue(p, out Progress progressValue))
            {
                if (loadingNow.TryGetValue(p, out Progress building))
                    return building;
                // Destroyed players are swept before a new entry is added so stale keys do not
                // pile up.
                foreach (Player gone in cache.Keys.Where(k => k == null).ToList()) cache.Remove(gone);
                foreach (Player gone in loadingNow.Keys.Where(k => k == null).ToList()) loadingNow.Remove(gone);
                progressValue = new Progress(p);
                loadingNow[p] = progressValue;
                // The finally clears loadingNow even when Load throws, so a failed load does not
                // make later calls return a broken instance.
                try { progressValue.Load(); } finally { loadingNow.Remove(p); }
                cache[p] = progressValue;
                // During Load the instance was not yet in cache, so Peek(player) != this and
                // RecomputeStats skipped jewel areas and local syncs. With jewels socketed, stats
                // are rebuilt once now that it is registered.
                if (Jewels.Socketed(progressValue).Count > 0) progressValue.RecomputeStats();
            }
            return progressValue;
        }

        /// <summary>
        /// Unlike Get, this never loads. Other members compare Peek(player) with this to tell the
        /// registered instance from a stray copy.
        /// </summary>
        public static Progress Peek(Player p) =>
            p != null && cache.TryGetValue(p, out Progress progressValue) ? progressValue : null;

        /// <summary>
        /// The next Get for this player builds a fresh instance from saved data.
        /// </summary>
        public static void Forget(Player p)
        {
            if (p != null) cache.Remove(p);
        }

        /// <summary>
        /// Private: instances come only from Get. CraftProgress receives this back reference when
        /// it is built.
        /// </summary>
        private Progress(Player p)
        {
            player = p;
            Craft = new CraftProgress(this);
        }

        public Player Owner => player;
        private readonly Player player;
        public event Action Changed;

        /// <summary>
        /// Level starts at 1. Xp is progress inside the current level, not a lifetime total.
        /// </summary>
        public int Level = 1;
        public float Xp;
        public float PeacefulXp;
        public int BonusPoints;
        /// <summary>
        /// Per-frame cache of gates opened by jewels. The busy flag blocks re-entry while it is
        /// computed, and the except field names a socket to leave out while DroppedWithoutSocket
        /// simulates removing it.
        /// </summary>
        private System.Collections.Generic.HashSet<string> jewelGates;
        private int jewelGatesFrame = -1;
        private bool jewelGatesBusy;
        private string jewelGatesExcept;
        /// <summary>
        /// XP gained per source kind, with ordinal keys; saved as key=value pairs under KBy.
        /// </summary>
        public readonly Dictionary<string, float> XpBy = new Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// "root" is seeded here and re-added by every reset and by Load. It costs nothing because
        /// SpentPoints subtracts one for it.
        /// </summary>
        public readonly HashSet<string> Allocated = new HashSet<string> { "root" };
        /// <summary>
        /// Option index per mastery id. -1 marks a taken two-step node whose option is not yet
        /// bought. Load writes -1000 when a saved option id no longer matches any option.
        /// </summary>
        public readonly Dictionary<string, int> Choices = new Dictionary<string, int>();
        public readonly StatSet Stats = new StatSet();
        /// <summary>
        /// Nodes taken while SpentPoints exceeded EarnedPoints, so they were paid with debug
        /// points. Trimming removes them first, and WriteTo drops entries that are no longer
        /// allocated.
        /// </summary>
        public readonly HashSet<string> DebugNodes = new HashSet<string>();
        /// <summary>
        /// Nodes granted by jewel affixes and boss sigils. They count for IsAllocated and stats but
        /// not for SpentPoints, and RecomputeStats rebuilds the set on each call.
        /// </summary>
        public readonly HashSet<string> FreeByAffix = new HashSet<string>();
        public readonly CraftProgress Craft;
        /// <summary>
        /// Replaced by RecomputeStats. It stays empty unless this is the registered instance of a
        /// present player.
        /// </summary>
        public GemEffects.AreaFx AreaFx = new GemEffects.AreaFx();

        public const bool LairsPay = false;
        /// <summary>
        /// Budget trimming waits until Time.time reaches this; spawn and Load push it 20 seconds
        /// ahead.
        /// </summary>
        public static float SettleAt;
        private static bool trimPending;

        /// <summary>
        /// Running count of nodes cut by TrimToBudget. SettleTick reports the growth and then
        /// resets it to 0.
        /// </summary>
        public int TrimmedByBudget;
        /// <summary>
        /// Fingerprint of the allocation after the last Load, so the "tree changed" notice is
        /// raised only when the repaired result differs.
        /// </summary>
        private string repairedSig;
        /// <summary>
        /// While set, Passable also lets these gates through; PruneAfterSocketChange uses it to
        /// rebuild the path as it was before a socket change.
        /// </summary>
        private HashSet<string> extraPass;
        /// <summary>
        /// While set, Passable ignores the allocation of these ids; DroppedWithoutSocket uses it to
        /// cut the road a removed jewel provided.
        /// </summary>
        private HashSet<string> cutOff;

        private int MonolithPoints => Monoliths.PointsFor(Owner);
        public int LairPoints => 0;   // сифоны больше не платят очками
        private int DungeonPoints => Dungeons.PointsForAll;
        private int NewContent => MonolithPoints + DungeonPoints;

        /// <summary>
        /// Level 1 contributes TreePointsForLevels(0), so level N adds points for N-1 levels.
        /// Bonus, boss, monolith, dungeon and debug points are added on top.
        /// </summary>
        public int TotalPoints => Plugin.TreePointsForLevels(Level - 1)
            + BonusPoints
            + Dungeons.BossPointsForAll
            + NewContent
            + Plugin.DebugPointsNow;

        /// <summary>
        /// Removes legacy content points and, if any were removed, trims the build to the smaller
        /// budget, saves and logs the count. DropLegacy does the same silently and returns the
        /// count.
        /// </summary>
        public void SettleLegacy()
        {
            int dropped = LegacyPoints.Wipe(player);
            if (dropped <= 0) return;
            ApplyBudgetSettings();
            AfterChange();
            Plugin.Log?.LogInfo($"[Очки] снято {dropped} очков за прежний контент: рунные камни больше не платят");
        }

        /// <summary>Снять очки за прежний контент, не трогая уровень и дерево.</summary>
        public int DropLegacy()
        {
            int dropped = LegacyPoints.Wipe(player);
            if (dropped > 0)
            {
                ApplyBudgetSettings();
                AfterChange();
            }
            return dropped;
        }

        /// <summary>
        /// The share of TotalPoints that comes from bosses, monoliths and dungeons.
        /// </summary>
        public int ContentPoints => Dungeons.BossPointsForAll + NewContent;

        /// <summary>
        /// A negative points-per-boss setting is clamped to 0, so the cap is never negative.
        /// </summary>
        public static int BossPointsCap => Dungeons.BossesTotal * Mathf.Max(0, Plugin.PointsPerBoss.Value);
        public static int ContentCap => Monoliths.PointsCap + Dungeons.PointsCap + BossPointsCap;

        /// <summary>
        /// Excludes debug points. Allocate compares SpentPoints with this to tag nodes bought with
        /// debug points.
        /// </summary>
        public int EarnedPoints => TotalPoints - Plugin.DebugPointsNow;
        /// <summary>
        /// Each allocated non-root node costs one point, and each two-step node with a bought
        /// option costs one more. Root plus three nodes, one of them a bought two-step, gives 3 + 1
        /// = 4.
        /// </summary>
        public int SpentPoints => Allocated.Count - 1 + OptionPoints;
        /// <summary>
        /// Same formula as SpentPoints; TrimToBudget measures with this one.
        /// </summary>
        private int ActiveSpent => Allocated.Count - 1 + OptionPoints;
        public int OptionPoints
        {
            get
            {
                int n = 0;
                foreach (string id in Allocated)
                    if (HasBoughtOption(id)) n++;
                return n;
            }
        }
        /// <summary>
        /// A node counts as bought only if it is two-step and its stored choice is 0 or more; -1
        /// and -1000 do not count. Allocation is not checked here, but OptionPoints only asks about
        /// allocated ids.
        /// </summary>
        public bool HasBoughtOption(string id) =>
            Tree.Nodes.TryGetValue(id, out Node n) && TwoStep(n)
            && Choices.TryGetValue(id, out int c) && c >= 0;
        /// <summary>A taken two-step node whose option is not paid for yet.</summary>
        public bool ChoicePending(string id) =>
            Allocated.Contains(id) && Tree.Nodes.TryGetValue(id, out Node n) && TwoStep(n) && ChoiceOf(id) < 0;
        /// <summary>Goes up on every change of the sheet (AfterChange), so views can tell it changed.</summary>
        public int Version;
        /// <summary>
        /// A two-step node is a mastery notable with at least one option. Taking it costs one
        /// point, and choosing its option costs a second.
        /// </summary>
        public static bool TwoStep(Node n) =>
            n != null && n.IsMasteryNotable && n.Options != null && n.Options.Count > 0;
        /// <summary>
        /// Can go negative when earned points fall below what is spent, until trimming catches up.
        /// </summary>
        public int AvailablePoints => TotalPoints - SpentPoints;

        /// <summary>
        /// Depends on the current Level, so it changes on each pass of the level-up loop in AddXp.
        /// </summary>
        public float XpToNext => Plugin.XpForLevel(Level);

        /// <summary>
        /// Combat XP with no kind; the source-kind multiplier falls back to 1.
        /// </summary>
        public void AddXp(float amount, string source = null, bool announce = false, Vector3? at = null) =>
            AddXp(amount, source, announce, at, false, null);

        public void AddXp(float amount, string source, bool announce, Vector3? at, bool peaceful) =>
            AddXp(amount, source, announce, at, peaceful, null);

        /// <summary>
        /// Коэффициент источника опыта: бой, дорога или добыча.
        /// </summary>
        public static float SourceXpMultiplier(string kind, float combat, float work, float travel = 1f)
        {
            // Unknown kinds, and a null kind (which a string switch routes to default), take no
            // multiplier.
            switch (kind)
            {
                case "бой": case "убийства": return combat;
                case "дорога": case "карта": return travel;
                case "добыча": case "ремесло": case "стройка": case "сбор": return work;
                default: return 1f;
            }
        }

        /// <param name="kind">
        /// Источник опыта. <c>"бой"</c> и <c>"убийства"</c> — доля умножается на
        /// множитель боя, <c>"добыча"</c> и <c>"ремесло"</c> — на множитель работы;
        /// остальное идёт без добавок.
        /// </param>
        public void AddXp(float amount, string source, bool announce, Vector3? at, bool peaceful, string kind)
        {
            // NaN is rejected explicitly because NaN <= 0 is false and would otherwise poison Xp.
            if (amount <= 0f || float.IsNaN(amount)) return;
            // Peaceful XP goes to the craft path unscaled by the biome, global or stat multipliers
            // below.
            if (peaceful)
            {
                // мирный опыт идёт в ремесленный путь
                Craft.AddXp(amount, kind, at);
                return;
            }
            // Without an explicit position the player's own position is used, and the world origin
            // when there is no player.
            Vector3 pos = at ?? (player != null ? player.transform.position : Vector3.zero);
            // The biome share depends on position and level. Once it scales the gain to zero or
            // less, nothing is added.
            amount *= BiomeLevels.ShareAt(pos, Level);
            if (amount <= 0f) return;
            float night = Effects.Night ? Mathf.Max(0f, Plugin.NightXpBonus.Value) : 0f;
            // For example, 10 after the biome share, global multiplier 1, kind "бой" with combat
            // multiplier 1.5, XpGainPct 0.2 and night bonus 0.1 gives 10 × 1 × 1.5 × 1.3 = 19.5.
            amount *= Plugin.XpMultiplier.Value * SourceXpMultiplier(kind, Plugin.CombatXpMultiplier?.Value ?? 1f, Plugin.WorkXpMultiplier?.Value ?? 1f, Plugin.TravelXpMultiplier?.Value ?? 1f) * (1f + Stats.Get(Stat.XpGainPct) + night);
            Xp += amount;
            if (player != null && player == Player.m_localPlayer) PassiveTree.UI.HudWidget.XpGained(false, amount);
            if (!string.IsNullOrEmpty(kind))
            {
                // Records the scaled amount, so the per-kind totals match what was added to Xp.
                XpBy[kind] = (XpBy.TryGetValue(kind, out float soFar) ? soFar : 0f) + amount;
            }
            // Messages are shown only for gains of at least one whole point, so small gains stay
            // silent.
            if (announce && Plugin.ShowXpMessages.Value && amount >= 1f)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    $"+{amount:0} {L.Id("ui.progress.xp", "XP")}" + (string.IsNullOrEmpty(source) ? "" : " (" + Localization.instance.Localize(source) + ")"));
            }
            bool leveled = false;
            // Several levels can be gained at once. With Level 3, XpToNext 100 at level 3 and 150
            // at level 4, and Xp 280, this gives level 4 with 180, then level 5 with 30.
            // PeacefulXp resets on each level.
            while (Level < Plugin.MaxLevel.Value && Xp >= XpToNext) { Xp -= XpToNext; Level++; PeacefulXp = 0f; leveled = true; }
            // At the cap, Xp is held to one level's requirement so it cannot grow without bound.
            if (Level >= Plugin.MaxLevel.Value) Xp = Mathf.Min(Xp, XpToNext);
            if (leveled)
            {
                Hugin.OnLevelUp(player);
                PassiveTree.UI.RewardNotification.Show(player, string.Format(L.Id("ui.progress.level-points-available", "Level {0}! Points available: {1}"), Level, AvailablePoints), PassiveTree.UI.RewardKind.Level, 0, false);
                // Only a level-up saves here; plain XP gains are written by the next WriteTo from
                // elsewhere.
                WriteTo();
            }
            Changed?.Invoke();
        }

        public void OnDeath()
        {
            // Loss is measured in levels and clamped to 0..10 both before and after the stat
            // adjustment.
            float loss = Mathf.Clamp(Stats.Apply(Stat.DeathXpLossPct, Mathf.Clamp(Plugin.DeathXpLossPct.Value, 0f, 10f)), 0f, 10f);
            if (loss <= 0.0001f) return;

            // The 0.0001 margin lets a loss computed as 1.99999 still count as two whole levels.
            int wholeLevels = Mathf.FloorToInt(loss + 0.0001f);
            float partialShare = Mathf.Clamp01(loss - wholeLevels);
            int start = Level;

            // The fraction through the level is kept across the drop. At level 5 with 60/100 and a
            // loss of 1.5, the player lands at level 4 at 60% of its requirement, then loses half
            // a level of XP, but never more than they hold.
            if (wholeLevels > 0 && Level > 1)
            {
                // Guards against a zero requirement so the division cannot produce NaN or
                // infinity.
                float progress = XpToNext > 0f ? Mathf.Clamp01(Xp / XpToNext) : 0f;
                Level = Mathf.Max(1, Level - wholeLevels);
                Xp = progress * XpToNext;
                PeacefulXp = 0f;
            }

            float vanished = Mathf.Min(Xp, partialShare * XpToNext);
            Xp -= vanished;

            int lostLevels = start - Level;
            if (lostLevels > 0)
            {
                // Fewer levels means fewer points, so the build is trimmed against the new budget.
                ApplyBudgetSettings();
                player.Message(MessageHud.MessageType.TopLeft,
                    string.Format(L.Id("ui.progress.lost-levels", "Lost {0} levels and {1}% of a level's XP"), lostLevels, (partialShare * 100f).ToString("0")));
            }
            else if (vanished > 0f)
            {
                player.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("ui.progress.lost-level-share", "Lost {0}% of a level's XP"), (partialShare * 100f).ToString("0")));
            }
            WriteTo();
            Changed?.Invoke();
        }

        /// <summary>
        /// In free-gate mode gates are never bought: they open when a neighbouring node is taken.
        /// </summary>
        private static bool FreeGate(string id) => Tree.FreeGates && Tree.IsGate(id);

        /// <summary>
        /// A gate counts as started once any neighbour other than root is allocated. Unknown ids
        /// are never started.
        /// </summary>
        public bool GateStarted(string g)
        {
            if (!Tree.Nodes.TryGetValue(g, out Node n)) return false;
            foreach (string l in n.Links)
                if (l != "root" && Allocated.Contains(l)) return true; // выводит из врат в дерево
            return false;
        }

        /// <summary>
        /// Besides real allocations, affix-granted nodes and free gates that are started and within
        /// the allowed set count as taken.
        /// </summary>
        public bool IsAllocated(string id)
        {
            if (Allocated.Contains(id) || FreeByAffix.Contains(id)) return true;
            return FreeGate(id) && GateStarted(id) && GateAllowed(id); // врата достраиваются лишь в разрешённую сторону
        }

        /// <summary>
        /// Decides whether a walk may step onto id. Order matters: cutOff can hide an allocation,
        /// after which only the free-gate rules can still admit the node.
        /// </summary>
        private bool Passable(string id)
        {
            if ((cutOff == null || !cutOff.Contains(id)) && Allocated.Contains(id)) return true;
            if (!FreeGate(id)) return false;
            if (GateAllowed(id)) return true;
            if (extraPass != null && extraPass.Contains(id)) return true;
            // An unstarted gate can be walked into only while a gate slot is still free;
            // GatesWorking is currently 1.
            return !GateStarted(id) && GatesTaken < GatesWorking;
        }

        /// <summary>
        /// Checks run from cheapest to costliest. Existence, ownership, points, broken, free-gate
        /// and mastery-lock checks come first, and the reachability walk comes last.
        /// </summary>
        public bool CanAllocate(string id)
        {
            if (!Tree.Nodes.TryGetValue(id, out Node n)) return false;
            if (Allocated.Contains(id) || AvailablePoints <= 0) return false;
            if (n.Broken) return false; // нерабочий узел к распределению недоступен
            if (FreeGate(id)) return false; // свободные врата ничего не стоят, и брать их нельзя
            // Узел под замком мастери можно взять, только когда взят хотя бы один из открывающих узлов
            if (n.Size != NodeSize.Mastery && n.MasteryUnlocks != null)
                if (!n.MasteryUnlocks.Any(Allocated.Contains)) return false;
            // Free allocation skips path rules, gate limits and connectivity, but not the checks
            // above.
            if (FreeAllocation) return true;
            if (!TreePaths.Allows(this, n)) return false;
            if (GateBlocked(id)) return false;
            // Nodes in a free area can be taken without a link to the rooted tree.
            if (TreeAreas.FreeAllocatable(this, n)) return true;
            // Otherwise at least one neighbour must be expandable, passable and reachable from
            // root, using the per-frame Rooted cache.
            HashSet<string> reach = Rooted();
            foreach (string l in Tree.Around(n))
                if (TreeTraversal.CanExpand(l) && Passable(l) && reach.Contains(l)) return true;
            return false;
        }

        private Queue<string> Seeds(HashSet<string> seen, ICollection<string> removing = null)
        {
            var open = new Queue<string>();
            open.Enqueue("root");
            foreach (string id in TreeAreas.Anchors(this, removing))
            {
                if (removing != null && removing.Contains(id)) continue;
                if (seen.Add(id)) open.Enqueue(id);
            }
            return open;
        }

        /// <summary>
        /// Only one gate may be open by the player's own allocation at a time.
        /// </summary>
        public int GateLimit => 1;
        /// <summary>
        /// Gates opened by jewels do not use up the limit. A free gate counts once started, and a
        /// paid gate counts once allocated.
        /// </summary>
        public int GatesTaken => Tree.Gates.Count(g => JewelGates.Contains(g)
            ? false : (FreeGate(g) ? GateStarted(g) : Allocated.Contains(g)));
        /// <summary>
        /// Recomputed at most once per frame. While it is computing, nested reads get the empty
        /// noGates set, because the reach walk reaches GateAllowed and would otherwise call back
        /// into itself.
        /// </summary>
        public HashSet<string> JewelGates
        {
            get
            {
                if (jewelGatesBusy || player == null) return noGates;
                if (jewelGates != null && jewelGatesFrame == Time.frameCount) return jewelGates;
                jewelGatesBusy = true;
                // Чужая копия не ищет дорогу от своих якорей
                bool foreign = Peek(player) != this;
                try { jewelGates = GemEffects.Gates(this, Reach(foreign ? (IEnumerable<string>)new string[0] : TreeAreas.Anchors(this), null), jewelGatesExcept); }
                finally { jewelGatesBusy = false; }
                jewelGatesFrame = Time.frameCount;
                return jewelGates;
            }
        }
        private void ForgetJewelGates() { jewelGatesFrame = -1; jewelGates = null; }
        /// <summary>
        /// Free gates in the order they were started; only the first GatesWorking entries count as
        /// the player's own open gates.
        /// </summary>
        readonly List<string> gateOrder = new List<string>();
        // Кэш значений, от которых зависит раскладка рук
        float lastDualUtility = float.NaN, lastDualShield = float.NaN,
            lastHeavyGrip = float.NaN, lastFreePair = float.NaN;
        public IReadOnlyList<string> OpenGates => gateOrder;
        public int GatesWorking => GateLimit;
        public bool GateAllowed(string g) { return GateAllowedOwn(g) || JewelGates.Contains(g); }
        /// <summary>
        /// With gateOrder [A, B] and a limit of 1, only A is allowed.
        /// </summary>
        public bool GateAllowedOwn(string g)
        {
            int i = gateOrder.IndexOf(g);
            return i >= 0 && i < GatesWorking;
        }

        /// <summary>
        /// Appends newly started gates that jewels do not already open and drops gates that are no
        /// longer started. The survivors keep their first-started order, which decides which gate
        /// stays allowed.
        /// </summary>
        private void NoteGates()
        {
            HashSet<string> stones = JewelGates;
            foreach (string g in Tree.Gates)
            {
                if (GateStarted(g))
                {
                    if (!gateOrder.Contains(g) && !stones.Contains(g)) gateOrder.Add(g);
                }
                else gateOrder.Remove(g);
            }
        }

        /// <summary>
        /// Without free gates, an unowned gate is blocked once the limit is reached. With free
        /// gates, a node is blocked only when taking it would start a new gate past the limit.
        /// </summary>
        public bool GateBlocked(string id)
        {
            if (!Tree.FreeGates) return Tree.IsGate(id) && !Allocated.Contains(id) && GatesTaken >= GateLimit;
            if (Allocated.Contains(id)) return false;
            if (!Tree.Nodes.TryGetValue(id, out Node n)) return false;
            bool offers = false;
            foreach (string l in n.Links)
            {
                // A node already attached to an allocated expandable neighbour extends the tree
                // without starting anything new, so it is never blocked.
                if (TreeTraversal.CanExpand(l) && Allocated.Contains(l)) return false;
                if (Tree.IsGate(l))
                {
                    if (GateStarted(l) || JewelGates.Contains(l)) return false; // врата уже открыты
                    offers = true;
                }
            }
            return offers && GatesTaken >= GateLimit;
        }

        /// <summary>
        /// Returns false and changes nothing if CanAllocate refuses.
        /// </summary>
        public bool Allocate(string id)
        {
            if (!CanAllocate(id)) return false;
            Node n = Tree.Nodes[id];
            if (TwoStep(n))
            {
                Choices[id] = -1; // взятый узел стоит «на паузе», пока не куплен вариант
            }
            else if (n.IsMastery)
            {
                // A mastery keeps its saved choice if that choice is in range, open and not used
                // by another node; otherwise it takes the first unused option, searching from the
                // default.
                int choice = Choices.TryGetValue(id, out int existing) && existing >= 0 && existing < n.Options.Count
                             && !n.Options[existing].Closed && !Masteries.Selected(n, existing, Allocated, Choices, null)
                    ? existing
                    : Masteries.FirstUnused(n, Allocated, Choices, null, n.DefaultChoice);
                Choices[id] = choice;
            }
            Allocated.Add(id);
            // Free-area nodes are remembered so PruneAfterSocketChange can rebuild the path that
            // held them.
            if (TreeAreas.FreeAllocatable(this, n)) freeHeld.Add(id);
            // A node that pushes spending past earned points was paid with debug points and is
            // trimmed first later.
            if (SpentPoints > EarnedPoints) DebugNodes.Add(id);
            AfterChange();
            return true;
        }

        /// <summary>Выбор мастери: индекс настоящего варианта, -1 – пока не куплен.</summary>
        public int ChoiceOf(string id)
        {
            // With no stored choice, an unknown id gives 0, a two-step node gives -1 (not bought),
            // and other nodes their DefaultChoice.
            if (!Choices.TryGetValue(id, out int c))
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n)) return 0;
                return TwoStep(n) ? -1 : n.DefaultChoice;
            }
            return c;
        }

        public bool MasteryOptionSelected(string id, int index) =>
            Tree.Nodes.TryGetValue(id, out Node n) && Masteries.Selected(n, index, Allocated, Choices, null);

        public int DifferentMasteriesTaken => Masteries.Taken(Allocated, Choices).Count;
        public int FullyAllocatedMasteries => Masteries.Completed(Allocated, Choices);

        /// <summary>
        /// Three cases: taking the node with an option, buying a two-step option, or switching an
        /// owned choice for a refund fee. Each returns false and changes nothing when refused.
        /// </summary>
        public bool Choose(string id, int index)
        {
            if (!Tree.Nodes.TryGetValue(id, out Node n) || !n.IsMastery) return false;
            // Индекс за пределами списка и уже выбранный вариант недопустимы всегда
            if (index < 0 || index >= n.Options.Count || Masteries.Selected(n, index, Allocated, Choices, id)) return false;
            // Закрытый вариант выбрать нельзя
            if (n.Options[index].Closed) return false;
            if (TwoStep(n))
            {
                if (!Allocated.Contains(id))
                {
                    // Taking a two-step node and its option together needs two points: one for the
                    // node and one for the option.
                    if (!CanAllocate(id) || AvailablePoints < 2) return false;
                    Choices[id] = index;
                    Allocated.Add(id);
                    AfterChange();
                    Plugin.Log?.LogInfo($"Mastery notable {id}: taken with option {index}");
                    return true;
                }
                if (!HasBoughtOption(id))
                {
                    // The node is already paid; buying the option costs one more point.
                    if (AvailablePoints < 1) return false;
                    Choices[id] = index;
                    AfterChange();
                    Plugin.Log?.LogInfo($"Mastery notable {id}: option {index} bought");
                    return true;
                }
            }
            if (!Allocated.Contains(id))
            {
                if (!CanAllocate(id)) return false;
                Choices[id] = index;
                Allocated.Add(id);
                AfterChange();
                Plugin.Log?.LogInfo($"Mastery {id}: taken with option {index}");
                return true;
            }
            // Re-choosing the current option costs nothing and reports no change.
            if (ChoiceOf(id) == index) return false;
            // Switching is charged in the refund currency: OptionCost for a two-step node,
            // NodeCost for other masteries.
            if (!PayCoins(TwoStep(n) ? OptionCost : NodeCost(n))) return false;
            Choices[id] = index;
            AfterChange();
            Plugin.Log?.LogInfo($"Mastery {id}: switched to option {index}");
            return true;
        }

        /// <summary>
        /// Moves to the next unused option after the current one, wrapping around. With 3 options
        /// and current choice 2, the search starts at 0.
        /// </summary>
        public bool CycleChoice(string id)
        {
            if (!Tree.Nodes.TryGetValue(id, out Node n) || !n.IsMastery || !Allocated.Contains(id)) return false;
            // A two-step node with no bought option has nothing to cycle.
            if (TwoStep(n) && !HasBoughtOption(id)) return false;
            int next = Masteries.FirstUnused(n, Allocated, Choices, id, (ChoiceOf(id) + 1) % n.Options.Count);
            return next >= 0 && Choose(id, next);
        }

        /// <summary>
        /// Free respec makes this 0; a negative configured cost is clamped to 0.
        /// </summary>
        public static int PointCost => Plugin.RespecFree.Value ? 0 : Mathf.Max(0, Plugin.RespecCostPerPoint.Value);
        public enum RespecPay { Coins, Eyes }
        public static RespecPay PayWith = RespecPay.Coins;
        /// <summary>
        /// Looks for the coin item name first on the store's coin prefab, then on the "Coins" item
        /// in ObjectDB, then falls back to a localization token.
        /// </summary>
        static string CoinName()
        {
            var coin = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
            if (coin == null)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                coin = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            }
            return coin != null ? coin.m_itemData.m_shared.m_name : "$item_coins";
        }
        public static string EyeName()
        {
            var eyePrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("GreydwarfEye") : null;
            var eye = eyePrefab != null ? eyePrefab.GetComponent<ItemDrop>() : null;
            return eye != null ? eye.m_itemData.m_shared.m_name : "$item_greydwarfeye";
        }
        private static string PayName() => PayWith == RespecPay.Eyes ? EyeName() : CoinName();
        /// <summary>Чем сейчас оплачивается возврат очков.</summary>
        internal static string RefundItem => PayName();
        /// <summary>Видимое имя оплаты для кнопок, цен и просьб заплатить.</summary>
        public static string PayLabel()
            => Localization.instance == null ? PayName() : Localization.instance.Localize(PayName());
        public int Coins() => Have(CoinName());
        public int Eyes() => Have(EyeName());
        private int Have(string name)
        {
            var inv = player != null ? player.GetInventory() : null;
            return inv != null ? inv.CountItems(name) : 0;
        }
        public int Purse() => Plugin.RespecFree.Value ? 0 : Have(PayName());
        /// <summary>
        /// Eyes cost one per point regardless of the configured coin price.
        /// </summary>
        public static int CostPerPoint => Plugin.RespecFree.Value ? 0 : (PayWith == RespecPay.Eyes ? 1 : PointCost);
        /// <summary>Мастери и крест платят как мастери только тогда, когда у них есть варианты.</summary>
        public static bool PaysAsMastery(Node n) =>
            n != null && (n.Size == NodeSize.Mastery || n.Size == NodeSize.Cross)
            && n.Options != null && n.Options.Count > 0;

        /// <summary>
        /// For example, 10 coins per point and a tunable of 2.6 give 10 × 3 = 30. The multiplier is
        /// at least 1.
        /// </summary>
        public static int OptionCost => CostPerPoint * Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("respec.mastery")));

        /// <summary>
        /// Nodes carrying any of these stats hurt their owner, so returning them is free.
        /// </summary>
        static readonly HashSet<Stat> SelfHarm = new HashSet<Stat> { Stat.AlwaysBurning };

        /// <summary>Вернуть узел ничего не стоит, когда он сам вредит владельцу.</summary>
        public static bool FreeRefund(Node n) =>
            n?.Mods != null && n.Mods.Any(m => SelfHarm.Contains(m.Key));

        /// <summary>
        /// Self-harming nodes cost 0; masteries with options cost the mastery multiple; other nodes
        /// cost one point's price.
        /// </summary>
        public static int NodeCost(Node n) =>
            FreeRefund(n) ? 0
                : CostPerPoint * (PaysAsMastery(n) ? Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("respec.mastery"))) : 1);

        /// <summary>
        /// Root and unknown ids add nothing. A bought two-step option adds OptionCost on top of the
        /// node's own cost.
        /// </summary>
        public int RefundCost(IEnumerable<string> ids)
        {
            int total = 0;
            foreach (string id in ids)
                if (id != "root" && Tree.Nodes.TryGetValue(id, out Node n))
                    total += NodeCost(n) + (HasBoughtOption(id) ? OptionCost : 0);
            return total;
        }

        /// <summary>
        /// Zero or negative amounts succeed without touching the inventory. Otherwise CanPay checks
        /// first, so no partial payment is taken.
        /// </summary>
        public bool PayCoins(int amount)
        {
            if (!CanPay(amount)) return false;
            if (amount > 0)
            {
                player.GetInventory().RemoveItem(PayName(), amount);
            }
            return true;
        }

        /// <summary>
        /// On a shortage it tells the player the amount needed in the current currency and returns
        /// false.
        /// </summary>
        public bool CanPay(int amount)
        {
            if (amount <= 0) return true;
            var inv = player != null ? player.GetInventory() : null;
            string name = PayName();
            if (inv == null || inv.CountItems(name) < amount)
            {
                player?.Message(MessageHud.MessageType.Center, string.Format(PayWith == RespecPay.Eyes ? L.Id("ui.progress.you-need-greydwarf-eyes-to", "You need {0} greydwarf eyes to take points back") : L.Id("ui.progress.you-need-coins-to-refund", "You need {0} coins to refund points"), amount));
                return false;
            }
            return true;
        }

        /// <summary>
        /// A node can be returned only if no other allocated node loses its path as a result.
        /// </summary>
        public bool CanDeallocate(string id) => id != "root" && Allocated.Contains(id)
            && Hanging(new[] { id }).Count == 0;   // оставляет дерево связным — иначе нельзя

        /// <summary>Что достижимо от корня и якорей, если снять <paramref name="removing"/>.</summary>
        private HashSet<string> Reached(ICollection<string> removing)
        {
            // Two walks share one queue. Entries marked main start at root and spread to any
            // passable node. Anchor entries spread only over free-area nodes that the main walk
            // has not reached. Ids in removing are never entered.
            var reach = new HashSet<string> { "root" };
            var rim = new HashSet<string>();
            HashSet<string> free = TreeAreas.FreeIds(this, removing);
            var open = new Queue<(string Id, bool Main)>();
            open.Enqueue(("root", true));
            foreach (string id in TreeAreas.Anchors(this, removing))
            {
                if (removing != null && removing.Contains(id)) continue;
                if (rim.Add(id)) open.Enqueue((id, false));
            }
            while (open.Count > 0)
            {
                (string cur, bool main) = open.Dequeue();
                if (!Tree.Nodes.TryGetValue(cur, out Node n)) continue;
                foreach (string nb in TreeTraversal.Outgoing(n))
                {
                    if (!Passable(nb)) continue;
                    if (removing != null && removing.Contains(nb)) continue;
                    if (main)
                    {
                        if (reach.Add(nb)) open.Enqueue((nb, true));
                    }
                    else if (free.Contains(nb) && !reach.Contains(nb) && rim.Add(nb))
                        open.Enqueue((nb, false));
                }
            }
            // Area-reached nodes join the result only at the end, so they never act as seeds for
            // the main walk.
            reach.UnionWith(rim);
            return reach;
        }

        public bool DeallocateOption(string id)
        {
            // Returning only the option costs OptionCost and frees one point; the node stays
            // taken.
            if (!HasBoughtOption(id) || !PayCoins(OptionCost)) return false;
            Choices[id] = -1;   // снимается лишь вариант, сам узел остаётся
            AfterChange();
            Plugin.Log?.LogInfo($"Mastery notable {id}: option refunded");
            return true;
        }

        public bool Deallocate(string id)
        {
            // A two-step node with a bought option loses the option first; a second call removes
            // the node itself.
            if (HasBoughtOption(id)) return DeallocateOption(id);
            if (!CanDeallocate(id) || !PayCoins(NodeCost(Tree.Nodes[id]))) return false;
            Allocated.Remove(id);
            Choices.Remove(id);
            AfterChange();
            return true;
        }

        /// <summary>
        /// Removing is connected-safe when no allocated node loses the path it had before.
        /// </summary>
        public bool RemainsConnected(ICollection<string> removing) =>
            Hanging(removing).Count == 0;

        // Узлы, которые без removing теряют дорогу от корня
        public List<string> Hanging(ICollection<string> removing)
        {
            HashSet<string> before = Reached(null);
            HashSet<string> after = Reached(removing);
            return Allocated.Where(id => id != "root" && !removing.Contains(id)
                && before.Contains(id) && !after.Contains(id)).ToList();
        }

        /// <summary>
        /// Called repeatedly. It does nothing until a trim is pending, the settle time has passed
        /// and a local player exists.
        /// </summary>
        public static void SettleTick()
        {
            if (!trimPending || Time.time < SettleAt || Player.m_localPlayer == null) return;
            Progress current = Current;
            if (current != null && current.StoreMigrating && !current.HasStoreMark)
            {
                // Until world keys and host config arrive, it returns with trimPending still set,
                // so it retries on a later tick.
                if (!WorldKeys.Synced || !WorldKeys.Restored(current.player) || !ConfigSync.HostConfigKnown) return;
                // The store mark is written, but migratingFor is left as it is, so TrimToBudget in
                // this same pass still treats the player as migrating and cuts only debug nodes.
                current.player.m_customData[KStore] = "1";
                Plugin.Log?.LogInfo("[Очки] персонаж переведён на хранение 5.2: в этот заход узлы не снимаются");
            }
            trimPending = false;
            if (current == null) return;
            int before = current.TrimmedByBudget;
            current.ApplyBudgetSettings();
            int cut = current.TrimmedByBudget - before;
            if (cut > 0)
            {
                Notice(string.Format(L.Id("ui.config-sync.this-world-has-fewer-points", "This world has fewer points than the build: {0} nodes have gone dormant - they wake when there are enough points"), cut));
                // Reset after the player has been told, so the next report counts only new cuts.
                current.TrimmedByBudget = 0;   // о потере уже объявлено
            }
        }

        /// <summary>
        /// Returns the number of nodes removed. While points, world keys or host config are not
        /// settled, it only marks the trim as pending and returns 0.
        /// </summary>
        public int TrimToBudget()
        {
            if (ActiveSpent <= TotalPoints) return 0;
            if (Player.m_localPlayer == null || Time.time < SettleAt) { trimPending = true; return 0; }
            // Пока очки мира не пришли, обрезать нечего
            if (!WorldKeys.Synced) { trimPending = true; return 0; }
            if (!WorldKeys.Restored(player) || !ConfigSync.HostConfigKnown) { trimPending = true; return 0; }
            // При переходе на новое хранение снимаются только отладочные узлы
            bool migrating = StoreMigrating;
            // Debug nodes come first, then nodes farthest from the tree's origin, so the outer
            // ends of the build go before its trunk.
            List<string> order = Allocated.Where(id => id != "root" && (!migrating || DebugNodes.Contains(id)))
                .OrderByDescending(id => DebugNodes.Contains(id))
                .ThenByDescending(id => Tree.Nodes.TryGetValue(id, out Node n) ? n.Pos.magnitude : 0f)
                .ToList();
            int cut = 0;
            var one = new List<string> { null };
            // Each round removes the first candidate whose removal keeps every other node
            // connected, then re-measures. It stops early if no candidate can be cut without
            // orphaning others.
            while (ActiveSpent > TotalPoints)
            {
                string victim = null;
                for (int i = 0; i < order.Count; i++)
                {
                    if (!Allocated.Contains(order[i])) continue;
                    one[0] = order[i];
                    if (!RemainsConnected(one)) continue;
                    victim = order[i];
                    break;
                }
                if (victim == null) break;
                Allocated.Remove(victim);
                Choices.Remove(victim);
                DebugNodes.Remove(victim);
                cut++;
            }
            if (cut > 0) TrimmedByBudget += cut;
            return cut;
        }

        /// <summary>
        /// Same sum as TotalPoints but at another level; levels below 1 count as level 1.
        /// </summary>
        public int PointsAtLevel(int level) =>
            Plugin.TreePointsForLevels(Mathf.Max(1, level) - 1) + BonusPoints
            + Dungeons.BossPointsForAll + NewContent + Plugin.DebugPointsNow;

        /// <summary>
        /// For example, 30 spent and 25 available at the target level means 5 nodes would go; never
        /// negative.
        /// </summary>
        public int WouldLose(int level) =>
            Mathf.Max(0, SpentPoints - PointsAtLevel(level));

        /// <summary>
        /// Target is clamped to 1..Level, so raising the level is impossible here. XP in the new
        /// level starts at 0.
        /// </summary>
        public int LowerLevel(int target)
        {
            target = Mathf.Clamp(target, 1, Level);
            if (target >= Level) return 0;
            Level = target;
            Xp = 0f;
            int cut = 0;
            var order = Allocated.Where(id => id != "root")
                .OrderByDescending(id => DebugNodes.Contains(id))
                .ThenByDescending(id => Tree.Nodes.TryGetValue(id, out Node n) ? n.Pos.magnitude : 0f)
                .ToList();
            var one = new List<string> { null };
            // Uses the same removal order as TrimToBudget, but runs at once: no settle wait and no
            // migration filter.
            while (SpentPoints > TotalPoints)
            {
                string victim = null;
                for (int i = 0; i < order.Count; i++)
                {
                    if (!Allocated.Contains(order[i])) continue;
                    one[0] = order[i];
                    if (!RemainsConnected(one)) continue;
                    victim = order[i]; break;
                }
                if (victim == null) break;
                Allocated.Remove(victim);
                Choices.Remove(victim);
                DebugNodes.Remove(victim);
                cut++;
            }
            AfterChange();
            return cut;
        }

        /// <summary>
        /// Does not call AfterChange; callers that need a save and stat refresh must do it.
        /// </summary>
        public bool ClampToMaxLevel()
        {
            int cap = Mathf.Max(1, Plugin.MaxLevel.Value);
            if (Level <= cap) return false;
            Level = cap;
            Xp = 0f;
            return true;
        }

        /// <summary>
        /// Приведение к правилам: уровень не выше предела, узлы урезаны до бюджета.
        /// </summary>
        public void ApplyBudgetSettings()
        {
            bool changed = ClampToMaxLevel();
            if (TrimToBudget() > 0) changed = true;
            if (changed) AfterChange();
        }

        /// <summary>
        /// Plain per-point price with no mastery multiplier; negative counts give 0.
        /// </summary>
        public int RefundCost(int count) => CostPerPoint * Mathf.Max(0, count);

        /// <summary>
        /// Вернуть выбранную группу узлов сразу за одну плату.
        /// </summary>
        public bool DeallocateSet(ICollection<string> ids)
        {
            // Root and ids that are not allocated are dropped. The remaining set must leave the
            // tree connected as a whole, which allows refunding a branch whose nodes could not be
            // removed one by one.
            var removing = ids.Where(i => i != "root" && Allocated.Contains(i)).ToList();
            if (removing.Count == 0 || !RemainsConnected(removing)) return false;
            int cost = RefundCost(removing);
            if (!PayCoins(cost)) return false;
            foreach (string id in removing) { Allocated.Remove(id); Choices.Remove(id); }
            AfterChange();
            return true;
        }

        /// <summary>
        /// Полный возврат всех очков. Не бесплатен: оплачивается тем, чем обычно
        /// возвращают очки, – монетами или глазами мрачных карликов.
        /// </summary>
        public bool ResetTree()
        {
            // Root is skipped by RefundCost, so only real nodes are charged. DebugNodes and gate
            // order are left untouched.
            if (!PayCoins(RefundCost(Allocated))) return false;
            Allocated.Clear();
            Choices.Clear();
            Allocated.Add("root");
            AfterChange();
            return true;
        }

        /// <summary>Бесплатный сброс дерева.</summary>
        public void ResetTreeFree()
        {
            Allocated.Clear();
            Choices.Clear();
            Allocated.Add("root");
            AfterChange();
        }

        /// <summary>
        /// Unlike the other resets, this also clears debug tags and gate order. It is free.
        /// </summary>
        public void ResetForNewPath()
        {
            Allocated.Clear();
            Choices.Clear();
            DebugNodes.Clear();
            Allocated.Add("root");
            gateOrder.Clear();
            AfterChange();
        }

        public string ResetAll()
        {
            if (player == null || player.m_customData == null) return L.Id("ui.progress.no-character-to-reset", "No character is loaded.");
            int removed = 0;
            // The keys are copied into a list first because removing entries while enumerating the
            // dictionary would break the loop.
            foreach (string key in player.m_customData.Keys.Where(k => k != null && k.StartsWith("pt.", StringComparison.Ordinal)).ToList())
            {
                player.m_customData.Remove(key);
                removed++;
            }
            int uniques = 0;
            if (player.m_uniques != null)
                // pt.mono.* / pt.guard.* – личное, не прогресс дерева
                uniques = player.m_uniques.RemoveWhere(k => k != null && k.StartsWith("pt.", StringComparison.Ordinal) && !IsPersonalMark(k));
            Dungeons.KillRecordAfterReset(player);
            Level = 1; Xp = 0f; PeacefulXp = 0f; BonusPoints = 0;
            XpBy.Clear(); Allocated.Clear(); Allocated.Add("root"); Choices.Clear();
            DebugNodes.Clear();
            gateOrder.Clear();
            repairedSig = null;
            RefundedByUpdate = 0;
            TrimmedByBudget = 0;
            // Craft progress reloads after its "pt." keys were removed above.
            Craft.Load();
            AfterChange();
            PassiveTree.UI.TreeWindow.Instance?.Refresh();
            return string.Format(L.Id("ui.progress.character-reset-done", "Character progress reset: {0} saved records and {1} personal marks removed."), removed, uniques);
        }

        /// <summary>
        /// Combat and craft progress are wiped independently. A combat wipe keeps PeacefulXp, and a
        /// craft wipe removes only "pt.craft." keys.
        /// </summary>
        public void PermadeathWipe(bool combat, bool craft)
        {
            if (player == null) return;
            if (combat)
            {
                Level = 1; Xp = 0f; BonusPoints = 0;
                XpBy.Clear(); Allocated.Clear(); Allocated.Add("root"); Choices.Clear(); DebugNodes.Clear();
                gateOrder.Clear(); repairedSig = null; RefundedByUpdate = 0; TrimmedByBudget = 0;
            }
            if (craft && player.m_customData != null)
            {
                foreach (string key in player.m_customData.Keys.Where(k => k != null && k.StartsWith("pt.craft.", StringComparison.Ordinal)).ToList())
                    player.m_customData.Remove(key);
                PeacefulXp = 0f;
                Craft.Load();
            }
            AfterChange();
            PassiveTree.UI.TreeWindow.Instance?.Refresh();
        }

        public void AddBonusPoints(int n)
        {
            // Negative values are accepted and lower the bonus; only gains show a notification.
            BonusPoints += n;
            AfterChange();
            if (n > 0) PassiveTree.UI.RewardNotification.Show(player, L.Id("ui.progress.points-gained", "Points gained: {0}"), PassiveTree.UI.RewardKind.Bonus, n, false);
        }

        /// <summary>
        /// The Version bump and cache drops run on every call, even nested ones. The heavier core
        /// work is skipped while a change is already in progress, so handlers that change progress
        /// again do not recurse.
        /// </summary>
        public void AfterChange()
        {
            Version++;
            TreeAreas.Invalidate();
            ForgetJewelGates();
            // Only the registered instance records the jewel-opened gates that
            // PruneAfterSocketChange later treats as the previous path.
            if (player != null && Peek(player) == this) gatesHeld.UnionWith(JewelGates);
            if (freeHeld != null) foreach (string id in TreeAreas.Anchors(this)) freeHeld.Add(id);
            if (inChange) return;
            inChange = true;
            try { AfterChangeCore(); }
            finally { inChange = false; }
        }

        private bool inChange;

        /// <summary>
        /// Gates are noted before stats are recomputed because stats and saved gate order depend on
        /// which gates are allowed.
        /// </summary>
        private void AfterChangeCore()
        {
            NoteGates();
            RecomputeStats();
            WriteTo();
            Effects.Refresh(player);
            Changed?.Invoke();
        }

        /// <summary>
        /// Rebuilds stats after dev affixes change, without touching allocation or saving.
        /// </summary>
        public static void DevAffixesChanged()
        {
            Progress progress = Current;
            if (progress == null) return;
            progress.RecomputeStats();
            Effects.Refresh(Player.m_localPlayer);
            PassiveTree.UI.TreeWindow.Instance?.Refresh();
            progress.Changed?.Invoke();
        }

        /// <summary>
        /// Each stat block is tagged with its source through Stats.Stamp before it is added: tree
        /// nodes, jewel areas, craft, then the sources in FinishStats.
        /// </summary>
        public void RecomputeStats()
        {
            RecomputeCount++;
            Stats.Clear();
            Stats.Stamp = StatSource.Tree;
            var effects = new HashSet<string>();
            Dictionary<string, float> boosts = player != null ? Jewels.NodeBoosts(this) : null;
            // Affix- and sigil-granted nodes are rebuilt before the node loop so the loop sees
            // this pass's set.
            FreeByAffix.Clear();
            if (player != null) Jewels.AllocatedByAffix(player, FreeByAffix);
            if (player != null) PassiveTree.Loot.BossSigils.Allocated(player, FreeByAffix);
            if (player != null) boosts = JotunHeir.WithSmallBoost(boosts, player, Allocated.Concat(FreeByAffix));
            ForgetJewelGates();
            // Jewel area effects apply only to the registered instance. Other copies add no muted
            // nodes, granted nodes or extras.
            GemEffects.AreaFx areas = player != null && Peek(player) == this ? GemEffects.Areas(this) : null;
            AreaFx = areas ?? new GemEffects.AreaFx();
            // Granted nodes that are also allocated are added only once.
            foreach (string id in Allocated.Concat(FreeByAffix.Where(f => !Allocated.Contains(f))))
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                float boost = boosts != null && boosts.TryGetValue(id, out float bonus) ? bonus : 0f;
                AddNodeStats(Stats, n, ChoiceOf(id), effects, boost, areas != null && areas.Muted.Contains(id));
            }
            if (areas != null)
                foreach (string id in areas.Granted)
                {
                    if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                    float boost = boosts != null && boosts.TryGetValue(id, out float bonus) ? bonus : 0f;
                    // Area-granted nodes add their base mods only; choice -1 skips mastery
                    // options.
                    AddNodeStats(Stats, n, -1, null, boost, false);
                }
            if (areas != null) { Stats.Stamp = StatSource.Jewel; if (areas.Extra.Count > 0) Stats.AddAll(areas.Extra); }
            Stats.Stamp = StatSource.Craft;
            Craft.AddStats(Stats, effects);
            FinishStats(Stats, this);
            // The ravens' and gates' syncs, equipment and attack refreshes run only for the local player's registered instance.
            if (player != null && player == Player.m_localPlayer && Peek(player) == this)
            {
                RavenTree.Sync(this);
                NornOracle.Sync(this);
                CraftSmith.SyncLimits();
                RecheckHands();
                AltAttacks.Refresh(Stats);
            }
        }

        /// <summary>Обновить экипировку, если изменились значения, влияющие на руки.</summary>
        void RecheckHands()
        {
            float utility = Stats.Get(Stat.DualUtility);
            float shield = Stats.Get(Stat.DualShield);
            float heavyGrip = Stats.Get(Stat.HeavyGrip);
            float freePair = Stats.Get(Stat.FreeDualWield) + 2f * Stats.Get(Stat.TwinFangs);
            if (utility.Equals(lastDualUtility) && shield.Equals(lastDualShield)
                && heavyGrip.Equals(lastHeavyGrip) && freePair.Equals(lastFreePair)) return;
            lastDualUtility = utility; lastDualShield = shield;
            lastHeavyGrip = heavyGrip; lastFreePair = freePair;
            Equipment.Refresh();
        }

        /// <summary>Суммарные бонусы этого персонажа так, будто надет <paramref name="item"/>,
        /// без изменения самих очков и надетой экипировки.
        /// <paramref name="takesOff"/> – вещи, которые при этом покинули бы слоты.
        /// </summary>
        internal StatSet StatsAsIfWorn(ItemDrop.ItemData item, System.Collections.Generic.List<ItemDrop.ItemData> takesOff)
        {
            var stats = new StatSet();
            var effects = new HashSet<string>();
            Dictionary<string, float> boosts = player != null ? Jewels.NodeBoosts(this) : null;
            if (player != null) boosts = JotunHeir.WithSmallBoost(boosts, player, Allocated.Concat(FreeByAffix));
            GemEffects.AreaFx areas = AreaFx;
            foreach (string id in Allocated.Concat(FreeByAffix.Where(f => !Allocated.Contains(f))))
            {
                if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                float boost = boosts != null && boosts.TryGetValue(id, out float bonus) ? bonus : 0f;
                AddNodeStats(stats, n, ChoiceOf(id), effects, boost, areas != null && areas.Muted.Contains(id));
            }
            if (areas != null)
                foreach (string id in areas.Granted)
                {
                    if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                    float boost = boosts != null && boosts.TryGetValue(id, out float bonus) ? bonus : 0f;
                    AddNodeStats(stats, n, -1, null, boost, false);
                }
            if (areas != null && areas.Extra.Count > 0) stats.AddAll(areas.Extra);
            Craft.AddStats(stats, effects);
            ItemDrop.ItemData prevAdd = PassiveTree.Loot.GearEvaluator.WornAdd;
            var prevRemove = PassiveTree.Loot.GearEvaluator.WornRemove;
            PassiveTree.Loot.GearEvaluator.WornAdd = item;
            PassiveTree.Loot.GearEvaluator.WornRemove = takesOff;
            try { FinishStats(stats, this); }
            finally { PassiveTree.Loot.GearEvaluator.WornAdd = prevAdd; PassiveTree.Loot.GearEvaluator.WornRemove = prevRemove; }
            return stats;
        }

        /// <summary>
        /// Broken or muted nodes add nothing, and a mastery adds its option only when the choice
        /// index is valid.
        /// </summary>
        internal static void AddNodeStats(StatSet target, Node n, int choice, HashSet<string> masteryEffects, float boost = 0f, bool muted = false)
        {
            if (target == null || n == null || n.Broken) return;
            if (muted) return;
            target.AddAll(boost > 0f ? Boosted(n, n.Mods, boost) : n.Mods);
            if (!n.IsMastery || choice < 0 || n.Options == null || choice >= n.Options.Count) return;
            NodeOption option = n.Options[choice];
            if (option.Broken) return;
            // With masteryEffects given, the same effect in the same category counts once across
            // nodes, unless it is a repeatable convenience or has no category.
            string category = Masteries.Category(n);
            // одинаковый эффект мастери одной категории засчитывается один раз
            if (Masteries.RepeatableConvenience(n, option) || category == null || masteryEffects == null
                || masteryEffects.Add(category + "\n" + Masteries.Effect(option)))
                target.AddAll(option.Mods);
        }

        /// <summary>
        /// Mods allowed by JewelStrongMods are scaled by 1 + boost: a value of 10 with a boost of
        /// 0.25 gives 12.5. Other mods pass through as they are.
        /// </summary>
        private static IEnumerable<Mod> Boosted(Node n, IEnumerable<Mod> mods, float boost)
        {
            foreach (Mod mod in mods)
            {
                Mod boosted = mod;
                if (JewelStrongMods.Allowed(n, mod)) boosted.Value = mod.Value * (1f + boost);
                yield return boosted;
            }
        }

        /// <summary>Бонусы сверх узлов дерева: классы, экипировка, камни, баффы, атрибуты.
        /// Вызывайте после всех AddNodeStats.</summary>
        internal static void FinishStats(StatSet target, Progress owner)
        {
            if (target == null) return;
            if (Offline)
            {
                if (DevAffixes.Count > 0) target.AddAll(DevAffixes);
                TradeMechanics.Expand(target);
                DeriveAttributes(target);
                return;
            }
            target.Stamp = StatSource.Other;
            if (DevAffixes.Count > 0) target.AddAll(DevAffixes);
            target.Stamp = StatSource.Class;
            ClassTrees.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Other;
            Selnotix.Api.Trees.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Class;
            ElementWeaver.AddStats(target, owner != null ? owner.player : null);
            PhantomAsc.AddStats(target, owner != null ? owner.player : null);
            StormLord.AddStats(target, owner != null ? owner.player : null);
            Berserker.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Equipment;
            TrinketEffects.AddStats(target);
            PassiveTree.Loot.GearEvaluator.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Gem;
            PassiveTree.Gems.GemAuras.AddStats(target, owner != null ? owner.player : null);
            // Invalidated on every pass so gem player data is rebuilt against these stats.
            PassiveTree.Gems.GemPlayer.Invalidate();
            target.Stamp = StatSource.Equipment;
            PassiveTree.Loot.BossSigils.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Jewel;
            Jewels.AddStats(target, owner);
            RadiusJewels.AddStats(target, owner);
            target.Stamp = StatSource.Buff;
            HuginsMemory.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Equipment;
            UniqueBelts.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Buff;
            WetInversion.AddStats(target);
            MeadPotency.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Equipment;
            Belts.AddStats(target, owner != null ? owner.player : null);
            target.Stamp = StatSource.Other;
            TradeMechanics.Expand(target);
            target.Stamp = StatSource.Attribute;
            DeriveAttributes(target);
            target.Stamp = StatSource.Other;
        }

        /// <summary>
        /// All three attributes are read before any grant is added, so grants that raise an
        /// attribute do not feed back into this pass. Only positive values grant: might 10 with a
        /// coefficient of 0.5 adds 5.
        /// </summary>
        private static void DeriveAttributes(StatSet target)
        {
            float might = target.Get(Stat.AttrMight), finesse = target.Get(Stat.AttrFinesse), spirit = target.Get(Stat.AttrSpirit);
            foreach (var (src, dst, coef) in StatText.AttrGrants)
            {
                float v = src == Stat.AttrMight ? might : src == Stat.AttrFinesse ? finesse : spirit;
                if (v > 0f) target.Add(dst, v * coef);
            }
        }

        /// <summary>
        /// With no saved identity record, Read receives null, giving whatever empty result
        /// NodeUpdatePolicy returns for it.
        /// </summary>
        public Dictionary<string, string> SavedIdentities()
        {
            if (!(player?.m_customData != null && player.m_customData.TryGetValue("pt.nodeIdentity.r", out string raw)))
                return NodeUpdatePolicy.Read(null);
            return NodeUpdatePolicy.Read(raw);
        }

        /// <summary>
        /// Saves that lack this key are treated by Load as unrecognisable, and their nodes are
        /// refunded instead of restored.
        /// </summary>
        public bool RemembersIdentities => player?.m_customData != null && player.m_customData.ContainsKey("pt.nodeIdentity.r");

        public Dictionary<string, string> SavedOptionIds()
        {
            return NodeUpdatePolicy.Read(player?.m_customData != null && player.m_customData.TryGetValue(KOptIds + Suffix, out string raw) ? raw : null);
        }


        // ---------------------------------------------------------------------
        // Save

        private const string KDebug = "pt.debugNodes";
        /// <summary>
        /// Most allocation keys are stored with Suffix appended; level, XP, bonus and per-kind XP
        /// keys are not.
        /// </summary>
        private const string KOptIds = "pt.optIds";
        private const string KLevel = "pt.level";
        private const string KXp = "pt.xp";
        private const string KPeace = "pt.xp.peace";
        private const string KBy = "pt.xp.by";
        private const string KBonus = "pt.bonus";
        private const string KNodes = "pt.nodes";
        private const string KOpts = "pt.opts";
        private const string KVer = "pt.ver";
        private const string KNames = "pt.nodeNames";
        private const string Pool = "pt.pool";

        /// <summary>
        /// These four keys make up one build. SwitchPool moves them between the live and dev slots.
        /// </summary>
        private static readonly string[] AllocationKeys = { "pt.nodes.r", "pt.opts.r", "pt.nodeIdentity.r", "pt.optIds.r" };

        /// <summary>
        /// Mods added to every stat set by FinishStats, online or offline.
        /// </summary>
        public static readonly List<Mod> DevAffixes = new List<Mod>();

        // ---------------------------------------------------------------------
        // Метка перехода на новое хранение.
        private const string KStore = "pt.store.v52";
        /// <summary>
        /// The one player whose save lacked the store mark at load. It is static, so it refers to a
        /// single player at a time.
        /// </summary>
        private static Player migratingFor;

        internal static Player TestMigratingFor { get => migratingFor; set => migratingFor = value; }

        internal static bool TestHasStoreMark(Player p) => p?.m_customData != null && p.m_customData.ContainsKey(KStore);

        /// <summary>
        /// Marking clears migratingFor, and unmarking sets it to this player, so the test state
        /// matches what Load would produce.
        /// </summary>
        internal static void TestStoreMark(Player p, bool marked)
        {
            if (marked) p.m_customData[KStore] = "1";
            else p.m_customData.Remove(KStore);
            migratingFor = marked ? null : p;
        }
        private const string KGates = "pt.gates";
        private const string KGrace = "pt.gateGrace";
        /// <summary>
        /// Count of nodes refunded by the last Load's update and pruning.
        /// </summary>
        public int RefundedByUpdate;
        public readonly List<string> RefundedNames = new List<string>();

        /// <summary>
        /// Nodes held through free areas, kept as extra start points when rebuilding the previous
        /// path after a socket change.
        /// </summary>
        private readonly HashSet<string> freeHeld = new HashSet<string>();
        private readonly HashSet<string> gatesHeld = new HashSet<string>();
        /// <summary>
        /// Rooted() reuses its walk within one frame as long as the allocated count has not
        /// changed.
        /// </summary>
        int rootedFrame = -1, rootedCount = -1;
        HashSet<string> rootedCache;

        /// <summary>Персонаж ещё не переведён на новое хранение.</summary>
        public bool StoreMigrating => player != null && migratingFor == player;

        private bool HasStoreMark => player?.m_customData != null && player.m_customData.ContainsKey(KStore);

        /// <summary>Список снятых при обновлении узлов для сообщения игроку.</summary>
        public string TakeRefundedList(bool keep = false)
        {
            if (RefundedNames.Count == 0) return "";
            string list = string.Join(", ", RefundedNames.Take(6));
            if (RefundedNames.Count > 6) list += " +" + (RefundedNames.Count - 6);
            if (!keep) RefundedNames.Clear();
            return "\n" + string.Format(L.Id("ui.progress.refunded-list", "Removed: {0}"), list);
        }

        /// <summary>
        /// Prefers the current tree's name and falls back to the name saved with the build. Empty
        /// names and duplicates are skipped.
        /// </summary>
        private void NameRefunded(IEnumerable<string> ids, Dictionary<string, string> saved)
        {
            foreach (string id in ids)
            {
                string name = Tree.Nodes.TryGetValue(id, out Node n) && !string.IsNullOrEmpty(n.Name) ? n.Name
                    : saved.TryGetValue(id, out string s) ? s : null;
                if (!string.IsNullOrEmpty(name) && !RefundedNames.Contains(name)) RefundedNames.Add(name);
            }
        }

        /// <summary>
        /// Reads the KNames format written by WriteTo: entries split by control character 0x1E, id
        /// and name split by 0x1F. Entries with an empty id or no separator are skipped.
        /// </summary>
        private static Dictionary<string, string> ReadNames(string raw)
        {
            var names = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return names;
            foreach (string line in raw.Split((char)0x1E))
            {
                int sep = line.IndexOf((char)0x1F);
                if (sep > 0) names[line.Substring(0, sep)] = line.Substring(sep + 1);
            }
            return names;
        }

        // ---------------------------------------------------------------------
        // Уведомление игроку.

        private static string notice;
        private static float noticeAt;

        /// <summary>
        /// Replaces any pending notice; setting the time to 0 restarts the display delay.
        /// </summary>
        private static void Notice(string text)
        {
            notice = text;
            noticeAt = 0f;
        }

        /// <summary>При смене персонажа отложенное уведомление не уходит другому.</summary>
        public static void ClearNotice()
        {
            notice = null;
            noticeAt = 0f;
        }

        /// <summary>
        /// Called repeatedly. The first call with a live player arms a four-second delay, and a
        /// later call shows the text once. While the player is dead or absent, nothing happens.
        /// </summary>
        public static void ShowNotice()
        {
            if (notice == null) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            if (noticeAt <= 0f) { noticeAt = Time.time + 4f; return; }
            if (Time.time < noticeAt) return;
            p.Message(MessageHud.MessageType.Center, notice);
            notice = null;
        }

        private static string Suffix => ".r";

        internal static bool IsPersonalMark(string k) =>
            k.StartsWith("pt.mono.", StringComparison.Ordinal) || k.StartsWith("pt.guard.", StringComparison.Ordinal);

        /// <summary>
        /// Harmony postfix on spawn. For the local player, budget trimming is scheduled 20 seconds
        /// later so world points can arrive first.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class SettleOnSpawn
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                SettleAt = Time.time + 20f;
                trimPending = true;
            }
        }

        public HashSet<string> RoadNow() => Reach(TreeAreas.Anchors(this), null);

        /// <param name="toDev">true – переход на дев-билд, false – обратно.</param>
        public void SwitchPool(bool toDev)
        {
            Dictionary<string, string> custom = player.m_customData;
            string keepKey = Pool + (toDev ? ".live." : ".dev.");
            string loadKey = Pool + (toDev ? ".dev." : ".live.");

            // Keys that are absent are parked as empty strings, and the restore treats an empty
            // value as absent.
            foreach (string key in AllocationKeys)
                custom[keepKey + key] = custom.TryGetValue(key, out string v) ? v : "";

            bool had = custom.ContainsKey(loadKey + AllocationKeys[0]);
            if (had)
            {
                foreach (string key in AllocationKeys)
                {
                    if (custom.TryGetValue(loadKey + key, out string v) && !string.IsNullOrEmpty(v))
                        custom[key] = v;
                    else custom.Remove(key);
                }
                Load();
            }

            Plugin.Log?.LogInfo(toDev
                ? (had ? "[Дев] дев-билд возвращён; настоящий лежит в своей ячейке" : "[Дев] дев-билд начат с настоящего; настоящий лежит в своей ячейке")
                : "[Дев] настоящий билд возвращён; дев-билд отложен до следующего раза");
        }

        /// <summary>
        /// Skips writing while the tree is empty, so a save made before the tree is built cannot
        /// wipe stored allocations.
        /// </summary>
        public void WriteTo()
        {
            if (Tree.Nodes.Count == 0) return;
            Dictionary<string, string> custom = player.m_customData;
            custom[KLevel] = Level.ToString();
            // Floats use the round-trip format with the invariant culture so Load parses the same
            // value under any locale.
            custom[KXp] = Xp.ToString("R", CultureInfo.InvariantCulture);
            custom[KPeace] = PeacefulXp.ToString("R", CultureInfo.InvariantCulture);
            Craft.SaveNow();
            if (XpBy.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, float> kv in XpBy)
                {
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("R", CultureInfo.InvariantCulture));
                }
                custom[KBy] = sb.ToString();
            }
            else custom.Remove(KBy);
            custom[KBonus] = BonusPoints.ToString();
            custom[KVer + Suffix] = 5.ToString();
            custom["pt.masterySchema" + Suffix] = "1";
            custom["pt.portalRemoved" + Suffix] = "1";
            List<string> list = Allocated.Where(i => i != "root" && Tree.Nodes.ContainsKey(i)).ToList();
            // Each node is stored with its Sig, and nodes that are no longer in the tree are left
            // out. The identity and option-id records let Load detect and repair a changed tree.
            custom[KNodes + Suffix] = string.Join(",", list.Select(i => i + ":" + Tree.Nodes[i].Sig));
            custom[KNames + Suffix] = string.Join("\u001E", list.Select(i => i + "\u001F" + (Tree.Nodes[i].Name ?? i)));
            custom["pt.nodeIdentity.r"] = string.Join(",", list.Select(i => i + ":" + NodeUpdatePolicy.Capture(Tree.Nodes[i], ChoiceOf(i))));
            // Only choices of allocated nodes are saved.
            custom[KOpts + Suffix] = string.Join(",", Choices.Where(c => Allocated.Contains(c.Key)).Select(c => c.Key + ":" + c.Value));
            custom[KOptIds + Suffix] = string.Join(",", list.Select(i => new { i, id = OptIdOf(i) })
                .Where(x => !string.IsNullOrEmpty(x.id)).Select(x => x.i + ":" + x.id));
            // Debug tags for nodes that are no longer allocated are dropped before the tags are
            // saved.
            DebugNodes.RemoveWhere(id => !Allocated.Contains(id));
            custom[KDebug + Suffix] = string.Join(",", DebugNodes);
            custom[KGates + Suffix] = string.Join(",", gateOrder);
            // The gate grace key is removed on every write.
            custom.Remove(KGrace + Suffix);
        }

        /// <summary>
        /// Returns the chosen option's id, or null for no choice, an out-of-range index or unknown
        /// nodes.
        /// </summary>
        private string OptIdOf(string id)
        {
            if (!Tree.Nodes.TryGetValue(id, out Node n) || n.Options == null) return null;
            int c = ChoiceOf(id);
            return c >= 0 && c < n.Options.Count ? n.Options[c].Id : null;
        }

        /// <summary>
        /// Order matters. Scalars are read first, then choices, then nodes are restored or
        /// refunded, mastery choices are repaired and made unique, gate order is restored, orphans
        /// are pruned, the player is notified and trimming is scheduled. It ends by recomputing
        /// stats and saving the repaired state.
        /// </summary>
        public void Load()
        {
            Dictionary<string, string> custom = player.m_customData;
            // Без метки хранения персонаж считается переходящим на новое хранение
            if (!custom.ContainsKey(KStore)) migratingFor = this.player;
            foreach (string k in new List<string>(custom.Keys)) if (k.StartsWith("pt.prof.")) custom.Remove(k);

            // Unparsable values leave the current fields as they are; levels below 1 are raised to
            // 1, and negative XP to 0.
            if (custom.TryGetValue(KLevel, out string lv) && int.TryParse(lv, out int level))
                Level = Mathf.Max(1, level);
            if (custom.TryGetValue(KXp, out string xp) && float.TryParse(xp, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                Xp = Mathf.Max(0f, amount);
            if (custom.TryGetValue(KPeace, out string peace) && float.TryParse(peace, NumberStyles.Float, CultureInfo.InvariantCulture, out float p))
                PeacefulXp = Mathf.Max(0f, p);
            Craft.Load();

            XpBy.Clear();
            if (custom.TryGetValue(KBy, out string by) && !string.IsNullOrEmpty(by))
                foreach (string pair in by.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0 && float.TryParse(pair.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        XpBy[pair.Substring(0, eq)] = v;
                }

            if (custom.TryGetValue(KBonus, out string bonus) && int.TryParse(bonus, out int b)) BonusPoints = b;

            Allocated.Clear(); Choices.Clear(); Allocated.Add("root");
            // The tree must exist before saved ids can be checked against it.
            if (Tree.Nodes.Count == 0) Tree.Build();
            RefundedByUpdate = 0;
            Dictionary<string, string> identities = NodeUpdatePolicy.Read(custom.TryGetValue("pt.nodeIdentity.r", out string identityRaw) ? identityRaw : null);
            bool rememberedIdentities = custom.ContainsKey("pt.nodeIdentity.r");
            DebugNodes.Clear();
            if (custom.TryGetValue(KDebug + Suffix, out string debug) && !string.IsNullOrEmpty(debug))
                foreach (string id in debug.Split(','))
                    if (Tree.Nodes.ContainsKey(id)) DebugNodes.Add(id);
            if (custom.TryGetValue(KOpts + Suffix, out string opts) && !string.IsNullOrEmpty(opts))
                foreach (string pair in opts.Split(','))
                {
                    var kv = pair.Split(':');
                    if (kv.Length == 2 && int.TryParse(kv[1], out int c) && Tree.Nodes.ContainsKey(kv[0])) Choices[kv[0]] = c;
                }
            // Выбор варианта по его id важнее сохранённого индекса
            foreach (KeyValuePair<string, string> kv in NodeUpdatePolicy.Read(custom.TryGetValue(KOptIds + Suffix, out string optIds) ? optIds : null))
            {
                if (!Tree.Nodes.TryGetValue(kv.Key, out Node n) || n.Options == null) continue;
                if (!n.Options.Any(o => !string.IsNullOrEmpty(o.Id))) continue;
                int at = n.Options.FindIndex(o => o.Id == kv.Value);
                Choices[kv.Key] = at >= 0 ? at : -1000;
            }

            var dropped = new List<string>();
            if (custom.TryGetValue(KNodes + Suffix, out string nodes) && !string.IsNullOrEmpty(nodes))
            {
                // Without saved identities, no node is restored and every saved node is counted as
                // refunded and named for the notice.
                if (!rememberedIdentities)
                {
                    // Без сохранённых идентичностей узлы не восстанавливаются: очки возвращаются
                    Choices.Clear();
                    RefundedByUpdate = nodes.Split(',').Length;
                    NameRefunded(nodes.Split(',').Select(x => x.Split(':')[0]),
                        ReadNames(custom.TryGetValue(KNames + Suffix, out string oldNames) ? oldNames : null));
                }
                else
                {
                    NodeUpdatePolicy.Restore(nodes, identities, custom.ContainsKey("pt.portalRemoved" + Suffix), Allocated, Choices, dropped);
                }
            }

            // Saves without the schema flag stored a button index. The legacy map converts that
            // index to an option index, and out-of-range indexes are left unchanged.
            if (!custom.ContainsKey("pt.masterySchema" + Suffix))
            {
                // прежние мастери хранились индексом кнопки, а не варианта
                foreach (string id in new List<string>(Allocated))
                {
                    if (!Tree.Nodes.TryGetValue(id, out Node n) || Masteries.Category(n) == null) continue;
                    int btn = Choices.TryGetValue(id, out int s) ? s : 0;
                    if (Masteries.LegacyChoices.TryGetValue(id, out int[] map) && btn >= 0 && btn < map.Length)
                        Choices[id] = map[btn];
                }
            }

            // If "a" and "b" both pick the same option and "a" sorts first, "b" is moved. A
            // convenience mastery goes to its attributes choice; otherwise it takes the first
            // option not used by earlier ids.
            foreach (string id in Allocated.OrderBy(i => i, System.StringComparer.Ordinal).ToList())
            {
                // Повтор уже выбранного варианта сдвигается на свободный; порядок обхода
                // по id даёт один и тот же итог при любой записи
                if (!Tree.Nodes.TryGetValue(id, out Node n) || Masteries.Category(n) == null) continue;
                List<string> earlier = Allocated.Where(i => string.CompareOrdinal(i, id) < 0).ToList();
                if (!Masteries.Selected(n, ChoiceOf(id), earlier, Choices, null)) continue;
                int ch = Masteries.IsConvenience(n) ? Masteries.AttributesChoice(n) : -1;
                if (ch >= 0) { Choices[id] = ch; continue; }
                int free = -1;
                for (int i = 0; n.Options != null && i < n.Options.Count; i++)
                    if (!Masteries.Selected(n, i, earlier, Choices, null)) { free = i; break; }
                if (free >= 0) Choices[id] = free;
            }

            gateOrder.Clear();
            // Restores gate order, keeping only real gates and dropping blanks and repeats, then
            // NoteGates corrects it against what is actually started.
            if (custom.TryGetValue(KGates + Suffix, out string order) && !string.IsNullOrEmpty(order))
                foreach (string g in order.Split(','))
                { string id = g.Trim(); if (id.Length > 0 && Tree.IsGate(id) && !gateOrder.Contains(id)) gateOrder.Add(id); }

            NoteGates();
            if (player != null && player == Player.m_localPlayer)
                JewelReveal.Arrange(this);
            // Nodes lost to pruning are added to the refund count and named alongside those
            // dropped by Restore.
            var before = new HashSet<string>(Allocated, System.StringComparer.Ordinal);
            PruneOrphans();
            dropped.AddRange(before.Where(id => !Allocated.Contains(id)));
            RefundedByUpdate += dropped.Count;
            NameRefunded(dropped, ReadNames(custom.TryGetValue(KNames + Suffix, out string nm) ? nm : null));
            // The notice fires only when the repaired allocation differs from the one at the
            // previous Load.
            string fingerprint = string.Join(",", Allocated.OrderBy(i => i, System.StringComparer.Ordinal)) + "|" + 5.ToString();
            bool repaired = fingerprint != repairedSig;
            repairedSig = fingerprint;
            if (RefundedByUpdate > 0 && repaired)
            {
                LogOnce.Say("[Прокачка/обновление]", $"дерево обновилось: снято узлов {RefundedByUpdate}, очки возвращены"
                    + TakeRefundedList(keep: true), true);
                Notice(string.Format(L.Id("ui.progress.the-tree-changed-nodes-came", "The tree changed: {0} nodes came off, their points are back to spend"), RefundedByUpdate) + TakeRefundedList(keep: true));
            }
            ClampToMaxLevel();
            if (player != null && player == Player.m_localPlayer)
            {
                // Trimming waits at least 20 seconds so world points can sync; SettleTick runs it
                // later.
                SettleAt = Mathf.Max(SettleAt, Time.time + 20f);
                trimPending = true;   // обрезка до бюджета – лишь после того, как придут очки мира
            }
            RecomputeStats();
            WriteTo();
        }

        /// <summary>
        /// Compares the path before and after a socket change. The "before" walk also starts from
        /// held free-area nodes and may pass gates jewels held open, and allocated nodes that only
        /// that walk reaches are removed.
        /// </summary>
        public void PruneAfterSocketChange()
        {
            foreach (string id in TreeAreas.Anchors(this)) freeHeld.Add(id);
            freeHeld.RemoveWhere(id => !Allocated.Contains(id));
            ForgetJewelGates();
            HashSet<string> now = Reach(TreeAreas.Anchors(this));
            // Прежняя дорога считается и через ворота, открытые камнями до смены
            extraPass = gatesHeld;
            HashSet<string> before;
            try { before = Reach(freeHeld.Concat(TreeAreas.Anchors(this))); }
            finally { extraPass = null; }
            // Jewel-opened gates are recorded again after the comparison so the next change
            // measures from this state.
            gatesHeld.Clear(); gatesHeld.UnionWith(JewelGates);
            List<string> cut = Allocated.Where(id => id != "root" && before.Contains(id) && !now.Contains(id)).ToList();
            if (cut.Count == 0) return;
            foreach (string id in cut) { Allocated.Remove(id); Choices.Remove(id); freeHeld.Remove(id); }
            Plugin.Log?.LogInfo("[Прокачка] без области «без связи» сняты узлы: " + cut.Count);
            AfterChange();
        }

        /// <summary>Узлы, которые потеряют дорогу, если вынуть камень из <paramref name="socket"/>.</summary>
        public List<string> DroppedWithoutSocket(string socket)
        {
            HashSet<string> now = Reach(TreeAreas.Anchors(this));
            jewelGatesExcept = socket; ForgetJewelGates();
            List<string> lostRoad = JewelReveal.RoadWithout(socket, this);
            cutOff = lostRoad.Count > 0 ? new HashSet<string>(lostRoad) : null;
            HashSet<string> after;
            try { after = Reach(TreeAreas.Anchors(this, new[] { socket }), new[] { socket }); }
            finally { jewelGatesExcept = null; cutOff = null; ForgetJewelGates(); }
            return Allocated.Where(id => id != "root" && now.Contains(id) && !after.Contains(id)).ToList();
        }

        /// <summary>Снять узлы, которые были на дороге в <paramref name="before"/>, а теперь её потеряли.</summary>
        public void DropCutOff(HashSet<string> before)
        {
            if (before == null) return;
            HashSet<string> now = Reach(TreeAreas.Anchors(this), null);
            List<string> gone = Allocated.Where(id => id != "root" && before.Contains(id) && !now.Contains(id)).ToList();
            if (gone.Count == 0) return;
            foreach (string id in gone) { Allocated.Remove(id); Choices.Remove(id); freeHeld.Remove(id); }
            Plugin.Log?.LogInfo("[Прокачка] камень ушёл - без дороги сняты узлы: " + gone.Count);
            AfterChange();
        }

        /// <summary>
        /// Only allocated extras seed the walk. Extras in a free area spread only over free-area
        /// nodes, and the rest join the main walk from root. Free ids are computed only when there
        /// are extras.
        /// </summary>
        private HashSet<string> Reach(IEnumerable<string> extra, ICollection<string> without = null)
        {
            var reach = new HashSet<string> { "root" };
            var rim = new HashSet<string>();
            var open = new Queue<(string Id, bool Main)>();
            open.Enqueue(("root", true));
            ICollection<string> extraIds = extra as ICollection<string> ?? new List<string>(extra);
            HashSet<string> free = extraIds.Count > 0 ? TreeAreas.FreeIds(this, without) : new HashSet<string>();
            foreach (string e in extraIds)
            {
                if (!Allocated.Contains(e)) continue;
                if (free.Contains(e)) { if (rim.Add(e)) open.Enqueue((e, false)); }
                else if (reach.Add(e)) open.Enqueue((e, true));
            }
            while (open.Count > 0)
            {
                (string cur, bool main) = open.Dequeue();
                if (!Tree.Nodes.TryGetValue(cur, out Node n)) continue;
                foreach (string nb in TreeTraversal.Outgoing(n))
                {
                    if (!Passable(nb)) continue;
                    if (main)
                    {
                        if (reach.Add(nb)) open.Enqueue((nb, true));
                    }
                    else if (free.Contains(nb) && !reach.Contains(nb) && rim.Add(nb))
                        open.Enqueue((nb, false));
                }
            }
            reach.UnionWith(rim);
            return reach;
        }

        /// <summary>
        /// Reach from root alone, cached for the current frame while the allocated count stays the
        /// same.
        /// </summary>
        private HashSet<string> Rooted()
        {
            if (rootedCache != null && rootedFrame == Time.frameCount && rootedCount == Allocated.Count) return rootedCache;
            rootedCache = Reach(new string[0]);
            rootedFrame = Time.frameCount;
            rootedCount = Allocated.Count;
            return rootedCache;
        }

        /// <summary>
        /// Skipped in free-allocation and dev mode. It first removes nodes with no path from the
        /// start, then refunds taken nodes that were left empty, logging each count once.
        /// </summary>
        private void PruneOrphans()
        {
            if (FreeAllocation || WebConfig.Dev) return;
            HashSet<string> free = TreeAreas.FreeIds(this, null);
            int cut = NodeUpdatePolicy.PruneDisconnected(Allocated, Choices, GateAllowed, TreeAreas.Anchors(this), free.Contains);
            if (cut > 0) LogOnce.Say("[Прокачка/связность]", $"без дороги от старта узлов: {cut}", true);
            int emptied = NodeUpdatePolicy.RefundEmptied(Allocated, Choices, GateAllowed, TreeAreas.Anchors(this), free.Contains);
            if (emptied > 0) LogOnce.Say("[Прокачка/пустые]", $"взятых опустевших узлов возвращено очками: {emptied}", true);
        }
    }
}
