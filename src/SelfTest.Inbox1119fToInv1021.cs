/*
 * Runs two coroutine self tests that print ok or FAIL lines through the shared Line helper. The
 * first spawns creatures near the player and checks their body armour against the land's share,
 * times the level's reference damage, times the global defense. It also checks that setting a
 * level or taming changes that armour, and how corrosion and the armour curse change a real hit.
 * The second fills the bottom backpack row, opens the inventory and checks that GridUnblock finds
 * and releases anything that catches the mouse above the shown cells. Both steps open with
 * ErrStart, close with ErrStop, and put the player's gear and rows back before finishing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Compat;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Ac counts failures in the shared acBad field, so acBad is zeroed here before any check
        /// and read in the closing summary.
        /// </summary>
        private static IEnumerator Inbox1119fStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);

            // Each table row prints ShareAt times AtLevel, the same product the spawn checks below
            // expect before defense scaling.
            float share = CreatureArmour.Share;
            Line(string.Format("  info share {0:0.##}; land / level / reference damage / armour at home:", share));
            foreach (var (biome, level, damage) in CreatureArmour.Table())
            {
                Line(string.Format("  info   {0,-12} L{1,-4} {2,6:0.#}  share {3,4:P0}  armour {4,6:0.#}",
                    biome, level, damage, CreatureArmour.ShareAt(level), CreatureArmour.ShareAt(level) * CreatureArmour.AtLevel(level)));
            }
            Ac(CreatureArmour.Table().All(t => t.Item3 > 0f), "every land has a reference weapon damage");
            // Only Meadows is compared with == and must be exactly zero. Mountain and Deep North
            // must match the base share within 0.0001, and Black Forest only has to stay below
            // share times ArenaBumpsMax.
            Ac(CreatureArmour.ShareAt(BiomeLevels.Of(Heightmap.Biome.Meadows)) == 0f
               && Mathf.Abs(CreatureArmour.ShareAt(BiomeLevels.Of(Heightmap.Biome.Mountain)) - share) < 0.0001f
               && Mathf.Abs(CreatureArmour.ShareAt(BiomeLevels.Of(Heightmap.Biome.DeepNorth)) - share) < 0.0001f
               && CreatureArmour.ShareAt(BiomeLevels.Of(Heightmap.Biome.BlackForest)) < share * ArenaBumpsMax,
                string.Format("share ramp: Meadows 0, Black Forest {0:P1}, Swamp {1:P1}, Mountain and on {2:P0}",
                    CreatureArmour.ShareAt(BiomeLevels.Of(Heightmap.Biome.BlackForest)),
                    CreatureArmour.ShareAt(BiomeLevels.Of(Heightmap.Biome.Swamp)),
                    share));

            // The character list is copied with ToList before anything is destroyed. Every
            // non-player within 40 units is removed so stray creatures cannot take the test hits.
            foreach (Character other in Character.GetAllCharacters().ToList())
            {
                if (other != null && !other.IsPlayer() && Vector3.Distance(other.transform.position, p.transform.position) < 40f)
                    ZNetScene.instance.Destroy(other.gameObject);
            }

            Vector3 fw = Fw(p);
            // When GlobalDefense is missing, defense falls back to 1, so the expected armour is
            // just share times reference damage.
            float defense = EnemyDifficulty.GlobalDefense?.Value ?? 1f;
            var homes = new (string, Heightmap.Biome)[]
            {
                ("Greyling", Heightmap.Biome.Meadows),
                ("Draugr", Heightmap.Biome.Swamp),
                ("Wolf", Heightmap.Biome.Mountain),
            };
            foreach (var (name, home) in homes)
            {
                Character creature = SpawnAhead(p, fw, name, 6f);
                yield return W(0.4f);
                if (creature == null)
                {
                    Ac(false, name + ": not spawned");
                    continue;
                }
                float want = CreatureArmour.ShareAt(BiomeLevels.Of(home)) * CreatureArmour.AtLevel(BiomeLevels.Of(home)) * defense;
                float got = creature.GetBodyArmor();
                // Meadows must expect exactly 0 and other lands more than 0. The allowed gap is 1%
                // plus 0.01, so a want of 20 accepts 19.79 to 20.21.
                Ac((home == Heightmap.Biome.Meadows ? want == 0f : want > 0f) && Mathf.Abs(got - want) <= 0.01f * want + 0.01f,
                    string.Format("{0} at home wears {1}'s armour: {2:0.##} (want {3:0.##}; reference {4:0.#})",
                        name, home, got, want, CreatureArmour.AtLevel(BiomeLevels.Of(home))));
                ZNetScene.instance.Destroy(creature.gameObject);
            }

            Character greyling = SpawnAhead(p, fw, "Greyling", 6f);
            yield return W(ArenaBumpsMax);
            if (greyling == null)
            {
                Ac(false, "Greyling: not spawned");
            }
            else
            {
                // The check below expects Mountain armour after this call, so the armour must follow
                // the level set here rather than the greyling's Meadows home.
                CreatureLevels.Set(greyling, BiomeLevels.Of(Heightmap.Biome.Mountain), BiomeLevels.Of(Heightmap.Biome.Meadows), false);
                yield return W(ArenaBumpsMax);
                float lifted = share * CreatureArmour.AtLevel(BiomeLevels.Of(Heightmap.Biome.Mountain)) * defense;
                float liftedGot = greyling.GetBodyArmor();
                Ac(Mathf.Abs(liftedGot - lifted) <= 0.01f * lifted + 0.01f,
                    string.Format("a greyling lifted to the Mountain's level wears the Mountain's armour: {0:0.##} (want {1:0.##})", liftedGot, lifted));
                ZNetScene.instance.Destroy(greyling.gameObject);
            }

            Character wolf = SpawnAhead(p, fw, "Wolf", 6f);
            yield return W(ArenaBumpsMax);
            if (wolf == null)
            {
                Ac(false, "Wolf: not spawned");
            }
            else
            {
                // Taming this wolf must take its armour below 0.01.
                wolf.SetTamed(true);
                yield return W(ArenaBumpsMax);
                Ac(wolf.GetBodyArmor() < 0.01f, string.Format("a tamed wolf wears no creature armour: {0:0.##}", wolf.GetBodyArmor()));
                ZNetScene.instance.Destroy(wolf.gameObject);
            }

            var mixed = new HitData.DamageTypes { m_blunt = 40f, m_lightning = 40f };
            // With armour 10, the 40 blunt must fall to 30 while the 40 lightning stays whole, so
            // Apply leaves some damage types untouched.
            CreatureArmour.Apply(ref mixed, 10f);
            Ac(Mathf.Abs(mixed.m_blunt - 30f) < 0.01f && Mathf.Abs(mixed.m_lightning - 40f) < 0.01f,
                string.Format("armour 10 on 40 blunt + 40 lightning: blunt {0:0.#} (want 30), lightning {1:0.#} (want 40)", mixed.m_blunt, mixed.m_lightning));

            float swampBlow = CreatureArmour.AtLevel(BiomeLevels.Of(Heightmap.Biome.Swamp));
            float[] taken = new float[3];
            float draugrArmour = 0f;
            // Three fresh draugr each take the same Swamp reference blunt hit: index 0 plain, 1
            // after a full corrosion break, 2 under a 25% armour curse stored for the player. If a
            // draugr is missing, the loop stops and the later entries stay zero.
            for (int i = 0; i < 3; i++)
            {
                Character draugr = SpawnAhead(p, fw, "Draugr", 5f);
                yield return W(0.5f);
                if (draugr == null)
                {
                    Ac(false, "no draugr");
                    break;
                }
                draugrArmour = draugr.GetBodyArmor();
                if (i == 1)
                    Corrosion.Break(draugr, 1f, 8f);
                if (i == 2)
                    Gems.Curses.TestStore(draugr, p.GetPlayerID(), "curse-armour", 0.25f, 8f);
                yield return W(0.2f);
                float before = draugr.GetHealth();
                var hit = new HitData { m_point = draugr.GetCenterPoint(), m_dir = fw };
                hit.m_damage.m_blunt = swampBlow;
                // BiteNow is called only for the broken draugr, just before its hit lands.
                if (i == 1)
                    Corrosion.BiteNow(draugr, hit);
                draugr.Damage(hit);
                yield return W(ArenaBumpsMax);
                // Damage taken is read as health lost after a wait, not from the hit data.
                taken[i] = before - draugr.GetHealth();
                ZNetScene.instance.Destroy(draugr.gameObject);
            }

            // A zero full-break entry, whether from a harmless hit or a loop that stopped early,
            // goes to the failure branch instead of being divided by.
            if (taken[1] > 0f)
            {
                // The full-break hit is treated as the unarmoured blow. Dividing the other two by
                // it cancels whatever else scales damage, and factors prints that leftover
                // scaling.
                float factors = taken[1] / swampBlow;
                Line(string.Format("  info Swamp reference blow {0:0.#}, draugr armour {1:0.#}: plain {2:0.#}, full break {3:0.#}, Bared Steel 25% {4:0.#}; other factors x{5:0.##}",
                    swampBlow, draugrArmour, taken[0], taken[1], taken[2], factors));
                float plainKeep = HitData.DamageTypes.ApplyArmor(swampBlow, draugrArmour) / swampBlow;
                // The curse case is expected to act like the reference blow plus a quarter of the
                // armour, run through ApplyArmor with the full armour and divided by the bare
                // blow. Both measured ratios may miss their expected value by up to LumClipMax.
                float quarterKeep = HitData.DamageTypes.ApplyArmor(swampBlow + draugrArmour * 0.25f, draugrArmour) / swampBlow;
                Ac(Mathf.Abs(taken[0] / taken[1] - plainKeep) <= LumClipMax,
                    string.Format("the armour takes its share of a plain blow: {0:0.###} of the unarmoured blow (want {1:0.###})", taken[0] / taken[1], plainKeep));
                Ac(plainKeep < 0.95f, string.Format("the armour is felt: a reference blow keeps {0:P0}", plainKeep));
                Ac(Mathf.Abs(taken[2] / taken[1] - quarterKeep) <= LumClipMax,
                    string.Format("Bared Steel 25% gives a quarter of the armour back: {0:0.###} (want {1:0.###})", taken[2] / taken[1], quarterKeep));
                // This strict ordering holds the three results together apart from any tolerance.
                Ac(taken[1] > taken[2] && taken[2] > taken[0],
                    string.Format("full break > Bared Steel > plain: {0:0.#} > {1:0.#} > {2:0.#}", taken[1], taken[2], taken[0]));
            }
            else
            {
                Ac(false, "the full-break blow did no damage");
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            // The summary line reports the acBad failures and whatever ErrStop collected since
            // ErrStart.
            Line("  inbox1119f: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator Inv1021Step(Player p)
        {
            // This step counts failures in the local bad through Check rather than in acBad.
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok)
                    bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            ErrStart();
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(ArenaBumpsMax);

            Inventory inventory = p.GetInventory();
            int rowsBefore = Selnotix.Api.Equipment.BackpackRows(p);
            // Rows change only when EquipRows owns this inventory. rowsSet records this so the old
            // row count is restored only in that case.
            bool rowsSet = EquipRows.Owns(inventory) && Selnotix.Api.Equipment.SetBackpackRows(p, 6);
            yield return W(0.5f);

            // Three items go into columns 0, 1 and 2 of the last backpack row, for example row 5
            // when there are 6 rows.
            foreach (var (name, x) in new (string, int)[] { ("Stone", 0), ("Wood", 1), ("Resin", 2) })
            {
                ItemDrop.ItemData item = GiveRaw(p, name);
                if (item != null)
                    item.m_gridPos = new Vector2i(x, Selnotix.Api.Equipment.BackpackRows(p) - 1);
            }
            // The grid positions were written by hand, so Changed is raised before the inventory
            // is shown.
            inventory.Changed(false, false);
            InventoryGui.instance?.Show(null, 1);
            // This polls every 0.2 s for up to 4 s until the inventory is visible and its grid has
            // elements, then goes on either way.
            for (float waited = 0f; waited < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); waited += 0.2f)
                yield return W(0.2f);
            yield return W(ArenaFlat);

            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // Scan with false lists the cells that are still covered, and only the first eight of
            // them are printed.
            List<GridUnblock.Blocker> blockers = GridUnblock.Scan(grid, false);
            Line("  t1469 backpack rows " + Selnotix.Api.Equipment.BackpackRows(p) + (rowsSet ? " (set to 6)" : "")
                 + ", covered cells after the bag's own check: " + blockers.Count);
            foreach (GridUnblock.Blocker blocker in blockers.Take(8))
            {
                Line("    cell " + grid.GetElementPos(blocker.Cell) + " under " + GridUnblock.PathOf(blocker.Over.transform)
                     + (blocker.Interactive ? " (interactive)" : ""));
            }
            Check(blockers.Count == 0, "t1469 every shown backpack cell takes the mouse: " + (blockers.Count == 0) + " (expected True)");
            yield return Shot("inv1021-bag", ArenaBumpsMax);

            InventoryElement corner = grid.m_elements.FirstOrDefault(e =>
            {
                Vector2i pos = grid.GetElementPos(e);
                return pos.x == 0 && pos.y == Selnotix.Api.Equipment.BackpackRows(p) - 1;
            });
            if (corner == null)
            {
                Check(false, "t1469 no bottom-left cell shown");
            }
            else
            {
                // The cover is a fully transparent 200 by 200 Image with raycastTarget on. It is
                // centred on the bottom-left cell and moved last among its siblings, so it draws
                // above the grid.
                GameObject cover = new GameObject("PT_SelftestCover", typeof(RectTransform), typeof(Image));
                RectTransform rect = (RectTransform)cover.transform;
                rect.SetParent(InventoryGui.instance.m_player, false);
                rect.position = corner.transform.position;
                rect.sizeDelta = new Vector2(200f, 200f);
                Image image = cover.GetComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0f);
                image.raycastTarget = true;
                rect.SetAsLastSibling();
                yield return W(0.2f);

                // Scan with true must report the cover and switch off its raycastTarget. A second
                // Scan with false must then no longer list it.
                bool found = GridUnblock.Scan(grid, true).Any(b => b.Over.gameObject == cover);
                bool released = !image.raycastTarget;
                List<GridUnblock.Blocker> after = GridUnblock.Scan(grid, false);
                bool free = !after.Any(b => b.Over.gameObject == cover);
                Check(found && released && free,
                    string.Format("t1469 a see-through cover over cell {0}: found {1}, stops catching the mouse {2}, cell free again {3} (expected True, True, True)",
                        grid.GetElementPos(corner), found, released, free));
                UnityEngine.Object.Destroy(cover);
            }

            InventoryGui.instance?.Hide();
            yield return W(ArenaBumpsMax);

            Clear(p);
            // The row count is restored only if this step changed it.
            if (rowsSet)
                Selnotix.Api.Equipment.SetBackpackRows(p, rowsBefore);
            yield return W(ArenaBumpsMax);

            // The t1468 checks call the TalmeVik postfixes directly, using local values instead of a
            // live call.
            if (!EquipRows.Owns(inventory))
            {
                Check(false, "t1468 our rows are not on this inventory - the check cannot run");
            }
            else
            {
                int height = inventory.GetHeight();
                int visible = EquipRows.Visible(inventory);
                int rows = height;
                // MainRowsPostfix is given the full inventory height and must turn it into the
                // EquipRows.Visible count.
                TalmeVik.MainRowsPostfix(inventory, ref rows);
                Check(rows == visible, string.Format("t1468 its backpack height when it read no cells: {0} rows -> {1} (expected our {2} visible rows)", height, rows, visible));
                bool owns = true;
                // owns starts as true and must end equal to Gear.Module.On.
                TalmeVik.OwnsPostfix(ref owns);
                Check(owns == Gear.Module.On, string.Format("t1468 'PoV keeps the rows' with our rows attached: {0} (expected {1})", owns, Gear.Module.On));
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            // Problems and errors are reported on separate lines.
            Line("  inv1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
