using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    /// <summary>
    /// Engine checks that no asserts file can reach: the craft trigger of a rune, the mix of
    /// skill-cooldown rows with forsaken power recovery and the room above zero, the ballista
    /// taking a bird when no creature is in sight, the ascension targets and the rain nodes.
    /// </summary>
    public static partial class SelfTest
    {
        // ---- rune of crafting, item 1116 §4 ----------------------------------------------------

        static IEnumerator AnCraftOne(Player p, string great)
        {
            // Looks the recipe up by the crafted prefab's object name, not its display name. If no
            // recipe matches, the routine logs and stops without crafting anything.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null
                                                                        && r.m_item.name == great);
            var gui = InventoryGui.instance;
            if (recipe == null || gui == null) { Line($"  ! recipe {great} or InventoryGui missing"); yield break; }
            Line("  recipe station is the runecarver table: " + RuneCarverTable.Is(recipe.m_craftingStation)
                 + ", needs " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.GetAmount(1))));
            // Adds twice the single-craft amount of every ingredient so both passes of the loop
            // below can pay for themselves without a second top-up.
            foreach (var r in recipe.m_resources)
                p.GetInventory().AddItem(r.m_resItem.name, r.GetAmount(1) * 2, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            // Real-time waits are used throughout so the checks still advance when game time is
            // paused or scaled.
            yield return new WaitForSecondsRealtime(0.3f);

            // The craft state lives in private InventoryGui fields, so it is written through
            // Harmony's Traverse instead of driving the UI.
            var gw = Traverse.Create(gui);
            for (var second = 0; second < 2; second++)
            {
                // DoCrafting refuses outside the crafting range — the scene keeps the player next
                // to the table or the check turns into a no-op.
                if (anTable != null && p.GetCurrentCraftingStation() != anTable) p.SetCraftingStation(anTable);
                // These four fields make up the pending craft that DoCrafting reads. Setting them
                // on every pass keeps an upgrade item, multi-craft flag or variant left over from
                // a previous craft from changing the result.
                gw.Field("m_craftRecipe").SetValue(recipe);
                gw.Field("m_craftUpgradeItem").SetValue(null);
                gw.Field("m_multiCrafting").SetValue(false);
                gw.Field("m_craftVariant").SetValue(0);
                Line($"  before craft {second + 1}: requirements met {p.HaveRequirements(recipe, false, 1, 1)}, materials "
                     + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " "
                         + p.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name))));
                // DoCrafting is non-public, so it is invoked by reflection. GetMethod returns null
                // if the name or flags do not match, and Invoke then throws.
                typeof(InventoryGui).GetMethod("DoCrafting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                    .Invoke(gui, new object[] { p });
                // Clears the pending recipe right after the call so the real GUI does not repeat
                // the craft on its own.
                gw.Field("m_craftRecipe").SetValue(null);
                yield return new WaitForSecondsRealtime(0.3f);
                Line($"  craft {second + 1}: {RuneStats.Short(great)} in the bag {p.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name)}");
                var what = RuneStats.Short(great);
                // The first pass should log the first-craft rows; the second should log only the
                // gap since the previous craft.
                AnDump(second == 0
                    ? $"first craft of {what} (expected craft.{what}=1, craft.mat.*, craft.first.*, craft.wait.*.m5)"
                    : $"second craft (expected craft.gap.{what}.m5)");
            }
        }

        static IEnumerator AnApply(Player p)
        {
            // Give returns null when the item cannot be created, and every step below depends on
            // the sword.
            var sword = Give(p, "SwordIron");
            if (sword == null) yield break;
            // Forced to Common because the first spark must see a common item. The second spark is
            // then expected to be refused because the item is no longer common.
            Rarity.Set(sword, ItemRarity.Common);

            // a common sword takes a spark and stops being common
            var done = Identify.ApplyIn(p.GetInventory(), "PT_RuneOfSpark", sword, out var why, out var at2);
            Line("  spark on a common sword: " + done + (why != null ? " (" + why + ")" : "") + ", rarity now " + Rarity.Of(sword));
            AnDump("spark (expected rune.use.RuneOfSpark.add, rune.on.RuneOfSpark.weapon.l<band>, rune.rar.RuneOfSpark.c_m)");

            // a second spark on a magic sword is refused
            done = Identify.ApplyIn(p.GetInventory(), "PT_RuneOfSpark", sword, out _, out _);
            Line("  spark again on the now magic sword: " + done);
            AnDump("rejected spark (expected rune.use.RuneOfSpark.reject)");

            // The fate rune rerolls the now magic sword. Its result is not printed; only the
            // dumped rows are compared.
            done = Identify.ApplyIn(p.GetInventory(), "PT_GreatRuneOfFate", sword, out _, out _);
            AnDump("fate (expected rune.use.GreatRuneOfFate.reroll)");

            // Runic Punch opens one socket on a weapon, Divine Punch a second one, and Corrupted
            // Punch up to three on armour.
            done = Identify.ApplyIn(p.GetInventory(), "PT_RunicPunch", sword, out _, out _);
            Line("  runic punch: " + done + ", sockets '" + Loot.ItemSockets.Kinds(sword) + "'");
            AnDump("punch (expected rune.use.RunicPunch.socket1, punch.use.RunicPunch.weapon.0_1.r, punch.on.RunicPunch.weapon.l<band>.m)");

            done = Identify.ApplyIn(p.GetInventory(), "PT_DivinePunch", sword, out _, out _);
            Line("  divine punch: " + done + ", sockets '" + Loot.ItemSockets.Kinds(sword) + "'");
            AnDump("divine punch (expected punch.use.DivinePunch.weapon.1_2.d, punch.on.DivinePunch.weapon.l<band>.m)");

            var helm = Give(p, "HelmetBronze");
            if (helm != null)
            {
                Rarity.Set(helm, ItemRarity.Rare);
                // Four tries on purpose: three corrupted punches should open sockets one through
                // three, and the fourth should be refused.
                for (var k = 0; k < 4; k++)
                {
                    done = Identify.ApplyIn(p.GetInventory(), "PT_CorruptedPunch", helm, out _, out _);
                    Line($"  corrupted punch {k + 1} on a rare helmet: {done}, sockets '" + Loot.ItemSockets.Kinds(helm) + "'");
                }
                AnDump("corrupted punches up to three, fourth refused (expected punch.use.CorruptedPunch.armor.0_1.c, 1_2.c, 2_3.c, punch.use.CorruptedPunch.reject)");
            }

            // a sigil goes into socket 0
            var done2 = Loot.ItemSockets.InsertAt(sword, "PT_SigilOfFire", 0);
            Line("  sigil of fire into socket 0: " + done2);
            AnDump("sigil (expected sigil.SigilOfFire.weapon.r or .d)");

            // and a magic axe is disenchanted into dust
            var axe = Give(p, "AxeIron");
            if (axe != null)
            {
                Rarity.Set(axe, ItemRarity.Magic);
                // The callback receives the resulting item prefab and count. It only adds to the
                // bag when both are usable, so a null result or a zero count leaves the inventory
                // unchanged.
                var took = Loot.Disenchant.Do(p, p.GetInventory(), axe, (res, k) =>
                {
                    if (res != null && k > 0) p.GetInventory().AddItem(res.gameObject.name, k, 1, 0, p.GetPlayerID(), p.GetPlayerName());
                });
                Line("  disenchant a magic axe: " + took);
                AnDump("disenchant (expected dis.item.m, dis.dust.AzuriteDust)");
            }
        }

        static IEnumerator AnKills(Player p)
        {
            // Reads the counter before spawning so that only the kills from this block are
            // compared.
            var before = RuneStats.Kills;
            var boars = Boars(p, 4, 2f, ArenaFlat);
            yield return new WaitForSecondsRealtime(1f);
            foreach (var c in boars)
            {
                if (c == null) continue;
                var hit = new HitData();
                // Blunt damage far above any boar's health makes each hit a single lethal blow.
                // The player is set as attacker so each kill is credited to the player.
                hit.m_damage.m_blunt = 99999f;
                hit.m_point = c.GetCenterPoint();
                hit.SetAttacker(p);
                c.Damage(hit);
            }
            // Two seconds let death processing and loot rolls finish before the counter is read
            // again.
            yield return new WaitForSecondsRealtime(2f);
            Line($"  kills counted {before} -> {RuneStats.Kills} (expected +4 if the loot system is on)");
            AnDump("four boars (expected loot.kill.creature.*)");

            // a weaving rune dropped, 30 kills, then dropped again
            RuneStats.Dropped("PT_RuneOfWeaving", 1);
            // Kill() bumps the counter directly without creatures, so the gap between the two
            // drops is exactly 30 kills.
            for (var i = 0; i < 30; i++) RuneStats.Kill();
            RuneStats.Dropped("PT_RuneOfWeaving", 1);
            AnDump("weaving dropped, 30 kills, dropped again (expected rune.gap0.RuneOfWeaving.* or rune.gap.*, then rune.gap.RuneOfWeaving.k50, rune.gapk=30)");
        }

        // ---- answers 1116a ----------------------------------------------------------------------

        static IEnumerator Answers1116aStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            p.SetGodMode(true);

            // each third-wave modifier has a player version in Hugin's Memory
            var need = new[] { RarityMods.Mod.Critical, RarityMods.Mod.Bloodcaller, RarityMods.Mod.Quickened,
                               RarityMods.Mod.Warcaller, RarityMods.Mod.Windcaller, RarityMods.Mod.Stonecaller,
                               RarityMods.Mod.Backstabber, RarityMods.Mod.Volley, RarityMods.Mod.Ricochet };
            // Collects every listed modifier that lacks a player grant, so a failure names each
            // one instead of only the first.
            var missing = need.Where(m => HuginsMemory.Grants(m) == null).ToList();
            Ac(missing.Count == 0, "t2315 every third-wave modifier with a player side has one (missing: " + string.Join(", ", missing) + ")");
            var hasGrant = 0; var mods = 0;
            foreach (RarityMods.Mod m in Enum.GetValues(typeof(RarityMods.Mod)))
            {
                if (m == RarityMods.Mod.None) continue;
                mods++;
                if (HuginsMemory.Grants(m) != null) hasGrant++;
            }
            Line($"  info t2315 modifiers with a player version: {hasGrant} of {mods}");

            // Clears first so the baseline below does not include grants from an earlier run.
            HuginsMemory.Clear();
            yield return W(0.3f);
            var s0 = Progress.Current.Stats;
            var dmg0 = s0.Get(Stat.DamagePct);
            // Only the "increased" form of crit chance is read, because that is the form the grant
            // is expected to add to.
            var crit0 = s0.Alt(Stat.CritChance, Form.Inc);

            // Hugin's Memory taken: the player's damage grows and critical chance grows, over what
            // the same state gave without the grant
            HuginsMemory.Gain(RarityMods.Mod.Warcaller, 5f);
            HuginsMemory.Gain(RarityMods.Mod.Critical, 5f);
            yield return W(0.3f);
            var s3 = Progress.Current.Stats;
            var dmg3 = s3.Get(Stat.DamagePct);
            var crit3 = s3.Alt(Stat.CritChance, Form.Inc);
            // Compares deltas, not absolute values, so other damage or crit sources on the build
            // cancel out. The expected values are Warcaller at +0.15 damage and Critical at +0.30
            // crit.
            Ac(fmw(dmg3 - dmg0, 0.15f, 0.001f) && fmw(crit3 - crit0, 0.30f, 0.001f),
               $"t2315 Warcaller and Critical taken: increased damage {dmg0:0.###} -> {dmg3:0.###} (+0.15), increased crit chance {crit0:0.###} -> {crit3:0.###} (+0.30)");
            HuginsMemory.Clear();

            // item 1116 §2: a skill cooldown row speeds up the player's skills as the recovery row
            // does, rows sum, and the time stays above zero
            yield return W(0.3f);
            // Each Rows call replaces the chosen rows and is followed by a wait so the stats can
            // rebuild. crit0 and dmg0 are reused here as plain cooldown results.
            Rows();                       // nothing chosen: nothing speeds up
            yield return W(0.3f);
            crit0 = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -1f));
            yield return W(0.3f);
            // A -100% row counts as +100% recovery, so 1 s becomes 1/(1+1) = 0.5 s instead of 0 s.
            dmg0 = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(
                new Mod(Stat.CooldownPct, -0.25f), new Mod(Stat.CooldownPct, -0.25f),
                new Mod(Stat.CooldownPct, -0.25f), new Mod(Stat.CooldownPct, -0.25f));
            yield return W(0.3f);
            // Four -25% rows sum to -100%, so 1 s again becomes 0.5 s.
            var four = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -1f), new Mod(Stat.CooldownRecoveryPct, 0.5f));
            yield return W(0.3f);
            // A -100% row plus +50% recovery gives 1/(1+1+0.5) = 0.4 s. Forsaken powers take only
            // the +50%, for a rate of 1.5.
            var mixed = Cooldowns.Of(1f, Subject.PassiveEffect);
            var forsaken = Cooldowns.Rate(Subject.ForsakenPower);
            Rows(new Mod(Stat.CooldownPct, -3f));
            yield return W(0.3f);
            // A -300% row gives 1/(1+3) = 0.25 s, which stays above zero.
            var big = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, 0.25f));
            yield return W(0.3f);
            // A positive row counts as reduced recovery: 1/(1-0.25) = 4/3 s.
            var slower = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows();
            yield return W(0.2f);
            Ac(fmw(crit0, 1f, 0.001f), $"t2316 no rows: 1 s stays {crit0:0.###}");
            Ac(fmw(dmg0, 0.5f, 0.005f), $"t2316 -100% skill cooldown = +100% recovery: 1 s -> {dmg0:0.###} s (expected 0.5, never 0)");
            Ac(fmw(four, 0.5f, 0.005f), $"t2316 four -25% rows sum: 1 s -> {four:0.###} s (expected 0.5)");
            Ac(fmw(mixed, 0.4f, 0.005f) && fmw(forsaken, 1.5f, 0.005f),
               $"t2316 -100% skill cooldown and +50% recovery sum: {mixed:0.###} s (expected 0.4); Forsaken powers take only the bare recovery: rate {forsaken:0.##} (expected 1.5)");
            Ac(big > 0.2f && fmw(big, 0.25f, 0.005f),
               $"t2316 -300% skill cooldown: {big:0.###} s (expected 0.25, above zero)");
            Ac(fmw(slower, 4f / 3f, 0.01f),
               $"t2316 +25% skill cooldown = 25% reduced recovery: {slower:0.###} s (expected {4f / 3f:0.###})");
            var cdRow = StatText.DescribeMod(new Mod(Stat.CooldownPct, -0.25f));
            var cdPlain = StatText.Describe(Stat.CooldownPct, -0.25f);
            Ac(cdRow.ToLowerInvariant().Contains("recovery") && cdRow.Contains("25")
               && cdPlain.ToLowerInvariant().Contains("recovery"),
               $"t2316 «-25% skill cooldown» reads as recovery rate: «{cdRow}» / «{cdPlain}»");

            // with no creature in sight the ballista takes a bird and shoots at it
            {
                var inv = p.GetInventory();
                // Removes this player's ballistas from earlier runs so the lookup near the new
                // spot cannot pick an old one.
                foreach (var old in BallistaPiece.All.ToArray())
                    if (old != null && old.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(old.gameObject);
                // Unequips and removes all bolts so the only ammo is the fresh stack of 100 added
                // below.
                foreach (var bolt in inv.GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
                {
                    if (p.GetAmmoItem() == bolt) p.UnequipItem(bolt, false);
                    inv.RemoveItem(bolt);
                }
                var bow = Kit(Give(p, "CrossbowArbalest"));
                OnHotbar(p, bow);
                var bolts = inv.AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
                p.EquipItem(bolts, true);
                yield return W(0.3f);

                // remove strays: no other creature within 60 m
                foreach (var c in Character.GetAllCharacters().ToList())
                    if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < 60f)
                        ZNetScene.instance.Destroy(c.gameObject);
                // Removes creatures within 60 m so that the ballista has no target except the
                // bird.
                var front = Fw(p);
                var at2 = Ground(p.transform.position + front * 3f);
                p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at2, Quaternion.LookRotation(front), false, false);
                // Finds the new ballista by position, within 2 m of the placement point, because
                // PlacePiece gives no reference back.
                var b = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at2).sqrMagnitude < 4f);

                // a bird in the sky ahead of the ballista
                GameObject bird = null;
                // Tries each bird prefab in turn and uses the first one that exists.
                foreach (var name in new[] { "Crow", "Seagal" })
                {
                    var prefab = ZNetScene.instance.GetPrefab(name);
                    if (prefab == null) continue;
                    bird = UnityEngine.Object.Instantiate(prefab, at2 + front * 10f + Vector3.up * 5f, Quaternion.identity);
                    break;
                }
                if (b == null || bird == null)
                {
                    Ac(false, $"t2331 set-up: ballista {b != null}, bird {bird != null}");
                }
                else
                {
                    var birdT = bird.transform;
                    var t0 = Time.time; float pickedAt = -1f;
                    var shots0 = b.ShotsFired;
                    var killed = false;
                    // the ten seconds are for the ballista to take the bird and shoot
                    while (Time.time - t0 < 10f && (b.ShotsFired == shots0 || pickedAt < 0f))
                    {
                        if (pickedAt < 0f && b.Bird == birdT) pickedAt = Time.time - t0;
                        if (bird == null) { killed = true; break; }                  // a shot felled it
                        yield return null;
                    }
                    var shots = b.ShotsFired - shots0;
                    // Waits up to 2 s more so a bolt still in flight can kill the bird before the
                    // result is read.
                    for (var w = 0f; w < 2f && bird != null; w += 0.1f) yield return W(0.1f);
                    killed |= bird == null;
                    Line($"  info t2331 state {b.CurrentState}, last refusal {b.LastRefusal ?? "none"}, bird alive {bird != null}");
                    Ac(pickedAt >= 0f, $"t2331 with no creature in sight the ballista takes the bird ({pickedAt:0.00} s after set-up)");
                    Ac(shots > 0, $"t2331 the ballista shoots at the bird: shots {shots}, bird killed {killed}");
                    if (bird != null) ZNetScene.instance.Destroy(bird);
                    ZNetScene.instance.Destroy(b.gameObject);
                }
                if (p.GetAmmoItem() == bolts) p.UnequipItem(bolts, false);
            }
            Clear(p);
            yield return W(0.3f);
            Line("  answers1116a: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        // ---- answers 1116b ----------------------------------------------------------------------

        static IEnumerator Answers1116bStep(Player p)
        {
            ErrStart();
            acBad = 0;
            yield return W(0.2f);

            // item 1116 §13: armour and shields branded one land up reach the land's quality target
            Answers1116bAscend();

            // item 1116 §15: the four nodes that granted rain reduction give building durability,
            // and no rain reduction remains anywhere in the tree
            Answers1116bRainNodes();
            Line("  answers1116b: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        static void Answers1116bAscend()
        {
            // the station each land's quality target is measured against: the first of its
            // branding benches, ordered by land level
            var targets = Loot.ItemAscension.Targets.GroupBy(kv => kv.Value)
                .Select(g => (land: g.Key, key: g.First().Key))
                .OrderBy(t => BiomeLevels.Of(t.land)).ToList();
            int armoured = 0, checkedN = 0, reached = 0;
            var shown = new List<string>();
            var probeNames = new HashSet<string> { "ArmorTrollLeatherChest", "ArmorBronzeChest", "ArmorWolfChest",
                "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorMageChest",
                "ShieldIronTower", "ShieldCarapace" };
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                if (go.name.StartsWith("PT_")) continue;
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                // Items that cannot be upgraded are skipped, since there is no quality to ascend.
                if (s == null || s.m_maxQuality <= 1) continue;
                var isShield = s.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                bool armour = s.m_itemType == ItemDrop.ItemData.ItemType.Chest
                              || s.m_itemType == ItemDrop.ItemData.ItemType.Legs
                              || s.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                              || s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
                if (!isShield && !armour) continue;
                if ((isShield ? s.m_blockPower : s.m_armor) <= 0f) continue;
                // Works on a quality-1 clone so the shared prefab data is never changed.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = go;
                item.m_quality = 1;
                if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                var own = Loot.ItemAscension.BiomeOf(item);
                // the first land one above the one the item was branded in that has a bench
                var t = targets.FirstOrDefault(x => BiomeLevels.Of(x.land) > BiomeLevels.Of(own));
                // A default tuple with a null key means the item's land has no land with a bench
                // above it.
                if (t.key == null) continue;
                // Items whose preview fails or that are already at full quality are skipped, not
                // counted as short.
                if (!Loot.ItemAscension.Preview(t.key, item, out _, out var q, out var full) || full) continue;
                if (!Loot.ItemAscension.BlockTarget(item, t.land, out var target, out var step, out var same)) continue;
                var baseV = isShield ? s.m_blockPower : s.m_armor;
                armoured++;
                if (same) reached++;
                // strictly past the own value: on the bench the trip crosses a land, so the new
                // item's class median is above the old item's own
                if (q <= baseV + 0.001f || q < target - 0.01f || q < baseV * step - 0.01f)
                {
                    checkedN++;
                    if (shown.Count < 6) shown.Add($"{go.name} {own}->{t.land}: {baseV:0.#} -> {q:0.#} (target {target:0.#}{(same ? " same station" : " class")}, step x{step:0.##})");
                }
                if (probeNames.Contains(go.name)) Line($"  t2322 {go.name} {own}->{t.land}: {baseV:0.#} -> {q:0.#} (target {target:0.#}{(same ? " same station" : " class median")}, step x{step:0.##})");
            }
            // More than 20 pieces must be checked so that an empty or mostly skipped scan cannot
            // pass.
            Ac(armoured > 20 && checkedN == 0, $"t2322: {armoured} armour pieces and shields branded one land up rise past their own, the same-station target and the class step ({reached} measured by their station), {checkedN} short" + (shown.Count > 0 ? ": " + string.Join("; ", shown) : ""));
        }

        static void Answers1116bRainNodes()
        {
            if (!CraftTree.Load()) { Ac(false, "t2318: no craft tree"); return; }
            var ids = new[] { "own663", "own664", "own665", "own666" };
            var stats = new StatSet();
            int found = 0; bool anyRain = false;
            foreach (var n in CraftTree.SearchNodes.Values)
                if (n?.Mods != null && n.Mods.Any(m => m.Key == Stat.BuildRainReductionPct)) anyRain = true;
            int names = 0;
            foreach (var id in ids)
                if (CraftTree.SearchNodes.TryGetValue(id, out var n) && n?.Mods != null)
                {
                    found++;
                    stats.AddAll(n.Mods);
                    if (n.Name == "Building durability") names++;
                }
            var dur = stats.Get(Stat.BuildDurabilityPct);
            var rain = stats.Get(Stat.BuildRainReductionPct);
            // 0.33 is one node at 0.15 plus three at 0.06. The tolerance allows for float
            // summation.
            Ac(found == 4 && !anyRain && Mathf.Abs(dur - 0.33f) < 0.005f && rain == 0f,
               $"t2318: rain nodes {found}/4 give building durability {dur:0.###} (0.15 + 3 x 0.06), rain {rain:0.###}, rain rows left in the craft tree: {anyRain}");
            Ac(names == 4, $"t2318: the four nodes are named Building durability ({names}/4)");
        }
    }
}
