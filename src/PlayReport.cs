/*
 * Builds a hand-written JSON usage report about the local player's build: allocated tree nodes,
 * attributes and body stats, combat breakdowns, crafting progress, ascension class, subclasses and
 * world state. Compose is the entry point; it returns null unless collection is on and a local
 * player with allocated progress exists, then Payload writes the top-level fields and calls
 * Extras, which in turn calls Asc. Screen-open counts gathered by Opened live in static counters
 * shared between reports and are zeroed once a payload writes them. Strings pass through Json and
 * floats through Num, and integers are formatted with the invariant culture, so the result reads
 * the same on any locale. Delivered is a separate hook that hands off to CombatMeter.Confirm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PassiveTree;

/// Рассказывает **сборке**, чем игроки пользуются.
///
/// Отчёт о том, во что игра сыграла: какие развилки выбраны, какие атрибуты,
/// чем и по кому наносится урон, как идут профессии и подклассы.
///
/// `who` — отпечаток идентификатора игрока (`Link.Fingerprint`).
public static class PlayReport
{
    /// <summary>
    /// Read-only mirror of Link.Collecting, so callers can check whether reporting is on without
    /// touching Link.
    /// </summary>
    public static bool Counting => Link.Collecting;

    /// Сколько раз каждый экран открывали с прошлого отчёта (`discord.<где>`).
    private static int alert, settings, bugs, invite, menu;

    /// <summary>
    /// A null where is counted as "settings", and so is any value other than alert, bugs, invite or
    /// menu.
    /// </summary>
    public static void Opened(string where)
    {
        // The Link counter is bumped even when collection is off; only the local per-report
        // tallies below depend on Link.Collecting.
        Link.Count("discord." + (where ?? "settings"), 1L);
        if (!Link.Collecting) return;
        if (where == "alert") alert++;
        else if (where == "bugs") bugs++;
        else if (where == "invite") invite++;
        else if (where == "menu") menu++;
        else settings++;
    }

    /// `forSeconds` — за сколько секунд накоплено то, что в отчёте; `0` —
    /// не знаем, тогда ничего не пишем.
    /// `null`, если сбор выключен либо нет игрока или прогресса.
    public static string Compose(double forSeconds)
    {
        // Null means there is nothing to send, either because collection is off or, below, because
        // no local player or allocation set exists yet.
        if (!Link.Collecting) return null;
        var p = Player.m_localPlayer;
        var pr = Progress.Current;
        // Payload can also return null, when more than 4000 nodes are allocated.
        if (p == null || pr == null || pr.Allocated == null) return null;
        return Payload(p, pr, forSeconds);
    }

    public static void Delivered() => CombatMeter.Confirm();

    /// <summary>
    /// Fields are appended in a fixed order with the nodes array last, and every opened brace is
    /// closed before return; any field added must keep a leading comma because "who" is the only
    /// one written without one.
    /// </summary>
    private static string Payload(Player p, Progress pr, double forSeconds)
    {
        var ids = new List<string>(pr.Allocated);
        // Ordinal sorting makes the same allocation produce the same array order on every machine
        // and culture.
        ids.Sort(System.StringComparer.Ordinal);   // стабильный порядок выбора
        // This early exit happens before the screen counters are written, so in that case they
        // keep accumulating for the next report.
        if (ids.Count > 4000) return null;

        var sb = new StringBuilder();
        sb.Append('{');
        // Only the fingerprint from Link.Fingerprint is sent, never the raw player id.
        sb.Append("\"who\":\"").Append(Link.Fingerprint(p.GetPlayerID())).Append('"');
        sb.Append(",\"mod\":\"").Append("6.0.15").Append('"');
        sb.Append(",\"tree\":\"").Append(Json("poe2-clean-v1-review-v93-drop-dead-nodes+clusters-v161+stagger-rule-v161+no-stunchance-v162+runeshield-v163+crit-inc-v164+resource-budget-v165+weapon-mixing-v166+ground-effects-20261022+panel-20261023-185402+unbroken-footing-533-evasion-534-20261026")).Append('"');

        // The three balance strings sit in one nested "bal" object and are each escaped, since
        // they come from outside this class.
        sb.Append(",\"bal\":{\"tree\":\"").Append(Json(TreeRemote.Balance)).Append("\",\"vals\":\"").Append(Json(TreeValues.Balance)).Append("\",\"cfg\":\"").Append(Json(WebConfig.Balance)).Append("\"}");
        sb.Append(",\"level\":").Append(pr.Level.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"spent\":").Append(pr.SpentPoints.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"points\":").Append(pr.TotalPoints.ToString(CultureInfo.InvariantCulture));

        // Сколько стартов **открыто** и сколько из них реально работает.
        int working = 0;
        // "work" counts gates from Tree.Gates that GateAllowed accepts, which can differ from
        // "open" (GatesTaken) and from "max" (GatesWorking).
        foreach (var s in Tree.Gates) if (pr.GateAllowed(s)) working++;
        sb.Append(",\"starts\":{\"open\":").Append(pr.GatesTaken.ToString(CultureInfo.InvariantCulture))
          .Append(",\"work\":").Append(working.ToString(CultureInfo.InvariantCulture))
          .Append(",\"max\":").Append(pr.GatesWorking.ToString(CultureInfo.InvariantCulture)).Append('}');

        // `for` — длина того отрезка, за который накоплены числа.
        if (forSeconds > 0) sb.Append(",\"for\":").Append(Math.Round(forSeconds).ToString(CultureInfo.InvariantCulture));

        // Marks reports coming from a dev build so they can be told apart from normal play.
        if (WebConfig.Dev) sb.Append(",\"dev\":1");         // dev-сборка

        // Сколько кликов на каждый экран **с прошлого отчёта** (`discord.*`).
        if (alert + settings + bugs + invite + menu > 0)
        {
            // The block is written only when at least one screen was opened, e.g. two menu opens
            // and nothing else give alert 0, settings 0, bugs 0, invite 0, menu 2.
            sb.Append(",\"disc\":{\"alert\":").Append(alert.ToString(CultureInfo.InvariantCulture))
              .Append(",\"settings\":").Append(settings.ToString(CultureInfo.InvariantCulture))
              .Append(",\"bugs\":").Append(bugs.ToString(CultureInfo.InvariantCulture))
              .Append(",\"invite\":").Append(invite.ToString(CultureInfo.InvariantCulture))
              .Append(",\"menu\":").Append(menu.ToString(CultureInfo.InvariantCulture)).Append('}');
            // Clearing here makes each report carry only the opens since the previous composed
            // payload.
            menu = invite = bugs = settings = alert = 0;
        }

        var st = pr.Stats;
        sb.Append(",\"attr\":{\"m\":").Append(Num(st.Get(Stat.AttrMight))).Append(",\"f\":").Append(Num(st.Get(Stat.AttrFinesse))).Append(",\"s\":").Append(Num(st.Get(Stat.AttrSpirit))).Append('}');
        sb.Append(",\"body\":{");
        sb.Append("\"hp\":").Append(Num(p.GetMaxHealth()));
        sb.Append(",\"stam\":").Append(Num(p.GetMaxStamina()));
        sb.Append(",\"eitr\":").Append(Num(p.GetMaxEitr()));
        sb.Append(",\"armor\":").Append(Num(p.GetBodyArmor()));
        sb.Append('}');

        // Боёвка — **из `CombatMeter.Since`**.
        if (CombatMeter.Since(out var slices, out var foes, out var types, out var fights,
                              out var best, out var sources, out var allSeconds))
        {
            // Reached only when CombatMeter.Since returns true; otherwise the whole "fight" object
            // is left out.
            var skills = p.GetSkills();
            sb.Append(",\"fight\":{");
            sb.Append("\"fights\":").Append(fights.ToString(CultureInfo.InvariantCulture));
            // "best" is omitted when it is zero or negative, as are "src" when empty and "allsec"
            // when not positive.
            if (best > 0) sb.Append(",\"best\":").Append(Num(best));

            sb.Append(",\"by\":{");
            bool first = true;
            foreach (var kv in slices)
            {
                if (!first) sb.Append(',');
                first = false;
                // Slice leaves the entry's object open so the loop can add "lvl" before closing it
                // on the next lines.
                Slice(sb, kv.Key, kv.Value);
                // Skill level is added only when the slice key parses as a skill type name; other
                // keys carry just damage, seconds and hits.
                if (skills != null && TryParse(kv.Key, out var kind)) sb.Append(",\"lvl\":").Append(Num(skills.GetSkillLevel(kind)));
                sb.Append('}');
            }

            sb.Append("},\"foe\":{");
            first = true;
            foreach (var kv in foes)
            {
                if (!first) sb.Append(',');
                first = false;
                Slice(sb, kv.Key, kv.Value);
                // Foes listed in CombatMeter.Bosses get an extra "boss":1 flag inside their entry.
                if (CombatMeter.Bosses.Contains(kv.Key)) sb.Append(",\"boss\":1");
                sb.Append('}');
            }

            sb.Append("},\"type\":{");
            first = true;
            foreach (var kv in types)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Json(kv.Key)).Append("\":").Append(Num(kv.Value));
            }
            sb.Append('}');

            if (sources.Count > 0)
            {
                sb.Append(",\"src\":{");
                first = true;
                foreach (var kv in sources)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(Json(kv.Key)).Append("\":{\"dmg\":").Append(Num(kv.Value.Damage))
                      .Append(",\"hits\":").Append(kv.Value.Hits.ToString(CultureInfo.InvariantCulture)).Append('}');
                }
                sb.Append('}');
            }
            if (allSeconds > 0) sb.Append(",\"allsec\":").Append(Num(allSeconds));

            sb.Append('}');
        }

        // Extras runs whether or not the fight block was written, so mastery, crafting, ascension,
        // subclass and world data are always present.
        Extras(sb, p, pr);

        sb.Append(",\"nodes\":[");
        for (int i = 0; i < ids.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"').Append(Json(ids[i])).Append('"');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Appends several top-level objects after the fight block; each begins with a comma because
    /// Payload has already written earlier fields.
    /// </summary>
    private static void Extras(StringBuilder sb, Player p, Progress pr)
    {
        // --- Мастерство·развилки — КОГО выбирают (`id:value`) ---
        sb.Append(",\"mast\":{");
        // Here any means "no entry written yet": it starts true and turns false after the first
        // entry, so a comma precedes every later one.
        bool any = true;
        foreach (var nid in pr.Allocated)
        {
            // Only allocated mastery nodes found in Tree.Nodes with at least one option are
            // reported; this walks pr.Allocated unsorted, unlike the nodes array.
            if (!Tree.Nodes.TryGetValue(nid, out var n) || !n.IsMastery || n.Options == null || n.Options.Count == 0) continue;
            int k = pr.ChoiceOf(nid);
            // A missing or out-of-range choice index is skipped rather than reported.
            if (k < 0 || k >= n.Options.Count) continue;
            // Options without an id are named by their index, so choice 2 with an empty id is sent
            // as "#2".
            string oid = string.IsNullOrEmpty(n.Options[k].Id) ? "#" + k : n.Options[k].Id;
            if (!any) sb.Append(','); any = false;
            sb.Append('"').Append(Json(nid)).Append("\":\"").Append(Json(oid)).Append('"');
        }
        sb.Append('}');

        // --- XP по источникам (`Progress.XpBy`) ---
        sb.Append(",\"xpby\":{");
        any = true;
        foreach (var kv in pr.XpBy)
        {
            // Sources with zero or negative XP are dropped.
            if (kv.Value <= 0) continue;
            if (!any) sb.Append(','); any = false;
            sb.Append('"').Append(Json(kv.Key)).Append("\":").Append(Num(kv.Value));
        }
        sb.Append('}');

        sb.Append(",\"bonus\":").Append(pr.BonusPoints.ToString(CultureInfo.InvariantCulture));
        var cp = pr.Craft;
        // --- Профессии ---
        if (cp != null)
        {
            // The whole "craft" object is written only when crafting progress exists.
            sb.Append(",\"craft\":{");
            sb.Append("\"level\":").Append(cp.Level.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"xp\":").Append(Math.Round(cp.TotalXp).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"points\":").Append(cp.Points.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"spent\":").Append(cp.Spent.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"quest\":").Append(cp.QuestPoints.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"areas\":[");
            any = true;
            foreach (var a in cp.Opened) { if (!any) sb.Append(','); any = false; sb.Append('"').Append(Json(a)).Append('"'); }
            sb.Append("],\"nodes\":[");
            any = true;
            foreach (var t in cp.Taken) { if (!any) sb.Append(','); any = false; sb.Append('"').Append(Json(t)).Append('"'); }
            sb.Append("],\"choice\":{");
            any = true;
            foreach (var kv in cp.Choice) { if (!any) sb.Append(','); any = false; sb.Append('"').Append(Json(kv.Key)).Append("\":\"").Append(Json(kv.Value)).Append('"'); }
            sb.Append("},\"prof\":{");
            any = true;
            // Каждая профессия — один раз, хотя областей у неё может быть несколько.
            var sent = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in CraftProgressionCatalog.Areas.Values)
            {
                // Reserved areas are skipped before sent.Add runs, so a reserved area does not
                // block a later non-reserved area of the same profession from being reported.
                if (a.Reserved || !sent.Add(a.Profession)) continue;
                int lvl = cp.ProfessionLevel(a.Profession);
                int tasks = cp.Quests.CompletedOf(a.Profession);
                // Professions with no level and no completed tasks are left out.
                if (lvl <= 0 && tasks <= 0) continue;
                if (!any) sb.Append(','); any = false;
                sb.Append('"').Append(Json(a.Profession)).Append("\":{\"lvl\":").Append(lvl.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"tasks\":").Append(tasks.ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            // `active` — сколько заданий открыто сейчас.
            sb.Append("},\"active\":").Append(cp.Quests.Tasks.Count.ToString(CultureInfo.InvariantCulture));
            // Closes "craft"; the preceding append already closed "prof".
            sb.Append('}');
        }

        // Asc writes the "asc" object between crafting and subclasses.
        Asc(sb, p, pr);

        // --- Подклассы — `count` по каждому ---
        sb.Append(",\"cls\":{");
        any = true;
        foreach (var d in Subclasses.All)
        {
            // Only subclasses with a positive count appear.
            int n = Subclasses.Count(d);
            if (n <= 0) continue;
            if (!any) sb.Append(','); any = false;
            sb.Append('"').Append(Json(d.Key)).Append("\":").Append(n.ToString(CultureInfo.InvariantCulture));
        }
        sb.Append('}');

        // --- Мир: сложность, одиночная ли игра, сколько игроков, боссы, данжи, монолиты ---
        var zn = ZNet.instance;
        // Solo is true with no network instance, or when hosting a non-dedicated server with at
        // most one player; a dedicated server or a client is never solo.
        bool solo = zn == null || (zn.IsServer() && !zn.IsDedicated() && zn.GetNrOfPlayers() <= 1);
        // With no chosen preset the difficulty is sent as -1, and with no network instance the
        // player count is 1.
        sb.Append(",\"world\":{\"diff\":").Append((DifficultyPreset.Chosen?.Value ?? -1).ToString(CultureInfo.InvariantCulture))
          .Append(",\"solo\":").Append(solo ? "1" : "0")
          .Append(",\"players\":").Append((zn != null ? zn.GetNrOfPlayers() : 1).ToString(CultureInfo.InvariantCulture))
          .Append(",\"bosses\":").Append(Dungeons.BossesSlain.ToString(CultureInfo.InvariantCulture))
          .Append(",\"dungeons\":").Append(Dungeons.Cleared.ToString(CultureInfo.InvariantCulture))
          .Append(",\"monoliths\":").Append(Monoliths.Count(p).ToString(CultureInfo.InvariantCulture)).Append('}');
    }

    // --- Ascension: выбранный класс, очки и взятые узлы ---
    private static void Asc(StringBuilder sb, Player p, Progress pr)
    {
        // A null class key is written as an empty id below.
        string baseKey = ClassTrees.Chosen(p);
        var def = ClassTrees.Of(baseKey);
        Subclasses.Def prestige = Subclasses.Find(baseKey);

        // Points earned are reported even when no class tree definition exists.
        int points = Encounters.Halls.HallsPoints.Granted(p);
        sb.Append(",\"asc\":{\"id\":\"").Append(Json(baseKey ?? "")).Append('"');
        sb.Append(",\"base\":\"").Append(Json(TreePaths.Chosen?.Key ?? "")).Append('"'); // base path
        sb.Append(",\"pts\":{\"earned\":").Append(points.ToString(CultureInfo.InvariantCulture));

        // The "pts" object opened above is closed inside this branch after "spent", or by the bare
        // brace in the else branch, so both paths leave balanced braces.
        if (def != null)
        {
            var taken = ClassTrees.Choices(p, def);
            sb.Append(",\"budget\":").Append(ClassTrees.Budget(p, def).ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"max\":").Append(def.Points.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"spent\":").Append(ClassTrees.Spent(def, taken).ToString(CultureInfo.InvariantCulture)).Append('}');
            // "gate" is only written when a subclass matches the class key, as "common" if
            // Subclasses.Public accepts it and "link" otherwise.
            if (prestige != null) sb.Append(",\"gate\":\"").Append(Subclasses.Public(prestige) ? "common" : "link").Append('"');
            int reached = AscStats.TakenLevel(p, baseKey);
            // A negative level from AscStats.TakenLevel means none reached, and the field is
            // omitted.
            if (reached >= 0) sb.Append(",\"lvl\":").Append(reached.ToString(CultureInfo.InvariantCulture));
            List<string> takenIds = new List<string>(taken);
            takenIds.Sort(System.StringComparer.Ordinal);
            sb.Append(",\"nodes\":[");
            for (int i = 0; i < takenIds.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(Json(takenIds[i])).Append('"');
            }
            sb.Append(']');

            // С какой развилкой выбран каждый взятый узел с вариантами.
            bool anyO = false;
            foreach (var nid in takenIds)
            {
                // Class nodes are looked up under a "cls:<class>:<node>" key; ids that do not
                // resolve are skipped.
                if (!def.ById.TryGetValue("cls:" + baseKey + ":" + nid, out var cn)) continue;
                if (cn.Node.Options == null || cn.Node.Options.Count == 0) continue;
                // The choice is read by the resolved node's own Id, not by the short id from the
                // taken list.
                int c = pr.ChoiceOf(cn.Node.Id);
                if (c < 0 || c >= cn.Node.Options.Count) continue;
                string oid = string.IsNullOrEmpty(cn.Node.Options[c].Id) ? "#" + c : cn.Node.Options[c].Id;
                // The "opts" object is opened together with its first entry, so nodes without
                // valid choices never produce an empty object.
                sb.Append(anyO ? "," : ",\"opts\":{").Append('"').Append(Json(nid)).Append("\":\"").Append(Json(oid)).Append('"');
                anyO = true;
            }
            // Closed only if an entry opened it.
            if (anyO) sb.Append('}');
        }
        else sb.Append('}');
        // Closes the "asc" object itself.
        sb.Append('}');
    }

    /// <summary>
    /// Writes a key with dmg, sec and hits but leaves the object open; the caller must append the
    /// closing brace.
    /// </summary>
    private static void Slice(StringBuilder sb, string key, CombatMeter.Slice slice)
    {
        sb.Append('"').Append(Json(key)).Append("\":{");
        sb.Append("\"dmg\":").Append(Num(slice.Damage));
        sb.Append(",\"sec\":").Append(Num(slice.Seconds));
        sb.Append(",\"hits\":").Append(slice.Hits.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Enum.Parse is case-sensitive and throws on an unknown name, which is turned into false with
    /// kind left at its default; numeric strings also parse as enum values.
    /// </summary>
    private static bool TryParse(string name, out Skills.SkillType kind)
    {
        kind = default;
        try { kind = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), name); return true; }
        catch (Exception) { return false; }
    }

    /// Округление до сотых; NaN и бесконечность пишутся как `0`.
    private static string Num(float v)
    {
        // NaN or infinity would otherwise produce text that is not valid JSON.
        if (float.IsNaN(v) || float.IsInfinity(v)) return "0";
        // Two decimal places at most with trailing zeros dropped, so 4f becomes "4" and 1.5f
        // becomes "1.5".
        return System.Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Escapes text for placement inside JSON quotes; the caller supplies the quotes.
    /// </summary>
    private static string Json(string s)
    {
        // Null and empty both yield an empty string, so a missing value is sent as "".
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        // Quotes and backslashes are backslash-escaped and control characters below 0x20 are
        // dropped rather than escaped, e.g. a tab or newline simply disappears.
        foreach (var c in s) if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c >= 0x20) sb.Append(c);
        return sb.ToString();
    }
}
