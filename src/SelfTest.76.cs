/*
 * Self-check steps, each a coroutine run with the local player, that set up a scene, act in it and
 * write measured results beside expected values through Line. Most steps first clear the player
 * with Clear, grant test options through Progress.DevAffixes (followed by DevAffixesChanged) or
 * through Rows, and spawn boars with raised health that Calm then pacifies. Damage is always read
 * as health before minus health after, so the targets must outlive the test. Waits use
 * WaitForSecondsRealtime, so the pace holds even if game time is scaled. Spawned boars are
 * destroyed or handed to Gone before a step ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Runs two checks in order. First, the fist-dash option alone drives a bare-handed attack on a
    /// boar 5 m away, logging the distance moved and the damage dealt. Then the tree window's test
    /// craft mode is switched on and off twice while ErrStart and ErrStop count errors.
    /// </summary>
    static IEnumerator ReviewRelStep(Player p)
    {
        Clear(p);
        // The list is emptied before the add so the dash option is the only dev option active;
        // every edit to the list in this file is followed by DevAffixesChanged.
        Progress.DevAffixes.Clear();
        Progress.DevAffixes.Add(new Mod(Stat.FistDash, 1f));
        Progress.DevAffixesChanged();
        yield return new WaitForSecondsRealtime(0.4f);

        // t1025: bare-handed strike on a boar 5 m away — the option reaches, so the dash carries in.
        if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem(), true);
        // Both hands are emptied so the attack is bare-handed.
        if (p.GetLeftItem() != null) p.UnequipItem(p.GetLeftItem(), true);
        // Forward is flattened to the horizontal and renormalised, so the spawn point lies 5 m out
        // level with the player even when the camera tilts.
        var fd = p.transform.forward; fd.y = 0; fd.Normalize();
        var bt = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fd * 5f, Quaternion.identity).GetComponent<Character>();
        // 10000 health keeps the boar alive, so the damage can be read as 10000 minus what is
        // left.
        bt.SetMaxHealth(10000); bt.SetHealth(10000);
        yield return new WaitForSecondsRealtime(1f);
        Calm(new List<Character> { bt });
        // Aiming from eye point to centre point points the attack at the boar's body.
        p.SetLookDir((bt.GetCenterPoint() - p.GetEyePoint()).normalized);
        // Taken after aiming, so the logged distance covers only the dash.
        var start = p.transform.position;
        // Stamina is refilled so the attack cannot be refused for lack of it.
        p.AddStamina(p.GetMaxStamina());
        // The second argument false asks for the primary attack; BashStep passes true for the alt
        // attack.
        var okA = p.StartAttack(bt, false);
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Line($"  t1025 fist attack at a boar 5 m away: started {okA}, moved {Vector3.Distance(start, p.transform.position):0.0} m (dash expected ~3-4 m), boar lost {10000 - bt.GetHealth():0.0}");
        ZNetScene.instance.Destroy(bt.gameObject);
        Progress.DevAffixes.Clear();
        Progress.DevAffixesChanged();

        // t1032 / t1027: the craft window opens twice without errors.
        var w = TreeWindow.Instance;
        // With no window instance, the whole craft check is skipped and nothing is logged for it.
        if (w != null)
        {
            ErrStart();
            w.Open();
            // Polls every 0.25 s while the window is still building, for at most 80 polls (20 s);
            // if building never ends, the step goes on anyway.
            for (int i = 0; i < 80 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
            for (int round = 0; round < 2; round++)
            {
                w.TestCraft(true);
                // Same wait with a 60-poll (15 s) cap before each 6 s craft period.
                for (int i = 0; i < 60 && w.Building; i++) yield return new WaitForSecondsRealtime(0.25f);
                yield return new WaitForSecondsRealtime(6f);
                w.TestCraft(false);
                yield return new WaitForSecondsRealtime(1f);
            }
            // ErrStop reports the count gathered since ErrStart.
            Line("  t1032/t1027 release craft window, opened twice for 6 s each: errors " + ErrStop() + " (expected 0)");
            // Toggle is called only while the window is open, so it closes it rather than
            // reopening it.
            if (TreeWindow.IsOpen) w.Toggle();
        }
    }

    /// <summary>
    /// Socket rules on a corrupted item, then a listing of registered PT_wild_ prefabs with any
    /// names that match non-plant words.
    /// </summary>
    static IEnumerator MiscFixStep(Player p)
    {
        // Corrupted items: a socket rune doesn't apply to them, a sigil still goes in.
        // The adjacent-wild list should hold only real plants.
        var sw = Give(p, "SwordBronze");
        // Removing the pt.unid entry makes the item count as identified before the socket actions.
        if (Identify.Unidentified(sw)) sw.m_customData.Remove("pt.unid");
        // The socket is added before corruption, so the checks run on an item that is both
        // socketed and corrupted.
        PassiveTree.Loot.ItemSockets.Add(sw, 'r');
        ItemCorruption.Set(sw);
        var canApply = PassiveTree.Loot.RuneActions.CanTarget("PT_RunicPunch", sw);
        var canInsert = PassiveTree.Loot.ItemSockets.CanInsert(sw, "PT_SigilOfFire");
        // Insert really places the sigil, so the Contents printed next includes it when it
        // succeeds.
        var inserted = PassiveTree.Loot.ItemSockets.Insert(sw, "PT_SigilOfFire");
        // Contents can hold null entries, which are printed as "-".
        Line($"  corrupted sword: sockets {PassiveTree.Loot.ItemSockets.Count(sw)}, socket rune applies {canApply} (expected False), sigil can go in {canInsert}, inserted {inserted} (expected True, True), contents {string.Join(",", PassiveTree.Loot.ItemSockets.Contents(sw).Select(x => x ?? "-"))}");
        // The prefix is stripped and the names sorted, so the logged list is stable between runs.
        var real = ZNetScene.instance.m_prefabs.Where(x => x != null && x.name.StartsWith("PT_wild_")).Select(x => x.name.Substring("PT_wild_".Length)).OrderBy(x => x).ToList();
        // Any name that contains one of these substrings is listed as a non-plant; an empty result
        // prints "none".
        var notPlants = real.Where(x => x.Contains("Flint") || x.Contains("Branch") || x.Contains("DragonEgg") || x.Contains("GlowWorm") || x.Contains("RoyalJelly")).ToList();
        Line($"  wild saplings {real.Count}: {string.Join(", ", real)}; not plants among them: {(notPlants.Count == 0 ? "none" : string.Join(", ", notPlants))}");
        yield break;
    }

    /// <summary>
    /// Applies the fate rune three times in a row to one identified jewel, logging its state from
    /// jgo before the first application and after each one.
    /// </summary>
    static IEnumerator FateTearStep(Player p)
    {
        // t1050: Tear of the Mist Mother, the fate rune applied three times.
        var tear = Give(p, "PT_Jewel_TearOfTheMistMother");
        if (Identify.Unidentified(tear)) tear.m_customData.Remove("pt.unid");
        Line($"  tear: {jgo(tear)}");
        for (int i = 0; i < 3; i++)
        {
            // Apply returns success plus two out values, which are printed next to each other.
            var ok = PassiveTree.Loot.RuneActions.Apply("PT_GreatRuneOfFate", tear, out var a, out var b);
            Line($"  fate #{i + 1}: applied {ok} {a}{b} -> {jgo(tear)}");
        }
        yield break;
    }

    /// <summary>
    /// Compares the alt attack of a bronze mace with the buckler unequipped, then equipped, then
    /// equipped with the Shield Instead of Blade option, logging the stamina cost and damage of
    /// each.
    /// </summary>
    static IEnumerator BashStep(Player p)
    {
        // t1038: club + buckler, alt attack with and without the shield.
        Clear(p);
        var sh = Give(p, "ShieldBronzeBuckler"); p.EquipItem(sh, true);
        var club = Give(p, "MaceBronze"); p.EquipItem(club, true);
        Line($"  t1038 weapon {club.m_shared.m_name}: primary anim {club.m_shared.m_attack.m_attackAnimation}, alt anim '{club.m_shared.m_secondaryAttack?.m_attackAnimation}', has alt {club.HaveSecondaryAttack()}");
        var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
        // Spawned 1.6 m ahead, closer than the 5 m dash target, so the attacks can land without
        // the player moving.
        var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + fwd * 1.6f, Quaternion.identity).GetComponent<Character>();
        boar.SetMaxHealth(10000); boar.SetHealth(10000);
        yield return new WaitForSecondsRealtime(1f);
        Calm(new List<Character> { boar });
        p.SetLookDir(fwd);

        // The button alone: shield not equipped -> club stamina and swing distance, no bash.
        var probe = club.m_shared.m_secondaryAttack.Clone();
        // The clone gets the player and club so the non-public GetAttackStamina can be called
        // through Harmony's Traverse without touching the weapon's own attack object.
        probe.m_character = p; probe.m_weapon = club;
        var stBare = Traverse.Create(probe).Method("GetAttackStamina").GetValue<float>();
        Line($"  t1038 club alt attack stamina: base {club.m_shared.m_secondaryAttack.m_attackStamina:0.#}, with the tree {stBare:0.#}; player has {p.GetStamina():0}/{p.GetMaxStamina():0}");
        Line($"  t1038 player: swimming {p.IsSwimming()}, on ground {p.IsOnGround()}, y {p.transform.position.y:0.0}, water {Floating.GetLiquidLevel(p.transform.position, 1f, LiquidType.All):0.0}");
        // Without the shield, the alt attack should be the club's own, not a bash.
        p.UnequipItem(sh, true);
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        // Health is sampled right before each attack, so each damage figure covers one attack
        // only.
        var h0 = boar.GetHealth();
        var okNoShield = p.StartAttack(boar, true);
        yield return new WaitForSecondsRealtime(1.8f);
        Line($"  t1038 club alone alt attack: started {okNoShield}, boar lost {h0 - boar.GetHealth():0.0}");
        p.EquipItem(sh, true);
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);

        // Alt attack without and with Shield Instead of Blade.
        var got = new List<string>();
        // Runs false then true against the same boar, so only the option differs; stamina is
        // refilled before each attack.
        foreach (var withOption in new[] { false, true })
        {
            Progress.DevAffixes.Clear();
            if (withOption) Progress.DevAffixes.Add(new Mod(Stat.MasteryBlock2, 1f, false));
            Progress.DevAffixesChanged();
            yield return new WaitForSecondsRealtime(0.4f);
            p.AddStamina(p.GetMaxStamina());
            h0 = boar.GetHealth();
            var ok = p.StartAttack(boar, true);
            yield return new WaitForSecondsRealtime(1.8f);
            got.Add($"{(withOption ? "with Shield Instead of Blade" : "without")}: started {ok}, boar lost {h0 - boar.GetHealth():0.0}");
        }
        // The tail gives the numbers a bash is compared against: for example, block power 10 and
        // bash.damage 1.5 would point to about 15 blunt.
        Line($"  t1038 alt attack " + string.Join("; ", got) + $" (bash = shield block power {sh.GetBaseBlockPower(sh.m_quality):0} x bash.damage {Tunables.Of("bash.damage"):0.##}, blunt)");
        Progress.DevAffixes.Clear();
        Progress.DevAffixesChanged();
        ZNetScene.instance.Destroy(boar.gameObject);
        yield break;
    }

    /// <summary>
    /// A chain of logs and checks: rarity eligibility, durability multipliers, drop-table
    /// filtering, affix markup, and one bash-against-swing comparison with the option given through
    /// Rows.
    /// </summary>
    static IEnumerator Tasks1016Step(Player p)
    {
        // t1039 log: which prefabs the source rarity applies to — tankard, skeleton staff, fishing rod.
        foreach (var n in new[] { "Tankard", "TankardAnniversary", "FishingRod", "SwordIron", "StaffSkeleton", "Club" })
        { var d = jgr(n); if (d != null) Line($"  t1039 {n}: can have rarity {Rarity.CanHave(d)} (type {d.m_shared.m_itemType}, skill {d.m_shared.m_skillType}, damage {d.m_shared.m_damages.GetTotalDamage():0})"); }

        // t1037 log: max durability of gear and tools against their base.
        foreach (var n in new[] { "SwordIron", "ArmorBronzeChest", "ShieldWood", "PickaxeBronze", "Hammer" })
        {
            // jgr can return null, and such prefabs are skipped.
            var d = jgr(n); if (d == null) continue;
            var baseMax = d.m_shared.m_maxDurability;
            // Mathf.Max keeps the ratio from dividing by zero; for example, base 200 and max 260
            // print x1.30.
            Line($"  t1037 {n}: max durability {d.GetMaxDurability():0} of base {baseMax:0} (x{d.GetMaxDurability() / Mathf.Max(1, baseMax):0.00}; gear x1.30, tools x1.00)");
        }

        // t1035: a drop table rolled as the source leaves out what the loot filter ignores;
        // another player's roll doesn't.
        var ndWas = LootFilter.NoDrop;
        // Resin's current group is saved before Resin is forced to Ignore.
        var dwRes = LootFilter.OfPrefab("Resin");
        LootFilter.Set("Resin", LootFilter.Group.Ignore);
        LootFilter.NoDrop = true;
        var table = new DropTable();
        // Two drops, a drop chance of 1 and one of each over two equal-weight entries, so an
        // unfiltered roll gives Resin and Wood once each.
        table.m_dropMin = 2; table.m_dropMax = 2; table.m_dropChance = 1; table.m_oneOfEach = true;
        table.m_drops = new List<DropTable.DropData>
        {
            new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Resin"), m_stackMin = 1, m_stackMax = 1, m_weight = 1 },
            new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab("Wood"), m_stackMin = 1, m_stackMax = 1, m_weight = 1 }
        };
        // TestMine(true) makes the roll count as the local player's own; TestMine(false) counts it
        // as another player's.
        DropBlocker.TestMine(true);
        var mine = table.GetDropList().Select(g => g.name).ToList();
        DropBlocker.TestMine(false);
        var theirs = table.GetDropList().Select(g => g.name).ToList();
        Line($"  t1035 drop table as the source: [{string.Join(", ", mine)}] (expected no Resin); another player's: [{string.Join(", ", theirs)}]");
        // NoDrop goes back to its saved value once both rolls are done.
        LootFilter.NoDrop = ndWas;
        LootFilter.Set("Resin", dwRes == LootFilter.Group.Ignore ? LootFilter.Group.Show : LootFilter.Group.BigText);

        // t1034: affix line markup.
        Line("  t1034 affix line: " + Wiki.Mark("10% increased burning damage, 6% increased critical strike chance"));

        // t1038: shield bash against a plain swing with Shield Instead of Blade.
        Clear(p);
        // Rows grants the option here, unlike BashStep, which uses DevAffixes.
        Rows(new[] { new Mod(Stat.MasteryBlock2, 1f, false) });
        var dSh = Give(p, "ShieldBronzeBuckler"); p.EquipItem(dSh, true);
        var dClub = Give(p, "Club"); p.EquipItem(dClub, true);
        var dFwd = p.transform.forward; dFwd.y = 0; dFwd.Normalize();
        var dBoar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), p.transform.position + dFwd * 1.6f, Quaternion.identity).GetComponent<Character>();
        dBoar.SetMaxHealth(10000); dBoar.SetHealth(10000);
        yield return new WaitForSecondsRealtime(1f);
        Calm(new List<Character> { dBoar });
        p.SetLookDir(dFwd);
        // God mode is off only for the two attacks and is turned back on after the plain swing.
        p.SetGodMode(false);
        p.AddStamina(p.GetMaxStamina());
        var dCur = p.GetCurrentWeapon();
        // State snapshot taken just before the attack, used to explain a refused start.
        Line($"  t1038 state: weapon {dCur?.m_shared.m_name}, secondary {dCur?.m_shared.m_secondaryAttack?.m_attackType}, can move {p.CanMove()}, staggering {p.IsStaggering()}, blocking {p.IsBlocking()}, in place mode {p.InPlaceMode()}, encumbered {p.IsEncumbered()}, stamina {p.GetStamina():0}, dead {p.IsDead()}, teleporting {p.IsTeleporting()}");
        var dh0 = dBoar.GetHealth();
        var dOk = p.StartAttack(dBoar, true);
        Line($"  t1038 alt attack started {dOk}, in attack {p.InAttack()}, anim {p.m_currentAttack?.m_attackAnimation}, boar at {Vector3.Distance(p.transform.position, dBoar.transform.position):0.0} m, right {p.GetRightItem()?.m_shared.m_name}, left {p.GetLeftItem()?.m_shared.m_name}");
        yield return new WaitForSecondsRealtime(1.8f);
        // Bash damage is read after 1.8 s; stamina and the health sample are then reset for the
        // primary swing.
        var bash = dh0 - dBoar.GetHealth();
        p.AddStamina(p.GetMaxStamina());
        dh0 = dBoar.GetHealth();
        p.StartAttack(dBoar, false);
        yield return new WaitForSecondsRealtime(1.8f);
        var plain = dh0 - dBoar.GetHealth();
        p.SetGodMode(true);
        Line($"  t1038 shield bash (alt attack) dealt {bash:0.0}, plain swing {plain:0.0}; shield block power {dSh.GetBaseBlockPower(dSh.m_quality):0} x bash.damage {Tunables.Of("bash.damage"):0.##}");
        ZNetScene.instance.Destroy(dBoar.gameObject);
    }

    /// <summary>
    /// Builds icon keys, two v2: keys plus v2m:newtry- joined to each name, and lists every key
    /// that IconByKey cannot resolve, then checks two halo arts and one keystone's icon in the
    /// loaded tree.
    /// </summary>
    static IEnumerator Art1016Step()
    {
        // t1031 log: which art keys resolve to icons.
        var arts = new List<string> { "v2:phantom-strikes", "v2:immobilize" }.Concat(new[] { "FistDash", "WedgeTheArmour", "EchoOfTheBreach", "ChargedVolley", "PiercingCharge", "BehindTheGuard", "RumblingCharge", "BloodiedCharge", "ElementalEdge", "SpellEcho", "PhantomFist", "ChokingRoots", "Rootburst", "keystone-own13703", "keystone-own13704" }.Select(k => "v2m:newtry-" + k)).ToList();
        var missing = arts.Where(k => PassiveTree.UI.UiKit.IconByKey(k) == null).ToList();
        Line($"  icons: {arts.Count - missing.Count}/{arts.Count} found" + (missing.Count > 0 ? ", missing " + string.Join(", ", missing) : ""));
        foreach (var a in new[] { "phantom-strikes", "immobilize" }) Line($"  halo {a}: " + (PassiveTree.UI.UiKit.V2Art("halo", a) != null ? "found" : "MISSING"));
        // A missing node or a null icon both print "-".
        Line("  keystone own13703 in the loaded tree: icon " + ((Tree.Nodes.TryGetValue("own13703", out var kn) ? kn : null)?.Icon ?? "-"));
        yield break;
    }

    /// <summary>
    /// Checks that breaking ice crystals does not make crystal creation run away, with the freeze
    /// and cold-kill crystal options granted and four boars as possible sources.
    /// </summary>
    static IEnumerator CrystalStep(Player p)
    {
        // Breaking crystals must never create more crystals: spawn one, then break every crystal
        // alive twice a second for 8 s — the count can only drop, it cannot grow.
        Clear(p);
        Rows(new[] { new Mod(Stat.CrystalOnFreeze, 1f, false), new Mod(Stat.CrystalOnColdKill, 1f, false) });
        yield return new WaitForSecondsRealtime(0.4f);
        var prefab = ZNetScene.instance.GetPrefab("Boar");
        var boars = new List<Character>();
        var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
        // Four boars sit around a point 5 m ahead, at 90° steps and ArenaFlat away from it.
        for (int i = 0; i < 4; i++)
            boars.Add(UnityEngine.Object.Instantiate(prefab, p.transform.position + fwd * 5f + Quaternion.Euler(0, i * 90, 0) * Vector3.forward * ArenaFlat, Quaternion.identity).GetComponent<Character>());
        // 100000 health keeps every boar alive through the whole step.
        foreach (var b in boars) { b.SetMaxHealth(100000); b.SetHealth(100000); }
        yield return new WaitForSecondsRealtime(1f);
        Calm(boars);
        // Made is read as a running counter; the result is the difference from this baseline.
        var made0 = CreatedTargets.Made;
        // Spawn a crystal directly in front of the player.
        CreatedTargets.Create(CreatedKind.IceCrystal, p.transform.position + fwd * 5f, CreatedTargets.BasePower(p.transform.position), p, null, 0);
        int bursts = 0;
        // 16 rounds at 0.5 s make the 8 s window.
        for (int round = 0; round < 16; round++)
        {
            // ToList takes a snapshot, so crystals that appear or vanish while others break do not
            // change the collection being looped over.
            foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.IceCrystal).ToList())
            {
                // Huge blunt damage and tool tier 100 are meant to break a crystal in a single
                // hit.
                var hit = new HitData { m_point = c.transform.position, m_damage = new HitData.DamageTypes { m_blunt = 100000 }, m_toolTier = 100 };
                // The player is set as attacker so the hit counts as the player's.
                hit.SetAttacker(p);
                c.Body.Damage(hit);
                bursts++;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // Each boar may freshly re-freeze on its configured cadence, so a handful of crystals can
        // legitimately be alive at the end of the window; what must never happen is unbounded growth.
        Line($"  8 s of breaking every crystal at once: bursts {bursts}, crystals created {CreatedTargets.Made - made0} (before the fix it kept growing; expected a few: one per boar per {Tunables.Of("crystal.birth-every"):0} s at most)");
        Gone(boars);
    }

    /// <summary>
    /// Simulates a held block with the charge option against three boars in a line, then checks
    /// distance, stamina drain, rams, turn rate, the ram push at zero stamina, stopping on release
    /// and the stamina gate for restarting.
    /// </summary>
    static IEnumerator ChargeStep(Player p)
    {
        // t1016: hold block with a shield and keep pushing forward. Stamina drains, other enemies near
        // the path are rammed, turning is limited, and letting go of the button stops the charge.
        Clear(p);
        Rows(new[] { new Mod(Stat.MasteryBlock1, 1f, false) });
        var sh = Give(p, "ShieldBronzeBuckler");
        p.EquipItem(sh, true);
        var club = Give(p, "Club"); p.EquipItem(club, true);
        yield return new WaitForSecondsRealtime(0.4f);
        var prefab = ZNetScene.instance.GetPrefab("Boar");
        var boars = new List<Character>();
        var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
        // Boars at 4, 6.5 and 9 m face the player along the charge path.
        foreach (var dist in new[] { 4f, 6.5f, 9f })
            boars.Add(UnityEngine.Object.Instantiate(prefab, p.transform.position + fwd * dist, Quaternion.LookRotation(-fwd)).GetComponent<Character>());
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(boars);
        p.SetLookDir(fwd);
        var start = p.transform.position;
        var stamina = p.GetStamina();
        var rammed0 = ShieldOps.Rammed;
        var hp0 = p.GetHealth();
        var hp = boars.Select(b => b.GetHealth()).ToList();
        // The block flag is set directly and TestHold stands in for the held button; both are
        // cleared together when the block is released.
        p.m_blocking = true; ShieldOps.TestHold = true;
        yield return new WaitForSecondsRealtime(0.2f);
        var traverse = Traverse.Create(typeof(ShieldOps));
        // Non-public state is read by reflection only for the diagnostic line; a null
        // Progress.Current passes null stats to Wants.
        var wanted = (bool)AccessTools.Method(typeof(ShieldOps), "Wants").Invoke(null, new object[] { p, Progress.Current?.Stats });
        Line($"  charge diag: wants {wanted}, charging {traverse.Field<bool>("charging").Value}, exhausted {traverse.Field<bool>("exhausted").Value}, locked until {traverse.Field<float>("lockedUntil").Value:0.0} now {Time.time:0.0}, cost/s {Tunables.Of("charge.stamina")}, restart {Tunables.Of("charge.restart")}, speed {Tunables.Of("charge.speed")}, has option {Progress.Current?.Stats?.Has(Stat.MasteryBlock1) ?? false}");
        yield return Shot("shield-charge", 0.7f);
        Line($"  conditions: blocking flag {p.m_blocking}, IsBlocking {p.IsBlocking()}, on ground {p.IsOnGround()}, in attack {p.InAttack()}, blocker {p.GetCurrentBlocker()?.m_dropPrefab?.name}, option {Progress.Current.Stats.Has(Stat.MasteryBlock1)}, stamina {p.GetStamina():0}, speed {p.GetVelocity().magnitude:0.0}");
        yield return new WaitForSecondsRealtime(1.3f);
        // turn hard to the right
        var sideways = Quaternion.Euler(0, 90, 0) * fwd;
        // A 90° turn against a 120°/s limit should show at most about 60° after 0.5 s.
        p.SetLookDir(sideways);
        var before = p.transform.forward; before.y = 0;
        yield return new WaitForSecondsRealtime(0.5f);
        var after = p.transform.forward; after.y = 0;
        ShieldOps.TestHold = false; p.m_blocking = false;
        yield return new WaitForSecondsRealtime(0.5f);
        // A destroyed boar reads as null and prints "dead".
        Line($"  travelled {Vector3.Distance(start, p.transform.position):0.0} m, stamina {stamina:0} -> {p.GetStamina():0}, rammed +{ShieldOps.Rammed - rammed0}; boars: {string.Join(", ", boars.Select((b, i) => hp[i].ToString("0") + "->" + (b != null ? b.GetHealth().ToString("0") : "dead")))}");
        // God mode, a full heal and one frame give a full health bar; god mode is then turned off
        // so any ram-push damage shows.
        p.SetGodMode(true);
        p.SetHealth(p.GetMaxHealth());
        yield return null;
        p.SetGodMode(false);
        // Stamina is drained to zero before the ram hit, the case whose health must stay
        // unchanged.
        p.UseStamina(p.GetMaxStamina());
        var hpRam = p.GetHealth();
        // If no boar is left, the player itself stands in as the other party.
        ShieldOps.TestRamHit(p, boars.FirstOrDefault(b => b != null) ?? p, 20f);
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        Line($"  ram push with no stamina: health {hpRam:0.0} -> {p.GetHealth():0.0} (expected unchanged)");
        p.SetGodMode(true);
        Line($"  steering: aimed 90° right, turned {Vector3.Angle(before, after):0}° in 0.5 s (limit 120°/s)");
        yield return new WaitForSecondsRealtime(ArenaBumpsMax);
        // Charging is judged as moving faster than 90% of run speed.
        Line($"  after lowering the shield: still charging {p.GetVelocity().magnitude > p.m_runSpeed * 0.9f}");
        // restart gate: with too little stamina a held block doesn't start the charge
        p.UseStamina(p.GetMaxStamina()); p.AddStamina(3f);
        p.m_blocking = true; ShieldOps.TestHold = true;
        yield return new WaitForSecondsRealtime(0.6f);
        Line($"  with {p.GetStamina():0} stamina (restart needs {Tunables.Of("charge.restart"):0}): charging {p.GetVelocity().magnitude > p.m_runSpeed * 0.9f} (expected False)");
        ShieldOps.TestHold = false; p.m_blocking = false;
        Gone(boars);
    }

    /// <summary>
    /// Grants levitation, jump-from-sprint and a parry mastery through Rows and logs whether
    /// levitation is active beside the plugin's config switch; unlike the other steps, nothing here
    /// clears the options.
    /// </summary>
    static IEnumerator Movement(Player p)
    {
        Rows(new[] { new Mod(Stat.Levitation, 1f, false), new Mod(Stat.JumpFromSprint, 1f, false), new Mod(Stat.MasteryParry2, 1f, false) });
        yield return new WaitForSecondsRealtime(0.2f);
        Line($"  levitation granted by the option: {Progress.Current.Stats.Has(Stat.Levitation)}, config switch {Plugin.LevitateEnabled.Value}");
    }
}
