/*
 * Two coroutine self-tests run frame by frame against a live player. Bombs1020 loads the bomb
 * draft rows and checks three things: where the chance not to consume thrown ammunition applies,
 * how its row text and wiki term read, and the extra throw speed. It then throws real bombs with
 * the rows, at a forced 100% and with no rows, and throws one mead at 100%, counting how many were
 * spent. BossJewels1020 checks each boss jewel table's chance and uniqueness, and checks the
 * first-drop boost as world global keys are removed and set. It then rolls 400 Eikthyr kills with
 * the drop-rate slider at zero. Each test counts failures through its own local Check, restores
 * what it changed and reports the errors caught between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Bombs1020(Player p)
        {
            ErrStart();
            int bad = 0;
            int nThrown;
            float used;

            // Passing checks print nothing; each failure raises bad, which becomes the final OK or
            // problem count.
            void Check(bool ok, string what)
            {
                if (ok)
                    return;
                bad++;
                Line("  FAIL: " + what);
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return W(0.3f);

            StatSet stats = Progress.Current.Stats;
            Rows(BombDraftRows());
            yield return W(0.4f);

            // The refund chance must apply only when throwing: a bomb throw and a mead throw (read
            // with Subject.None) should each give 50%, while crafting with bombs as the subject
            // should give 0%.
            float throwChance = stats.Get(Stat.RefundChance, ThrownAmmo.Scope(Subject.Bombs));
            float craftChance = stats.Get(Stat.RefundChance, Subjects.Of(new[] { Subject.Bombs }));
            float meadChance = ThrownAmmo.Chance(Subject.None);
            Check(Mathf.Abs(throwChance - 0.5f) < 0.001f && craftChance < 0.001f && Mathf.Abs(meadChance - 0.5f) < 0.001f,
                string.Format("chance not to consume: a bomb throw reads {0:0.#}%, a mead throw {1:0.#}%, crafting a bomb {2:0.#}% (expected 50%, 50%, 0%)",
                    throwChance * 100f, meadChance * 100f, craftChance * 100f));
            Check(Mathf.Abs(Bombs.SaveChanceForTest() - 0.5f) < 0.001f,
                string.Format("the throw's own roll uses {0:0.#}% (expected 50%)", Bombs.SaveChanceForTest() * 100f));

            // A single 5% row is described to confirm it links the thrown-ammo wiki term and that
            // the term covers thrown meads too.
            string rowText = StatText.DescribeMod(ThrownSave(0.05f));
            Wiki.Term term = Wiki.Find("thrown-ammo");
            Check(rowText.Contains("chance not to consume") && rowText.Contains("<link=\"thrown-ammo\">") && rowText.Contains("when throwing")
                    && !rowText.Contains("with thrown ammunition") && term != null && term.Text.Contains("thrown meads"),
                "row text: «" + rowText + "», term «" + term?.Title + "»: «" + term?.Text + "» (expected the ammunition hover, no repeated chip tail)");

            ItemDrop.ItemData bomb = GiveRaw(p, "BombOoze");
            // Without the bomb prefab the whole throwing section is skipped and logged as one
            // failure.
            if (bomb == null)
            {
                Check(false, "no BombOoze in this game");
            }
            else
            {
                // The bonus is read once with the rows and once after they are cleared, so only
                // the rows' share remains; for example 1.11 against 1.00 leaves the expected 0.11.
                WeaponProfile profile = WeaponAffixes.For(bomb, true, false, null);
                float speedWithRows = WeaponAffixes.SpeedBonus(profile, stats);
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);

                float speedWithoutRows = WeaponAffixes.SpeedBonus(profile, Progress.Current.Stats);
                Check(profile.Kind == WeaponKind.Bombs && Mathf.Abs(speedWithRows - speedWithoutRows - 0.11f) < 0.001f,
                    string.Format("bomb throw speed: kind {0}, attack speed for the throw +{1:0.#}% (expected Bombs, +11%)",
                        profile.Kind, (speedWithRows - speedWithoutRows) * 100f));

                // Reset first so that a run whose callback never fires leaves zeros and fails the
                // check.
                nThrown = 0;
                used = 0f;
                Rows(BombDraftRows());
                yield return W(0.3f);
                yield return ThrowBombs(p, 30, (n, u) => { nThrown = n; used = u; });

                // Read right after this run, before later runs, for the summary line at the end.
                float fastestWithRows = lastFastest;
                // 30 throws at 50% should spend about 15; the 25% to 75% window allows for random
                // rolls, and at least 20 throws must have happened.
                Check(nThrown >= 20 && used > 0.25f && used < 0.75f,
                    string.Format("50% set: {0} bombs thrown, {1:0}% of them spent (expected about 50%)", nThrown, used * 100f));

                Rows(new Mod[] { ThrownSave(1f) });
                yield return W(0.3f);
                yield return ThrowBombs(p, 8, (n, u) => { nThrown = n; used = u; });

                // At a forced 100% not one bomb may be spent, so the fraction is compared exactly
                // with zero.
                Check(nThrown >= 5 && used == 0f,
                    string.Format("forced to 100%: {0} bombs thrown, {1:0}% spent (expected 0%)", nThrown, used * 100f));

                Clear(p);
                MeadJarl.Reset();
                // The mead part combines the forced save with a flat BottleInHand row, after
                // MeadJarl's state has been reset.
                Rows(new Mod[] { ThrownSave(1f), new Mod(Stat.BottleInHand, 1f, false) { Form = Form.Flat } });
                yield return W(0.3f);

                ItemDrop.ItemData mead = null;
                // Up to three minor health meads are given, keeping the last one that was not
                // null; the stack actually found in the inventory by prefab is preferred.
                for (int i = 0; i < 3; i++)
                    mead = GiveRaw(p, "MeadHealthMinor") ?? mead;
                mead = p.GetInventory().GetAllItems().FirstOrDefault(x => MeadJarl.PrefabOf(x) == "MeadHealthMinor") ?? mead;

                // Counts are taken before the throw so the check compares differences, not totals.
                int meadsBefore = CountMeads(p);
                int thrownBefore = MeadJarl.Thrown;
                int keptBefore = ThrownAmmo.Kept;
                bool taken = mead != null && MeadJarl.Take(p, mead);
                yield return W(0.4f);

                // The aim point is set 7 units in front of the player, and stamina is topped up
                // before swinging.
                MeadJarl.AimAt = p.transform.position + p.transform.forward * 7f;
                p.AddStamina(999f);
                bool swung = false;
                float t = 0f;
                // Three waits follow in order, each capped: up to 2 s for the swing to start,
                // which records swung; 2 s for the throw animation; and 4 s for the flying meads
                // to land.
                while (t < 2f && !(swung = MeadJarl.Swing(p)))
                {
                    yield return null;
                    t += Time.deltaTime;
                }
                t = 0f;
                while (t < 2f && MeadJarl.Throwing)
                {
                    yield return null;
                    t += Time.deltaTime;
                }
                t = 0f;
                while (t < 4f && MeadJarl.Flying > 0)
                {
                    yield return null;
                    t += Time.deltaTime;
                }
                // Clearing the aim point leaves the mead throw unaimed after the test.
                MeadJarl.AimAt = null;

                // A kept mead means one more throw and one more ThrownAmmo.Kept, while the mead
                // count stays where it was.
                Check(taken && swung && MeadJarl.Thrown - thrownBefore == 1 && CountMeads(p) == meadsBefore && ThrownAmmo.Kept - keptBefore == 1,
                    string.Format("forced to 100%: mead taken {0}, swung {1}, thrown {2}, meads {3} -> {4}, saved {5} (expected True, True, 1, unchanged, 1)",
                        taken, swung, MeadJarl.Thrown - thrownBefore, meadsBefore, CountMeads(p), ThrownAmmo.Kept - keptBefore));

                MeadJarl.Reset();
                Rows(Array.Empty<Mod>());
                yield return W(0.3f);
                // With no rows every bomb must be spent, so the fraction has to be above 99%.
                yield return ThrowBombs(p, 6, (n, u) => { nThrown = n; used = u; });

                float fastestWithoutRows = lastFastest;
                Check(nThrown >= 4 && used > 0.99f,
                    string.Format("no rows: {0} bombs thrown, {1:0}% spent (expected 100%)", nThrown, used * 100f));
                // Only printed: the two animator speeds are not checked.
                Line(string.Format("  animator speed during the throw: {0:0.###} without the rows, {1:0.###} with them (+11% expected on the attack part)",
                    fastestWithoutRows, fastestWithRows));
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  bombs1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator BossJewels1020(Player p)
        {
            ErrStart();
            int bad = 0;

            void Check(bool ok, string what)
            {
                if (ok)
                    return;
                bad++;
                Line("  FAIL: " + what);
            }

            LootCatalog.Ensure();
            // Four tables use LumAbsFloor as the expected chance; the others are fixed at 4% or
            // 10%.
            var expected = new Dictionary<string, float>
            {
                { "moder-jewel", 0.04f },
                { "queen-jewel", 0.04f },
                { "fader-jewel", 0.04f },
                { "eikthyr-jewel", LumAbsFloor },
                { "elder-jewel", LumAbsFloor },
                { "bonemass-jewel", LumAbsFloor },
                { "rungard-heart", LumAbsFloor },
                { "morgrim-heart", LumAbsFloor },
                { "yagluth-jewel", 0.1f },
                { "mist-mother-jewel", 0.1f },
            };
            foreach (KeyValuePair<string, float> kv in expected)
            {
                LootCatalog.TableDef table = LootCatalog.Tables.Find(x => x.Id == kv.Key);
                // Chances must match within 0.05 percentage points, and every listed table must
                // count as a unique table.
                Check(table != null && Mathf.Abs(table.Chance - kv.Value) < 0.0005f && LootDrops.UniqueTable(table),
                    string.Format("table {0}: chance {1:0.#}% (expected {2:0}%), a unique table {3}",
                        kv.Key, table != null ? table.Chance * 100f : -1f, kv.Value * 100f, table != null && LootDrops.UniqueTable(table)));
            }

            ZoneSystem zones = ZoneSystem.instance;
            LootCatalog.TableDef eikthyr = LootCatalog.Tables.Find(x => x.Id == "eikthyr-jewel");
            // The first-drop state is a world global key named pt_loot_first_ plus the table id;
            // its old state is kept so it can be put back at the end.
            string firstKey = "pt_loot_first_eikthyr-jewel";
            bool hadFirstKey = zones.GetGlobalKey(firstKey);
            zones.RemoveGlobalKey(firstKey);
            // One frame passes after each key change before the boost is read.
            yield return null;

            float boostBefore = LootDrops.FirstUniqueBoost(eikthyr, null);
            zones.SetGlobalKey(firstKey);
            yield return null;

            float boostAfter = LootDrops.FirstUniqueBoost(eikthyr, null);
            // Before the first drop the boost should be x3; once the key exists it should be x1.
            Check(Mathf.Abs(boostBefore - 3f) < 0.001f && Mathf.Abs(boostAfter - 1f) < 0.001f,
                string.Format("first-unique boost on eikthyr-jewel: before its first drop x{0:0.##}, after x{1:0.##} (expected x3, x1)", boostBefore, boostAfter));

            // For the first table without unique items, the key is removed so that a missing boost
            // cannot be explained by an earlier drop; its key is restored only if it was set
            // before.
            LootCatalog.TableDef ordinary = LootCatalog.Tables.Find(x => !LootDrops.UniqueTable(x));
            if (ordinary != null)
            {
                bool hadOrdinaryKey = zones.GetGlobalKey("pt_loot_first_" + ordinary.Id);
                zones.RemoveGlobalKey("pt_loot_first_" + ordinary.Id);
                yield return null;
                Check(LootDrops.FirstUniqueBoost(ordinary, null) == 1f,
                    string.Format("a table of ordinary items ({0}) gets no first-drop boost: x{1:0.##}", ordinary.Id, LootDrops.FirstUniqueBoost(ordinary, null)));
                if (hadOrdinaryKey)
                    zones.SetGlobalKey("pt_loot_first_" + ordinary.Id);
            }
            else
            {
                Line("  no table of ordinary items in this catalogue - skipped");
            }

            // elder-jewel should get x1 even with its first-drop key removed.
            LootCatalog.TableDef elder = LootCatalog.Tables.Find(x => x.Id == "elder-jewel");
            if (elder != null)
            {
                bool hadElderKey = zones.GetGlobalKey("pt_loot_first_" + elder.Id);
                zones.RemoveGlobalKey("pt_loot_first_" + elder.Id);
                yield return null;
                Check(LootDrops.FirstUniqueBoost(elder, null) == 1f,
                    string.Format("elder-jewel never had x3 and gets none: x{0:0.##}", LootDrops.FirstUniqueBoost(elder, null)));
                if (hadElderKey)
                    zones.SetGlobalKey("pt_loot_first_" + elder.Id);
            }

            // The slider goes to 0 so that only the boss jewel's own chance can produce drops; if
            // the entry is null the test runs at the current rate and restores nothing.
            ConfigEntry<float> dropRate = LootSystem.DropRateEntry;
            float oldDropRate = dropRate != null ? dropRate.Value : 1f;
            if (dropRate != null)
                dropRate.Value = 0f;
            zones.RemoveGlobalKey(firstKey);
            yield return null;

            int drops = 0;
            int firstKill = -1;
            // A fixed seed makes the 400 rolls repeat the same way each run.
            System.Random rng = new System.Random(1020);
            for (int i = 0; i < 400; i++)
            {
                // Every roll gets its own EventId so the 400 kills count as separate events.
                List<LootDrops.Reward> rewards = LootDrops.Roll(new LootDrops.Context
                {
                    Source = "boss",
                    EventId = "bossjewels-" + i,
                    Creature = "Eikthyr",
                    Biome = "Meadows",
                    Boss = true,
                    Level = 0,
                    Pos = p.transform.position
                }, rng);
                // Drops are counted by prefab name, and the first kill that drops the jewel is
                // recorded.
                int n = rewards.Count(r => r.Prefab != null && r.Prefab.name == "PT_Jewel_TrailOfTheFirstAntler");
                if (n > 0 && firstKill < 0)
                    firstKill = i;
                drops += n;
            }
            // Rolling the first jewel should have set the world key that ends the x3 boost.
            bool keySet = zones.GetGlobalKey(firstKey);
            if (dropRate != null)
                dropRate.Value = oldDropRate;
            // The kill is shown counting from 1, so 0 means the jewel never dropped.
            Check(drops > 0 && keySet,
                string.Format("drop-rate slider at 0: Eikthyr's jewel dropped {0} time(s) in 400 kills, first on kill {1}, world key set {2} (expected > 0 and set; ~7% each after the first)",
                    drops, firstKill + 1, keySet));

            // The key is put back to the state it had before the test.
            if (!hadFirstKey)
                zones.RemoveGlobalKey(firstKey);
            else
                zones.SetGlobalKey(firstKey);

            Line("  bossjewels1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
