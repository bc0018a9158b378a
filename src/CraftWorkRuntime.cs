/*
 * Turns finished in-game actions into quest progress and profession experience, and keeps the
 * global quest journal stocked. Receive is the entry point: it drops duplicate or out-of-range
 * actions, credits matching active tasks through the spec and eligibility checks, awards
 * rate-scaled XP and pays waiting rewards. IssueAll settles rewards, clears tasks when the point
 * limit is full and tops the journal up to two tasks, throttled by a static signature cache.
 * Reroll and Reset change single tasks, and nearly every path ends with CraftProgress.Save. The
 * static Why flag and whyNot string are shared by the logging helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    // Когда включён Why, в журнал пишется, почему событие не засчиталось заданию.
    public static class CraftWorkRuntime
    {
        // Имя босса этапа - по названию из игры с переводом на текущий язык.
        static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking" };
        /// <summary>
        /// Has one entry fewer than BossKeys, so BossFor returns an empty string for the last stage
        /// as well as for stage 0, negative stages or when Localization is not ready.
        /// </summary>
        static readonly string[] BossNames = { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };
        public static bool Why;
        public static string BossFor(int stage)
            => stage < 1 || stage > BossNames.Length || Localization.instance == null ? "" : Localization.instance.Localize(BossNames[stage - 1]);
        // Этап игры - номер последнего побеждённого босса по порядку таблицы.
        public static int BossStage
        {
            // The stage is the highest table index whose key counts as slain, not a count of
            // kills: if only the first and third keys are slain, the result is 3.
            get
            {
                int stage = 0;
                // Без мира (меню персонажей) этап остаётся 0.
                if (ZoneSystem.instance != null)
                {
                    for (int i = 0; i < BossKeys.Length; i++)
                        if (Dungeons.BossSlain(Player.m_localPlayer, BossKeys[i])) stage = i + 1;
                }
                return stage;
            }
        }
        /// <summary>
        /// Throttle cache for IssueAll. Only the key "all" is used here, and it holds the last idle
        /// signature and the real time it was recorded.
        /// </summary>
        static readonly Dictionary<string, (string, double)> idle = new Dictionary<string, (string, double)>();

        // Приводит имя префаба к общему виду сырья (руда, порода дерева, ягода, рыба).
        public static string Normalize(string prefab)
        {
            // The checks run in order and the first substring hit wins, so "copper" and "silver"
            // are tested before the generic metal names. Examples: "FirTree_small" gives "fir",
            // "IronScrap" gives "iron". A name that matches nothing is returned lowercased, and
            // null becomes an empty string.
            string name = (prefab ?? "").ToLowerInvariant();
            if (name.Contains("copper")) return "copper";
            if (name.Contains("silver")) return "silver";
            if (name.Contains("muddy") || name.Contains("iron")) return "iron";
            if (name.StartsWith("tin")) return "tin";
            if (name.Contains("obsidian")) return "obsidian";
            if (name.Contains("blackmarble")) return "blackmarble";
            if (name.Contains("flametal")) return "flametal";
            if (name.Contains("blackmetal")) return "blackmetal";
            if (name.Contains("bronze")) return "bronze";
            if (name.Contains("oak")) return "oak";
            if (name == "fir" || name.StartsWith("firtree") || name.StartsWith("fir_")) return "fir";
            // "yggdrasilwood" is excluded here, so it falls through and comes back unchanged.
            if (name.Contains("yggdrasil") && name != "yggdrasilwood") return "yggdrasil";
            if (name.StartsWith("yggashoot")) return "yggdrasil";
            if (name.Contains("ashlandtree") || name.Contains("ashlandstree")) return "ash";
            if (name.Contains("beech")) return "beech";
            if (name.Contains("pine")) return "pine";
            if (name.Contains("birch")) return "birch";
            if (name.Contains("swamptree")) return "ancient";
            if (name.Contains("raspberry")) return "raspberry";
            if (name.Contains("blueberr")) return "blueberry";
            if (name.Contains("cloudberr")) return "cloudberry";
            if (name.Contains("mushroomyellow")) return "yellow-mushroom";
            if (name == "mushroom") return "mushroom";
            if (name.Contains("thistle")) return "thistle";
            if (name.Contains("carrot")) return "carrot";
            if (name.Contains("turnip")) return "turnip";
            if (name.Contains("onion")) return "onion";
            if (name == "fish1") return "perch";
            if (name == "fish2") return "pike";
            if (name == "fish5") return "trollfish";
            if (name.Contains("surtlingcore")) return "surtling-core";
            if (name.Contains("freezegland")) return "freeze-gland";
            return name;
        }
        // Общий XP-замысел действия (тот же, что в журнале заданий).
        public static double ActionXP(CraftWork e)
            => CraftActionModel.Xp(e);

        // Можно ли задание взять: игрок должен иметь всё, что для него нужно.
        public static bool Accessible(CraftTaskSpec s, Player p)
        {
            // Composed tasks skip the station and portal checks below.
            if (s.ComposerTemplate != null)
                return CraftQuestComposer.Accessible(s, p);   // составное задание проверяет составитель
            // Нет локального игрока или базы рецептов - нечего проверять.
            if (p == null || ObjectDB.instance == null) return false;
            if (s.Station > 0)
            {
                // Нужное число известных рецептов на станции этого уровня
                // (для улучшений - по уровню станции для улучшения рецепта).
                int ready = 0;
                foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                {
                    // Only recipes the player already knows are counted, matched by the item's
                    // shared name.
                    if (recipe?.m_item == null || !p.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) continue;
                    bool improves = s.Action.StartsWith("upgrade-");
                    // For upgrades the range covers quality levels 2 through maxQuality. With
                    // maxQuality 4 it checks 2, 3 and 4. An item with maxQuality 1 gives an empty
                    // range and never matches.
                    bool match = improves
                        ? Enumerable.Range(2, Math.Max(0, recipe.m_item.m_itemData.m_shared.m_maxQuality - 1))
                            .Any(q => recipe.GetRequiredStationLevel(q) == s.Station)
                        : Math.Max(1, recipe.m_minStationLevel) == s.Station;
                    // The counter only grows when both the station and the profession match, and
                    // the loop stops as soon as spec.Kinds recipes are found. With Kinds 3, the
                    // third match breaks out.
                    if (match && Professions(recipe).Contains(s.Profession) && ++ready >= s.Kinds) break;
                }
                if (ready < s.Kinds) return false;
            }
            // Перевозка через портал - только когда металлы для портала уже известны.
            if (s.Action == "portal-cargo" && (Progress.Current?.Craft.Work.Get("portal-metals-known") ?? 0d) <= 0d
                    && !(Progress.Current?.Stats.Has(Stat.PortalMetal) ?? false)) return false;
            return true;
        }

        // Профессии рецепта.
        public static IEnumerable<string> Professions(Recipe r)
        {
            // A recipe without an item belongs to no profession.
            if (r?.m_item?.m_itemData == null) return Array.Empty<string>();
            ItemDrop.ItemData.SharedData s = r.m_item.m_itemData.m_shared;
            string prefab = Utils.GetPrefabName(r.m_item.gameObject);
            // Напитки и масла - пивоварение, еда - готовка.
            if (prefab.StartsWith("MeadBase") || prefab == "BarleyWineBase" || prefab.StartsWith("PT_Oil"))
                return new[] { "brewer" };
            // Food comes after the brewing names, so a mead base with food value still counts as
            // brewer.
            if (s.m_food > 0f) return new[] { "cook" };
            IEnumerable<string> stationNeeds = CraftEquipmentRules.Names(CraftEquipment.Of(r));
            // The rune carver table adds "runecarver" unless the equipment rules already list it,
            // so it never appears twice.
            if (RuneCarverTable.Is(r.m_craftingStation) && !stationNeeds.Contains("runecarver"))
                stationNeeds = stationNeeds.Concat(new[] { "runecarver" });
            return stationNeeds;
        }

        // Явная команда (кнопка) выдаёт задания по всем профессиям, как и автоматика.
        public static void IssueNow(CraftProgress cp, string profession)
        {
            // Clearing the throttle entry makes the button issue even if nothing changed in the
            // last 30 seconds. The profession argument is not used, and neither is Issue's.
            idle.Remove("all");
            IssueAll(cp);
        }
        public static void Issue(CraftProgress cp, string profession)
            => IssueAll(cp);

        // Известные профессии с ненулевой ставкой опыта.
        static List<string> Professions()
            => CraftProgressionCatalog.Areas.Values.Where(a => !a.Reserved).Select(a => a.Profession)
                .Distinct().Where(p => CraftProfessionRates.Of(p) > 0d).OrderBy(p => p, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Tasks are picked by the player's level in the profession.
        /// </summary>
        static int StageOf(CraftProgress cp, string profession) => cp.ProfessionLevel(profession);

        /// <summary>
        /// Lists the objectives of every catalog task of the given profession, which is how the
        /// journal learns what each profession supports.
        /// </summary>
        static IEnumerable<CraftQuestJournal.Objective> SupportedOf(string profession)
            => CraftTaskCatalog.All.Values.Where(s => s.Profession == profession).Select(s => s.Objective);
        /// <summary>
        /// Order matters: waiting rewards are paid before the point-limit check, so the final
        /// payment can fill the limit and trigger the stop below on the same call.
        /// </summary>
        public static void IssueAll(CraftProgress cp)
        {
            if (cp == null || !cp.Balanced) return;
            if (EnvMan.instance != null)
            {   // Выплачиваются все ждущие награды задания сразу.
                int done = cp.Quests.CompleteWaiting(EnvMan.instance.GetDay());
                if (done > 0) Paid(cp, done);
            }
            if (cp.QuestPointsFull)
            {   // Лимит очков набран: занятые задания снимаются.
                // Saves only when there was something to stop, so repeated calls at the limit do
                // not write again.
                if (cp.Quests.Tasks.Count > 0 || cp.Quests.Followed.Count > 0)
                {
                    cp.Quests.StopAll();
                    cp.Save();
                }
                return;
            }
            if (cp.Quests.KeepGlobal(EnvMan.instance != null ? EnvMan.instance.GetDay() : -1))
                cp.Save();
            // Two tasks is the journal's full size here, and a full journal also clears the
            // throttle.
            if (cp.Quests.Tasks.Count >= 2) { idle.Remove("all"); return; }
            // Если с прошлой попытки ничего не изменилось, повторная выдача
            // пропускается на 30 секунд.
            string signature = cp.Quests.Tasks.Count + ":" + BossStage + ":" + cp.Opened.Count;
            double now = Time.realtimeSinceStartup;
            if (idle.TryGetValue("all", out (string S, double T) prior)
                && prior.S == signature && now - prior.T < 30) return;
            CraftQuestComposer.Ensure();
            // The random source and accessibility check are passed in, so the journal never reads
            // the player directly. Accessible looks up the catalog entry with the indexer, which
            // assumes every offered objective's task is in the catalog.
            List<CraftQuestJournal.Active> issued = cp.Quests.IssueGlobal(
                profession => StageOf(cp, profession), BossStage, SupportedOf, Professions(),
                o => Accessible(CraftTaskCatalog.All[o.Task], Player.m_localPlayer),
                () => UnityEngine.Random.value);
            foreach (CraftQuestJournal.Active k in issued) CraftQuestEvents.Started(k);
            // The throttle is only armed while the journal is still short of two tasks.
            if (cp.Quests.Tasks.Count < 2) idle["all"] = (cp.Quests.Tasks.Count + ":" + BossStage + ":" + cp.Opened.Count, now);
            else idle.Remove("all");
            if (issued.Count > 0) cp.Save();
        }

        /// <summary>
        /// The notification shows the day's completed count against a fixed daily limit of 2.
        /// </summary>
        static void Paid(CraftProgress cp, int n)
        {
            cp.AddQuestPoints(n);
            if (Player.m_localPlayer != null && EnvMan.instance != null)
                RewardNotification.Show(Player.m_localPlayer,
                    string.Format(L.Id("ui.craft.quest-point", "Task completed: +{0} craft point ({1}/{2} today)"), n, cp.Quests.DoneOn(EnvMan.instance.GetDay()), 2),
                    RewardKind.Level);
        }

        // Перевыбор задания за глаза: первый за день бесплатный,
        // дальше 1, 2, 4 … глаза.
        public static int RerollPrice(CraftProgress cp)
        {
            // Without a world clock rerolls are free.
            if (cp == null || EnvMan.instance == null) return 0;
            int rerolls = cp.Quests.RerollsOn(EnvMan.instance.GetDay());
            // Price doubles per earlier reroll that day: with 0 rerolls the price is 0, then 1, 2,
            // 4 and so on. The shift is capped at 20, so the price never passes 1<<20 and cannot
            // overflow.
            return rerolls > 0 ? 1 << Math.Min(rerolls - 1, 20) : 0;
        }

        /// <summary>
        /// Counts the eye items in the local player's inventory, or 0 without a player or
        /// inventory.
        /// </summary>
        public static int EyesHeld()
            => Player.m_localPlayer?.GetInventory()?.CountItems(Progress.EyeName(), -1, true) ?? 0;

        public static bool CanAffordReroll(CraftProgress cp)
        {
            int price = RerollPrice(cp);
            // A free reroll needs no eyes.
            return price <= 0 || EyesHeld() >= price;
        }

        public static RerollResult Reroll(CraftProgress cp, string key)
        {
            if (cp == null || !cp.Balanced || EnvMan.instance == null) return RerollResult.NoTask;
            // The price is read before the journal records the reroll, so the amount charged is
            // the amount CanAffordReroll just checked.
            int price = RerollPrice(cp);
            if (!CanAffordReroll(cp)) return RerollResult.Poor;
            int day = EnvMan.instance.GetDay();
            CraftQuestJournal.Active task = cp.Quests.Reroll(key, day,
                profession => StageOf(cp, profession), BossStage, SupportedOf, Professions(),
                o => Accessible(CraftTaskCatalog.All[o.Task], Player.m_localPlayer),
                () => UnityEngine.Random.value);
            if (task == null) return RerollResult.NoTask;
            // Eyes are removed only after a replacement task was produced, so a failed reroll
            // costs nothing.
            if (price > 0) Player.m_localPlayer?.GetInventory()?.RemoveItem(Progress.EyeName(), price, -1, true);
            CraftQuestEvents.Started(task);
            cp.Save();
            return RerollResult.Done;
        }

        /// <summary>
        /// Writes one diagnostic line with the spec id, action, subject, amount and reason. Group,
        /// position and time facts are left out, since they change with every event.
        /// </summary>
        static void Explain(CraftWork e, CraftQuestJournal.Active task,
            CraftTaskSpec spec, string why)
            => Plugin.Log?.LogInfo("[" + "\u0417" + "а" + "д" + "а" + "н" + "и" + "е" + "] " + spec.Id + " <- " + e.Action + " «" + e.Subject
                + "» x" + e.Amount + ": " + why
                + " | факты: " + string.Join(",", e.Facts.Where(f => !f.StartsWith("group:")
                    && !f.StartsWith("at:") && !f.StartsWith("time:"))));

        static string MissOf(CraftWork e, CraftTaskSpec spec)
        {
            // A spec subject may list several alternatives separated by '|'. Any one must equal
            // the event subject.
            if (spec.Subject.Length > 0 && !spec.Subject.Split('|').Contains(e.Subject))
                return "не та цель (нужно " + spec.Subject + ")";
            if (spec.Station != 0 && spec.Station != e.Station) return "не та станция";
            // Lists every spec fact the event lacks, not only the first.
            string[] missing = spec.Facts.Where(f => !e.Facts.Contains(f)).ToArray();
            if (missing.Length > 0) return "не выполнено условие: " + string.Join(", ", missing);
            CraftQuestComposer.Template t = CraftQuestComposer.TemplateOf(spec);
            if (t != null && spec.TargetIndex >= 0 && spec.TargetIndex < t.Targets.Length)
                return "цель задания " + string.Join("/", t.Targets[spec.TargetIndex].Aliases)
                    + " (этап босса " + t.Targets[spec.TargetIndex].Boss + ", сейчас " + BossStage + ") не совпала";
            // Fallback reason when none of the simple checks explains why Matches returned false.
            return "не подошло по составителю заданий";
        }

        // Начало цели этого задания (фиксируется один раз), один источник.
        public static double StartOf(CraftQuestJournal.Active task)
        {
            // The start is kept in the shared work state under "q:<serial>:start".
            CraftWorkState wk = Progress.Current.Craft.Work;
            string key = "q:" + task.Serial + ":start";
            double start = wk.Get(key);
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            // Начало из будущего (часы мира переместили назад) сдвигается
            // на текущее время, иначе задание навсегда зависало.
            if (now > 0 && start > now + 5) { wk.Set(key, now); start = now; }
            return start;
        }

        /// <summary>
        /// Reason for the last Eligible rejection, set on each call and read immediately after by
        /// Receive for logging.
        /// </summary>
        static string whyNot = "";
        static bool Eligible(CraftWork e, CraftQuestJournal.Active task)
        {
            whyNot = "";
            // An event tagged for a specific quest serial only counts for that task.
            if (e.Facts.Any(f => f.StartsWith("quest-serial:") && f != "quest-serial:" + task.Serial))
            { whyNot = "событие другого задания"; return false; }
            string at = e.Facts.FirstOrDefault(f => f.StartsWith("time:"));
            // "time:" is 5 characters, so the rest of the fact is the event time in
            // invariant-culture number format. An unparsable time is not rejected.
            if (at != null && double.TryParse(at.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double t) && t < StartOf(task))
            { whyNot = "событие раньше начала задания (" + t.ToString("0") + " < " + StartOf(task).ToString("0") + ")"; return false; }
            if (e.Action == "new-light-fuel" || e.Action == "place-building")
            {   // Постройка засчитывается, только если поставлена не раньше
                // секунды начала задания.
                string placed = e.Facts.FirstOrDefault(f => f.StartsWith("placed:"));
                // "placed:" is 7 characters. The start is floored, so with start 100.7 a building
                // placed at 100.2 still counts. A missing or unparsable mark is rejected.
                if (placed == null || !double.TryParse(placed.Substring(7), NumberStyles.Float, CultureInfo.InvariantCulture, out double when)
                    || when < Math.Floor(StartOf(task)))
                { whyNot = "постройка поставлена до начала задания или без отметки"; return false; }
            }
            // Разные действия одной группы подходят одному заданию один раз.
            string group = e.Facts.FirstOrDefault(f => f.StartsWith("group:"));
            if (group != null)
            {
                CraftWorkState wk = Progress.Current.Craft.Work;
                string key = "q:" + task.Serial + ":group";
                // Only the most recent group per task is kept, so the same group is refused twice
                // in a row. The group is recorded here, before Receive's uniqueness check, even if
                // that check later rejects the event.
                if (wk.Text(key) == group) { whyNot = "это же действие уже засчитано заданию"; return false; }
                wk.Text(key, group);
            }
            return true;
        }

        // Принимает выполненное действие: засчитывает его заданиям и начисляет опыт профессии.
        public static bool Receive(CraftWork e)
        {
            CraftProgress cp = Progress.Current?.Craft;
            // Events with a zero, negative or over-10000 amount are refused with false. Duplicates
            // below return true so the sender treats them as handled.
            if (cp == null || !cp.Balanced || e.Amount <= 0 || e.Amount > 10000) return false;
            if (e.Token.Length > 0)
            {
                // Повторно присланное действие с тем же знаком не засчитывается.
                int sep = e.Token.LastIndexOf(':');
                // Tokens of the form "work:<source>:<n>" use a per-source high-water mark. For
                // "work:mill:17" the key is "source-receipt:work:mill" and any number up to the
                // stored one is dropped. sep > 5 requires a source between "work:" and the last
                // colon. Any other token is accepted once.
                if (e.Token.StartsWith("work:") && sep > 5 && long.TryParse(e.Token.Substring(sep + 1), out long n))
                {   // Для источника хранится последний принятый номер.
                    string key = "source-receipt:" + e.Token.Substring(0, sep);
                    if (cp.Work.Get(key) >= n) return true;
                    cp.Work.Set(key, n);
                }
                else if (!cp.Work.Once("receipt:" + e.Token)) return true;
            }
            // Постройка корабля засчитывается один раз на уровень корабела.
            if (e.Action == "ship-built" && !cp.Work.Once("ship:" + cp.ProfessionLevel("shipwright")))
                return true;
            // "reset:teleport" passes "teleport" to Reset. Reset events earn no XP and credit no
            // task.
            if (e.Action.StartsWith("reset:")) { Reset(e.Action.Substring(6)); return true; }
            // Adds facts about the local player at the event's position before spec matching reads
            // them.
            CraftWorkCredit.ActorFacts(e, Player.m_localPlayer, CraftWorkCredit.At(e));
            // Issuing first gives a newly drawn task the chance to count this same event.
            Issue(cp, e.Profession);
            int paid = 0;
            bool onItsWay = false;   // задание стало ждать выплаты в этом шаге
            // The journal is copied with ToList because Record can replace or remove entries
            // during the loop.
            foreach (KeyValuePair<string, CraftQuestJournal.Active> entry in cp.Quests.Of(e.Profession).ToList())
            {   // Снимок, не live-объект: запись может исчезнуть/замениться обходом.
                CraftQuestJournal.Active task = entry.Value;
                if (task.Finished || !CraftTaskCatalog.All.TryGetValue(task.Task, out CraftTaskSpec spec)) continue;
                // Non-matching specs are only logged when the action is the same, which keeps the
                // log to near misses.
                if (!spec.Matches(e)) { if (Why && spec.Action == e.Action) Explain(e, task, spec, MissOf(e, spec)); continue; }
                if (!Eligible(e, task)) { if (Why) Explain(e, task, spec, whyNot); continue; }
                // Уникальное задание засчитывает каждый объект один раз.
                if (spec.Unique && (e.Object.Length == 0 || !task.Objects.Add(e.Object)))
                { if (Why) Explain(e, task, spec, "этот объект уже засчитан"); continue; }
                if (e.Action == "new-light-fuel" || e.Action == "place-building")
                {
                    // Marks the placed piece as used by a quest in the shared work state.
                    if (e.Object.Length > 0) cp.Work.Set("quest-piece:" + e.Object, 1);
                }
                if (e.Subject.Length > 0) task.Kinds.Add(e.Subject);   // разнообразие - вид предмета
                int beforeDone = task.Done;
                bool wasWaiting = CraftQuestJournal.Waiting(task);
                // The kinds flag is true once enough distinct subjects were seen, or always when
                // the spec needs just one kind. The return value is the number of rewards paid by
                // this record.
                paid += cp.Quests.Record(entry.Key, e.Action, e.Amount, task.Serial,
                    task.Kinds.Count >= spec.Kinds || spec.Kinds == 1,
                    EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);
                if (!wasWaiting && CraftQuestJournal.Waiting(task)) onItsWay = true;   // только в этом шаге стало готово
                if (Why) Explain(e, task, spec, task.Done > beforeDone || task.Finished
                    ? "засчитано: " + task.Done + "/" + task.Count : "журнал не принял (событие задания: " + task.Event + ")");
            }
            // Рубка и добыча учитываются для инструмента в руках.
            if (e.Action == "fell" || e.Action == "mine")
                if (Player.m_localPlayer != null)
                    CraftWorkAdditional.ToolAction(Player.m_localPlayer);
            double xp = ActionXP(e);
            double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            // These overrides replace the model XP for rate-limited actions, with the per-hour
            // caps counted in world seconds.
            if (e.Action == "honey") xp = 0.5 * cp.Work.Limited("honey", t, 3600d, e.Amount, 100d, 0.2);   // 0,5 XP/ед, до 100 в час
            if (e.Action == "smelt") xp = 2D * cp.Work.Limited("smelt", t, 3600d, e.Amount, 60d, 0.2);   // 2,0 XP/ед, до 60 в час
            if (e.Action == "thread") xp = 1.5 * cp.Work.Limited("thread", t, 3600d, e.Amount, 60d, 0.2);   // 1,5 XP/ед, до 60 в час
            // A fed animal records t+1800, and feeding it again before then earns 0 XP. Without an
            // object id feeding never pays.
            if (e.Action == "feed") { if (e.Object.Length == 0 || cp.Work.Get("fed:" + e.Object) > t) xp = 0; else { cp.Work.Set("fed:" + e.Object, t + 1800); xp = 2 * cp.Work.Limited("feeds", t, 3600, 1, 20, 0); } }   // одного зверя не чаще раза в 0,5 ч
            if (e.Action == "walk" && e.Facts.Contains("repeat")) xp *= 0.1;   // повтор по одним метрам
            // The rate-scaled XP and the raw XP are both passed on.
            cp.AwardProfession(e.Profession, xp * CraftProfessionRates.Of(e.Profession), 0, xp);
            // Issued again because the award can raise the profession level and change what the
            // journal offers.
            Issue(cp, e.Profession);
            // Готовка на своём огне далеко от места, отмеченного заданием.
            if (e.Action == "cook" && e.Facts.Contains("own-fire") && CraftQuestEvents.Current("cook", "remote-own-fire", out var remoteP, out _)
                && remoteP.Event == "remote-own-fire" && Eligible(e, remoteP))
            {
                // The position fact has the form "at:x:y:z", and all three parts must parse in
                // invariant culture.
                string[] at = e.Facts.FirstOrDefault(f => f.StartsWith("at:"))?.Split(':');
                if (at != null && at.Length == 4
                    && float.TryParse(at[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fx)
                    && float.TryParse(at[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float fy)
                    && float.TryParse(at[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float fz))
                {
                    string p = "q:" + remoteP.Serial + ":";
                    // The marked spot is stored as three work values, "q:<serial>:x", "y" and "z".
                    // Missing values read as 0.
                    Vector3 lit = new Vector3((float)cp.Work.Get(p + "x"), (float)cp.Work.Get(p + "y"), (float)cp.Work.Get(p + "z"));
                    // At 500 or more units from the mark, a synthetic "remote-own-fire" cook event
                    // is fed back through Receive with the same amount.
                    if (Vector3.Distance(new Vector3(fx, fy, fz), lit) >= 500f)
                        Receive(new CraftWork("cook", "remote-own-fire", "", e.Amount));
                }
            }
            cp.Save();
            // When rewards were paid, IssueAll runs to refill the freed slots and settle limits.
            // The capped notice only shows when a task became ready in this call without being
            // paid.
            if (paid > 0) { Paid(cp, paid); IssueAll(cp); }
            // Задание выполнено, но дневной лимит выплат исчерпан.
            else if (onItsWay && Player.m_localPlayer != null)
                RewardNotification.Show(Player.m_localPlayer,
                    string.Format(L.Id("ui.craft.quest-capped", "Task done - today's limit of {0} tasks is reached, it counts tomorrow"), 2),
                    RewardKind.Level);
            // Reports the event as accepted even when no task matched.
            return true;
        }

        // Сбрасывает прогресс заданий, которые обнуляются по этой причине.
        public static void Reset(string cause)
        {
            CraftProgress cp = Progress.Current?.Craft;
            if (cp == null || !cp.Balanced) return;
            // The event tracker is reset before the journal, for the same cause.
            CraftQuestEvents.Reset(cause);
            foreach (KeyValuePair<string, CraftQuestJournal.Active> entry in cp.Quests.Tasks.ToArray())
                if (CraftTaskCatalog.All.TryGetValue(entry.Value.Task, out CraftTaskSpec spec)
                    && (spec.Reset.Contains(cause) || ((cause == "new-bed" || cause == "teleport") && spec.Action == "bed-return")))
                    cp.Quests.ResetProgress(entry.Key);
            cp.Save();
        }

        /// <summary>
        /// Outcome of Reroll: Done after a replacement was issued, NoTask when nothing could be
        /// rerolled or no replacement came back, Poor when the player holds too few eyes.
        /// </summary>
        public enum RerollResult
        {
            Done = 0,
            NoTask = 1,
            Poor = 2,
        }
    }
}
