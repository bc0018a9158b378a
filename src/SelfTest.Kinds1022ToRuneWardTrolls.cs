/*
 * Three self-test coroutines that yield waits so the game can run between steps. Kinds1022 forces
 * Russian to compare item labels and stat lines with fixed text, then restores the language in a
 * finally. It also screenshots a tooltip held open by a temporary Harmony patch and checks that
 * the hover camera follows a backpack helmet only while its option is ticked. KitSetup1105 runs
 * developer kits one after another, clearing the bag and nearby stations between them, checks what
 * each leaves behind, and then rolls the passive tree back. RuneWardTrolls compares a warded troll
 * with an unwarded one for each damage type and prints the numbers without judging them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>rare item labels and stat lines in English and Russian, the frozen tooltip, and the hover camera on a helmet in the backpack.</summary>
    private static IEnumerator Kinds1022(Player p)
    {
        // ErrStart is paired with the ErrStop call in the final line, whose result is printed as
        // the error summary.
        ErrStart();
        var bad = 0;
        // Clear and Rows are called again just before the summary, so the test is bracketed by the
        // same setup.
        Clear(p);
        Rows();
        yield return W(0.3f);
        // GiveRaw results are checked for null only in the rarity loop below; the label checks use
        // them as they are.
        var sceptre = GiveRaw(p, "PT_SceptrePious");
        var pick = GiveRaw(p, "PickaxeAntler");
        var spear = GiveRaw(p, "SpearFlint");
        var club = GiveRaw(p, "Club");
        foreach (var it in new[] { sceptre, pick, spear, club })
        {
            if (it != null) Rarity.Set(it, ItemRarity.Rare);
        }
        // English is checked first as a baseline; the club label appears only in the message and
        // is not part of the condition.
        var label = UI.ItemTooltip.LabelProbe(sceptre);
        Check(label == "Rare Sceptre", "t1509 en sceptre label: '" + label + "' (expected 'Rare Sceptre'); club: '" + UI.ItemTooltip.LabelProbe(club) + "'", ref bad);
        // The previous forced language is saved so the outer finally can restore it and reload
        // even if a step throws.
        var oldLanguage = L.Force;
        L.Force = "russian";
        L.Reload();
        try
        {
            var ruSceptre = UI.ItemTooltip.LabelProbe(sceptre);
            var ruPick = UI.ItemTooltip.LabelProbe(pick);
            var ruSpear = UI.ItemTooltip.LabelProbe(spear);
            var ruClub = UI.ItemTooltip.LabelProbe(club);
            // The four expected labels use three different adjective endings, so the check covers
            // agreement with each noun rather than one fixed word.
            Check(ruSceptre == "Редкий скипетр" && ruPick == "Редкая кирка" && ruSpear == "Редкое копьё" && ruClub == "Редкая дубина",
                "t1509 ru labels: '" + ruSceptre + "', '" + ruPick + "', '" + ruSpear + "', '" + ruClub + "' (expected Редкий скипетр, Редкая кирка, Редкое копьё, Редкая дубина)", ref bad);
            // Each pair is a modifier and its expected text. The bleeding line is built from the
            // shared LumAbsFloor constant, so changing that constant changes the expected 7%.
            var lines = new (Mod, string)[]
            {
                (Mod.Over_(Stat.DamagePct, 0.04f, new[] { Subject.Frost }), "4% увеличение урона от холода"),
                (Mod.Over_(Stat.AilmentDamagePct, 0.06f, new[] { Subject.Burning }), "6% увеличение урона горения"),
                (Mod.Over_(Stat.AilmentBuildPct, LumAbsFloor, new[] { Subject.Bleeding }), "7% увеличение шанса кровотечения"),
                (Mod.Over_(Stat.DamagePct, 0.1f, new[] { Subject.Axes }), "10% увеличение урона топоров"),
                (Mod.Over_(Stat.DamagePct, 0.08f, new[] { Subject.Physical }), "8% увеличение физического урона"),
            };
            foreach (var (mod, expected) in lines)
            {
                // Output goes through Plain before comparing, while the English check further down
                // strips tags with a regex instead.
                var line = Plain(StatText.DescribeMod(mod));
                Check(line == expected, "t1509 ru line: '" + line + "' (expected '" + expected + "')", ref bad);
            }
            InventoryGui.instance?.Show(null, 1);
            // Polls every 0.2 s for about 4 s until the inventory is visible and its player grid
            // has at least one element; if that never happens, the loop simply ends and the test
            // goes on.
            for (var waited = 0f; waited < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); waited += 0.2f)
            {
                yield return W(0.2f);
            }
            yield return W(0.6f);
            var grid = InventoryGui.instance.m_playerGrid;
            // The Harmony id is unique to this test, so UnpatchSelf in the finally removes only
            // this patch.
            var harmony = new Harmony("pov.selftest.kinds1022");
            try
            {
                // sgFreeze is set only after the patch succeeds; if patching throws, the message
                // is logged and the test continues without the freeze.
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "SgFreezeTip"));
                sgFreeze = true;
            }
            catch (Exception e)
            {
                Line("  ! patch: " + e.Message);
            }
            try
            {
                // Up to three attempts to show the sceptre tooltip, stopping as soon as the
                // tooltip object is active in the hierarchy.
                for (var tries = 0; tries < 3 && (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy); tries++)
                {
                    yield return SgShow(grid, sceptre);
                }
                // The screenshot is taken whether or not the tooltip ever appeared.
                yield return Shot("kinds1022-sceptre-ru", 0.4f);
            }
            finally
            {
                // The flag is cleared and the tooltip hidden before the patch is removed, so
                // nothing stays frozen after the test.
                sgFreeze = false;
                UITooltip.HideTooltip();
                harmony.UnpatchSelf();
            }
        }
        finally
        {
            L.Force = oldLanguage;
            L.Reload();
        }
        // After the restore, the English label and frost line must match again, which shows Reload
        // switched the text back.
        label = UI.ItemTooltip.LabelProbe(sceptre);
        var frost = Regex.Replace(StatText.DescribeMod(Mod.Over_(Stat.DamagePct, 0.04f, new[] { Subject.Frost })), "<[^>]+>", "");
        Check(label == "Rare Sceptre" && frost == "4% increased frost damage", "t1509 back in English: '" + label + "', '" + frost + "' (expected 'Rare Sceptre', '4% increased frost damage')", ref bad);
        // CurrentSheet or its Doll may be null when there is no equipment window; that case counts
        // as one failure and the camera part is skipped.
        var sheet = Gear.Module.CurrentSheet;
        var doll = sheet?.Doll;
        if (doll == null)
        {
            Check(false, "t1508 no equipment window", ref bad);
        }
        else
        {
            var helmet = GiveRaw(p, "HelmetLeather");
            // The user's current setting is saved here and put back after both readings.
            var followedBefore = Gear.Module.CameraFollowsHoverOn;
            sheet.SetCameraFollowsHover(true);
            Gear.BackpackHoverFocus.TestItem = helmet;
            yield return W(0.6f);
            // Focused is read 0.6 s after each change so the camera has time to respond; the check
            // expects true when ticked and false when unticked.
            var focusedTicked = doll.Focused;
            yield return Shot("kinds1022-camera-on", 0.2f);
            sheet.SetCameraFollowsHover(false);
            yield return W(0.6f);
            var focusedUnticked = doll.Focused;
            yield return Shot("kinds1022-camera-off", 0.2f);
            // TestItem is cleared before the setting is restored, so it does not stay set after
            // the test.
            Gear.BackpackHoverFocus.TestItem = null;
            sheet.SetCameraFollowsHover(followedBefore);
            Check(focusedTicked && !focusedUnticked, string.Format("t1508 hover a helmet in the backpack: camera on the item with the box ticked {0}, unticked {1} (expected True, False)", focusedTicked, focusedUnticked), ref bad);
        }
        InventoryGui.instance?.Hide();
        yield return W(0.3f);
        Clear(p);
        Rows();
        Line("  kinds1022: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>the developer kits: a clean bag first, stations in front, the anvil raised, jewels rolled and sockets held.</summary>
    private static IEnumerator KitSetup1105(Player p)
    {
        // CountOf sums stack sizes by drop prefab name, so two stacks of 30 dust count as 60.
        int CountOf(string name) =>
            p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).Sum(i => i.m_stack);

        // Near and ClearStations both use the same 6 m radius around the player.
        bool Near(string name)
        {
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, 6f, found);
            return found.Any(x => x != null && Utils.GetPrefabName(x.gameObject) == name);
        }

        // Destroys every piece within 6 m, not only the ones a kit built, so each station check
        // starts without the previous kit's station.
        void ClearStations()
        {
            var found = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, 6f, found);
            foreach (var piece in found)
            {
                if (piece != null) ZNetScene.instance.Destroy(piece.gameObject);
            }
        }

        ErrStart();
        // acBad is reset here and reported in the final summary line.
        acBad = 0;
        Clear(p);
        yield return ToArena(p);
        var keys = DevKits.KitKeys.ToList();
        string[] families = { "alloys", "glyphs", "ores", "runes", "sigils", "jewels", "consumables", "uniques", "belts", "rings", "quivers", "maps", "keys" };
        // All family keys must be registered; the message lists only the missing ones.
        Ac(families.All(keys.Contains), "kits registered under the family keys: missing [" + string.Join(AgComma, families.Where(k => !keys.Contains(k)).ToArray()) + "]");
        // A stone and a wielded axe are placed first so the alloys kit can be seen emptying the
        // bag, worn gear included.
        Give(p, "Stone");
        var axe = Give(p, "AxeBronze");
        if (axe != null)
        {
            yield return Wield(p, axe, 2f);
        }
        var woreBefore = axe != null && p.IsItemEquiped(axe);
        var alloys = DevKits.RunKit(p, "alloys");
        yield return W(0.6f);
        Line("  alloys: " + alloys);
        // A null kit result is treated as empty text, so that check fails instead of throwing.
        Ac(woreBefore && (alloys ?? "").StartsWith("inventory cleared") && CountOf("Stone") == 0 && CountOf("AxeBronze") == 0 && !p.IsItemEquiped(axe),
            string.Format("the kit starts from a clean bag: first line «{0}», stone {1}, axe {2} (worn before {3})", (alloys ?? "").Split('\n')[0], CountOf("Stone"), CountOf("AxeBronze"), woreBefore));
        Ac(Near("PT_RunicAnvil") && CountOf("PT_AzuriteDust") >= 50 && CountOf("PT_DivineAzuriteDust") >= 30 && CountOf("SwordMistwalker") >= 1,
            string.Format("alloys: anvil in front {0}, dust {1}/{2}, Mistwalker {3}", Near("PT_RunicAnvil"), CountOf("PT_AzuriteDust"), CountOf("PT_DivineAzuriteDust"), CountOf("SwordMistwalker")));
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(p.transform.position, 6f, pieces);
        // The anvil is null if no runic anvil is within 6 metres; the check above has already
        // recorded that, so the anvil checks below are skipped.
        var anvil = pieces.FirstOrDefault(x => x != null && Utils.GetPrefabName(x.gameObject) == "PT_RunicAnvil")?.GetComponent<Container>();
        if (anvil != null)
        {
            // The last stage index is Stages.Length − 1; with four stages it is 3. At that stage
            // the upgrade cost must be null and the slot count must match SlotsByStage[3].
            var lastStage = RunicCraft.Anvil.Stages.Length - 1;
            Ac(RunicCraft.Anvil.StageOf(anvil) == lastStage && RunicCraft.Anvil.UpgradeCost(anvil) == null && RunicCraft.Anvil.SlotsOf(anvil) == RunicCraft.Defs.SlotsByStage[lastStage],
                string.Format("the kit's anvil is at the last stage: {0}, {1} slots", RunicCraft.Anvil.StageOf(anvil), RunicCraft.Anvil.SlotsOf(anvil)));
            // The stage is written as 0 straight into the ZDO, so the glyphs kit has to raise an
            // anvil that is already standing; the count below confirms it reused that anvil.
            anvil.m_nview.GetZDO().Set("pt.anvil.stage", 0);
            Line("  glyphs: " + DevKits.RunKit(p, "glyphs"));
            yield return W(0.4f);
            Ac(RunicCraft.Anvil.StageOf(anvil) == lastStage, string.Format("an anvil already standing is raised too: stage {0}", RunicCraft.Anvil.StageOf(anvil)));
            var around = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, 6f, around);
            Ac(around.Count(x => x != null && Utils.GetPrefabName(x.gameObject) == "PT_RunicAnvil") == 1, "glyphs: the same anvil is used, no second one");
        }
        ClearStations();
        Clear(p);
        yield return W(0.4f);
        Line("  runes: " + DevKits.RunKit(p, "runes"));
        yield return W(0.6f);
        Ac(Near("PT_RuneCarverTable") && CountOf("MaceIron") >= 1,
            string.Format("runes: Runecarver Table in front {0}, items {1}", Near("PT_RuneCarverTable"), CountOf("SwordIron") + CountOf("AxeIron") + CountOf("MaceIron") + CountOf("SwordSilver")));
        ClearStations();
        Clear(p);
        yield return W(0.4f);
        Line("  ores: " + DevKits.RunKit(p, "ores"));
        yield return W(0.6f);
        Ac(Near("smelter") && CountOf("Coal") >= 50, string.Format("ores: smelter in front {0}, coal {1}", Near("smelter"), CountOf("Coal")));
        ClearStations();
        Clear(p);
        yield return W(0.4f);
        Line("  sigils: " + DevKits.RunKit(p, "sigils"));
        yield return W(0.3f);
        // Sigils brings no station, so there is no station check and no ClearStations call after
        // it.
        Ac(CountOf("PT_RunicPunch") >= 5 && CountOf("ShieldSilver") >= 1,
            string.Format("sigils: punches {0}, items to punch {1}", CountOf("PT_RunicPunch"), CountOf("SwordSilver") + CountOf("ShieldSilver")));
        Clear(p);
        // Jewels from GiveFamily must be rolled: Hugin's Memory needs rows, and no unique jewel
        // that has unique rows defined may come out with none.
        DevKits.GiveFamily(p, "jewels", 0);
        yield return W(0.3f);
        var hugin = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_Jewel_HuginsMemory");
        var bareUniques = p.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("PT_Jewel_") && Rarity.Of(i) >= ItemRarity.Unique
                && LootAffixes.HasUniqueRows(i.m_dropPrefab.name) && LootAffixes.Of(i).Count == 0)
            .Select(i => i.m_dropPrefab.name)
            .ToList();
        Ac(hugin != null && LootAffixes.Of(hugin).Count > 0 && bareUniques.Count == 0,
            string.Format("kit jewels rolled: Hugin's Memory rows {0}, unique jewels without rows [{1}]", hugin != null ? LootAffixes.Of(hugin).Count : -1, string.Join(AgComma, bareUniques.ToArray())));
        Clear(p);
        var progress = Progress.Current;
        // The allocated set and bonus points are snapshotted so the tree can be rolled back after
        // the jewels kit allocates sockets.
        var socketsBefore = progress != null ? progress.Allocated.Count(id => Tree.Nodes.TryGetValue(id, out var node) && node.Size == NodeSize.Socket) : 0;
        var keep = progress != null ? new HashSet<string>(progress.Allocated) : null;
        var bonusBefore = progress != null ? progress.BonusPoints : 0;
        Line("  jewels: " + DevKits.RunKit(p, "jewels"));
        yield return W(0.3f);
        var socketsAfter = progress != null ? progress.Allocated.Count(id => Tree.Nodes.TryGetValue(id, out var node) && node.Size == NodeSize.Socket) : 0;
        // With 0 sockets before, both bounds are 3; with 5 before, Math.Min still gives 3, so in
        // practice the check needs at least three sockets.
        Ac(progress != null && socketsAfter >= Math.Min(3, socketsBefore + 3) && socketsAfter >= 3, string.Format("jewels: sockets held {0} -> {1} (3 or more)", socketsBefore, socketsAfter));
        if (progress != null)
        {
            // Only nodes added since the snapshot are removed; AfterChange is then called once the
            // bonus points are restored.
            progress.Allocated.RemoveWhere(id => !keep.Contains(id));
            progress.BonusPoints = bonusBefore;
            progress.AfterChange();
        }
        Clear(p);
        Line("  kitsetup1105: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>a warded troll beside the same troll without a ward, hit with each damage type.</summary>
    private static IEnumerator RuneWardTrolls(Player p)
    {
        // This test makes no pass or fail decision and writes one line for a person to read.
        var results = new List<string>();
        var spawned = new List<Character>();
        var slot = 0;
        // Each damage type is paired with the gauge it should fill; blunt has none and is compared
        // by stagger instead.
        var kinds = new (string, AilmentGauges.Kind?)[]
        {
            ("fire", AilmentGauges.Kind.Ignite),
            ("lightning", AilmentGauges.Kind.Shock),
            ("frost", AilmentGauges.Kind.Chill),
            ("blunt", null),
        };
        foreach (var (kind, gauge) in kinds)
        {
            // Pairs stand 7 m ahead and 5 m apart sideways: slots 0 to 3 give offsets of −7.5,
            // −2.5, 2.5 and 7.5 m, and each bare troll stands 4 m behind its warded twin.
            var at = p.transform.position + Fw(p) * 7f + p.transform.right * (slot * 5f - 7.5f);
            slot++;
            var warded = RaMob("Troll", at, 1000f);
            var bare = RaMob("Troll", at + Fw(p) * 4f, 950f);
            var pair = new List<Character> { warded, bare };
            spawned.AddRange(pair);
            yield return W(1f);
            // Both trolls are calmed and their MonsterAI disabled, so only the scripted hit
            // changes their state.
            Calm(pair);
            foreach (var c in pair)
            {
                var ai = c != null ? c.GetComponent<MonsterAI>() : null;
                if (ai != null) ai.enabled = false;
            }
            // If a spawn fails, that type is logged and skipped; trolls already spawned are still
            // removed by Gone at the end.
            if (warded == null || bare == null)
            {
                results.Add(kind + ": no troll");
                continue;
            }
            // Health is set again after the 1 s wait, so both start the comparison at full health.
            warded.SetMaxHealth(1000f);
            warded.SetHealth(1000f);
            bare.SetMaxHealth(950f);
            bare.SetHealth(950f);
            RuneWard.Give(warded, 0.05f, false);
            // The ward is given 0.3 s to settle before its value is read as the starting point.
            yield return W(0.3f);
            var ward = RuneWard.Of(warded);
            var wardBefore = ward != null ? ward.Current : 0f;
            var healthA = warded.GetHealth();
            var healthB = bare.GetHealth();
            var staggerA = warded.m_staggerDamage;
            var staggerB = bare.m_staggerDamage;
            // The default DamageTypes has every field at zero, so exactly one type carries the 60
            // damage.
            var damage = default(HitData.DamageTypes);
            if (kind == "fire") damage.m_fire = 60f;
            else if (kind == "lightning") damage.m_lightning = 60f;
            else if (kind == "frost") damage.m_frost = 60f;
            else damage.m_blunt = 60f;
            // Both trolls are hit back to back and read after 0.15 s, so each receives the same
            // hit under the same timing.
            RaHurt(p, warded, damage);
            RaHurt(p, bare, damage);
            yield return W(0.15f);
            // Gauges are read as absolute levels, while stagger below is the change from its value
            // before the hit.
            var gaugeA = gauge.HasValue ? AilmentGauges.Level(warded, gauge.Value) : 0f;
            var gaugeB = gauge.HasValue ? AilmentGauges.Level(bare, gauge.Value) : 0f;
            var lostA = healthA - warded.GetHealth();
            var lostB = healthB - bare.GetHealth();
            var line = kind + ": ward " + F(wardBefore, "0") + " -> " + F(ward != null ? ward.Current : 0f, "0")
                + ", base health A " + F(EnemyDifficulty.BaseMaxHealth(warded), "0") + " / B " + F(EnemyDifficulty.BaseMaxHealth(bare), "0")
                + ", health lost A " + F(lostA, "0.#") + " / B " + F(lostB, "0.#");
            if (gauge.HasValue)
            {
                line = line + ", gauge A " + F(gaugeA, "0.###") + " / B " + F(gaugeB, "0.###");
            }
            else
            {
                line = line + ", stagger A " + F(warded.m_staggerDamage - staggerA, "0.#") + " / B " + F(bare.m_staggerDamage - staggerB, "0.#");
            }
            results.Add(line);
        }
        // The expected outcomes are written into the line itself, since nothing here checks them.
        Line("  t1113 rune ward vs the same troll without it, " + F(60f, "0") + " per hit: " + string.Join("; ", results.ToArray()) + " (expected for fire/lightning/frost: gauge A = gauge B, health lost A about 1/6 of B; blunt: stagger A below B)");
        Gone(spawned);
    }
}
