/*
 * Runs as one Unity coroutine that takes the player through groups of in-game checks: saved point
 * settings, fish gained from Rested charges, endurance with and without the energy shield, cost
 * cuts while moving, forge durability, and corrupted sockets. Each group sets config entries or
 * skill rows, yields so the game can apply them, reads the results and passes a condition plus a
 * message to the check helper. Every group saves what it changes and restores it afterwards, or
 * removes it: config entries, private Rested fields, the movement controller, the forge gate and
 * the items it hands out. fxBad is reset at the start and read in the closing summary.
 */
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {

    // Sets the Rested count the fishing bonus reads, as if the effect had just reported it.
    static void Irc(int stacks)
    {
        var rested = Traverse.Create(typeof(Rested));
        rested.Field("stacks").SetValue(stacks);
        rested.Field("seen").SetValue(Time.time);
    }

    static IEnumerator Fix1111Step(Player p)
    {
        // Error gathering starts here and is read back by ErrStop in the summary line, so the two
        // calls must stay around everything else.
        ErrStart();
        // fxBad counts failed checks for this run only. The summary prints OK when it is still
        // zero.
        fxBad = 0;
        GemGrants.RowsAlone = true;
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);

        // These five entries are saved here and written back after the Eureka check, so the
        // player's settings are left as they were.
        int savedEureka = Plugin.EurekaPoints.Value, savedCounted = Plugin.MaxDungeonsCounted.Value,
            savedRunes = Plugin.MaxRunesCounted.Value, savedKind = Plugin.DungeonsPerKind.Value, savedVersion = Plugin.ConfigVersion.Value;
        Plugin.EurekaPoints.Value = 20; Plugin.MaxDungeonsCounted.Value = 50;
        Plugin.MaxRunesCounted.Value = 50; Plugin.DungeonsPerKind.Value = 10;
        // With the version already at 36, the check expects MoveOldPointDefaults to keep the
        // chosen numbers. The call with 35 is expected to swap in the defaults and raise the
        // version to 36, so the move happens only once.
        Plugin.ConfigVersion.Value = 36; Plugin.MoveOldPointDefaults();
        FixCheck(Plugin.EurekaPoints.Value == 20 && Plugin.MaxDungeonsCounted.Value == 50
            && Plugin.MaxRunesCounted.Value == 50 && Plugin.DungeonsPerKind.Value == 10,
            $"t2208 chosen numbers survive the next launch: Eureka {Plugin.EurekaPoints.Value}, dungeons counted {Plugin.MaxDungeonsCounted.Value}, runestones {Plugin.MaxRunesCounted.Value}, per kind {Plugin.DungeonsPerKind.Value} (expected 20, 50, 50, 10)");
        Plugin.ConfigVersion.Value = 35; Plugin.MoveOldPointDefaults();
        FixCheck(Plugin.EurekaPoints.Value == 10 && Plugin.MaxDungeonsCounted.Value == 36
            && Plugin.MaxRunesCounted.Value == 80 && Plugin.DungeonsPerKind.Value == 8
            && Plugin.ConfigVersion.Value == 36,
            $"t2208 a file from before the move goes once: Eureka {Plugin.EurekaPoints.Value}, dungeons {Plugin.MaxDungeonsCounted.Value}, runestones {Plugin.MaxRunesCounted.Value}, per kind {Plugin.DungeonsPerKind.Value}, version {Plugin.ConfigVersion.Value} (expected 10, 36, 80, 8, 36)");
        Plugin.EurekaPoints.Value = 20;
        // Eureka.Cap is read right after the entry changes, so the check expects the cap to follow
        // the config value.
        FixCheck(Plugin.EurekaPoints.Value == 20 && Eureka.Cap == 20,
            $"t2208 Eureka points set to 20 hold in play: entry {Plugin.EurekaPoints.Value}, cap {Eureka.Cap}");
        Plugin.EurekaPoints.Value = savedEureka; Plugin.MaxDungeonsCounted.Value = savedCounted;
        Plugin.MaxRunesCounted.Value = savedRunes; Plugin.DungeonsPerKind.Value = savedKind; Plugin.ConfigVersion.Value = savedVersion;

        // Traverse reaches the private static fields stacks and seen of Rested. Their values are
        // written back after the fishing checks.
        var rested = Traverse.Create(typeof(Rested));
        int savedStacks = rested.Field<int>("stacks").Value;
        float savedSeen = rested.Field<float>("seen").Value;

        // With 39 charges each point of fish chance is worth its fraction
        // of the catch
        Rows(new Mod(Stat.RestedFishPerStack, 0.01f, false));
        yield return W(0.2f);
        Irc(0);
        // Zero charges must give exactly zero chance, so the row adds nothing by itself.
        float none = Fishing.ExtraChance();
        Irc(39);
        float chance = Fishing.ExtraChance();
        // The expected chance uses Rested.Points as read back here, not 39, so the check does not
        // depend on how stacks turn into points.
        float charges = Rested.Points;
        FixCheck(Mathf.Approximately(none, 0f) && charges > 0f && Mathf.Abs(chance - 0.01f * charges) < 0.0001f,
            $"t2218 extra fish chance per Rested charge: 0 charges {Fx2(none)}, 39 charges {Fx2(chance)} (expected 0 and 0.01 x {Fx2(charges)} = {Fx2(0.01f * charges)})");

        Rows(new Mod(Stat.RestedFishPerStack, 0.05f, false));
        yield return W(0.2f);
        Irc(39);
        // Landed is private, so reflection finds it and it is invoked statically with the player
        // and a Catch built from the Fish1 prefab. If the method or the prefab is missing, the
        // call is skipped and the check fails on its first two terms.
        var roll = AccessTools.Method(typeof(Fishing), "Landed");
        var fish = ZNetScene.instance.GetPrefab("Fish1");
        var inv = p.GetInventory();
        int before = inv.CountItems("$animal_fish1", -1, true);
        var item = new Fishing.Catch { Name = "Fish1", Prefab = fish,
            Item = fish ? fish.GetComponent<ItemDrop>()?.m_itemData : null };
        if (roll != null && fish)
            roll.Invoke(null, new object[] { p, item });
        yield return W(ArenaBumpsMax);
        int gained = inv.CountItems("$animal_fish1", -1, true) - before;
        // The floor of the product is the minimum extra count. For example, 40 points at 5% gives
        // at least 2 fish, and any remainder can add more without failing.
        FixCheck(roll != null && fish && gained >= Mathf.FloorToInt(0.05f * Rested.Points),
            $"t2218 a catch with 39 Rested charges and 5% per charge lands {gained} extra fish (expected at least {Mathf.FloorToInt(0.05f * Rested.Points)})");
        // The fish are copied to a list before removal, so the inventory does not change while it
        // is being enumerated.
        foreach (var f in inv.GetAllItems().Where(i => i.m_shared.m_name == "$animal_fish1").ToList())
            inv.RemoveItem(f);
        // With no rows, the chance must drop back to zero even with 39 charges still set.
        Rows();
        yield return W(0.2f);
        Irc(39);
        FixCheck(Mathf.Approximately(Fishing.ExtraChance(), 0f),
            $"t2218 without the node: {Fx2(Fishing.ExtraChance())} (expected 0)");

        rested.Field("stacks").SetValue(savedStacks);
        rested.Field("seen").SetValue(savedSeen);

        Rows(new Mod(Stat.SteadfastReductionPct, ArenaBumpsMax, false),
            new Mod(Stat.SteadfastThresholdFlat, 100f, false),
            new Mod(Stat.SteadfastRuneThreshold, 1f, false),
            new Mod(Stat.ShieldFlat, 1f, false) { Form = Form.Flat });
        yield return W(0.6f);
        {
            var stats = Progress.Current.Stats;
            // share is the reduction fraction behind every expected value below. A reduced blow of
            // 50 becomes 50 x (1 - share), for example 25 when share is 0.5.
            float max = EnergyShield.Max, share = Endurance.Reduction(stats);
            p.SetHealth(p.GetMaxHealth());
            // With the shield at zero and health full, the check expects endurance off and the
            // whole blow of 50 to land.
            EnergyShield.Current = 0f;
            bool unbroken = !Endurance.Active(p, stats);
            float withoutShield = Endurance.DamageAfter(p, stats, 50, 0);
            EnergyShield.Current = max;
            bool bit = Endurance.Active(p, stats);
            float withShield = Endurance.DamageAfter(p, stats, 50, 0);
            p.SetHealth(50);
            bool poor = Endurance.Active(p, stats);
            // The last argument adds 50 poison. Both blows are expected to be cut by the same
            // share.
            float slash = Endurance.DamageAfter(p, stats, 50, 0), poison = Endurance.DamageAfter(p, stats, 50, 50);
            FixCheck(poor && Mathf.Abs(slash - 50 * (1 - share)) < 0.01f && Mathf.Abs(poison - 50 * (1 - share)) < 0.01f,
                $"Rune Bulwark after health+shield: 50 hp, shield {Fx2(max)} below the threshold: on ({poor}), blow 50 -> {Fx2(slash)}, poison 50 -> {Fx2(poison)} (expected {Fx2(50 * (1 - share))} both)");
            p.SetHealth(p.GetMaxHealth());
            FixCheck(max > 0f && unbroken && Mathf.Approximately(withoutShield, 50),
                $"t2225 Rune Bulwark, shield {Fx2(max)} broken to 0: endurance off ({!unbroken}), blow 50 -> {Fx2(withoutShield)} (expected off, 50)");
            FixCheck(bit && Mathf.Abs(withShield - 50 * (1 - share)) < 0.01f,
                $"t2225 Rune Bulwark, shield {Fx2(max)} of {Fx2(max)}, below the threshold: on ({bit}), blow 50 -> {Fx2(withShield)} (expected {Fx2(50 * (1 - share))})");
            // The shield rows are dropped and 400 max health is added, so health is tested alone
            // and the player can be set to 120 hp.
            Rows(new Mod(Stat.SteadfastReductionPct, ArenaBumpsMax, false),
                new Mod(Stat.SteadfastThresholdFlat, 100f, false),
                new Mod(Stat.MaxHealthFlat, 400f, false));
            yield return W(0.6f);
            stats = Progress.Current.Stats;
            share = Endurance.Reduction(stats);
            EnergyShield.Current = 0;
            p.SetHealth(50);
            bool low = Endurance.Active(p, stats);
            p.SetHealth(120);
            float high = Endurance.DamageAfter(p, stats, 50, 0);
            // At 120 hp with a threshold of 100, only the part of the blow below the threshold is
            // reduced. The first 20 take health to 100 untouched and the other 30 are cut: 20 + 30
            // x 0.5 = 35 when share is 0.5.
            FixCheck(low && Mathf.Abs(high - (20 + 30 * (1 - share))) < 0.01f,
                $"t2225 health endurance unchanged: on at 50 hp ({low}); at 120 hp a blow of 50 -> {Fx2(high)} (expected {Fx2(20 + 30 * (1 - share))})");
            Rows(new Mod(Stat.SteadfastReductionPct, ArenaBumpsMax, false),
                new Mod(Stat.SteadfastThresholdFlat, 100f, false),
                new Mod(Stat.MaxHealthFlat, 400f, false),
                new Mod(Stat.ShieldFlat, 40f, false) { Form = Form.Flat });
            yield return W(0.6f);
            stats = Progress.Current.Stats;
            share = Endurance.Reduction(stats);
            // The shield is capped at EnergyShield.Max in case the maximum ends up below the 40
            // the row grants.
            float shield = Mathf.Min(40f, EnergyShield.Max);
            EnergyShield.Current = shield;
            p.SetHealth(80);
            bool both = Endurance.Active(p, stats);
            float slash2 = Endurance.DamageAfter(p, stats, 50, 0), poison2 = Endurance.DamageAfter(p, stats, 50, 50);
            // The shield takes the first part of a slashing blow and only the rest is reduced.
            // With shield 40 and share 0.5 that is 50 - 10 x 0.5 = 45, while poison is expected to
            // take the full cut, 25.
            float expectSlash = 50 - Mathf.Max(0f, 50 - shield) * share;
            // Relational operators bind tighter than ==, so both is compared with (80 + shield <
            // 100). With a 40 shield that is 120 < 100, which is false, so endurance is expected
            // off.
            FixCheck(shield > 0f && both == 80 + shield < 100f && Mathf.Abs(slash2 - expectSlash) < 0.01f
                && Mathf.Abs(poison2 - 50 * (1 - share)) < 0.01f,
                $"endurance health+shield: 80 hp, shield {Fx2(shield)}, threshold 100: on {both} (expected {80 + shield < 100}); slashing 50 -> {Fx2(slash2)} (expected {Fx2(expectSlash)}); poison 50 -> {Fx2(poison2)} (expected {Fx2(50 * (1 - share))})");
            // Shield and health are reset so these values do not carry into the movement runs.
            EnergyShield.Current = 0f;
            p.SetHealth(p.GetMaxHealth());
        }

        // Reduced cost while moving, through a Character.GetVelocity postfix;
        // the PlayerController is turned off for the two runs and back on after
        var side = new Gate(Condition.Moving, 0f);
        ItemDrop.ItemData sword = GiveRaw(p, "SwordIron"), pick = GiveRaw(p, "PickaxeIron");
        var getStamina = AccessTools.Method(typeof(Attack), "GetAttackStamina");
        var moveControl = p.GetComponent<PlayerController>();
        // The enabled state is saved so input is restored as it was, not forced on.
        bool wasMoving = moveControl != null && moveControl.enabled;
        if (moveControl != null) moveControl.enabled = false;
        var base_ = new float[6]; var moved = new float[6];
        var cost = new CostScope { getStamina = getStamina, sword = sword, pick = pick, stamina = new StaminaScope { p = p } };
        // This Harmony instance has its own id, so UnpatchSelf later removes only the velocity
        // postfix added here.
        var probeMove = new Harmony("pov.selftest.fix1111");
        // fxMoving is raised before patching and lowered before unpatching, so it covers both
        // measurement runs.
        fxMoving = true;
        try { probeMove.Patch(AccessTools.Method(typeof(Character), "GetVelocity"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(FxVelocity))); }
        catch (System.Exception e) { Line("  ! velocity patch: " + e.Message); }
        // The parked position lets the log line show how far the body drifted during the bare run.
        var parked = p.transform.position;
        // Measure fills six slots, in the order the log lines read them: cost row sum, run
        // modifier, drain of 10, stamina per second, a sword swing and a pickaxe swing.
        yield return cost.Measure(new Mod[0], base_);
        Line($"  t2233 the body moved {Fx2((p.transform.position - parked).magnitude)} m during the bare run; moving now: {Conditions.Active(new Gate(Condition.Moving, 0f))}");
        // The three gated rows sum to -0.05 - 0.05 - 0.125 = -0.225, and applied once that gives a
        // factor of 0.775.
        yield return cost.Measure(new[] {
            new Mod(Stat.CostPct, -0.05f, false) { Gates = new[] { side } },
            new Mod(Stat.CostPct, -0.05f, false) { Gates = new[] { side } },
            new Mod(Stat.CostPct, -0.125f, false) { Gates = new[] { side } } }, moved);
        fxMoving = false;
        probeMove.UnpatchSelf();
        Line($"  t2233 running without rows: cost row sum {Fx2(base_[0])}, tree SE run modifier {Fx2(base_[1])}, drain of 10 -> {Fx2(base_[2])}, stamina used {Fx2(base_[3])}/s");
        Line($"  t2233 running with 5% + 5% + 12.5% reduced cost while moving: cost row sum {Fx2(moved[0])}, tree SE run modifier {Fx2(moved[1])}, drain of 10 -> {Fx2(moved[2])}, stamina used {Fx2(moved[3])}/s");
        float dygeFactor = moved[3] / Mathf.Max(0.001f, base_[3]);
        // The rule tested is one sum applied once. Applying it three or four times would give 1 -
        // 3 x 0.225 = 0.325 or 1 - 4 x 0.225 = 0.1. Each ratio divides by at least 0.001, so a
        // zero base gives no infinity.
        FixCheck(Mathf.Abs(moved[0] + 0.225f) < 0.002f
            && Mathf.Abs(moved[2] / Mathf.Max(0.001f, base_[2]) - 0.775f) < LumClipMax
            && Mathf.Abs(dygeFactor - 0.775f) < 0.08f,
            $"t2233 reduced cost while moving: running stamina x{Fx2(dygeFactor)} of the bare run (expected about 0.775: one sum of 22.5%)");
        Line($"  t2233 a sword swing while running: {Fx2(base_[4])} -> {Fx2(moved[4])} stamina, a pickaxe swing {Fx2(base_[5])} -> {Fx2(moved[5])}");
        FixCheck(Mathf.Abs(moved[4] / Mathf.Max(0.001f, base_[4]) - 0.775f) < LumClipMax
            && Mathf.Abs(moved[5] / Mathf.Max(0.001f, base_[5]) - 0.775f) < LumClipMax,
            $"t2233 the chipless rows count once in a swing: sword x{Fx2(moved[4] / Mathf.Max(0.001f, base_[4]))}, pickaxe x{Fx2(moved[5] / Mathf.Max(0.001f, base_[5]))} (expected 0.775 each; three and four times was 0.325 and 0.1)");
        // Items are removed only if still in the inventory, which also covers a null from GiveRaw.
        foreach (var it in new[] { sword, pick })
            if (it != null && p.GetInventory().ContainsItem(it)) p.GetInventory().RemoveItem(it);
        if (moveControl != null) moveControl.enabled = wasMoving;

        // The forge host raises a living weapon's durability by the
        // construct row, and a plain sword in the bag keeps its maximum
        string forgeGate = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
        // The forge subclass gate is opened here, and its earlier state is put back at the end of
        // this group.
        bool wasOpen = Link.Allowed(forgeGate);
        Link.Allow(forgeGate, true);
        var fxInv = p.GetInventory();
        int fxWidth = fxInv.GetWidth();
        Clear(p);
        yield return W(ArenaBumpsMax);
        var hostMod = new Mod(Stat.ForgeHost, 1f, false);
        var eitrMod = new Mod(Stat.MaxEitrFlat, 1000f, false);
        Rows(hostMod, eitrMod);
        yield return W(1.3f);
        Effects.RecomputeFood(p);
        p.AddEitr(9999f);
        // Any item in the cell four columns from the right of the top row is removed first, so the
        // living sword lands in that cell.
        var cell0 = new Vector2i(fxWidth - 4, 0);
        var clash = fxInv.GetItemAt(cell0.x, cell0.y);
        if (clash != null) fxInv.RemoveItem(clash);
        var living = fxInv.AddItem("SwordIron", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), cell0, false, false, true);
        // A second sword at column 0, row 2 is the control, and it is expected to keep its maximum
        // durability.
        var bundled = fxInv.AddItem("SwordIron", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(0, 2), false, false, true);
        float waited = 0f;
        // This polls every 0.1 s for up to 6 s until a forge host is alive. The loop ends either
        // way, and the check includes AliveCount.
        while (waited < 6f && ForgeHost.AliveCount < 1)
        {
            yield return W(0.1f);
            waited += 0.1f;
        }
        float livingMax = living != null ? living.GetMaxDurability() : 0f;
        float bundledMax = bundled != null ? bundled.GetMaxDurability() : 0f;
        float heldBefore = ForgeHost.Holds(ForgeHost.SlotOf(living));
        Rows(hostMod, eitrMod,
            new Mod(Stat.CraftDurabilityPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Construct } });
        yield return W(0.6f);
        float livingNow = living != null ? living.GetMaxDurability() : 0f;
        float bundledNow = bundled != null ? bundled.GetMaxDurability() : 0f;
        float holds = ForgeHost.Holds(ForgeHost.SlotOf(living));
        // Increased now includes the new 0.5 row, so subtracting 0.5 leaves the increase that was
        // there before.
        float inc = DurabilityAffixes.Increased(living) - 0.5f;
        // The old maximum is divided by the old multiplier and multiplied by the new one: max 120
        // with an earlier increase of 0.2 gives 120 x 1.7 / 1.2 = 170. Max(0.1) keeps the divisor
        // positive.
        float expectedMax = livingMax * (1f + inc + 0.5f) / Mathf.Max(0.1f, 1f + inc);
        FixCheck(ForgeHost.AliveCount >= 1 && ForgeMaster.LivingWeapon(living)
            && Mathf.Abs(livingNow - expectedMax) < 0.5f && livingNow > livingMax,
            $"t2235 50% construct durability: living weapon max durability {Fx2(livingMax)} -> {Fx2(livingNow)} (expected {Fx2(expectedMax)}), alive {ForgeHost.AliveCount}");
        // The expected hold is the current durability over the forge.drain-per-blocked tunable,
        // for example 200 / 2 = 100.
        float expectHold = (living != null ? living.m_durability : 0f) / Mathf.Max(0.001f, Tunables.Of("forge.drain-per-blocked"));
        FixCheck(Mathf.Approximately(bundledMax, bundledNow) && Mathf.Abs(holds - expectHold) < 0.5f,
            $"t2235 a sword in the bag keeps its maximum ({Fx2(bundledMax)} -> {Fx2(bundledNow)}); the bulwark holds its durability once ({Fx2(heldBefore)} -> {Fx2(holds)}, expected {Fx2(expectHold)})");
        // Rows are cleared and the coroutine yields before both swords are taken out of the
        // inventory.
        Clear(p);
        Rows();
        yield return W(0.5f);
        if (living != null && fxInv.ContainsItem(living)) fxInv.RemoveItem(living);
        if (bundled != null && fxInv.ContainsItem(bundled)) fxInv.RemoveItem(bundled);
        Link.Allow(forgeGate, wasOpen);

        // 1120: the corrupted sockets. A blighted sigil's tooltip opens
        // with the blight line, an ordinary one says nothing about it; a
        // blighted sigil only goes into a corrupted socket, and an ordinary
        // one never into a corrupted socket
        var crimson = Give(p, "PT_SigilCrimsonBrood");
        var oath = Give(p, "PT_SigilOathDevourer");
        var storm = Give(p, "PT_SigilFirstStorm");
        foreach (var it in new[] { crimson, oath })
        {
            var tip = it != null ? UI.ItemTooltip.AffixProbe(it) : new List<string>();
            // Both sides go through Plain so they are compared in the same form. An empty tooltip
            // gives an empty string, which fails.
            string first = tip.Count > 0 ? Plain(tip[0]) : "";
            FixCheck(it != null && first == Plain(Loot.ItemSockets.BlightLine),
                $"t2240 {it?.m_dropPrefab?.name} tooltip first line: '{first}' (expected '{Plain(Loot.ItemSockets.BlightLine)}')");
        }
        var plainTip = storm != null ? UI.ItemTooltip.AffixProbe(storm) : new List<string>();
        FixCheck(storm != null && !plainTip.Any(l => Plain(l) == Plain(Loot.ItemSockets.BlightLine)),
            "t2240 an ordinary sigil says nothing about blight");
        var socketed = GiveRaw(p, "ShieldBronzeBuckler");
        // The first socket is added as 'r' and the other two as 'd', the runic and divine sockets
        // the message names, so none is corrupted.
        for (int i = 0; i < 3; i++) Loot.ItemSockets.Add(socketed, i == 0 ? 'r' : 'd');
        // A refusal is asked for with no socket (-1) and over socket 1, and both reasons must
        // mention corrupted.
        string refuse1 = Loot.ItemSockets.Refusal(socketed, "PT_SigilCrimsonBrood", -1);
        string refuse2 = Loot.ItemSockets.Refusal(socketed, "PT_SigilCrimsonBrood", 1);
        bool refused = !Loot.ItemSockets.Insert(socketed, "PT_SigilCrimsonBrood");
        FixCheck(refused && refuse1.Contains("corrupted") && refuse2.Contains("corrupted"),
            $"t2240 a buckler with 3 runic/divine sockets refuses the Crimson Brood ({refused}): '{refuse1}' / over a socket: '{refuse2}'");
        var table = GiveRaw(p, "ShieldBronzeBuckler");
        Loot.ItemSockets.Add(table, 'c');
        // The corrupted socket is found by its 'c' in Kinds. If it is missing, slot is -1, the
        // slot refusal gets an empty string and both checks fail on slot >= 0.
        int slot = Loot.ItemSockets.Kinds(table).IndexOf('c');
        string refuse3 = slot >= 0 ? Loot.ItemSockets.Refusal(table, "PT_SigilFirstStorm", slot) : "";
        string refuse4 = Loot.ItemSockets.Refusal(table, "PT_SigilFirstStorm", -1);
        // The ordinary sigil is tried first. Had it gone in, it would fill the only corrupted
        // socket and the Crimson Brood insert would fail too.
        bool snuff = Loot.ItemSockets.Insert(table, "PT_SigilFirstStorm");
        bool onRune = Loot.ItemSockets.Insert(table, "PT_SigilCrimsonBrood");
        FixCheck(slot >= 0 && onRune, $"t2240 with a corrupted socket the Crimson Brood goes in: {onRune} (sockets '{Loot.ItemSockets.Kinds(table)}')");
        FixCheck(slot >= 0 && !snuff && refuse3.Contains("Blight") && refuse4.Contains("Blight"),
            $"t2240 an ordinary sigil and only a corrupted socket: refused ({!snuff}) '{refuse3}' / '{refuse4}'");
        foreach (var it in new[] { crimson, oath, storm, socketed, table })
            if (it != null && p.GetInventory().ContainsItem(it)) p.GetInventory().RemoveItem(it);
        Clear(p);
        Rows();
        // The summary prints OK or the number of failed checks, followed by what ErrStop returns
        // for the errors gathered since ErrStart.
        Line("  fix1111: " + (fxBad == 0 ? "OK" : fxBad + " FAIL(s)") + "; errors: " + ErrStop());
    }
}
