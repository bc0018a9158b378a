/*
 * These are in-game self-test coroutines that drive the live local player and report each result
 * as a text line or a screenshot. SheetSignsStep equips a set kit around a promoted shield and
 * reads the sheet's grouping and bonuses. Shields1018 installs temporary Harmony patches (S18Ctl,
 * S18Trigger, S18Blocked, S18Hit), which talk to S18Bash and S18Thorns only through the shared s18
 * static fields; the patches are removed in a finally block. Shields1020Step checks block caps,
 * blocked hits and an unblocked strike, and ShipLookStep spawns burial ships in rounds and shoots
 * them from four sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Equips the Viking Kit with a promoted shield and reports the shield's sheet group and the
        /// character's ground and set bonuses, then shots the sheet and the set's tooltip.
        /// </summary>
        private static IEnumerator SheetSignsStep(Player p)
        {
            // The kit is found by matching either prefab of the first Viking progress entry
            // against each set's members; Find returns null when no set holds either one.
            SetDef vikingSet = Data.Sets.Find(s => s.Members.Contains(SetProgress.Viking[0].Prefab)
                                                || s.Members.Contains(SetProgress.Viking[0].PrefabTwo));
            if (vikingSet == null)
            {
                Line("  godmode signs: the Viking Kit isn't in the catalog");
                yield break;
            }

            // The inventory is searched by the ShieldBoneTower prefab first; only when that fails
            // is entry 15 picked, trying its prefab and then its second prefab, and the ?. keeps
            // the result null if both picks miss.
            ItemDrop.ItemData shield = FindInInventoryByPrefab(p, "ShieldBoneTower")
                                    ?? (Pick(p, SetProgress.Viking[15].Prefab) ?? Pick(p, SetProgress.Viking[15].PrefabTwo))?.GetItem();
            if (shield == null)
            {
                Line("  godmode signs: the ceremonial shield isn't reachable (no Corpse Bulwark, and the Viking Ceremonial Shield nameless roll isn't owned on the character either)");
                yield break;
            }

            // Only the shield's drop prefab gets a promotion level (52), and the shield is passed
            // in as well.
            SetPromotionLevels(new Dictionary<string, int> { [shield.m_dropPrefab.name] = 52 }, shield);
            // These two values, 17 and 12, are what the ground and power line near the end reads
            // back from the character's totals.
            Rows(new Mod(Stat.GroundBlockBonus, 17f, false),
                 new Mod(Stat.SetMemberDamage, 12f, false));

            // The shield goes into the kit last, so it is equipped after the other pieces and the
            // cleanup loop below handles it too.
            List<ItemDrop.ItemData> kit = new List<ItemDrop.ItemData>
            {
                Give(p, SetProgress.Viking[0].PrefabTwo),
                Give(p, SetProgress.Viking[3].Prefab),
                Give(p, SetProgress.Viking[6].Prefab),
                Give(p, SetProgress.Viking[15].PrefabTwo),
                shield
            };

            foreach (ItemDrop.ItemData piece in kit)
            {
                p.EquipItem(piece, true);
            }

            // The half-second wait lets the equips settle before the shield's state is read.
            yield return W(0.5f);
            // The printed value is only the comparison of the shield's skill type with BloodMagic.
            Line("  shield through the game's weapon check (no equipped weapon): " + (shield.m_shared.m_skillType != Skills.SkillType.BloodMagic));

            // Equipping is retried up to 10 times with half a second between tries, which is at
            // most about 5 seconds, and the loop stops as soon as the shield reports m_equipped.
            for (int attempt = 0; attempt < 10 && !shield.m_equipped; attempt++)
            {
                p.EquipItem(shield, true);
                yield return W(0.5f);
            }

            // The worn state is taken once here, and the unequip after the screenshots depends on
            // this value.
            bool shieldWorn = shield.m_equipped;

            yield return W(0.5f);
            // The snapshot is taken after a further wait, so it reflects the finished equips.
            Loadout owned = Loadout.Owned(p);
            // The group entry text comes from classifying the shield in the off-hand slot, with
            // the third argument set to true.
            Line(string.Format("  godmode signs: worn {0}, group entry \"{1}\" on the sheet",
                shieldWorn,
                owned.Classify(Slot.Off, shield, true)));

            // The ground and power totals are read only when the snapshot has a character entry.
            if (owned.Has("character"))
            {
                Line("  ground " + owned.ForCharacter[Stat.GroundBlockBonus].ToString(CultureInfo.InvariantCulture)
                    + ", power " + owned.ForCharacter[Stat.SetMemberDamage].ToString(CultureInfo.InvariantCulture));
            }

            yield return Shot("godmode-signs-sheet", 0.4f);
            // The hover target key is "set-" followed by the set's Id, so the tooltip shot depends
            // on the looks view naming its entries that way.
            yield return HoverShot(FindLooksView(), "set-" + vikingSet.Id, "godmode-signs-set");
            yield return W(0.5f);

            if (shieldWorn)
            {
                p.UnequipItem(shield, true);
            }

            foreach (ItemDrop.ItemData piece in kit)
            {
                // A piece is unequipped and removed only when some item with its shared name is
                // still in the inventory.
                if (p.GetInventory().FindItem(piece.m_shared.m_name) != null)
                {
                    p.UnequipItem(piece, true);
                    p.GetInventory().RemoveItem(piece);
                }
            }

            // Rows with no arguments is called after the cleanup, and then the progression tick
            // runs before the pass is reported.
            Rows();
            ProgressionTick.Run();
            Line("  godmode signs: done");
            SelfTest.Kill("godmode passed: signs");
        }

        /// <summary>Presses the alternate attack and holds the block for the local player while the flags are set.</summary>
        private static void S18Ctl(Player __instance, ref bool secondaryAttack, ref bool block, ref bool blockHold)
        {
            // This is a Harmony prefix on Player.SetControls, and the ref parameters rewrite the
            // inputs before the original method reads them. Other characters pass through
            // unchanged.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // s18Alt lasts one shot: it is cleared on the first call that consumes it, and
            // S18Press watches for that clear to know the press has gone through.
            if (s18Alt)
            {
                secondaryAttack = true;
                s18Alt = false;
            }

            // s18Block is not cleared here, so block and blockHold stay set on every call until
            // the caller turns the flag off.
            if (s18Block)
            {
                block = true;
                blockHold = true;
            }
        }

        /// <summary>Notes the stand-in attacker's trigger and, for a parry, raises the shield right then.</summary>
        private static void S18Trigger(Attack __instance)
        {
            // Only swings by the character stored in s18Attacker count; every other attack, or a
            // missing attacker, is ignored.
            if (__instance == null || s18Attacker == null || __instance.m_character != s18Attacker)
            {
                return;
            }

            // The trigger is noted before the local player check, so s18Triggered is set even when
            // there is no local player.
            s18Triggered = true;
            Player local = Player.m_localPlayer;

            if (local == null)
            {
                return;
            }

            // For a parry the block is raised at the swing's trigger with a near-zero block timer,
            // while the held-block case raises it well before the swing (see S18Thorns).
            if (s18ParryOnTrigger)
            {
                s18Block = true;
                local.m_blocking = true;
                local.m_blockTimer = 0.01f;
            }
        }

        /// <summary>Counts a block the local player won.</summary>
        private static void S18Blocked(Humanoid __instance, bool __result)
        {
            // This is a postfix on Humanoid.BlockAttack, and __result is that method's return
            // value, so only blocks it reported as successful for the local player are counted.
            if (__result && __instance == Player.m_localPlayer)
            {
                s18Blocks++;
            }
        }

        /// <summary>Counts the local player's hits on the current target and what they carried.</summary>
        private static void S18Hit(Character __instance, HitData hit)
        {
            // This prefix on Character.Damage runs before the original method, so the total is
            // read from the HitData as the local player's hit arrives on s18Target.
            if (__instance == null || __instance != s18Target || hit == null || hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }

            s18Hits++;
            s18HitDamage += hit.GetTotalDamage();
        }

        /// <summary>
        /// Shield bash (t1106/t1108) and thorns on block (t1104).
        /// </summary>
        private static System.Collections.IEnumerator Shields1018(Player p)
        {
            // ErrStart is paired with the ErrStop in the final line of this step.
            ErrStart();
            // The patches share this Harmony id so that UnpatchSelf in the finally block removes
            // only them.
            Harmony extra = new Harmony("pov.selftest.shields1018");

            try
            {
                // A patch that fails to install is reported and the step goes on, so the sub-tests
                // can then run with fewer hooks in place.
                try
                {
                    // these patches stand in for a button the probe never presses: Player.SetControls
                    // gets the alternate attack and block flags, Humanoid.BlockAttack counts a block
                    // that succeeded, and the other two watch the boar's swing and the player's hits.
                    extra.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
                                prefix: new HarmonyMethod(typeof(SelfTest), nameof(S18Ctl)) { priority = Priority.Last });
                    // BlockAttack is looked up by its string name, where the other targets use
                    // nameof.
                    extra.Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack"),
                                postfix: new HarmonyMethod(typeof(SelfTest), nameof(S18Blocked)) { priority = Priority.Last });
                    // The prefixes run with First priority so they see the attack and the hit
                    // before other prefixes run; the postfixes use Last so they read the final
                    // result.
                    extra.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)),
                                prefix: new HarmonyMethod(typeof(SelfTest), nameof(S18Trigger)) { priority = Priority.First });
                    extra.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                                prefix: new HarmonyMethod(typeof(SelfTest), nameof(S18Hit)) { priority = Priority.First });
                }
                catch (Exception e)
                {
                    Line("  ! patches: " + e.Message);
                }

                yield return Safe("t1106/t1108 shield bash by the alternate attack button", S18Bash(p));

                // The input flags are reset and Clear runs between the two sub-tests, so a press
                // left pending by the bash cannot leak into the thorns test.
                s18Alt = s18Block = false;
                Rows();
                Clear(p);
                yield return Safe("t1104 thorns on block from an item", S18Thorns(p));
            }
            finally
            {
                // This cleanup runs when the iterator finishes or is disposed, and it resets every
                // flag the patches read before unpatching.
                s18Alt = s18Block = false;
                s18Attacker = null;
                s18ParryOnTrigger = false;
                extra.UnpatchSelf();
                Rows();
            }

            Line("  errors: " + ErrStop());

            // Any failure to write the notes file is swallowed, so it never fails the step.
            try { File.WriteAllText(ntBase + "-shields1018.txt", nt.ToString()); } catch { }
        }

        /// <summary>
        /// A boar spawned in front of the player, facing them, with enough health to outlast every swing.
        /// </summary>
        private static Character S18Boar(Player p, float ahead)
        {
            // The forward vector is flattened to the horizontal plane, so the boar spawns straight
            // ahead at the player's height offset rather than up or down a slope.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // The spawn faces -fwd, which points the boar back at the player.
            Character boar = RcSpawn("Boar", p.transform.position + fwd * ahead, -fwd);

            if (boar != null)
            {
                // Max health is raised before health so that the 10000 value is not capped by the
                // boar's normal maximum.
                boar.SetMaxHealth(10000f);
                boar.SetHealth(10000f);
            }

            return boar;
        }

        /// <summary>The alternate attack, the way the button sends it: full stamina, then one input frame.</summary>
        private static IEnumerator S18Press(Player p)
        {
            // Stamina is refilled first so a lack of stamina can't be why the alternate attack
            // fails to start.
            p.AddStamina(p.GetMaxStamina());
            s18Alt = true;

            // The loop waits at most 6 physics steps for S18Ctl to consume the flag; if it is
            // never consumed, the flag stays true until the caller resets it.
            for (int i = 0; i < 6 && s18Alt; i++)
            {
                yield return new WaitForFixedUpdate();
            }

            // One more physics step gives the started attack time to land in m_currentAttack
            // before the caller reads it.
            yield return new WaitForFixedUpdate();
        }

        /// <summary>A shield and the weapon the player strikes with, for the bash.</summary>
        private static IEnumerator S18Bash(Player p)
        {
            Clear(p);
            // The Traverse reads ShieldOps' bashAttack field, so a bash can be told apart from the
            // weapon's own alternate attack.
            Traverse so = Traverse.Create(typeof(ShieldOps));
            (string weapon, string shield, bool mastery)[] combos =
            {
                ("SwordIron", "ShieldBronzeBuckler", true),
                (null, "ShieldWoodTower", true),
                ("MaceBronze", "ShieldBronzeBuckler", false)
            };

            // There are three combos: a sword with a buckler under mastery, no weapon with a
            // wooden tower under mastery, and a mace with a buckler without mastery, which should
            // fall back to the mace's own alternate.
            foreach ((string weapon, string shield, bool mastery) in combos)
            {
                Clear(p);
                // The MasteryBlock2 row is applied only for the mastery combos; the other combo
                // gets an empty row set.
                Rows(mastery
                    ? new[] { new Mod(Stat.MasteryBlock2, 1f, false) }
                    : Array.Empty<Mod>());

                ItemDrop.ItemData sh = Give(p, shield);
                yield return Wield(p, sh, 4f);
                // With no weapon, Wield is handed null.
                ItemDrop.ItemData w = weapon != null ? Give(p, weapon) : null;
                yield return Wield(p, w, 4f);
                yield return W(0.5f);

                Character boar = S18Boar(p, 1.6f);

                if (boar == null)
                {
                    // A failed spawn ends the whole bash test, skipping any combos that remain.
                    yield break;
                }

                yield return W(1f);
                Calm(new List<Character> { boar });

                // the player must face the boar, so the bash goes where the strike will go
                yield return RcAimAt(p, boar.GetCenterPoint());

                // The health, distance and height are baselines for the report, and the hit
                // counters are zeroed so they count only this press.
                float h0 = boar.GetHealth();
                float dist = Vector3.Distance(boar.transform.position, p.transform.position);
                float up = boar.transform.position.y - p.transform.position.y;
                s18Target = boar;
                s18Hits = 0;
                s18HitDamage = 0f;
                yield return S18Press(p);

                Attack attack = p.m_currentAttack;
                // An attack counts as a bash only when it is the very instance stored in
                // ShieldOps' bashAttack field.
                bool bash = attack != null && so.Field("bashAttack").GetValue<Attack>() == attack;
                // The shield's damage is taken from the item itself, and it falls back to all
                // zeros if there is no shield.
                HitData.DamageTypes damage = sh != null ? sh.GetDamage() : default(HitData.DamageTypes);

                yield return W(1.6f);

                float hurt = h0 - boar.GetHealth();
                // For example, a block power of 10 and a bash.damage of 0.5 give 5, while a
                // product under 1 is raised to 1.
                float expect = Mathf.Max(1f, RcPower(sh) * Tunables.Of("bash.damage"));

                Line(string.Format("  t1106 {0} + {1}, mastery {2}: alternate started {3}, anim '{4}', strikes with {5}, is a shield bash {6}, shield damage blunt {7:0}, boar {8:0.0} m away ({9:0.0} m up), hits on it {10} carrying {11:0.#}, boar lost {12:0.0}",
                    weapon ?? "no weapon", shield, B(mastery), B(attack != null), attack?.m_attackAnimation, attack?.m_weapon != null ? attack.m_weapon.m_shared.m_name : "-", B(bash), damage.m_blunt, dist, up, s18Hits, s18HitDamage, hurt)
                    + (mastery
                        ? string.Format(" (expected True, unarmed_attack1, the shield, True, blunt {0:0} = block power x bash.damage, hurt)", expect)
                        : " (expected True, the weapon's own alternate, the weapon, False)"));

                // The test waits up to 3 seconds for the attack to end before dropping the target,
                // so later hits are not counted on it.
                yield return RcAttackEnd(p, 3f);
                s18Target = null;
                Gone(new List<Character> { boar });
            }
        }

        /// <summary>
        /// Thorns on block, under t1104. An item's affix on the shield must hang under On Blocking, so
        /// a shield not raised reads nothing and a raised one reads it; then a boar's swing is taken
        /// on a held block and on a parry, and the boar must lose health each time.
        /// </summary>
        private static IEnumerator S18Thorns(Player p)
        {
            Clear(p);
            Rows();
            ItemDrop.ItemData shield = Give(p, "ShieldBronzeBuckler");
            ItemDrop.ItemData club = Give(p, "Club");

            if (shield == null)
            {
                yield break;
            }

            // The envelope written to the shield carries a single T5 prefix affix aimed at the
            // character, with one raw mod of value 20 and rolled 20.
            new PassiveTree.Loot.GearEnvelope
            {
                Guid = "t1104",
                ItemLevel = 77,
                Affixes = { new PassiveTree.Loot.GearEnvelope.Affix
                {
                    Def = "tree.thorns-blocking.st",
                    Tier = "T5",
                    Place = PassiveTree.Loot.LootCatalog.Place.Prefix,
                    Target = PassiveTree.Loot.LootCatalog.Target.Character,
                    Mods = { new PassiveTree.Loot.GearEnvelope.RawMod { Stat = 567, Form = 0, Value = 20f, Rolled = 20f } }
                } }
            }.Write(shield);

            // the envelope is read back straight away, so the item's cached affixes are dropped first
            ItemAffixes.Invalidate(shield);

            // The shield is equipped after the envelope is written and the cache cleared, so the
            // equip sees the new affix.
            p.EquipItem(shield, true);

            if (club != null)
            {
                p.EquipItem(club, true);
            }

            yield return W(0.6f);

            StatSet stats = Progress.Current.Stats;
            // The condition comes from the first mod of the first affix, and a default Mod is used
            // when the shield has no affixes.
            Mod row = PassiveTree.Loot.GearEnvelope.Of(shield).Affixes.Count > 0 ? PassiveTree.Loot.GearEnvelope.Of(shield).Affixes[0].ModAt(0) : default;
            // Thorns is read once idle and once with NowBlocking forced on, and the flag is put
            // back at once, so the report expects 0 and then 20.
            float idle = Combat.Thorns.Amount(stats);

            // the blocking condition is raised directly here
            Conditions.NowBlocking = true;
            float raised = Combat.Thorns.Amount(stats);
            Conditions.NowBlocking = false;
            Line(string.Format("  t1104 affix on the shield: condition {0}; thorns idle {1:0.#}, while blocking {2:0.#} (expected Blocking, 0, 20)", row.Cond, idle, raised));

            // God mode keeps the boar's swings from hurting the player across both passes.
            p.SetGodMode(true);

            // The first pass uses a held block and the second a parry, and each pass gets a fresh
            // boar.
            foreach (bool parry in new[] { false, true })
            {
                Character boar = S18Boar(p, 1.4f);

                if (boar == null)
                {
                    yield break;
                }

                yield return W(1f);
                Calm(new List<Character> { boar });
                yield return RcAimAt(p, boar.GetCenterPoint());

                float h0 = boar.GetHealth();
                int b0 = s18Blocks;
                // Baselines: the block count and the time since the last parry. A parry during
                // this pass drops the Since value below parry0.
                float parry0 = Events.Since(Trigger.Parry);
                bool real = false;
                s18Attacker = boar;
                s18ParryOnTrigger = parry;
                s18Triggered = false;
                // The held block raises the shield at once, while the parry leaves it down so that
                // S18Trigger raises it at the boar's trigger.
                s18Block = !parry;

                // a held block raises the shield before the boar swings
                if (!parry)
                {
                    yield return W(0.6f);
                }

                bool swung = false;

                // Up to 3 swings are tried, each waiting at most 2.5 seconds in 0.05-second steps,
                // and both loops stop at the first new block.
                for (int tries = 0; tries < 3 && s18Blocks == b0; tries++)
                {
                    // the boar is turned to the player and put back in front of the shield before each swing
                    Vector3 away = p.transform.position - boar.transform.position;
                    away.y = 0f;

                    if (away.sqrMagnitude > 0.01f)
                    {
                        boar.transform.rotation = Quaternion.LookRotation(away.normalized);
                        boar.SetLookDir(away.normalized, 0f);
                    }

                    // Before every swing the boar is moved back to 1.4 m in front of the player,
                    // so a boar that drifted still swings into the shield.
                    RcPut(boar, p.transform.position + p.transform.forward * 1.4f);
                    // swung is OR-ed across tries, so it reports whether any try started an
                    // attack.
                    swung |= ((Character)(Humanoid)boar).StartAttack(p, false);

                    for (float t = 0f; t < 2.5f && s18Blocks == b0; t += 0.05f)
                    {
                        yield return W(0.05f);
                    }
                }

                real = s18Blocks > b0;

                string how = "boar's own attack (started " + B(swung) + ", trigger " + B(s18Triggered) + ")";

                // When no real block was counted, a 10-slash hit from the boar is applied
                // directly, with a 0.01 timer for a parry and 1 for a held block. The pass still
                // needs real, so this path is reported as a failure.
                if (!real)
                {
                    how += ", ! did not land - fallback p.Damage";
                    s18Block = true;
                    p.m_blocking = true;
                    p.m_blockTimer = parry ? 0.01f : 1f;
                    HitData hit = new HitData
                    {
                        m_point = p.GetCenterPoint() + p.transform.forward * 0.4f,
                        m_dir = -p.transform.forward,
                        m_blockable = true,
                        m_dodgeable = true,
                        m_hitType = HitData.HitType.EnemyHit
                    };
                    hit.m_damage.m_slash = 10f;
                    hit.SetAttacker(boar);
                    p.Damage(hit);
                }

                yield return W(0.4f);
                s18Block = false;
                s18Attacker = null;
                s18ParryOnTrigger = false;

                // A parry counts only if the time since the last parry fell below its start value
                // and is under 3 seconds.
                bool wasParried = Events.Since(Trigger.Parry) < parry0 && Events.Since(Trigger.Parry) < 3f;
                float hurt = h0 - boar.GetHealth();
                // A pass needs a real boar hit, a new block, the parry result matching this pass,
                // and some health lost by the boar.
                bool pass = real && s18Blocks > b0 && wasParried == parry && hurt > 0f;

                Line(string.Format("  t1104 {0}: {1}, blocked {2}, parried {3}, boar lost {4:0.0} (expected a real boar hit, blocked True, parried {5}, > 0){6}",
                    parry ? "parry" : "held block", how, B(s18Blocks > b0), B(wasParried), hurt, B(parry), pass ? "" : "  ! FAIL"));
                Gone(new List<Character> { boar });
                yield return W(0.5f);
            }
        }

        /// <summary>
        /// Shields 1020: block caps for the buckler, wooden and kite shields across blocking levels,
        /// blocked hits, and the fire an unblocked strike carries.
        /// </summary>
        private static IEnumerator Shields1020Step(Player p)
        {
            // ErrStart is paired with the ErrStop after the finally block.
            ErrStart();

            Clear(p);
            p.SetGodMode(true);

            ItemDrop.ItemData buckler = Give(p, "ShieldBronzeBuckler");
            ItemDrop.ItemData wooden  = Give(p, "ShieldWoodTower");
            ItemDrop.ItemData kite    = Give(p, "ShieldBronzeTower");

            // All three shields are required, and god mode is turned back off before the early
            // exit.
            if (buckler == null || wooden == null || kite == null)
            {
                Line("  ! the shields are not in the catalog");
                p.SetGodMode(false);
                yield break;
            }

            // The Damage and Setup postfixes are the probes that fill shFire and shBlunt for the
            // unblocked line.
            Harmony extra = new Harmony("pov.selftest.shields1020");

            try
            {
                extra.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                            postfix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsFireProbe)) { priority = Priority.Last });
                extra.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
                            postfix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsLaunchProbe)) { priority = Priority.Last });

                // The skill is set for each level by raising it by the difference; going from 10
                // to 112, for example, raises it by 102.
                int[] levels = { 1, 10, 112, 150, 177 };
                for (int i = 0; i < levels.Length; i++)
                {
                    p.RaiseSkill(Skills.SkillType.Blocking, levels[i] - p.GetSkillLevel(Skills.SkillType.Blocking));
                    yield return Cap(p, DurabilityOps.BlockCap(buckler), 20f);
                    yield return Cap(p, DurabilityOps.BlockCap(wooden),  20f, "thorns");
                }

                // Coming down from 177 to 112 passes a negative difference of -65 to RaiseSkill.
                p.RaiseSkill(Skills.SkillType.Blocking, 112 - p.GetSkillLevel(Skills.SkillType.Blocking));

                yield return Cap(p, DurabilityOps.BlockCap(kite), 30f, "kite");

                Line("  1020 cap: buckler " + DurabilityOps.BlockCap(buckler)
                    + ", wooden " + DurabilityOps.BlockCap(wooden)
                    + ", kite " + DurabilityOps.BlockCap(kite) + " (74 + 15 x 22 both ways)");

                Character target = SpawnDummy(p, 12f);

                // Leaving here still runs the finally block, which unpatches, ends god mode and
                // clears the player.
                if (target == null)
                {
                    Line("  ! no target spawned");
                    yield break;
                }

                // Stagger time is zeroed on the target and on the player, so that staggers between
                // the blocked hits don't carry over.
                target.SetStaggerTime(0f);
                p.m_nview.InvokeRPC("StaggerTime", 0f);

                float dummyStart = target.GetHealth();
                p.EquipItem(buckler, true);
                // The buckler block starts with a near-zero timer.
                p.m_blocking = true;
                p.m_blockTimer = 0.01f;

                HitData.DamageTypes h0 = wooden.GetDamage();
                HitData.DamageTypes z0 = buckler.GetDamage();
                // attack is the smaller m_damage of the wooden shield and the buckler, and it is
                // the base the wooden check adds its 30 to.
                float attack = Mathf.Min(h0.m_damage, z0.m_damage);

                HitData hit = BlockedHit(p, target.transform.position);
                yield return W(0.6f);

                HitData.DamageTypes hd = hit.m_damage;
                // The check holds when the hit's sum equals the wooden sum minus its m_damage; for
                // example, a sum of 40 with m_damage 10 needs a hit summing near 30, within 0.5.
                float clean = Mathf.Abs(Sum(h0) - Sum(hd) - h0.m_damage);
                Line(string.Format("  t1295 buckler: blocked {0}, the wooden shield's own write dealt {1:0.#}, the buckler dealt {2:0.#} — equal to the attack", FindInInventory(p, buckler.m_shared.m_name).m_blocked > 0, Sum(hd), Sum(h0)));

                if (!(clean < 0.5f))
                {
                    throw new InvalidOperationException("\n  t1295 wooden shield: wrote an attack into its own block result, dealing " + (Sum(hd) + h0.m_damage) + ", and a buckler should match it at " + Sum(h0));
                }

                p.EquipItem(wooden, true);
                hit = BlockedHit(p, target.transform.position);
                yield return W(0.6f);

                // For example, an attack of 5 expects the wooden-shield hit to sum to 35, within
                // 0.5.
                clean = Mathf.Abs(Sum(hit.m_damage) - (30f + attack));
                Line(string.Format("  t1295 wooden shield: blocked {0}, dealt {1:0.#} (blunt 30 over the attack's {2:0.#})", FindInInventory(p, wooden.m_shared.m_name).m_blocked > 0, Sum(hit.m_damage), attack));

                if (!(clean < 0.5f))
                {
                    throw new InvalidOperationException("\n  t1295 wooden shield: wrote an attack into its own block result, dealing " + (Sum(hit.m_damage) + h0.m_damage) + ", and a buckler should match it at " + Sum(h0));
                }

                // God mode and the block are turned off and both probes are zeroed, so the
                // unblocked strike starts from a clean reading.
                p.SetGodMode(false);
                shFire = 0f;
                shBlunt = 0f;
                p.EquipItem(wooden, true);
                p.m_blocking = false;

                Character dummy = SpawnDummy(p, 10f);
                float before = dummy.GetHealth();

                p.StartAttack(dummy, false);

                bool lured = false;

                // The dummy is polled for up to 80 steps of 0.05 seconds (4 seconds), and lured is
                // set once it is more than 11 m from the player.
                for (int i = 0; i < 80 && !lured; i++)
                {
                    yield return W(0.05f);

                    if (Vector3.Distance(dummy.transform.position, p.transform.position) > 10.5f + 0.5f)
                    {
                        lured = true;
                    }
                }

                yield return W(0.4f);

                Line(string.Format("  unblocked: blunt {0:0.#} (expected 0), fire {1:0.#} (25, wooden's ThornsDamage x (1 - 0.01 x 77))", shBlunt, shFire));
                Line(string.Format("  lure + damage: drawn in {0}, hit for {1:0.#}", B(lured), before - dummy.GetHealth()));

                if (!lured)
                {
                    throw new InvalidOperationException("\n  unblocked hit did not lure the enemy");
                }
            }
            finally
            {
                // The finally block runs even on the thrown checks, removing the probes and
                // resetting the player.
                extra.UnpatchSelf();
                p.SetGodMode(false);
                Clear(p);
            }
            Line("  errors: " + ErrStop());
        }

        /// <summary>Raise the shield the way a player's block does, strike the player, and return the hit it carried.</summary>
        private static HitData BlockedHit(Player p, Vector3 origin)
        {
            p.m_blocking = true;
            // The block timer is set to the game's start value, unlike the near-zero timers used
            // elsewhere in this document.
            p.m_blockTimer = p.GetBlockTimerStart();

            // The player's faction is set here and isn't changed back in this method.
            p.m_faction = Character.Faction.AnimalsVeg;

            // The hit lands 0.4 m in front of the origin and travels against the player's facing,
            // so it strikes the front where the raised shield is.
            HitData hit = new HitData
            {
                m_point = origin + p.transform.forward * 0.4f,
                m_dir = -p.transform.forward,
                m_blockable = true,
                m_dodgeable = true,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage.m_slash = 12f;
            // The hit is given no attacker.
            hit.SetAttacker(null);

            p.Damage(hit);
            // The same HitData is returned after Damage, so the caller reads whatever Damage left
            // in m_damage.
            return hit;
        }

        /// <summary>
        /// Spawns a burial ship with each cargo in front of the player and shots it from four sides,
        /// for a number of rounds (POV_LOOKS, default 8) with a pause between them.
        /// </summary>
        private static IEnumerator ShipLookStep(Player p)
        {
            ErrStart();
            // acBad is reset here, and the final line reports it as the problem count.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            Vector3 fw = Fw(p);
            Vector3 at = p.transform.position + fw * 14f;
            Vector3 home = p.transform.position;

            // The ship's spot 14 m ahead is dropped onto the solid ground height when one is found
            // within 1000.
            if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000))
            {
                at.y = ground;
            }

            // When POV_LOOKS is unset or not an integer, the count defaults to 8; a value of 0 or
            // below runs no rounds.
            int rounds = int.TryParse(Environment.GetEnvironmentVariable("POV_LOOKS") ?? "", out int parsed) ? parsed : 8;

            for (int round = 0; round < rounds; round++)
            {
                // The encounter layout is forgotten at the start of each round, before any ship is
                // spawned.
                Encounters.Layout.Forget();
                Line(string.Format("  -- round {0} {1:HH:mm:ss}", round, DateTime.Now));

                foreach (Encounters.BurialShip.Cargo cargo in new[] { Encounters.BurialShip.Cargo.Warrior, Encounters.BurialShip.Cargo.Jarl })
                {
                    // The yaw is taken from -fw, so the ship faces back toward the player, and the
                    // spawn uses Hazard.None and 3.
                    Encounters.BurialShip ship = Encounters.BurialShip.SpawnAt(at, Quaternion.LookRotation(-fw).eulerAngles.y, cargo, Encounters.BurialShip.Hazard.None, 3, false);
                    yield return W(1.5f);

                    // The part bounds are logged for the Warrior cargo only; each part's box
                    // starts from its first renderer, grows over all of them, and its centre is
                    // given in the ship's local space.
                    if (cargo == Encounters.BurialShip.Cargo.Warrior)
                    {
                        foreach (Transform part in ship.transform)
                        {
                            Renderer[] renderers = part.GetComponentsInChildren<Renderer>();

                            if (renderers.Length != 0)
                            {
                                Bounds bounds = renderers[0].bounds;

                                foreach (Renderer r in renderers)
                                {
                                    bounds.Encapsulate(r.bounds);
                                }

                                Vector3 centre = ship.transform.InverseTransformPoint(bounds.center);
                                Line("  part " + part.name + ": centre " + centre.ToString("0.00") + " size " + bounds.size.ToString("0.00") + " (ground at 0)");
                            }
                        }
                    }

                    GameCamera cam = GameCamera.instance;

                    if (cam != null)
                    {
                        cam.m_distance = 9f;
                    }

                    for (int k = 0; k < 4; k++)
                    {
                        // The four views sit at 25, 115, 205 and 295 degrees from forward, each 13
                        // m out from the ship and snapped to the ground.
                        Vector3 dir = Quaternion.Euler(0f, k * 90f + 25f, 0f) * fw;
                        Vector3 stand = ship.transform.position - dir * 13f;

                        if (ZoneSystem.instance.GetSolidHeight(stand, out float standHeight, 1000))
                        {
                            stand.y = standHeight;
                        }

                        Move(p, stand + Vector3.up * 0.2f);
                        // The look direction aims 0.5 m above the ship's origin, with a downward
                        // 0.25 added on top of the unit vector.
                        p.SetLookDir((ship.transform.position + Vector3.up * 0.5f - stand).normalized + Vector3.down * 0.25f, 0f);
                        yield return W(ArenaFlat);
                        yield return Shot(string.Format("shiplook-r{0}-{1}-{2}", round, cargo.ToString().ToLowerInvariant(), k), 0.2f);
                    }

                    // Each ship is destroyed through ZNetScene before the next cargo spawns, so
                    // the two cargos never stand at the spot together.
                    ZNetScene.instance.Destroy(ship.gameObject);
                    yield return W(0.5f);
                }

                Move(p, home);
                Line(string.Format("  -- round {0} done {1:HH:mm:ss}", round, DateTime.Now));

                // A 70-second pause separates the rounds but is skipped after the last one.
                if (round < rounds - 1)
                {
                    yield return W(70f);
                }
            }

            Clear(p);
            Line("  shiplook: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
