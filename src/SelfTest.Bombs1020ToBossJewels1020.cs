/*
 * Runs three coroutine self-test steps against a player. Each step brackets its checks between
 * ErrStart and ErrStop, prints one ok or FAIL line per check through Line, and ends with a
 * summary. The bombs step sets stat rows with Rows and waits with W before reading refund chances,
 * throw speed and row text, then throws real bombs and a mead to count what was spent. The
 * borrowed-types step gives a fire staff eight equal damage types and checks what each support gem
 * adds. The boss-jewel step checks table chances, the first-drop boost kept in world global keys,
 * and drops with the drop-rate slider at zero, putting keys and slider back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures are counted in bad through the local A. God mode keeps the player up through
        /// repeated throws, and both exits end with Clear and an empty Rows so no rows leak into
        /// later steps.
        /// </summary>
        private static IEnumerator Bombs1020Step(Player p)
        {
            var bad = 0;
            ErrStart();
            Clear(p);
            Rows();
            p.SetGodMode(true);
            // The wait after each Rows call lets the changed rows reach the stats before anything
            // reads them.
            yield return W(ArenaBumpsMax);

            // Test A - both sides of "the chance not to consume is counted from the attack with bombs, not separately".
            var st = Progress.Current.Stats;
            Rows(BombDraftRows());
            yield return W(0.4f);
            // Three readings of one stat: the bomb-throw scope, the bomb subject as crafting sees
            // it, which must stay 0, and the thrower with Subject.None, which is what a mead throw
            // reads.
            var bombs = st.Get(Stat.RefundChance, ThrownAmmo.Scope(Subject.Bombs)); // the value a bomb throw reads
            var fromCrafting = st.Get(Stat.RefundChance, Subjects.Of(Subject.Bombs));
            var fromThrower = ThrownAmmo.Chance(Subject.None); // the value a mead throw reads
            A(Mathf.Abs(bombs - 0.5f) < 0.001f && fromCrafting < 0.001f && Mathf.Abs(fromThrower - 0.5f) < 0.001f,
              "chance not to consume: a bomb throw reads " + (bombs * 100f).ToString("0.#") + "%, a mead throw " + (fromThrower * 100f).ToString("0.#") + "%, crafting a bomb " + (fromCrafting * 100f).ToString("0.#") + "% (expected 50%, 50%, 0%)");
            // The roll inside the throw must agree with the stat reading above, 0.5 under the
            // draft rows.
            A(Mathf.Abs(Bombs.SaveChanceForTest() - 0.5f) < 0.001f, "the throw's own roll uses " + (Bombs.SaveChanceForTest() * 100f).ToString("0.#") + "% (expected 50%)");

            // The row text names thrown ammunition and carries the chip.
            var desc = StatText.DescribeMod(ThrownSave(0.05f));
            // The term is looked up separately because the row text only links it by its id.
            var term = Wiki.Find("thrown-ammo");
            // term?.Title and term?.Text keep the message buildable when the term is missing; the
            // check itself already fails on null.
            A(desc.Contains("chance not to consume") && desc.Contains("<link=\"thrown-ammo\">") && desc.Contains("when throwing") && !desc.Contains("with thrown ammunition") && term != null && term.Text.Contains("thrown meads"),
              "row text: «" + desc + "», term «" + term?.Title + "»: «" + term?.Text + "» (expected the ammunition hover, no repeated chip tail)");

            // Test B - bombs themselves thrown with the new row.
            var ooze = GiveRaw(p, "BombOoze");
            // Without the item the failure is recorded and every throw test below is skipped.
            if (ooze == null) A(false, "no BombOoze in this game");
            else
            {
                var prof = WeaponAffixes.For(ooze, true, false, null);
                // speedNew is taken while the draft rows are still set and speedOld after Rows()
                // clears them, so their difference is what the rows add, expected 0.11.
                var speedNew = WeaponAffixes.SpeedBonus(prof, st);
                Rows();
                yield return W(ArenaBumpsMax);
                var speedOld = WeaponAffixes.SpeedBonus(prof, Progress.Current.Stats);
                A(prof.Kind == WeaponKind.Bombs && Mathf.Abs(speedNew - speedOld - 0.11f) < 0.001f, "bomb throw speed: kind " + prof.Kind + ", attack speed for the throw +" + ((speedNew - speedOld) * 100f).ToString("0.#") + "% (expected Bombs, +11%)");

                var nThrown = 0;
                var used = 0f;
                Rows(BombDraftRows());
                yield return W(ArenaBumpsMax);
                // BombThrows hands back the count thrown and the fraction spent through the
                // callback. lastFastest is copied right after, because the later throw runs
                // overwrite it.
                yield return BombThrows(p, 30, (n, u) => { nThrown = n; used = u; });
                var fastWith = lastFastest;
                // With only 30 throws at 50%, any spent share between 25% and 75% passes, and at
                // least 20 throws must actually happen.
                A(nThrown >= 20 && used > 0.25f && used < 0.75f, "50% set: " + nThrown + " bombs thrown, " + (used * 100f).ToString("0") + "% of them spent (expected about 50%)");

                Rows(ThrownSave(1f));
                yield return W(ArenaBumpsMax);
                yield return BombThrows(p, 8, (n, u) => { nThrown = n; used = u; });
                // At 100% the check is exact, so a single spent bomb fails it.
                A(nThrown >= 5 && used == 0f, "forced to 100%: " + nThrown + " bombs thrown, " + (used * 100f).ToString("0") + "% spent (expected 0%)");

                Clear(p);
                // MeadJarl is reset before and after the mead part so its counters and state start
                // from zero and do not leak into the later throws.
                MeadJarl.Reset();
                Rows(ThrownSave(1f), new Mod(Stat.BottleInHand, 1f, false) { Form = Form.Flat });
                yield return W(ArenaBumpsMax);
                ItemDrop.ItemData mead = null;
                // Tries three gives and keeps the last item that arrived. The next line prefers a
                // stack already in the inventory with that prefab.
                for (var i = 0; i < 3; i++) mead = GiveRaw(p, "MeadHealthMinor") ?? mead;
                mead = p.GetInventory().GetAllItems().FirstOrDefault(x => MeadJarl.PrefabOf(x) == "MeadHealthMinor") ?? mead;
                var meadsBefore = Meads();
                var thrownBefore = MeadJarl.Thrown;
                var keptBefore = ThrownAmmo.Kept;
                // Take is not attempted when no mead was found, so taken is false.
                var taken = mead != null && MeadJarl.Take(p, mead);
                yield return W(0.4f);
                // The aim point is 7 units in front of the player. It is cleared after the throw.
                MeadJarl.AimAt = p.transform.position + p.transform.forward * 7f;
                p.AddStamina(999f);
                var swung = false;
                var t = 0f;
                // Three bounded waits: up to 2 s retrying Swing each frame until it succeeds, up
                // to 2 s while the throw runs, and up to 4 s while projectiles fly. A timeout
                // falls through to the check rather than hanging.
                while (t < 2f && !(swung = MeadJarl.Swing(p))) { yield return null; t += Time.deltaTime; }
                t = 0f;
                while (t < 2f && MeadJarl.Throwing) { yield return null; t += Time.deltaTime; }
                t = 0f;
                while (t < 4f && MeadJarl.Flying > 0) { yield return null; t += Time.deltaTime; }
                MeadJarl.AimAt = null;
                // Exactly one mead must be thrown and exactly one save counted, while the stack
                // stays unchanged.
                A(taken && swung && MeadJarl.Thrown - thrownBefore == 1 && Meads() == meadsBefore && ThrownAmmo.Kept - keptBefore == 1,
                  "forced to 100%: mead taken " + taken + ", swung " + swung + ", thrown " + (MeadJarl.Thrown - thrownBefore) + ", meads " + meadsBefore + " -> " + Meads() + ", saved " + (ThrownAmmo.Kept - keptBefore) + " (expected True, True, 1, unchanged, 1)");
                MeadJarl.Reset();

                Rows();
                yield return W(ArenaBumpsMax);
                yield return BombThrows(p, 6, (n, u) => { nThrown = n; used = u; });
                var fastWithout = lastFastest;
                // With no rows every bomb must be spent. The 0.99 bound allows for float rounding
                // of the fraction.
                A(nThrown >= 4 && used > 0.99f, "no rows: " + nThrown + " bombs thrown, " + (used * 100f).ToString("0") + "% spent (expected 100%)");
                // The animator speeds are only printed, not checked.
                Line("  animator speed during the throw: " + fastWithout.ToString("0.###") + " without the rows, " + fastWith.ToString("0.###") + " with them (+11% expected on the attack part)");
            }
            Clear(p);
            Rows();
            Line("  bombs1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void A(bool ok, string line) { if (ok) Line("    ok  " + line); else { bad++; Line("    FAIL " + line); } }
            // Sums stack sizes over every inventory slot holding that prefab, so split stacks
            // count together.
            int Meads() => p.GetInventory().GetAllItems().Where(x => MeadJarl.PrefabOf(x) == "MeadHealthMinor").Sum(x => x.m_stack);
        }

        /// <summary>
        /// Failures go to the shared acBad through Ac. The gem board is saved before the test, and
        /// the finally block restores it, or a fresh board when none was saved, even after the
        /// yield break.
        /// </summary>
        private static IEnumerator Borrowed1206Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            // The flat 300 max eitr row is set before entering the arena.
            Rows(new Mod(Stat.MaxEitrFlat, 300f, false)); p.SetGodMode(true);
            yield return ToArena(p);
            var saved = Gems.GemPlayer.Raw;
            try
            {
                var staff = Give(p, "StaffFireball");
                if (staff == null) { Ac(false, "no staff"); Line("  borrowed1206: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
                // 20 in every one of the eight types.
                var d = staff.m_shared.m_damages;
                d.m_blunt = 20f; d.m_slash = 20f; d.m_pierce = 20f; d.m_fire = 20f;
                d.m_frost = 20f; d.m_lightning = 20f; d.m_poison = 20f; d.m_spirit = 20f;
                // The edited d is assigned back to m_shared.m_damages so the staff carries the
                // eight values.
                staff.m_shared.m_damages = d;
                yield return Wield(p, staff, 4f);
                var w = staff.GetDamage();
                var own = GbAt(0, 0); var shared = GbAt(1, 0);
                // Tot with a null gem is the baseline. Although the staff holds 20 of every type,
                // Fireball alone must show fire and no spirit or poison.
                var own0 = Tot(null, p, staff, own, shared);
                Ac(own0.m_fire > 0f && own0.m_spirit <= 0f && own0.m_poison <= 0f,
                  "Fireball alone: its own fire " + own0.m_fire.ToString("0.#") + ", no spirit (" + own0.m_spirit.ToString("0.#") + "), no poison (" + own0.m_poison.ToString("0.#") + ")");

                foreach (var (gemId, type, sub) in Gems.BorrowedTypes.All)
                {
                    var gdef = Gems.GemCatalog.Find(gemId);
                    // Each borrowed-type gem must be a level-60 support that accepts spells, with
                    // a localized name that is not the "?" fallback.
                    Ac(gdef != null && gdef.Role == Gems.Role.Support && (gdef.Accepts & Gems.Tag.Spell) != 0
                      && gdef.Level == 60 && Gems.GemCatalog.Name(gdef) == L.Id("gem." + gemId + ".name", "?") && Gems.GemCatalog.Name(gdef) != "?",
                      gemId + ": a support of spells, cut from level " + gdef?.Level + ", its name «" + Gems.GemCatalog.Name(gdef) + "»");
                    if (gdef != null)
                    {
                        // share defaults to 1 when the gem defines none.
                        var share = Gems.GemCatalog.Value(gdef, "share", 1);
                        var with = Tot(gemId, p, staff, own, shared);
                        var before = Part(own0, type);
                        var after = Part(with, type);
                        var ownType = type == HitData.DamageType.Fire;
                        // Fire is Fireball's own type, so the gem must leave it unchanged. Any
                        // other type must go from 0 to the weapon's part times share: with
                        // GetDamage giving 20 frost and share 0.3, want is 6, within 0.05.
                        var want = ownType ? before : Part(w, type) * share;
                        Ac(Mathf.Abs(after - want) < 0.05f && (ownType || before <= 0f && after > 0f),
                          Gems.GemCatalog.Name(gdef) + " beside Fireball: " + type + " " + before.ToString("0.#") + " -> " + after.ToString("0.#") + " (want " + want.ToString("0.#") + (ownType ? ", its own type not twice" : "") + ", share " + share.ToString("P0") + " of the weapon's " + Part(w, type).ToString("0.#") + ")");
                        // At rank 1 the projection must be a single DamagePct row whose Overs
                        // include both the gem's subject and Spell.
                        var proj = Gems.GemAuras.Projection(new Gems.GemInstance { Def = gdef, Iid = "t", Rank = 1 }, 1f);
                        Ac(proj.Length == 1 && proj[0].Key == Stat.DamagePct && proj[0].Overs != null && Array.IndexOf(proj[0].Overs, sub) >= 0 && Array.IndexOf(proj[0].Overs, Subject.Spell) >= 0,
                          Gems.GemCatalog.Name(gdef) + " in the Circle of Gifts: " + proj.Length + " row(s), " + (proj.Length != 0 ? proj[0].Key + " over " + string.Join(",", proj[0].Overs ?? new Subject[0]) : "-"));
                    }
                }
            }
            finally { Rows(); if (saved != null) Gems.GemPlayer.TestSet(Gems.BoardState.Parse(saved)); else Gems.GemPlayer.TestSet(Gems.BoardState.Fresh()); Gems.GemPlayer.Invalidate(); Gems.GemRuntime.SchemeChanged(); Clear(p); }
            Line("  borrowed1206: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());

            // Maps a damage type to its field. Types not listed give 0.
            float Part(HitData.DamageTypes dt, HitData.DamageType kind)
            {
                switch (kind)
                {
                    case HitData.DamageType.Blunt: return dt.m_blunt;
                    case HitData.DamageType.Slash: return dt.m_slash;
                    case HitData.DamageType.Pierce: return dt.m_pierce;
                    case HitData.DamageType.Chop: return dt.m_chop;
                    case HitData.DamageType.Pickaxe: return dt.m_pickaxe;
                    case HitData.DamageType.Fire: return dt.m_fire;
                    case HitData.DamageType.Frost: return dt.m_frost;
                    case HitData.DamageType.Lightning: return dt.m_lightning;
                    case HitData.DamageType.Poison: return dt.m_poison;
                    case HitData.DamageType.Spirit: return dt.m_spirit;
                    default: return 0f;
                }
            }
        }

        /// <summary>
        /// Failures are counted in bad through the local Ee. Global keys named pt_loot_first_ plus
        /// a table id record a table's first drop.
        /// </summary>
        private static IEnumerator BossJewels1020Step(Player p)
        {
            ErrStart();
            var bad = 0;
            LootCatalog.Ensure();
            // The expected chance for each table. Five of them share LumAbsFloor, and every table
            // must also count as a unique table. Tolerance is 0.0005.
            foreach (var kv in new Dictionary<string, float> { { "moder-jewel", 0.04f }, { "queen-jewel", 0.04f }, { "fader-jewel", 0.04f },
                { "eikthyr-jewel", LumAbsFloor }, { "elder-jewel", LumAbsFloor }, { "bonemass-jewel", LumAbsFloor }, { "rungard-heart", LumAbsFloor }, { "morgrim-heart", LumAbsFloor },
                { "yagluth-jewel", 0.1f }, { "mist-mother-jewel", 0.1f } })
            {
                var t = LootCatalog.Tables.Find(x => x.Id == kv.Key);
                Ee(t != null && Mathf.Abs(t.Chance - kv.Value) < 0.0005f && LootDrops.UniqueTable(t),
                    "table " + kv.Key + ": chance " + (t != null ? t.Chance * 100f : -1f).ToString("0.#") + "% (expected " + (kv.Value * 100f).ToString("0") + "%), a unique table " + (t != null && LootDrops.UniqueTable(t)));
            }

            var z = ZoneSystem.instance;
            var eik = LootCatalog.Tables.Find(x => x.Id == "eikthyr-jewel");
            const string key = "pt_loot_first_eikthyr-jewel";
            // wasSet is remembered so the key can be put back at the end.
            var wasSet = z.GetGlobalKey(key);
            z.RemoveGlobalKey(key);
            // One frame passes after each key change before the boost is read.
            yield return null;
            var before = LootDrops.FirstUniqueBoost(eik, null);
            z.SetGlobalKey(key);
            yield return null;
            var after = LootDrops.FirstUniqueBoost(eik, null);
            // Before the first drop the boost must be 3; once the key exists it must be 1.
            Ee(Mathf.Abs(before - 3f) < 0.001f && Mathf.Abs(after - 1f) < 0.001f,
                "first-unique boost on eikthyr-jewel: before its first drop x" + before.ToString("0.##") + ", after x" + after.ToString("0.##")
                + " (expected x3, x1)");

            // A table of ordinary items must get boost 1 even with its key removed.
            var other = LootCatalog.Tables.Find(x => !LootDrops.UniqueTable(x));
            if (other != null) { z.RemoveGlobalKey("pt_loot_first_" + other.Id); yield return null; Ee(LootDrops.FirstUniqueBoost(other, null) == 1f, "a table of ordinary items (" + other.Id + ") gets no first-drop boost: x" + LootDrops.FirstUniqueBoost(other, null).ToString("0.##")); }
            else Line("  no table of ordinary items in this catalogue - skipped");

            var elder = LootCatalog.Tables.Find(x => x.Id == "elder-jewel");
            // elder-jewel must stay at 1 without its key. The key is restored only when it was set
            // before.
            if (elder != null) { var had = z.GetGlobalKey("pt_loot_first_" + elder.Id); z.RemoveGlobalKey("pt_loot_first_" + elder.Id); yield return null; Ee(LootDrops.FirstUniqueBoost(elder, null) == 1f, "elder-jewel never had x3 and gets none: x" + LootDrops.FirstUniqueBoost(elder, null).ToString("0.##")); if (had) z.SetGlobalKey("pt_loot_first_" + elder.Id); }

            var dropRate = LootSystem.DropRateEntry;
            // When the slider entry exists it is set to 0 and restored after the rolls; the
            // default of 1 is just a placeholder.
            var prevRate = dropRate != null ? dropRate.Value : 1f;
            if (dropRate != null) dropRate.Value = 0f;
            z.RemoveGlobalKey(key);
            yield return null;
            var drops0 = 0;
            var firstKill = -1;
            // The fixed seed makes the 400 rolls repeat the same way on every run.
            var rng0 = new System.Random(1020);
            for (var i = 0; i < 400; i++)
            {
                // Each roll gets its own EventId, and the first-drop key was removed just before,
                // so the first jewel drop should set it.
                var rewards = LootDrops.Roll(new LootDrops.Context { Source = "boss", EventId = "bossjewels-" + i, Creature = "Eikthyr", Biome = "Meadows", Boss = true, Level = 0, Pos = p.transform.position }, rng0);
                var n = rewards.Count(r => r.Prefab != null && r.Prefab.name == "PT_Jewel_TrailOfTheFirstAntler");
                // firstKill is zero-based and is reported as firstKill + 1.
                if (n > 0 && firstKill < 0) firstKill = i;
                drops0 += n;
            }
            var keyAfter = z.GetGlobalKey(key);
            if (dropRate != null) dropRate.Value = prevRate;
            // The slider at 0 must still let Eikthyr's jewel drop, and a drop must set the world
            // key.
            Ee(drops0 > 0 && keyAfter, "drop-rate slider at 0: Eikthyr's jewel dropped " + drops0 + " time(s) in 400 kills, first on kill " + (firstKill + 1) + ", world key set " + keyAfter + " (expected > 0 and set; ~7% each after the first)");
            if (!wasSet) z.RemoveGlobalKey(key); else z.SetGlobalKey(key);
            Line("  bossjewels1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void Ee(bool ok, string line) { if (ok) Line("    ok  " + line); else { bad++; Line("    FAIL " + line); } }
        }
    }
}
