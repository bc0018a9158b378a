/*
 * Runs a coroutine self-test of two enemy behaviours in the live game. The first checks that hits
 * on a summoned minion are refused skill gain while hits on an ordinary enemy are credited. The
 * second checks how much a sunderer's blow crushes past the player's shield under different block
 * conditions. Each spawn is recorded in made, and targets are frozen with raised health so every
 * hit lowers health without killing. Yields between steps let shots and swings resolve before
 * health, skill progress and the SkillGate or Sunder values are read.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Enemymods4Test(Player p)
        {
            ErrStart();
            int bad = 0;
            // Check logs each result and counts failures in bad, so a failed check never stops the
            // run; the summary at the end reads bad.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("    " + (ok ? "ok: " : "FAIL: ") + what);
            }
            List<GameObject> made = new List<GameObject>();
            Clear(p);
            // Flattening the facing keeps spawn offsets level. right is perpendicular to it on the
            // ground, so side = -right puts the target 8 units to the player's left.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.SetLookDir(fwd, 0f);
            Vector3 side = -right;
            Character swift = TgMob(made, "Greydwarf", p.transform.position - fwd * 14f, fwd, RarityMods.Mod.Swift);
            GameObject bow = ZNetScene.instance.GetPrefab("bow_projectile");
            Check(bow != null, "an arrow to shoot");
            Character target = RcSpawn("Greydwarf", p.transform.position + side * 8f, -side);
            if (target != null)
            {
                made.Add(target.gameObject);
            }
            // If any of the three is missing, the minion part is skipped with no Check beyond the
            // arrow one.
            if (target != null && swift != null && bow != null)
            {
                // Freezing the target and setting 5000 health makes a health drop a reliable sign
                // that the arrow landed.
                target.GetBaseAI().enabled = false;
                target.m_speed = 0f;
                target.m_runSpeed = 0f;
                EnemyDifficulty.SetScaledMaxHealth(target, 5000f);
                target.SetHealth(5000f);
                yield return W(0.3f);
                Skills.Skill s = p.GetSkills().GetSkill(Skills.SkillType.Spears);
                // Pulling a near-maxed Spears level back to 10 leaves room for progress to rise.
                if (s.m_level >= 99f) s.m_level = 10f;
                double before = SkillProgress(p, Skills.SkillType.Spears);
                float hp = target.GetHealth();
                int passed = RarityMods3.SkillGate.Passed;
                yield return ShootAt(p, bow, target);
                double after = SkillProgress(p, Skills.SkillType.Spears);
                // The arrow must lower health, raise Passed by exactly one and advance Spears
                // progress.
                Check(target.GetHealth() < hp && RarityMods3.SkillGate.Passed == passed + 1 && after > before,
                    "an arrow into an ordinary enemy lands and teaches: +" + (after - before).ToString("0.0000"));
                Character minion = RarityMods3.CallMinion(swift);
                if (minion != null)
                {
                    made.Add(minion.gameObject);
                    minion.GetBaseAI().enabled = false;
                    minion.m_speed = 0f;
                    minion.m_runSpeed = 0f;
                    EnemyDifficulty.SetScaledMaxHealth(minion, 5000f);
                    minion.SetHealth(5000f);
                    // Removing the target and putting the minion in its spot reuses the same shot
                    // geometry.
                    Gone4(target);
                    RcPut(minion, p.transform.position + side * 8f);
                    yield return W(0.4f);
                    int refused = RarityMods3.SkillGate.Refused;
                    float minionHp = minion.GetHealth();
                    yield return ShootAt(p, bow, minion);
                    // Spears progress must still equal after exactly, and Refused must rise by
                    // exactly one.
                    Check(minion.GetHealth() < minionHp && after == SkillProgress(p, Skills.SkillType.Spears) && RarityMods3.SkillGate.Refused == refused + 1,
                        "an arrow into a minion lands and teaches nothing (refused " + (RarityMods3.SkillGate.Refused - refused) + ")");
                    // 1.3 units ahead keeps the minion within reach of the unarmed swing.
                    RcPut(minion, p.transform.position + fwd * 1.3f);
                    p.transform.rotation = Quaternion.LookRotation(fwd);
                    p.SetLookDir(fwd, 0f);
                    yield return W(0.3f);
                    refused = RarityMods3.SkillGate.Refused;
                    double unarmed = SkillProgress(p, Skills.SkillType.Unarmed);
                    minionHp = minion.GetHealth();
                    p.AddStamina(999f);
                    bool swung = p.StartAttack(null, false);
                    yield return W(ArenaFlat);
                    float hpAfter = minion.GetHealth();
                    // Unlike the arrow check, this only needs Refused to rise, not by exactly one.
                    Check(hpAfter < minionHp && unarmed == SkillProgress(p, Skills.SkillType.Unarmed) && RarityMods3.SkillGate.Refused > refused,
                        "a swing at a minion lands and teaches nothing (swung " + swung + ", health " + minionHp.ToString("0") + " -> " + hpAfter.ToString("0")
                        + ", refused " + (RarityMods3.SkillGate.Refused - refused) + ")");
                    Gone4(minion);
                }
                else Check(false, "no minion to test with");
            }

            ItemDrop.ItemData shield = GiveRaw(p, "ShieldWood");
            yield return Wield(p, shield, 4f);
            Character sunderer = TgMob(made, "Greydwarf", p.transform.position + fwd * 4f, -fwd, RarityMods.Mod.Sunderer);
            if (sunderer != null)
            {
                yield return W(0.4f);
                p.AddStamina(999f);
                // Zero stagger damage keeps the first raised shield an ordinary, unbroken guard.
                p.m_staggerDamage = 0f;
                int blocks = Combat.BlockCount;
                RaiseShield(p, 1f);
                SunderHit(p, sunderer, -fwd, true);
                p.m_blocking = false;
                // Direction -fwd hits the raised shield from the front, so the block counts and
                // Crush stays 0.
                Check(Combat.BlockCount == blocks + 1 && RarityMods3.Sunder.Crush == 0f, "a block that held crushes nothing");
                RaiseShield(p, 1f);
                // Direction fwd strikes from behind, past the shield.
                SunderHit(p, sunderer, fwd, true);
                p.m_blocking = false;
                float behind = RarityMods3.Sunder.Crush;
                Check(behind > 0f, "a blow from behind past the raised shield crushes: " + behind.ToString("0.00"));
                // Setting stagger damage to the threshold makes the next block a broken guard; the
                // expected order of Crush values is 0, then behind, then staggered, then the
                // unblockable blow.
                p.m_staggerDamage = p.GetStaggerTreshold();
                RaiseShield(p, 1f);
                SunderHit(p, sunderer, -fwd, true);
                p.m_blocking = false;
                p.m_staggerDamage = 0f;
                float staggered = RarityMods3.Sunder.Crush;
                Check(staggered > behind, "a guard broken by stagger lets it through: " + staggered.ToString("0.00"));
                RaiseShield(p, 1f);
                // The last argument false makes this blow unblockable.
                SunderHit(p, sunderer, -fwd, false);
                p.m_blocking = false;
                Check(RarityMods3.Sunder.Crush > staggered, "an unblockable blow crushes through the shield: " + RarityMods3.Sunder.Crush.ToString("0.00"));
            }

            // Ownership is claimed before each destroy, and objects without a valid ZNetView are
            // left alone.
            foreach (GameObject o in made)
            {
                if (o != null)
                {
                    ZNetView nv = o.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(o);
                    }
                }
            }
            p.m_blocking = false;
            Clear(p);
            Line("  enemymods4: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
