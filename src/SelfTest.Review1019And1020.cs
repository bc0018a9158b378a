/*
 * Two coroutine steps run checks against the live game and report each result through Check, which
 * counts failures in the shared bad field. Each step opens with ErrStart and a reset of bad and
 * ends with ErrStop, so its summary covers only its own errors. Stat checks set rows through Rows,
 * then wait ArenaBumpsMax before reading Progress.Current.Stats. The second step records
 * everything it spawns in made and removes it at the end. It swaps static fields read through
 * reflection and puts them back in finally blocks. Checks that cannot run here are printed through
 * Note or Line and are not counted, while missing internals fail through Check(false, ...).
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Selnotix.Api;
using static PassiveTree.Content;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Rows with no arguments clears the player's stat rows; the step calls it at the start,
    /// between checks and at the end, so no row leaks into the next check.
    /// </summary>
    private static IEnumerator Review1019Step(Player p)
    {
        ErrStart();
        bad = 0;
        Clear(p);
        Rows();

        yield return W(ArenaBumpsMax);
        var pl = Progress.Current?.Stats;
        // A missing config entry gives -1, which fails the 0.75 comparison instead of throwing.
        float mult = Plugin.CraftXpMultiplier != null ? (float)Plugin.CraftXpMultiplier.DefaultValue : -1f;
        Check(Mathf.Abs(mult - 0.75f) < 0.001f,
            $"t1352 craft XP multiplier default {mult:0.##} (expected 0.75)");
        // t1350: a flat row shows its number in Flat, not in Get
        Rows(new Mod(Stat.DamagePct, 45f) { Form = Form.Flat });
        yield return W(ArenaBumpsMax);
        pl = Progress.Current.Stats;
        // A flat row must leave Get within 0.001 of zero and put Flat within 0.01 of 45.
        Check(Mathf.Abs(pl.Get(Stat.DamagePct)) < 0.001f && Mathf.Abs(pl.Flat(Stat.DamagePct) - 45f) < 0.01f,
            $"t1350/t1353 flat +45 damage: Get {pl.Get(Stat.DamagePct):0.###}, Flat {pl.Flat(Stat.DamagePct):0.#} (expected 0, 45)");

        // t1330/t1333/t1334/t1338: crit damage with -200% increased stays non-negative and does not drop with more crit damage
        Rows(new Mod(Stat.CritDamagePct, -2f) { Form = Form.Inc }, new Mod(Stat.CritDamagePct, ArenaBumpsMax));
        yield return W(ArenaBumpsMax);
        // The first reading pairs the -2 increased row with a row of ArenaBumpsMax, and the second
        // pairs it with 0.6; the check needs neither to be negative and the second not below the
        // first, with 0.0001 slack for float error.
        float restrictiveOnly = Progress.Current.Stats.Get(Stat.CritDamagePct);
        Rows(
            new Mod(Stat.CritDamagePct, -2f) { Form = Form.Inc },
            new Mod(Stat.CritDamagePct, 0.6f));
        yield return W(ArenaBumpsMax);
        float withMore = Progress.Current.Stats.Get(Stat.CritDamagePct);
        Check(restrictiveOnly >= -0.0001f && withMore >= restrictiveOnly - 0.0001f,
            $"t1330/t1333/t1334/t1338 crit damage with -200% increased: +30% row {restrictiveOnly:0.###}, +60% row {withMore:0.###} (expected >= 0 and not lower with more crit damage)");

        Rows();
        yield return W(0.2f);

        // t1382: Amber of the First Root measures out Small ring
        var amber = Jewels.Find("PT_Jewel_AmberOfTheFirstRoot");
        // A missing jewel reads as zone -1 in the message and fails.
        Check(amber != null && Mathf.Abs(amber.Zone - 400f) < 0.5f,
            $"t1382 Amber of the First Root zone {(amber?.Zone ?? -1):0} (expected 400, Small)");

        // t1349: own9389 is not a keystone and has an icon
        Tree.Nodes.TryGetValue("own9389", out var too);
        // TryGetValue leaves too null when the node is absent, and the message then says "missing"
        // instead of the size and icon.
        Check(too != null && !string.IsNullOrEmpty(too.Icon) && too.Size != NodeSize.Keystone,
            "t1349 own9389 (fixed in the panel draft; the build gets it with the next tree pull): " +
            (too != null ? $"{too.Size}, icon '{too.Icon}'" : "missing") + " (expected not a keystone, with an icon)");

        // t1305/t1332/t1329: the installed file and the live text
        string lang = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "Localization"), "english.txt");
        // The path is built from the plugin assembly's folder; a null folder falls back to an
        // empty string, which gives a relative path.
        if (File.Exists(lang))
        {
            // A line counts only if it starts with @own, has a tab, and the text after the first
            // tab holds a character in U+0400 to U+04FF, the Cyrillic block.
            int cyr = File.ReadAllLines(lang).Count(l => l.StartsWith("@own") && l.Contains("\t") &&
                l.Split('\t')[1].Any(ch => ch >= 0x0400 && ch <= 0x04FF));
            Check(cyr == 0, $"t1305/t1332 @own lines with Cyrillic in the installed english.txt: {cyr} (expected 0)");
            string bloodStr = File.ReadAllLines(lang).FirstOrDefault(l => l.Contains("blood-per-strength"));
            // The text is only tested for holding the key name, and the tunable must be above
            // zero.
            Check(bloodStr != null && Tunables.Of("endurance.blood-per-strength") > 0f,
                $"t1329 Blood Strength text uses endurance.blood-per-strength = {Tunables.Of("endurance.blood-per-strength"):0.####} (expected > 0)");
        }
        else Note("t1305/t1332/t1329: no Localization/english.txt next to the DLL");

        // t1347: backpack check on demand, without Adventure Backpacks
        bool noThrow = true; string bMsg = "";
        // Any exception is caught and its message goes into the report, so a throw fails the check
        // without stopping the step.
        try { CraftPathfinder.Backpack(Give(p, "CapeDeerHide")); } catch (System.Exception e) { noThrow = false; bMsg = e.Message; }
        Check(noThrow, $"t1347 backpack check without Adventure Backpacks: no exception {noThrow} {bMsg}");

        // t1315: the Humanoid methods our patches rewrote still call IsSwimming
        var isSwimming = AccessTools.Method(typeof(Character), "IsSwimming");
        foreach (string mName in new[] { "UpdateEquipment", "EquipItem" })
        {
            // AccessTools.Method gives null for an unknown name; called then stays false and the
            // check fails.
            var m = AccessTools.Method(typeof(Humanoid), mName);
            bool called = false;
            try
            {
                // GetCurrentInstructions returns the method body with patches applied, and a call
                // or callvirt whose operand is the looked-up IsSwimming method counts as a call.
                called = m != null && PatchProcessor.GetCurrentInstructions(m)
                    .Any(c => (c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call) &&
                              ReferenceEquals(c.operand, isSwimming));
            }
            catch (System.Exception e) { Line("  t1315 IL read failed: " + e.Message); }
            // One check per method name, so this loop can add up to two failures.
            Check(called, $"t1315 Humanoid.{mName} still calls IsSwimming after our patches: {called} (expected True)");
        }

        // t1262: a runaway max health is rebuilt on the monster's first Update
        var m1262 = Mob(p, "Boar", p.transform.position + p.transform.forward * 6f);
        yield return W(0.8f);
        if (m1262 == null) Note("t1262: no Boar");
        else
        {
            // With the AI off, the boar stays idle while its health is forced.
            var ai = m1262.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            // 1e11 is far past the 1e10 bar, so the first reading proves the runaway value took;
            // after Ensure the max must drop below 1e6 and health may exceed it by at most 0.5.
            float runaway = 1e11f;
            EnemyDifficulty.SetScaledMaxHealth(m1262, runaway);
            m1262.SetHealth(runaway);
            float maxBeforeSweep = m1262.GetMaxHealth();
            EnemyDifficulty.Ensure(m1262);
            yield return W(0.2f);
            float maxAfterSweep = m1262.GetMaxHealth();
            Check(maxBeforeSweep > 1e10f && maxAfterSweep < 1e6f && m1262.GetHealth() <= maxAfterSweep + 0.5f,
                $"t1262 runaway max health {maxBeforeSweep:0} -> {maxAfterSweep:0} after the sweep, health {m1262.GetHealth():0} (expected rebuilt below 1e6)");
            // The boar is removed through ZNetScene, so the step leaves no networked creature
            // behind.
            ZNetScene.instance.Destroy(m1262.gameObject);
        }
        m1262 = null;

        // t1336: gear crafted from Deep North materials carries at least the Deep North level
        var kit = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
            r?.m_item != null && r.m_resources != null &&
            r.m_resources.Any(q => q?.m_resItem != null &&
                (q.m_resItem.name == "MooseHide" || q.m_resItem.name == "Gold" || q.m_resItem.name == "NornThread")) &&
            r.m_item.m_itemData.IsEquipable());
        // The recipe is the first whose item is equipable and whose resources include MooseHide,
        // Gold or NornThread; with none, a note is printed and nothing is counted.
        if (kit == null) Note("t1336: no equipable recipe with Deep North materials in this game build");
        else
        {
            var fake = kit.m_item.m_itemData.Clone();
            fake.m_dropPrefab = kit.m_item.gameObject; // never put in the inventory
            // CraftLevel.Of gets the clone, not the recipe's own item data.
            int craftedLvl = CraftLevel.Of(fake);
            int deepLvl = BiomeLevels.Of(Heightmap.Biome.DeepNorth);
            // The check passes when the crafted level is equal to or above the level BiomeLevels
            // gives DeepNorth.
            Check(craftedLvl >= deepLvl,
                $"t1336 {kit.m_item.name} crafted level {craftedLvl} (expected Deep North {deepLvl})");
        }

        // t1317: our HUD pieces are seen as hidden exactly while the game hides the HUD (cutscenes)
        if (Hud.instance != null)
        {
            // The player's own m_userHidden value is saved and restored after one frame, so their
            // HUD setting survives the check.
            bool was = Hud.instance.m_userHidden;
            Hud.instance.m_userHidden = true;
            yield return null; // let Hud.Update run before the flag is dropped again
            bool seen = UiKit.HudHidden();
            Hud.instance.m_userHidden = was;
            Check(seen, $"t1317 HUD hidden by the game reads hidden for our pieces: {seen} (expected True; cutscenes use the same check)");
        }

        // t1324/t1299/t1300: backpack grid height in the inventory
        InventoryGui.instance.Show(null, 1);
        yield return W(1f);
        {
            var playerGrid = InventoryGui.instance.m_playerGrid;
            int rows = Selnotix.Api.Equipment.BackpackRows(p);
            // The expected height is rows times element spacing; for example, 4 rows at spacing 70
            // expect 280, and a miss under 2 passes.
            float expH = rows * playerGrid.m_elementSpace;
            // A missing grid root reads as -1, which fails the comparison.
            float gotH = playerGrid.m_gridRoot != null ? playerGrid.m_gridRoot.rect.height : -1f;
            Check(Mathf.Abs(expH - gotH) < 2f,
                $"t1324/t1299/t1300 backpack grid height {gotH:0} for {rows} rows (expected {expH:0})");
        }
        InventoryGui.instance.Hide();
        yield return W(ArenaBumpsMax);

        // t1327: a jump charges the next attack
        Rows(new Mod(Stat.ChargeNextAttack, 1f) { Form = Form.Flat, Gates = new[] { Gate.On(Trigger.Jump, 2f) } });
        yield return W(0.5f);
        p.AddStamina(999f);
        // Waits up to 2 s in 0.1 s steps for the player to be on the ground before the charge
        // state is read.
        for (float t = 0f; t < 2f && !p.IsOnGround(); t += 0.1f) yield return W(0.1f);
        bool before = ChargedAttacks.Ready;
        // If Jump is not found, ?. skips the call, after stays false and the check fails.
        AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) })?.Invoke(p, new object[] { false });
        yield return W(0.6f);
        bool after = ChargedAttacks.Ready;
        Check(!before && after, $"t1327 jump with Leap Before the Blow: charged before {before}, after {after} (expected False, True)");
        Rows();
        yield return W(0.2f);

        // Notes print but never add to bad, so these items cannot turn the summary into a failure.
        Note("t1356: needs the Alt key held by a real player; shot not possible from a selftest");
        Note("t1348: needs a socketed jewel zone with taken and free nodes; look in game");
        Note("t1364/t1374/t1328/t1314/t1316/t1341/t1301/t1303/t1339/t1318: combat/network/siege flows - covered by their own args or need a second player");
        Note("t1335: KG Item Drawers not installed");

        // An empty note prints a blank line to separate the step's output.
        Note("");
        Clear(p);
        Rows();
        Line("  review1019: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
        Line("  errors: " + ErrStop());
    }

    private static IEnumerator Review1020Step(Player p)
    {
        ErrStart();
        bad = 0;
        Clear(p);
        Rows();
        // God mode keeps the player alive while shards, trees and creatures are made next to them.
        p.SetGodMode(true);
        yield return W(ArenaBumpsMax);

        Vector3 fwd1020 = Fw(p);
        var made = new List<GameObject>(); // everything this check puts into the world; removed after

        // t1403: fortification words in the open book link the term, in English and in Russian
        int enLinks = Wiki.Mark("You are fortified and gain fortification.").Split(new[] { "<link=\"fortification\">" }, System.StringSplitOptions.None).Length - 1;
        // Links are counted as pieces after splitting on the link tag, minus one; two tags give
        // three pieces and a count of 2.
        int ruLinks = Wiki.Mark("Вы получаете укрепление, укреплением и укрепления.").Split(new[] { "<link=\"fortification\">" }, System.StringSplitOptions.None).Length - 1;
        // Only the English count decides the result; the Russian count is reported but not
        // required.
        Check(enLinks >= 2, $"t1403 English 'fortified' and 'fortification' link the Fortification term: {enLinks} link(s) (expected 2); Russian forms linked: {ruLinks} of 3 (the Russian forms load with the Russian language)");

        // t1325: the ore sits on the ground, not 0.4 m under it
        var stone = ZNetScene.instance.GetPrefab("Stone");
        if (stone == null) Line("  t1325: SKIP, no Stone prefab");
        else
        {
            Vector3 spot = Solid(p.transform.position + fwd1020 * 3f);
            float floor = spot.y;
            var ore = UnityEngine.Object.Instantiate(stone, spot - Vector3.up * 0.4f, Quaternion.identity);
            made.Add(ore);
            AzuriteDropsAboveGround.inVein++;
            // inVein is raised around OnCreateNew and lowered in finally, so the counter returns
            // to its old value even when the call throws.
            try { ItemDrop.OnCreateNew(ore); } finally { AzuriteDropsAboveGround.inVein--; }
            float lifted = ore.transform.position.y;
            // The ore starts 0.4 below the floor, and a lift to 0.29 or more over it passes, which
            // leaves 0.01 of slack against the 0.30 in the message.
            Check(lifted >= floor + 0.29f,
                $"t1325 ore made 0.4 m under the surface by a vein: lifted to {lifted - floor:+0.00;-0.00} m over the ground (expected at least +0.30)");
        }

        // t1341: Rested is left alone with plenty of time and extended when it runs short
        var sem = p.GetSEMan();
        sem.AddStatusEffect(SEMan.s_statusEffectRested, true);
        yield return W(ArenaBumpsMax);
        var rested = sem.GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
        if (rested == null) Line("  t1341: SKIP, no Rested effect");
        else
        {
            var updateTtl = AccessTools.Method(typeof(SE_Rested), "UpdateTTL");
            // First case: with 100000 s left and time 0, UpdateTTL must leave both values
            // unchanged.
            rested.m_ttl = 100000f; rested.m_time = 0f;
            updateTtl.Invoke(rested, null);
            bool stayed = Mathf.Approximately(rested.m_ttl, 100000f) && rested.m_time == 0f;
            // Second case: ttl 100 at time 95 leaves 5 s, and the remaining time after UpdateTTL
            // must be above 5.
            rested.m_ttl = 100f; rested.m_time = 95f; // 5 s left: extended
            updateTtl.Invoke(rested, null);
            float extended = rested.m_ttl - rested.m_time;
            Check(stayed && extended > 5f, $"t1341 Rested with 100000 s left keeps it at a less comfortable spot: {stayed}; with 5 s left it is extended to {extended:0} s (expected True, > 5)");
            // Rested is removed so later checks start without it.
            sem.RemoveStatusEffect(SEMan.s_statusEffectRested, true);
        }
        sem = null;

        // t1314: a widened swing spends its one impact on the tree, not on bare ground
        var HWidened = AccessTools.Field(typeof(Blasts), "widened");
        // The nested type is named with + as reflection spells nested classes.
        var widenedPrefix = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Blasts+WidenedHitPoints"), "Prefix");
        var beech1314 = ZNetScene.instance.GetPrefab("Beech1");
        // A missing field, prefix or prefab counts as a failure, not a skip.
        if (HWidened == null || widenedPrefix == null || beech1314 == null)
        {
            Check(false, $"t1314 widened swing check unavailable (field {HWidened != null}, prefix {widenedPrefix != null}, beech {beech1314 != null})");
        }
        else
        {
            var tree = UnityEngine.Object.Instantiate(beech1314, Solid(p.transform.position + fwd1020 * 6f + Vector3.right * 4f), Quaternion.identity);
            made.Add(tree);
            var ground = new GameObject("PT_review1020_ground");
            made.Add(ground);
            yield return W(0.5f);
            var attack = new Attack();
            // The shared static is swapped for this attack and restored in finally, so a throw
            // still puts back the old value.
            var wasWidened = HWidened.GetValue(null);
            bool over; bool intoTree; int went;
            try
            {
                HWidened.SetValue(null, attack);

                var pass = new List<Attack.HitPoint> { new Attack.HitPoint { go = tree } };
                // A false return from a Harmony prefix skips the original method: ground after a
                // touched tree must return false, while tree after ground must return true and
                // empty pass2.
                over = (bool)widenedPrefix.Invoke(null, new object[] { attack, pass, ground });
                var pass2 = new List<Attack.HitPoint> { new Attack.HitPoint { go = ground } };
                intoTree = (bool)widenedPrefix.Invoke(null, new object[] { attack, pass2, tree });
                went = pass2.Count;
            }
            finally { HWidened.SetValue(null, wasWidened); }
            Check(!over && intoTree && went == 0,
                $"t1314 widened swing: bare ground after a tree touched {over}, tree after bare ground kept {intoTree}, ground touches left {went} (expected False, True, 0 - one impact on the tree)");
            tree = null;
            ground = null;
        }
        HWidened = null;
        widenedPrefix = null;

        // t1364: Shield Charge sets off an Armour Shard in its path
        Clear(p);
        var shield1364 = Give(p, "ShieldWood");
        if (shield1364 != null) p.EquipItem(shield1364, true);
        yield return W(0.4f);
        var inLane = AccessTools.Method(typeof(ShieldOps), "Created");
        var chargeDirField = AccessTools.Field(typeof(ShieldOps), "chargeDir");
        var rammedField = AccessTools.Field(typeof(ShieldOps), "rammedTargets");
        if (inLane == null || chargeDirField == null || rammedField == null)
        {
            Check(false, "t1364 charge internals not found");
        }
        else
        {
            var at = p.GetCenterPoint() + fwd1020 * 1.1f; // inside the armour shard lane
            var shard = CreatedTargets.Create(CreatedKind.ArmourShard, at, 10f, p);
            yield return W(0.6f);
            if (shard == null) Line("  t1364: SKIP, no Armour Shard made here");
            else
            {
                // Health is read from the ZDO, with the body's m_health as the default, and reads
                // -1 when the view or body is missing.
                float healthBefore = shard.View != null && shard.View.IsValid() && shard.Body != null ? shard.View.GetZDO().GetFloat(ZDOVars.s_health, shard.Body.m_health) : -1f;
                // chargeDir is set and rammedTargets cleared by reflection before Created runs, so
                // touches from earlier charges do not count.
                chargeDirField.SetValue(null, fwd1020);
                var touched = rammedField.GetValue(null);
                touched.GetType().GetMethod("Clear")?.Invoke(touched, null);
                inLane.Invoke(null, new object[] { p, shield1364, Progress.Current.Stats });
                yield return W(1f);
                // The shard counts as set off when it is null or gone from CreatedTargets.all;
                // otherwise its health must have fallen.
                bool broken = shard == null || !CreatedTargets.all.Contains(shard);
                float healthAfter = !broken && shard.View != null && shard.View.IsValid() ? shard.View.GetZDO().GetFloat(ZDOVars.s_health, shard.Body.m_health) : -1f;
                Check(broken || (healthAfter >= 0f && healthAfter < healthBefore),
                    $"t1364 Shield Charge passing an Armour Shard: set off {broken}, health {healthBefore:0.#} -> {healthAfter:0.#} (expected set off or hit)");
                // A shard that survived is faded out so it does not stay in the world.
                if (!broken && shard != null) CreatedTargets.Fade(shard, false);
            }
            shard = null;
        }

        Clear(p);
        shield1364 = null; inLane = null; chargeDirField = null; rammedField = null;

        // t1295: Field Dressing drops the carcass's own drops
        var lootOf = AccessTools.Method(AccessTools.TypeByName("PassiveTree.CraftHunter"), "LootOf");
        var deer = RcSpawn("Deer", p.transform.position + fwd1020 * 8f, -fwd1020);
        if (lootOf == null || deer == null) Line("  t1295: SKIP, " + (lootOf == null ? "no LootOf" : "no Deer"));
        else
        {
            // A result of any other type becomes null under as, which fails the check.
            var loot = lootOf.Invoke(null, new object[] { deer }) as HashSet<string>;
            bool own = loot != null && loot.Contains("DeerMeat") && loot.Contains("DeerHide");
            bool strangers = loot != null && (loot.Contains("Stone") || loot.Contains("Wood") || loot.Contains("SwordIron"));
            Check(own && !strangers,
                $"t1295 Field Dressing loot of a deer: {(loot != null ? string.Join(AgComma, loot) : AgNone)} (expected its own drops, no Stone/Wood/SwordIron)");
            ZNetScene.instance.Destroy(deer.gameObject);
        }

        // t1318: a food block on the right does not move when the adrenaline bar fills
        var hud1318 = Hud.instance;
        // The check is skipped when the HUD or its adrenaline bar is missing or max adrenaline is
        // zero.
        if (hud1318 == null || !hud1318.m_adrenalineBarRoot || p.GetMaxAdrenaline() <= 0f) Line($"  t1318: SKIP, no adrenaline bar here (max adrenaline {p.GetMaxAdrenaline()}) - covered in play");
        else
        {
            // One of the two meats is eaten, so a food slot is filled while the block's position
            // is measured.
            Give(p, "CookedLoxMeat"); var food = Give(p, "CookedLoxMeat"); if (food != null) p.EatFood(food);
            HudCells.Dirty();
            yield return W(ArenaFlat);
            var before = HudCells.ScreenRect;
            p.AddAdrenaline(p.GetMaxAdrenaline());
            yield return W(0.4f);
            var after = HudCells.ScreenRect;
            yield return W(ArenaFlat);
            // Three readings, before the fill, 0.4 s after it and after a further ArenaFlat wait,
            // must all keep xMin within 2 of the first.
            var later = HudCells.ScreenRect;
            Check(Mathf.Abs(after.xMin - before.xMin) < 2f && Mathf.Abs(later.xMin - before.xMin) < 2f,
                $"t1318 food block x {before.xMin:0} -> {after.xMin:0} while the adrenaline bar fills -> {later.xMin:0} (expected the same)");
        }

        // remove everything this check put into the world
        foreach (var g in made)
        {
            if (g == null) continue;
            var nv = g.GetComponent<ZNetView>();
            // Networked objects are claimed and destroyed through ZNetScene; the rest go through
            // Object.Destroy, and entries already destroyed are skipped.
            if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(g); }
            else UnityEngine.Object.Destroy(g);
        }
        Clear(p);
        Rows();
        Line("  review1020: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // A line that is reported but not counted: a check this run cannot make.
    private static void Note(string what) => Line(what.Length == 0 ? "" : "  note: " + what);
}
