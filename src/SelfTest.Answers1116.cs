/*
 * Runs scripted in-game checks as coroutines that drive real game objects and then log what
 * happened. The scripted steps cover mining a vein, crafting at a spawned table, applying runes,
 * sockets, sigils and disenchanting, and counting kills. After each step AnDump records the
 * statistics the step is expected to have produced. The Answers steps instead assert with Ac,
 * which raises acBad on a false condition, between ErrStart and ErrStop, and end with one OK or
 * problem-count line. Several steps share the static anTable and the arena helpers, so they expect
 * to run one after another on the same player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Equips the chisel, spawns a vein beside the player and strikes it through
        /// HeldStrike.Hand until it is gone. It then hand-picks nearby azurite drops and makes one
        /// strike on a second vein, spawned with 1 instead of -1, whose logged expectation is a
        /// corrupted vein.
        /// </summary>
        static IEnumerator AnMine(Player p)
        {
            var chisel = Give(p, "PT_MagicChisel");
            yield return Wield(p, chisel, 4f);
            Line("  chisel in hands: " + (chisel != null && p.IsItemEquiped(chisel)));
            RuneVein.Spawn(p, "PT_AzuriteVein", false, -1);
            // RuneVein.Last is read straight after Spawn, so it must be the object that call just
            // created.
            var go = RuneVein.Last;
            yield return new WaitForSecondsRealtime(1.5f);
            var rock = go != null ? go.GetComponent<MineRock5>() : null;
            if (rock == null) { Line("  ! no azurite vein"); yield break; }
            AnDump("vein placed next to the player (expected vein.seen.plain.<biome>)");
            int strikes = 0;
            // go becomes null once Unity destroys the vein, which ends the loop; the 200-strike
            // cap stops a vein that never breaks from looping forever.
            while (go != null && strikes < 200)
            {
                // Each pass strikes the highest hit area that still has health and a collider. For
                // example, areas at heights 1.2, 2.0 and 0.5 with the 2.0 one at zero health give
                // the 1.2 one.
                MineRock5.HitArea best = null;
                float high = float.MinValue;
                foreach (var h in rock.m_hitAreas)
                    if (h is { m_health: > 0 } && h.m_collider != null
                        && h.m_collider.bounds.center.y > high)
                    { high = h.m_collider.bounds.center.y; best = h; }
                // No live hit area left means the rock can take no more strikes even though the
                // object still exists.
                if (best == null) break;
                var hit = new HitData
                {
                    m_point = best.m_collider.bounds.center,
                    m_hitCollider = best.m_collider,
                    m_toolTier = 0,
                };
                // A pickaxe damage of 1 with tool tier 0 is the weakest real strike; the log line
                // expects a Bronze hit.
                hit.m_damage.m_pickaxe = 1f;
                hit.SetAttacker(p);
                HeldStrike.Hand(rock, hit, p);
                strikes++;
                yield return new WaitForSecondsRealtime(0.08f);
            }
            yield return new WaitForSecondsRealtime(0.6f);
            Line("  strikes " + strikes + ", vein gone " + (go == null));
            AnDump("mined (expected vein.start/vein.done/vein.chisel, mine.hit.plain.Bronze, mine.sec/mine.n/mine.t)");
            // Only azurite stacks within 12 m that Pickup accepts are counted. Stacks already
            // taken by auto-pickup are absent from the scene, so picked may be lower than the
            // number that dropped.
            int picked = 0;
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToArray())
                if (drop != null && drop.m_itemData?.m_dropPrefab != null
                    && Runecarver.IsAzurite(drop.m_itemData.m_dropPrefab.name)
                    && Vector3.Distance(drop.transform.position, p.transform.position) < 12f
                    && p.Pickup(drop.gameObject, false, false)) picked++;
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            Line("  azurite stacks picked by hand " + picked + " (auto-pickup may have taken the rest)");
            AnDump("picked up (expected res.Azurite=<amount>)");
            RuneVein.Spawn(p, "PT_AzuriteVein", false, 1);
            var holy = RuneVein.Last;
            yield return new WaitForSecondsRealtime(1.2f);
            // This one strike only aims at the first hit area, and nothing here checks that the
            // vein has one.
            MineRock5 holyRock = holy != null ? holy.GetComponent<MineRock5>() : null;
            if (holyRock != null)
            {
                var hit = new HitData
                {
                    m_point = holyRock.m_hitAreas[0].m_collider.bounds.center,
                    m_hitCollider = holyRock.m_hitAreas[0].m_collider,
                };
                hit.m_damage.m_pickaxe = 1f;
                hit.SetAttacker(p);
                HeldStrike.Hand(holyRock, hit, p);
            }
            yield return new WaitForSecondsRealtime(0.4f);
            AnDump("bronze chisel on a corrupted vein (expected vein.seen.corrupted.*, mine.weak.corrupted)");
            // The second vein is destroyed here; the first one was mined away by the loop.
            if (holy != null) ZNetScene.instance.Destroy(holy);
        }

        /// <summary>
        /// Instantiates a crafting table 1.5 m in front of the player, makes it the current
        /// station, opens the inventory window and crafts two recipes twice each.
        /// </summary>
        static IEnumerator AnCraft(Player p)
        {
            var tablePrefab = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
            if (tablePrefab == null || InventoryGui.instance == null)
            { Line("  ! no runecarver table prefab or inventory window"); yield break; }
            var table = UnityEngine.Object.Instantiate(tablePrefab,
                p.transform.position + p.transform.forward * 1.5f, Quaternion.identity);
            // The finally block runs when the coroutine ends or is disposed. It hides the window,
            // detaches the station, clears anTable and destroys the table, so later steps do not
            // find a leftover station.
            try
            {
                yield return new WaitForSecondsRealtime(1f);
                // anTable is shared with AnCraftOne, which re-binds the player to it before every
                // craft.
                anTable = table.GetComponentInChildren<CraftingStation>();
                if (anTable != null) p.SetCraftingStation(anTable);
                InventoryGui.instance.Show(null, 1);
                yield return new WaitForSecondsRealtime(0.8f);
                // The station is set again only if it changed while the window opened, so the
                // crafts run against the spawned table.
                if (anTable != null && p.GetCurrentCraftingStation() != anTable)
                    p.SetCraftingStation(anTable);
                Line("  at the runecarver table: " + RuneCarverTable.Is(p.GetCurrentCraftingStation()));
                yield return AnCraftOne(p, "PT_GreatRuneOfReturn");
                yield return AnCraftOne(p, "PT_RunicPunch");
            }
            finally
            {
                InventoryGui.instance?.Hide();
                p.SetCraftingStation(null);
                anTable = null;
                if (table != null) ZNetScene.instance.Destroy(table);
            }
        }

        /// <summary>
        /// Applies runes to a common iron sword in order: spark, spark again, fate, then runic and
        /// divine punches. It pushes four corrupted punches onto a rare bronze helmet and inserts a
        /// fire sigil into socket 0. Last it disenchants a magic axe. Each result is logged next to
        /// the statistic names it is expected to produce.
        /// </summary>
        static IEnumerator AnApply(Player p)
        {
            var sword = Give(p, "SwordIron");
            if (sword == null) yield break;
            Rarity.Set(sword, ItemRarity.Common);
            bool applied = Identify.ApplyIn(p.GetInventory(), "PT_RuneOfSpark", sword, out string ruleName, out _);
            Line("  spark on a common sword: " + applied + (ruleName != null ? " (" + ruleName + ")" : "")
                + ", rarity now " + Rarity.Of(sword));
            AnDump("spark (expected rune.use.RuneOfSpark.add, rune.on.RuneOfSpark.weapon.l<band>, rune.rar.RuneOfSpark.c_m)");
            // By now the first spark has raised the sword above common, and the logged expectation
            // for this second spark is a rejection.
            applied = Identify.ApplyIn(p.GetInventory(), "PT_RuneOfSpark", sword, out _, out _);
            Line("  spark again on the now magic sword: " + applied);
            AnDump("rejected spark (expected rune.use.RuneOfSpark.reject)");
            applied = Identify.ApplyIn(p.GetInventory(), "PT_GreatRuneOfFate", sword, out _, out _);
            AnDump("fate (expected rune.use.GreatRuneOfFate.reroll)");
            applied = Identify.ApplyIn(p.GetInventory(), "PT_RunicPunch", sword, out _, out _);
            Line("  runic punch: " + applied + ", sockets '" + PassiveTree.Loot.ItemSockets.Kinds(sword) + "'");
            AnDump("punch (expected rune.use.RunicPunch.socket1, punch.use.RunicPunch.weapon.0_1.r, punch.on.RunicPunch.weapon.l<band>.m)");
            applied = Identify.ApplyIn(p.GetInventory(), "PT_DivinePunch", sword, out _, out _);
            Line("  divine punch: " + applied + ", sockets '" + PassiveTree.Loot.ItemSockets.Kinds(sword) + "'");
            AnDump("divine punch (expected punch.use.DivinePunch.weapon.1_2.d, punch.on.DivinePunch.weapon.l<band>.m)");
            var armour = Give(p, "HelmetBronze");
            if (armour != null)
            {
                Rarity.Set(armour, ItemRarity.Rare);
                // Four attempts, where the logged expectation is three accepted sockets and a
                // refusal on the fourth.
                for (int i = 0; i < 4; i++)
                {
                    applied = Identify.ApplyIn(p.GetInventory(), "PT_CorruptedPunch", armour, out _, out _);
                    Line("  corrupted punch " + (i + 1) + " on a rare helmet: " + applied
                        + ", sockets '" + PassiveTree.Loot.ItemSockets.Kinds(armour) + "'");
                }
                AnDump("corrupted punches up to three, fourth refused (expected punch.use.CorruptedPunch.armor.0_1.c, 1_2.c, 2_3.c, punch.use.CorruptedPunch.reject)");
            }
            // The sigil goes into socket 0, which the runic punch above is expected to have added
            // to the sword.
            var inserted = PassiveTree.Loot.ItemSockets.InsertAt(sword, "PT_SigilOfFire", 0);
            Line("  sigil of fire into socket 0: " + inserted);
            AnDump("sigil (expected sigil.SigilOfFire.weapon.r or .d)");
            var disenchant = Give(p, "AxeIron");
            if (disenchant != null)
            {
                Rarity.Set(disenchant, ItemRarity.Magic);
                // Disenchant.Do hands each resource and amount to this callback, which adds them
                // to the inventory. Null resources and zero amounts are ignored.
                bool done = PassiveTree.Loot.Disenchant.Do(p, p.GetInventory(), disenchant, (res, n) =>
                {
                    if (res != null && n > 0)
                        p.GetInventory().AddItem(res.name, n, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                });
                Line("  disenchant a magic axe: " + done);
                AnDump("disenchant (expected dis.item.m, dis.dust.AzuriteDust)");
            }
        }

        /// <summary>
        /// First checks that each listed modifier has a player-side grant from HuginsMemory and
        /// that gaining two of them moves damage and crit by fixed amounts. It then sets stat rows
        /// and reads back cooldown results. Last it places a ballista with a bird in front and
        /// waits for it to take and shoot the bird. All checks go through Ac, and the final line
        /// reports acBad and the errors gathered since ErrStart.
        /// </summary>
        static IEnumerator Answers1116aStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            p.SetGodMode(true);
            // Lists the modifiers from the set under test that have no grant; the check passes
            // only when this list is empty.
            var missing = new[]
            {
                RarityMods.Mod.Critical,
                RarityMods.Mod.Bloodcaller, RarityMods.Mod.Quickened, RarityMods.Mod.Warcaller,
                RarityMods.Mod.Windcaller, RarityMods.Mod.Stonecaller,
                RarityMods.Mod.Backstabber, RarityMods.Mod.Volley, RarityMods.Mod.Ricochet,
            }.Where(b => HuginsMemory.Grants(b) == null).ToList();
            Ac(missing.Count == 0, "t2315 every third-wave modifier with a player side has one (missing: "
                + string.Join(", ", missing) + ")");
            int withPower = 0, total = 0;
            // The zero value of the enum is left out of both counts, so total counts only real
            // modifiers.
            foreach (RarityMods.Mod b in Enum.GetValues(typeof(RarityMods.Mod)))
                if ((long)b != 0) { total++; if (HuginsMemory.Grants(b) != null) withPower++; }
            Line($"  info t2315 modifiers with a player version: {withPower} of {total}");
            HuginsMemory.Clear();
            yield return W(ArenaBumpsMax);
            var s = Progress.Current.Stats;
            float dmg0 = s.Get(Stat.DamagePct);
            float crit0 = s.Alt(Stat.CritChance, Form.Inc);
            // After a Clear, gaining Warcaller and Critical at 5 must add exactly 0.15 to
            // DamagePct and 0.3 to increased crit chance, within 0.001.
            HuginsMemory.Gain(RarityMods.Mod.Warcaller, 5f);
            HuginsMemory.Gain(RarityMods.Mod.Critical, 5f);
            yield return W(ArenaBumpsMax);
            s = Progress.Current.Stats;
            float dmg1 = s.Get(Stat.DamagePct), crit1 = s.Alt(Stat.CritChance, Form.Inc);
            Ac(Math.Abs((dmg1 - dmg0) - 0.15f) < 0.001f && Math.Abs((crit1 - crit0) - 0.3f) < 0.001f,
                $"t2315 Warcaller and Critical taken: increased damage {dmg0:0.###} -> {dmg1:0.###} (+0.15), "
                + $"increased crit chance {crit0:0.###} -> {crit1:0.###} (+0.30)");
            HuginsMemory.Clear();
            yield return W(ArenaBumpsMax);
            Rows();
            yield return W(ArenaBumpsMax);
            // From here crit0 and dmg0 are reused for cooldown times, not damage or crit. Each
            // Rows call replaces the rows and waits a while before the read.
            crit0 = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -1f, false));
            yield return W(ArenaBumpsMax);
            dmg0 = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.25f, false), new Mod(Stat.CooldownPct, -0.25f, false),
                new Mod(Stat.CooldownPct, -0.25f, false), new Mod(Stat.CooldownPct, -0.25f, false));
            yield return W(ArenaBumpsMax);
            float four = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -1f, false), new Mod(Stat.CooldownRecoveryPct, 0.5f, false));
            yield return W(ArenaBumpsMax);
            float mixed = Cooldowns.Of(1f, Subject.PassiveEffect);
            float forsaken = Cooldowns.Rate(Subject.ForsakenPower);
            Rows(new Mod(Stat.CooldownPct, -3f, false));
            yield return W(ArenaBumpsMax);
            float big = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, 0.25f, false));
            yield return W(ArenaBumpsMax);
            float slower = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows();
            yield return W(0.2f);
            Ac(Math.Abs(crit0 - 1f) < 0.001f, $"t2316 no rows: 1 s stays {crit0:0.###}");
            // The expectations treat cooldown reduction as added recovery rate, and the time is 1
            // divided by that rate. Here -100% gives rate 2 and so 0.5 s, not 0 s.
            Ac(Math.Abs(dmg0 - 0.5f) < 0.005f,
                $"t2316 -100% skill cooldown = +100% recovery: 1 s -> {dmg0:0.###} s (expected 0.5, never 0)");
            // Four -25% rows add up to -100%, so the expected time is again 0.5 s.
            Ac(Math.Abs(four - 0.5f) < 0.005f,
                $"t2316 four -25% rows sum: 1 s -> {four:0.###} s (expected 0.5)");
            // -100% cooldown plus +50% recovery gives rate 2.5 and 0.4 s. ForsakenPower is
            // expected to take only the +50%, giving rate 1.5.
            Ac(Math.Abs(mixed - 0.4f) < 0.005f && Math.Abs(forsaken - 1.5f) < 0.005f,
                $"t2316 -100% skill cooldown and +50% recovery sum: {mixed:0.###} s (expected 0.4); "
                + $"Forsaken powers take only the bare recovery: rate {forsaken:0.##} (expected 1.5)");
            // -300% gives rate 4 and 0.25 s, so the result stays above zero.
            Ac(big > 0.2f && Math.Abs(big - 0.25f) < 0.005f,
                $"t2316 -300% skill cooldown: {big:0.###} s (expected 0.25, above zero)");
            // +25% cooldown lowers the rate to 0.75, so 1 s becomes about 1.333 s.
            Ac(Math.Abs(slower - 1.3333334f) < 0.01f,
                $"t2316 +25% skill cooldown = 25% reduced recovery: {slower:0.###} s (expected {1f / 0.75f:0.###})");
            string said = StatText.DescribeMod(new Mod(Stat.CooldownPct, -0.25f, false));
            string said2 = StatText.Describe(Stat.CooldownPct, -0.25f);
            // Both describe paths must word the cooldown row as recovery, and the mod text must
            // contain the 25.
            Ac(said.ToLowerInvariant().Contains("recovery") && said.Contains("25") && said2.ToLowerInvariant().Contains("recovery"),
                $"t2316 «-25% skill cooldown» reads as recovery rate: «{said}» / «{said2}»");

            {
                var inv = p.GetInventory();
                // The player's own ballistas and every bolt stack are removed first, so the only
                // ballista and ammo are the ones set up here. The equipped ammo is unequipped
                // before it is removed.
                foreach (var other in BallistaPiece.All.ToArray())
                    if (other != null && other.Builder == p.GetPlayerID())
                        ZNetScene.instance.Destroy(other.gameObject);
                foreach (var bolt in inv.GetAllItems().Where(i => i.m_shared.m_ammoType == "$ammo_bolts").ToList())
                {
                    if (p.GetAmmoItem() == bolt) p.UnequipItem(bolt, false);
                    inv.RemoveItem(bolt);
                }
                var crossbow = Kit(Give(p, "CrossbowArbalest"));
                OnHotbar(p, crossbow);
                var bolts = inv.AddItem("BoltIron", 100, 1, 0, 0, "", false, false);
                p.EquipItem(bolts);
                yield return W(ArenaBumpsMax);
                // Non-player characters within 60 m are destroyed so the bird is the only target
                // in sight.
                foreach (var near in Character.GetAllCharacters().ToList())
                    if (near != null && !near.IsPlayer() && Vector3.Distance(near.transform.position, p.transform.position) < 60f)
                        ZNetScene.instance.Destroy(near.gameObject);
                var aim = Fw(p);
                var at = Ground(p.transform.position + aim * 3f);
                p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(aim), false, false);
                // The placed ballista is found as the last one within 2 m of the spot, since the
                // squared distance must stay under 4.
                var shot = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 4f);
                GameObject bird = null;
                // Uses the first of the two prefabs the scene has and spawns it 10 m ahead of the
                // ballista and 5 m up.
                foreach (var name in new[] { "Crow", "Seagal" })
                {
                    var source = ZNetScene.instance.GetPrefab(name);
                    if (source == null) continue;
                    bird = UnityEngine.Object.Instantiate(source, at + aim * 10f + Vector3.up * 5f, Quaternion.identity);
                    break;
                }
                if (shot == null || bird == null)
                {
                    Ac(false, $"t2331 set-up: ballista {shot != null}, bird {bird != null}");
                }
                else
                {
                    var t = bird.transform;
                    float armedAt = Time.time;
                    float took = -1f;
                    int before = shot.ShotsFired;
                    bool dead = false;
                    // Waits frame by frame for up to 10 s until the ballista has both taken the
                    // bird and fired once. took records how many seconds after set-up Bird first
                    // pointed at it. The loop also ends early if the bird is destroyed, which
                    // counts as a kill.
                    while (Time.time - armedAt < 10f && (shot.ShotsFired == before || took < 0f))
                    {
                        if (took < 0f && shot.Bird == t) took = Time.time - armedAt;
                        if (bird == null) { dead = true; break; }
                        yield return null;
                    }
                    int after = shot.ShotsFired;
                    float tail = 0f;
                    // Gives shots already in flight up to 2 s more to kill the bird before the
                    // result is logged.
                    while (tail < 2f && bird != null) { yield return W(0.1f); tail += 0.1f; }
                    dead |= bird == null;
                    Line($"  info t2331 state {shot.CurrentState}, last refusal {shot.LastRefusal ?? "none"}, "
                        + $"bird alive {bird != null}");
                    Ac(took >= 0f, $"t2331 with no creature in sight the ballista takes the bird "
                        + $"({took:0.00} s after set-up)");
                    Ac(after > before, $"t2331 the ballista shoots at the bird: shots {after - before}, bird killed {dead}");
                    if (bird != null) ZNetScene.instance.Destroy(bird);
                    ZNetScene.instance.Destroy(shot.gameObject);
                }
                // The bolts are unequipped only if they are still the equipped ammo.
                if (p.GetAmmoItem() == bolts) p.UnequipItem(bolts, false);
            }
            Clear(p);
            yield return W(ArenaBumpsMax);
            Line("  answers1116a: " + (acBad == 0 ? "OK" : acBad + " problem(s)")
                + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Runs the two Answers1116b checks straight away after a short wait and reports their
        /// failures and errors the same way as the first part.
        /// </summary>
        static IEnumerator Answers1116bStep(Player p)
        {
            ErrStart();
            acBad = 0;
            yield return W(0.2f);
            Answers1116bAscend();
            Answers1116bRainNodes();
            Line("  answers1116b: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
