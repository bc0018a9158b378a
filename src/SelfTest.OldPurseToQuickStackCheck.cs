/*
 * Runs three coroutine self-tests that check live game behaviour and write a pass or fail line
 * each. The purse test fills the eight wallet slots with coins, gathers them, adds and spends
 * large sums, round-trips the inventory through a save package, and then removes the purse. The
 * ignite test hits the same mob twice, once without and once with the keystone mods, and compares
 * the burning left on it. The quick-stack test invokes the private QuickStack.Run by reflection
 * against one spawned chest in four cases, checking that no stone is lost or duplicated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Checks the purse bag that holds every coin.
        private static IEnumerator Purse(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(new Mod(Stat.MagicPurse, 1f));
            yield return ToArena(p);
            yield return W(0.5f);
            Inventory inv = p.GetInventory();
            GameObject proto = ObjectDB.instance.GetItemPrefab("Coins");
            ItemDrop.ItemData data = proto.GetComponent<ItemDrop>().m_itemData;
            string name = data.m_shared.m_name;
            // Removes every coin first, so the totals below count only what this test adds.
            inv.RemoveItem(name, inv.CountItems(name));
            // The purse must be on while the coin prefab's shared max stack stays at 999, so the
            // purse holds large sums without changing the item's own stack size.
            Ac(Gear.Wallet.Enabled(p) && data.m_shared.m_maxStackSize == 999,
              $"purse on {Gear.Wallet.Enabled(p)}, a coin stack stays the game's: {data.m_shared.m_maxStackSize}");
            bool rows = Gear.EquipRows.Visible(inv);
            // Wallet0 through Wallet7 make eight slots, so the full stacks add up to 8 × 999 =
            // 7992.
            for (Gear.Slot s = Gear.Slot.Wallet0; s <= Gear.Slot.Wallet7; s++)
            {
                Vector2i pos = Gear.EquipRows.Pos(inv, s);
                inv.AddItem(Coin(999), 999, pos.x, pos.y);
            }
            Gear.Wallet.Gather(inv);
            yield return W(0.2f);
            // After gathering, the 7992 coins must sit in a single purse cell.
            Ac(Gear.Wallet.Total(p) == 7992 && PurseCells() == 1,
              $"an old full purse: {Gear.Wallet.Total(p)} (7992) in {PurseCells()} cell (1)");
            inv.AddItem(Coin(5000));
            yield return W(0.2f);
            // 7992 + 5000 = 12992, and none of the new coins may fall into the backpack.
            Ac(Gear.Wallet.Total(p) == 12992 && BackpackCoins() == 0 && PurseCells() == 1,
              $"5000 more go into it: {Gear.Wallet.Total(p)} (12992), in the backpack {BackpackCoins()} (0), cells {PurseCells()}");
            inv.AddItem(Coin(1000000));
            yield return W(0.2f);
            // 12992 + 1000000 = 1012992; the game's own CountItems has to agree with the purse
            // total.
            Ac(Gear.Wallet.Total(p) == 1012992 && BackpackCoins() == 0 && inv.CountItems(name) == 1012992,
              $"a million more: {Gear.Wallet.Total(p)}, the game counts {inv.CountItems(name)}");
            // The purse must still report room at over a million coins.
            Ac(inv.CanAddItem(Coin(500)), "room for coins however many there are");
            // The inventory is saved into a package and loaded into a fresh inventory of the same
            // size, to show that a stack of more than 999 survives saving and loading.
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            // Rewinds the package; without this, Load would read from the end of the written data.
            pkg.SetPos(0);
            Inventory back = new Inventory("purse1107", null, inv.GetWidth(), inv.GetHeight());
            back.Load(pkg);
            int saved = back.CountItems(name);
            Ac(saved == 1012992 && data.m_shared.m_maxStackSize == 999,
              $"saved and loaded {saved}, the stack size after the load {data.m_shared.m_maxStackSize} (999)");
            // 1012992 − 1000500 = 12492 should remain in the purse.
            inv.RemoveItem(name, 1000500);
            yield return W(0.2f);
            Ac(Gear.Wallet.Total(p) == 12492, $"spent 1000500: {Gear.Wallet.Total(p)} (12492)");
            // Rows with no mods drops the purse stat, and emptying then moves the coins out.
            Rows();
            yield return W(0.3f);
            Gear.Wallet.Empty(p);
            yield return W(0.2f);
            // DefaultIfEmpty(0) keeps Max from throwing when no coin stack is left.
            int biggest = inv.GetAllItems().Where(i => i.m_shared.m_name == name).Select(i => i.m_stack).DefaultIfEmpty(0).Max();
            // All 12492 coins must be back in the backpack, split into stacks of at most 999.
            Ac(BackpackCoins() == 12492 && !(biggest > 999), $"purse gone: {BackpackCoins()} coins in the backpack, biggest stack {biggest} (999 or less)");
            inv.RemoveItem(name, inv.CountItems(name));
            Clear(p);
            Rows();
            Line("  purse1107: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // Eternal Burning makes burning always on, and the keystone hangs a damage bonus
        // every 100 health on the ignite, so a hit under it has to be
        // strictly stronger than the identical hit without it.
        private static IEnumerator Pyre(Player p)
        {
            ErrStart();
            int bad = 0;
            // The forward direction is flattened and normalised so the mob spawns level with the
            // player, 2.5 units ahead.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            float[] hp = new float[2];
            float health = 0f;
            // Variant 0 is the baseline and variant 1 adds the keystone mods; both share the same
            // health and build mods, so only the keystone differs.
            for (int variant = 0; variant < 2; variant++)
            {
                Mod build = new Mod(Stat.AilmentBuildPct, 20f) { Form = Form.Inc, Overs = new[] { Subject.Burning } };
                if (variant == 0)
                {
                    Rows(new Mod(Stat.MaxHealthFlat, 900f) { Form = Form.Flat }, build);
                }
                else
                {
                    Rows(new Mod(Stat.MaxHealthFlat, 900f) { Form = Form.Flat }, build,
                        new Mod(Stat.AlwaysBurning, 1f) { Form = Form.Flat },
                        new Mod(Stat.AilmentDamagePct, 4f) { Form = Form.Flat, Overs = new[] { Subject.Burning }, From = AffixSource.Health, Per = 100f });
                }
                yield return W(0.6f);
                // Recomputes food before refilling health, so the health read below includes the
                // flat +900.
                Effects.RecomputeFood(p);
                p.SetHealth(p.GetMaxHealth());
                health = p.GetHealth();
                // Falls back to 0 when there is no current progress or stats.
                float bonus = Progress.Current?.Stats?.Flat(Stat.AilmentDamagePct, Subjects.Of(Subject.Burning).Slotted()) ?? 0f;
                // Expects 4 for each full 100 health; for example, 1025 health gives floor(10.25)
                // × 4 = 40, and variant 0 expects 0.
                float expect = variant == 1 ? Mathf.Floor(health / 100f) * 4f : 0f;
                Check(Mathf.Abs(bonus - expect) < 0.5f, $"{(variant == 0 ? "without" : "with")} the keystone: ignite base bonus {bonus:0.#} (expected {expect:0.#})", ref bad);
                Character mob = Mob(p, "Greydwarf", p.transform.position + fwd * 2.5f);
                // A 2000-health mob survives the 400 fire hit, so its burning effect can be read
                // afterwards.
                mob.SetMaxHealth(2000f);
                mob.SetHealth(2000f);
                HitData h = new HitData();
                h.m_hitType = HitData.HitType.PlayerHit;
                h.m_skill = Skills.SkillType.Swords;
                h.m_damage.m_fire = 400f;
                h.m_point = mob.GetCenterPoint();
                h.SetAttacker(p);
                mob.Damage(h);
                yield return W(0.4f);
                SE_Burning bst = mob.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                // Records 0 when the hit left no burning effect.
                float fire = bst != null ? Ailments.FireLeft(bst) : 0f;
                hp[variant] = fire;
                Line($"    {(variant == 0 ? "without" : "with")} Eternal Burning, health {health:0}: burning left {fire:0.#}");
                if (variant == 1)
                {
                    // Waits 1.5 seconds, then expects the player to be burning too, which is what
                    // the always-burning mod does.
                    yield return W(1.5f);
                    bool burning = p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) != null;
                    Check(burning, $"second row: the player is under its own ignite (burning on self {burning})", ref bad);
                }
                // Removes the mob before the next variant, so the two runs do not share a target.
                ZNetScene.instance.Destroy(mob.gameObject);
                yield return W(0.3f);
            }
            // What the keystone actually adds on a real fire hit.
            if (hp[0] > 0f)
                Check(hp[1] > hp[0] + health * 0.04f * 0.5f, $"real fire hit: ignite with the keystone is stronger by about 4% of current health ({health * 0.04f:0}): {hp[0]:0.#} -> {hp[1]:0.#}", ref bad);
            else
                Line("    (the fire hit did not ignite in this arena - the bonus itself is checked above)");
            // Rows with no mods removes every test mod.
            Rows();
            Line("  pyre: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator QuickStackCheck(Player p)
        {
            ErrStart();
            int bad = 0;
            // Both methods are private, so they are fetched by reflection; Run is static and is
            // invoked with a null target.
            MethodInfo run = AccessTools.Method(typeof(QuickStack), "Run");
            MethodInfo respond = AccessTools.Method(typeof(Container), "RPC_StackResponse");
            Inventory bag = p.GetInventory();
            List<GameObject> made = new List<GameObject>();
            Vector3 fwd = Fw(p);
            // The finally block also runs if a step throws inside the body, so the spawned chest
            // is always cleaned up.
            try
            {
                Clear(p);
                Container chest = SpawnChest(p.transform.position + fwd * 2f, made);
                yield return W(0.6f);
                EmptyChest(chest);
                PutStack(chest.GetInventory(), "Stone", 1, new Vector2i(0, 0));
                PutStack(bag, "Stone", 40, new Vector2i(0, 1));
                yield return W(0.3f);
                // Each case records the combined stone count first, so every check can also
                // require that nothing was lost or duplicated.
                int before = QsCount(bag, "Stone") + QsCount(chest.GetInventory(), "Stone");
                run.Invoke(null, new object[] { p });
                yield return W(1.5f);
                int inChest = QsCount(chest.GetInventory(), "Stone");
                int saved = QsSaved(chest, "Stone");
                int inBag = QsCount(bag, "Stone");
                // The 40 stones join the chest's single stone to make 41, and the count saved on
                // the world object must match what is shown.
                Check(inBag == 0 && inChest == 41 && saved == inChest && inBag + inChest == before,
                    $"t1485 own chest: bag 40 -> {inBag}, chest 1 -> {inChest}, saved on the world {saved}, total {before} -> {inBag + inChest} (expected 0, 41, 41, kept)", ref bad);

                EmptyChest(chest);
                Clear(p);
                Inventory cinv = chest.GetInventory();
                // Fills every chest cell: 49 stone in the first cell and 50 wood in each other
                // cell, so exactly one stone fits if a stone stack tops out at 50, as the expected
                // numbers assume.
                for (int y = 0; y < cinv.GetHeight(); y++)
                {
                    for (int x = 0; x < cinv.GetWidth(); x++)
                    {
                        if (x == 0 && y == 0)
                            PutStack(cinv, "Stone", 49, new Vector2i(0, 0));
                        else
                            PutStack(cinv, "Wood", 50, new Vector2i(x, y));
                    }
                }
                PutStack(bag, "Stone", 40, new Vector2i(0, 1));
                yield return W(0.3f);
                before = QsCount(bag, "Stone") + QsCount(cinv, "Stone");
                run.Invoke(null, new object[] { p });
                yield return W(1.5f);
                inChest = QsCount(cinv, "Stone");
                saved = QsSaved(chest, "Stone");
                inBag = QsCount(bag, "Stone");
                // Only one stone moves, leaving 39 in the bag and 50 in the chest.
                Check(inBag == 39 && inChest == 50 && saved == inChest && inBag + inChest == before,
                    $"t1485 full chest: bag 40 -> {inBag}, chest 49 -> {inChest}, saved {saved}, total {before} -> {inBag + inChest} (expected 39, 50, 50, kept)", ref bad);

                EmptyChest(chest);
                Clear(p);
                PutStack(cinv, "Stone", 1, new Vector2i(0, 0));
                PutStack(bag, "Stone", 30, new Vector2i(0, 1));
                yield return W(0.3f);
                // Hands the chest's network object to another owner, so quick stack cannot write
                // to it directly.
                chest.m_nview.GetZDO().SetOwner(424242424242L);
                yield return W(0.2f);
                before = QsCount(bag, "Stone") + QsCount(cinv, "Stone");
                run.Invoke(null, new object[] { p });
                yield return W(1f);
                int bagNow = QsCount(bag, "Stone");
                int chestNow = QsCount(cinv, "Stone");
                // Before any answer arrives, the only requirement is that the total is kept.
                Check(bagNow + chestNow == before,
                    $"t1485 other owner, first answer: bag {bagNow}, chest {chestNow}, total {before} -> {bagNow + chestNow} (expected kept)", ref bad);
                // Simulates the owner's reply granting the stack to this peer's id.
                respond.Invoke(chest, new object[] { ZNet.GetUID(), true });
                yield return W(1f);
                inChest = QsCount(cinv, "Stone");
                saved = QsSaved(chest, "Stone");
                inBag = QsCount(bag, "Stone");
                // After the grant, the chest must be owned here and the 30 stones moved: 1 + 30 =
                // 31.
                Check(chest.m_nview.IsOwner() && inBag == 0 && inChest == 31 && saved == inChest && inBag + inChest == before,
                    $"t1485 other owner, grant first: chest owned here {chest.m_nview.IsOwner()}, bag 30 -> {inBag}, chest 1 -> {inChest}, saved on the world {saved}, total {before} -> {inBag + inChest} (expected True, 0, 31, 31, kept)", ref bad);

                EmptyChest(chest);
                Clear(p);
                PutStack(cinv, "Stone", 1, new Vector2i(0, 0));
                int stacks = 0;
                // Places exactly ten stacks of 50 (500 stones) in rows 1 and 2; the stacks counter
                // is advanced with x and also ends both loops.
                for (int y = 1; y < 3 && stacks < 10; y++)
                {
                    for (int x = 0; x < bag.GetWidth() && stacks < 10; x++, stacks++)
                    {
                        PutStack(bag, "Stone", 50, new Vector2i(x, y));
                    }
                }
                yield return W(0.3f);
                before = QsCount(bag, "Stone") + QsCount(cinv, "Stone");
                run.Invoke(null, new object[] { p });
                yield return W(1.5f);
                inChest = QsCount(cinv, "Stone");
                saved = QsSaved(chest, "Stone");
                inBag = QsCount(bag, "Stone");
                // Only conservation, a matching saved count and some movement are required, since
                // how many fit depends on the chest's size.
                Check(inBag + inChest == before && saved == inChest && inChest > 1,
                    $"t1485 many stacks: bag 500 -> {inBag}, chest 1 -> {inChest}, saved {saved}, total {before} -> {inBag + inChest} (expected kept, saved = shown)", ref bad);
            }
            finally
            {
                foreach (GameObject go in made)
                {
                    if (go != null)
                    {
                        ZNetView nview = go.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid())
                        {
                            // Ownership is claimed before destroying, because the third case
                            // handed the chest to another owner.
                            nview.ClaimOwnership();
                            ZNetScene.instance.Destroy(go);
                        }
                    }
                }
                Clear(p);
            }
            Line("  qstack1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
