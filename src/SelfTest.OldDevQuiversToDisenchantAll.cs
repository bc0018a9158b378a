/*
 * Two coroutine self-tests drive a live Player and print one ok or FAIL line per check, then a
 * summary line with the errors collected between ErrStart and ErrStop. Run first checks each
 * quiver kind's item and recipe. It then equips each quiver to check the slot, ammo cell count and
 * implicit value, and how that value scales under a quiver modifier effect. Next it switches the
 * cell layer off to check rotation over the bag, and finally checks rotation over the quiver's
 * cells, both by single picks and across two real volleys drawn through a temporary Harmony patch.
 * RunDisenchantAll builds instances from every item prefab and checks which of them
 * Loot.Disenchant accepts. Each test case clears the player and modifier rows first, so cases do
 * not leak state into one another.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Steps are separated by waits so equips, modifier rows and config changes take effect
        /// before they are read; bad counts failed checks and must be zero for the final OK.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            ErrStart();
            int bad = 0;
            // Records one check, bumping bad on failure and printing an indented ok or FAIL line.
            void Ok(bool good, string what)
            {
                if (!good) bad++;
                Line((good ? "    ok   " : "    FAIL ") + what);
            }
            // Sums the stack sizes of every inventory item whose drop prefab name matches exactly;
            // items without a drop prefab are ignored. Used to measure arrows spent per volley.
            int Amount(string name)
            {
                int n = 0;
                foreach (ItemDrop.ItemData x in p.GetInventory().GetAllItems())
                    if (x.m_dropPrefab != null && x.m_dropPrefab.name == name) n += x.m_stack;
                return n;
            }
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            p.SetGodMode(true);

            yield return W(0.3f);

            Line("  build: release");
            foreach (Quivers.Kind k in Quivers.Kinds)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(k.Id);
                // The required station level is asked for qualities 1 to 4 and joined as text,
                // e.g. "1/2/3/4", then compared with k.Levels joined the same way, so both the
                // count and the order must match. The station check is a prefix match on the name.
                Recipe rec = System.Linq.Enumerable.FirstOrDefault(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == k.Id);
                string levels = rec == null ? "-" : string.Join("/", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(1, 4), q => rec.GetRequiredStationLevel(q).ToString())));
                Ok(item != null && rec != null && rec.m_craftingStation != null
                    && rec.m_craftingStation.name.StartsWith(k.Station)
                    && levels == string.Join("/", System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(k.Levels, x => x.ToString()))),
                    $"{k.Id}: item {item != null}, recipe at {rec?.m_craftingStation?.name ?? "-"} levels {levels}"
                    + $" (expected {k.Station} {string.Join("/", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(k.Levels, x => x.ToString())))})");
            }

            // Remembers the configured cell setting so it can be restored after the cells-off
            // section.
            bool cells = Gear.Module.Enabled != null && Gear.Module.Enabled.Value;
            foreach (Quivers.Kind k in Quivers.Kinds)
            {
                Clear(p);
                Rows(System.Array.Empty<Mod>());
                yield return W(0.2f);
                ItemDrop.ItemData q = Give(p, k.Id);
                if (q == null) { Ok(false, $"{k.Id}: not given"); continue; }
                p.EquipItem(q, true);
                yield return W(0.5f);
                // The implicit recorded by Quivers must equal the grant for the quiver's own roll
                // within 0.0001; the cell count is only compared while the cell layer is on.
                int roll = Quivers.ImplicitValue(q);
                float got = Quivers.LastImplicit;
                Ok(QuiverSlot.Get(p) == q && p.IsItemEquiped(q)
                   && (!Gear.Module.On || Gear.State.ArrowCount(p) == k.Cells)
                   && Mathf.Abs(got - k.Grants(roll).Value) < 0.0001f,
                   $"{k.Id}: worn {QuiverSlot.Get(p) == q}, ammo cells {(Gear.Module.On ? Gear.State.ArrowCount(p).ToString() : "off")} (expected {k.Cells}),"
                   + $" implicit {got:0.###} (roll {roll})");

                // +100% quiver modifier effect doubles the implicit; a flat one is floored.
                Rows(new[] { new Mod(Stat.EquipmentAffixEffectPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.EquipQuiver } } });
                yield return W(0.4f);
                // Expected value at +100% effect. The third clause checks Scaled itself: flat
                // grants are doubled and floored, others just doubled, e.g. flat 1.5 gives
                // floor(3.0001) = 3, while 0.1 gives 0.2. The +0.0001 keeps an exact double such
                // as 3 from flooring to 2 through rounding.
                float twice = Quivers.Scaled(k.Grants(roll), 1f).Value;
                Ok(Mathf.Abs(Quivers.LastEffect - 1f) < 0.0001f
                   && Mathf.Abs(Quivers.LastImplicit - twice) < 0.0001f
                   && Mathf.Abs(twice - (k.Grants(roll).Form == Form.Flat
                        ? Mathf.Floor(2f * k.Grants(roll).Value + 0.0001f) : 2f * k.Grants(roll).Value)) < 0.0001f,
                   $"{k.Id}: +100% quiver modifier effect -> effect {Quivers.LastEffect:0.##}, implicit {got:0.###} -> {Quivers.LastImplicit:0.###} (expected {twice:0.###})");
                // Rows are cleared before unequipping so the next kind starts with no modifiers.
                Rows(System.Array.Empty<Mod>());
                p.UnequipItem(q, true);
                yield return W(0.3f);
                // Unequipping must leave the quiver slot empty before the next kind is tried.
                Ok(QuiverSlot.Get(p) == null, $"{k.Id}: unequipped, slot empty {QuiverSlot.Get(p) == null}");
            }
            // Skipped entirely when the config entry does not exist.
            if (Gear.Module.Enabled != null)
            {
                Gear.Module.Enabled.Value = false;
                yield return W(0.5f);

                // The same worn set with the cell layer off must still apply the implicit, and the rotation
                // must run over the ordinary bag instead of the cells.
                Clear(p);
                ItemDrop.ItemData off = Give(p, "PoV_QuiverLeather");
                p.EquipItem(off, true);
                yield return W(0.5f);
                // Compares against Kinds[0], so the first kind must be the leather quiver given
                // here.
                Ok(QuiverSlot.Get(p) == off && Mathf.Abs(Quivers.LastImplicit - Quivers.Kinds[0].Grants(Quivers.ImplicitValue(off)).Value) < 0.0001f,
                   $"cells off: quiver worn {QuiverSlot.Get(p) == off}, implicit in the set {Quivers.LastImplicit:0.###}");
                Rows(new[] { new Mod(Stat.CellRotation, 1f) });
                // Order is reset so the first pick starts a fresh rotation.
                AmmoRotation.ResetOrder();
                ItemDrop.ItemData bow = GiveRaw(p, "BowFineWood");
                yield return Wield(p, bow, 4f);
                string[] bag = { "ArrowWood", "ArrowFire" };
                // Two arrow stacks and one bolt stack in the bag; with a bow, a pass needs
                // alternating arrows such as ArrowWood > ArrowFire > ArrowWood, with no bolt and
                // no empty pick ("-" fails the Arrow prefix).
                foreach (string b in bag) p.GetInventory().AddItem(b, 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                p.GetInventory().AddItem("BoltBone", 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                List<string> got = new List<string>();
                for (int i = 0; i < 4; i++)
                    got.Add(AmmoRotation.Next(p, bow)?.m_dropPrefab?.name ?? "-");
                Ok(got[0] != got[1] && got[0] == got[2] && System.Linq.Enumerable.All(got, x => x.StartsWith("Arrow")),
                   $"cells off: rotation over the bag's stacks {string.Join(" > ", got)} (two arrow stacks alternate, bolts skipped)");
                // Restores the remembered setting before the cells-on sections test
                // Gear.Module.On.
                Gear.Module.Enabled.Value = cells;
                yield return W(0.5f);
            }

            // With the cells on, the rotation runs over the quiver's cells and skips the bolt cell.
            if (Gear.Module.On)
            {
                Clear(p);
                Rows(new[] { new Mod(Stat.CellRotation, 1f) });
                AmmoRotation.ResetOrder();
                ItemDrop.ItemData aq = Give(p, "PoV_QuiverAsh");
                p.EquipItem(aq, true);
                yield return W(0.5f);
                ItemDrop.ItemData bow = GiveRaw(p, "BowFineWood");
                yield return Wield(p, bow, 4f);
                string[] fill = { "ArrowWood", "BoltBone", "ArrowFire" };
                foreach (string f in fill) p.GetInventory().AddItem(f, 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                // Moves the stacks into consecutive ammo cells from AmmoFirst, stopping at the
                // quiver's cell count or after three stacks, so the bolts sit in the second cell
                // and the expected order is Wood, Fire, Wood, Fire.
                for (int i = 0; i < Gear.State.ArrowCount(p) && i < fill.Length; i++)
                {
                    ItemDrop.ItemData f = System.Linq.Enumerable.FirstOrDefault(p.GetInventory().GetAllItems(),
                        x => x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i]);
                    if (f != null) Gear.Cells.MoveIn(p, Gear.Slot.AmmoFirst + i, f, 20);
                }
                yield return W(0.3f);
                List<string> across = new List<string>();
                for (int i = 0; i < 5; i++)
                {
                    ItemDrop.ItemData arrow = AmmoRotation.Next(p, bow);
                    // The pick label is logged for diagnosis; the fifth pick is printed but not
                    // checked.
                    across.Add((arrow?.m_dropPrefab?.name ?? "-") + $" [{AmmoRotation.LastPick}]");
                }
                Ok(across[0].StartsWith("ArrowWood") && across[1].StartsWith("ArrowFire") && across[2].StartsWith("ArrowWood") && across[3].StartsWith("ArrowFire"),
                   "quiver cells, bow: " + string.Join(" > ", across) + " (bolt cell skipped)");
                Rows(System.Array.Empty<Mod>());
                p.UnequipItem(aq, true);
            }

            // Two full draws with extra arrows: each volley takes its projectiles from the cells in rotation.
            if (Gear.Module.On)
            {
                Clear(p);
                AmmoRotation.ResetOrder();
                Rows(new[] { new Mod(Stat.CellRotation, 1f), new Mod(Stat.ExtraArrows, 3f) { Form = Form.Flat } });
                ItemDrop.ItemData quiver = Give(p, "PoV_QuiverAsh");
                p.EquipItem(quiver, true);
                yield return W(0.5f);
                ItemDrop.ItemData bw = GiveRaw(p, "BowFineWood");
                yield return Wield(p, bw, 4f);
                string[] fill = { "ArrowWood", "ArrowFire", "ArrowFlint" };
                foreach (string f in fill) p.GetInventory().AddItem(f, 20, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                for (int i = 0; i < Gear.State.ArrowCount(p) && i < fill.Length; i++)
                {
                    ItemDrop.ItemData f = System.Linq.Enumerable.FirstOrDefault(p.GetInventory().GetAllItems(),
                        x => x.m_dropPrefab != null && x.m_dropPrefab.name == fill[i]);
                    if (f != null) Gear.Cells.MoveIn(p, Gear.Slot.AmmoFirst + i, f, 20);
                }
                yield return W(0.3f);
                // The patch exists only for the volley section and is removed after both volleys.
                Harmony harmony = new Harmony("pov.selftest.devquiver");
                harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), new HarmonyMethod(typeof(SelfTest), "F18Ctl") { priority = 0 });
                // Private hold field written by reflection on every fixed step to keep the bow
                // drawn.
                System.Reflection.FieldInfo draw = AccessTools.Field(typeof(Player), "m_attackHold");
                Vector3 rcForward = RcOpen(p, 12f);
                // Cell indices expected per volley: four projectiles each (one plus three extra),
                // with rotation carrying over, so volley one takes cells 0,1,2,0 and volley two
                // resumes at 1,2,0,1.
                int[][] volleys = { new[] { 0, 1, 2, 0 }, new[] { 1, 2, 0, 1 } };
                for (int v = 0; v < 2; v++)
                {
                    int[] before = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(fill, Amount));
                    p.AddStamina(999);
                    float t0 = Time.time;
                    // Look direction and hold are reapplied each fixed step; the loop ends at a
                    // full draw or after 8 seconds, after which the hold is released regardless.
                    while (Time.time - t0 < 8f)              // the draw is held through the synthetic hold
                    {
                        p.SetLookDir(rcForward, 0);
                        draw.SetValue(p, true);
                        f18Hold = true;
                        if (p.GetAttackDrawPercentage() >= 0.999f) break;
                        yield return new WaitForFixedUpdate();
                    }
                    draw.SetValue(p, false);
                    f18Hold = false;
                    yield return W(ArenaFlat);
                    // Spent counts (before minus after) are printed only; the pass condition is
                    // the projectile order recorded in LastVolley.
                    int[] after = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(fill, Amount));
                    List<string> shot = System.Linq.Enumerable.ToList(AmmoRotation.LastVolley);
                    List<string> expected = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(volleys[v], x => fill[x]));
                    string spent = string.Join(AgComma, System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(fill, (f, x) => f + " " + (before[x] - after[x]))));
                    Ok(System.Linq.Enumerable.SequenceEqual(shot, expected),
                       string.Format("volley {0}: projectiles {1} (expected {2}); spent {3}",
                           v + 1, string.Join(" > ", shot.ToArray()), string.Join(" > ", expected.ToArray()), spent));
                }
                // Removes the patch and clears the hold flag so later code runs without the
                // synthetic hold.
                harmony.UnpatchSelf();
                f18Hold = false;
                Rows(System.Array.Empty<Mod>());
                p.UnequipItem(quiver, true);
            }
            Clear(p);
            Rows(System.Array.Empty<Mod>());
            Line("  quivers: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Failures are collected as text and reported through a single Ac check; acBad is reset
        /// here so the summary reflects only this run.
        /// </summary>
        public static IEnumerator RunDisenchantAll(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.2f);

            ObjectDB db = ObjectDB.instance;
            List<string> fails = new List<string>();
            int tested = 0;
            int stacks = 0, currency = 0, normal = 0;
            // Counts each checked instance and records a failure when Disenchant.Can rejects it.
            void Check(ItemDrop.ItemData item, string label)
            {
                tested++;
                if (!Loot.Disenchant.Can(item)) fails.Add(item.m_shared.m_name + " [" + label + "]: cannot be dusted");
            }
            // Prefabs are classified in order: stackable, then currency, then unique or fixed
            // rarity, then items that can take a rarity; a prefab lands only in the first class
            // that matches.
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                string name = prefab.name;
                ItemDrop.ItemData item = NewItem(prefab);
                // Stacks are set to Magic so a rejection cannot come from Normal rarity alone.
                if (item.m_shared.m_maxStackSize > 1)
                {
                    Rarity.Set(item, ItemRarity.Magic);
                    if (Loot.Disenchant.Can(item)) { fails.Add(name + ": a stack can be dusted"); continue; }
                    stacks++;
                    continue;
                }
                if (Runes.IsCurrency(item))
                {
                    if (Loot.Disenchant.Can(item)) { fails.Add(name + ": currency can be dusted"); continue; }
                    currency++;
                    continue;
                }
                if (IsUniqueName(name) || Rarity.Fixed(item, out ItemRarity _))
                {
                    ItemDrop.ItemData unique = NewItem(prefab);
                    Rarity.Set(unique, ItemRarity.Unique);
                    LootAffixes.EnsureRolled(unique, false);
                    // The pt.unid entry is removed from the custom data before the check.
                    unique.m_customData.Remove("pt.unid");
                    Check(unique, "Unique");
                    continue;
                }
                if (!Rarity.CanHave(item)) continue;
                // A dustable Normal item is a failure; rejected Normal items are counted, jewels
                // excluded.
                if (Loot.Disenchant.Can(item)) fails.Add(name + ": Normal rarity can be dusted");
                else if (!Jewels.Is(item)) normal++;
                foreach (ItemRarity r in new[] { ItemRarity.Magic, ItemRarity.Rare })
                {
                    ItemDrop.ItemData rolled = NewItem(prefab);
                    Rarity.Set(rolled, r);
                    // If the rarity does not hold, a failure is recorded instead of a check, so
                    // tested does not grow.
                    if (Rarity.Of(rolled) != r)
                        fails.Add(string.Format("{0} [{1}]: rarity does not stick ({2})", name, r, Rarity.Of(rolled)));
                    else
                        Check(rolled, r.ToString());
                }
                // Yields a frame whenever tested is a multiple of 40; earlier branches continue
                // before reaching this, so only prefabs that can take a rarity yield here.
                if (tested % 40 != 0) continue;
                yield return null;
            }
            Ac(fails.Count == 0, string.Format("disenchant: {0} instances, {1} failed; stacks out {2}, currency out {3}, Normal items with the message {4}",
                tested, fails.Count, stacks, currency, normal));
            // At most 80 failures are listed, e.g. 95 failures print 80 lines and "… and 15 more".
            foreach (string f in System.Linq.Enumerable.Take(fails, 80)) Line("    fail " + f);
            if (fails.Count > 80) Line(string.Format("    … and {0} more", fails.Count - 80));
            Clear(p);
            Line("  disenchantall: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
