/*
 * Registers the mod's developer console commands once, through a Harmony postfix on
 * Terminal.InitTerminal. A second postfix forces the console on whenever the mod's setting asks
 * for it. Each command is a lambda that reads or changes state held by other static systems
 * (Progress, Tree, Monoliths, Companions, Plugin settings and more). It reports back through Say,
 * which writes every line both to the terminal and to the Unity log. The private helpers do
 * argument parsing and reflection reads of closed game members. AuditAll rebuilds stats from the
 * allocated nodes alone, so that what the node rows say can be checked against what the stat set
 * actually yields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree;

/// <summary>
/// Only static members live here: helper methods and two nested Harmony patch classes. The one
/// piece of mutable state is the registration flag inside Terminal_InitTerminal.
/// </summary>
public static class Commands
{
    /// <summary>
    /// Looks up m_picked among both public and non-public instance fields. It returns false when
    /// the field is missing or holds something other than a bool, so pt_plant prints "нет" instead
    /// of throwing.
    /// </summary>
    static bool Reflect2(Pickable p)
    {
        var f = typeof(Pickable).GetField("m_picked", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return f != null && f.GetValue(p) is bool b && b;
    }
    // Время роста ростка так, как его считает сама игра (метод у неё закрытый).
    static string Reflect(Plant plant)
    {
        // Only non-public instance methods are searched. If the lookup finds nothing, the caller
        // gets "?" rather than an exception.
        var m = typeof(Plant).GetMethod("GetGrowTime", BindingFlags.Instance | BindingFlags.NonPublic);
        if (m == null) return "?";
        // Any exception from Invoke, or from unboxing the result to float, also becomes "?". A
        // result of 3000.4 seconds prints as "3000", because the format keeps no decimals.
        try { return ((float)m.Invoke(plant, null)).ToString("0"); } catch { return "?"; }
    }
    static void GiveHorn(Player p, Terminal t)
    {
        // The whole bag is scanned with Companions.IsWhistle first, so running pt_horn or
        // pt_companion twice never stacks a second horn.
        if (p.GetInventory().GetAllItems().Exists(Companions.IsWhistle)) { Say(t, "the horn is already in your bag"); return; }
        // Adds one horn with the player's id and name passed as the crafter fields. A null return
        // is the only sign used to tell the player the bag had no room.
        var item = p.GetInventory().AddItem("pov_companion_whistle", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName());
        Say(t, item != null ? "companion horn added" : "no room for the horn");
    }
    static void Say(Terminal t, string text)
    {
        // Every reply goes to the terminal and is also logged with the "[PassiveTree] " prefix, so
        // console output can be read back from the log file.
        t.AddString(text);
        Debug.Log("[PassiveTree] " + text);
    }

    // Пишет «сколько на узлах» и «сколько выходит» на каждый стат, поэтому видно, написано ли то,
    // что есть, на самом деле. Сломанные узлы не считаются.
    static void AuditAll(Terminal t)
    {
        // Without a current Progress there is nothing to audit, so the method stops after one
        // message.
        if (Progress.Current is not { } p) { Say(t, "нет персонажа"); return; }
        // Keyed by the normalized (stat, form) pair, so a Flat row and a non-Flat row of the same
        // stat are summed and checked separately.
        var written = new Dictionary<(Stat, Form), float>();
        // A stat lands here once any of its rows cannot be compared as a plain number. From then
        // on the stat is left out of the comparison entirely, even if it also has plain rows.
        var aside = new HashSet<Stat>();
        // Local collector shared by base node rows and chosen mastery option rows; a null list is
        // simply ignored.
        void Take(List<Mod> mods)
        {
            if (mods == null) return;
            foreach (var m in mods)
            {
                var (stat, form) = Attrs.Normalize(m.Key, m.Form);
                // Rows with slot overrides, conditions, a source subject other than None, or a
                // More/Inc form depend on context. They only mark the stat as set aside and add
                // nothing to the written sum.
                if (m.AnyOver || m.AnyCond || m.From != Subject.None || form is Form.More or Form.Inc)
                {
                    aside.Add(stat); continue;
                }
                var value = Attrs.LegacyValue(m.Key, m.Value);
                var k = (stat, form);
                // Running sum per key. For example, two Flat rows of 5 and 3 on the same stat
                // leave 8 under (stat, Flat).
                written[k] = (written.TryGetValue(k, out var c) ? c : 0f) + value;
            }
        }
        // A fresh StatSet that copies only Situational from the live stats. Only allocated nodes
        // feed it, so other sources of the live character stay out of the comparison.
        var stats = new StatSet { Situational = p.Stats.Situational };
        // One set is passed to every AddNodeStats call in this pass, so all nodes share it rather
        // than each getting its own.
        var done = new HashSet<string>();
        foreach (var id in p.Allocated)
        {
            // Unknown ids and broken nodes are skipped on both sides: neither their rows nor their
            // stats are counted.
            if (!Tree.Nodes.TryGetValue(id, out var node) || node.Broken) continue;
            int choice = p.ChoiceOf(id);
            Take(node.Mods);
            // A mastery option's rows count only when the stored choice is a valid index into
            // Options and that option is not broken. Otherwise only the node's own rows are
            // summed.
            if (node.IsMastery && node.Options != null && choice >= 0 && choice < node.Options.Count
                && !node.Options[choice].Broken) Take(node.Options[choice].Mods);
            Progress.AddNodeStats(stats, node, choice, done, 0f, false);
        }

        int ok = 0, broken = 0;
        foreach (var kv in written)
        {
            var (stat, form) = kv.Key;
            // Stats set aside by Take are not counted in ok or broken.
            if (aside.Contains(stat)) continue;
            ok++;
            // Flat keys are compared with the flat part of the stat; every other form is compared
            // with the stat's full value from Get.
            var got = form == Form.Flat ? stats.Flat(stat) : stats.Get(stat);
            // Tolerance is 0.1% of the written value, with a floor of 0.001. Written 50 allows up
            // to 0.05, so a result of 50.04 passes and 50.06 is reported.
            if (Mathf.Abs(got - kv.Value) <= Mathf.Max(0.001f, Mathf.Abs(kv.Value) * 0.001f)) continue;
            broken++;
            var where = form == Form.Flat ? " (плоско)" : "";
            Say(t, $"РАСХОЖДЕНИЕ {stat}{where}: написано {kv.Value:0.###}, узлы дают {got:0.###}");
        }
        // The tail about skipped stats appears only when at least one stat was set aside.
        Say(t, $"сверено статов: {ok}, расхождений: {broken}"
             + (aside.Count > 0 ? $"; пропущено со слотом или условием: {aside.Count}" : ""));
        if (broken == 0) Say(t, "всё, что написано на узлах, в статы приходит без потерь и без добавок");
    }

    /// <summary>
    /// Reads the third word as an integer. With no third word it succeeds with the fallback; a word
    /// that fails to parse returns false, and n is then 0.
    /// </summary>
    static bool Arg2(Terminal.ConsoleEventArgs a, out int n, int fallback)
    { n = fallback; return a.Args.Length < 3 || int.TryParse(a.Args[2], out n); }
    /// <summary>
    /// Same as Arg2 but for the first word after the command. pt_points, pt_level, pt_craft_level
    /// and pt_xp use it: a false result makes them print usage and stop.
    /// </summary>
    static bool Arg(Terminal.ConsoleEventArgs a, out int n, int fallback)
    { n = fallback; return a.Args.Length < 2 || int.TryParse(a.Args[1], out n); }

    // Консоль открыта, если так задано в настройках мода.
    [HarmonyPatch(typeof(Console), "IsConsoleEnabled")]
    static class Console_IsConsoleEnabled
    {
        /// <summary>
        /// Overrides the game's answer only to turn the console on. When the setting is off, the
        /// game's own result stands.
        /// </summary>
        static void Postfix(ref bool __result) { if (Plugin.ConsoleEnabled.Value) __result = true; }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class Terminal_InitTerminal
    {
        /// <summary>
        /// Static, so it persists across every later InitTerminal call for the rest of the process.
        /// </summary>
        static bool done;
        static void Postfix()
        {
            // Команды регистрируются только один раз.
            if (done) return;
            done = true;

            // With fewer than two words after the command, prints the bomb ladder report line by
            // line. Otherwise both words go straight to BombLadder.Rebuild, and its message is
            // echoed.
            new Terminal.ConsoleCommand("pt_bombs", "[id] [основа] - лестница бомб: показать или пересобрать ступень",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (a.Args.Length < 3)
                {
                    foreach (var line in BombLadder.Report().Split('\n')) Say(a.Context, line);
                    return;
                }
                Say(a.Context, BombLadder.Rebuild(a.Args[1], a.Args[2]));
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_scent", "[trail|<alpha 0-1>] - forage scent: toggle streaks or set their opacity",
            (Terminal.ConsoleEventArgs a) =>
            {
                // The argument is lowercased once, so "TRAIL" and "trail" behave the same; with no
                // argument the mode is empty.
                string mode = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // "trail" flips the streak toggle. Any other word that parses as an
                // invariant-culture float sets the opacity, clamped to 0..1, so 1.7 becomes 1. An
                // empty or unparseable word changes nothing.
                if (mode == "trail") PassiveTree.UI.ScentCompass.TrailOn = !PassiveTree.UI.ScentCompass.TrailOn;
                else if (float.TryParse(mode, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out float a0))
                    PassiveTree.UI.ScentCompass.StreakAlpha = UnityEngine.Mathf.Clamp01(a0);
                // Always reports the current state, which makes a bare pt_scent a read-only query.
                Say(a.Context, $"scent: trail {(PassiveTree.UI.ScentCompass.TrailOn ? "on" : "off")}, opacity {PassiveTree.UI.ScentCompass.StreakAlpha:0.##}");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_bomb", "[основа] - ранняя бомба: показать или пересобрать из другой ванильной бомбы",
            (Terminal.ConsoleEventArgs a) =>
            {
                // A bare pt_bomb only describes the current starter bomb and the bases it can be
                // rebuilt from.
                if (a.Args.Length < 2)
                {
                    Say(a.Context, "ранняя бомба: PT_BombEmber, вид от " + StarterBomb.Source + ", гремит как " + StarterBomb.Boom + ", "
                        + $"радиус 2 м. Можно взять: {string.Join(", ", StarterBomb.Bases)}; "
                        + "«pt_bomb boom <имя>» меняет только взрыв.");
                    return;
                }
                // "boom" is checked before treating the word as a base name, so a base literally
                // named "boom" cannot be chosen here.
                if (a.Args[1] == "boom")
                {
                    if (a.Args.Length < 3) { Say(a.Context, "чей взрыв взять? " + string.Join(", ", StarterBomb.Bases)); return; }
                    Say(a.Context, StarterBomb.RebuildBoom(a.Args[2]));
                    return;
                }
                Say(a.Context, StarterBomb.Rebuild(a.Args[1]));
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_perf", "[on|off] - сколько времени мод съедает в кадре; без слова - показать замер",
            (Terminal.ConsoleEventArgs a) =>
            {
                string m = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // Accepts English or Russian on/off words; anything else, including no word,
                // prints the current measurement line.
                if (m is "on" or "вкл") { Perf.Start(); Say(a.Context, "замер идёт: походи рядом с врагами и набери pt_perf"); }
                else if (m is "off" or "выкл") { Perf.Stop(); Say(a.Context, "замер остановлен"); }
                else Say(a.Context, Perf.Line());
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_hud", "[on|off] - кастомная полоса врага; круглые статусы — отдельно в настройках UI; без слова - переключить",
            (Terminal.ConsoleEventArgs a) =>
            {
                // Stops early when the Plugin setting object was never created, instead of
                // dereferencing null.
                if (Plugin.EnemyAilmentHud == null) { Say(a.Context, "настройки нет в этой сборке"); return; }
                // An explicit word turns the bar on unless it is "off", "выкл" or "0", so any
                // other word counts as on. With no word the current value is flipped.
                bool on = a.Args.Length > 1 ? a.Args[1] != "off" && a.Args[1] != "выкл" && a.Args[1] != "0"
                          : !Plugin.EnemyAilmentHud.Value;
                Plugin.EnemyAilmentHud.Value = on;
                // Turning the bar off also calls AilmentHudBridge.Forget.
                if (!on) AilmentHudBridge.Forget();
                Say(a.Context, on ? "недуги над врагом: полосой (найди кого-нибудь и ударь)" : "стандартная полоса врага; круглые статусы — по настройке UI");
            }, optionsFetcher: null);

            // Read-only: prints Guard.Line() and changes nothing.
            new Terminal.ConsoleCommand("pt_broke", "- что у мода срывалось за эту сессию и сколько раз",
            (Terminal.ConsoleEventArgs a) => { Say(a.Context, "срывы: " + Guard.Line()); }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_tracks", "[on|off] - следы зверей в 80 м (следопыт), без узла; без слова - переключить",
            (Terminal.ConsoleEventArgs a) =>
            {
                // An explicit word means on unless it is "off" or "0". With no word the forced
                // flag flips; unlike pt_hud, "выкл" is not treated as off here.
                bool to = a.Args.Length > 1 ? a.Args[1] != "off" && a.Args[1] != "0"
                          : !Tracks.Forced;
                Tracks.Forced = to;
                Say(a.Context, to ? "следы зверей: включены" : "следы зверей: выключены (если нет узла следопыта)");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_points", "[n] - grant tree points (10 by default)",
            (Terminal.ConsoleEventArgs a) =>
            {
                // Commands that need character progress return silently when there is none.
                if (Progress.Current is not { } p) return;
                // No number grants 10 points, a bad number prints usage, and a negative number is
                // passed to AddBonusPoints unchanged.
                if (!Arg(a, out int n, 10)) { Say(a.Context, "pt_points <число>"); return; }
                p.AddBonusPoints(n);
                Say(a.Context, $"очков: {p.AvailablePoints} из {p.TotalPoints}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_dungeons", "[fix] - what the world counts as cleared; fix re-files crypts written as places",
            (Terminal.ConsoleEventArgs a) =>
            {
                string m = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // "fix" and "repair" run Dungeons.Repair and print only its result, skipping the
                // counters below.
                if (m == "fix" || m == "repair") { Say(a.Context, Dungeons.Repair()); return; }
                Say(a.Context, $"подземелий зачищено {Dungeons.Cleared} из {Dungeons.Total}");
                Say(a.Context, $"  очков за подземелья: {Dungeons.PointsForAll} из {Dungeons.PointsCap}");
                // The inside-or-outside line is added only when a local player exists, because it
                // needs the player's position.
                if (Player.m_localPlayer is { } p)
                    Say(a.Context, Dungeons.Inside(p.transform.position) ? "  ты сейчас внутри подземелья" : "  ты сейчас не в подземелье");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_monolith_count", "- how many rune monoliths are actually written in the world",
            (Terminal.ConsoleEventArgs a) => { MonolithCountNet.Ask(a.Context); }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_monolith", "[число|clear|сколько|обновить|охрана N] - расставить монолиты, убрать, пересчитать, снова сделать полными, включить или выключить стражей",
            (Terminal.ConsoleEventArgs a) =>
            {
                // Needs both a local player, for positions, and the server role, because placing,
                // clearing and refilling act on the world.
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "нет персонажа"); return; }
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { Say(a.Context, "команда доступна только хозяину мира"); return; }
                string w = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // Subcommands are picked by word prefix, in this order. Order matters: the count
                // check below also accepts any word starting with Cyrillic "с". It therefore runs
                // only after "сброс" (reset) and "страж" (guard) have had their turn, or those
                // words would be read as count.
                if (w.StartsWith("cl") || w.StartsWith("у") || w.StartsWith("очис"))
                {
                    int removed = MonolithPrefab.Clear();
                    Say(a.Context, removed > 0 ? $"убрано монолитов: {removed}" : "монолитов в мире не нашлось");
                    return;
                }
                if (w.StartsWith("guard") || w.StartsWith("охран") || w.StartsWith("страж") || w.StartsWith("бой"))
                {
                    int was = Plugin.MonolithGuardCount.Value;
                    // An explicit number is clamped to 0..30. Without one the count toggles
                    // between 0 and 10, so 4 becomes 0 and 0 becomes 10.
                    if (a.Args.Length > 2 && int.TryParse(a.Args[2], out int asked))
                        Plugin.MonolithGuardCount.Value = Mathf.Clamp(asked, 0, 30);
                    else
                        Plugin.MonolithGuardCount.Value = was > 0 ? 0 : 10;
                    int now = Plugin.MonolithGuardCount.Value;
                    // At zero guards, MonolithGuards.Drop is also called.
                    if (now == 0) MonolithGuards.Drop();
                    Say(a.Context, now > 0 ? $"стражей у монолита: {now}" : "стражей нет: подходи и опустошай");
                    return;
                }
                if (w.StartsWith("reset") || w.StartsWith("обнов") || w.StartsWith("сброс") || w.StartsWith("refill"))
                {
                    // Refill returns how many marks it removed; 0 means nothing had been emptied.
                    int cleared = Monoliths.Refill(p);
                    Say(a.Context, cleared > 0 ? $"монолиты снова полны и снова со стражами: снято отметок {cleared}" : "снимать нечего: монолиты и так нетронуты");
                    return;
                }
                if (w.StartsWith("с") || w.StartsWith("?") || w.StartsWith("count") || w.StartsWith("where"))
                {
                    int have = MonolithPrefab.CountInWorld();
                    // A negative distance is the signal that positions could not be computed yet,
                    // which the reply below reports as the world not being ready.
                    float near = MonolithPrefab.Nearest(p.transform.position, Monoliths.InWorld);
                    Say(a.Context, $"монолитов в мире: {have}, по сиду положено {Monoliths.InWorld}");
                    Say(a.Context, near < 0f ? "  мест не посчитать: мир ещё не готов" : $"  ближайшее место в {Mathf.RoundToInt(near)} м");
                    Say(a.Context, $"  опустошено тобой: {Monoliths.Count(p)}, очков за них {Monoliths.PointsFor(p)}");
                    string spread = MonolithPrefab.Spread(Monoliths.InWorld);
                    // Spread may return an empty string, in which case the biome line is omitted.
                    if (spread.Length > 0) Say(a.Context, "  по биомам: " + spread);
                    Say(a.Context, $"  врозь не ближе {Monoliths.Apart} м, стражей у камня {MonolithGuards.Guards}");
                    return;
                }
                // A bare number asks for that many placed monoliths, clamped to 1..500, so 0
                // becomes 1 and 9000 becomes 500.
                if (w.Length > 0 && int.TryParse(w, out int want))
                {
                    want = Mathf.Clamp(want, 1, 500);
                    MonolithPrefab.Place(want, out int placed, out int stood);
                    // Map zones are switched on and refreshed only when the world actually
                    // changed: something was placed, or existing stones were found standing.
                    if (placed > 0 || stood > 0)
                    {
                        if (Plugin.ShowMonolithZones != null) Plugin.ShowMonolithZones.Value = true;
                        MonolithZones.WorldChanged();
                    }
                    float nearest = MonolithPrefab.Nearest(p.transform.position, want);
                    if (placed == 0 && stood == 0) { Say(a.Context, "не удалось расставить: мир ещё не готов"); return; }
                    Say(a.Context, $"расставлено монолитов: {placed}" + (stood > 0 ? $", уже стояло {stood}" : "")
                                 + $", ближайший в {Mathf.RoundToInt(nearest)} м");
                    return;
                }
                // Any other word, or none, places one hand-made monolith. Register has to provide
                // the prefab first; a null result stops here.
                var prefab = MonolithPrefab.Register(ZNetScene.instance);
                if (prefab == null) { Say(a.Context, "не нашёл камень, из которого лепить монолит"); return; }
                // Three metres in front of the player. The height snaps to solid ground when the
                // zone system finds one within 1000; otherwise the player's own height is kept.
                var at = p.transform.position + p.transform.forward * 3f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 1000)) at.y = height;
                // Rotated to face back toward the player.
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
                var nv = go != null ? go.GetComponent<ZNetView>() : null;
                // Tags the new object's ZDO with ManualKey. This only happens when the spawned
                // object has a valid ZNetView; without one the stone still appears but untagged.
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(MonolithPrefab.ManualKey, true);
                if (Plugin.ShowMonolithZones != null) Plugin.ShowMonolithZones.Value = true;
                MonolithZones.WorldChanged();
                // The new spot is also marked as discovered, so its zone appears without walking
                // there.
                MonolithZones.Discover(at);
                Say(a.Context, "монолит поставлен: " + Monoliths.KeyAt(at));
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_bed", "- массовая посадка: шаг, оси и клетки грядки под курсором",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "no character"); return; }
                // Describe returns one multi-line string, and each line is echoed separately so
                // the terminal keeps the layout.
                foreach (var line in MassPlant.Describe(p).Split('\n')) Say(a.Context, line);
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_cells", "- which resource stacks are enlarged", (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "no character"); return; }
                bool any = false;
                // Only the boxes that IsOpen reports for this player are described. The fallback
                // line is printed when none qualify.
                foreach (var box in ResourceCells.All)
                    if (ResourceCells.IsOpen(p, box)) { any = true; Say(a.Context, ResourceCells.Describe(box)); }
                if (!any) Say(a.Context, "ни одного набора не взято");
                // The held-edits line appears only when SharedItemGuard has held at least one
                // edit.
                if (SharedItemGuard.Held > 0)
                    Say(a.Context, $"чужих правок общего описания удержано: {SharedItemGuard.Held} "
                                 + $"(последняя - «{SharedItemGuard.LastName}»)");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_monolith_seen", "- засчитать все области монолитов как однажды увиденные (для проверки карты)", (Terminal.ConsoleEventArgs a) =>
            {
                // The reply depends only on the returned count: zero gets the combined "all marked
                // or list not received" message.
                int n = MonolithZones.SeeAll();
                Say(a.Context, n > 0 ? $"областей стало видно: +{n}" : "новых областей нет: либо все уже отмечены, либо мир ещё не прислал список камней");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_armor", "- броня по частям: вещи, прибавка дерева, процент, итог в бою",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "нет персонажа"); return; }
                // Armour needs both a player, for the game's total, and computed tree stats, for
                // the split.
                var s = Progress.Current?.Stats;
                if (s == null) { Say(a.Context, "дерево ещё не посчитано"); return; }
                float total = p.GetBodyArmor();
                float flat = s.Get(Stat.ArmorFlat);
                float pct = s.Get(Stat.ArmorPct);
                float more = s.MulOf(Stat.ArmorPct);
                // Works the game's total back to the gear part by undoing (gear + flat) x (1 +
                // pct) x more. For example, total 60, pct 0.2, more 1 and flat 10 give 60 / 1.2 /
                // 1 - 10 = 40. When more is zero or negative, or 1 + pct is, it falls back to
                // total - flat to avoid dividing by zero.
                float gear = more > 0f && 1f + pct > 0f ? total / (1f + pct) / more - flat : total - flat;
                float again = total;
                // Runs the status effects' armour mods once more on a copy of the total, to see
                // whether they would still raise it.
                p.GetSEMan()?.ApplyArmorMods(ref again);
                Say(a.Context, $"итог, которым игра встретит удар: {total:0.##}");
                Say(a.Context, $"из них вещи: {gear:0.##}; дерево: +{flat:0.##} плоско, {pct * 100f:0.#}% к основе, множителей x{more:0.###}");
                // Rebuilds the forward product from the split as a cross-check; with the example
                // above, (40 + 10) x 1.2 x 1 = 60.
                Say(a.Context, $"сверка: (вещи + дерево) x проценты = {(gear + flat) * (1f + pct) * more:0.##}");
                // Anything more than 0.01 above the total is reported as a double application, and
                // the command stops there.
                if (again > total + 0.01f)
                {
                    Say(a.Context, $"ВНИМАНИЕ: прибавки статусов ложатся второй раз - выходит {again:0.##} вместо {total:0.##}");
                    return;
                }
                Say(a.Context, "двойного сложения нет: игра кладёт прибавки дерева ровно один раз");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_stat", "<имя стата> - сколько написано на взятых узлах и сколько вышло на деле",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } p) { Say(a.Context, "нет персонажа"); return; }
                string name = a.Args != null && a.Args.Length > 1 ? a.Args[1] : "";
                // With no stat name, the full audit runs instead of a single-stat check.
                if (name.Length == 0) { AuditAll(a.Context); return; }
                if (!Attrs.ParseStat(name, out Stat key)) { Say(a.Context, "не знаю такого стата: " + name); return; }
                float written = 0f;
                int plain = 0, aside = 0;
                // Unlike AuditAll, rows are matched through Attrs.Canon on the key alone and
                // summed from m.Value. A row with the More flag, or with slots, conditions or a
                // source, is only counted in aside.
                void Take(List<Mod> mods)
                {
                    if (mods == null) return;
                    foreach (var m in mods)
                    {
                        if (Attrs.Canon(m.Key) != Attrs.Canon(key)) continue;
                        if (m.AnyOver || m.AnyCond || m.From != Subject.None || m.More) aside++;
                        else { written += m.Value; plain++; }
                    }
                }
                // Same isolated rebuild as AuditAll: a fresh StatSet with only Situational copied,
                // and one shared done set.
                var stats = new StatSet { Situational = p.Stats.Situational };
                var done = new HashSet<string>();
                foreach (var id in p.Allocated)
                {
                    if (!Tree.Nodes.TryGetValue(id, out var node) || node.Broken) continue;
                    int choice = p.ChoiceOf(id);
                    Take(node.Mods);
                    if (node.IsMastery && node.Options != null && choice >= 0 && choice < node.Options.Count
                        && !node.Options[choice].Broken) Take(node.Options[choice].Mods);
                    Progress.AddNodeStats(stats, node, choice, done, 0f, false);
                }
                Say(a.Context, $"{key}: написано на узлах {written:0.###} (строк {plain}, ещё {aside} со слотом или условием)");
                // Prints both the node-only value and the live character value, so the gap between
                // them can be told apart from the gap against the written sum.
                Say(a.Context, $"узлы дают {stats.Get(key):0.###}; у персонажа {p.Stats.Get(key):0.###}");
                Say(a.Context, "разница «узлы дают» и «у персонажа» - это ремёсла и производные от силы/ловкости/духа; разница «написано» и «узлы дают» - наш баг");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_level", "[n] - raise character level by n (1 by default)",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } p) return;
                if (!Arg(a, out int n, 1)) { Say(a.Context, "pt_level <число>"); return; }
                // Each pass adds exactly the experience missing for the next level, so n passes
                // give n levels. A zero or negative n does nothing.
                for (int i = 0; i < n; i++) p.AddXp(p.XpToNext, null, false, null);
                Say(a.Context, $"уровень {p.Level}, очков {p.AvailablePoints} из {p.TotalPoints}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_craft_level", "[n] - raise craft level by n (1 by default)",
            (Terminal.ConsoleEventArgs a) =>
            {
                var craft = Progress.Current?.Craft;
                if (craft == null) return;
                if (!Arg(a, out int n, 1)) { Say(a.Context, "pt_craft_level <число>"); return; }
                for (int i = 0; i < n; i++)
                {
                    // Fills Xp to the threshold; the tiny AddXp below then pushes it over, so each
                    // pass raises the craft level by going through AddXp.
                    craft.Xp = craft.XpToNext;
                    craft.AddXp(0.0001f, null, null);
                }
                Say(a.Context, $"уровень ремесла {craft.Level}, очков ремесла {craft.Available} из {craft.Points}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_craft_respec", "- refund all craft tree points",
            (Terminal.ConsoleEventArgs a) =>
            {
                var craft = Progress.Current?.Craft;
                // Without a craft record the command does nothing and prints nothing.
                if (craft == null) return;
                craft.Respec();
                Say(a.Context, $"ремесленное дерево сброшено, очков {craft.Available}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_task_why", "[on|off] - write to the log why profession tasks do or do not count each action",
            (Terminal.ConsoleEventArgs a) =>
            {
                string m = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // "on" or "вкл" turns tracing on. With no word it toggles. Any other word,
                // including "off", turns it off.
                CraftWorkRuntime.Why = m == "on" || m == "вкл" || m.Length == 0 && !CraftWorkRuntime.Why;
                Say(a.Context, CraftWorkRuntime.Why
                    ? "разбор заданий включён: сделай действие и пришли BepInEx/LogOutput.log (строки [Задание])"
                    : "разбор заданий выключен");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_craft_info", "- craft level, points, taken nodes and masteries",
            (Terminal.ConsoleEventArgs a) =>
            {
                var craft = Progress.Current?.Craft;
                if (craft == null) return;
                var sb = new StringBuilder($"ремесло: уровень {craft.Level}, опыт {craft.Xp:0}/{craft.XpToNext:0}, очков {craft.Available} из {craft.Points}, взято {craft.Spent}; дерево: {CraftTree.Source}, узлов {CraftTree.Nodes.Count}");
                // Only taken nodes with a chosen option that also exist in CraftTree.SearchNodes
                // are listed, each as a mastery line.
                foreach (var id in craft.Taken)
                {
                    int choice = craft.ChoiceOf(id);
                    if (choice >= 0 && CraftTree.SearchNodes.TryGetValue(id, out var node))
                        sb.Append("\n  " + id + ": мастери " + node.Options[choice].Name);
                }
                Say(a.Context, sb.ToString());
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_xp", "[n] - add experience",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } p) return;
                // No number adds 100 experience; the "консоль" argument is passed to AddXp as its
                // source label.
                if (!Arg(a, out int n, 100)) { Say(a.Context, "pt_xp <число>"); return; }
                p.AddXp(n, "консоль", true, null);
                Say(a.Context, $"уровень {p.Level}, {p.Xp:0} / {p.XpToNext:0}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_reset", "respec the tree for free",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } p) return;
                p.ResetTreeFree();
                Say(a.Context, $"дерево сброшено, очков {p.AvailablePoints} из {p.TotalPoints}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_resetall", "fully reset this character's Path of Selnotix progress",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } p) return;
                // ResetAll returns the message that is shown, so the reply comes from the reset
                // itself.
                Say(a.Context, p.ResetAll());
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_free", "allow taking any node without a path to it",
            (Terminal.ConsoleEventArgs a) =>
            {
                // A plain toggle with no argument; the state lives in a static flag on Progress.
                Progress.FreeAllocation = !Progress.FreeAllocation;
                Say(a.Context, "без привязки: " + (Progress.FreeAllocation ? "включено" : "выключено"));
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_dev", "[on|off] - take the author's test settings and numbers from the dev shelf",
            (Terminal.ConsoleEventArgs a) =>
            {
                string m = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // On for "on" or "вкл". Off for "off" or "выкл". Any other word, or none, flips
                // the current state.
                bool on = m == "on" || m == "вкл" || m != "off" && m != "выкл" && !WebConfig.Dev;
                WebConfig.SetDev(on);
                Say(a.Context, on ? "дев-режим включён: настройки, числа и дерево берутся с /dev/. У игроков остаётся опубликованное." : "дев-режим выключен: снова опубликованное для всех.");
                Say(a.Context, on ? "дев-билд на месте, настоящий отложен; доп-очки из конфига считаются в обоих" : "настоящий билд вернулся, дев-билд отложен до следующего раза");
                Say(a.Context, "проверка запущена, строки смотри в логе по [Web config] и [Tree values]");
                string line = RemoteStatus.Line();
                // RemoteStatus.Line() is used only to test for emptiness; the text shown comes
                // from Plain().
                Say(a.Context, line.Length > 0 ? RemoteStatus.Plain() : "строка состояния пуста (дев выключен?)");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_empty", "[on|off] - show or hide tree nodes that grant nothing yet",
            (Terminal.ConsoleEventArgs a) =>
            {
                string m = a.Args.Length > 1 ? a.Args[1].ToLowerInvariant() : "";
                // Same on/off/flip rule as pt_dev, applied to the ShowEmptyNodes setting.
                bool on = m == "on" || m == "вкл" || m != "off" && m != "выкл" && !Plugin.ShowEmptyNodes.Value;
                Plugin.ShowEmptyNodes.Value = on;
                Say(a.Context, on ? "пустые узлы показаны" : "пустые узлы спрятаны");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_dedication", "<id> [on|off] - test a dedication operator: link-warden-memory, link-warden-many, link-warden-third, link-warden-circle",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (a.Args.Length < 2)
                {
                    // With no id, lists only the known dedications that are currently set.
                    Say(a.Context, "on: " + string.Join(", ", Dedications.Known.Where(Dedications.Has)));
                    return;
                }
                string id = a.Args[1];
                // A third word means on only when it is exactly "on"; any other word means off.
                // With no third word the id's state flips.
                bool on = a.Args.Length > 2 ? a.Args[2] == "on" : !Dedications.Has(id);
                Dedications.Set(id, on);
                Say(a.Context, id + (on ? " on" : " off"));
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_aura", "test [on|off] - start or stop the test aura (eitr reservation operator)",
            (Terminal.ConsoleEventArgs a) =>
            {
                // EnsureTest runs before any on/off check, so the test aura exists even when the
                // command only turns it off.
                Auras.EnsureTest();
                // Reads the word after "test" as on/off. Without it the aura toggles based on
                // whether "test" is active.
                bool on = a.Args.Length > 2 ? a.Args[2] == "on" : !Auras.IsActive("test");
                if (!on)
                {
                    Auras.Stop("test");
                    Say(a.Context, "test aura off");
                    return;
                }
                // Start reports refusal through its out string, which becomes the reply. On
                // success the reserved fraction is shown as a rounded percent.
                Say(a.Context, Auras.Start("test", out string why)
                    ? "test aura on, reserved " + Mathf.RoundToInt(Auras.Reserved * 100f) + "%"
                    : why);
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_companion", "[creature=Wolf] - spawn a tamed creature in front of you and give the companion horn",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "no character"); return; }
                string name = a.Args.Length > 1 ? a.Args[1] : "Wolf";
                // The name must resolve to a prefab that carries a Character component; anything
                // else is refused before spawning.
                var prefab = ZNetScene.instance?.GetPrefab(name);
                if (prefab == null || prefab.GetComponent<Character>() == null) { Say(a.Context, "no creature named " + name); return; }
                // Spawned three metres ahead and half a metre up, turned to face the player.
                var go = UnityEngine.Object.Instantiate(prefab,
                    p.transform.position + p.transform.forward * 3f + Vector3.up * 0.5f,
                    Quaternion.LookRotation(-p.transform.forward));
                var tame = go.GetComponent<Tameable>();
                // A creature without Tameable still spawns but is not tamed and is not made a
                // companion below.
                if (tame == null) Say(a.Context, name + " cannot be tamed - spawned untamed");
                else tame.Tame();
                // The horn is offered whether or not taming succeeded.
                GiveHorn(p, a.Context);
                var body = go.GetComponent<Character>();
                // Companion status needs both Tameable and Character, and gets the creature's
                // localized display name.
                if (tame != null && body != null) Companions.MakeCompanion(body, Localization.instance.Localize(body.m_name));
                Say(a.Context, name + (tame != null ? " spawned tamed and made your companion." : " spawned."));
            }, isCheat: true, optionsFetcher: () => new List<string> { "Wolf", "Boar", "Lox", "Hen", "Asksvin" });

            new Terminal.ConsoleCommand("pt_give", "<Stat[=value][@Chip,Chip][>Event]> ... | clear - grant tree rows for testing (not saved)",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (a.Args.Length < 2)
                {
                    // A bare pt_give lists the current dev rows as key=value, with slot chips
                    // after @ when present.
                    Say(a.Context, Progress.DevAffixes.Count == 0 ? "nothing granted"
                        : "granted: " + string.Join("; ", Progress.DevAffixes.Select(m =>
                            m.Key + "=" + m.Value + (m.Overs != null ? "@" + string.Join(",", m.Overs) : ""))));
                    return;
                }
                if (a.Args[1] == "clear")
                {
                    // DevAffixesChanged is called after clearing so dependent state hears about
                    // the emptied list.
                    Progress.DevAffixes.Clear();
                    Progress.DevAffixesChanged();
                    Say(a.Context, "cleared");
                    return;
                }
                for (int i = 1; i < a.Args.Length; i++)
                {
                    string word = a.Args[i];
                    string chips = null;
                    float value = 1f;
                    string when = null;
                    // Each word is split from the right, in order: '>' for the event, then '@' for
                    // chips, then '=' for the value. "DamagePct=0.2@Melee>OnKill" therefore yields
                    // event "OnKill", chips "Melee", value 0.2 and stat "DamagePct". A separator
                    // at position 0 is not treated as one.
                    int gt = word.IndexOf('>');
                    if (gt > 0) { when = word.Substring(gt + 1); word = word.Substring(0, gt); }
                    int at = word.IndexOf('@');
                    if (at > 0) { chips = word.Substring(at + 1); word = word.Substring(0, at); }
                    int eq = word.IndexOf('=');
                    if (eq > 0)
                    {
                        // The return value is ignored. An unparseable number leaves value at 0,
                        // not the default 1, because TryParse writes 0 on failure.
                        float.TryParse(word.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                        word = word.Substring(0, eq);
                    }
                    // An unknown stat skips only this word; the rest of the line is still
                    // processed.
                    if (!Attrs.ParseStat(word, out Stat stat)) { Say(a.Context, "unknown stat: " + word); continue; }
                    var mod = new Mod(stat, value, false);
                    if (chips != null)
                    {
                        var overs = new List<Subject>();
                        foreach (var chip in chips.Split(','))
                        {
                            // Chip names are trimmed and parsed case-insensitively. Bad chips are
                            // reported and dropped, and if none parse the row has no Overs at all.
                            if (Enum.TryParse(chip.Trim(), true, out Subject subject)) overs.Add(subject);
                            else Say(a.Context, "unknown chip: " + chip);
                        }
                        if (overs.Count > 0) mod.Overs = overs.ToArray();
                    }
                    if (when != null)
                    {
                        // An event adds one gate made by Gate.On with 0f and Subject.None as its
                        // other arguments. A bad event name leaves the row ungated.
                        if (Enum.TryParse(when, true, out Trigger trigger)) mod.Gates = new[] { Gate.On(trigger, 0f, Subject.None) };
                        else Say(a.Context, "unknown event: " + when);
                    }
                    Progress.DevAffixes.Add(mod);
                    Say(a.Context, "granted " + stat + "=" + value + (mod.Overs != null ? "@" + chips : ""));
                }
                // Called once after all words, not per word, so several rows granted together
                // cause a single change notification.
                Progress.DevAffixesChanged();
            }, isCheat: true, optionsFetcher: () => new List<string>(Enum.GetNames(typeof(Stat))));

            new Terminal.ConsoleCommand("pt_companion_info", "who is saved as your companion and why it is (not) on the map",
            (Terminal.ConsoleEventArgs a) => { Say(a.Context, Companions.Info()); }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_horn", "give the companion horn",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "no character"); return; }
                // Gives the horn only, with the same duplicate check as pt_companion.
                GiveHorn(p, a.Context);
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_path", "[reset | dreng | skitalets | koldun | ratnik | trickster | warden] - show, reset or set your path",
            (Terminal.ConsoleEventArgs a) =>
            {
                // Uses the event args' own Length and indexer rather than Args; with no word it
                // shows the chosen path or says none is chosen.
                if (a.Length < 2)
                {
                    var current = TreePaths.Chosen;
                    Say(a.Context, current != null ? "path: " + current.Key + " (" + current.Shown + ")" : "no path chosen");
                    return;
                }
                if (a[1] == "reset")
                {
                    TreePaths.Reset();
                    // The tree window, if it is open, is refreshed after every path change so it
                    // shows the new state.
                    TreeWindow.Instance?.Refresh();
                    Say(a.Context, "path reset - open the tree to choose");
                    return;
                }
                var path = TreePaths.Find(a[1]);
                // TreePaths.Find decides which names match; a null result leaves the current path
                // untouched.
                if (path == null) { Say(a.Context, "unknown path " + a[1]); return; }
                TreePaths.Choose(path);
                TreeWindow.Instance?.Refresh();
                Say(a.Context, "path: " + path.Shown);
            }, isCheat: true, optionsFetcher: () => new List<string> { "reset", "dreng", "skitalets", "koldun", "ratnik", "trickster", "warden" });

            new Terminal.ConsoleCommand("pt_aftershock", "[chance 0-1] - add to the aftershock chance of your slams for testing (1 - every slam; no number - off)",
            (Terminal.ConsoleEventArgs a) =>
            {
                // A missing or unparseable chance sets the bonus to 0, which switches it off.
                // Values are clamped to 0..1, so 2 becomes 1 (every slam).
                Aftershock.TestChance = a.Length > 1 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float chance)
                    ? Mathf.Clamp01(chance) : 0f;
                Say(a.Context, "aftershock test chance: +" + Mathf.RoundToInt(Aftershock.TestChance * 100f) + "%");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_char_build", "<build|list> [power 1-5] [path] - wipe bag and gear, give the build's weapons, armour, skills and food, grow the tree for it; 5 - maximum",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) return;
                // A missing or unknown build name prints the list of builds and paths instead of
                // applying anything.
                var build = a.Length > 1 ? CharBuilds.Find(a[1]) : null;
                if (build == null)
                {
                    Say(a.Context, "builds: " + string.Join(", ", CharBuilds.All.Select(x => x.Key + " (" + x.Title + ")"))
                        + "; paths: " + string.Join(", ", TreePaths.All.Select(x => x.Key)));
                    return;
                }
                // Power defaults to 5 when absent or not a number. The fourth word, if any, is
                // passed as the path; whatever range checks exist are left to CharBuilds.Apply.
                int power = a.Length > 2 && int.TryParse(a[2], out int n) ? n : 5;
                Say(a.Context, CharBuilds.Apply(p, build, power, a.Length > 3 ? a[3] : null));
            }, isCheat: true, optionsFetcher: () => CharBuilds.All.Select(x => x.Key).ToList());

            new Terminal.ConsoleCommand("pt_altar", "place an offering table (path renouncing) in front of you",
            (Terminal.ConsoleEventArgs a) =>
            {
                var p = Player.m_localPlayer;
                var prefab = ZNetScene.instance?.GetPrefab("pov_path_altar");
                if (p == null || prefab == null) { Say(a.Context, "no offering table prefab"); return; }
                // Placed 2.5 metres ahead and facing the player; nothing is written to its ZDO
                // here.
                var at = p.transform.position + p.transform.forward * 2.5f;
                UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
                Say(a.Context, "offering table placed");
            }, isCheat: true);

            // Each run is a fresh snapshot; comparing two runs a minute apart is up to the reader.
            new Terminal.ConsoleCommand("pt_leak", "count game objects by type into the log; run twice a minute apart to see what grows", (Terminal.ConsoleEventArgs a) => { Say(a.Context, LeakProbe.Snapshot()); }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_frames", "[deep] - long frames (over 120 ms) in the last minutes: how many, how many had a garbage collection, heap, our slowest steps (t1401); deep - time every hook of the mod for 90 s (stalls the game for a few seconds)",
                (Terminal.ConsoleEventArgs a) => { Say(a.Context, a.Length > 1 && a[1] == "deep" ? FrameSpikes.StartDeep() : FrameSpikes.Line()); }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_dummy", "[creature=Draugr | clear] - immortal training dummy in front of you: no AI, heals after 2 s, damage readout overhead",
                (Terminal.ConsoleEventArgs a) =>
            {
                // "clear" removes dummies and reports how many; any other first word is taken as
                // the creature name, with Draugr as the default.
                if (a.Length > 1 && a[1] == "clear") { Say(a.Context, "манекенов убрано: " + Dummy.Clear()); return; }
                Say(a.Context, Dummy.Spawn(a.Length > 1 ? a[1] : "Draugr"));
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_links", "show your links and the links on you",
                (Terminal.ConsoleEventArgs a) =>
            {
                // Each bond shows its target's hover name when its body is still available,
                // otherwise the target value itself, plus the seconds left until it ends.
                foreach (var k in AllyLinks.Bonds)
                {
                    var b = k.Body;
                    Say(a.Context,
                        (b != null ? b.GetHoverName() : k.Target.ToString())
                        + (k.Staff ? " staff" : "") + (k.Circle ? " circle" : "")
                        + $" until {k.Until - UnityEngine.Time.time:0.0}s");
                }
                // Second part: links other players hold on the local player, with their shares
                // shown as percents.
                foreach (var (donor, drv) in AllyLinks.DonorsOf(Player.m_localPlayer))
                    Say(a.Context, $"linked by {donor.GetPlayerName()}: damage {drv.DamageShare:P0}, "
                                 + $"speed +{drv.SpeedGift:P0} x{drv.SpeedMore:0.##}, "
                                 + $"comfort {drv.ComfortGift}");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_diag", "how many objects the mod keeps", (Terminal.ConsoleEventArgs a) =>
            {
                // Four independent reports in a row; the tree window line falls back to a notice
                // when the window was never built.
                Say(a.Context, Registry.Report());
                Say(a.Context, RuntimeDiagnostics.Report());
                Say(a.Context, TreeWindow.Instance != null ? TreeWindow.Instance.Diag() : "окно дерева не построено");
                Say(a.Context, MemoryWatch.Line());
            }, isCheat: true);

            // Start(true) returns false while a measurement is already running, which the reply
            // reports.
            new Terminal.ConsoleCommand("pt_alloc", "for one minute, measure which of the mod's hooks allocate memory (result in the log)",
                (Terminal.ConsoleEventArgs a) => { Say(a.Context, AllocWatch.Start(true) ? "measuring for 60 s - the top allocators go to the log" : "a measurement is already running"); }, isCheat: true);

            new Terminal.ConsoleCommand("pt_pick", "inspect the nearest bush: what it counts as and who is paid for it",
            (Terminal.ConsoleEventArgs a) =>
            {
                var s = Progress.Current?.Stats;
                // Both the player and computed stats are needed, because the chance lines read
                // from the stat set.
                if (Player.m_localPlayer is not { } p || s == null) { Say(a.Context, "персонажа нет"); return; }
                Pickable best = null; float bd = float.MaxValue;
                // Linear scan for the closest live Pickable by squared distance. The square root
                // is taken only once, for the printed distance.
                foreach (var x in Registry.Live(Registry.Pickables, new List<Pickable>()))
                {
                    float d = (x.transform.position - p.transform.position).sqrMagnitude;
                    if (d < bd) { bd = d; best = x; }
                }
                if (best == null) { Say(a.Context, "рядом ничего собираемого"); return; }
                string prefab = best.m_itemPrefab != null ? Utils.GetPrefabName(best.m_itemPrefab) : "?";
                // Three separate classifications: sown by a player, ground resource, and forage.
                // Their stat lines are chosen from these.
                bool field = Farming.WasSown(best), ground = Gathering.IsGroundResourcePublic(best.m_itemPrefab), forage = Gathering.IsForagePublic(best.m_itemPrefab);
                Say(a.Context, $"{Utils.GetPrefabName(best.gameObject)} -> {prefab}, в {Mathf.Sqrt(bd):0.#} м");
                Say(a.Context, $"  ягода/гриб/цветок: {(forage ? "да" : "нет")}, ресурс с земли: {(ground ? "да" : "нет")}, посажено игроком: {(field ? "да" : "нет")}");
                // Ground resources are checked before forage, so an item that is both shows only
                // the pickup chance.
                if (ground) Say(a.Context, $"  сбор ресурсов: {s.Get(Stat.ExtraChance, Subjects.Of(Subject.Pickup).Slotted()):0.###}");
                else if (forage) Say(a.Context, $"  собирательство: {s.Get(Stat.ExtraChance, Subjects.Of(Subject.Forage).Slotted()):0.###}");
                else Say(a.Context, "  ни то ни другое — лишнего с него не падает");
                // The crop line prints only for sown plants; wild ones get the note that harvest
                // pays nothing.
                Say(a.Context, field ? $"  урожай (за посаженное): {s.Get(Stat.ExtraChance, Subjects.Of(Subject.Crop).Slotted()):0.###}" : "  урожай не платит: это выросло само");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_chests", "which chests count for crafting", (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "персонажа нет"); return; }
                foreach (var line in Conveniences.ChestReport(p.transform.position).Split('\n')) Say(a.Context, line);
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_weapon", "what the game thinks is in your hand",
            (Terminal.ConsoleEventArgs a) =>
            {
                var item = Player.m_localPlayer?.GetCurrentWeapon();
                if (item?.m_shared == null) { Say(a.Context, "в руках ничего нет"); return; }
                // WeaponAffixes.For gives the profile used by the tree, which can differ from the
                // game's own item type and skill shown on the next line.
                var prof = WeaponAffixes.For(item);
                Say(a.Context, $"{item.m_shared.m_name}: тип {item.m_shared.m_itemType}, навык {item.m_shared.m_skillType}");
                Say(a.Context, $"  вид для дерева: {prof.Kind}, группы: {prof.Groups}, категория: {prof.Combat}");
                var tree = WeaponAffixes.TreeSkill(item);
                var treeDmg = StatText.DamageFor(tree);
                var ws = Progress.Current?.Stats;
                Say(a.Context, $"  дерево считает навыком: {tree}");
                // The per-skill damage line prints only when the tree skill maps to a damage stat
                // and stats exist.
                if (treeDmg != null && ws != null)
                    Say(a.Context, $"  урон по навыку ({treeDmg.Value}): {ws.Get(treeDmg.Value):0.###}");
                // Torches get their own line with damage, speed and light stats, plus whether they
                // count as clubs.
                if (ws != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                    Say(a.Context, $"  своя строка факела: урон {ws.Get(Stat.DamagePct, Subjects.Of(Subject.Torch).Slotted()):0.###}, скорость {ws.Get(Stat.Spd_Torch):0.###}, свет {ws.Get(Stat.TorchLightPct):0.###}, дубина: {(WeaponAffixes.TorchIsClub ? "да" : "нет")}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_shield", "- rune shield: pool, on-screen layer, rune scatter",
                (Terminal.ConsoleEventArgs a) =>
            {
                float mx = EnergyShield.Max;
                // A pool of zero or less adds a hint on how to get a shield; the "набирается" flag
                // is appended while it regenerates.
                Say(a.Context, $"щит {EnergyShield.Current:0}/{mx:0}"
                    + (mx <= 0 ? " (щита нет: возьми узлы или подними \"Energy shield for everyone\")" : "")
                    + (EnergyShield.Regenerating ? ", набирается" : ""));
                Say(a.Context, RuneShield.State());
                Say(a.Context, EnergyShield.TextState());
                // Demo runs after the state lines, so the printed state is from before the
                // demonstration.
                RuneShield.Demo();
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_rune", "[text] - show a message in runes, as at night or for points", (Terminal.ConsoleEventArgs a) =>
            {
                // With words after the command they are joined with spaces as the message.
                // Otherwise the localized night-experience text is used with {0} replaced by 25.
                RuneReveal.Show(a.Args.Length > 1 ? string.Join(" ", a.Args.Skip(1)) : L.Id("ui.cmd.night-experience", "Night: +{0}% experience").Replace("{0}", "25"));
                // Reports the last sound played and notes when tree sounds are turned off in the
                // settings.
                Say(a.Context, "весть показана; звук: " + RuneSfx.Last + (Plugin.TreeSounds.Value ? "" : "; звуки дерева выключены в настройках"));
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_portals", "- knowledge portals: links, neighbours, whether one can be taken",
                (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } pr) { Say(a.Context, "нужен персонаж в мире"); return; }
                // With no portals in the tree there is nothing to diagnose, so the loop is
                // skipped.
                if (Tree.Portals.Count == 0) { Say(a.Context, "порталов в дереве нет вовсе"); return; }
                Say(a.Context, $"порталов: {Tree.Portals.Count}, свободных очков: {pr.AvailablePoints}");
                foreach (var id in Tree.Portals)
                {
                    if (!Tree.Nodes.TryGetValue(id, out var n)) { Say(a.Context, $"  {id}: нет в дереве"); continue; }
                    string links = string.Join(", ", n.Links);
                    // Counts allocated neighbours, and separately allocated portals other than
                    // this one. Either kind is treated below as a valid way in.
                    var onTree = n.Links.Where(pr.IsAllocated).ToList();
                    var others = Tree.Portals.Where(x => x != id && pr.IsAllocated(x)).ToList();
                    // Reasons are tested in order and the first true one wins. A portal already
                    // taken shows "уже взят" even when points are zero. CanAllocate is consulted
                    // only after the cheaper checks pass.
                    string why = pr.IsAllocated(id) ? "уже взят"
                        : n.Broken ? "помечен сломанным"
                        : pr.AvailablePoints <= 0 ? "нет свободных очков"
                        : onTree.Count == 0 && others.Count == 0 ? "не взят ни один сосед и ни один другой портал"
                        : pr.CanAllocate(id) ? "можно брать"
                        : "отказ где-то ещё - см. лог";
                    Say(a.Context, $"  {id} «{n.Name}»: связей {n.Links.Count} [{links}]; "
                                 + $"из них взято {onTree.Count}; других взятых порталов {others.Count}; {why}");
                }
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_zone", "[on|off|radius] - the rune zone around a knowledge portal",
                (Terminal.ConsoleEventArgs a) => { Say(a.Context, "the rune zone is not in this build"); }, isCheat: true);

            new Terminal.ConsoleCommand("pt_blast", "- blast trail: how much each one grows and what it is measured by",
                (Terminal.ConsoleEventArgs a) =>
            {
                // Every call flips the trace, so the same command turns it on and off.
                Blasts.Trace = !Blasts.Trace;
                var st = Progress.Current?.Stats;
                // The format has positive, negative and zero sections, and % multiplies by 100. So
                // 0.15 prints "+15%", -0.1 prints "−10%", and missing stats print "0%".
                Say(a.Context, (Blasts.Trace ? "след по взрывам включён" : "след по взрывам выключен")
                    + $"; область действия {st?.Get(Stat.AreaPct) ?? 0:+0.#%;−0.#%;0%}"
                    + $", радиус взрыва бомб {st?.Get(Stat.BlastRadiusPct) ?? 0:+0.#%;−0.#%;0%}"
                    + $", сопротивление взрывам {st?.Get(Stat.BlastResistPct) ?? 0:+0.#%;−0.#%;0%}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_fists", "- what your unarmed attacks actually hit for",
                (Terminal.ConsoleEventArgs a) =>
            {
                var p = Player.m_localPlayer;
                var s = Progress.Current?.Stats;
                if (p == null || s == null) { Say(a.Context, "нужен персонаж"); return; }
                // Prefers the player's unarmed weapon item and falls back to whatever weapon is
                // current.
                var item = p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : p.GetCurrentWeapon();
                if (item?.m_shared == null) { Say(a.Context, "у игры нет оружия кулаков"); return; }
                var skill = Skills.SkillType.Unarmed;
                var prof = WeaponAffixes.For(item, false, true);
                float skillUp = StatText.SkillCenter(skill, s, null);
                // The tree multiplier is OutgoingMult for Unarmed plus the weapon-profile bonus,
                // added together rather than multiplied.
                float mul = Effects.OutgoingMult(skill, false, s, true, skill) + WeaponAffixes.DamageBonus(prof, s);
                // Base damage sums blunt, slash and pierce only; any elemental parts of the item
                // are not counted.
                var b = item.GetDamage(); float baseDmg = b.m_blunt + b.m_slash + b.m_pierce;
                float flat = Effects.BareHandFlat(s);
                float might = s.Get(Stat.AttrMight);
                bool scale = s.Has(Stat.UnarmedMightScale);
                Say(a.Context, $"кулаки: база {baseDmg:0.#} + плоский {flat:0.#}, навык x{skillUp:0.##} (атрибут {StatText.AttrPoints(skill, s, null):0})");
                Say(a.Context, $"  множитель дерева x{mul:0.###}");
                Say(a.Context, $"    урон кулаками {s.Get(Stat.Dmg_Unarmed):0.###}"
                             + $", голой рукой {s.Get(Stat.BareHandDamagePct):0.###}"
                             + $", ближний бой {s.Get(Stat.DamagePct, Subjects.Of(Subject.Melee).Slotted()):0.###}"
                             + $", общий {s.Get(Stat.DamagePct):0.###}"
                             + $"; от Силы ({might:0}) " + (scale ? $"+{might / Mathf.Max(0.01f, Tunables.Of("fists.might.per")):0.#} к плоскому" : "0"));
                // Average hit = (base + flat) x skill x tree multiplier. For example (10 + 3) x
                // 1.2 x 1.5 = 23.4. The crit multiplier is 1 + unarmed crit + general crit.
                Say(a.Context, $"  удар в среднем: {(baseDmg + flat) * skillUp * mul:0.#}"
                             + $", с критом x{1f + s.Get(Stat.CritDamage_Unarmed) + s.Get(Stat.CritDamagePct):0.##}");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_gather", "[log] - how much damage your axe or pick deals to a resource", (Terminal.ConsoleEventArgs a) =>
            {
                // "log" or "след" only toggles the gather trace and skips the whole breakdown.
                if (a.Args.Length > 1 && (a.Args[1] == "log" || a.Args[1] == "след")) { GatherTrace.Toggle(a.Context); return; }

                var p = Player.m_localPlayer;
                var item = p?.GetCurrentWeapon();
                var s = Progress.Current?.Stats;
                if (p == null || item?.m_shared == null || s == null) { Say(a.Context, "нужен персонаж с инструментом в руках"); return; }

                var ownSkill = item.m_shared.m_skillType;
                // The tree skill can differ from the item's own skill; when it does, the reply
                // says which one the resource hit counts as.
                var skill = WeaponAffixes.TreeSkill(item);
                var prof = WeaponAffixes.For(item);
                var dmg = item.GetDamage();
                float sk = p.GetSkills() != null ? p.GetSkills().GetSkillLevel(ownSkill) : 0f;
                // Averages the skill factor linearly from 0.4 at skill 0 to 1 at skill 100,
                // clamped. Skill 50 gives 0.7.
                float skilMul = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(sk / 100f));
                float mul = Effects.OutgoingMult(skill, false, s, false, skill) + WeaponAffixes.DamageBonus(prof, s);

                Say(a.Context, $"{item.m_shared.m_name}: навык {ownSkill} ({sk:0}), вид для дерева {prof.Kind}"
                    + (skill != ownSkill ? $"; удар по ресурсу считается как {skill}" : ""));
                Say(a.Context, $"  база удара: рубка {dmg.m_chop:0.#}, кирка {dmg.m_pickaxe:0.#}"
                    + $"; множитель навыка в среднем x{skilMul:0.##}");
                Say(a.Context, $"  множитель дерева: x{mul:0.###}"
                    + $" (в нём урон по навыку {(StatText.DamageFor(skill) is { } dk ? s.Get(dk).ToString("0.###") : "0")}"
                    + $", общий {s.Get(Stat.DamagePct):0.###}"
                    + $", ближний бой {s.Get(Stat.DamagePct, Subjects.Of(Subject.Melee).Slotted()):0.###})");
                float vr = s.Get(Stat.DamagePct, Subjects.Of(Subject.VsResource).Slotted());
                // VsResource is added to both the tree and ore multipliers, on top of each one's
                // own row, starting from 1.
                float treeMul = 1f + s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted()) + vr;
                float oreMul = 1f + s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted()) + vr;
                Say(a.Context, $"  надбавки по ресурсу: дерево x{treeMul:0.###} (строка «урон по дереву» {s.Get(Stat.DamagePct, Subjects.Of(Subject.VsTree).Slotted()):0.###})"
                             + $", руда x{oreMul:0.###} (строка «урон по руде» {s.Get(Stat.DamagePct, Subjects.Of(Subject.VsOre).Slotted()):0.###})");

                // Expected damage per hit without crits. For example chop 20 x 0.7 x 1.2 x 1.1 ≈
                // 18.5 against wood.
                float wood = dmg.m_chop * skilMul * mul * treeMul;
                float stone = dmg.m_pickaxe * skilMul * mul * oreMul;
                Say(a.Context, $"  за удар в среднем: по дереву {wood:0.#}, по руде {stone:0.#} (без крита)");

                var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                // Casts 20 metres along the camera's view and includes trigger colliders, unlike
                // pt_plant, which ignores them.
                if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 20f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
                {
                    var tree = hit.collider.GetComponentInParent<TreeBase>();
                    var log = hit.collider.GetComponentInParent<TreeLog>();
                    var plate = hit.collider.GetComponentInParent<Destructible>();
                    var ore = hit.collider.GetComponentInParent<MineRock5>();
                    // Checked in order: standing tree, log, ore vein, then generic destructible. A
                    // target that has several of these is reported by the first match.
                    if (tree != null)
                    {
                        // Estimated hits = ceil(health / damage per hit); 100 health at 18.5 per
                        // hit gives 6. Damage of 0.01 or less prints 0 instead of dividing.
                        Say(a.Context, $"  под прицелом дерево: здоровье {tree.m_health:0}, нужен инструмент уровня {tree.m_minToolTier}"
                                     + $" (у тебя {item.m_shared.m_toolTier}); ударов примерно {(wood > 0.01f ? Mathf.CeilToInt(tree.m_health / wood) : 0)}");
                    }
                    else if (log != null)
                    {
                        Say(a.Context, $"  под прицелом ствол: здоровье {log.m_health:0}, нужен уровень {log.m_minToolTier}"
                                     + $"; ударов примерно {(wood > 0.01f ? Mathf.CeilToInt(log.m_health / wood) : 0)}");
                    }
                    else if (ore != null)
                    {
                        Say(a.Context, $"  под прицелом жила: здоровье кладки {ore.m_health:0}, нужен уровень {ore.m_minToolTier}"
                                     + $"; ударов примерно {(stone > 0.01f ? Mathf.CeilToInt(ore.m_health / stone) : 0)}");
                    }
                    else if (plate != null)
                    {
                        Say(a.Context, $"  под прицелом порода: здоровье {plate.m_health:0}, нужен уровень {plate.m_minToolTier}"
                                     + $"; ударов примерно {(stone > 0.01f ? Mathf.CeilToInt(plate.m_health / stone) : 0)}");
                    }
                    else Say(a.Context, "  под прицелом не дерево и не руда");
                }
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_ail", "what the target under the cursor resists and what is built up on it",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "персонажа нет"); return; }
                var hover = p.GetHoverObject();
                // The creature is found from the hover object upward through its parents, so
                // hovering a child collider still finds the Character.
                Character target = hover != null ? hover.GetComponentInParent<Character>() : null;
                if (target == null) { Say(a.Context, "под прицелом нет существа - наведись на него"); return; }
                StatSet s = Progress.Current?.Stats;
                Say(a.Context, $"{Localization.instance.Localize(target.m_name)} · здоровья {target.GetHealth():0}/{target.GetMaxHealth():0}"
                             + (target.IsBoss() ? " · босс" : ""));
                // Only Humanoid targets expose m_damageModifiers here; other characters get the
                // default struct.
                var mods = target is Humanoid hum ? hum.m_damageModifiers : default(HitData.DamageModifiers);
                Say(a.Context, "  держит: огонь " + Resist(mods.m_fire) + " · холод " + Resist(mods.m_frost) + " · молния " + Resist(mods.m_lightning)
                             + " · яд " + Resist(mods.m_poison) + " · дух " + Resist(mods.m_spirit));
                Say(a.Context, "          дробящий " + Resist(mods.m_blunt) + " · рассекающий " + Resist(mods.m_slash) + " · колющий " + Resist(mods.m_pierce));
                Say(a.Context, "  набрано: поджог " + Gauge(AilmentGauges.Kind.Ignite) + " · отравление " + Gauge(AilmentGauges.Kind.Poison)
                             + " · кровотечение " + Gauge(AilmentGauges.Kind.Bleed) + " · обморожение " + Gauge(AilmentGauges.Kind.Chill)
                             + " · шок " + Gauge(AilmentGauges.Kind.Shock));
                // The impale limit comes from the player's stats, which may be null at this point;
                // Impale.LimitOf receives that null as is.
                Say(a.Context, $"           разрушение брони {Corrosion.On(target) * 100f:0}% · проколов {Impale.On(target)} из {Impale.LimitOf(s)}");
                var se = target.GetSEMan();
                // With no status effect manager the list is empty and prints "ничего". Bleeding is
                // checked through Combat rather than through a status effect.
                string now = se == null ? ""
                    : (se.HaveStatusEffect(SEMan.s_statusEffectBurning) ? " горит" : "")
                    + (se.HaveStatusEffect(SEMan.s_statusEffectPoison) ? " отравлен" : "")
                    + (se.HaveStatusEffect(SEMan.s_statusEffectFrost) ? " заморожен" : "")
                    + (Combat.Bleeding(target) ? " кровоточит" : "");
                Say(a.Context, "  сейчас идёт:" + (string.IsNullOrEmpty(now) ? " ничего" : now));
                // Build and Left read stats, so the remaining lines need a non-null stat set; the
                // earlier lines did not.
                if (s == null) { Say(a.Context, "  дерева нет"); return; }
                Say(a.Context, "  накопление из дерева: поджог " + Build(Subject.Burning) + " · отравление " + Build(Subject.Poisoning)
                             + " · кровотечение " + Build(Subject.Bleeding) + " · обморожение " + Build(Subject.Chill)
                             + " · шок " + Build(Subject.Shock) + " · прокол " + Build(Subject.Impale) + " · оглушение " + Build(Subject.Staggering));
                // Dev rows granted with pt_give are listed here, each described by StatText.
                if (Progress.DevAffixes.Count > 0)
                {
                    Say(a.Context, $"  из умной строки ({Progress.DevAffixes.Count}):");
                    foreach (var m in Progress.DevAffixes) Say(a.Context, "    " + StatText.DescribeMod(m));
                }
                // Damage needed for a full gauge scales with the target's base maximum health.
                float need = Ailments.Full * EnemyDifficulty.BaseMaxHealth(target);
                Say(a.Context, "  до недуга осталось урона: огнём " + Left(Subject.Burning, AilmentGauges.Kind.Ignite)
                             + " · ядом " + Left(Subject.Poisoning, AilmentGauges.Kind.Poison)
                             + " · рассекающим " + Left(Subject.Bleeding, AilmentGauges.Kind.Bleed));
                Say(a.Context, "  шкала кормится уроном, который дошёл после сопротивлений: при иммунитете накопление не поможет");

                // Local helpers capture target, s and need from the command body. Build and Left
                // are only reached after the null check on s.
                string Resist(HitData.DamageModifier m)
                {
                    switch (m)
                    {
                        case HitData.DamageModifier.VeryResistant: return "очень стойкий";
                        case HitData.DamageModifier.Immune: return "ИММУНИТЕТ";
                        case HitData.DamageModifier.VeryWeak: return "очень уязвим";
                        case HitData.DamageModifier.Weak: return "уязвим";
                        case HitData.DamageModifier.Resistant: return "стойкий";
                        default: return "обычно";
                    }
                }
                string Gauge(AilmentGauges.Kind k) => (AilmentGauges.Shown(target, k) * 100f).ToString("0") + "%";
                // Build = the slotted build for the given subject plus the general build, shown as
                // a percent; 0.2 + 0.05 shows "25%".
                string Build(Subject who) =>
                    ((s.Get(Stat.AilmentBuildPct, Subjects.Of(who).Slotted()) + s.Get(Stat.AilmentBuildPct)) * 100f).ToString("0") + "%";
                string Left(Subject who, AilmentGauges.Kind k)
                {
                    float build = s.Get(Stat.AilmentBuildPct, Subjects.Of(who).Slotted()) + s.Get(Stat.AilmentBuildPct);
                    // Full cost is divided by 1 + build, floored at 0.01. Remaining cost is full x
                    // (1 - gauge). With need 200 and build 0.25, full is 160, and at a 50% gauge
                    // 80 remains.
                    float full = need / Mathf.Max(0.01f, 1f + build);
                    return $"{full * Mathf.Max(0f, 1f - AilmentGauges.Shown(target, k)):0} ({full:0} всего)";
                }
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_plant", "what plant is under the cursor and why it is what it is", (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "персонажа нет"); return; }
                GameObject go = p.GetHoverObject();
                // Without a hover object, falls back to a 20-metre camera ray that ignores trigger
                // colliders.
                if (go == null)
                {
                    var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                    if (cam == null) { Say(a.Context, "камеры нет"); return; }
                    if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 20f,
                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    { Say(a.Context, "под прицелом ничего нет (подойди ближе)"); return; }
                    go = hit.collider.gameObject;
                }
                Plant plant = go.GetComponentInParent<Plant>();
                Pickable pick = go.GetComponentInParent<Pickable>();
                TreeBase tree = go.GetComponentInParent<TreeBase>();
                // The network view is taken from the Plant first, then the Pickable, then any
                // ZNetView up the hierarchy.
                ZNetView nv = plant?.m_nview ?? pick?.m_nview ?? go.GetComponentInParent<ZNetView>();
                // The prefab name is used only when the view has a ZDO; otherwise the raw object
                // name is shown.
                string model = nv != null && nv.GetZDO() != null ? Utils.GetPrefabName(nv.gameObject) : go.name;
                Say(a.Context, "под прицелом: " + model + " — " + (plant != null ? "росток (Plant)" : pick != null ? "собираемое (Pickable)" : tree != null ? "дерево (TreeBase)" : "не растение"));
                if (pick != null) Say(a.Context, $"  ваниль кладёт за сбор: {pick.m_amount} шт"
                    + " (" + (pick.m_itemPrefab != null ? pick.m_itemPrefab.name : "предмет не задан") + ")"
                    + $", отрастает через {pick.m_respawnTimeMinutes:0.#} мин");
                // Only the first grown prefab is described, with its Pickable amount when it has
                // one.
                if (plant != null && plant.m_grownPrefabs != null && plant.m_grownPrefabs.Length > 0)
                {
                    var grown = plant.m_grownPrefabs[0];
                    var gp = grown != null ? grown.GetComponent<Pickable>() : null;
                    Say(a.Context, "  вырастет в: " + (grown != null ? grown.name : "?")
                             + (gp != null ? $", и оно даст {gp.m_amount} шт" : ", у него нет сбора"));
                }
                if (nv != null)
                {
                    // The returned ZDO is discarded; the line below reads ownership and Credit
                    // data through the view.
                    nv.GetZDO();
                    Say(a.Context, "  хозяин ZDO: " + (nv.IsOwner() ? "этот клиент" : "другой клиент/сервер")
                        + ", метка" + (plant == null && pick == null ? " (чужой механики)" : "") + ": "
                        + (Credit.Known(nv) ? Credit.By(nv) : "нет")
                        + $", скорость роста в метке: {Credit.Bonus(nv, "grow"):0.###}, теснота разрешена: {(Credit.Bonus(nv, "crowd") > 0f ? "да" : "нет")}");
                }
                if (plant != null)
                {
                    // The grow time goes through the reflected private method, so it includes
                    // whatever other code adds to it.
                    Say(a.Context, $"  вердикт: {plant.GetStatus()}, время роста (с нашей прибавкой): {Reflect(plant)} с");
                    Say(a.Context, "  подсказка целиком: " + plant.GetHoverText().Replace("\n", " | "));
                }
                else if (pick != null)
                {
                    // "Picked" is read as the inverse of CanBePicked, and a separate flag says
                    // whether Gathering recorded a harvest.
                    Say(a.Context, "  собрано: " + (!pick.CanBePicked() ? "да, отрастает" : "нет, готово к сбору") + $", отрастание: {pick.m_respawnTimeMinutes} мин"
                             + ", анимация сбора: " + (pick.m_useInteractAnimation ? "есть" : "нет")
                             + ", наш счёт сбора: " + (Gathering.Harvested(pick) ? "да" : "нет"));
                    var hide = pick.m_hideWhenPicked;
                    var zdo = pick.m_nview != null && pick.m_nview.IsValid() ? pick.m_nview.GetZDO() : null;
                    // Compares three sources of picked state: the hide object's visibility, the
                    // private m_picked field, and the ZDO s_picked flag. A mismatch between them
                    // shows up on one line.
                    Say(a.Context, "  прятать при сборе: " + (hide == null ? "НЕЧЕГО (ссылка пуста)" : (hide.activeSelf ? "объект есть, ВИДЕН" : "объект есть, спрятан"))
                             + ", поле m_picked: " + (Reflect2(pick) ? "да" : "нет")
                             + ", метка в мире: " + (zdo != null ? (zdo.GetBool(ZDOVars.s_picked, false) ? "да" : "нет") : "нет ZDO")
                             + $", включён: {pick.m_enabled}");
                    Say(a.Context, "  подсказка целиком: " + pick.GetHoverText().Replace("\n", " | "));
                    int nearby = 0;
                    // FindObjectsOfType scans every active Pickable in the scene, then keeps only
                    // neighbours within 2.5 metres, excluding the inspected one.
                    foreach (var q in UnityEngine.Object.FindObjectsOfType<Pickable>())
                    {
                        if (q == null || q == pick) continue;
                        float d = Vector3.Distance(q.transform.position, pick.transform.position);
                        if (d > 2.5f) continue;
                        Say(a.Context, $"  рядом ещё: {Utils.GetPrefabName(q.gameObject)} в {d:0.##} м, "
                                + (q.CanBePicked() ? "готово к сбору" : "сорвано")
                                + ", модель " + (q.m_hideWhenPicked == null ? "прятать нечего" : (q.m_hideWhenPicked.activeSelf ? "ВИДНА" : "спрятана")));
                        nearby++;
                    }
                    // Sprouts within the same 2.5-metre radius are listed too and add to the same
                    // nearby count.
                    foreach (var q in UnityEngine.Object.FindObjectsOfType<Plant>())
                    {
                        if (q == null) continue;
                        if (Vector3.Distance(q.transform.position, pick.transform.position) > 2.5f) continue;
                        Say(a.Context, $"  рядом ещё росток: {Utils.GetPrefabName(q.gameObject)}, {q.GetStatus()}");
                        nearby++;
                    }
                    int visible = 0;
                    // Counts enabled renderers under the pickable that are not inside the
                    // hide-when-picked object. These would stay visible after picking.
                    foreach (var r in pick.GetComponentsInChildren<Renderer>(false))
                        if (r != null && r.enabled && (hide == null || !r.transform.IsChildOf(hide.transform))) visible++;
                    if (visible > 0) Say(a.Context, $"  ВИДИМЫХ рендереров мимо «прятать при сборе»: {visible}");
                    // The closing note prints only when nothing else is nearby and no stray
                    // renderer was found.
                    if (nearby == 0 && visible == 0) Say(a.Context, "  в этой точке больше ничего нет - модель рисует не мод и не ваниль отсюда");
                }
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_comfort", "where comfort and rested charges come from", (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "персонажа нет"); return; }
                var s = Progress.Current?.Stats;
                bool shelter = p.InShelter();
                int comfort = p.GetComfortLevel();
                // The tree's share is the current comfort minus the last vanilla comfort Effects
                // recorded, and only inside shelter. Comfort 7 over a vanilla 5 gives 2.
                int fromTree = shelter ? comfort - Effects.LastVanillaComfort : 0;
                bool torch = Effects.TorchNear(p);
                bool fire = Effects.NearFire(p.transform.position);
                Say(a.Context, $"в укрытии: {(shelter ? "да" : "нет")}, комфорт по игре: {comfort}"
                    + (shelter ? $" (без дерева было бы {comfort - fromTree})" : " (вне укрытия комфорт всегда 1)"));
                // Shows the flat comfort rows rounded, the increased-percent part times 100, and
                // the torch and fire bonuses, each with whether its source is present.
                Say(a.Context, $"  от дерева: узлы уюта +{(s != null ? Mathf.RoundToInt(s.Flat(Stat.ComfortFlat)) : 0)}, {(s != null ? s.Alt(Stat.ComfortFlat, Form.Inc) * 100f : 0f):0.#}% увеличение"
                    + $", факел +{(s != null ? Mathf.RoundToInt(s.Get(Stat.TorchComfortFlat)) : 0)}"
                    + " (факел в руке или рядом: " + (torch ? "да" : "нет") + ")"
                    + $", костёр +{(s != null ? Mathf.RoundToInt(s.Get(Stat.FireComfortFlat)) : 0)}"
                    + $" (горит рядом: {(fire ? "да" : "нет")}); итого {fromTree}");
                Say(a.Context, $"  отдых: {(Rested.Active ? "есть" : "нет")}, зарядов {Rested.Stacks}"
                    + $", сила x{Rested.Power:0.##}, очков {Rested.Points:0.##}");
                // The timer line appears only while the Rested status effect is active.
                var rested = p.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectRested);
                if (rested != null)
                    Say(a.Context, $"  таймер бодрости: {rested.GetRemaningTime():0} из {rested.m_ttl:0} с");
                Say(a.Context, "  комфорт игра пересчитывает раз в две секунды: после правки узла подожди пару секунд");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_loc", "[seed|reload] - your own translation of the mod, one that survives an update", (Terminal.ConsoleEventArgs a) =>
            {
                string w = a.Args.Length > 1 ? a.Args[1] : "";
                // English or Russian keywords. A bare pt_loc only prints the language and the two
                // folders.
                if (w == "reload" || w == "перечитать") { L.Reload(); Say(a.Context, "перевод перечитан"); return; }
                if (w == "seed" || w == "заготовка")
                {
                    // Seeding can fail on file access, so the exception message is shown instead
                    // of being thrown into the console.
                    try
                    {
                        // Seed returns the path it wrote; Reload runs right after so the new file
                        // is read at once.
                        string where = L.Seed(L.CurrentLanguage());
                        L.Reload();
                        Say(a.Context, "заготовка лежит здесь: " + where);
                        Say(a.Context, "правь правую колонку, потом pt_loc reload - и всё на месте, обновление её не тронет");
                    }
                    catch (Exception e) { Say(a.Context, "не получилось: " + e.Message); }
                    return;
                }
                Say(a.Context, "язык игры: " + L.CurrentLanguage());
                Say(a.Context, "поставляемые переводы: " + L.Dir);
                Say(a.Context, "свои переводы (их обновление не трогает): " + L.UserDir);
                Say(a.Context, "pt_loc seed - положить заготовку, pt_loc reload - перечитать после правки");
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_doors", "which doors are nearby and what the shoulder does to them", (Terminal.ConsoleEventArgs a) =>
            {
                if (Player.m_localPlayer is not { } p) { Say(a.Context, "персонажа нет"); return; }
                foreach (var line in Conveniences.DoorReport(p).Split('\n')) Say(a.Context, line);
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_dmgpanel", "- что окно урона насчитало для голых рук на последнем узле под курсором",
                (Terminal.ConsoleEventArgs a) =>
            {
                Say(a.Context, Preview.Debug);
                // Prints the header and then each preview line as now → next for hit and
                // per-second damage.
                foreach (var l in Preview.Lines)
                    Say(a.Context, $"  {l.Name}: удар {l.HitNow:0.##} → {l.HitNext:0.##}, в секунду {l.DpsNow:0.##} → {l.DpsNext:0.##}");
                // The header also goes to the plugin log; if Plugin.Log is null this is skipped.
                Plugin.Log?.LogInfo("[pt_dmgpanel] " + Preview.Debug);
            }, optionsFetcher: null);

            new Terminal.ConsoleCommand("pt_brew", "what is stamped on the brews, oils and food in the bag", (Terminal.ConsoleEventArgs a) =>
            {
                var inv = Player.m_localPlayer?.GetInventory();
                if (inv == null) { Say(a.Context, "персонажа нет"); return; }
                int found = 0;
                foreach (var it in inv.GetAllItems())
                {
                    // Items without shared data are skipped before any stamp is read.
                    if (it?.m_shared == null) continue;
                    var kind = Brewing.Kind(it);
                    float p = Brewing.Power(it);
                    float k = Brewing.Keep(it);
                    float f = Crafting.Stamped(it, "pt.food");
                    // Only brews and stamped food are listed; an item with neither is skipped.
                    if (kind == BrewKind.None && f <= 0f) continue;
                    var name = Localization.instance.Localize(it.m_shared.m_name);
                    // The crafter name shows only when both a non-zero crafter id and a non-empty
                    // name are present.
                    var who = it.m_crafterID != 0L && !string.IsNullOrEmpty(it.m_crafterName) ? it.m_crafterName : "неизвестно кем";
                    // The brew kind picks the label: mead, potion, otherwise oil. The strength is
                    // shown as a percent, and aging only when it is above 0.
                    string what = kind != BrewKind.None
                        ? $"{(kind == BrewKind.Mead ? "медовуха" : kind == BrewKind.Potion ? "зелье" : "масло")}, крепость +{p * 100f:0.#}%"
                          + (k > 0f ? $", выдержка +{k * 100f:0.#}%" : "")
                        : $"еда, сытность +{f * 100f:0.#}%";
                    Say(a.Context, $"  {name} ×{it.m_stack}: {what}; сделал {who}");
                    found++;
                }
                if (found == 0) Say(a.Context, "в сумке нет ни медовух, ни масел, ни готовой еды с клеймом");
            }, isCheat: true);

            new Terminal.ConsoleCommand("pt_info", "what the character has right now",
            (Terminal.ConsoleEventArgs a) =>
            {
                if (Progress.Current is not { } p) { Say(a.Context, "персонажа нет"); return; }
                // One summary line of level, experience, points and whether free allocation is on.
                Say(a.Context, $"Path of Selnotix 6.0.15: уровень {p.Level}, опыт {p.Xp:0}/{p.XpToNext:0}, "
                             + $"очков {p.AvailablePoints} из {p.TotalPoints}, узлов взято {p.SpentPoints}, "
                             + $"без привязки: {(Progress.FreeAllocation ? "да" : "нет")}");
            }, isCheat: true);
        }
    }
}
