/*
 * Three coroutines each take the local player, set up a scene in the running game and drive the
 * feature's own code, then report through Line, ECheck or Ac. Queen1112 travels to the nearest
 * matching location and waits for its DungeonGenerator. It then forces the BossStars settings to
 * fixed odds, runs DungeonReawaken.RebuildSteps one step per frame and checks the bosses left
 * inside the zone box. QuickStackStep places a wooden chest twice, once with the player as creator
 * and once without, and invokes QuickStack.Run by reflection to compare live and saved chest
 * contents. QuickSwapStep grants and removes the QuickSwap stat through Rows and switches Calm
 * between its two states to check instant equips and hotbar restoration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A fresh stack of n like the given item, for the bag.
        private static ItemDrop.ItemData NewTotems(int n, ref ItemDrop.ItemData like)
        {
            ItemDrop.ItemData t = like.Clone();
            t.m_stack = n;
            t.m_dropPrefab = like.m_dropPrefab;
            return t;
        }

        // How many of the prefab the player's bag holds, all stacks together.
        private static int BagTotems(string prefab, Player p) =>
            p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // How many of the prefab the chest holds, all stacks together.
        private static int ChestTotems(Container box, string prefab) =>
            box.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// Each early exit happens before any setting is changed, so only the try/finally further
        /// down has anything to restore.
        /// </summary>
        private static IEnumerator Queen1112(Player p)
        {
            Clear(p); Rows();
            p.SetGodMode(true);
            // The check is skipped rather than failed when difficulty is off, levels come from
            // elsewhere, or the BossStars config entries were never bound (Chance is null).
            if(!EnemyDifficulty.SystemOn || CreatureStars.ForeignLevels ||
               BossStars.Chance == null) { Line("  SKIP: enemy difficulty off or another level mod");
                yield break; }

            var place = NearestPlaceLike(p, n => n == "Mistlands_DvergrBossEntrance1");
            if (!place.HasValue) { ECheck(false, "a Queen's citadel in this world"); yield break; }

            Vector3 home = p.transform.position;
            // The player lands 18 units along x from the location, 3 units above terrain height;
            // without a WorldGenerator the location's own height is used instead.
            Vector3 near = place.Value.m_position + new Vector3(18f, 0f, 0f);
            near.y = (WorldGenerator.instance?.GetHeight(near.x, near.z) ?? place.Value.m_position.y) + 3f;
            yield return Arrive(p, near);

            DungeonGenerator gen = null;
            // This polls at most 60 times, 0.5 seconds apart, so it gives up after about 30
            // seconds; a generator matches when its zone equals the location's zone.
            for (int w = 0; w < 60 && gen == null; w++)
            {
                gen = UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None)
                    .FirstOrDefault(g => g != null &&
                        ZoneSystem.GetZone(g.transform.position) == ZoneSystem.GetZone(place.Value.m_position));
                if (gen == null) yield return W(0.5f);
            }
            ECheck(gen != null, $"the citadel's generator loaded ({place.Value.m_position.x:0},{place.Value.m_position.z:0})");
            if (gen == null) yield break;

            // The rebuild works on the generator's network object, so this client takes ownership
            // first when it doesn't already hold it.
            if (!gen.m_nview.IsOwner()) gen.m_nview.ClaimOwnership();
            // The box is the generator's zone, centred on the zone's position at the generator's
            // height, with the generator's zone size; Queens() counts every boss whose position
            // falls inside it.
            Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(gen.transform.position));
            centre.y = gen.transform.position.y;
            Bounds box = new Bounds(centre, gen.m_zoneSize);

            List<Character> Queens() => Character.GetAllCharacters()
                .Where(c => c != null && c.IsBoss() && box.Contains(c.transform.position)).ToList();

            Line($"  queens in the citadel before: {Queens().Count}");

            // These four values are restored in the finally block, so the forced odds below don't
            // outlive the check.
            bool wasEnabled = BossStars.Enabled.Value, wasAfterFirstKill = BossStars.AfterFirstKill.Value;
            float wasChance = BossStars.Chance.Value, wasSecondChance = BossStars.SecondChance.Value;
            try
            {
                // With Chance 1 and SecondChance 0 the roll is fixed, so a correct rebuild yields
                // exactly 1 star, the value checked below.
                BossStars.Enabled.Value = true;
                BossStars.AfterFirstKill.Value = false;
                BossStars.Chance.Value = 1f;
                BossStars.SecondChance.Value = 0f;

                bool done = false;
                string error = null;
                // There are up to 30 attempts, each stepping a fresh RebuildSteps enumerator one
                // step per frame. An exception whose message contains "loading" waits a second and
                // retries; any other exception ends all attempts and is reported; running to the
                // end sets done.
                for (int t = 0; t < 30 && !done && error == null; t++)
                {
                    IEnumerator<int> steps = DungeonReawaken.RebuildSteps(gen, box).GetEnumerator();
                    bool loading = false;
                    while (true)
                    {
                        bool more;
                        // MoveNext is wrapped alone because C# forbids yield return inside a try
                        // that has a catch, so each step is guarded separately.
                        try { more = steps.MoveNext(); }
                        catch (Exception e)
                        {
                            if (e.Message.Contains("loading")) loading = true;
                            else error = e.Message;
                            break;
                        }
                        if (!more) { done = true; break; }
                        yield return null;
                    }
                    if (loading) yield return W(1f);
                }
                ECheck(done && error == null, "the citadel rebuilt by the rune's own steps" + (error != null ? ": " + error : ""));
                yield return W(1f);

                List<Character> queens = Queens();
                ECheck(queens.Count == 1, $"one Queen in the rebuilt citadel: {queens.Count}");
                foreach (Character queen in queens)
                {
                    // The rebuild is expected to set the "pt.boss.rolled" flag on the boss's ZDO
                    // alongside the star count.
                    bool rolled = queen.m_nview.GetZDO().GetBool("pt.boss.rolled", false);
                    ECheck(BossStars.Of(queen) == 1 && rolled,
                        $"the reawakened Queen rolled her stars as at an altar (chance 100%/0%): stars {BossStars.Of(queen)}, rolled {rolled} (expected 1, True)");
                    // Each boss found is destroyed after its check, taking ownership first, so the
                    // test leaves no boss in the citadel.
                    queen.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(queen.gameObject);
                }
            }
            finally
            {
                BossStars.Enabled.Value = wasEnabled;
                BossStars.AfterFirstKill.Value = wasAfterFirstKill;
                BossStars.Chance.Value = wasChance;
                BossStars.SecondChance.Value = wasSecondChance;
            }
            yield return Arrive(p, home + Vector3.up);
        }

        private static IEnumerator QuickStackStep(Player p)
        {
            // Run is fetched by reflection and later invoked with the player as its only argument,
            // as a static call.
            var ment = AccessTools.Method(typeof(QuickStack), "Run", null, null);
            const string PREFAB = "piece_chest_wood";
            GameObject prefab = ZNetScene.instance.GetPrefab(PREFAB);
            // Wooden chests within 15 units are removed first, so leftovers from an earlier run
            // can't take the totems.
            foreach (Container old in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (old != null && Utils.GetPrefabName(old.gameObject) == PREFAB && Vector3.Distance(old.transform.position, p.transform.position) < 15f)
                    ZNetScene.instance.Destroy(old.gameObject);
            yield return new WaitForSeconds(0.5f);

            // A chest the player placed and one of the world's: quick stack fills
            // only the player's own.
            foreach (bool own in new[] { true, false })
            {
                // Every item outside the first row (y > 0) is removed, so only hotbar items remain
                // and the totem counts start from zero in the bag.
                foreach (ItemDrop.ItemData extra in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
                    if (extra.m_gridPos.y > 0) p.GetInventory().RemoveItem(extra);
                GameObject go = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.forward * 2.5f, Quaternion.identity);
                // Only the "own" pass gives the chest a creator, set to this player's ID; the
                // world pass leaves it without one.
                if (own && go.GetComponent<Piece>() is Piece placed)
                    placed.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                yield return new WaitForSeconds(0.5f);
                Container box = go.GetComponent<Container>();
                // A one-item clone of the totem goes into the chest and is saved, so the chest
                // already holds a stack for quick stack to add to.
                ItemDrop.ItemData luck = ObjectDB.instance.GetItemPrefab("GoblinTotem").GetComponent<ItemDrop>().m_itemData.Clone();
                luck.m_stack = 1; luck.m_dropPrefab = ObjectDB.instance.GetItemPrefab("GoblinTotem");
                box.GetInventory().AddItem(luck); box.Save();
                // One more totem at cell (0,2) makes the expected total 2: one in the bag, one in
                // the chest.
                p.GetInventory().AddItem(NewTotems(1, ref luck), 1, 0, 2);
                int before = BagTotems("GoblinTotem", p) + ChestTotems(box, "GoblinTotem");
                ment.Invoke(null, new object[] { p });
                yield return new WaitForSeconds(1.5f);
                Line($"  {(own ? "own" : "world")} chest, 1+1: bag {BagTotems("GoblinTotem", p)}, chest {ChestTotems(box, "GoblinTotem")} (total before {before})");
                foreach (Container around in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                    if (around != null && Vector3.Distance(around.transform.position, p.transform.position) < 15f)
                        Line($"    container {Utils.GetPrefabName(around.gameObject)}{(around == box ? " (test)" : "")}: {string.Join(AgComma, around.GetInventory().GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack} wl{i.m_worldLevel} q{i.m_quality} data{i.m_customData?.Count ?? 0} @{i.m_gridPos}").ToArray())}");
                // This reports whether the chest still holds the very object added, and its stack,
                // to show whether quick stack merged into it or made a new entry.
                Line($"    chest item same object as added: {box.GetInventory().GetAllItems().Contains(luck)}, one.stack {luck.m_stack}");
                // Three more at (1,2) leave the bag at 4 and the chest at 1. On the own chest
                // quick stack should move all 4 (0 / 5); on the world chest it should move none (4
                // / 1).
                p.GetInventory().AddItem(NewTotems(3, ref luck), 3, 1, 2);
                ment.Invoke(null, new object[] { p });
                yield return new WaitForSeconds(1.5f);
                Line($"  {(own ? "own" : "world")} chest, +3: bag {BagTotems("GoblinTotem", p)}, chest {ChestTotems(box, "GoblinTotem")}{(own ? " (expected 0 / 5)" : " (expected 4 / 1: chests of the world are left alone)")}; max stack {luck.m_shared.m_maxStackSize}");
                // The chest's stored item bytes are loaded into a temporary 8×4 inventory and
                // totems are summed by name, which checks what was written to the world rather
                // than only the live inventory.
                byte[] bytes = box.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
                int persisted = 0;
                if (bytes != null)
                {
                    Inventory stored = new Inventory("t", null, 8, 4); stored.Load(new ZPackage(bytes));
                    foreach (ItemDrop.ItemData it in stored.GetAllItems())
                        if (it.m_shared.m_name == luck.m_shared.m_name) persisted += it.m_stack;
                }
                Line($"  {(own ? "own" : "world")} chest as saved in the world: {persisted}");
                // Each pass destroys its chest, so the world pass can't stack into the own pass's
                // chest.
                ZNetScene.instance.Destroy(go);
            }
        }

        private static IEnumerator QuickSwapStep(Player p)
        {
            ErrStart();
            // acBad is zeroed here and read at the end to print OK or the problem count.
            acBad = 0;
            Clear(p); Rows();
            yield return ToArena(p);

            Inventory inv = p.GetInventory();
            ItemDrop.ItemData sword = null, bow = null, mead = null, axe = null;
            try
            {
                // Given in this order, sword and bow are expected in hotbar cells (0,0) and (1,0),
                // the cells QuickSwap should mark.
                sword = Give(p, "SwordIron");
                bow = Give(p, "BowFineWood");
                mead = Give(p, "MeadHealthMinor");
                axe = Give(p, "AxeBronze");
                Ac(sword != null && bow != null && sword.m_gridPos == new Vector2i(0, 0) && bow.m_gridPos == new Vector2i(1, 0),
                   "sword and bow in hotbar cells 1 and 2");

                // The checks expect out-of-combat behaviour after Calm.TestQuiet and in-combat
                // behaviour after Calm.Touch; two frames pass before checking.
                PassiveTree.Calm.TestQuiet();
                yield return null;
                yield return null;

                // Without the keystone nothing changes: the weapon goes the game's way.
                Ac(!QuickSwap.IsMarked(sword), "without the keystone nothing is marked");
                PassiveTree.Calm.Touch();
                p.UseItem(inv, sword, false);
                yield return null;
                // Without the stat the sword is not equipped yet but sits in the action queue; the
                // 1-second wait lets that queued equip finish.
                Ac(!p.IsItemEquiped(sword) && p.GetActionQueueCount() > 0, "without the keystone the game queues the equip in combat");
                yield return W(1f);

                p.UnequipAllItems();
                PassiveTree.Calm.TestQuiet();
                // A flat QuickSwap 1 is granted; after two frames sword and bow, the first two
                // cells, should be marked, while the mead and the axe in later cells should not.
                Rows(new Mod(Stat.QuickSwap, 1f, false) { Form = Form.Flat });
                yield return null;
                yield return null;
                Ac(QuickSwap.IsMarked(sword) && QuickSwap.IsMarked(bow) && !QuickSwap.IsMarked(mead) && !QuickSwap.IsMarked(axe),
                   "out of combat the two first-cell weapons are marked, nothing else");

                p.UseItem(inv, sword, false);
                yield return null;
                Ac(!p.IsItemEquiped(sword) && sword.m_gridPos.x == 0, "out of combat the equip is the game's: queued, no shuffle");
                yield return W(1f);

                // This snapshot of every hotbar item's x position is what the final check compares
                // against after combat ends.
                Dictionary<ItemDrop.ItemData, int> cell = inv.GetAllItems().Where(i => i.m_gridPos.y == 0).ToDictionary(i => i, i => i.m_gridPos.x);
                PassiveTree.Calm.Touch();
                yield return null;
                int bowPlace = bow.m_gridPos.x;
                // There is no yield between UseItem and the checks, so the equip must complete
                // within the same frame.
                p.UseItem(inv, bow, false);
                Ac(p.IsItemEquiped(bow) && p.GetActionQueueCount() == 0, "in combat the marked bow is in hand at once");
                // Positions print 1-based: a bow that starts at x 1 prints "2 -> …".
                Ac(bow.m_gridPos.x != bowPlace && sword.m_gridPos.x != cell[sword],
                   $"the swap shuffled the hotbar: bow {bowPlace + 1} -> {bow.m_gridPos.x + 1}, sword {cell[sword] + 1} -> {sword.m_gridPos.x + 1}");
                // No two items may share a position, or the moved one hides in it.
                Ac(inv.GetAllItems().Where(i => i.m_gridPos.y == 0).Select(i => i.m_gridPos.x).Distinct().Count() == cell.Count, "no two items share a cell");
                yield return W(0.6f);

                int swordPlace = sword.m_gridPos.x;
                // Sword and bow both stay marked after swapping, so their positions changed but
                // not their marks.
                p.UseItem(inv, sword, false);
                Ac(p.IsItemEquiped(sword) && sword.m_gridPos.x != swordPlace,
                   "back to the sword: instant again and shuffled again");
                Ac(QuickSwap.IsMarked(sword) && QuickSwap.IsMarked(bow), "the marks follow the weapons, not the cells");

                // The axe was never marked, so even in combat its equip is expected to wait.
                p.UseItem(inv, axe, false);
                yield return null;
                Ac(!p.IsItemEquiped(axe), "an unmarked weapon still goes the game's way in combat");
                yield return W(1f);

                PassiveTree.Calm.TestQuiet();
                yield return null;
                yield return null;
                // Once Calm.TestQuiet has run and two frames have passed, every snapshotted item
                // must be back at its recorded x.
                Ac(cell.All(kv => kv.Key.m_gridPos.x == kv.Value), "after the fight the hotbar is back in its order");
                Ac(QuickSwap.IsMarked(sword) && QuickSwap.IsMarked(bow), "and the marks are on the same two weapons");
            }
            finally
            {
                // Rows() with no arguments and a final Calm.TestQuiet run on every exit, so the
                // QuickSwap stat and the combat state don't stay on after the test.
                Rows();
                PassiveTree.Calm.TestQuiet();
            }
            Line("  quickswap: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
