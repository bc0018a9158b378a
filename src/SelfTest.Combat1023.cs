/*
 * Runs a sequence of in-world combat checks on one player as a coroutine. Each check writes an ok
 * or FAIL line and adds to a shared failure count, which is reported at the end between the
 * ErrStart and ErrStop calls. The checks run in order: the sceptre tooltip against a strength row,
 * the smite blow against a troll under spell and melee damage rows, a shield's block of a ram push
 * set against six ordinary blows, and a bow's extra arrows in the bag, worn and taken off. Between
 * checks the code calls Clear and an empty Rows so one check's rows and gear don't carry into the
 * next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>
    /// Checks run in the world:
    ///  - [t1554] the sceptre's tooltip damage does not change with the character's rows;
    ///  - [t1527] the sceptre's smite blow is a Spell attack, its swing a Melee one, and
    ///    +100% spell damage raises the smite against a Troll dummy while melee damage does not;
    ///  - [t1560] a shield raised shortly before a hit blocks a ram push without a parry,
    ///    while ordinary blows at the same moment are parried;
    ///  - [t1561] extra arrows from a bow count only while the bow is worn.
    /// </summary>
    public static partial class SelfTest
    {
        // One smite run on the dummy with the wielded sceptre: the smite blow's outgoing multiplier
        // (read inside a strike-and-area context) goes to mults, and the health each of 12 casts
        // takes, from a refilled pool, goes to into.
        private static IEnumerator Avg(Player p, Character dummy, HitData.DamageTypes dmg, List<float> mults, List<float> into)
        {
            HitTag prev = HitContext.Push(HitTag.Strike | HitTag.Area);
            try { mults.Add(Effects.ContextOutgoingMult(Skills.SkillType.Clubs, new HitData(), Progress.Current?.Stats, p)); }
            finally { HitContext.Pop(prev); }
            for (int i = 0; i < 12; i++)
            {
                dummy.SetHealth(1000000f);
                yield return null;
                float before = dummy.GetHealth();
                Smite.Cast(p, p.GetCurrentWeapon(), dmg, new List<Character> { dummy });
                yield return W(0.25f);
                into.Add(before - dummy.GetHealth());
            }
        }

        private static IEnumerator Combat1023Step(Player p)
        {
            ErrStart();
            int bad = 0;

            // Counts a failure in the captured bad counter and writes an aligned line; it never
            // stops the run, so later checks still execute after a failure.
            void Check(bool ok, string what)
            {
                if (!ok) { bad++; }
                Line((ok ? "  ok    " : "  FAIL  ") + what);
            }

            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // t1554: the character's rows are not the item's
            ItemDrop.ItemData sc = Give(p, "PT_SceptrePious");
            if (sc == null)
            {
                Check(false, "t1554 no sceptre");
            }
            else
            {
                p.EquipItem(sc, true);
                yield return W(0.5f);
                // Captures the tooltip text before any strength row exists; the check compares raw
                // strings, so any difference in text counts as a failure.
                string before = ItemTooltip.DamageProbe(sc);
                // A +150 flat Strength row belongs to the character; if the tooltip folded
                // character stats into the item, after would differ from before.
                Rows(new Mod(Stat.AttrStrength, 150f, false) { Form = Form.Flat });
                yield return W(0.5f);
                string after = ItemTooltip.DamageProbe(sc);
                Check(before == after, "t1554 sceptre tooltip without / with +150 Strength: [" + before + "] -> [" + after
                    + "] (expected the same: the character's rows are not the item's)");
                // Removes the strength row so it does not affect the smite measurements below.
                Rows();
                yield return W(0.4f);
            }

            // t1527: the smite blow deals twice as much with +100% damage with spell, and the same with melee
            if (sc != null)
            {
                // Flattening the facing to the ground plane places the troll three metres straight
                // ahead, turned back toward the player.
                Vector3 fwd = p.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                Character dummy = RcSpawn("Troll", p.transform.position + fwd * 3f, -fwd);
                yield return W(0.8f);
                if (dummy == null)
                {
                    Check(false, "t1527 no troll");
                }
                else
                {
                    // With its AI disabled the troll stays still, and with a million health it
                    // survives every measured smite.
                    MonsterAI ai = dummy.GetComponent<MonsterAI>();
                    if (ai != null) { ai.enabled = false; }
                    dummy.SetMaxHealth(1000000f);
                    dummy.SetHealth(1000000f);
                    // The profile is built inside a strike-and-area hit context, and Pop restores
                    // the previous tag; the same call made outside that context gives the ordinary
                    // swing, so the two profiles differ only by context.
                    HitTag prev = HitContext.Push(HitTag.Strike | HitTag.Area);
                    WeaponProfile st = WeaponAffixes.Creation(p, Skills.SkillType.Clubs, false);
                    HitContext.Pop(prev);
                    WeaponProfile swing = WeaponAffixes.Creation(p, Skills.SkillType.Clubs, false);
                    Check(st.Combat == CombatCategory.Spell && swing.Combat == CombatCategory.Melee,
                          string.Format("t1527 sceptre: smite blow {0}, swing {1} (expected Spell, Melee)",
                                        st.Combat, swing.Combat));
                    // A fixed 200 lightning hit is used for all three runs, so only the rows
                    // differ between them.
                    var dmg = new HitData.DamageTypes { m_lightning = 200f };
                    var mults = new List<float>();
                    var plain = new List<float>();
                    var spell = new List<float>();
                    var melee = new List<float>();
                    // Every run carries the same -5 flat crit chance row, so the runs differ only
                    // in their damage row.
                    Rows(new Mod(Stat.CritChance, -5f, false) { Form = Form.Flat });
                    yield return W(0.4f);
                    // mults is shared across the three runs, and the check below expects one entry
                    // per run, so indices 0, 1 and 2 line up with plain, spell and melee.
                    yield return Avg(p, dummy, dmg, mults, plain);
                    Rows(new Mod(Stat.CritChance, -5f, false) { Form = Form.Flat },
                         new Mod(Stat.DamagePct, 1f, false) { Overs = new Subject[] { Subject.Spell } });
                    yield return W(0.4f);
                    yield return Avg(p, dummy, dmg, mults, spell);
                    Rows(new Mod(Stat.CritChance, -5f, false) { Form = Form.Flat },
                         new Mod(Stat.DamagePct, 1f, false) { Overs = new Subject[] { Subject.Melee } });
                    yield return W(0.4f);
                    yield return Avg(p, dummy, dmg, mults, melee);
                    float p0 = Mean(plain), ps = Mean(spell), pm = Mean(melee);
                    // Worked example: a plain multiplier of 1.00 should become 2.00 with +100%
                    // spell damage, a difference of 1 within 0.01, and should stay 1.00 with +100%
                    // melee damage.
                    Check(mults.Count == 3 && Mathf.Abs(mults[1] - mults[0] - 1f) < 0.01f && Mathf.Abs(mults[2] - mults[0]) < 0.01f,
                          string.Format("t1527 smite blow damage multiplier: plain {0:0.00}, +100% spell damage {1:0.00}, +100% melee damage {2:0.00} (expected +1.00 for spell, no change for melee)",
                                        mults[0], mults[1], mults[2]));
                    // The spell average only has to beat plain by 30%. For example, plain 300 and
                    // spell 420 gives x1.40, which passes, while melee 310 gives x1.03, which must
                    // stay under ArenaFlat.
                    Check(p0 > 0f && ps / p0 > 1.3f && pm / p0 < ArenaFlat,
                          string.Format("t1527 smite on a troll, average of 12: plain {0:0}, +100% spell damage {1:0} (x{2:0.00}), +100% melee damage {3:0} (x{4:0.00}) (expected clearly more with spell, not with melee)",
                                        p0, ps, p0 > 0f ? ps / p0 : 0f,
                                        pm, p0 > 0f ? pm / p0 : 0f));
                    ZNetScene.instance.Destroy(dummy.gameObject);
                }
                Rows();
                yield return W(ArenaBumpsMax);
            }

            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // t1560: a ram push right after raising the shield is a block, never a parry;
            // control: six blows at the same moment all count as parries
            ItemDrop.ItemData shield = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
            if (shield != null) { p.EquipItem(shield, true); }
            yield return W(1f);
            Character fuling = RcSpawn("Goblin", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
            yield return W(0.8f);
            if (shield == null || fuling == null)
            {
                Check(false, "t1560 no shield or fuling");
                if (fuling != null) ZNetScene.instance.Destroy(fuling.gameObject);
            }
            else
            {
                MonsterAI fai = fuling.GetComponent<MonsterAI>();
                if (fai != null) { fai.enabled = false; }
                fuling.SetMaxHealth(100000f);
                fuling.SetHealth(100000f);
                // God mode is off only for the hits below and is turned back on after the control
                // run; stamina is topped up so the block has stamina to spend.
                p.SetGodMode(false);
                p.AddStamina(999f);
                // A push of half the shield's block power at the player's blocking skill stays
                // below what the shield can hold.
                float blockPower = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                int blocks0 = Combat.BlockCount;
                int parries0 = Combat.ParryCount;
                p.m_blocking = true;
                // Sets the private block timer to 0.05 s through Traverse; in the control run the
                // same timer makes ordinary blows count as parries.
                Traverse.Create(p).Field("m_blockTimer").SetValue(0.05f);
                p.AddStamina(999f);
                ShieldOps.TestRamHit(p, fuling, blockPower * 0.5f);
                // Reads the timer straight after the push; the check expects it still at 0.05, so
                // the ram hit must leave it untouched.
                float timer = Traverse.Create(p).Field("m_blockTimer").GetValue<float>();
                // Lets one frame pass before the counters are compared.
                yield return null;
                int blocks = Combat.BlockCount - blocks0;
                int parries = Combat.ParryCount - parries0;
                bool staggered = fuling.IsStaggering();
                // Passes only with exactly one block, no parry, a fuling that isn't staggering and
                // an unchanged timer.
                Check(blocks == 1 && parries == 0 && !staggered && Mathf.Abs(timer - 0.05f) < 0.001f,
                      string.Format("t1560 ram push 0.05 s after raising the shield: blocks {0}, parries {1}, fuling staggered {2}, block timer after {3:0.000} (expected 1, 0, False, 0.050 - still a block, never a parry)",
                                    blocks, parries, staggered, timer));
                yield return W(0.6f);

                blocks0 = Combat.BlockCount;
                parries0 = Combat.ParryCount;
                for (int i = 0; i < 6; i++)
                {
                    // Blocking, timer and stamina are reset before each blow, since the previous
                    // blow may have changed them.
                    p.m_blocking = true;
                    Traverse.Create(p).Field("m_blockTimer").SetValue(0.05f);
                    p.AddStamina(999f);
                    // A blockable, undodgeable 5 blunt hit from the fuling, aimed at the player's
                    // centre and travelling toward the player's front, so it meets the raised
                    // shield.
                    HitData hit = new HitData
                    {
                        m_point = p.GetCenterPoint(),
                        m_dir = -p.transform.forward,
                        m_hitType = HitData.HitType.EnemyHit,
                        m_blockable = true,
                        m_dodgeable = false
                    };
                    hit.m_damage.m_blunt = 5f;
                    hit.SetAttacker(fuling);
                    p.Damage(hit);
                    yield return null;
                    yield return W(ArenaBumpsMax);
                }
                blocks = Combat.BlockCount - blocks0;
                parries = Combat.ParryCount - parries0;
                // Requires at least one block and that every block was a parry; blows that weren't
                // blocked don't fail the check.
                Check(blocks > 0 && parries == blocks,
                      string.Format("t1560 control, six fuling blows 0.05 s after raising the shield: blocks {0}, parries {1} (expected every block a parry)",
                                    blocks, parries));
                p.m_blocking = false;
                p.SetGodMode(true);
                ZNetScene.instance.Destroy(fuling.gameObject);
            }

            // t1561: the tree's extra arrows and a worn bow's extra arrows add up
            Clear(p);
            // Two separate +1 flat rows make up the tree's +2, which the check expects as the
            // lower bound of the bag count.
            Rows(new Mod(Stat.ExtraArrows, 1f, false) { Form = Form.Flat },
                 new Mod(Stat.ExtraArrows, 1f, false) { Form = Form.Flat });
            yield return W(0.4f);
            ItemDrop.ItemData bow = GiveRaw(p, "BowFineWood") ?? GiveRaw(p, "Bow");
            if (bow == null)
            {
                Check(false, "t1561 no bow");
            }
            else
            {
                // Writes one character-target suffix of +3 on stat 383 onto the bow, then
                // invalidates its cached affixes and recomputes stats so the new affix is read
                // back.
                GearEnvelope env = new GearEnvelope()
                    { Guid = Guid.NewGuid().ToString("N"), Origin = "selftest", ItemLevel = 60 };
                GearEnvelope.Affix affix = new GearEnvelope.Affix() { Def = "tree.extraarrows.w", Tier = "T0",
                    Place = LootCatalog.Place.Suffix, Target = LootCatalog.Target.Character };
                affix.Mods.Add(new GearEnvelope.RawMod { Stat = 383, Form = 1, Value = 3f, Rolled = 3f });
                env.Affixes.Add(affix);
                env.Write(bow);
                Rarity.Set(bow, ItemRarity.Magic);
                ItemAffixes.Invalidate(bow);
                Progress.Current?.RecomputeStats();
                yield return W(0.4f);
                // bag is measured before the bow is equipped. For example, with the tree's +2, bag
                // is 2, worn must then be 5 and taken off 2.
                int bag = ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current?.Stats, null);
                p.EquipItem(bow, true);
                yield return W(0.6f);
                // Stats are recomputed after each equip change and a wait, so worn and takenOff
                // read the updated totals.
                Progress.Current?.RecomputeStats();
                yield return W(0.2f);
                int worn = ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current?.Stats, null);
                p.UnequipItem(bow, false);
                yield return W(0.6f);
                Progress.Current?.RecomputeStats();
                yield return W(0.2f);
                int takenOff = ProjectileMods.AdditionalShots(WeaponKind.Bows, Progress.Current?.Stats, null);
                Check(bag >= 2 && worn == bag + 3 && takenOff == bag,
                      string.Format("t1561 extra arrows per bow shot - tree +2, bow with +3 lying in the bag {0}, worn {1}, taken off {2} (expected worn = bag + 3, taken off = bag, bag >= 2)",
                                    bag, worn, takenOff));
                // Logs the bow's affix rows for reading only; no check depends on them.
                Line("  t1561 bow tooltip rows: " + string.Join(" | ", ItemTooltip.AffixProbe(bow).ToArray()));
            }

            Clear(p);
            Rows();
            // Reports OK only when every Check passed; otherwise it gives the failure count.
            Line("  combat1023: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
