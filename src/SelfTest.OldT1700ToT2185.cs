/*
 * Four in-game self-test coroutines run scripted scenes around the player and print a pass or fail
 * summary, each followed by the error text that ErrStop returns for the span since ErrStart. Each
 * test clears the player, calls Rows with no arguments, and then calls Rows again with Mod values
 * for the step under test. It spawns enemies or gives items, and yields W waits so the game can
 * simulate before results are read. t1700 counts problems in a local variable, t1915 counts them
 * in acBad through Ac, and t2184 and t2185 count them in exBad through Ex. Each test undoes what
 * it staged before its summary line: despawning mobs, restoring known materials, or resetting rows
 * and god mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using TMPro;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using Jotunn.Managers;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Throws weapons as the spear's projectile at a tough Greyling. Club and SledgeStagbreaker
        /// must each slam exactly once and deal damage. With +1 bounce, the club must leave a
        /// continuation copy and reach a second slam. The Pious sceptre must smite near a point
        /// ahead of the Greyling without any slam.
        /// </summary>
        static IEnumerator t1700(Player p)
        {
            ErrStart();
            int bad = 0;
            // Every spawned object goes here so the finally block can remove it, whether a check
            // fails, an early yield break runs or the coroutine is disposed.
            List<GameObject> made = new List<GameObject>();
            try
            {
                Clear(p);
                Rows();
                yield return W(0.4f);

                Vector3 dir = RcOpen(p, 16f);
                // The null-conditional chain gives null if the item, its ItemDrop, or its
                // secondary attack is missing; that case is reported as one problem and the test
                // stops.
                GameObject pf = ObjectDB.instance?.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack?.m_attackProjectile;
                if (pf == null)
                {
                    Check(false, "no spear projectile (SpearFlint secondary)", ref bad);
                    Line("  t1700: 1 problem(s)");
                    Line("  errors: " + ErrStop());
                    yield break;
                }
                int ground = LayerMask.GetMask("terrain", "Default", "static_solid");
                Character foe = RcSpawn("Greyling", p.transform.position + dir * 8f, -dir);
                if (foe == null)
                {
                    Check(false, "no Greyling", ref bad);
                    Line("  t1700: 1 problem(s)");
                    Line("  errors: " + ErrStop());
                    yield break;
                }
                made.Add(foe.gameObject);
                // The 5000 health pool keeps the Greyling alive through every throw, and damage is
                // read as 5000 minus current health (4930 left means 70 lost).
                Calm(new List<Character> { foe });
                foe.SetMaxHealth(5000f);
                foe.SetHealth(5000f);
                yield return W(0.6f);

                foreach (string name in new[] { "Club", "SledgeStagbreaker" })
                {
                    ItemDrop.ItemData item = GiveRaw(p, name);
                    if (item == null)
                    {
                        Check(false, name + ": not given", ref bad);
                        continue;
                    }
                    // Health is reset before each weapon so that lost health reflects only this
                    // throw.
                    foe.SetHealth(5000f);
                    // ThrownImpact.Slams is a running counter, so only the difference from this
                    // snapshot belongs to this throw.
                    int before = ThrownImpact.Slams;
                    bool thrown = ThrowAt(p, item, 0, dir, pf, ground, foe, made, ref bad);
                    yield return W(0.5f);
                    int slams = ThrownImpact.Slams - before;
                    float lost = 5000f - foe.GetHealth();
                    Check(thrown && slams == 1 && lost > 0f,
                        string.Format("thrown {0} into the ground: slams {1} (expected 1), Greyling lost {2:0.#} health (expected > 0)", name, slams, lost),
                        ref bad);
                    p.GetInventory().RemoveItem(item);
                }

                Rows(new Mod(Stat.ProjectileBounce, 1f, false) { Form = Form.Flat });
                yield return W(0.4f);
                ItemDrop.ItemData club = GiveRaw(p, "Club");
                int slamsBefore = ThrownImpact.Slams;
                bool clubThrown = ThrowAt(p, club, 1, dir, pf, ground, foe, made, ref bad);
                int copies = 0;
                // The count is taken right after the throw, before any wait. A projectile counts
                // only if it is a continuation and its m_weapon is this very ItemData instance.
                foreach (Projectile proj in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                {
                    if (proj != null && ProjMods.IsContinuation(proj) && ReferenceEquals(proj.m_weapon, club))
                        copies++;
                }
                // Slams already registered during ThrowAt itself, before the bounce has had time
                // to land.
                int firstSlams = ThrownImpact.Slams - slamsBefore;
                // Polls in 0.1 s steps for up to 8 s (at most 80 waits) until a second slam
                // appears, so a slow bounce can still pass and a missing one ends the wait.
                for (float waited = 0f; waited < 8f && ThrownImpact.Slams - slamsBefore < 2; waited += 0.1f)
                    yield return W(0.1f);
                int allSlams = ThrownImpact.Slams - slamsBefore;
                Check(clubThrown && firstSlams == 1 && copies >= 1 && allSlams == 2,
                    string.Format("thrown club with +1 bounce: slam on the first landing {0} (expected 1), bounced copies {1} (expected 1), slams after the bounce {2} (expected 2)", firstSlams, copies, allSlams),
                    ref bad);
                p.GetInventory().RemoveItem(club);
                Rows();
                yield return W(0.3f);

                ItemDrop.ItemData sceptre = GiveRaw(p, "PT_SceptrePious");
                if (sceptre == null)
                {
                    Check(false, "Sceptre of the Pious: not given", ref bad);
                }
                else
                {
                    foe.SetHealth(5000f);
                    // Cleared so that TestPoints[0] is a smite from this throw and not an earlier
                    // one.
                    Smite.TestPoints.Clear();
                    int slams0 = ThrownImpact.Slams;
                    Vector3 point = foe.transform.position - dir * ArenaFlat;
                    bool sceptreThrown = ThrowAt(p, sceptre, 0, dir, pf, ground, foe, made, ref bad);
                    yield return W(0.5f);
                    // Without any smite, off becomes -1, which fails the off >= 0 part of the
                    // check.
                    float off = Smite.TestPoints.Count > 0 ? Vector3.Distance(Smite.TestPoints[0], point) : -1f;
                    float lost = 5000f - foe.GetHealth();
                    // An unchanged Slams counter is required: the sceptre's landing must smite
                    // instead of slamming.
                    Check(sceptreThrown && Smite.TestPoints.Count >= 1 && off >= 0f && off < 4f && ThrownImpact.Slams == slams0,
                        string.Format("thrown Sceptre of the Pious: smites {0} (expected >= 1), first {1:0.0} m from the point (expected < 4), slams {2} (expected 0), Greyling lost {3:0.#}",
                            Smite.TestPoints.Count, off, ThrownImpact.Slams - slams0, lost),
                        ref bad);
                    p.GetInventory().RemoveItem(sceptre);
                }
            }
            finally
            {
                // Networked objects are claimed before ZNetScene.Destroy; objects without a valid
                // ZNetView are destroyed locally instead.
                foreach (GameObject go in made)
                {
                    if (go == null) continue;
                    ZNetView nview = go.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        nview.ClaimOwnership();
                        ZNetScene.instance.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                // Also sweeps up leftover club or sceptre projectiles, such as bounce copies, that
                // were never added to made.
                foreach (Projectile proj in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                {
                    if (proj == null || proj.m_weapon == null) continue;
                    if (proj.m_weapon.m_shared.m_skillType == Skills.SkillType.Clubs || Sceptres.Is(proj.m_weapon))
                    {
                        ZNetView nview = proj.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid())
                        {
                            nview.ClaimOwnership();
                            ZNetScene.instance.Destroy(proj.gameObject);
                        }
                    }
                }
                Rows();
            }
            Line("  t1700: " + (bad != 0 ? bad + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// For a Greydwarf and then a training dummy, each with and without the CritNoBonus
        /// keystone, puts burning and crit rows in force. It lands three 300-fire hits and expects
        /// burning damage still to come plus the burning status effect. Flammability is only
        /// printed.
        /// </summary>
        static IEnumerator t1915(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            HitData.DamageTypes fire = new HitData.DamageTypes { m_fire = 300f };
            Mod burning = AcFlat(Subject.Burning, 1f);
            Mod crit = new Mod(Stat.CritChance, 1f, false) { Form = Form.Flat };
            Mod keystone = new Mod(Stat.CritNoBonus, 1f, false);
            // Runs four passes in this order: Greydwarf without keystone, Greydwarf with it, dummy
            // without, dummy with.
            foreach (bool dummy in new[] { false, true })
            {
                foreach (bool withKeystone in new[] { false, true })
                {
                    Rows(withKeystone ? new[] { burning, crit, keystone } : new[] { burning, crit });
                    yield return W(0.4f);

                    Vector3 dir = p.transform.forward;
                    Character target = null;
                    if (dummy)
                    {
                        // The dummy is a plain Instantiate of the piece prefab, and its Character
                        // is looked up in children; a missing prefab leaves target null.
                        GameObject prefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
                        if (prefab != null)
                            target = UnityEngine.Object.Instantiate(prefab, p.transform.position + dir * 3f, Quaternion.identity).GetComponentInChildren<Character>();
                    }
                    else
                    {
                        target = RcSpawn("Greydwarf", p.transform.position + dir * 3f, -dir);
                    }
                    yield return W(0.5f);

                    if (target == null)
                    {
                        // Records a failure through Ac and moves on to the next combination
                        // instead of ending the test.
                        Ac(false, "t1915: no " + (dummy ? "training dummy" : "Greydwarf"));
                        continue;
                    }
                    float left = 0f;
                    float flammability = 0f;
                    bool status = false;
                    try
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            HitData hit = new HitData
                            {
                                m_skill = Skills.SkillType.Unarmed,
                                m_point = target.GetCenterPoint(),
                                m_dir = dir,
                                m_damage = fire
                            };
                            // The attacker is set to the player on every hit.
                            hit.SetAttacker(p);
                            target.Damage(hit);
                        }
                        left = DamagingAilments.PacketsLeft(target, Subject.Burning);
                        flammability = AilmentGauges.Level(target, AilmentGauges.Kind.Ignite);
                        status = target.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectBurning) != null;
                    }
                    finally
                    {
                        // The target is destroyed in finally so it does not linger into the next
                        // pass even if a read above throws.
                        ZNetScene.instance.Destroy(target.gameObject);
                    }
                    // Flammability is a fraction shown as a percent, so 0.35 prints as 35%.
                    Ac(left > 0f && status,
                        string.Format("t1915 {0}, keystone {1}: 3 sure-ignite fire hits - burning {2:0.#} to come, status {3}, flammability {4:0}%",
                            dummy ? "training dummy" : "Greydwarf", withKeystone, left, status, flammability * 100f));
                    yield return W(0.2f);
                }
            }

            Clear(p);
            Rows();
            Line($"  t1915: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }

        /// <summary>
        /// With a shield equipped, rams a still, near-immortal Boar without and then with the
        /// MasteryStaggerres2 row. The mastery must not change the ram's stamina cost, the ram must
        /// build no stagger on the player but some on the Boar, and a real blocked hit must cost
        /// more stamina with the mastery.
        /// </summary>
        static IEnumerator t2184(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // Falls back to the wooden shield when the bronze buckler cannot be given.
            ItemDrop.ItemData shield = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
            if (shield != null) p.EquipItem(shield, true);
            yield return W(1f);

            Character mob = RcSpawn("Boar", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
            yield return W(0.8f);

            // If either setup step failed, records one failure, despawns any Boar and prints the
            // summary early.
            if (shield == null || mob == null)
            {
                Ex(false, "no shield or boar");
                Clear(p);
                if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
                Line($"  t2184: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; errors: {ErrStop()}");
                yield break;
            }
            // The AI is disabled and health set to 100000 so the Boar stays in place and survives
            // both rams and both blocked hits.
            MonsterAI ai = mob.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            mob.SetMaxHealth(100000f);
            mob.SetHealth(100000f);
            // God mode is off only for the measurements and is switched back on during cleanup.
            p.SetGodMode(false);

            // Going by the messages below, Ram fills index 0 with stamina spent, 1 with stagger on
            // the player, 2 with stagger on the Boar and 3 with the ram cost.
            float[] without = new float[4];
            float[] with = new float[4];
            float enemyStagger = 0f;
            Rows();
            yield return W(0.3f);
            yield return Ram(p, mob, without);
            enemyStagger += without[2];
            Rows(new Mod(Stat.MasteryStaggerres2, 1f, false));
            yield return W(0.3f);
            yield return Ram(p, mob, with);
            enemyStagger += with[2];

            // Two ram costs count as equal within 0.75 stamina, so 10.2 against 10.8 passes.
            Ex(Mathf.Abs(with[0] - without[0]) < 0.75f,
                string.Format("one ram: stamina spent without the mastery {0:0.##} (ram cost {1:0.##}), with Shift the Footing {2:0.##} (expected the same)", without[0], without[3], with[0]));
            Ex(with[1] <= 0.01f && without[1] <= 0.01f,
                string.Format("the ram builds no stagger on the player: with the mastery {0:0.##}, without {1:0.##} (expected 0)", with[1], without[1]));
            Ex(enemyStagger > 0f, string.Format("the ram builds stagger on the enemy: {0:0.#}", enemyStagger));

            Rows();
            yield return W(0.3f);
            float blockedWithout = BlockedHit(p, mob);
            // One extra frame and a pause pass before the rows change, so the next measurement
            // starts from a settled state.
            yield return null;
            yield return W(0.4f);
            Rows(new Mod(Stat.MasteryStaggerres2, 1f, false));
            yield return W(0.3f);
            float blockedWith = BlockedHit(p, mob);
            yield return null;
            yield return W(0.4f);

            Ex(blockedWith > blockedWithout + 0.5f,
                string.Format("control, a real blocked hit: stamina {0:0.##} without the mastery, {1:0.##} with (expected more with it)", blockedWithout, blockedWith));
            // The blocking flag is cleared before god mode and rows are reset.
            p.m_blocking = false;
            p.SetGodMode(true);
            Clear(p);
            Rows();
            ZNetScene.instance.Destroy(mob.gameObject);
            Line($"  t2184: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; errors: {ErrStop()}");
        }

        /// <summary>
        /// Temporarily makes Wood and Stone the player's only known materials. It then checks that
        /// the Stone Axe, whose recipe carries an upgrade token, counts as craftable, buyable from
        /// the merchant and part of the drop pool, while iron and flint gear stays closed.
        /// </summary>
        static IEnumerator t2185(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // The known materials are copied into a set before being overwritten, so they can be
            // restored afterwards; duplicates collapse.
            HashSet<string> known = new HashSet<string>(p.m_knownMaterial);
            KnowMaterials(p, new[] { "Wood", "Stone" });
            // First throws if no AxeStone recipe exists, so the test assumes it is present.
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r != null && r.m_item != null && r.m_item.gameObject.name == "AxeStone");
            // Counts only the requirements flagged as upgrader resources.
            int tokens = recipe.m_resources.Count(q => q != null && q.m_upgraderResource);
            Line($"  AxeStone recipe: {recipe.m_resources.Length} requirements, {tokens} upgrade token(s)");
            Ex(tokens > 0, "the recipe carries an upgrade token (the case this step guards)");
            Ex(Loot.LootDrops.FullRecipe(p, "AxeStone"), "Stone Axe with Wood and Stone known: recipe open");
            Ex(Encounters.Merchants.OpenTo(p, ItemPrefab("AxeStone"), 19), "Stone Axe at Haldor's, level 19: open to buy");
            List<GameObject> pool = Loot.LootDrops.GearCandidates(p, false);
            // A null pool fails the check, and the message then prints an empty count through
            // pool?.Count.
            Ex(pool != null && pool.Any(g => g.name == "AxeStone"), $"Stone Axe in the drop pool: open recipes {pool?.Count}");
            Ex(!Loot.LootDrops.FullRecipe(p, "SwordIron"), "Iron Sword stays closed without iron");
            Ex(!Encounters.Merchants.OpenTo(p, ItemPrefab("AxeFlint"), 19), "Flint Axe stays closed without flint");

            // Puts back the materials saved at the start, replacing the temporary Wood and Stone
            // set.
            p.m_knownMaterial.Clear();
            foreach (string material in known)
                p.m_knownMaterial.Add(material);
            Clear(p);
            Rows();
            Line($"  t2185: {(exBad == 0 ? "OK" : exBad + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
