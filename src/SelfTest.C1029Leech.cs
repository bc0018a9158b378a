/*
 * Checks how life leech is shared out by damage type, then checks it live in the game. First it
 * compares DamageNet.LeechShare against fixed expectations for four hand-built hits, and checks
 * that the life leech row's text mentions physical damage. Then it arms the player, installs two
 * life-leech rows and hits a freshly spawned dummy once per case. For each case it counts entries
 * in a named leech pool before and after the hit. The finally block undoes the god mode, health,
 * dummy and row changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Leech share per damage type and the life leech row's wording, then one hit per case
        /// against a fresh training dummy, counting the leech instances before and after the hit.</summary>
        private static IEnumerator C1029Leech(Player p)
        {
            // Clear runs again in the finally block, so the test starts and ends from the same
            // reset.
            Clear(p);

            HitData first = new HitData();    first.m_damage.m_fire = 50f;
            HitData bludgeon = new HitData(); bludgeon.m_damage.m_blunt = 50f;
            // Half of this hit is blunt and half is lightning, so the expected share is 0.5. It is
            // compared with a 1e-3 tolerance.
            HitData split = new HitData();    split.m_damage.m_blunt = 50f; split.m_damage.m_lightning = 50f;
            HitData spell = new HitData();    spell.m_damage.m_lightning = 50f;
            bool shares = DamageNet.LeechShare(first, false) == 0f
                && Mathf.Approximately(DamageNet.LeechShare(bludgeon, false), 1f)
                && Mathf.Abs(DamageNet.LeechShare(split, false) - 0.5f) < 1e-3f
                && Mathf.Approximately(DamageNet.LeechShare(spell, true), 1f);
            // The message recomputes each share so that a failure shows the actual values.
            C1029(shares, string.Format(
                "leech share: fire attack {0:0.##}, blunt {1:0.##}, blunt+lightning {2:0.##}, lightning spell {3:0.##} (expected 0 / 1 / 0.5 / 1)",
                DamageNet.LeechShare(first, false), DamageNet.LeechShare(bludgeon, false),
                DamageNet.LeechShare(split, false), DamageNet.LeechShare(spell, true)));

            string row = StatText.DescribeMod(new Mod(Stat.LifestealPct, LumClipMax, false));
            C1029(row.Contains("physical"), "life leech row says physical: «" + row + "»");

            ItemDrop.ItemData club = GiveRaw(p, "Club");
            // Without a club the test goes on with no weapon wielded.
            if (club != null) yield return Wield(p, club, 4f);

            Rows(new[]
            {
                new Mod(Stat.LifestealPct, 0.5f, false),
                new Mod(Stat.LifestealPct, 0.5f, false) { Overs = new[] { Subject.Spell } },
            });
            yield return W(0.4f);

            // Declared outside the try block so that finally can destroy the last dummy.
            Character dummy = null;
            try
            {
                p.SetGodMode(false);
                // Each tuple holds a label, a skill type, the damage, the pool name and whether a
                // new instance is expected.
                foreach (var s in new[]
                {
                    ("fire club hit", (Skills.SkillType)3, new HitData.DamageTypes { m_fire = 60f }, "leechBody", false),
                    ("lightning attack hit", (Skills.SkillType)3, new HitData.DamageTypes { m_lightning = 60f }, "leechBody", false),
                    ("blunt club hit", (Skills.SkillType)3, new HitData.DamageTypes { m_blunt = 60f }, "leechBody", true),
                    ("lightning spell hit", (Skills.SkillType)9, new HitData.DamageTypes { m_lightning = 60f }, "leechSpell", true),
                })
                {
                    // Sets health to 20% of max, with a floor of 1. With a max of 100 this gives
                    // 20, which leaves room below max.
                    p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * 0.2f));
                    // The previous dummy is destroyed only while its network view is still valid.
                    if (dummy != null && dummy.m_nview != null && dummy.m_nview.IsValid())
                        ZNetScene.instance.Destroy(dummy.gameObject);
                    dummy = C1029Dummy(p, 3f);
                    yield return W(ArenaBumpsMax);
                    if (dummy == null)
                    {
                        // A missing dummy fails this case, and the loop moves on.
                        C1029(false, s.Item1 + ": no target");
                        continue;
                    }

                    int before = C1029Pool(s.Item4);
                    HitData leechHit = new HitData();
                    leechHit.m_skill = s.Item2; leechHit.m_skillRaiseAmount = 1f;
                    leechHit.m_damage = s.Item3;
                    leechHit.m_point = dummy.transform.position + Vector3.up;
                    leechHit.m_dir = p.transform.forward;
                    leechHit.SetAttacker(p);
                    dummy.Damage(leechHit);
                    yield return W(ArenaBumpsMax);
                    int after = C1029Pool(s.Item4);
                    // A negative before count fails the case. Otherwise true expects growth, and
                    // false expects no growth.
                    C1029(before >= 0 && (s.Item5 ? after > before : after <= before),
                        string.Format("{0}: {1} instances {2} -> {3} (expected {4})",
                            s.Item1, s.Item4, before, after, s.Item5 ? "a new one" : AgNone));
                }
            }
            finally
            {
                // Runs whether or not a case failed.
                p.SetGodMode(true);
                p.SetHealth(p.GetMaxHealth());
                if (dummy != null && dummy.m_nview != null && dummy.m_nview.IsValid())
                    ZNetScene.instance.Destroy(dummy.gameObject);
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
        }
    }
}
