/*
 * Runs a coroutine self-test of combat rules: it sets passive modifiers through Rows, waits with W
 * so the changes settle, re-reads Progress.Current.Stats and compares measured values against
 * expected numbers. Checks run in a fixed order: block affix on shield charge power, shield
 * throwing and extra projectiles, sceptre smites with extra strikes, one- and two-handed damage,
 * air recoil, FrozenKing_p2 health and bow draw time. Each check hands fpa a condition, a message
 * and the shared bad counter, and ErrStart/ErrStop bracket the whole run for the final report.
 */
using System; using System.IO; using System.Collections; using System.Collections.Generic; using System.Reflection; using HarmonyLib; using UnityEngine;
using PassiveTree; using PassiveTree.Loot;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ---- t1431: focused strikes; sceptre smites read as strikes ----
        // ---- t1404: FrozenKing_p2 keeps its vanilla health bar ----
        // ---- t1408: one-handed +30% damage (two-handed remains at +50%) ----
        // ---- t1400: ShieldThrow -> throwing group; ExtraProjectiles -> extra projectiles ----
        // ---- t1390: air recoil up, once per jump, downward is unlimited ----
        public static IEnumerator Run(Player p)
        {
            // ErrStart is paired with ErrStop at the end, whose result is printed on the last
            // report line.
            ErrStart();
            int bad = 0;
            // Clearing the player and calling Rows with no mods gives a baseline before any check;
            // the same pair closes the run.
            Clear(p);
            Rows();
            yield return W(0.3f);
            // t1432: +46% block -> the charge bar multiplies too.
            var s = Progress.Current.Stats;
            // If Give returns null, both the block check and the shield-throw check are skipped.
            var shield = Give(p, "ShieldBoneTower");
            if (shield != null) p.EquipItem(shield);
            yield return W(0.3f);
            if (shield != null)
            {
                // Baseline charge power, read before the affix is written, so the ratio isolates
                // the +46% local block.
                var bCharge = ShieldOps.Power(s, shield);
                var geBlock = new GearEnvelope { Guid = "c1020", ItemLevel = 60 };
                geBlock.Affixes.Add(new GearEnvelope.Affix
                {
                    Def = "shield.local-block", Tier = "T4",
                    Place = LootCatalog.Place.Prefix, Target = LootCatalog.Target.Local,
                    Mods = { new GearEnvelope.RawMod { Stat = 121, Form = 2, Value = 0.46f, Rolled = 46f, Overs = new[] { 138 } } }
                });
                // The envelope is written onto the shield and its affix cache invalidated before
                // the wait, so the next Power call reads the new affix.
                geBlock.Write(shield);
                ItemAffixes.Invalidate(shield);
                yield return W(0.3f);
                var tCharge = ShieldOps.Power(s, shield);
                var tip = Preview.Block(shield, shield.m_quality, s);
                // Example: baseline 50 should become 73 (50 x 1.46), and the tooltip rule from
                // Preview.Block must agree with charge power within 0.05; Max(0.01) keeps a zero
                // baseline from dividing by zero.
                fpa(Mathf.Abs(tCharge / Mathf.Max(0.01f, bCharge) - 1.46f) < LumClipMax && Mathf.Abs(tCharge - tip) < 0.05f,
                    $"t1432 bone tower shield, +46% item block power: charge power {bCharge:0.#} -> {tCharge:0.#} (x{tCharge / Mathf.Max(0.01f, bCharge):0.00}, expected x1.46), tooltip rule {tip:0.#}", ref bad);
            }
            Rows(new Mod(Stat.ShieldThrow, 1f) { Form = Form.Flat }, new Mod(Stat.ExtraProjectiles, 1f) { Form = Form.Flat, Overs = new[] { Subject.Throwing } });
            yield return W(0.4f);

            // t1400: shields -> throwing projectiles: a one-off spear routed the shield way.
            s = Progress.Current.Stats;
            // Borrows the flint spear's secondary attack; each ?. step yields null if the prefab,
            // ItemDrop or attack is missing, which sends control to the skip line.
            var proto = ObjectDB.instance.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
            if (proto != null && shield != null)
            {
                // The attack is cloned before its weapon, owner, consume flag and projectile count
                // are changed, so a shield stands in as a one-off thrown weapon.
                var atk = proto.Clone();
                atk.m_weapon = shield;
                atk.m_character = p;
                atk.m_consumeItem = true;
                atk.m_projectiles = 1;
                var aff = WeaponAffixes.For(atk);
                int extra = ProjectileMods.AdditionalShots(aff.Kind, s, atk);
                // Passes only if the shield-based attack lands in the throwing group and the
                // single ExtraProjectiles mod scoped to Throwing adds exactly one shot.
                fpa((aff.Groups & WeaponGroup.Throwing) != 0 && extra == 1,
                    $"t1400 shield throw: throwing group {(aff.Groups & WeaponGroup.Throwing) != 0}, extra projectiles {extra} (expected 1)", ref bad);
            }
            else Line("  ! t1400: no spear attack or shield");
            if (shield != null) p.UnequipItem(shield);
            Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat });
            yield return W(0.4f);

            // t1431: sceptre smites count as focused strikes now (2 extra = two more smites).
            s = Progress.Current.Stats;
            var stick = Give(p, "PT_SceptrePious");
            // -1 marks a missing sceptre, so the check fails and prints that value instead of
            // throwing.
            int extraSmite = stick != null ? Smite.AdditionalStrikes(s, stick) : -1;
            fpa(extraSmite == 2, $"t1431 sceptre: additional strikes read as smites {extraSmite} (expected 2)", ref bad);
            if (stick != null)
            {
                var made = new List<Character>();
                // The troll spawns 6 m ahead facing the player, and its AI is switched off below
                // so it stays inside the 2.5 m smite radius shown in the log line.
                var troll = RcSpawn("Troll", p.transform.position + p.transform.forward * 6f, -p.transform.forward);
                if (troll != null) made.Add(troll);
                yield return W(0.6f);
                if (troll != null)
                {
                    var tai = troll.GetComponent<MonsterAI>();
                    if (tai != null) tai.enabled = false;
                    var dmg = new HitData.DamageTypes { m_lightning = 20f, m_fire = 20f };
                    // Rows() drops the ExtraStrikes mod so the first loop measures a single smite.
                    Rows();
                    yield return W(0.3f);
                    float bMax = troll.GetMaxHealth();
                    var tpos = troll.transform.position;
                    var floor = Floor.Under(tpos, 6f, 6f);
                    Line($"  t1431 troll at {tpos}, dead {troll.IsDead()}, floor under it {floor} ({(floor - tpos).magnitude:0.00} m from its feet; the smite radius is {2.5f} m)");
                    float lost = 0f, lost3 = 0f;
                    // Each of three rounds strips status effects, refills health, casts, waits 6 s
                    // for the damage to land and adds a third of the loss; losses of 30, 36 and 33
                    // average to 33.
                    for (int i = 0; i < 3; i++)
                    {
                        troll.GetSEMan().RemoveAllStatusEffects(false);
                        troll.SetHealth(troll.GetMaxHealth());
                        float bHp = troll.GetHealth();
                        Smite.Cast(p, stick, dmg, new List<Character> { troll });
                        yield return W(6.0f);
                        lost += (bHp - troll.GetHealth()) / 3f;
                    }
                    // The second loop repeats the same casts with +2 strikes and StrikeFocusFire,
                    // so every extra smite lands on the one troll.
                    Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat }, new Mod(Stat.StrikeFocusFire, 1f));
                    yield return W(0.4f);
                    for (int i = 0; i < 3; i++)
                    {
                        troll.GetSEMan().RemoveAllStatusEffects(false);
                        troll.SetHealth(troll.GetMaxHealth());
                        float bHp = troll.GetHealth();
                        Smite.Cast(p, stick, dmg, new List<Character> { troll });
                        yield return W(6.0f);
                        lost3 += (bHp - troll.GetHealth()) / 3f;
                    }
                    // Example: a focus-damage tunable of 0.5 gives mCoef 2.0, and the check passes
                    // for a ratio between 1.5 and 2.7, a wide band because skill rolls vary.
                    float mCoef = 1f + 2f * Tunables.Of("strike.focus-damage");
                    fpa(lost > 0f && lost3 / lost > mCoef * 0.75f && lost3 / lost < mCoef * 1.35f,
                        $"t1431 Focused Strikes with a sceptre: troll lost {lost:0.#} to one smite, {lost3:0.#} with +2 strikes all on it (x{(lost > 0f ? lost3 / lost : 0f):0.00}, expected about x{mCoef:0.00}; skill rolls vary)", ref bad);
                }
                // Gone removes the spawned troll, and runs even when the spawn returned null.
                Gone(made);
            }

            // t1408: two-handed +50%, one-handed +30% (all weapons included).
            Rows(new Mod(Stat.DamagePct, 0.5f) { Overs = new[] { Subject.TwoHanded } }, new Mod(Stat.DamagePct, 0.3f) { Overs = new[] { Subject.OneHanded } });
            yield return W(0.4f);
            s = Progress.Current.Stats;
            // fpb returns each item's damage bonus under the new rows; the sceptre value is only
            // printed and is left out of the condition.
            float sledge = fpb("SledgeIron", ref bad), sword = fpb("SwordIron", ref bad), bow2h = fpb("BowFineWood", ref bad), crossbow = fpb("CrossbowArbalest", ref bad),
                fireStaff = fpb("StaffFireball", ref bad), sceptre = fpb("PT_SceptrePious", ref bad);
            fpa(Mathf.Abs(sledge - 0.5f) < 0.01f && Mathf.Abs(sword - 0.3f) < 0.01f && Mathf.Abs(bow2h - 0.5f) < 0.01f && Mathf.Abs(crossbow - 0.5f) < 0.01f && fireStaff == 0f,
                $"t1408 two-handed +50% / one-handed +30%: sledge {sledge * 100:0}%, sword {sword * 100:0}%, bow {bow2h * 100:0}%, crossbow {crossbow * 100:0}%, fire staff {fireStaff * 100:0}% (expected 50, 30, 50, 50, 0); sceptre {sceptre * 100:0}% (keeps its grip)", ref bad);

            // t1390: air recoil up, once per jump.
            float r1 = MovementOps.RecoilUp(5f, 100f), r2 = MovementOps.RecoilUp(5f, 100.1f), r3 = MovementOps.RecoilUp(5f, 100f), rDown = MovementOps.RecoilUp(-5f, 100f), rNext = MovementOps.RecoilUp(5f, 130f);
            // The same second argument, or one close to it, gives 0 after the first upward recoil;
            // a negative recoil passes through unchanged; a later value such as 130 restores the
            // full 5.
            fpa(r1 == 5f && r2 == 0f && r3 == 0f && rDown == -5f && rNext == 5f,
                $"t1390 air recoil up: first {r1}, second {r2}, third {r3}, downward {rDown}, next jump {rNext} (expected 5, 0, 0, -5, 5)", ref bad);
            Rows();
            yield return W(0.3f);

            // t1404: FrozenKing_p2 keeps its vanilla max health.
            var p2prefab = ZNetScene.instance.GetPrefab("FrozenKing_p2");
            // The check is skipped with a note when the prefab is absent.
            if (p2prefab == null) Line("  t1404: no FrozenKing_p2 prefab in this game version - skipped");
            else
            {
                // The reference health comes from the prefab's Character.m_health; the spawned
                // king must match it within 1 after a 3 s wait.
                float p2ref = p2prefab.GetComponent<Character>().m_health;
                var king = RcSpawn("FrozenKing_p2", p.transform.position + p.transform.forward * 25f, -p.transform.forward);
                yield return W(3.0f);
                // -1 records a failed spawn, so the message still prints and the check fails.
                float km = king != null ? king.GetMaxHealth() : -1f;
                fpa(king != null && Mathf.Abs(km - p2ref) < 1f, $"t1404 FrozenKing_p2: max health {km:0} (vanilla {p2ref:0}), fixed-health rule {EnemyDifficulty.FixedHealth(king)}", ref bad);
                if (king != null) ZNetScene.instance.Destroy(king.gameObject);
            }

            // t1340: draw time in the weapon profile. fine bow = /1.50.
            var fineBow = Give(p, "BowFineWood");
            if (fineBow != null)
            {
                // The skill factor is captured once and reused for all three DrawTime calls, so
                // only the stats differ between readings.
                float bow0 = p.GetSkillFactor(Skills.SkillType.Bows);
                Rows();
                yield return W(0.3f);
                float d0 = ProjectileMods.DrawTime(fineBow, Progress.Current.Stats, bow0);
                Rows(new Mod(Stat.DrawSpeedPct, 0.5f) { Overs = new[] { Subject.Bows } });
                yield return W(0.4f);
                float d1 = ProjectileMods.DrawTime(fineBow, Progress.Current.Stats, bow0);
                Rows(new Mod(Stat.DrawSpeedPct, 0.5f));
                yield return W(0.4f);
                float d2 = ProjectileMods.DrawTime(fineBow, Progress.Current.Stats, bow0);
                // Both +50% rows, bow-scoped and general, must divide draw time by 1.5, e.g. 1.50
                // s down to 1.00 s; d0 > 0 guards the ratios.
                fpa(d0 > 0f && Mathf.Abs(d0 / d1 - 1.5f) < LumClipMax && Mathf.Abs(d0 / d2 - 1.5f) < LumClipMax,
                    $"t1340 fine bow draw time: {d0:0.00} s, +50% draw with bows {d1:0.00} s, +50% draw {d2:0.00} s (expected /1.5 each)", ref bad);

            }

            // The player and the modifier rows are reset so later tests start from a clean
            // baseline.
            Clear(p);
            Rows();
            Line("  combat1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
