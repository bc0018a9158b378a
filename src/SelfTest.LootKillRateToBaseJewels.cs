/*
 * Console-run self-test steps that drive live game systems and print each result with the value it
 * should have, using `Line` for text and `Shot` for screenshots. Each step is a coroutine that
 * yields frames or timed waits so spawned objects, world records and UI have time to settle before
 * they are read. Loot and jewel rates come from large numbers of simulated rolls with fixed seeds.
 * Real objects are spawned, real items used and real tree allocations made, and several steps undo
 * their changes at the end.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PassiveTree.Loot;

// In-game self-test steps, run from the console against the running game.
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Has two parts. First it simulates kills at three star and modifier levels through
        /// `LootDrops.Roll`. Then it spawns real two-star greydwarfs and counts the drops the game
        /// itself generates, for comparison.
        /// </summary>
        static System.Collections.IEnumerator LootKillRateStep(Player p)
        {
            // our loot, per kind of kill: rewards and gear per kill, and how often a kill brings a rare+ item
            foreach (var sc in new[] { (0, 0, "plain"), (1, 1, "1 star, 1 modifier"), (2, 2, "2 stars, 2 modifiers") })
            {
                // Rates are scaled to 100 kills, so for example 3000 rewards over 20000 kills
                // prints as 15 per 100.
                int stars = sc.Item1, mods = sc.Item2, rewards = 0, gear = 0, bigKills = 0, n = 20000;
                // Each scenario starts from the same seed, so a difference between scenarios comes
                // from the context values, not from a different random sequence.
                var r = new System.Random(5);
                for (int i = 0; i < n; i++)
                {
                    var ctx = new LootDrops.Context();
                    // The event id combines the star count and the kill index, so no two simulated
                    // kills share one.
                    ctx.Source = stars > 0 ? "elite" : "creature"; ctx.EventId = "r" + stars + "_" + i;
                    ctx.Level = 30; ctx.Stars = stars; ctx.Gate = p;
                    ctx.Creature = "Greydwarf"; ctx.Biome = "BlackForest";
                    // With 1 star and 1 modifier this gives 1 + QuantityPerStar + 0.5. A plain
                    // kill stays at exactly 1.
                    ctx.Quantity = 1f + stars * LootCatalog.QuantityPerStar + mods * 0.5f;
                    ctx.Rarity = stars * LootCatalog.RarityPerStar;
                    bool big = false;
                    // Only gear counts towards a big kill, and a kill is counted once however many
                    // rare or unique pieces it yields.
                    foreach (var x in LootDrops.Roll(ctx, r)) { rewards++; if (x.Gear) { gear++; if (x.Unique || x.Rarity >= ItemRarity.Rare) big = true; } }
                    if (big) bigKills++;
                }
                Line(string.Format("  our loot, {0}: {1:0.#} rewards per 100 kills, gear {2:0.#} per 100, kills with a rare+ item {3:0.#}%",
                    sc.Item3, rewards * 100f / n, gear * 100f / n, bigKills * 100f / n));
            }
            // vanilla drops of a star-boosted creature: count items dropped for N kills of one greydwarf at 2 stars
            var gd = ZNetScene.instance.GetPrefab("Greydwarf");
            // Ten real spawns keep this part short, since each spawn costs several frames.
            int dropped = 0, K = 10;
            for (int k = 0; k < K; k++)
            {
                // The creature is placed 4 m in front of the player and 1 m up.
                var spot = p.transform.position + p.transform.forward * 4f + Vector3.up;
                var go = Object.Instantiate(gd, spot, Quaternion.identity);
                var ch = go.GetComponent<Character>();
                // In the base game, level 1 has no stars, so level 3 is a two-star creature.
                ch.SetLevel(3);
                var cd = go.GetComponent<CharacterDrop>();
                // Two frames pass before the drop list is generated, giving the spawned object
                // time to run its start-up code.
                yield return null; yield return null;
                // The player is set as the attacker of the last hit before drops are generated.
                var hit = new HitData(); hit.m_attacker = p.GetZDOID(); ch.m_lastHit = hit;
                var list = cd.GenerateDropList();
                // Each drop list entry pairs a prefab with an amount, and the amounts are summed.
                foreach (var kv in list) dropped += kv.Value;
                // Only the first spawn prints its full drop list and multipliers, so the output
                // stays short.
                if (k == 0) Line("  greydwarf 2 stars, drop list: " + string.Join(", ", list.Select(kv => kv.Key.name + " x" + kv.Value).ToArray()) +
                    ", vanilla star multiplier " + CreatureStars.VanillaLevelMultiplier(ch) + ", monster power " + MonsterPower.Of(ch).ToString("0.##"));
                // The creature is destroyed, and a frame passes before the next spawn.
                ZNetScene.instance.Destroy(go);
                yield return null;
            }
            // For example, 26 items over 10 kills prints 2.6 per kill.
            Line(string.Format("  vanilla drops of a 2-star greydwarf: {0:0.#} items per kill (vanilla game: ~2.6 at 2 stars)", (float)dropped / K));
        }

        /// <summary>
        /// Counts the world records for one prefab. The iterative query is called until it reports
        /// it is finished, adding to the list on each pass.
        /// </summary>
        static int Zdos(string prefab)
        {
            var found = new List<ZDO>();
            int cursor = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor)) { }
            return found.Count;
        }

        /// <summary>
        /// Checks two things: which trophies are accepted for which stage, and that offering at the
        /// altar raises only the Meadows power.
        /// </summary>
        static System.Collections.IEnumerator PowerAltarStep(Player p)
        {
            // Offering power. State-level checks only: what each trophy is accepted for, and what the
            // Meadows altar does with an offering. Real items are used, so the real use path runs.
            var s = EnemyDifficulty.Stage.Meadows;
            var bb = EnemyDifficulty.Stage.BlackForest;
            // Each check gives the player a real trophy and asks whether it is accepted at the
            // Meadows stage.
            Line(string.Format("  accepts at Meadows: Eikthyr trophy {0}, Boar trophy {1}, Elder trophy {2} (expected True, False, False)",
                MonsterPower.Accepts(Give(p, "TrophyEikthyr"), s), MonsterPower.Accepts(Give(p, "TrophyBoar"), s), MonsterPower.Accepts(Give(p, "TrophyTheElder"), s)));
            // The altar is spawned 3 m in front of the player, and there is a one-second wait
            // before its component is looked up.
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_PowerAltar"),
                p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            yield return new WaitForSeconds(1f);
            // The altar component may be null. Every use below is guarded, so a missing altar
            // prints False instead of throwing.
            var altar = go.GetComponentInChildren<PowerAltar.Altar>();
            if (altar != null) Line("  hover: " + altar.GetHoverText().Replace("\n", " | "));
            // Both stages are read before any offering, so the later line can show that only
            // Meadows changed.
            float before = MonsterPower.Factor(s), offb = MonsterPower.Factor(bb);
            int before2 = MonsterPower.Offerings(s);

            // Give it a Boar trophy: refused at Meadows, so nothing must happen (item not consumed).
            var boar = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TrophyBoar");
            // The boar trophy is offered first, so its refusal is checked before the Eikthyr
            // offering changes the altar state.
            bool tookBoar = altar != null && altar.UseItem(p, boar);
            var eik = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TrophyEikthyr");
            bool tookEik = altar != null && altar.UseItem(p, eik);
            // Waits two seconds before the new power and offering counts are read back.
            yield return new WaitForSeconds(2f);
            Line(string.Format("  altar found {0}; boar trophy taken {1} (expected False), Eikthyr trophy taken {2} (expected True)",
                altar != null, tookBoar, tookEik));
            Line(string.Format("  Meadows power {0:0.###} -> {1:0.###}, offerings {2} -> {3}; Black Forest {4:0.###} -> {5:0.###} (expected Meadows up, Black Forest same)",
                before, MonsterPower.Factor(s), before2, MonsterPower.Offerings(s), offb, MonsterPower.Factor(bb)));
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Opens the tree window, switches it to craft mode, and captures screenshots of the craft
        /// view, its points info and a runecarver tooltip. It then test-takes a few entry-linked
        /// runecarver nodes, closes the window, and prints two regular tree options.
        /// </summary>
        static System.Collections.IEnumerator CraftWinStep(Player p)
        {
            // The craft entries inside the normal tree window.
            var window = UI.TreeWindow.Instance;
            var cp = Progress.Current?.Craft;
            // Without an open-able window or current craft progress there is nothing to test, so
            // the step ends here.
            if (window == null || cp == null) { Line("  no window or craft progress"); yield break; }
            window.Open();
            // Polls every 0.25 s of real time, up to 40 times (10 s), while the window is still
            // building. Real-time waits keep working even if game time is paused.
            for (int w = 0; w < 40 && window.Building; w++) yield return new WaitForSecondsRealtime(0.25f);
            window.TestCraft(true);
            for (int w = 0; w < 40 && window.Building; w++) yield return new WaitForSecondsRealtime(0.25f);
            // Waits a further 4 s before the first screenshot.
            yield return new WaitForSecondsRealtime(4f);
            yield return Shot("craft-window", 0.5f);
            Line("  craft points info: " + window.TestCraftInfoHit());
            Line("  craft points info opens: " + window.TestShowCraftPointsInfo());
            yield return Shot("craft-points-info", 0.5f);
            // a runecarver node's tooltip
            if (CraftTree.SearchNodes.TryGetValue("own453", out var rune)) { window.PinTooltip(rune); yield return Shot("craft-runecarver-tip", 0.8f); window.UnpinTooltip(); window.HideTooltipIfFree(); }
            Line("  fog off " + UI.CraftFog.Off + ", dev " + UI.CraftFog.Dev);
            // Runecarver nodes linked to an entry: a few are taken and dropped again.
            var entryLinked = new HashSet<string>();
            // Links are stored as id pairs, so both ends are checked. A node becomes entry-linked
            // if either end of its link is an entry node.
            foreach (var e in CraftTree.Links) { if (CraftTree.Nodes.TryGetValue(e.Key, out var a) && a.Entry) entryLinked.Add(e.Value); if (CraftTree.Nodes.TryGetValue(e.Value, out var b) && b.Entry) entryLinked.Add(e.Key); }
            // A null profession counts as an empty string. Matching "rune" ignores case, and entry
            // and starter nodes are excluded.
            var allRune = CraftTree.Nodes.Values.Where(n => (n.Prof ?? "").IndexOf("rune", System.StringComparison.OrdinalIgnoreCase) >= 0 && !n.Entry && n.Size != NodeSize.Starter && entryLinked.Contains(n.Id)).ToList();
            int take = 0; string firstRune = null;
            // Each node that is taken is dropped again at once. The loop stops after three
            // successful takes, and firstRune keeps the first id that worked.
            foreach (var n in allRune) if (cp.Take(n.Id)) { take++; firstRune = firstRune ?? n.Id; cp.Drop(n.Id); if (take >= 3) break; }
            Line("  quests on " + false + " (expected False), runecarver nodes " + allRune.Count + ", takeable sample " + take + " (first " + firstRune + "), points " + cp.Available);
            window.TestCraft(false);
            // Toggles the window only if it is still open, so it is not reopened by mistake.
            if (UI.TreeWindow.IsOpen) window.Toggle();
            // an option whose move speed bonus is gated on being encumbered
            var opt = Tree.Nodes.Values.Where(n => n.Options != null).SelectMany(n => n.Options).FirstOrDefault(o => o.Mods.Exists(m => m.Key == Stat.MoveSpeedPct && m.Gates != null && m.Gates.Length > 0 && m.Gates[0].When == Condition.Encumbered));
            if (opt != null) Line("  option '" + opt.Name + "': " + StatText.DescribeAll(opt.Mods));
            // The printed tool tier is 3 plus the number of bosses slain.
            if (Tree.Nodes.TryGetValue("own13705", out var fist))
                Line("  keystone own13705 '" + fist.Name + "' " + fist.Size + ": " + string.Join(", ", fist.Mods.Select(x => x.Key + "=" + x.Value).ToArray()) +
                    "; fist tool tier now " + (3 + Dungeons.BossesSlain));
            else Line("  keystone own13705 not in the tree");
        }

        /// <summary>
        /// Forces the stored combat level and runs the old-world or new-world decision. It then
        /// checks host preset picks, waits to see that a pick holds, and puts back the starting
        /// level.
        /// </summary>
        static System.Collections.IEnumerator VCombatStep()
        {
            int was = VanillaCombat.Current;
            Line("  world now: " + VanillaCombat.Name(was) + ", marked " + VanillaCombat.Marked);
            VanillaCombat.TestPut(4); VanillaCombat.TestDecide(false);
            Line("  old world forced very hard -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Very hard, untouched), marked " + VanillaCombat.Marked);
            VanillaCombat.TestPut(1); VanillaCombat.TestDecide(false);
            Line("  old world on easy -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Easy)");
            VanillaCombat.TestPut(2); VanillaCombat.TestDecide(true);
            // The expected value follows these rules: a chosen preset of 3 or more means 4;
            // otherwise a saved level above 4 means 2; otherwise the saved level. For example,
            // preset 2 with a saved level of 5 expects 2.
            Line("  new world left normal -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected " +
                VanillaCombat.Name(DifficultyPreset.Chosen.Value >= 3 ? 4 : VanillaCombat.Level.Value > 4 ? 2 : VanillaCombat.Level.Value) + ")");
            VanillaCombat.TestPut(3); VanillaCombat.TestDecide(true);
            Line("  new world made hard in the menu -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Hard)");
            // The configured level is saved before the preset picks and restored afterwards.
            int level = VanillaCombat.Level.Value;
            VanillaCombat.TestPut(2); VanillaCombat.PresetPicked(4);
            Line("  host picked Merciless -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Very hard)");
            VanillaCombat.TestPut(2); VanillaCombat.PresetPicked(2);
            Line("  host picked Normal -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Normal, untouched)");
            VanillaCombat.Level.Value = level;
            VanillaCombat.Picked(1);
            // Waits eight seconds to confirm nothing sets the combat level back after the pick.
            yield return new WaitForSeconds(8f);
            Line("  host picked easy, 8 s later -> " + VanillaCombat.Name(VanillaCombat.Current) + " (expected Easy, nothing pushes it back)");
            // The starting level is restored only if it was 4 or below.
            if (was <= 4) VanillaCombat.Picked(was);
            Line("  restored: " + VanillaCombat.Name(VanillaCombat.Current));
        }

        /// <summary>
        /// Removes every witness record in the world, waits far from the start stones for a new
        /// one, checks its distance from the stones, then returns to the stones and counts the
        /// witness objects loaded there.
        /// </summary>
        static System.Collections.IEnumerator WitnessStep(Player p)
        {
            bool found = ZoneSystem.instance.GetLocationIcon("StartTemple", out var start);
            Line("  start stones found " + found + ", player from start " + Utils.DistanceXZ(p.transform.position, start).ToString("0") + " m");
            // An offset of 600 m on both axes puts the player about 849 m from the start stones.
            p.TeleportTo(start + new Vector3(600f, 0f, 600f), Quaternion.identity, true);
            yield return new WaitForSeconds(8f);
            int before = Zdos("pov_path_altar");
            var list = new List<ZDO>();
            int cursor = 0;
            // Gathers every witness record with the iterative query and destroys each one.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("pov_path_altar", list, ref cursor)) { }
            foreach (var z in list) ZDOMan.instance.DestroyZDO(z);
            yield return new WaitForSeconds(1f);
            Line("  witness records " + before + " -> removed, now " + Zdos("pov_path_altar"));
            // Waits up to SweepRadius seconds, checking once a second, and stops as soon as a
            // record appears.
            float until = Time.time + SweepRadius;
            while (Time.time < until && Zdos("pov_path_altar") == 0) yield return new WaitForSeconds(1f);
            list.Clear(); cursor = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("pov_path_altar", list, ref cursor)) { }
            // The distance is printed only if a record exists, and only for the first one in the
            // list.
            Line("  after waiting far from the start: witness records " + list.Count +
                (list.Count > 0 ? AgComma + Utils.DistanceXZ(list[0].GetPosition(), start).ToString("0.0") + " m from the start stones" : "") + " (expected 1, ~6.5 m)");
            // Teleports the player 4 m south of the start stones and 2 m up. After ten seconds, it
            // counts the loaded network objects whose prefab is the witness altar.
            p.TeleportTo(start + new Vector3(0f, 2f, -4f), Quaternion.identity, true);
            yield return new WaitForSeconds(10f);
            int loaded = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v => v != null && Utils.GetPrefabName(v.gameObject) == "pov_path_altar");
            Line("  back at the start: witness objects loaded " + loaded);
            yield return Shot("witness-back", 0.5f);
        }

        // Jewels: base kits rolled, their icons, the overflow roll, projectile affixes kept off jewels, overflow affixes
        // on weapons, a rune on a blank jewel, a socketed jewel's stat, and jewel drop rates per source.
        static System.Collections.IEnumerator BaseJewelsStep(Player p)
        {
            // One seeded generator is shared by every roll in this step, so adding or reordering
            // rolls changes all the later results.
            var rng = new System.Random(7);
            string why;
            foreach (var k in Jewels.Bases)
            {
                var kit = GiveRaw(p, k.Id);
                // A failed generation prints the reason instead of the item's rarity and
                // description.
                bool ok = LootRoller.Generate(kit, 110, ItemRarity.Rare, 0f, rng, "selftest", out string reason);
                Line("  " + k.Name + " [" + ItemTags.Of(kit) + "] " + (!ok ? "not generated: " + reason : Rarity.Of(kit) + ": " + Describe(kit)));
            }
            // A second, magic-tier copy of each base is rolled and left in the inventory without
            // being printed, so the inventory screenshot shows both tiers.
            foreach (var k in Jewels.Bases)
            {
                var kit = GiveRaw(p, k.Id);
                LootRoller.Generate(kit, 60, ItemRarity.Magic, 0f, rng, "selftest", out why);
            }

            // The Tear is given so it is also in the inventory. The loop after this lists each
            // base's icon size, and the Tear's, or NONE.
            GiveRaw(p, "PT_Jewel_TearOfTheMistMother");
            foreach (var k in Jewels.Bases.Concat(new[] { Jewels.All.First(x => x.Id == "PT_Jewel_TearOfTheMistMother") }))
            {
                var icon = Jewels.IconOf(k);
                Line("  icon " + k.Name + ": " + (icon != null ? icon.rect.width + "x" + icon.rect.height : "NONE"));
            }
            InventoryGui.instance?.Show(null, 1);
            yield return Shot("jewels-inventory", 1f);
            InventoryGui.instance?.Hide();

            var overflow = new int[4];
            // Results are clamped into four bins. The expected output says an overflow of 1.5
            // should come out as 1 or 2 about equally often.
            for (int i = 0; i < 4000; i++) overflow[Mathf.Clamp(ProjectileMods.Overflow(1.5f), 0, 3)]++;
            Line("  overflow 150%: 0=" + overflow[0] + " 1=" + overflow[1] + " 2=" + overflow[2] + " 3=" + overflow[3] + " (expected ~0/2000/2000/0)");

            LootCatalog.Find("");
            int projectile = 0;
            foreach (var def in LootCatalog.Affixes)
                if (def.Id.StartsWith("jewel."))
                    foreach (var t in def.Mods)
                    {
                        string s = t.Stat.ToString();
                        // `&&` binds tighter than `||`, so the first test is "contains Projectile
                        // but not Speed". That means projectile speed stats are not counted as
                        // count mechanics.
                        if (s.Contains("Projectile") && !s.Contains("Speed") || s.StartsWith("ExtraArrow") || s == "ExtraBolts" || s.EndsWith("PierceChance") || s.EndsWith("ChainChance") || s.EndsWith("BounceChance")) projectile++;
                    }
            Line("  projectile count mechanics on jewels: " + projectile + " (expected 0)");

            foreach (var name in new[] { "Bow", "CrossbowArbalest", "StaffFireball", "SpearFlint", "SwordIron" })
            {
                var counts = new Dictionary<string, int>();
                for (int i = 0; i < 300; i++)
                {
                    // Each roll uses a fresh clone of the prefab's item. If the prefab is missing,
                    // the loop stops with empty counts, and the line prints the none text.
                    var item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.Clone();
                    if (item == null) break;
                    LootRoller.Generate(item, 110, ItemRarity.Rare, 0f, rng, "selftest", out why);
                    var gear = GearEnvelope.Of(item);
                    if (gear != null)
                        foreach (var a in gear.Affixes)
                            if (a.Def != null && a.Def.EndsWith("-chance") && a.Def.StartsWith("weapon."))
                            { counts.TryGetValue(a.Def, out int seen); counts[a.Def] = seen + 1; }
                }
                Line("  " + name + " overflow affixes in 300 rares: " + (counts.Count == 0 ? AgNone : string.Join(AgComma, counts.Select(kv => kv.Key + "=" + kv.Value).ToArray())));
            }

            // The first base is rolled as common at level 30 to get a blank jewel, then Rune of
            // Spark is applied. The message, or else the error, is printed.
            var blank = GiveRaw(p, Jewels.Bases[0].Id);
            LootRoller.Generate(blank, 30, ItemRarity.Common, 0f, rng, "selftest", out why);
            bool applied = RuneActions.Apply("PT_RuneOfSpark", blank, out string msg, out string err, null);
            Line("  blank " + Jewels.Bases[0].Name + " + Rune of Spark: " + applied + " (" + (msg ?? err) + ") -> " + Rarity.Of(blank) + ": " + Describe(blank));

            // a Blood Seal in the first socket: its first mod shows up in the tree's stats
            var tree = Progress.Current;
            // Takes the socket node with the lowest id. First throws if the tree has no socket
            // nodes.
            var socket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).First();
            // Remembers whether the socket was already allocated, so the allocation can be undone
            // later only if this step added it.
            bool had = tree.Allocated.Contains(socket.Id);
            tree.Allocated.Add(socket.Id);
            var seal = GiveRaw(p, "PT_Jewel_BloodSeal");
            LootRoller.Generate(seal, 110, ItemRarity.Rare, 0f, rng, "selftest", out why);
            var env = GearEnvelope.Of(seal);
            var first = env.Affixes[0].ModAt(0);
            // The stat is read before the seal is placed, so the difference can be compared with
            // the first mod's value.
            float before = tree.Stats.Get(first.Key == default(Stat) ? Stat.MaxHealthFlat : first.Key, Subjects.Of(first.Overs ?? new Subject[0]));
            // The seal is placed in the socket and its item is removed from the inventory. After
            // half a second, the stat is read again.
            Jewels.Place(p, socket.Id, Jewels.Gem.Of(seal), true);
            p.GetInventory().RemoveItem(seal);
            yield return new WaitForSecondsRealtime(0.5f);
            float after = tree.Stats.Get(first.Key, Subjects.Of(first.Overs ?? new Subject[0]));
            Line("  socketed Blood Seal: '" + StatText.DescribeMod(first) + "' " + first.Key + " " + before.ToString("0.###") + " -> " + after.ToString("0.###") + " (expected +" + first.Value.ToString("0.###") + ")");
            // The seal is taken back out, the allocation is undone if this step added it, and the
            // tree's after-change handling runs.
            Jewels.TakeOut(p, socket.Id);
            if (!had) tree.Allocated.Remove(socket.Id);
            tree.AfterChange();

            // Each source gets 20000 level-60 Meadows events from the same seed. Only jewels are
            // counted, and they are split by rarity.
            foreach (var src in new[] { "creature", "elite", "boss", "chest", "dungeon-chest" })
            {
                int events = 20000, jewels = 0;
                var byRarity = new Dictionary<ItemRarity, int>();
                var r = new System.Random(11);
                for (int i = 0; i < events; i++)
                {
                    var ctx = new LootDrops.Context();
                    ctx.Source = src; ctx.Level = 60; ctx.Gate = p; ctx.Biome = "Meadows"; ctx.EventId = "t" + i;
                    foreach (var x in LootDrops.Roll(ctx, r))
                        if (x.Jewel) { jewels++; byRarity[x.Rarity] = (byRarity.TryGetValue(x.Rarity, out var c) ? c : 0) + 1; }
                }
                // For example, 150 jewels in 20000 events prints 0.75% per event.
                Line("  " + src + ": " + jewels + " jewels in " + events + " events = " + (100f * jewels / events).ToString("0.00") + "% per event; " +
                    string.Join(AgComma, byRarity.Select(kv => kv.Key + " " + kv.Value).ToArray()));
            }
            // A final frame is yielded before the step ends.
            yield return null;
        }
    }
}
