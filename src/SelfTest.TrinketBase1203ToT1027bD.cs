/*
 * Runs self-test steps as Unity coroutines that yield timed waits so the game can apply each
 * change before it is read back. Each step saves the settings or player state it touches, drives
 * the game through its own calls and reflection, records every check through TbCheck, Ac or
 * B1027d, and restores state at the end. Ac and B1027d count their failures in acBad and
 * b1027dBad, and every step ends by printing that count together with the errors collected between
 * ErrStart and ErrStop. The profiler is a Harmony prefix and postfix pair that share u22Stack and
 * u22Stats and record nothing while u22On is false. U22Wrap must patch the methods before any time
 * is recorded, and U22Report only reads the totals gathered so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Progress = PassiveTree.Progress;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// 1203 §3: every trinket in the game has its stats on our rows.
        /// Each is put on one at a time, activated and read back from the
        /// game, and the live rows must be exactly the table's rows.
        /// </summary>
        private static IEnumerator TrinketBase1203Step(Player p)
        {
            // ErrStart begins collecting errors that ErrStop returns for the summary line. acBad
            // is zeroed, and the empty Rows and Clear keep mods from earlier steps out of the
            // readings.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            // Every item with a full-adrenaline status that Trinkets.Is accepts is listed by
            // prefab name. The list is sorted, so the order of the log is stable.
            var all = ObjectDB.instance.m_items.Select(g => g != null ? g.GetComponent<ItemDrop>() : null)
                .Where(d => d != null && d.m_itemData?.m_shared?.m_fullAdrenalineSE != null
                            && Trinkets.Is(d.m_itemData))
                .Select(d => d.gameObject.name).OrderBy(n => n).ToList();
            int covered = 0;
            foreach (var name in all)
            {
                var it = GiveRaw(p, name);
                yield return null;
                // An item that could not be given is skipped without being counted, which leaves
                // covered below all.Count and fails the final check.
                if (it == null) continue;
                if (!TrinketBase.Covers(it))
                {
                    Line("  ! not in the table: " + name);
                    p.GetInventory().RemoveItem(it);
                    continue;
                }
                covered++;
                var want = TrinketBase.Rows(it);
                var se = it.m_shared.m_fullAdrenalineSE;
                // The status hash is used for both removing and looking up the trinket's status.
                int hash = se.NameHash();

                // Equipping alone may start the trinket's status. It is removed, the received list
                // is cleared by reflection and the rows are emptied, so the pool maxima read next
                // are the baseline before activation.
                p.UnequipAllItems();
                yield return W(0.2f);
                p.EquipItem(it, true);
                yield return W(ArenaBumpsMax);
                p.GetSEMan().RemoveStatusEffect(hash, true);
                yield return W(0.1f);
                (AccessTools.Field(typeof(TrinketEffects), "received").GetValue(null) as System.Collections.IList)?.Clear();
                Rows(Array.Empty<Mod>());
                yield return W(0.8f);
                float hp0 = p.GetMaxHealth(), st0 = p.GetMaxStamina(), ei0 = p.GetMaxEitr();

                // Read once: the activation, the rows and the timer below all
                // use these same stats.
                var stats = Progress.Current.Stats;
                // Strength is computed once from the same stats as Activate, and it scales both
                // the expected row values and the expected pool growth.
                var strength = TrinketEffects.Strength(stats, true, false);
                bool ok = TrinketEffects.Activate(p, stats);
                yield return W(0.6f);
                var on = TrinketEffects.Mods(p).ToList();
                int matched = 0;
                // A wanted row counts as matched when some live mod has the same Key and Form, a
                // value within 0.0005 of the scaled value, and the same Overs in order, with null
                // treated as empty.
                foreach (var m in want)
                    if (on.Any(g => g.Key == m.Key && g.Form == m.Form
                                    && Mathf.Abs(g.Value - TrinketEffects.ScaleValue(m.Key, m.Value, strength)) < 0.0005f
                                    && (g.Overs ?? new Subject[0]).SequenceEqual(m.Overs ?? new Subject[0]))) matched++;

                // The status the game sees must carry the same timer and nothing else
                var live = p.GetSEMan().GetStatusEffect(hash) as SE_Stats;
                // Remaining time is m_ttl minus m_time. A missing status gives 0, which also fails
                // emptyTimer.
                float ttl = live != null ? live.m_ttl - live.m_time : 0f;
                float expect = TrinketEffects.Seconds(it, se, stats, false);
                // The game's status must be a bare timer: every regen multiplier at 1, no armor,
                // speed, skill or up-front pool values, and no damage mods. The effect must come
                // from the rows alone.
                bool emptyTimer = live != null
                                  && live.m_healthRegenMultiplier == 1f && live.m_staminaRegenMultiplier == 1f
                                  && live.m_eitrRegenMultiplier == 1f && live.m_addArmor == 0f
                                  && live.m_speedModifier == 0f && live.m_skillLevel == 0
                                  && live.m_mods.Count == 0 && live.m_healthUpFront == 0f
                                  && live.m_staminaUpFront == 0f;

                // A pool row must actually move the maximum the game shows
                float dh = p.GetMaxHealth() - hp0, ds = p.GetMaxStamina() - st0, de = p.GetMaxEitr() - ei0;
                // These are unscaled sums of the flat pool rows. The check below multiplies them
                // by strength and allows 1 point of shortfall.
                float wantH = want.Where(m => m.Key == Stat.MaxHealthFlat).Sum(m => m.Value);
                float wantS = want.Where(m => m.Key == Stat.MaxStaminaFlat).Sum(m => m.Value);
                float wantE = want.Where(m => m.Key == Stat.MaxEitrFlat).Sum(m => m.Value);

                string text = string.Join(" / ", want.Select(m => PassiveTree.UI.ItemTooltip.StripTags(StatText.DescribeMod(m))));
                // Besides every wanted row being matched, the live count must equal the wanted
                // count, so an extra live mod also fails the check.
                Ac(ok && matched == want.Length && on.Count == want.Length,
                   $"{name}: {matched}/{want.Length} rows live ({on.Count} in all) - {text}");
                // The live timer may differ from TrinketEffects.Seconds by less than 1.5 s, which
                // absorbs the waits since activation.
                Ac(emptyTimer && Mathf.Abs(ttl - expect) < 1.5f,
                   $"{name}: the game's status is an empty timer, {ttl:0.#} s of {expect:0.#}");
                // The pool check runs only for trinkets that have at least one max-pool row.
                if (wantH + wantS + wantE > 0f)
                    Ac(dh >= wantH * strength - 1f && ds >= wantS * strength - 1f && de >= wantE * strength - 1f,
                       $"{name}: pools grew by health {dh:0.#}/{wantH}, stamina {ds:0.#}/{wantS}, eitr {de:0.#}/{wantE}");

                // The cleanup mirrors the setup: the status is removed, the items are unequipped,
                // the trinket is taken out and the rows are emptied before the next trinket.
                p.GetSEMan().RemoveStatusEffect(hash, true);
                p.UnequipAllItems();
                yield return W(0.2f);
                p.GetInventory().RemoveItem(it);
                Clear(p);
                Rows(Array.Empty<Mod>());
                yield return W(0.2f);
            }
            // Coverage passes only when at least 15 trinkets were found and every one of them was
            // in the table.
            Ac(covered >= 15 && covered == all.Count,
               $"every trinket of the game is on our rows: {covered}/{all.Count}");
            Line("  trinketbase1203: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Shows a trinket's tooltip in its own cell and holds it, so the
        /// world behind it settles before the shot is taken.
        /// </summary>
        private static IEnumerator TrinketTip(ItemDrop.ItemData it, float seconds)
        {
            var grid = InventoryGui.instance.m_playerGrid;
            var inv = grid.GetInventory();
            int width = inv.GetWidth();
            UITooltip tt = null;
            UITooltip.HideTooltip();
            yield return null;
            // Grid elements are in row-major order, so element i is at column i % width and row i
            // / width. With width 8, i = 10 is cell (2, 1). ReferenceEquals picks the exact item
            // instance.
            for (int i = 0; i < grid.m_elements.Count; i++)
                if (ReferenceEquals(inv.GetItemAt(i % width, i / width), it)) { tt = grid.m_elements[i].m_tooltip; break; }
            if (tt == null) { Line("  ! no cell for " + it.m_shared.m_name); yield break; }
            // CreateItemTooltip is called by reflection to fill this cell's tooltip for the item.
            AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(grid, new object[] { it, tt });
            // The cell's tooltip stays disabled while it is held, and every exit after this point
            // enables it again.
            tt.enabled = false;
            tt.OnHoverStart(tt.gameObject);
            if (UITooltip.m_tooltip == null) { tt.enabled = true; Line("  ! no tooltip for " + it.m_shared.m_name); yield break; }
            UITooltip.m_tooltip.SetActive(true);
            var corners = new Vector3[4];
            (tt.transform as RectTransform).GetWorldCorners(corners);
            // GetWorldCorners fills the corners as bottom-left, top-left, top-right and
            // bottom-right. The tooltip is therefore placed GbClear to the right of the cell's
            // top-right corner, then clamped onto the screen.
            UITooltip.m_tooltip.transform.position = corners[2] + new Vector3(GbClear, 0f, 0f);
            if (UITooltip.m_tooltip.transform.childCount > 0)
                Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0).transform as RectTransform);
            PassiveTree.UI.ItemTooltip.RefreshCurrent();
            // Unscaled time keeps the hold at the requested length even when the game's time scale
            // is changed.
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until)
            {
                // The tooltip is shown again on every frame in case something else hid it during
                // the hold.
                if (UITooltip.m_tooltip != null && !UITooltip.m_tooltip.activeSelf) UITooltip.m_tooltip.SetActive(true);
                yield return null;
            }
            UITooltip.HideTooltip();
            tt.enabled = true;
        }

        /// <summary>
        /// 1203/1227 §2: each trinket with an activation effect is listed
        /// with what its tooltip leaves in the text below the stats, and the
        /// trinkets are then shown one at a time for a screenshot.
        /// </summary>
        private static IEnumerator TrinketLook1203Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            // Unlike the base step there is no Trinkets.Is filter, so every item with a
            // full-adrenaline status is listed.
            var all = ObjectDB.instance.m_items.Select(g => g != null ? g.GetComponent<ItemDrop>() : null)
                .Where(d => d != null && d.m_itemData?.m_shared?.m_fullAdrenalineSE != null)
                .Select(d => d.gameObject.name).OrderBy(n => n).ToList();
            Line("  trinkets with an activation effect: " + all.Count + " - " + string.Join(AgComma, all));
            int clean = 0; var left = new List<string>();
            foreach (var name in all)
            {
                var it = GiveRaw(p, name);
                yield return null;
                if (it == null) continue;
                // Whatever the effect leaves unread in the text below the stats
                // is what the rows do not cover.
                var below = PassiveTree.UI.ItemTooltip.UnknownProbe(it);
                var se = it.m_shared.m_fullAdrenalineSE;
                // Each line shows the maximum adrenaline, the status duration, the localized
                // tooltip text without tags and flattened to one line, and how many pieces are
                // left below the stats.
                Line($"  {name}: adrenaline {it.m_shared.m_maxAdrenaline:0.#}, {se.m_ttl:0.#} s | {PassiveTree.UI.ItemTooltip.StripTags(Localization.instance.Localize(se.GetTooltipString() ?? "")).Trim().Replace("\n", " / ")} | left below: {below.Count}");
                if (below.Count == 0) clean++; else left.Add(name + ": " + string.Join(" / ", below));
                p.GetInventory().RemoveItem(it);
            }
            // The check fails when there are no trinkets at all. Only the first four leftovers are
            // quoted.
            Ac(all.Count > 0 && clean == all.Count,
               $"no trinket leaves its effect in the orange text below: {clean}/{all.Count} {string.Join("; ", left.Take(4))}");

            // The trinkets are shown one at a time with their tooltip and photographed.
            var shots = all.Where(n => n.StartsWith("Trinket")).ToList();
            var items = shots.Select(n => GiveRaw(p, n)).Where(i => i != null).ToList();
            yield return null;
            InventoryGui.instance.Show(null, 1);
            yield return W(0.6f);
            foreach (var it in items)
            {
                var name = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                // TrinketTip runs as its own coroutine on the player and holds the tip for 2.4 s.
                // The 0.4 s wait lets the tip appear and settle before Shot.
                p.StartCoroutine(TrinketTip(it, 2.4f));
                yield return W(0.4f);
                yield return Shot("trinket-" + name, 0.8f);
                yield return W(1.6f);
            }
            InventoryGui.instance.Hide();
            yield return W(ArenaBumpsMax);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  trinketlook1203: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>Whether the item is a hall map room.</summary>
        private static bool HallMapItems_IsRoom(ItemDrop.ItemData it)
        {
            return PassiveTree.Encounters.HallMaps.HallMapItems.IsRoom(it);
        }

        /// <summary>
        /// One 1027b-d line, prefixed like every other selftest check.
        /// </summary>
        private static void B1027d(bool ok, string text)
        {
            if (!ok) b1027dBad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        /// <summary>
        /// 1027 sections 2-4: the stat groups of a skill-only bow profile
        /// and of a staff profile, then each listed weapon is put through
        /// its own check with the grip it is expected to have.
        /// </summary>
        private static IEnumerator T1027bDStep(Player p)
        {
            ErrStart();
            b1027dBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            bool godWas = p.InGodMode();
            p.SetGodMode(true);
            try
            {
                // The bow profile carries only the Shooting group, yet its stat groups must
                // include TwoHanded. The staff profile is built with TwoHanded, yet its stat
                // groups must not include it.
                var sheet = WeaponAffixes.StatGroups(new WeaponProfile(WeaponKind.Bows, WeaponGroup.Shooting, CombatCategory.Ranged));
                var staff = WeaponAffixes.StatGroups(new WeaponProfile(WeaponKind.ElementalMagic, WeaponGroup.TwoHanded | WeaponGroup.Magical, CombatCategory.Spell));
                B1027d((sheet & WeaponGroup.TwoHanded) != 0 && (staff & WeaponGroup.TwoHanded) == 0,
                    $"stat groups: skill-only bow profile {sheet} (two-handed expected), staff profile {staff} (no grip expected)");

                // Each weapon runs inside Safe under its own label, so one failing weapon does not
                // stop the others.
                foreach (var (name, twoHanded) in new[] {
                    ("BowFineWood", true), ("CrossbowArbalest", true), ("SledgeIron", true),
                    ("StaffFireball", false), ("SwordIron", false)})
                    yield return Safe("t1906 " + name, B1027dWeapon(p, name, twoHanded));
            }
            finally
            {
                // Clearing in finally removes the step's mods even when the iterator is disposed
                // early.
                Clear(p);
                Rows(Array.Empty<Mod>());
                p.SetGodMode(godWas);
            }
            Line("  t1027b-d: " + (b1027dBad == 0 ? "OK" : b1027dBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// True while the given tooltip is not the current one.
        /// </summary>
        private static bool HoldTip(UITooltip __instance) => UITooltip.m_current != __instance;

        /// <summary>
        /// Profile prefix: starts a frame for the method being entered.
        /// </summary>
        private static void U22Pre(MethodBase __originalMethod)
        {
            // The prefix records a frame holding the method, the start timestamp, the managed
            // memory in use, and zero child ticks and child bytes.
            if (!u22On) return;
            u22Stack.Push((__originalMethod, System.Diagnostics.Stopwatch.GetTimestamp(),
                           GC.GetTotalMemory(false), 0, 0));
        }

        /// <summary>
        /// Profile postfix: closes the innermost frame for the method left
        /// and charges its totals to the method and to its caller.
        /// </summary>
        private static void U22Post(MethodBase __originalMethod)
        {
            if (!u22On || u22Stack.Count == 0) return;
            var f = u22Stack.Pop();
            // A popped frame that belongs to another method means the stack no longer follows the
            // call nesting. The whole stack is dropped rather than charging time to the wrong
            // frames.
            if (f.m != __originalMethod) { u22Stack.Clear(); return; }
            // Self time is the elapsed ticks minus the ticks spent in children, converted to ms
            // with Stopwatch.Frequency. For example, 5000 ticks with 2000 in children at a
            // frequency of 10,000,000 gives 0.3 ms. Memory deltas are floored at 0, because a
            // collection can lower the total.
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - f.ts;
            long db = Math.Max(0L, GC.GetTotalMemory(false) - f.b0);
            u22Stats.TryGetValue(f.m, out var cur);
            u22Stats[f.m] = (cur.ms + (dt - f.ch) * 1000.0 / System.Diagnostics.Stopwatch.Frequency,
                             cur.bytes + Math.Max(0L, db - f.cb), cur.n + 1);
            // Tuples on the stack cannot be edited in place, so the caller's frame is popped and
            // pushed back with this call's total ticks and bytes added. Those amounts are later
            // subtracted from the caller's own totals.
            if (u22Stack.Count > 0) { var p = u22Stack.Pop(); u22Stack.Push((p.m, p.ts, p.b0, p.ch + dt, p.cb + db)); }
        }

        /// <summary>
        /// Patches every method we declare in the listed classes with the
        /// profile pair - skipping coroutines and the compiler's own methods.
        /// </summary>
        private static int U22Wrap(Harmony h)
        {
            // The prefix is set to run first and the postfix last among the patches on a method,
            // so the measured span includes the other patches.
            var pre = new HarmonyMethod(typeof(SelfTest), nameof(U22Pre)){ priority = Priority.First };
            var post = new HarmonyMethod(typeof(SelfTest), nameof(U22Post)){ priority = Priority.Last };
            // The draw paths are the menu work: the classes their methods run in.
            string[] scope = { "PassiveTree.UI.TreeWindow", "PassiveTree.UI.CraftFog", "PassiveTree.UI.CraftTree",
                               "PassiveTree.Wiki", "PassiveTree.StatText", "PassiveTree.Progress",
                               "PassiveTree.Masteries", "PassiveTree.UI.MasteryPresentation",
                               "PassiveTree.CraftProgress", "PassiveTree.UI.UiKit" };
            int n = 0;
            foreach (var t in typeof(Plugin).Assembly.GetTypes())
            {
                // Types are matched by name prefix, so nested types, whose full names continue
                // with "+", are patched too. Open generic types are skipped.
                if (t == null || t.IsGenericTypeDefinition || t.FullName == null
                    || !scope.Any(s => t.FullName.StartsWith(s))) continue;
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                                                 | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Methods without a body, such as abstract or extern ones, cannot be patched
                    // and are skipped.
                    if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                    // A coroutine method only builds its iterator, and its work runs later in
                    // MoveNext, so timing the call itself would measure nothing useful.
                    if (m.ReturnType == typeof(System.Collections.IEnumerator)) continue;
                    // Methods with by-ref or pointer parameters are left out.
                    if (m.GetParameters().Any(pa => pa.ParameterType.IsByRef || pa.ParameterType.IsPointer)) continue;
                    // The compiler's own halves of coroutines and lambdas cannot be
                    // profiled by name - their owners are inside this list too.
                    if (m.Name.Contains("<")) continue;
                    // Patches that Harmony rejects are skipped silently, and only successful
                    // patches are counted in the result.
                    try { h.Patch(m, prefix: pre, postfix: post); n++; } catch { /* not patchable - skip */ }
                }
            }
            return n;
        }

        /// <summary>Prints the top spenders of memory and time from the current totals.</summary>
        private static void U22Report(string what)
        {
            // The report reads the totals gathered so far and does not reset them. Sizes are
            // printed in MB, which is bytes divided by 1048576, with the top 12 methods by
            // allocation and the top 8 by time.
            Line($"    top by allocation in {what}:");
            foreach (var kv in u22Stats.OrderByDescending(k => k.Value.bytes).Take(12))
                Line($"      {kv.Value.bytes / 1048576.0,7:0.00} MB {kv.Value.ms,8:0.0} ms {kv.Value.n,7} x  {kv.Key.DeclaringType?.FullName?.Replace("PassiveTree.", "")}.{kv.Key.Name}");
            Line("    top by time:");
            foreach (var kv in u22Stats.OrderByDescending(k => k.Value.ms).Take(8))
                Line($"      {kv.Value.ms,8:0.0} ms {kv.Value.bytes / 1048576.0,7:0.00} MB {kv.Value.n,7} x  {kv.Key.DeclaringType?.FullName?.Replace("PassiveTree.", "")}.{kv.Key.Name}");
        }
    }
}
