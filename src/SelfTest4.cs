/*
 * Runs one coroutine step of the self-test that fires arrows and swings at spawned enemies and
 * drives shield blocks, keeping all shared state in an EnemyMods4Scope so its helper methods can
 * read the player, facing and spawned objects. It first faces the player along a flat forward
 * axis, places a Swift greydwarf behind and a frozen target to the left, then shoots the target
 * and compares Spears level and SkillGate counters. It then calls a minion from the Swift mob,
 * moves it into the target's spot, and shoots and punches it. Last, it wields a wooden shield and
 * runs four Sunderer blows whose Crush values must rise in order, then destroys everything it
 * spawned and prints a summary.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>State shared by the enemy-mods step 4 run and its helpers.</summary>
        private sealed partial class EnemyMods4Scope
        {
            public Player p;
            public int bad;
            /// <summary>
            /// Every spawned enemy is added here so the final loop can destroy it.
            /// </summary>
            public List<GameObject> made;
            public Vector3 fwd;
            /// <summary>
            /// Points to the player's left: with fwd (0,0,1), right is Cross(up, fwd) = (1,0,0), so
            /// side is (-1,0,0).
            /// </summary>
            public Vector3 side;
            public GameObject bow;
            public Character sunderer;
        }

        private static IEnumerator EnemyMods4Step(Player p)
        {
            EnemyMods4Scope s = new EnemyMods4Scope();
            s.p = p;
            // Paired with ErrStop on the last line, which reports what was gathered in between.
            ErrStart();
            s.bad = 0;
            s.made = new List<GameObject>();
            Clear(s.p);
            s.fwd = s.p.transform.forward;
            // Zeroing y before normalizing keeps every spawn offset level with the player.
            s.fwd.y = 0f;
            s.fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, s.fwd);
            s.p.transform.rotation = Quaternion.LookRotation(s.fwd);
            s.p.SetLookDir(s.fwd, 0f);
            s.side = -right;
            // Spawned 14 m behind the player and only used later as the source of the minion.
            Character swift = TgMob(s.made, "Greydwarf", s.p.transform.position - s.fwd * 14f, s.fwd, RarityMods.Mod.Swift);
            s.bow = ZNetScene.instance.GetPrefab("bow_projectile");
            s.Check(s.bow != null, "an arrow to shoot");
            // Placed 8 m to the left, facing back toward the player.
            Character target = RcSpawn("Greydwarf", s.p.transform.position + s.side * 8f, -s.side);
            if (target != null)
            {
                s.made.Add(target.gameObject);
            }
            if (target != null && swift != null && s.bow != null)
            {
                // Freezing AI and speed keeps the target in place, and the 5000 health lets
                // several hits land without killing it, so a health drop can be measured.
                target.GetBaseAI().enabled = false;
                target.m_speed = 0f;
                target.m_runSpeed = 0f;
                EnemyDifficulty.SetScaledMaxHealth(target, 5000f);
                target.SetHealth(5000f);
                yield return W(ArenaBumpsMax);

                Skills.Skill spears = s.p.GetSkills().GetSkill(Skills.SkillType.Spears);
                // Lowers a near-capped level so a gain from the shot can still show.
                if (spears.m_level >= 99f)
                {
                    spears.m_level = 10f;
                }
                double before = s.SkillLevel(Skills.SkillType.Spears);
                float targetHealth = target.GetHealth();
                // Snapshot so the check can demand exactly one more pass.
                int passed = RarityMods3.SkillGate.Passed;
                yield return s.Shoot(target);

                double after = s.SkillLevel(Skills.SkillType.Spears);
                s.Check(target.GetHealth() < targetHealth && RarityMods3.SkillGate.Passed == passed + 1 && after > before,
                    "an arrow into an ordinary enemy lands and teaches: +" + (after - before).ToString("0.0000"));
                Character minion = RarityMods3.CallMinion(swift);
                if (minion != null)
                {
                    s.made.Add(minion.gameObject);
                    minion.GetBaseAI().enabled = false;
                    minion.m_speed = 0f;
                    minion.m_runSpeed = 0f;
                    EnemyDifficulty.SetScaledMaxHealth(minion, 5000f);
                    minion.SetHealth(5000f);
                    // Removing the first target leaves the minion, put in the same spot, as the
                    // only thing in the line of fire.
                    Gone4(target);
                    RcPut(minion, s.p.transform.position + s.side * 8f);
                    yield return W(0.4f);

                    int refused = RarityMods3.SkillGate.Refused;
                    float minionHealth = minion.GetHealth();
                    yield return s.Shoot(minion);

                    // The Spears level must equal the value read after the first shot exactly, and
                    // exactly one refusal must be added.
                    s.Check(minion.GetHealth() < minionHealth && after == s.SkillLevel(Skills.SkillType.Spears) && RarityMods3.SkillGate.Refused == refused + 1,
                        "an arrow into a minion lands and teaches nothing (refused " + (RarityMods3.SkillGate.Refused - refused).ToString() + ")");
                    // Moved 1.3 m in front of the player, within melee reach, for the swing test.
                    RcPut(minion, s.p.transform.position + s.fwd * 1.3f);
                    s.p.transform.rotation = Quaternion.LookRotation(s.fwd);
                    s.p.SetLookDir(s.fwd, 0f);
                    yield return W(ArenaBumpsMax);

                    refused = RarityMods3.SkillGate.Refused;
                    double unarmed = s.SkillLevel(Skills.SkillType.Unarmed);
                    float swingHealth = minion.GetHealth();
                    s.p.AddStamina(999f);
                    bool swung = s.p.StartAttack(null, false);
                    yield return W(ArenaFlat);

                    float health = minion.GetHealth();
                    // Requires at least one new refusal, not exactly one, and an unchanged Unarmed
                    // level.
                    s.Check(health < swingHealth && unarmed == s.SkillLevel(Skills.SkillType.Unarmed) && RarityMods3.SkillGate.Refused > refused,
                        "a swing at a minion lands and teaches nothing (swung " + swung.ToString() + ", health " + swingHealth.ToString("0") + " -> " + health.ToString("0") + ", refused " + (RarityMods3.SkillGate.Refused - refused).ToString() + ")");
                    Gone4(minion);
                }
                else
                {
                    s.Check(false, "no minion to test with");
                }
            }

            ItemDrop.ItemData shield = GiveRaw(s.p, "ShieldWood");
            yield return Wield(s.p, shield, 4f);

            // Spawned 4 m ahead and facing the player, so blows with -fwd strike the front of the
            // guard.
            s.sunderer = TgMob(s.made, "Greydwarf", s.p.transform.position + s.fwd * 4f, -s.fwd, RarityMods.Mod.Sunderer);
            if (s.sunderer != null)
            {
                yield return W(0.4f);

                s.p.AddStamina(999f);
                // Cleared so the first blow meets an unbroken guard.
                s.p.m_staggerDamage = 0f;
                int blocks = Combat.BlockCount;
                s.RaiseGuard(1f);
                // The second argument is false only in the last case, the one reported as
                // unblockable.
                s.TakeBlow(-s.fwd, true);
                s.p.m_blocking = false;
                s.Check(Combat.BlockCount == blocks + 1 && RarityMods3.Sunder.Crush == 0f, "a block that held crushes nothing");

                s.RaiseGuard(1f);
                s.TakeBlow(s.fwd, true);
                s.p.m_blocking = false;
                // Each later case must beat the previous Crush reading, so the four cases must
                // stay in this order.
                float fromBehind = RarityMods3.Sunder.Crush;
                s.Check(fromBehind > 0f, "a blow from behind past the raised shield crushes: " + fromBehind.ToString("0.00"));

                // Filling stagger to the threshold puts the guard at its breaking point; it is
                // reset right after the blow.
                s.p.m_staggerDamage = s.p.GetStaggerTreshold();
                s.RaiseGuard(1f);
                s.TakeBlow(-s.fwd, true);
                s.p.m_blocking = false;
                s.p.m_staggerDamage = 0f;
                float broken = RarityMods3.Sunder.Crush;
                s.Check(broken > fromBehind, "a guard broken by stagger lets it through: " + broken.ToString("0.00"));

                s.RaiseGuard(1f);
                s.TakeBlow(-s.fwd, false);
                s.p.m_blocking = false;
                s.Check(RarityMods3.Sunder.Crush > broken, "an unblockable blow crushes through the shield: " + RarityMods3.Sunder.Crush.ToString("0.00"));
            }

            // Null objects and views that are not valid are skipped; ownership is claimed before
            // each Destroy call.
            foreach (GameObject go in s.made)
            {
                if (go != null)
                {
                    ZNetView nview = go.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                }
            }
            // Cleared again here because the block tests are skipped when no Sunderer spawns.
            s.p.m_blocking = false;
            Clear(s.p);
            Line("  enemymods4: " + (s.bad == 0 ? "OK" : s.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
