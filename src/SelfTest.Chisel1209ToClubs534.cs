/*
 * Two coroutine checks run against the local player, each adding the result of every Imm check to
 * a local failure count and bracketing its work with ErrStart and ErrStop. The chisel step
 * confirms the four chisel rows in the catalog and that they roll on rare iron chisels. It then
 * stacks all four on one chisel and measures their effect while held, on vein strikes, on swing
 * speed and stamina, and on vein corruption. The club step previews club-damage notables against a
 * demolisher in the tree window, then fires a native warpike area secondary at a dummy. Both steps
 * call Clear and Rows at the end so the next step starts without their rows or items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine whose yields give wielding, spawning and swinging time to take effect before
        /// values are read.
        /// </summary>
        private static IEnumerator Chisel1209Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);

            LootCatalog.Ensure();
            var defs = ChiselRows.Select(id => LootCatalog.Find(id)).ToArray();
            // Every row must exist, carry autoText and the work-tool flag, have positive weight
            // and exactly 8 tiers.
            bad += Imm(defs.All(d => d != null && d.AutoText && d.WorkTool && d.Weight > 0 && d.Tiers.Count == 8),
                "four rows in the catalog, autoText, work tool, 8 tiers: missing "
                    + string.Join(AgComma, ChiselRows.Where((id, i) => defs[i] == null || !defs[i].AutoText || !defs[i].WorkTool)));
            bad += Imm(!LootCatalog.Problems.Any(x => ChiselRows.Any(id => x.Contains(id))), "no catalog problems for them");

            var bronze = RcFresh("PT_MagicChisel");
            var pick = RcFresh("PickaxeIron");
            var sword = RcFresh("SwordIron");
            // The rows must count as work tools on a chisel and not on a pickaxe or a sword.
            bad += Imm(ChiselRows.All(id => IsWorkTool(bronze, id) && !IsWorkTool(pick, id) && !IsWorkTool(sword, id)), "chisel rows: chisels only (not a pickaxe, not a sword)");

            var got1 = ChiselRows.ToDictionary(id => id, id => 0);
            // The fixed seed makes the 400 rolls, and so the tally, the same on every run.
            var genR = new System.Random(1209);
            for (int i = 0; i < 400; i++)
            {
                var item = RcFresh("PT_IronChisel");
                LootRoller.Generate(item, 320, ItemRarity.Rare, 0, genR, "test", out _);
                // An item without an envelope adds nothing, through the empty sequence.
                foreach (var a in GearEnvelope.Of(item)?.Affixes ?? Enumerable.Empty<GearEnvelope.Affix>())
                    if (got1.ContainsKey(a.Def)) got1[a.Def]++;
            }
            bad += Imm(got1.Values.All(n => n > 0), "rare iron chisels at level 320 roll them: "
                + string.Join(AgComma, got1.Select(kv => kv.Key + " " + kv.Value + "/400")));

            var ch = RcFresh("PT_IronChisel");
            Rarity.Set(ch, ItemRarity.Rare);
            var result = new Dictionary<string, float>();
            foreach (var id in ChiselRows)
            {
                var d = LootCatalog.Find(id);
                // Each row gets its own fixed Random seeded by the id's length, for example 18 for
                // "tool.chisel-damage".
                var env = LootRoller.Enchant(ch, d, TierRoll(id), new System.Random(id.Length), out string why);
                if (env == null) { bad += Imm(false, id + " not applied: " + why); continue; }
                // The envelope is written back and the item's affixes invalidated after each row,
                // so ch carries all four rows for the held, strike and swing checks below.
                env.Write(ch);
                ItemAffixes.Invalidate(ch);
                // The last affix is the one just added; its first mod value is the rolled amount
                // that later deltas are compared against.
                result[id] = env.Affixes.Last().Mods[0].Value;
                var m = env.Affixes.Last().ModAt(0);
                var line = StatText.DescribeMod(m);
                // The mod must match a legacy module and render as text with no leftover
                // placeholder brace.
                bad += Imm(LegacyModules.Match(m.Key, m.Overs) != null && !string.IsNullOrEmpty(line) && !line.Contains("{"),
                    $"{id} T8 {result[id]:0.###}: «{line}»");
            }
            // Everything below indexes result by each row id, so the step ends here if any row
            // failed to apply.
            if (result.Count < ChiselRows.Length) { Line("  chisel1209: " + bad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }

            var ch2 = RcFresh("PT_IronChisel");
            var inv = p.GetInventory();
            inv.AddItem(ch);
            inv.AddItem(ch2);

            // ch and ch2 share a base item, so differences between the two sets of reads isolate
            // the rolled rows.
            yield return Wield(p, ch, 4f);
            yield return W(0.4f);

            var stats = Progress.Current?.Stats;
            float dmg = stats?.Get(Stat.DamagePct, RuneVein.ChiselWork) ?? 0f;
            float sp = stats?.Get(Stat.AttackSpeedPct, RuneVein.ChiselWork) ?? 0f;
            float co = stats?.Get(Stat.CostPct, RuneVein.ChiselWork) ?? 0f;
            float co2 = stats?.Get(Stat.CorruptChance, Subjects.Of(new[] { Subject.Azurite }).Slotted()) ?? 0f;
            yield return Wield(p, ch2, 4f);
            yield return W(0.4f);
            stats = Progress.Current?.Stats;
            float dmg0 = stats?.Get(Stat.DamagePct, RuneVein.ChiselWork) ?? 0f;
            float sp0 = stats?.Get(Stat.AttackSpeedPct, RuneVein.ChiselWork) ?? 0f;
            float co0 = stats?.Get(Stat.CostPct, RuneVein.ChiselWork) ?? 0f;
            float co20 = stats?.Get(Stat.CorruptChance, Subjects.Of(new[] { Subject.Azurite }).Slotted()) ?? 0f;
            // For example, a damage row of 0.12 over a plain 0.05 needs the held value within
            // 0.001 of 0.17.
            bad += Imm(Mathf.Abs(dmg - dmg0 - result["tool.chisel-damage"]) < 0.001f && Mathf.Abs(sp - sp0 - result["tool.chisel-speed"]) < 0.001f
                    && Mathf.Abs(co - co0 - result["tool.chisel-cost"]) < 0.001f && Mathf.Abs(co2 - co20 - result["tool.corrupt-vein"]) < 0.001f,
                $"held: damage {dmg:0.###} (plain {dmg0:0.###}), speed {sp:0.###} ({sp0:0.###}), cost {co:0.###} ({co0:0.###}), corrupt {co2:0.###} ({co20:0.###})");

            // A divine vein: one strike with the plain chisel, then one with the rolled chisel.
            var fwd = Fw(p);
            // Kind 2 is the code the later check reads as divine.
            var rk = Arena(2);
            yield return W(ArenaFlat);
            if (rk == null) bad += Imm(false, "no divine vein spawned");
            else
            {
                Sw(rk);
                yield return W(ArenaBumpsMax);
                // The plain chisel from the last Wield is still in hand, so this strike measures
                // the baseline.
                Bump(rk);
                float rockBefore = VeinHealth(rk);
                Sw(rk);
                yield return W(ArenaBumpsMax);
                float plainChisel = rockBefore - VeinHealth(rk);

                yield return Wield(p, ch, 4f);
                yield return W(ArenaBumpsMax);
                Bump(rk);
                rockBefore = VeinHealth(rk);
                Sw(rk);
                yield return W(ArenaBumpsMax);
                float rolledChisel = rockBefore - VeinHealth(rk);
                // For example, dmg 0.17 and dmg0 0.05 give 1.17 / 1.05 ≈ 1.114; the Max keeps the
                // divisor at least 0.01.
                float expectedMult = (1f + dmg) / Mathf.Max(0.01f, 1f + dmg0);
                bad += Imm(plainChisel > 0
                        && Mathf.Abs(rolledChisel / plainChisel - expectedMult) < LumClipMax,
                    $"strike on a vein: plain iron chisel {plainChisel:0.#}, with the damage row {rolledChisel:0.#} (x{(plainChisel > 0 ? rolledChisel / plainChisel : 0f):0.###}, expected x{expectedMult:0.###})");

                ZNetScene.instance.Destroy(rk.gameObject);
            }

            // The work speed and cost rows: a swing with the plain chisel, then with the rolled one.
            SwingMaxSpeed = 0f;
            // Both recorders are zeroed once, before the plain swing; the rolled swing is read
            // afterwards with no second reset.
            SwingStamina = 0f;
            yield return Swing(p, ch2);
            float hitPlain = SwingMaxSpeed, swingPlain = SwingStamina;
            yield return Swing(p, ch);
            float hitSpeed = SwingMaxSpeed, swingSpeed = SwingStamina;
            // Only half the row must show, for example a 0.2 speed row needs a ratio above 1.1.
            bad += Imm(hitPlain > 0 && hitSpeed / hitPlain > 1f + result["tool.chisel-speed"] * 0.5f,
                $"swing speed: plain {hitPlain:0.###}, with the speed row {hitSpeed:0.###} (+{(hitPlain > 0 ? hitSpeed / hitPlain - 1f : 0f) * 100f:0.#}%, row +{result["tool.chisel-speed"] * 100f:0.#}%)");
            // For example, a cost row of -0.2 needs stamina under 0.9 of the plain strike.
            bad += Imm(swingPlain > 0 && swingSpeed < swingPlain * (1f + result["tool.chisel-cost"] * 0.5f),
                $"stamina per strike: plain {swingPlain:0.##}, with the cost row {swingSpeed:0.##} ({(swingPlain > 0 ? swingSpeed / swingPlain - 1f : 0f) * 100f:0.#}%, row {result["tool.chisel-cost"] * 100f:0.#}%)");

            // The corrupter on a plain vein: the observed rate against the rolled chance.
            yield return Wield(p, ch, 4f);
            yield return W(ArenaBumpsMax);
            var plainVein = Arena(0);
            yield return W(ArenaFlat);
            if (plainVein == null) bad += Imm(false, "no plain vein spawned");
            else
            {
                int corrupted = 0;
                for (int i = 0; i < 600; i++)
                {
                    // The vein is set back to kind 0 before every strike, so each trial starts
                    // plain and counts one chance.
                    AzuriteState.SetKind(plainVein.gameObject, 0);
                    Bump(plainVein);
                    Sw(plainVein);
                    if (AzuriteState.KindOf(plainVein.gameObject) == 1) corrupted++;
                    // Yielding every 20 strikes spreads the 600 trials over frames.
                    if (i % 20 == 19) yield return null;
                }
                float rate = corrupted / 600f;
                float rolled = co2;
                // This is the binomial standard deviation of the rate: a rolled 0.1 gives
                // √(0.09/600) ≈ 0.0122, so the rate may differ by up to about 0.054.
                float sigma = Mathf.Sqrt(rolled * (1f - rolled) / 600f);
                bad += Imm(rolled > 0 && Mathf.Abs(rate - rolled) < 4f * sigma + 0.005f,
                    $"iron chisel corrupts a plain vein {corrupted}/600 = {rate * 100f:0.#}% (rolled {rolled * 100f:0.#}%, 4 sigma {4f * sigma * 100f:0.#}%)");

                // The bronze chisel carries no corrupt row: even at 100% it leaves the vein plain.
                Rows(Mod.Over_(Stat.CorruptChance, 1f, new[] { Subject.Azurite }));
                // The bronze chisel is given fresh and carries none of the rolled rows of ch.
                var magic = Give(p, "PT_MagicChisel");
                yield return Wield(p, magic, 4f);
                yield return W(ArenaBumpsMax);
                int changed = 0;
                for (int i = 0; i < 50; i++)
                {
                    AzuriteState.SetKind(plainVein.gameObject, 0);
                    Bump(plainVein);
                    Sw(plainVein);
                    // Any kind change counts here, divine included.
                    if (AzuriteState.KindOf(plainVein.gameObject) != 0) changed++;
                }
                bad += Imm(changed == 0, $"bronze chisel at 100%: {changed}/50 veins corrupted (expected none)");

                // Both chances at 100%: divine wins.
                Rows(Mod.Over_(Stat.CorruptChance, 1f, new[] { Subject.Azurite }), Mod.Over_(Stat.DivineChance, 1f, new[] { Subject.Azurite }));
                yield return Wield(p, ch, 4f);
                yield return W(ArenaBumpsMax);
                AzuriteState.SetKind(plainVein.gameObject, 0);
                Bump(plainVein);
                Sw(plainVein);
                int kind = AzuriteState.KindOf(plainVein.gameObject);
                // Kind codes read as 0 plain, 1 corrupted and 2 divine, as in the message.
                bad += Imm(kind == 2, "both at 100%: the vein is " + (kind == 2 ? "divine" : kind == 1 ? "corrupted" : "plain") + " (expected divine)");
                ZNetScene.instance.Destroy(plainVein.gameObject);
            }

            Rows();
            Clear(p);
            Line("  chisel1209: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Club-damage notables in the tree window against the demolisher's preview, then a native
        // warpike area attack.
        private static IEnumerator Clubs534Step(Player p)
        {
            int bad = 0;
            ErrStart();

            Clear(p);
            // Half of blunt damage is converted to fire while the previews are taken.
            Rows(new Mod((Stat.Conversion), 0.5f, false) { Overs = new[] { Subject.Blunt, Subject.Fire } });
            yield return ToArena(p);

            var dem = GiveRaw(p, "SledgeDemolisher");
            // The demolisher is placed in a fixed inventory cell before it is wielded.
            dem.m_gridPos = new Vector2i(1, 0);
            yield return Wield(p, dem, 4f);
            yield return W(0.4f);

            PassiveTree.UI.TreeWindow.Ensure();
            var tw1 = PassiveTree.UI.TreeWindow.Instance;
            tw1.Open();

            // The tree window builds over several frames; previews are read only once Building is
            // false.
            yield return W(3f);
            while (tw1.Building) yield return W(ArenaBumpsMax);
            // Only notables with a positive DamagePct limited to Clubs are tested.
            var clubNodes = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Notable && n.Mods.Any(m => m.Key == (Stat.DamagePct) && m.Value > 0
                && m.Overs != null && m.Overs.Contains(Subject.Clubs))).ToArray();
            bad += Imm(clubNodes.Length > 0, $"t1847 notable club-damage nodes found: {clubNodes.Length}");
            foreach (var nd in clubNodes)
            {
                tw1.TestDmgPanel(nd);
                // Only lines without Rows that name the Demolisher are checked; hit and DPS may
                // not drop by more than 0.01 with the node taken.
                foreach (var ln in Preview.Lines.Where(l => l.Rows == null && l.Name.IndexOf("Demolisher", System.StringComparison.OrdinalIgnoreCase) >= 0).ToArray())
                    bad += Imm(ln.HitNext >= ln.HitNow - 0.01f && ln.DpsNext >= ln.DpsNow - 0.01f,
                        $"t1847 {nd.Id} {nd.Name}, {ln.Name}: hit {ln.HitNow:0.00}->{ln.HitNext:0.00}; DPS {ln.DpsNow:0.00}->{ln.DpsNext:0.00}");
            }
            yield return Shot("t1847-club-node", 0.2f);
            tw1.Close();

            Clear(p);
            Rows();

            // A native warpike secondary (area attack) must not be routed as a slam.
            {
                // Prefabs without an ItemDrop give a null attack type through the ?. chain and are
                // skipped.
                var first = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.name.IndexOf("Warpike", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && g.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack.m_attackType == Attack.AttackType.Area);
                bad += Imm(first != null, "t1845 Warfare warpike area-attack prefab present");
                if (first != null)
                {
                    var area = GiveRaw(p, first.name);
                    yield return Wield(p, area, 4f);
                    yield return W(0.4f);
                    // The dummy spawns 1.5 units ahead facing the player; its 10000 health lets it
                    // survive so the hit shows as lost health.
                    var mk = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 1.5f, -p.transform.forward);
                    mk.SetMaxHealth(10000f); mk.SetHealth(10000f);
                    Calm(new List<Character> { mk }); Face(p, mk, true);
                    p.AddStamina(999f);
                    float mhb = mk.GetHealth();
                    // The second argument asks for the secondary attack; the current attack is
                    // captured straight away, before it ends.
                    bool started = p.StartAttack(null, true);
                    var stepped = p.m_currentAttack;
                    yield return W(3f);
                    bad += Imm(started && stepped != null && !Slams.IsSlam(stepped) && mk.GetHealth() < mhb,
                        $"t1845 {first.name} native secondary {stepped?.m_attackAnimation}, started={started}, HP {mhb:0.00}->{mk.GetHealth():0.00}");
                    ZNetScene.instance.Destroy(mk.gameObject);
                }
            }

            // Clear and Rows run again here because the warpike part added an item and a spawn
            // after the first reset.
            Clear(p);
            Rows();
            Line("  clubs534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
