/*
 * Runs a chain of timed checks as one coroutine on the live player, and each `yield return` hands
 * a frame or a wait back to the game. First it stacks items into two fresh chests in four
 * different ways. It counts items in the bag, the chests and on the ground before and after, and
 * compares each chest's live total with its saved record. Next it measures the cape's armour with
 * and without a rolled flat-armour affix, then lists spear prefabs whose throws spawn item drops.
 * Last it fires javelin bursts and axe throws under set gems and rows. The gem board is saved
 * before each throw section and restored in `finally` blocks, and an outer `finally` destroys the
 * chests and clears rows even if a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The summary line at the end prints `acBad` as the number of failures, so the counter is
        /// zeroed first and nothing from an earlier run is counted. Most waits go through `W`, and
        /// every pass or fail goes through `Ac`.
        /// </summary>
        static IEnumerator Bugs1206iStep(Player p)
        {
            // Pairs with `ErrStop` in the final summary line, which reports what was collected
            // between the two calls.
            ErrStart();
            acBad = 0;
            // God mode is switched on here and is not switched off anywhere in this method.
            p.SetGodMode(true);
            yield return ToArena(p);

            // ---- C1 ---------------------------------------------------------------
            List<GameObject> junk = new List<GameObject>();
            InventoryGui gui = InventoryGui.instance;
            // `OnStackAll` is looked up by name through reflection and invoked with no arguments
            // in case 0, after the chest window has been open for a moment.
            MethodInfo onStackAll = AccessTools.Method(typeof(InventoryGui), "OnStackAll");
            try
            {
                // Each label matches the `case1` index that picks the stacking path in the `try`
                // below, and each label is also printed in that round's results.
                string[] what = new string[] {
                    "open chest: the Place stacks button",
                    "hold Use on the chest (Container.StackAll)",
                    "a stack started inside another stack",
                    "Tidy Pack: Stack nearby" };
                for (int case1 = 0; case1 < what.Length; case1++)
                {
                    // Chests from the previous round are destroyed at the start of each round, so
                    // every round works on exactly two new chests.
                    foreach (GameObject o in junk)
                        if (o != null) ZNetScene.instance.Destroy(o);
                    junk.Clear();
                    yield return W(ArenaBumpsMax);

                    // Only case 3 gets a `TidyPack` row. The other cases pass an empty set, which
                    // also clears the row left over from case 3 if the loop order changes.
                    Rows(case1 == 3 ? new Mod[] { new Mod(Stat.TidyPack, 1f) }
                                    : new Mod[0]);
                    B6Dress(p);
                    yield return W(1f);

                    // The chests stand 2.5 units ahead of the player and 2.5 units behind.
                    Container c1 = B6Chest(p, p.transform.position + Fw(p) * 2.5f, junk);
                    Container c2 = B6Chest(p, p.transform.position - Fw(p) * 2.5f, junk);
                    yield return W(0.4f);
                    B6Fill(c1);
                    // The second chest is filled only in case 2, the one case where a stack also
                    // runs into it.
                    if (case1 == 2) B6Fill(c2);
                    yield return W(0.2f);

                    // `before` and `after` are compared by `ElDiff`, and an empty result string
                    // means every counted item is still accounted for.
                    Dictionary<string, int> before = B6Count(p, c1, c2);
                    string worn = B6Worn(p);
                    // `PutBack` is read as a baseline so the report can print how many hidden
                    // items this round alone put back.
                    int stacked0 = QuickStack.PutBack;
                    // `exc` stays `AgNone` unless a path throws or reports a problem, and the
                    // first check requires it unchanged.
                    string exc = AgNone;
                    bool once;
                    Inventory bag;
                    try
                    {
                        // Case 0 only opens the chest here. A `yield` may not sit inside a `try`
                        // that has a `catch`, so the wait and the button press come after this
                        // block.
                        if (case1 == 0) gui.Show(c1, 1);                // "Place stacks" is there
                        else if (case1 == 1) c1.StackAll();
                        else if (case1 == 2)
                        {
                            once = false;
                            bag = p.GetInventory();
                            // `once` makes the handler act only on the first bag change. Without
                            // it, the inner `StackAll` would change the bag again and start itself
                            // over and over.
                            Action grow = delegate
                            {
                                if (once) return;
                                once = true;
                                c2.GetInventory().StackAll(bag, false);
                            };
                            // Appending to `m_onChanged` means the inner stack into `c2` starts
                            // from inside the outer `StackAll` into `c1`, as soon as that first
                            // changes the bag.
                            bag.m_onChanged = (Action)Delegate.Combine(
                                bag.m_onChanged, grow);
                            try { c1.GetInventory().StackAll(bag, false); }
                            finally
                            {
                                // The handler is removed in `finally`, so it doesn't stay on the
                                // player's inventory when `StackAll` throws.
                                bag.m_onChanged = (Action)Delegate.Remove(
                                    bag.m_onChanged, grow);
                            }
                            // If the bag never changed, the nested path never ran, and this is
                            // recorded as a failure through `exc`.
                            if (!once) exc = "the inner stack never started";
                        }
                        else if (case1 == 3)
                            AccessTools.Method(typeof(QuickStack), "Run")
                                .Invoke(null, new object[] { p });
                    }
                    catch (Exception e) { exc = e.GetType().Name + " " + e.Message; }

                    if (case1 == 0)
                    {
                        yield return W(0.6f);
                        // A reflected call wraps the thrown exception, so the inner exception's
                        // message is taken when there is one.
                        try { onStackAll.Invoke(gui, null); }
                        catch (Exception e)
                        { exc = e.InnerException?.Message ?? e.Message; }
                        yield return W(ArenaBumpsMax);
                        gui.Hide();
                        yield return W(0.6f);
                    }
                    // After the button press the chest window is hidden again before the counts
                    // are taken.
                    yield return W(ArenaFlat);

                    // Write what the chests hold through to their saved record, then
                    // reload them and compare.
                    if (c1.m_nview.IsOwner())
                        b6Save.Invoke(c1, null);
                    if (c2.m_nview.IsOwner())
                        b6Save.Invoke(c2, null);
                    // `rec` comes from the saved record and `get` is the live sum of stack sizes;
                    // both are read before the reload. A chest that shows 40 items with a record
                    // of 38 fails even when no item moved.
                    int rec = B6Record(c1);
                    int get = c1.GetInventory().GetAllItems().Sum(i => i.m_stack);
                    // The `after` counts are taken from the reloaded chests. A gap between live
                    // and saved contents therefore also shows up in the diff.
                    B6Reload(c1);
                    B6Reload(c2);
                    yield return W(0.2f);

                    Dictionary<string, int> after = B6Count(p, c1, c2);
                    string moved = ElDiff(before, after);
                    // To pass, the round needs no exception, an empty diff and matching live and
                    // saved totals.
                    Ac(exc == AgNone && moved.Length == 0 && get == rec,
                        string.Format("t2602 {0}: bag + chests + ground {1}, chest shows"
                        + " {2} = record {3}, exception {4}",
                        what[case1], moved.Length != 0 ? "CHANGED: " + moved : "conserved",
                        get, rec, exc));
                    // A separate check compares the worn-cell text from before the stack with the
                    // same text read now.
                    Ac(B6WornOk(p), string.Format(
                        "t2602 {0}: cells kept - before [{1}], after [{2}];"
                        + " hidden items put back {3}",
                        what[case1], worn, B6Worn(p), QuickStack.PutBack - stacked0));
                    Line("    chest now: " + ElList(c1.GetInventory().GetAllItems()));
                }
                // The loop destroys chests only at the start of each round, so the last round's
                // pair is removed here.
                foreach (GameObject o in junk)
                    if (o != null) ZNetScene.instance.Destroy(o);
                junk.Clear();
                Clear(p);
                Rows();
                yield return W(0.5f);

                // ---- a cape's own armour, with and without a flat armour row --------
                LootCatalog.Ensure();
                ItemDrop.ItemData cape = Give(p, "CapeDeerHide");
                ItemDrop.ItemData.SharedData dh = cape.m_shared;
                // `GetArmor` and `Own` (with `-1` as its third argument) are only logged side by
                // side, and nothing is asserted on them.
                float shown = cape.GetArmor(cape.m_quality,
                                            cape.m_worldLevel);
                float own = EquipmentDefences.Own(cape, cape.m_quality,
                    -1f)
                    .Armour;
                Line(string.Format(
                    "  t2590 Deer Hide Cape: q{0} wl{1}, shared armour {2} +{3}/level,"
                    + " durability {4:0} (shared {5} +{6}/level), GetArmor {7:0.##},"
                    + " own {8:0.##}",
                    cape.m_quality, cape.m_worldLevel, dh.m_armor, dh.m_armorPerLevel,
                    cape.GetMaxDurability(), dh.m_maxDurability, dh.m_durabilityPerLevel,
                    shown, own));
                // Lists own armour and durability for qualities 1 to 4, for comparison with the
                // game's per-level values above.
                for (int q = 1; q <= 4; q++)
                    Line(string.Format("    quality {0}: own armour {1:0.##}, durability {2:0}",
                        q, EquipmentDefences.Own(cape, q, -1f)
                        .Armour,
                        cape.GetMaxDurability(q)));

                LootCatalog.AffixDef slot = LootCatalog.Find(
                    "tree.armorflat.a0", 1);
                ItemTags capeTags = ItemTags.Of(cape);
                // Whether the affix fits the cape's tags is only logged. The armour step below
                // runs whenever the affix is found.
                Line(string.Format(
                    "    tree.armorflat.a0 fits the cape: {0}, target {1}",
                    slot != null && slot.FitsTags(capeTags),
                    slot == null ? (LootCatalog.Target?)null : slot.Target));
                if (slot != null)
                {
                    // An envelope already on the cape is reused; otherwise a new one with item
                    // level 30 is made.
                    GearEnvelope env =
                        GearEnvelope.Of(cape) ?? new GearEnvelope
                        {
                            Guid = Guid.NewGuid().ToString("N"),
                            Origin = "selftest",
                            ItemLevel = 30
                        };
                    // The fixed seed 3 makes the roll of the first tier the same on every run.
                    GearEnvelope.Affix ap =
                        LootRoller.Rematerialize(slot, slot.Tiers[0],
                        capeTags, new System.Random(3));
                    env.Affixes.Add(ap);
                    env.Write(cape);
                    // The affix's first mod value is the armour it should add.
                    float rowArmour = ap.Mods[0].Value;
                    float withRows = EquipmentDefences.Own(cape, cape.m_quality,
                        -1f).Armour;
                    // The check passes when own armour rises by the row value, within 0.05. With
                    // own 4 and a row of 3, a result of 7 passes, while 10 would mean the row was
                    // counted twice.
                    Ac(Mathf.Abs(withRows - own - rowArmour) < 0.05f, string.Format(
                        "t2590 with «{0}»: own armour {1:0.##} -> {2:0.##} (+{3:0.##},"
                        + " the row +{4:0.##}; counted once)",
                        StatText.DescribeMod(ap.ModAt(0)), own, withRows,
                        withRows - own, rowArmour));
                    p.EquipItem(cape, false);
                    yield return W(ArenaBumpsMax);
                    // The cached defences are invalidated after equipping, so the worn readout is
                    // recomputed and not taken from before. This readout is logged only.
                    EquipmentDefences.Invalidate();
                    float worn1 = cape.GetArmor();
                    Line(string.Format("    worn: GetArmor {0:0.##}, body armour {1:0.##}", worn1,
                        p.GetBodyArmor()));
                }
                Clear(p);

                // Spears whose throw drops an item prefab of its own, or splits into
                // projectiles that respawn the item.
                int traps = 0;
                // Scans every item prefab in the object database and keeps those that use the
                // spear skill and have a projectile on their secondary attack.
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData d = drop?.m_itemData;
                    if (d?.m_shared == null || d.m_shared.m_skillType != Skills.SkillType.Spears)
                        continue;
                    Projectile proj = d.m_shared.m_secondaryAttack?.m_attackProjectile?
                        .GetComponent<Projectile>();
                    if (proj == null) continue;
                    // `&&` binds tighter than `||`, so `splits` is true when the hit spawn carries
                    // an `ItemDrop`, or when any random hit spawn does.
                    bool splits = proj.m_spawnOnHit != null
                        && proj.m_spawnOnHit.GetComponent<ItemDrop>() != null
                        || proj.m_randomSpawnOnHit != null
                           && proj.m_randomSpawnOnHit.Exists(g =>
                              g.GetComponent<ItemDrop>() != null);
                    // `sp` is the projectile inside the hit spawn, for throws that split into
                    // child projectiles.
                    Projectile sp = proj.m_spawnOnHit == null ? null :
                        proj.m_spawnOnHit.GetComponentInChildren<Projectile>();
                    // A spear counts once when it splits or its child projectile respawns the
                    // item. `traps` is only printed and is not asserted.
                    if (splits
                        || (sp != null && sp.m_respawnItemOnHit))
                        traps++;
                    Line(string.Format(
                        "    {0}: throw consumes {1}, respawn item on hit {2},"
                        + " item prefab on hit {3}, spawn on ttl {4}",
                        go.name, d.m_shared.m_secondaryAttack.m_consumeItem,
                        proj.m_respawnItemOnHit, splits, proj.m_spawnOnTtl)
                        + (sp == null ? "" : string.Format(
                        ", splits into {0} x {1} (they respawn the item {2}, item"
                        + " prefab {3})",
                        proj.m_spawnCount, sp.name, sp.m_respawnItemOnHit,
                        sp.m_spawnOnHit != null
                        && sp.m_spawnOnHit.GetComponent<ItemDrop>() != null)));
                }
                Line(string.Format("  t2577 spears whose throw drops an item prefab"
                    + " of its own: {0}", traps));

                // Four Javelin Bursts with +2 projectiles and Weapon Return: the bag and
                // the ground must end up with the one spear, back in hand.
                string gemMind = GemPlayer.Raw;
                try
                {
                    // The rows give +2 flat projectiles and return on impact.
                    Rows(new Mod(Stat.ExtraProjectiles, 2f) { Form = Form.Flat },
                         new Mod(Stat.ThrownReturnOnImpact, 1f));
                    // The board holds only the javelin-burst gem, at cell (0, 0). Each board
                    // change is followed by `Invalidate` and `SchemeChanged` so the new gems take
                    // effect.
                    GemPlayer.TestSet(GbBoard(new (string, string)[] {
                        (GbAt(0, 0).Id, "tech-javelin-burst") }));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(0.5f);
                    ItemDrop.ItemData returning = Give(p, "SpearBronze");
                    yield return Wield(p, returning, 4f);
                    AltAttacks.Refresh();
                    yield return W(ArenaBumpsMax);

                    // turn toward open air and aim a little up
                    Vector3 aim = Fw(p);
                    // Sixteen steps of 22.5 degrees cover the full circle. The first heading with
                    // no solid hit within `GbClear` is taken, and if there is none the aim stays
                    // forward.
                    for (int k = 0; k < 16; k++)
                    {
                        Vector3 turn = Quaternion.AngleAxis(22.5f * k, Vector3.up) * aim;
                        if (!Physics.Raycast(p.transform.position + Vector3.up * ArenaFlat,
                                turn, GbClear, RecallThrow.Solids))
                        {
                            aim = turn;
                            break;
                        }
                    }
                    p.transform.rotation = Quaternion.LookRotation(aim);
                    // The look direction is tilted by `GbClear` degrees about the horizontal axis
                    // at right angles to `aim`.
                    p.SetLookDir(Quaternion.AngleAxis(GbClear,
                        Vector3.Cross(Vector3.up, aim)) * aim, 0f);

                    // The rise in `Javelins` counts copies thrown by this section. Four bursts
                    // must add at least 4.
                    int built = SpearSkills.Javelins;
                    for (int r = 0; r < 4; r++)
                    {
                        // Each round refills stamina, waits up to 2 seconds for the previous
                        // attack to end, then starts the secondary attack.
                        p.AddStamina(500f);
                        float volleyStarted = Time.time;
                        while (p.InAttack() && Time.time - volleyStarted < 2f)
                            yield return null;
                        p.StartAttack(null, true);
                        yield return W(ArenaFlat);
                    }
                    yield return W(2.5f);
                    int pile = CountOf(p, "SpearBronze");
                    // The section passes with at least 4 flights, exactly one `SpearBronze` across
                    // bag and ground, and that same item in hand.
                    Ac(SpearSkills.Javelins - built >= 4 && pile == 1
                        && p.GetCurrentWeapon() == returning, string.Format(
                        "t2577 four Javelin Bursts with +2 projectiles and Weapon Return:"
                        + " {0} copies flew, SpearBronze in the bag and on the ground {1}"
                        + " (1 wanted), the spear in hand {2}",
                        SpearSkills.Javelins - built, pile,
                        p.GetCurrentWeapon() == returning));
                    Clear(p);
                    ElClearGround(p);
                    yield return W(ArenaBumpsMax);

                    // The same with Splitnir.
                    ItemDrop.ItemData splitner = Give(p, "SpearSplitner");
                    // When `Give` returns `null`, the Splitnir checks are skipped and no result is
                    // recorded for them.
                    if (splitner != null)
                    {
                        yield return Wield(p, splitner, 4f);
                        AltAttacks.Refresh();
                        yield return W(ArenaBumpsMax);
                        built = SpearSkills.Javelins;
                        // Same pattern as above but with three bursts, so at least 3 flights are
                        // needed and no in-hand check is made.
                        for (int r = 0; r < 3; r++)
                        {
                            p.AddStamina(500f);
                            float volleyStarted = Time.time;
                            while (p.InAttack() && Time.time - volleyStarted < 2f)
                                yield return null;
                            p.StartAttack(null, true);
                            yield return W(ArenaFlat);
                        }
                        yield return W(2.5f);
                        int splits = CountOf(p, "SpearSplitner");
                        Ac(SpearSkills.Javelins - built >= 3 && splits == 1, string.Format(
                            "t2577 Splitnir, three Javelin Bursts: {0} copies, Splitnir in the"
                            + " bag and on the ground {1} (1 wanted)",
                            SpearSkills.Javelins - built, splits));

                        // Then one plain throw with the gems cleared and the rows kept:
                        // Splitnir must come back alone.
                        ElClearGround(p);
                        // Clearing the gems while keeping the rows leaves a plain secondary throw
                        // with +2 projectiles and return.
                        GemPlayer.TestSet(BoardState.Fresh());
                        GemPlayer.Invalidate();
                        GemRuntime.SchemeChanged();
                        AltAttacks.Refresh();
                        yield return W(0.4f);
                        // The spear is wielded again only when it is in the bag but not equipped.
                        if (!p.IsItemEquiped(splitner)
                            && p.GetInventory().ContainsItem(splitner))
                            yield return Wield(p, splitner, 4f);
                        p.AddStamina(500f);
                        p.StartAttack(null, true);
                        float fired = Time.time;
                        // The loop ends after 2 seconds when the spear is already back in hand,
                        // and otherwise keeps waiting up to 6 seconds.
                        while (Time.time - fired < 6f
                            && (!p.IsItemEquiped(splitner) || Time.time - fired <= 2f))
                            yield return null;
                        yield return W(1.5f);
                        int left = CountOf(p, "SpearSplitner");
                        Ac(left == 1, string.Format(
                            "t2577 Splitnir, a plain throw with Weapon Return and +2"
                            + " projectiles: Splitnir in the bag and on the ground {0} (1"
                            + " wanted), back in hand {1}",
                            left, p.IsItemEquiped(splitner)));
                    }
                }
                finally
                {
                    // This restore runs even when a step above throws, so the player's own board
                    // is never left on the test gems.
                    if (gemMind != null)
                        GemPlayer.TestSet(BoardState.Parse(gemMind));
                    else
                        GemPlayer.TestSet(BoardState.Fresh());
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                }
                Clear(p);
                Rows();
                ElClearGround(p);
                yield return W(0.5f);

                // ---- the thrown axe waits for the call ------------------------------
                string axeGems = GemPlayer.Raw;
                try
                {
                    Rows(new Mod(Stat.ThrownReturnOnImpact, 1f));
                    GemPlayer.TestSet(GbBoard(new (string, string)[] {
                        (GbAt(0, 0).Id, "tech-axe-throw") }));
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                    yield return W(0.5f);

                    ItemDrop.ItemData axe = Give(p, "AxeBronze");
                    yield return Wield(p, axe, 4f);
                    AltAttacks.Refresh();
                    yield return W(ArenaBumpsMax);

                    // turn toward open air and aim a little up
                    Vector3 aim = Fw(p);
                    for (int k = 0; k < 16; k++)
                    {
                        Vector3 turn = Quaternion.AngleAxis(22.5f * k, Vector3.up) * aim;
                        // This search uses a fixed 15 units of clearance and the tilt below uses
                        // 20 degrees, instead of `GbClear`.
                        if (!Physics.Raycast(p.transform.position + Vector3.up * ArenaFlat,
                                turn, 15f, RecallThrow.Solids))
                        {
                            aim = turn;
                            break;
                        }
                    }
                    p.transform.rotation = Quaternion.LookRotation(aim);
                    p.SetLookDir(Quaternion.AngleAxis(20f,
                        Vector3.Cross(Vector3.up, aim)) * aim, 0f);

                    // no eitr left for the throw
                    p.UseEitr(p.GetEitr() + 100f);
                    p.AddStamina(500f);
                    // The `false` argument starts the primary attack, not the secondary one.
                    p.StartAttack(null, false);
                    ThrownFlight grab = null;
                    float eitrZero = Time.time;
                    // Polls for up to 2 seconds until the throw shows up as the player's main
                    // flight.
                    while (grab == null && Time.time - eitrZero < 2f)
                    { grab = RecallThrow.Main(p); yield return null; }
                    bool caught = grab != null;
                    bool stopped = false;
                    float hold = Time.time;
                    // Watches for up to 4 seconds. `stopped` latches true if the flight lies still
                    // on any frame.
                    while (!p.IsItemEquiped(axe) && Time.time - hold < 4f)
                    {
                        if (grab != null) stopped |= grab.Lying;
                        yield return null;
                    }
                    // The check passes when the axe was thrown, came to rest and is still out of
                    // hand after the wait.
                    Ac(caught && stopped && !p.IsItemEquiped(axe), string.Format(
                        "t2596 Throw the Axe with Weapon Return, no eitr: thrown {0}, it"
                        + " stopped {1}, it waits for the call (no auto-return): {2}",
                        caught, stopped, !p.IsItemEquiped(axe)));

                    // hold the recall with eitr until the axe is back in hand
                    if (grab != null)
                    {
                        // `TestHold` stands in for holding the recall, and eitr is topped up every
                        // frame until the axe is equipped or 6 seconds pass.
                        RecallThrow.TestHold = true;
                        p.AddEitr(300f);
                        hold = Time.time;
                        while (!p.IsItemEquiped(axe) && Time.time - hold < 6f)
                        {
                            p.AddEitr(10f);
                            yield return null;
                        }
                        RecallThrow.TestHold = false;
                    }
                    // Calling `Rows` with no arguments drops Weapon Return, so the next throw is
                    // checked without it.
                    Rows();
                    yield return W(ArenaBumpsMax);
                    AltAttacks.Refresh();
                    p.AddStamina(500f);
                    p.StartAttack(null, false);
                    grab = null;
                    float eitrRow = Time.time;
                    while (grab == null && Time.time - eitrRow < 2f)
                    { grab = RecallThrow.Main(p); yield return null; }
                    // let the throw land before checking
                    yield return W(3f);
                    // To pass, the axe must lie still and still be out of hand after the 3-second
                    // wait. The message prints the recall state.
                    Ac(grab != null && grab.Lying && !p.IsItemEquiped(axe),
                        "t2596 without Weapon Return it lies and waits for the call: "
                        + grab?.RecallState);
                    if (grab != null)
                    {
                        RecallThrow.TestHold = true;
                        p.AddEitr(300f);
                        hold = Time.time;
                        while (!p.IsItemEquiped(axe) && Time.time - hold < 6f)
                        {
                            p.AddEitr(10f);
                            yield return null;
                        }
                        RecallThrow.TestHold = false;
                    }
                }
                finally
                {
                    // `TestHold` is cleared again here in case a step throws while the recall is
                    // held.
                    RecallThrow.TestHold = false;
                    if (axeGems != null)
                        GemPlayer.TestSet(BoardState.Parse(axeGems));
                    else
                        GemPlayer.TestSet(BoardState.Fresh());
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();
                }
            }
            finally
            {
                // The outer cleanup destroys any chests still listed, empties the bag and clears
                // rows, whichever section stopped the run.
                foreach (GameObject o in junk)
                    if (o != null) ZNetScene.instance.Destroy(o);
                Clear(p);
                Rows();
            }
            // Prints `OK` only when no check failed, followed by the errors reported by `ErrStop`.
            Line("  bugs1206i: " + (acBad != 0 ? acBad + " FAIL(s)" : "OK")
                + "; errors: " + ErrStop());
        }
    }
}
