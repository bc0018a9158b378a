/*
 * Three coroutine self-tests for the passive-tree mod, each of which stages a scene, checks the
 * result and writes lines to the test log. The creature-armour test prints the land armour table
 * and spawns creatures to compare their body armour with share × level armour × global defence. It
 * then lands blunt blows on draugrs to compare the damage they take. The backpack test grows the
 * bag, fills its bottom row and scans the open inventory grid for UI that covers cells. It also
 * calls the rows-compat postfixes directly. The inventory-over-tree test opens the inventory with
 * the tree shown and then hidden, and logs and photographs its canvas state. The first two tests
 * pair ErrStart with ErrStop and call Clear and Rows at both ends; the summary line reports the
 * failure count that was reset at the start.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using PassiveTree.Compat;
using PassiveTree.UI;
using UnityEngine.EventSystems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // 1462's levels. Every land has its armour, it grows with the land's own level, and a blow goes through
        // it like a weapon's blow: the armour takes its share, so Bared Steel at 25% gives a quarter of it back.
        static IEnumerator selfTestCreature1462(Player p)
        {
            ErrStart();
            // The summary at the end reports this counter as the failure count, so it has to start
            // at zero for each run.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);

            // The table, as the log reads it.
            float share = CreatureArmour.Share;
            Line($"  info share {share:0.##}; land / level / reference damage / armour at home:");
            foreach ((Heightmap.Biome land, int lvl, float dmg) in CreatureArmour.Table())
                Line($"  info   {land,-12} L{lvl,-4} {dmg,6:0.#}  armour {share * CreatureArmour.AtLevel(lvl),6:0.#}");
            // Item3 is the reference damage; a zero entry would give that land no armour to test
            // against.
            Ac(CreatureArmour.Table().All(t => t.Item3 > 0f), "every land has a reference weapon damage");
            // Removes every non-player character near the player, so leftovers from earlier tests
            // can't take the spawns' place or soak up blows.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < SweepRadius) ZNetScene.instance.Destroy(c.gameObject);

            Vector3 fw = Fw(p);

            // Each creature at home wears its own land's armour.
            float gDef = EnemyDifficulty.GlobalDefense?.Value ?? 1f;
            ValueTuple<string, Heightmap.Biome>[] candidates =
            {
                ("Greyling", Heightmap.Biome.Meadows), ("Draugr", Heightmap.Biome.Swamp), ("Wolf", Heightmap.Biome.Mountain),
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                (string name, Heightmap.Biome home) = candidates[i];
                Character go = Spawn(name, 6f, ref p, ref fw);
                yield return W(0.4f);
                if (go == null) { Ac(false, name + ": not spawned"); continue; }
                // Requiring want > 0 stops an armour of 0 from passing against an expected 0.
                // Example: want 20 gives a tolerance of 0.01 × 20 + 0.01 = 0.21.
                float want = share * CreatureArmour.AtLevel(BiomeLevels.Of(home)) * gDef;
                float armour = go.GetBodyArmor(), reference = CreatureArmour.AtLevel(BiomeLevels.Of(home));
                Ac(want > 0f && Mathf.Abs(armour - want) <= 0.01f * want + 0.01f,
                    $"{name} at home wears {home}'s armour: {armour:0.##} (want {want:0.##}; reference {reference:0.#})");
                ZNetScene.instance.Destroy(go.gameObject);
                go = null;
            }

            // A greyling, lifted to the Mountain's level, wears the Mountain's armour.
            Character small = Spawn("Greyling", 6f, ref p, ref fw);
            yield return W(0.3f);
            // The Mountain's level is the value the check below expects the armour to follow; the
            // Meadows level is passed alongside it.
            if (small != null) CreatureLevels.Set(small, BiomeLevels.Of(Heightmap.Biome.Mountain), BiomeLevels.Of(Heightmap.Biome.Meadows));
            yield return W(0.3f);
            // A null greyling is checked only after both waits, so a failed spawn is still
            // reported as one failure.
            if (small == null) Ac(false, "Greyling: not spawned");
            else
            {
                float want = share * CreatureArmour.AtLevel(BiomeLevels.Of(Heightmap.Biome.Mountain)) * gDef;
                float armour = small.GetBodyArmor();
                Ac(Mathf.Abs(armour - want) <= 0.01f * want + 0.01f,
                    $"a greyling lifted to the Mountain's level wears the Mountain's armour: {armour:0.##} (want {want:0.##})");
                ZNetScene.instance.Destroy(small.gameObject);
                small = null;
            }

            // A tamed creature keeps none of it.
            Character tame = Spawn("Wolf", 6f, ref p, ref fw);
            yield return W(0.3f);
            // Taming happens after the spawn, and the check runs after the next wait; it expects
            // the armour to be removed, not just never applied.
            if (tame != null) tame.SetTamed(true);
            yield return W(0.3f);
            if (tame == null) Ac(false, "Wolf: not spawned");
            else
            {
                Ac(tame.GetBodyArmor() < 0.01f, $"a tamed wolf wears no creature armour: {tame.GetBodyArmor():0.##}");
                ZNetScene.instance.Destroy(tame.gameObject);
            }
            // Cleared outside the else so the reference is dropped on both paths.
            tame = null;

            // Armour on a blow of blunt and lightning: the blunt part is cut, the lightning part is not.
            HitData.DamageTypes blow = new HitData.DamageTypes { m_blunt = SweepRadius, m_lightning = SweepRadius };
            CreatureArmour.Apply(ref blow, 10f);
            // An armour of 10 should bring blunt down to 30 while lightning keeps its full amount.
            Ac(Mathf.Abs(blow.m_blunt - 30f) < 0.01f && Mathf.Abs(blow.m_lightning - SweepRadius) < 0.01f,
                $"armour 10 on 40 blunt + 40 lightning: blunt {blow.m_blunt:0.#} (want 30), lightning {blow.m_lightning:0.#} (want 40)");

            // On a draugr at home: plain, then fully broken, then under Bared Steel.
            float want1 = CreatureArmour.AtLevel(BiomeLevels.Of(Heightmap.Biome.Swamp));
            // took[0] is the plain blow, took[1] the blow after a full armour break, took[2] the
            // blow under the 25% curse. An early break leaves the later slots at 0.
            float[] took = new float[3];
            float armourSeen = 0f;
            for (int round = 0; round < 3; round++)
            {
                Character draugr = Spawn("Draugr", 5f, ref p, ref fw);
                yield return W(0.5f);
                if (draugr == null) { Ac(false, "no draugr"); break; }
                // Read before any break or curse, so this is the draugr's own armour, used in the
                // expected ratios below.
                armourSeen = draugr.GetBodyArmor();
                // A full (1.0) break lasting 8 seconds; the extra wait below gives it time to take
                // effect before the blow.
                if (round == 1) Corrosion.Break(draugr, 1f, 8f);
                if (round == 2) PassiveTree.Gems.Curses.TestStore(draugr, p.GetPlayerID(), "curse-armour", 0.25f, 8f);
                yield return W(0.2f);
                float before = draugr.GetHealth();
                HitData hit = new HitData { m_point = draugr.GetCenterPoint(), m_dir = fw };
                hit.m_damage.m_blunt = want1;
                // Round 1 also calls BiteNow with this hit before Damage, so the break acts on
                // this very blow.
                if (round == 1) Corrosion.BiteNow(draugr, hit);
                draugr.Damage(hit);
                yield return W(0.3f);
                // Health lost counts only what got through, after every reduction the game
                // applies.
                took[round] = before - draugr.GetHealth();
                ZNetScene.instance.Destroy(draugr.gameObject);
                draugr = null;
            }
            // The fully broken round is the baseline for the other two; if it did nothing, every
            // ratio would divide by zero.
            if (took[1] > 0f)
            {
                // The broken blow over the raw damage shows what other multipliers the game
                // applied; it is logged only, not checked.
                float reference = took[1] / want1;
                Line($"  info Swamp reference blow {want1:0.#}, draugr armour {armourSeen:0.#}: plain {took[0]:0.#}, full break {took[1]:0.#}, Bared Steel 25% {took[2]:0.#}; other factors x{reference:0.##}");
                // Plain over broken should match the armoured blow over the raw blow. If the
                // damage is 40 and the armoured result is 30, the ratio is 0.75.
                float expect0 = HitData.DamageTypes.ApplyArmor(want1, armourSeen) / want1;
                // The curse is modelled as raising the blow by a quarter of the armour before
                // armour applies, then dividing by the raw damage.
                float expectBit = HitData.DamageTypes.ApplyArmor(want1 + armourSeen * 0.25f, armourSeen) / want1;
                Ac(Mathf.Abs(took[0] / took[1] - expect0) <= LumClipMax,
                    $"the armour takes its share of a plain blow: {took[0] / took[1]:0.###} of the unarmoured blow (want {expect0:0.###})");
                // A check on the expectation itself: if the table's armour barely dented a
                // reference blow, the ratio tests would prove little.
                Ac(expect0 < 0.95f, $"the armour is felt: a reference blow keeps {expect0:P0}");
                Ac(Mathf.Abs(took[2] / took[1] - expectBit) <= LumClipMax,
                    $"Bared Steel 25% gives a quarter of the armour back: {took[2] / took[1]:0.###} (want {expectBit:0.###})");
                // Orders the three rounds by damage taken, in case the ratio tolerance
                // (LumClipMax) hides a swapped result.
                Ac(took[1] > took[2] && took[2] > took[0], $"full break > Bared Steel > plain: {took[1]:0.#} > {took[2]:0.#} > {took[0]:0.#}");
            }
            else Ac(false, "the full-break blow did no damage");

            Clear(p);
            Rows();
            Line("  inbox1119f: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // 1469: every shown backpack cell takes the mouse, and a cover put over a cell gets away again;
        // 1468: another mod reading the bag's height sees our visible rows.
        static IEnumerator selfTestGridUnblock1469(Player p)
        {
            // s carries the player and this test's own failure count, which s.Ac adds to in place
            // of acBad.
            Tally s = new Tally { p = p };
            ErrStart();
            s.bad = 0;
            Clear(s.p);
            Rows();
            yield return W(0.3f);

            // The backpack rows, on, with our own cells over any mod's check.
            Inventory inv = s.p.GetInventory();
            InventoryGrid grid = null;
            int had = Selnotix.Api.Equipment.BackpackRows(s.p);
            // SetBackpackRows runs only when our rows are on the inventory; owned then also
            // records that the bag has to be restored later.
            bool owned = Gear.EquipRows.Owns(inv) && Selnotix.Api.Equipment.SetBackpackRows(s.p, 6);
            yield return W(0.5f);

            // Items in the bottom backpack row, so there is something to cover.
            foreach ((string raw, int x) in new[] { ("Stone", 0), ("Wood", 1), ("Resin", 2) })
            { ItemDrop.ItemData it = GiveRaw(s.p, raw); if (it != null) it.m_gridPos = new Vector2i(x, Selnotix.Api.Equipment.BackpackRows(s.p) - 1); }
            // Tells the inventory its items moved, so the grid redraws them at their new
            // positions.
            inv.Changed(false, false);
            InventoryGui.instance?.Show(null, 1);
            float waited = 0f;
            // Polls every 0.2 s for up to 4 s until the GUI is visible and has built its cells;
            // after a timeout the test goes on anyway.
            while (waited < 4f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid.m_elements.Count > 0))
            { yield return W(0.2f); waited += 0.2f; }
            yield return W(ArenaFlat);

            grid = InventoryGui.instance.m_playerGrid;
            // This plain scan runs after the grid's own clearing, so anything left in it is a cell
            // still covered.
            var blockers = GridUnblock.Scan(grid);
            Line($"  t1469 backpack rows {Selnotix.Api.Equipment.BackpackRows(s.p)}{(owned ? " (set to 6)" : "")}, covered cells after the bag's own check: {blockers.Count}");
            foreach (GridUnblock.Blocker b in blockers.Take(8))
                Line($"    cell {grid.GetElementPos(b.Cell)} under {GridUnblock.PathOf(b.Over.transform)}{(b.Interactive ? " (interactive)" : "")}");
            s.Ac(blockers.Count == 0, "t1469 every shown backpack cell takes the mouse: " + (blockers.Count == 0) + " (expected True)");
            yield return Shot("inv1021-bag");

            // And a cover put over a cell gets away again.
            InventoryElement bl = grid.m_elements.FirstOrDefault(e =>
                grid.GetElementPos(e).y == 0 && (e.m_pos.x == 0 || grid.GetElementPos(e).x == 0));
            if (bl == null) s.Ac(false, "t1469 no bottom-left cell shown");
            else
            {
                GameObject cover = new GameObject("PT_SelftestCover", typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)cover.transform;
                rt.SetParent(InventoryGui.instance.m_player, false);
                rt.position = bl.transform.position;
                rt.sizeDelta = new Vector2(200f, 200f);
                // A fully transparent image that still catches raycasts: invisible, yet it would
                // take the mouse from the cell.
                Image img = cover.GetComponent<Image>(); img.color = new Color(0f, 0f, 0f, 0f); img.raycastTarget = true;
                // As the last sibling the cover draws on top, so it is the first to get the mouse
                // over that cell.
                rt.SetAsLastSibling();
                yield return W(0.2f);
                // The scan is expected to list this exact cover over this cell and, after that, to
                // switch off its raycastTarget.
                bool found = GridUnblock.Scan(grid, true).Any(b => b.Cell == bl && b.Over == cover);
                bool cleared = !img.raycastTarget;
                var after = GridUnblock.Scan(grid);
                s.Ac(found && cleared && !after.Any(b => b.Cell == bl),
                    $"t1469 a see-through cover over cell {grid.GetElementPos(bl)}: found {found}, stops catching the mouse {cleared}, cell free again {!after.Any(b => b.Cell == bl)} (expected True, True, True)");
                UnityEngine.Object.Destroy(cover);
            }
            InventoryGui.instance?.Hide();
            yield return W(0.3f);

            // Back as it was, and the bag back to its own size.
            Clear(s.p);
            // Only a bag this test resized goes back to the row count saved in had.
            if (owned) Selnotix.Api.Equipment.SetBackpackRows(s.p, had);
            yield return W(0.3f);
            grid = null; bl = null;
            if (!Gear.EquipRows.Owns(inv)) s.Ac(false, "t1468 our rows are not on this inventory - the check cannot run");
            else
            {
                // real is the inventory's full height, vis the count of rows our code shows.
                int real = inv.GetHeight(), vis = Gear.EquipRows.Visible(inv);
                // The postfix receives the real height and should rewrite it to the visible row
                // count, which is what another mod reading the height sees.
                int seen = real; Compat.TalmeVik.MainRowsPostfix(inv, ref seen);
                s.Ac(seen == vis, $"t1468 its backpack height when it read no cells: {real} rows -> {seen} (expected our {vis} visible rows)");
                bool keeps = true; Compat.TalmeVik.OwnsPostfix(ref keeps);
                // The ownership postfix should report our rows as kept exactly when the gear
                // module is on.
                s.Ac(keeps == Gear.Module.On, $"t1468 'PoV keeps the rows' with our rows attached: {keeps} (expected {Gear.Module.On})");
            }
            Clear(s.p);
            Rows();
            Line("  inv1021: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // The inventory opened over the tree, and again with the tree closed.
        static IEnumerator selfTestInvOverTree(Player p)
        {
            SelfTest.Clear(p);
            // Gives one jewel of each kind, so the bag shows every jewel while it is open over the
            // tree.
            foreach (Jewels.Kind kd in Jewels.All) SelfTest.Give(p, kd.Id);

            TreeWindow win = TreeWindow.Instance;
            if (win == null) { Line("  no tree window"); yield break; }
            // Opens the tree only if it is closed, so the first pass always has the tree on
            // screen.
            if (!TreeWindow.IsOpen) win.ToggleTree();
            // Realtime waits keep running even if game time is paused or slowed while the windows
            // are open.
            yield return new WaitForSecondsRealtime(3f);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(ArenaFlat);

            InventoryGui inv = InventoryGui.instance;
            Canvas c = inv.GetComponentInParent<Canvas>();
            // Logs the inventory's parent and root canvas (render mode, sort order) and whether
            // the crafting and info panels are active, so the two passes can be compared.
            Line($"  tree open {TreeWindow.IsOpen}, inventory visible {InventoryGui.IsVisible()}, parent {inv.transform.parent?.name}, canvas {c?.rootCanvas.name} {c?.rootCanvas.renderMode} order {c?.rootCanvas.sortingOrder}, crafting {inv.m_crafting.gameObject.activeSelf}, info {inv.m_info.gameObject.activeSelf}");
            // Find returns null if no whisper jewel is in the bag, and that null goes to
            // Rarity.Of.
            Line($"  jewels in bag: {Jewels.InBag(p).Count}, rarity of whisper: {Rarity.Of(Jewels.InBag(p).Find(i => i.m_dropPrefab.name == "PT_Jewel_WhisperOfNiflheim"))}");
            yield return Shot("inv-over-tree");
            inv.Hide();
            yield return new WaitForSecondsRealtime(1f);
            // Shows whether hiding puts the inventory back under its parent and resets the
            // crafting panel.
            Line($"  after hide: parent {inv.transform.parent?.name}, crafting {inv.m_crafting.gameObject.activeSelf}");

            win.Toggle();
            yield return new WaitForSecondsRealtime(0.5f);
            // Reopened through the instance, while the lines below read through inv captured
            // earlier.
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Line($"  tree closed, inventory: parent {inv.transform.parent?.name}, crafting {inv.m_crafting.gameObject.activeSelf}");
            yield return Shot("inv-normal");
            inv.Hide();
        }
    }
}
