/*
 * Runs in-game self-tests as coroutines that drive the live game and report each result as a text
 * line, counting failures toward a per-test OK or FAIL summary. The inventory test hooks game
 * methods through a private Harmony instance, listens to the Unity log, and snapshots every
 * Transform to find which objects appear while windows open, close and sit idle. Other tests
 * compare cached and uncached weapon classification, step a frame gate and the profile save
 * throttle through real frames, inspect two crafting station prefabs, and check point budgets and
 * weapon potential against fixed expected values. Each step brackets its work with ErrStart and
 * ErrStop, and the video helpers spawn, fight and remove creatures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Diffs the current Transforms against a snapshot keyed by instance ID, logs what appeared
    /// grouped by where it sits, and returns how many of the new transforms are RectTransforms.
    /// FindObjectsOfTypeAll also returns inactive objects, so hidden UI still counts. Example: a
    /// new panel with three new children gives 4 fresh transforms but only 1 subtree root, since
    /// only the panel's parent predates the snapshot.
    /// </summary>
    private static int P69Creators(System.Collections.Generic.Dictionary<int, UnityEngine.Transform> before, string what)
    {
        var fresh = new System.Collections.Generic.List<UnityEngine.Transform>();
        foreach (var t in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Transform>())
            if (t != null && !before.ContainsKey(t.GetInstanceID())) fresh.Add(t);
        var ids = new System.Collections.Generic.HashSet<int>(fresh.Select(t => t.GetInstanceID()));
        int ui = fresh.Count(t => t is RectTransform);
        // a creation root is a new transform whose parent was not also new
        var roots = fresh.Where(t => t.parent == null || !ids.Contains(t.parent.GetInstanceID())).ToList();
        Line("  " + what + ": " + fresh.Count + " new transforms (" + ui + " UI), " + roots.Count + " new subtrees");
        // roots grouped by their path, the biggest groups first
        foreach (var g in roots.GroupBy(t => P69Path(t, 4) + (t is RectTransform ? "" : " [3D]")).OrderByDescending(x => x.Count()).Take(12))
        {
            // Only the first member of each group is inspected; its subtree count includes itself
            // and inactive children, and at most five non-Transform component types are listed.
            var t = g.First();
            int subtree = t.GetComponentsInChildren<UnityEngine.Transform>(true).Length;
            var comps = string.Join(",", t.GetComponents<Component>().Where(c => c != null && !(c is UnityEngine.Transform)).Select(c => c.GetType().Name).Take(5));
            Line("    " + g.Count().ToString().PadLeft(4) + " x " + g.Key + "  (" + subtree + " transforms each; " + comps + "; active " + t.gameObject.activeInHierarchy + ")");
        }
        // The returned count is what the idle check treats as new UI, so 3D objects created in the
        // same window never fail it.
        return ui;
    }

    /// <summary>
    /// Drives the inventory window through closed, repeated open and close, idle, crafting tab,
    /// appearance tab and reopen phases, adding one to bad for each failed expectation. The
    /// counters p69Font and p69Attach grow over the whole run, so each phase reads them as a
    /// difference between two points.
    /// </summary>
    private static System.Collections.IEnumerator Perf1269(Player p)
    {
        if (nt == null) nt = new System.Text.StringBuilder();
        // With no Out folder set, the report goes under the BepInEx config folder with a fixed
        // file prefix.
        if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out) ? System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "pov-newtry") : Out;
        ErrStart();
        // Counters are reset before the log handler is attached, so warnings from earlier tests
        // never leak into this run.
        p69Logs = p69Attach = p69Font = 0; p69FontTargets.Clear();
        Application.logMessageReceived += P69Log;
        // A dedicated Harmony ID lets UnpatchSelf in the finally block remove exactly the hooks
        // this run added.
        var h = new Harmony("pov.selftest.perf1269");
        var gui = InventoryGui.instance;
        int bad = 0;
        try
        {
            // Leaving here still runs the finally block, which detaches the log handler and
            // removes the hooks, but the summary and file write after it do not run.
            if (gui == null) { Line("  ! no InventoryGui"); bad++; yield break; }
            // Starting from a closed window makes the first measured open a cold one.
            if (gui.m_animator.GetBool("visible")) gui.Hide();
            yield return W(0.5f);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int wrapped = P69Wrap(h);
            Line("  wrapped " + wrapped + " hooks in " + sw.ElapsedMilliseconds + " ms; equipment system " + (Gear.Module.On ? "on" : "off") + ", skipped visual attaches so far " + Gear.MissingAttach.Skipped);
            yield return W(0.5f);
            yield return P69Measure("world, inventory closed", 120);
            P69Closed("closed, before the first open");
            int fontOpen0 = p69Font, attachOpen0 = p69Attach;
            for (int i = 0; i < 5; i++) { gui.Show(null); yield return W(0.6f); gui.Hide(); yield return W(0.5f); }
            int dFont = p69Font - fontOpen0, dAtt = p69Attach - attachOpen0;
            // Five cycles must add no font warnings and no missing attach lines; anything counted
            // before the first open is excluded by taking the difference.
            bool okFive = dFont == 0 && dAtt == 0;
            if (!okFive) bad++;
            Line("  5x open/close: TMP font warnings " + dFont + (p69FontTargets.Count > 0 ? " [" + string.Join(AgComma, p69FontTargets) + "]" : "") + ", missing attach lines " + dAtt + " (expected 0 and 0)" + (okFive ? "" : "  ! FAIL"));
            gui.Show(null); yield return W(ArenaFlat);
            if (!InventoryGui.IsVisible()) { Line("  ! inventory did not open"); bad++; yield break; }
            // with the inventory and the equipment window open, count what gets created: per frame, and what accumulates
            int ui0 = P69UiObjects();
            // Real time is used so a paused or slowed game clock does not change the measured
            // rate.
            float t0 = Time.realtimeSinceStartup;
            var snap = P69Snapshot();
            int draws0 = Gear.Module.CurrentSheet?.Doll?.Draws ?? 0;
            yield return P69Measure("inventory + equipment window open, idle", 120);
            yield return W(1f);
            int ui1 = P69UiObjects();
            float secs = Time.realtimeSinceStartup - t0;
            // The divisor has a floor of 0.1 s against a zero interval; example: 100 UI objects
            // rising to 130 over 3 s gives 10.0/s.
            float perSec = (ui1 - ui0) / Mathf.Max(0.1f, secs);
            int drawsIdle = (Gear.Module.CurrentSheet?.Doll?.Draws ?? 0) - draws0;
            // The portrait rate is only reported; exceeding 11 per second does not add to bad.
            Line("  portrait draws while idle: " + drawsIdle + " in " + secs.ToString("0.0") + " s (" + (drawsIdle / Mathf.Max(0.1f, secs)).ToString("0.0") + "/s, expected <= 11)");
            int newUi = P69Creators(snap, "created while open and idle (window 1)");
            // Window 1 may include one-off creation from the open itself and is only logged;
            // window 2 starts from a fresh snapshot and must create no UI transforms and must not
            // raise the UI count.
            snap = P69Snapshot(); t0 = Time.realtimeSinceStartup; int ui2 = P69UiObjects();
            yield return W(2.5f);
            int newUi2 = P69Creators(snap, "created while open and idle (window 2)");
            float secs2 = Time.realtimeSinceStartup - t0;
            bool okIdle = newUi2 <= 0 && P69UiObjects() - ui2 <= 0;
            if (!okIdle) bad++;
            Line("  UI objects while open and idle: " + ui0 + " -> " + ui1 + " in " + secs.ToString("0.0") + " s (" + perSec.ToString("0.0") + "/s, new " + newUi + "), then " + ui2 + " -> " + P69UiObjects() + " in " + secs2.ToString("0.0") + " s (new " + newUi2 + ", expected 0)" + (okIdle ? "" : "  ! FAIL"));
            // the crafting tab
            try { gui.OnTabCraftPressed(); } catch { }
            yield return W(0.4f);
            yield return P69Measure("inventory open, crafting tab", 120);
            // the appearance tab of the enlarged window
            var s69 = Gear.Module.CurrentSheet;
            if (s69 != null)
            {
                int f0 = p69Font;
                s69.ShowAppearance(true); yield return W(0.6f);
                yield return P69Measure("equipment window, appearance tab", 120);
                s69.ShowAppearance(false); yield return W(ArenaBumpsMax);
                // Only font warnings raised between showing and hiding the appearance tab count
                // here.
                bool okApp = p69Font - f0 == 0;
                if (!okApp) bad++;
                Line("  appearance tab: TMP font warnings " + (p69Font - f0) + " (expected 0)" + (okApp ? "" : "  ! FAIL"));
            }
            else Line("  (no equipment window: system off or hosted by another mod)");
            gui.Hide(); yield return W(0.6f);
            yield return P69Measure("world again, inventory closed", 120);
            // The first P69Closed result, taken before any open, is only logged; this one, after
            // the window was used, counts as a failure when false.
            if (!P69Closed("closed after using the window")) bad++;
            // reopen: the portrait must be back like on a cold open
            gui.Show(null); yield return W(0.8f);
            var d69 = Gear.Module.CurrentSheet?.Doll;
            Line("  reopened: portrait " + (d69 == null ? "none" : d69.Running() + ", coverage " + d69.LastCoverage) + " (expected active, coverage > 0)");
            // A missing portrait is reported as none but not counted; an existing one must be
            // awake and have a positive coverage.
            if (d69 != null && (d69.Asleep || d69.LastCoverage <= 0)) { bad++; Line("  ! FAIL reopened portrait"); }
            gui.Hide(); yield return W(0.6f);
            // Over the whole run only missing attach lines fail; the font total is printed for
            // reference, since the phases above already judged their own share.
            bool okAll = p69Attach == 0;
            if (!okAll) bad++;
            Line("  whole run: TMP font warnings " + p69Font + ", missing attach lines " + p69Attach + " (expected 0), visual attaches skipped by MissingAttach " + Gear.MissingAttach.Skipped + (okAll ? "" : "  ! FAIL"));
        }
        finally
        {
            // These steps run on every exit, including the early yield break and an exception, so
            // no hook or log handler outlives the test.
            p69On = false; h.UnpatchSelf(); Application.logMessageReceived -= P69Log;
            try { if (gui != null && InventoryGui.IsVisible()) gui.Hide(); } catch { }
        }
        Line("  perf1269 " + (bad == 0 ? "OK" : bad + " FAIL"));
        Line("  errors: " + ErrStop());
        // A failed write of the report file is ignored.
        try { System.IO.File.WriteAllText(ntBase + "-perf1269.txt", nt.ToString()); } catch { }
    }

    // Test 70: the weapon-kind cache is exact. The cached path is the live one; the uncached reads of the
    // same items, taken cold after a forget, are the old behaviour. Any disagreement is a bug that changes which
    // affixes a weapon takes, so it is hard failure. Spread over frames so it does not take a long frame itself.
    private static System.Collections.IEnumerator PerfHygieneStep(Player p)
    {
        ErrStart();
        int items = 0, checks = 0, bad = 0; string firstBad = null;
        // Clearing the cache first means the first warm read of each profile fills it and the
        // second reads it back, so both the filling and the hit are compared.
        WeaponAffixes.ForgetCache();
        // every weapon kind the rule knows, no mark, and a few odd marks, crossed with the four combat states:
        // the mark is one field on the item, the combat state is a parameter, so the two can combine any way
        var marks = new System.Collections.Generic.List<string>(System.Enum.GetNames(typeof(WeaponKind)));
        // The null entry tests an item with no mark at all, the other two a mark that is not an
        // enum name.
        marks.AddRange(new[] { (string)null, "NotAKind", "3" });
        foreach (var obj in ObjectDB.instance.m_items)
        {
            var drop = obj != null ? obj.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null) continue;   // every item, not a pocket of them
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = obj;   // For resolves the shared data by name, which a clone may not return
            items++;
            // Clone may hand back the item's own table, so copy it rather than mutate the shared one
            item.m_customData = item.m_customData != null ? new System.Collections.Generic.Dictionary<string, string>(item.m_customData) : new System.Collections.Generic.Dictionary<string, string>();
            foreach (var mark in marks)
            {
                // Removing the key before each mark keeps the previous mark from staying on when
                // the next one is null.
                item.m_customData.Remove("PathOfSelnotix.WeaponKind");
                if (mark != null) item.m_customData["PathOfSelnotix.WeaponKind"] = mark;
                for (int combat = 0; combat < 4; combat++)
                {
                    // The two low bits of combat select the state: 0 neither, 1 blocking, 2 wild,
                    // 3 both.
                    bool blocking = (combat & 1) != 0, wild = (combat & 2) != 0;
                    WeaponAffixes.NoCache = true;
                    // The cold read bypasses the cache; NoCache is switched back off before the
                    // two warm reads.
                    var cold = WeaponAffixes.For(item, blocking, wild, p);
                    WeaponAffixes.NoCache = false;
                    var warm = WeaponAffixes.For(item, blocking, wild, p);
                    var warm2 = WeaponAffixes.For(item, blocking, wild, p);
                    // checks grows by one per item, mark and state; with an enum of five names an
                    // item yields 8 marks times 4 states, 32 checks.
                    checks++;
                    if (cold.Kind != warm.Kind || cold.Groups != warm.Groups || cold.Combat != warm.Combat
                        || warm.Kind != warm2.Kind || warm.Groups != warm2.Groups || warm.Combat != warm2.Combat)
                    {
                        bad++;
                        // Only the first mismatch is kept in detail; later ones only add to bad.
                        if (firstBad == null) firstBad = obj.name + " mark " + (mark ?? "-") + " v" + combat + ": " + cold.Kind + "/" + cold.Groups + "/" + cold.Combat + " vs " + warm.Kind + "/" + warm.Groups + "/" + warm.Combat;
                    }
                }
            }
            // Items skipped at the null check do not advance items, so the pause falls after every
            // 200 checked items.
            if (items % 200 == 0) yield return null;
        }
        // Leaves the cache on for the live game after the loop.
        WeaponAffixes.NoCache = false;
        // The line also fails when no item was checked, so an empty item list cannot pass.
        Line("  weapon kind cache: " + items + " items, " + checks + " profiles, mismatches " + bad + " (expected 0)" + (firstBad != null ? " first: " + firstBad : "") + (bad == 0 && items > 0 ? "" : "  ! FAIL"));
        // the frame gate: far starts pass up to the cap in one frame, a near repeat does not, a pattern cue
        // always does, and the next frame starts afresh; the cap and the near distance come from the tunables
        var gate = new FxFrameGate(2, new[] { 1 });
        var where = p.transform.position;
        // The cap is rounded and kept at 1 or more, so a tunable of 0.4 still allows one start.
        int cap = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("fx.frame-cap")));
        float near = Tunables.Of("fx.frame-near");
        // Waiting one frame makes all the calls below fall in a single fresh frame of the gate.
        yield return null;
        int passed = 0;
        // Each start lies near + 1 further along than the one before; with near 2 they sit at 0,
        // 3, 6 and so on, all beyond the near distance, so only the cap can stop them. Of cap + 3
        // tries, exactly cap must pass.
        for (int i = 0; i < cap + 3; i++)
            if (gate.Pass(0, where + Vector3.right * (near + 1f) * i)) passed++;
        // This start is 0.1 from the first one at the player's position, well inside the near
        // distance, so it must be refused.
        bool dup = gate.Pass(0, where + Vector3.forward * 0.1f);
        int pattern = 0;
        // Repeated pattern cues on the second channel at one spot must all pass, even with the
        // first channel already at its cap.
        for (int i = 0; i < cap + 3; i++) if (gate.Pass(1, where)) pattern++;
        yield return null;
        // One frame later, a start at a spot refused before must pass again.
        bool again = gate.Pass(0, where);
        bool ok = passed == cap && !dup && pattern == cap + 3 && again;
        Line("  fx frame gate: far starts in one frame passed " + passed + " (expected " + cap + "), near repeat passed " + dup + " (expected False), pattern cue passed " + pattern + " (expected " + (cap + 3) + "), next frame passed " + again + " (expected True)" + (ok ? "" : "  ! FAIL"));
        // the profile save throttle: two requests inside the window are one save, a third 1.5 seconds later is
        // pending, and Now saves it
        var before = ProfileSave.Saves;
        // start and firstAt use unscaled time; firstAt stays -1 when no save happens within the
        // polling window, which fails the check below.
        float start = Time.unscaledTime, firstAt = -1f;
        ProfileSave.Request("perfhygiene a");
        yield return new WaitForSecondsRealtime(0.3f);
        ProfileSave.Request("perfhygiene b");
        // Polls every 0.02 s for up to 3 s and stops as soon as the save counter moves.
        for (float t = 0f; t < 3f && ProfileSave.Saves == before; t += 0.02f) yield return new WaitForSecondsRealtime(0.02f);
        if (ProfileSave.Saves > before) firstAt = ProfileSave.LastSaveAt - start;
        yield return new WaitForSecondsRealtime(1.5f);
        // After a further 1.5 s, second counts all saves since the first request; 1 means the
        // request 0.3 s later was folded into the same save.
        int second = ProfileSave.Saves - before;
        ProfileSave.Request("perfhygiene c");
        // A fresh request right after must be pending, and Now must leave nothing pending.
        bool pendingLike = ProfileSave.Pending;
        ProfileSave.Now("perfhygiene now");
        bool pendingNow = ProfileSave.Pending;
        // Example of a pass: one save 1.0 s after the first request, pending True before Now and
        // False after.
        bool ok2 = second == 1 && firstAt >= 0f && firstAt <= 1.15f && pendingLike && !pendingNow;
        Line("  profile save: two requests -> " + second + " save(s) (expected 1), " + firstAt.ToString("0.00") + " s after the first (expected <= " + 1f.ToString("0.0") + "); pending " + pendingLike + " -> after Now " + pendingNow + " (expected True -> False)" + (ok2 ? "" : "  ! FAIL"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Spawns a Greydwarf facing the given direction with 100000 health and its MonsterAI disabled,
    /// so it stands still as a target.
    /// </summary>
    private static Character GhostDummy(Vector3 at, Vector3 facing)
    {
        var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
        var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(facing));
        var c = go.GetComponent<Character>();
        c.SetMaxHealth(100000f); c.SetHealth(100000f);
        var ai = go.GetComponent<MonsterAI>();
        if (ai != null) ai.enabled = false;
        return c;
    }

    private static void Gone(Character c)
    {
        // Removes the creature through ZNetScene, and does nothing when the creature or the scene
        // is gone.
        if (c != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject);
    }

    // spawns a real creature at a place, snapped to the ground, for the videos
    private static Character VideoSpawn(string prefab, Vector3 at, Vector3 facing, float hp)
    {
        var pre = ZNetScene.instance.GetPrefab(prefab);
        // A missing prefab is reported and gives null, so callers must check the result.
        if (pre == null) { Say("  ! no prefab " + prefab); return null; }
        // When no solid height is found, the given height is kept.
        if (ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
        var c = Object.Instantiate(pre, at, Quaternion.LookRotation(facing)).GetComponent<Character>();
        c.SetMaxHealth(hp); c.SetHealth(hp);
        return c;
    }

    private static void VideoGone(Character c)
    {
        // Same removal as Gone.
        if (c != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject);
    }

    // the player moves onto the target and attacks it, carrying whatever weapon is already held; for the videos
    private static System.Collections.IEnumerator VideoFight(Player me, Func<Character> target, float seconds, float reach)
    {
        // Runs on real time so the duration holds at any game speed; the target is fetched through
        // the delegate every frame, so a replaced target is followed.
        float end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end)
        {
            var t = target();
            if (me == null) yield break;
            if (t != null && !t.IsDead())
            {
                // Distance is measured flat, with height ignored.
                Vector3 d = t.transform.position - me.transform.position; d.y = 0f;
                // Only a gap wider than reach plus 1.5 moves the player; with reach 2, a target 5
                // away puts the player 2 from it, while one 3 away leaves the player in place.
                if (d.magnitude > reach + 1.5f)
                {
                    var pos = t.transform.position - d.normalized * reach;
                    if (ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000)) pos.y = h;
                    me.transform.position = pos;
                    var rb = me.GetComponent<Rigidbody>();
                    // The rigidbody is moved as well and its velocity cleared, so the body starts
                    // at the new spot at rest.
                    if (rb != null) { rb.position = pos; rb.linearVelocity = Vector3.zero; }
                }
                // Turning is skipped under 0.1 m, where the direction is too short to give a
                // rotation.
                if (d.sqrMagnitude > 0.01f) { me.transform.rotation = Quaternion.LookRotation(d); me.SetLookDir(d.normalized); }
                // Stamina is topped up every frame so attacks do not stall on it; a new attack
                // starts only when none is running.
                me.AddStamina(999f);
                if (!me.InAttack()) me.StartAttack(t, false);
            }
            yield return null;
        }
    }

    // 45 - Piece icons: the two station pieces must render like the rest - no upgrade arrow, the model's own icon,
    //   and a station icon that is the same one.
    private static System.Collections.IEnumerator PieceIconsStep(Player p)
    {
        ErrStart();
        int bad = 0;
        // Each pair is a station prefab and the text its icon texture name must contain.
        foreach (var (prefab, model) in new[] { ("PT_RuneCarverTable", "runecarver-table-icon"), ("PT_AzuriteKiln", "azurite-kiln-icon") })
        {
            var obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var piece = obj != null ? obj.GetComponent<Piece>() : null;
            var station = obj != null ? obj.GetComponent<CraftingStation>() : null;
            // The station icon must be the very same sprite as the piece icon, unless the prefab
            // has no station at all.
            bool ok = piece != null && !piece.m_isUpgrade
                   && piece.m_icon != null && piece.m_icon.texture.name.Contains(model)
                   && (station == null || station.m_icon == piece.m_icon);
            if (!ok) bad++;
            Line(string.Format("  {0}: upgrade arrow {1}, piece icon {2}, station icon {3} (expected arrow False, PassiveTree.model.{4}.png 64x64, station the same){5}",
                prefab, piece?.m_isUpgrade, jhu(piece?.m_icon), station != null ? jhu(station.m_icon) : "no station", model, ok ? "" : "  ! FAIL"));
        }
        Line("  piece icons: " + (bad == 0 ? "OK" : bad + " bad"));
        Line("  errors: " + ErrStop());
        yield break;
    }

    // the factory value of a setting: the runtime factory default if there is one, else the config default
    private static object Factory(BepInEx.Configuration.ConfigEntryBase e)
    {
        // The lookup key joins section and key with a slash; a null runtime default falls back to
        // the config entry's own default.
        return RuntimeSettings.FactoryDefault(e.Definition.Section + "/" + e.Definition.Key) ?? e.DefaultValue;
    }

    // 91 - Numbers (1105): the point budget is the per-source numbers times the per-source caps,
    // and every number is the shipped default while no config says otherwise
    private static System.Collections.IEnumerator Points1105Step(Player p)
    {
        ErrStart();
        // exBad is reset here and read by the summary, so it counts only this step's failed
        // checks.
        exBad = 0;
        // Each setting is checked twice: its factory value and the value in force must both equal
        // the shipped number.
        Ex((int)Factory(Plugin.PointsPerMonolith) == 3 && Plugin.PointsPerMonolith.Value == 3,
            "points per rune monolith: factory default " + Factory(Plugin.PointsPerMonolith) + ", in force " + Plugin.PointsPerMonolith.Value + " (3 and 3 expected)");
        // The monolith budget must be the monolith count times 3 points.
        Ex(Monoliths.PointsCap == Monoliths.Cap * 3, "monolith budget " + Monoliths.PointsCap + " = " + Monoliths.Cap + " monoliths x 3");
        // dungeons are counted per kind, up to a cap on the total counted
        Ex((int)Factory(Plugin.DungeonsPerKind) == 8 && Plugin.DungeonsPerKind.Value == 8,
            "dungeons counted per kind: factory default " + Factory(Plugin.DungeonsPerKind) + ", in force " + Plugin.DungeonsPerKind.Value + " (8 and 8 expected)");
        Ex((int)Factory(Plugin.MaxDungeonsCounted) == 36 && Plugin.MaxDungeonsCounted.Value == 36 && Dungeons.PointsCap == 36,
            "dungeons counted at most: factory default " + Factory(Plugin.MaxDungeonsCounted) + ", in force " + Plugin.MaxDungeonsCounted.Value + ", dungeon budget " + Dungeons.PointsCap + " (36 expected)");
        Ex((int)Factory(Plugin.PointsPerBoss) == 4 && Plugin.PointsPerBoss.Value == 4 && Progress.BossPointsCap == Dungeons.BossesTotal * 4,
            "points per slain boss: factory default " + Factory(Plugin.PointsPerBoss) + ", in force " + Plugin.PointsPerBoss.Value + ", boss budget " + Progress.BossPointsCap + " (" + Dungeons.BossesTotal + " x 4)");
        // Level points are taken for one fewer than the maximum level.
        int levels = Plugin.TreePointsForLevels(Plugin.MaxLevel.Value - 1);
        Line("  budget: levels " + levels + " (max level " + Plugin.MaxLevel.Value + "), "
            + "bosses " + Progress.BossPointsCap + " (" + Dungeons.BossesTotal + " x " + Plugin.PointsPerBoss.Value + "), "
            + "monoliths " + Monoliths.PointsCap + ", dungeons " + Dungeons.PointsCap + " (at most " + Plugin.MaxDungeonsCounted.Value + " counted, " + Plugin.DungeonsPerKind.Value + " per kind); "
            + "content " + Progress.ContentCap + ", total " + (levels + Progress.ContentCap));
        // The content cap must be exactly monoliths plus dungeons plus bosses; only the grand
        // total of 315 is fixed, so the sources could shift between each other as long as it
        // holds.
        Ex(Progress.ContentCap == Monoliths.PointsCap + Dungeons.PointsCap + Progress.BossPointsCap && levels + Progress.ContentCap == 315,
            "content cap " + Progress.ContentCap + " follows the sources; total budget " + (levels + Progress.ContentCap) + " (315 expected: 199 + 44 + 36 + 36)");
        Line("  points1105: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        yield break;
    }

    // 94 - Weapon potential (1201): a base weapon is full, an affix costs, and the maximum comes
    //   back when the affix goes, nothing written in between
    private static System.Collections.IEnumerator Potential1201Step(Player p)
    {
        ErrStart();
        // acBad is reset so the summary counts only this step's problems; Clear runs before and
        // after so the sword does not stay behind.
        acBad = 0;
        Clear(p);
        var item = GiveRaw(p, "SwordIron");
        var def = PassiveTree.Loot.LootCatalog.Find("gear.potential");
        // The last tier is used, and a missing definition or tier skips every check below but the
        // first.
        var tier = def?.Tiers?.LastOrDefault();
        Ac(item != null && def != null && tier != null, "an iron sword and the potential affix are at hand");
        if (item != null && def != null && tier != null)
        {
            // Removing the stored potential makes the item read as a fresh one.
            item.m_customData.Remove("pt.potential");
            RunicCraft.Potential.Of(item, out int curBase, out int maxBase);
            Ac(curBase == 65 && maxBase == 65, "a fresh item is full: " + curBase + " / " + maxBase);
            // A fixed seed of 7 makes the roll repeatable, so the re-enchant below can be expected
            // to give the same maximum.
            var env = PassiveTree.Loot.LootRoller.Enchant(item, def, tier, new System.Random(7), out string note);
            Ac(env != null, "the affix is on the item" + (note != null ? " (" + note + ")" : ""));
            // The envelope is written to the item and its affix cache invalidated, so the next
            // read sees the affix.
            if (env != null) { env.Write(item); ItemAffixes.Invalidate(item); }
            RunicCraft.Potential.Of(item, out int cur, out int max);
            // Has must be false: the raised maximum is read off the affix, with nothing stored on
            // the item.
            Ac(max > maxBase && cur == max && !RunicCraft.Potential.Has(item), "with the affix the maximum is higher, nothing is written yet: " + cur + " / " + max);
            // take the affix off, the maximum comes back
            var env2 = PassiveTree.Loot.GearEnvelope.Of(item);
            // Removes every affix with this definition's ID, then writes the envelope back.
            if (env2 != null) { env2.Affixes.RemoveAll(a => a.Def == def.Id); env2.Write(item); }
            ItemAffixes.Invalidate(item);
            // Stores the current as 15 below the with-affix maximum; example: with a maximum of 80
            // the stored pair is 65 of 80.
            RunicCraft.Potential.Set(item, cur - 15, max);
            RunicCraft.Potential.Of(item, out int cur2, out int max2);
            // With the affix gone the test expects the 15 spent to carry over to the base: 65 less
            // 15 gives 50.
            Ac(max2 == 65, "the affix is gone - the maximum is the base again: " + max2 + " (was " + max + " with it)");
            Ac(cur2 == 50, "what is left is the base less the 15 spent: " + cur2);
            // and back on
            var env3 = PassiveTree.Loot.LootRoller.Enchant(item, def, tier, new System.Random(7), out string _);
            if (env3 != null) { env3.Write(item); ItemAffixes.Invalidate(item); }
            RunicCraft.Potential.Of(item, out int cur3, out int max3);
            // With the same affix back the maximum must match the earlier one and still show the
            // 15 spent, for example 65 of 80.
            Ac(max3 == max && cur3 == max - 15, "the affix back: " + cur3 + " / " + max3);
        }
        Clear(p);
        Line("  potential1201: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        yield break;
    }
}
