/*
 * Keeps a crafting quest journal: active tasks keyed by profession slot, per-profession completion
 * counts, daily completion and reroll counters, follow marks, and short per-profession histories
 * of quest families that steer random selection. Issue fills one profession's slots and
 * IssueGlobal fills the shared pool; both go through IssueSlot, which filters the catalogs, avoids
 * recent families, picks a family by weight and scales count and reward by stage. Record adds
 * progress and completes a task only when its quota is met, the caller allows it and the daily
 * limit is not spent; otherwise the task waits for CompleteWaiting. Save and Load flatten all of
 * this into string pairs, and Load also migrates older saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace PassiveTree
{
    /// <summary>
    /// Mutable journal state; every collection here is shared by the issue, progress and save
    /// paths, so they must be changed together.
    /// </summary>
    public sealed class CraftQuestJournal
    {
        /// <summary>
        /// Immutable offer of one quest: which task id, which event advances it and its base quota
        /// before stage scaling.
        /// </summary>
        public sealed class Objective
        {
            public readonly string Task, Event;
            public readonly int Count;
            public readonly bool OncePerStage;
            /// <summary>
            /// A zero or negative count is rejected so that an issued task can never be complete at
            /// creation.
            /// </summary>
            public Objective(string task, string eventName, int count, bool oncePerStage = false)
            { if (count <= 0) throw new ArgumentOutOfRangeException("count"); Task = task; Event = eventName; Count = count; OncePerStage = oncePerStage; }
        }
        /// <summary>
        /// Live state of one issued task. Serial is unique per issue and lets Record reject events
        /// aimed at a task that has since been replaced in the same slot.
        /// </summary>
        public sealed class Active
        {
            public string Task, Event;
            public int Count, Done, Reward, Stage;
            public long Serial;
            public bool OncePerStage;
            /// <summary>
            /// Objects and Kinds are cleared by ResetProgress and saved as comma lists, but nothing
            /// in this class adds to them.
            /// </summary>
            public readonly HashSet<string> Objects = new HashSet<string>();
            public readonly HashSet<string> Kinds = new HashSet<string>();
            public bool Finished;
            /// <summary>
            /// Set to the completion day by Complete; -1 means not finished, which KeepGlobal needs
            /// to tell stale finished tasks apart.
            /// </summary>
            public int FinishedDay = -1;
        }
        /// <summary>
        /// MaxSlots bounds the slot suffixes per profession, GlobalSlots is the size of the shared
        /// pool IssueGlobal fills, and DailyLimit caps completions per day.
        /// </summary>
        public const int MaxSlots = 4, GlobalSlots = 2, DailyLimit = 2;
        /// <summary>
        /// Saves with a lower stored revision get their task counts capped in Load.
        /// </summary>
        private const int VolumeRevision = 1;
        public bool Track;
        private long serial;
        /// <summary>
        /// Task ids listed here are never issued and are dropped from saved tasks on Load.
        /// </summary>
        public static readonly HashSet<string> Removed = new HashSet<string>(StringComparer.Ordinal) { "woodcutter-special-2" };
        /// <summary>
        /// Keyed by SlotKey, so one profession can hold up to MaxSlots entries such as "smith",
        /// "smith#1".
        /// </summary>
        public readonly Dictionary<string, Active> Tasks = new Dictionary<string, Active>();
        /// <summary>
        /// DoneToday only counts for DoneDay; a new day number makes DoneOn return 0 without any
        /// reset step.
        /// </summary>
        public int DoneDay = -1, DoneToday;
        public int DoneOn(int day) { return DoneDay == day ? DoneToday : 0; }
        /// <summary>
        /// Trims the journal to the shared pool. With day of 0 or more, finished tasks from other
        /// days go first; then the remaining tasks are ranked by progress ratio, older serials
        /// first on ties, and all beyond GlobalSlots are dropped. For example, ratios 3/4, 1/2 and
        /// 0/5 keep the first two. Load calls it with the default -1, which skips the day check.
        /// Returns whether anything was removed.
        /// </summary>
        public bool KeepGlobal(int day = -1)
        {
            var before = Tasks.Count;
            // The day >= 0 test sits inside the predicate, so the default -1 leaves finished tasks
            // in place.
            foreach (var stale in Tasks.Where(kv => kv.Value.Finished && day >= 0 && kv.Value.FinishedDay != day).ToList()) { Tasks.Remove(stale.Key); Unfollow(stale.Value, false); }
            // Max(1, Count) guards the division; the ratio order means the least advanced task is
            // dropped.
            foreach (var stale in Tasks.OrderByDescending(kv => (double)kv.Value.Done / Math.Max(1, kv.Value.Count))
                .ThenBy(kv => kv.Value.Serial).Skip(GlobalSlots).ToList()) { Tasks.Remove(stale.Key); Unfollow(stale.Value, false); }
            // Following persists by canonical task id, never by active-list offset.
            Followed.RemoveWhere(f => !f.StartsWith("t:", StringComparison.Ordinal) || !Tasks.Values.Any(t => FollowKey(t) == f));
            return Tasks.Count != before;
        }
        /// <summary>
        /// A task whose quota is met but which was not completed, because the caller refused or the
        /// daily limit was reached.
        /// </summary>
        public static bool Waiting(Active a) { return a != null && !a.Finished && a.Done >= a.Count; }

        /// <summary>
        /// Completions per profession; it drives SlotsOf, so each completion can open more slots.
        /// </summary>
        public readonly Dictionary<string, int> Completed = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Converts completions into a slot count through the progression model and clamps it to
        /// 1..MaxSlots, so a profession always has at least one slot.
        /// </summary>
        public int SlotsOf(string profession)
        {
            return Math.Max(1, Math.Min(MaxSlots, CraftProgressionModel.TaskCost(CraftProgressionModel.Openings(CompletedOf(profession)) + 1)));
        }
        /// <summary>
        /// Slot 0 uses the bare profession name, so keys written before multiple slots existed
        /// still map to slot 0.
        /// </summary>
        public static string SlotKey(string profession, int slot) { return slot == 0 ? profession : profession + "#" + slot; }
        /// <summary>
        /// Null stays null, and a key without '#' is its own profession; "smith#2" gives "smith".
        /// </summary>
        public static string ProfessionOf(string key) { int i = key?.IndexOf('#') ?? -1; return i < 0 ? key : key.Substring(0, i); }
        public IEnumerable<KeyValuePair<string, Active>> Of(string profession)
        {
            // Walks slot indices in order, so results come slot 0 first and gaps are skipped.
            for (int i = 0; i < MaxSlots; i++) { Active t; if (Tasks.TryGetValue(SlotKey(profession, i), out t)) yield return new KeyValuePair<string, Active>(SlotKey(profession, i), t); }
        }
        public int CompletedOf(string profession) { int n; return Completed.TryGetValue(profession, out n) ? n : 0; }
        /// <summary>
        /// Becomes true only after a completed map was loaded or SetCompleted ran.
        /// </summary>
        public bool CompletedKnown { get; private set; }
        public bool CostSchemeKnown { get; private set; }
        public void MarkCostScheme() { CostSchemeKnown = true; }
        /// <summary>Converts legacy one-task-per-level to the new per-level slot count once.</summary>
        public bool OpeningBaselineKnown { get; private set; }
        /// <summary>
        /// Takes a profession-to-level map and lifts each completion count to the task baseline for
        /// that level.
        /// </summary>
        public void RestoreOpeningBaseline(IDictionary<string, int> levels)
        {
            if (OpeningBaselineKnown) return;
            // Raises the completed count only where it is below the baseline for the level, up to
            // the baseline. For example, baseline 3 with 1 completed gives 3. This runs
            // once, guarded by the flag.
            foreach (var kv in levels) { int old = CompletedOf(kv.Key), baseline = CraftProgressionModel.TasksFor(kv.Value); if (old < baseline) SetCompleted(kv.Key, baseline); }
            OpeningBaselineKnown = true;
        }

        /// <summary>
        /// Reward multiplier: 1 + 0.2 per level capped at 3, halved for "pathfinder" below level 2.
        /// Level 5 gives 2.0, level 10 and above 3.0, pathfinder level 1 gives 0.6.
        /// </summary>
        public static double Hardness(int level, string profession = null)
        {
            return Math.Min(3.0, 1.0 + 0.2 * Math.Max(0, level)) * (profession == "pathfinder" && level < 2 ? 0.5 : 1.0);
        }
        /// <summary>
        /// Quota multiplier with no cap; stage 2 gives 1.6. Negative levels count as 0.
        /// </summary>
        public static double CountScale(int level) { return 1.0 + 0.3 * Math.Max(0, level); }
        /// <summary>
        /// Follow keys use the serial, which survives legacy id replacement and slot moves but
        /// changes on reroll.
        /// </summary>
        static string FollowKey(Active a) { return "t:" + a.Serial.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        public bool IsFollowed(Active a) { return a != null && Followed.Contains(FollowKey(a)); }
        /// <summary>
        /// Remove returning false means the task was not followed, so it is added instead.
        /// </summary>
        public void ToggleFollow(Active a) { if (a == null) return; if (!Followed.Remove(FollowKey(a))) Followed.Add(FollowKey(a)); }
        /// <summary>Global follow intent lives outside slot rows: rerolling a followed card transfers it.</summary>
        public readonly HashSet<string> Followed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Number of follow marks waiting to pass to the next tasks IssueSlot creates.
        /// </summary>
        int followNext;
        /// <summary>
        /// With inherit set, a removed follow mark is kept as a pending transfer instead of being
        /// lost.
        /// </summary>
        void Unfollow(Active a, bool inherit)
        { if ((a != null && Followed.Remove(FollowKey(a))) && inherit) followNext++; }
        /// <summary>
        /// Clears tasks and follow state only; completion counts, histories and daily counters
        /// remain.
        /// </summary>
        public void StopAll() { Tasks.Clear(); Followed.Clear(); followNext = 0; }
        /// <summary>
        /// Last two quest families per profession, oldest first; IssueSlot avoids them while any
        /// other family is possible.
        /// </summary>
        readonly Dictionary<string, Queue<string>> recent = new Dictionary<string, Queue<string>>();
        /// <summary>
        /// Entries of the form "task:stage" or "family:stage" that block once-per-stage objectives
        /// from repeating within that stage.
        /// </summary>
        readonly HashSet<string> once = new HashSet<string>();
        public int RerollDay = -1;
        public int RerollsToday;
        /// <summary>
        /// Same day-gated counter pattern as DoneOn.
        /// </summary>
        public int RerollsOn(int day) { return RerollDay == day ? RerollsToday : 0; }

        /// <summary>
        /// Replaces the task at key with a different objective. Finished or waiting tasks cannot be
        /// rerolled. The replacement comes from IssueGlobal, so it may land in another profession's
        /// slot; if nothing can be issued the old task and its follow mark are put back and null is
        /// returned.
        /// </summary>
        public Active Reroll(string key, int day, Func<string, int> stageOf, int boss, Func<string, IEnumerable<Objective>> supportedOf, IList<string> professions,
            Func<Objective, bool> accessible, Func<double> random)
        {
            string profession = ProfessionOf(key);
            Active was;
            if (!Tasks.TryGetValue(key, out was) || was.Finished || Waiting(was)) return null;
            Tasks.Remove(key);
            bool wasFollowed = IsFollowed(was);
            // Turns a follow mark into a pending transfer so the replacement inherits it inside
            // IssueSlot.
            Unfollow(was, true);
            Queue<string> h; if (!recent.TryGetValue(profession, out h)) recent[profession] = h = new Queue<string>();
            CraftProgressionModel.Quest q;
            // The old family enters the history, capped at two, making the replacement prefer a
            // different family.
            if (CraftProgressionCatalog.Quests.TryGetValue(was.Task, out q)) { h.Enqueue(q.Family); while (h.Count > 2) h.Dequeue(); }
            // The old task id is excluded from every profession's offers so the reroll cannot
            // return the same task.
            var issued = IssueGlobal(stageOf, boss, p => supportedOf(p).Where(o => o.Task != was.Task), professions, accessible, random).FirstOrDefault();
            // Undoes the pending transfer before restoring the mark, so no later task picks it up.
            if (issued == null) { Tasks[key] = was; if (wasFollowed) { followNext = Math.Max(0, followNext - 1); Followed.Add(FollowKey(was)); } return null; }
            // The reroll counter only moves on success.
            RerollsToday = RerollsOn(day) + 1; RerollDay = day; return issued;
        }
        /// <summary>
        /// Fills the shared pool up to GlobalSlots by choosing professions at random, preferring
        /// ones with no task. A profession that fails to issue is not chosen again, so the loop
        /// ends once every profession has been tried.
        /// </summary>
        public List<Active> IssueGlobal(Func<string, int> stageOf, int boss, Func<string, IEnumerable<Objective>> supportedOf, IList<string> professions,
            Func<Objective, bool> accessible, Func<double> random)
        {
            CraftQuestComposer.Ensure();
            var issued = new List<Active>();
            var availability = new Dictionary<string, bool>(); var check = accessible;
            // Wraps the caller's check so it runs once per composer template and target within
            // this call; later objectives with the same pair reuse the cached answer.
            accessible = o => { var s = CraftTaskCatalog.All[o.Task]; var k = s.ComposerTemplate + ":" + s.TargetIndex; bool r; if (!availability.TryGetValue(k, out r)) availability[k] = r = check(o); return r; };
            var tried = new HashSet<string>(StringComparer.Ordinal);
            while (Tasks.Count < GlobalSlots)
            {
                var available = professions.Where(p => !tried.Contains(p)).ToList();
                if (available.Count == 0) break;
                var empty = available.Where(p => !Of(p).Any()).ToList();
                var pool = empty.Count > 0 ? empty : available;
                // The random value is clamped below 1 so the index stays in range; with three
                // professions, 0.5 picks index 1.
                string profession = pool[Math.Min(pool.Count - 1, (int)(Math.Max(0, Math.Min(0.999999999, random())) * pool.Count))];
                tried.Add(profession);
                string key = null;
                for (int i = 0; i < MaxSlots; i++)
                    if (!Tasks.ContainsKey(SlotKey(profession, i))) { key = SlotKey(profession, i); break; }
                // A profession with every slot key taken stays marked as tried and is skipped.
                if (key == null) continue;
                Active a = IssueSlot(key, stageOf(profession), boss, supportedOf(profession).ToList(), accessible, random);
                // After a success the profession may be tried again; the count guard is a second
                // bound on the loop.
                if (a != null) { issued.Add(a); tried.Remove(profession); if (issued.Count > GlobalSlots * 2) break; }
            }
            return issued;
        }
        /// <summary>
        /// Fills the empty slots of one profession up to its current slot count. Legacy task pairs
        /// are relaxed first. Returns only the tasks issued now, and nothing when every slot is
        /// already taken.
        /// </summary>
        public List<Active> Issue(string profession, int stage, int boss, IEnumerable<Objective> supported, Func<Objective, bool> accessible, Func<double> random)
        {
            CraftQuestComposer.Ensure();
            RelaxLegacyPairs();
            var issued = new List<Active>();
            // This return happens before the trim below, so surplus slots are only removed when
            // some slot is free.
            if (Enumerable.Range(0, SlotsOf(profession)).All(i => Tasks.ContainsKey(SlotKey(profession, i)))) return issued;
            var availability = new Dictionary<string, bool>(); var check = accessible;
            accessible = o => { var s = CraftTaskCatalog.All[o.Task]; var k = s.ComposerTemplate + ":" + s.TargetIndex; bool r; if (!availability.TryGetValue(k, out r)) availability[k] = r = check(o); return r; };
            var source = supported.ToList();
            // Drops tasks in slots above the current slot count without touching their follow
            // marks.
            for (int i = SlotsOf(profession); i < MaxSlots; i++) Tasks.Remove(SlotKey(profession, i));
            // Every slot draws from the same source list, so the family history updated by
            // Complete affects this pick but slots filled in this call do not update it.
            for (int i = 0; i < SlotsOf(profession); i++)
            {
                string key = SlotKey(profession, i); if (Tasks.ContainsKey(key)) continue;
                Active a = IssueSlot(key, stage, boss, source, accessible, random); if (a != null) issued.Add(a);
            }
            return issued;
        }

        /// <summary>
        /// Creates one task for key or returns the task already there. Conditions come from the
        /// stage and slot index; a key that is not one of the profession's slot keys gives index
        /// -1. Returns null when no objective passes the filters or no variant is picked.
        /// </summary>
        Active IssueSlot(string key, int stage, int boss, IEnumerable<Objective> supported, Func<Objective, bool> accessible, Func<double> random)
        {
            Active existing;
            if (Tasks.TryGetValue(key, out existing)) return existing;
            var profession = ProfessionOf(key);
            Queue<string> history; if (!recent.TryGetValue(profession, out history)) recent[profession] = history = new Queue<string>();

            CraftQuestComposer.Ensure();
            int slot = Array.IndexOf(Enumerable.Range(0, MaxSlots).Select(i => SlotKey(profession, i)).ToArray(), key);
            int conditions = CraftQuestComposer.ConditionsFor(stage, slot);
            // An objective must be issuable, match the condition count the composer wants for this
            // slot, belong to this profession, need no later boss, be accessible, and, if once per
            // stage, not be used by task or family in this stage.
            var options = supported.Where(o => !Removed.Contains(o.Task) && CraftProgressionCatalog.Quests.TryGetValue(o.Task, out var q)
                && CraftTaskCatalog.All.TryGetValue(o.Task, out var candidate) && CraftQuestComposer.CanIssue(candidate) && candidate.ConditionWeight > 0
                && candidate.ConditionCount == CraftQuestComposer.MaxConditions(candidate, conditions)
                && q.Profession == profession && q.Boss <= boss && accessible(o)
                && (!o.OncePerStage || (!once.Contains(o.Task + ":" + stage) && !once.Contains(q.Family + ":" + stage)))).ToList();
            if (options.Count == 0) return null;
            // Within each family only the variants the composer allows for this slot remain.
            options = options.GroupBy(o => CraftProgressionCatalog.Quests[o.Task].Family)
                .SelectMany(g => { var ids = new HashSet<string>(CraftQuestComposer.VariantsForSlot(g.Select(o => CraftTaskCatalog.All[o.Task]), conditions).Select(s => s.Id));
                    return g.Where(o => ids.Contains(o.Task)); }).ToList();
            if (options.Count == 0) return null;
            var families = options.GroupBy(o => CraftProgressionCatalog.Quests[o.Task].Family).ToList();
            var freshFamilies = families.Where(g => !history.Contains(g.Key)).ToList();
            // When every family is in the history, the oldest entries are dropped one at a time
            // until a family becomes fresh; an empty history makes all families fresh.
            while (freshFamilies.Count == 0 && history.Count > 0) { history.Dequeue(); freshFamilies = families.Where(g => !history.Contains(g.Key)).ToList(); }
            // Each family is weighted by the table weight of its first option.
            double total = freshFamilies.Sum(g => CraftProgressionCatalog.Quests[g.First().Task].Weight);
            // The last family is the fallback when rounding keeps pick from going negative.
            double pick = Math.Max(0, Math.Min(0.999999999, random())) * total; var group = freshFamilies.Last();
            // Weights 2, 1 and 1 with random 0.6 give pick 2.4; after the first family 0.4
            // remains, after the second -0.6, so the second family is chosen.
            foreach (var g in freshFamilies) { pick -= CraftProgressionCatalog.Quests[g.First().Task].Weight; if (pick < 0) { group = g; break; } }
            var familyOptions = group.ToArray();
            var selected = CraftQuestComposer.PickVariant(familyOptions.Select(o => CraftTaskCatalog.All[o.Task]), random);
            if (selected == null) return null;
            var chosen = familyOptions.First(o => o.Task == selected.Id);
            var table = CraftProgressionCatalog.Quests[chosen.Task];
            var a = new Active
            {
                Task = chosen.Task, Event = chosen.Event,
                Count = CraftQuestComposer.RoundQuota(chosen.Count * CountScale(stage) * CraftTaskCatalog.All[chosen.Task].Multiplier),
                Reward = Math.Max(1, (int)Math.Round(table.Reward
                    * 1.8 * Hardness(stage, profession))), Stage = stage, Serial = ++serial,
                OncePerStage = chosen.OncePerStage
            };

            Tasks[key] = a;
            // A pending follow transfer from Reroll lands on this new task.
            if (followNext > 0) { followNext--; Followed.Add(FollowKey(a)); }
            return a;
        }

        /// <summary>
        /// Moves unfinished tasks whose composed variant can no longer be issued onto an issuable
        /// one from the same template. The task id changes but count, event, reward and serial
        /// stay, so progress and follow marks are kept.
        /// </summary>
        void RelaxLegacyPairs()
        {
            foreach (var task in Tasks.Values)
            {
                CraftTaskSpec old;
                if (task.Finished || !CraftTaskCatalog.All.TryGetValue(task.Task, out old) || old.ComposerTemplate == null || CraftQuestComposer.CanIssue(old)) continue;
                // A composed key joins its conditions with '+'; each part is a candidate single
                // condition.
                var keys = (old.ConditionKey ?? "").Split('+');
                // Prefers a single-condition variant with the same target and one of the old
                // conditions, highest weight first then id; failing that any condition-free
                // variant of the template. When neither exists the task is left as it was.
                var replacement = CraftTaskCatalog.All.Values
                    .Where(s => s.ComposerTemplate == old.ComposerTemplate && s.TargetIndex == old.TargetIndex && s.ConditionCount == 1 && keys.Contains(s.ConditionKey) && s.ConditionWeight > 0)
                    .OrderByDescending(s => s.ConditionWeight).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault()
                    ?? CraftTaskCatalog.All.Values.FirstOrDefault(s => s.ComposerTemplate == old.ComposerTemplate && s.ConditionCount == 0);
                if (replacement != null) task.Task = replacement.Id;
            }
        }

        /// <summary>
        /// Adds progress for one event. The serial must match so an event raised for a task that
        /// was since rerolled or replaced is ignored. Progress is capped at the quota; with Count
        /// 5, Done 4 and amount 3, Done becomes 5. Returns 1 only when this call completes the
        /// task; otherwise a full task is left waiting.
        /// </summary>
        public int Record(string key, string eventName, int amount, long expectedSerial, bool canComplete, int day)
        {
            Active a;
            if (amount <= 0 || !Tasks.TryGetValue(key, out a) || a.Finished || a.Serial != expectedSerial || a.Event != eventName) return 0;
            a.Done += Math.Min(amount, a.Count - a.Done);
            if (a.Done < a.Count || !canComplete || DoneOn(day) >= DailyLimit) return 0;
            Complete(key, a, day); return 1;
        }

        /// <summary>
        /// Completes waiting tasks in dictionary order until the daily limit is reached and returns
        /// how many finished.
        /// </summary>
        public int CompleteWaiting(int day)
        {
            int completed = 0;
            foreach (var kv in Tasks.ToList())
            {
                if (DoneOn(day) >= DailyLimit) break;
                if (Waiting(kv.Value)) { Complete(kv.Key, kv.Value, day); completed++; }
            }
            return completed;
        }
        /// <summary>
        /// Marks a task finished, raises the profession's completion count, the daily count and the
        /// family history, and blocks the family for the rest of the stage when the task is once
        /// per stage.
        /// </summary>
        void Complete(string key, Active task, int day)
        {
            string profession = ProfessionOf(key);
            task.Finished = true; Completed[profession] = CompletedOf(profession) + 1; DoneToday = DoneOn(day) + 1; DoneDay = day; task.FinishedDay = day;
            Queue<string> h; if (!recent.TryGetValue(profession, out h)) recent[profession] = h = new Queue<string>();
            h.Enqueue(CraftProgressionCatalog.Quests[task.Task].Family); while (h.Count > 2) h.Dequeue();
            if (task.OncePerStage) once.Add(CraftProgressionCatalog.Quests[task.Task].Family + ":" + task.Stage);
        }
        public void ResetProgress(string key)
        {
            // Progress is reset but count, serial and finished state are kept.
            Active a; if (!Tasks.TryGetValue(key, out a)) return; a.Done = 0; a.Objects.Clear(); a.Kinds.Clear();
        }
        /// <summary>
        /// Percent-encoding keeps ';', '|' and ',' inside values from breaking the saved
        /// separators; null saves as an empty string.
        /// </summary>
        static string Escape(string s) { return Uri.EscapeDataString(s ?? ""); }
        /// <summary>
        /// Writes every field as a string; the marker keys tell Load which migrations this save has
        /// already passed.
        /// </summary>
        public void Save(IDictionary<string, string> data)
        {
            data["pt.craft.quests.v2.track"] = Track ? "1" : "0";
            data["pt.craft.quests.v2.followed"] = string.Join(";", Followed.OrderBy(x => x, StringComparer.Ordinal).Select(Escape));
            data["pt.craft.quests.v2.serial"] = serial.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each task is 13 '|' fields: key, task, event, count, done, reward, stage, serial,
            // once flag, objects, kinds, finished flag, finished day.
            data["pt.craft.quests.v2.active"] = string.Join(";", Tasks.Select(kv => string.Join("|",
                Escape(kv.Key), Escape(kv.Value.Task), Escape(kv.Value.Event), kv.Value.Count, kv.Value.Done, kv.Value.Reward, kv.Value.Stage, kv.Value.Serial,
                kv.Value.OncePerStage ? 1 : 0, string.Join(",", kv.Value.Objects.Select(Escape)), string.Join(",", kv.Value.Kinds.Select(Escape)),
                kv.Value.Finished ? 1 : 0, kv.Value.FinishedDay)));
            data["pt.craft.quests.v2.recent"] = string.Join(";", recent.Select(kv => Escape(kv.Key) + "|" + string.Join(",", kv.Value.Select(Escape))));
            data["pt.craft.quests.v2.once"] = string.Join(";", once.Select(Escape));
            data["pt.craft.quests.v2.reroll"] = RerollDay.ToString(System.Globalization.CultureInfo.InvariantCulture);
            data["pt.craft.quests.v2.reroll.count"] = RerollsToday.ToString(System.Globalization.CultureInfo.InvariantCulture);
            data["pt.craft.quests.v2.done.day"] = DoneDay.ToString(System.Globalization.CultureInfo.InvariantCulture);
            data["pt.craft.quests.v2.done.count"] = DoneToday.ToString(System.Globalization.CultureInfo.InvariantCulture);
            data["pt.craft.quests.v2.global-v1"] = "1";
            data["pt.craft.quests.v2.follow.next"] = followNext.ToString(System.Globalization.CultureInfo.InvariantCulture);
            data["pt.craft.quests.v2.volumeRevision"] = VolumeRevision.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // "R" gives a round-trip string, so Load compares against the exact stored scale.
            data["pt.craft.quests.v2.rewardScale"] = 1.8.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            data["pt.craft.quests.v2.composer-v1"] = "1";
            data["pt.craft.quests.v2.follow-v3"] = "1";
            data["pt.craft.quests.v2.cost-v2"] = "1";
            // Written only once the baseline ran, so RestoreOpeningBaseline stays a one-time step
            // across saves.
            if (OpeningBaselineKnown) data["pt.craft.quests.v2.opening-baseline-v3"] = "1";
            data["pt.craft.quests.v2.completed"] = string.Join(";", Completed.Select(kv => Escape(kv.Key) + "|" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Negative counts are stored as 0.
        /// </summary>
        public void SetCompleted(string profession, int n) { Completed[profession] = Math.Max(0, n); CompletedKnown = true; }
        /// <summary>
        /// Replaces all state from saved pairs. Fields missing from the save keep their reset
        /// defaults; entries that fail to unescape or validate are skipped one by one. After
        /// reading tasks it caps counts for older volume revisions, rescales rewards to the current
        /// scale, trims to the shared pool and relaxes legacy pairs.
        /// </summary>
        public void Load(IDictionary<string, string> data)
        {
            CraftQuestComposer.Ensure();
            string legacy;
            // A save without the composer marker keeps its raw task list under a backup key before
            // tasks are filtered.
            if (!data.ContainsKey("pt.craft.quests.v2.composer-v1") && data.TryGetValue("pt.craft.quests.v2.active", out legacy))
                data["pt.craft.quests.v2.legacy-active-backup"] = legacy;
            Tasks.Clear(); recent.Clear(); once.Clear(); Followed.Clear(); Completed.Clear(); serial = 0; RerollDay = -1; RerollsToday = 0; DoneDay = -1; DoneToday = 0;
            string d;
            if (data.TryGetValue("pt.craft.quests.v2.done.day", out d)) int.TryParse(d, out DoneDay);
            if (data.TryGetValue("pt.craft.quests.v2.done.count", out d)) int.TryParse(d, out DoneToday);
            followNext = 0; if (data.TryGetValue("pt.craft.quests.v2.follow.next", out d)) int.TryParse(d, out followNext);
            string s;
            CompletedKnown = data.TryGetValue("pt.craft.quests.v2.completed", out s);
            CostSchemeKnown = data.ContainsKey("pt.craft.quests.v2.cost-v2");
            OpeningBaselineKnown = data.ContainsKey("pt.craft.quests.v2.opening-baseline-v3");
            if (CompletedKnown) foreach (var part in s.Split(';')) { var f = part.Split('|'); if (f.Length==2) { try { if (int.TryParse(f[1],out var n)) Completed[Uri.UnescapeDataString(f[0])] = Math.Max(0,n); } catch (UriFormatException) {} } }
            if (data.TryGetValue("pt.craft.quests.v2.reroll", out d)) int.TryParse(d, out RerollDay);
            if (data.TryGetValue("pt.craft.quests.v2.reroll.count", out d)) int.TryParse(d, out RerollsToday);
            else RerollsToday = RerollDay >= 0 ? 1 : 0;
            // Follow marks are read only from saves with the follow-v3 marker; other follow
            // formats are dropped.
            if (data.ContainsKey("pt.craft.quests.v2.follow-v3") && data.TryGetValue("pt.craft.quests.v2.followed", out s)) foreach (var part in s.Split(';'))
            { try { if (part.Length > 0) Followed.Add(Uri.UnescapeDataString(part)); } catch (UriFormatException) {} }
            // Without a saved flag, tracking is on when anything is followed.
            Track = data.TryGetValue("pt.craft.quests.v2.track", out s) ? s == "1" : Followed.Count > 0;
            if (data.TryGetValue("pt.craft.quests.v2.serial", out s)) long.TryParse(s, out serial);
            if (data.TryGetValue("pt.craft.quests.v2.active", out s)) foreach (var part in s.Split(';'))
            { var f = part.Split('|');
                // Lengths 9, 11, 12 and 13 match earlier and current field layouts; other lengths
                // are skipped.
                if (f.Length == 9 || f.Length == 11 || f.Length == 12 || f.Length == 13)
                {
                    try
                    {
                        string key = Uri.UnescapeDataString(f[0]), profession = ProfessionOf(key), id = Uri.UnescapeDataString(f[1]);
                        CraftProgressionModel.Quest q;
                        // Tasks that are removed, unknown or filed under a different profession
                        // are dropped; for composed ids the whole raw list is backed up once
                        // first.
                        if (Removed.Contains(id) || !CraftProgressionCatalog.Quests.TryGetValue(id, out q) || q.Profession != profession)
                        {
                            if (id.StartsWith("composed:", StringComparison.Ordinal) && !data.ContainsKey("pt.craft.quests.v2.unsupported-active-backup"))
                                data["pt.craft.quests.v2.unsupported-active-backup"] = s;
                            continue;
                        }
                        int count, done, reward, stage; long taskSerial;
                        // Rejects rows with an unparsable or out-of-range number: count and reward
                        // above 0, done within 0..count, stage from 0, serial above 0.
                        if (!int.TryParse(f[3], out count) || count <= 0 || !int.TryParse(f[4], out done) || done < 0 || done > count ||
                            !int.TryParse(f[5], out reward) || reward <= 0 || !int.TryParse(f[6], out stage) || stage < 0 ||
                            !long.TryParse(f[7], out taskSerial) || taskSerial <= 0) continue;
                        // A task id outside the composed scheme is kept only if it is marked
                        // finished.
                        if (!id.StartsWith("composed:", StringComparison.Ordinal) && (f.Length < 12 || f[11] != "1")) continue;
                        Tasks[key] = new Active
                        {
                            Task = id, Event = Uri.UnescapeDataString(f[2]), Count = count, Done = done,
                            Reward = reward, Stage = stage, Serial = taskSerial, OncePerStage = f[8] == "1"
                        };
                        if (f.Length >= 12) Tasks[key].Finished = f[11] == "1";
                        int day; if (f.Length >= 13 && int.TryParse(f[12], out day)) Tasks[key].FinishedDay = day;
                        if (f.Length >= 11) { foreach (var o in f[9].Split(',')) if (o.Length > 0) Tasks[key].Objects.Add(Uri.UnescapeDataString(o));
                            foreach (var k in f[10].Split(',')) if (k.Length > 0) Tasks[key].Kinds.Add(Uri.UnescapeDataString(k)); }
                        // Keeps the serial counter above every loaded serial so new tasks cannot
                        // collide with them.
                        serial = Math.Max(serial, taskSerial);
                    }
                    catch (UriFormatException) { }
                }
            }
            int volumeRevision = 0; if (data.TryGetValue("pt.craft.quests.v2.volumeRevision", out s)) int.TryParse(s, out volumeRevision);
            if (volumeRevision < VolumeRevision) foreach (var task in Tasks.Values)
            { CraftTaskSpec spec; if (!task.Finished && CraftTaskCatalog.All.TryGetValue(task.Task, out spec)) {
                // The cap is the base count times stage scale, at least 1; base 4 at stage 2 gives
                // round(6.4) = 6, and done is lowered to match.
                int oldCount = Math.Max(1, (int)Math.Round(spec.Count * CountScale(task.Stage))); task.Count = Math.Min(task.Count, oldCount); task.Done = Math.Min(task.Done, task.Count); } }
            double savedScale = 1; if (data.TryGetValue("pt.craft.quests.v2.rewardScale", out s))
                double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out savedScale);
            // Missing scale counts as 1, so rewards are multiplied by 1.8; a saved 1.2 turns
            // reward 12 into 18. An unparsable value yields 0 and is skipped by the > 0 test.
            if (savedScale > 0 && Math.Abs(savedScale - 1.8) > .000001) foreach (var task in Tasks.Values) task.Reward = Math.Max(1, (int)Math.Round(task.Reward * 1.8 / savedScale));
            // Runs with no day, so only the ranking trim and follow pruning apply.
            KeepGlobal();
            if (data.TryGetValue("pt.craft.quests.v2.recent", out s)) foreach (var part in s.Split(';'))
            { var f = part.Split('|'); if (f.Length==2) { try { recent[Uri.UnescapeDataString(f[0])] = new Queue<string>(f[1].Split(',').Select(Uri.UnescapeDataString).Reverse().Take(2).Reverse()); } catch (UriFormatException) {} } }
            // Splits at the last ':' because task ids may contain colons, and adds a family entry
            // for each saved "task:stage", matching what Complete now writes.
            if (data.TryGetValue("pt.craft.quests.v2.once", out s)) foreach (var part in s.Split(';')) { try { if (part.Length>0) { string id = Uri.UnescapeDataString(part); once.Add(id); int i=id.LastIndexOf(':'); CraftProgressionModel.Quest q; if (i>0 && CraftProgressionCatalog.Quests.TryGetValue(id.Substring(0,i),out q)) once.Add(q.Family + id.Substring(i)); } } catch (UriFormatException) {} }
            // Runs after tasks are loaded so restored legacy pairs are moved to issuable variants.
            RelaxLegacyPairs();
        }

    }
}
