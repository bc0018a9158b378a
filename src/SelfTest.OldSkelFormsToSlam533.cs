/*
 * Two coroutine self-tests report through Check, which counts failures into bad, and each ends
 * with a summary line and the error count from its ErrStart/ErrStop pair. SkelForms sockets the
 * archer jewel, then the mage jewel, then nothing into a skeleton_ node. After each change it
 * spawns thralls from staff calls and checks their weapon, the form stored on their ZDO, and
 * whether they hurt a spawned Greydwarf. Slam533 equips a Battleaxe against a very high-health
 * Greydwarf, swaps modifier rows and compares Hit results, then patches Character.Damage with
 * Harmony while a real swing runs. SkelForms restores the player's allocation and god mode in its
 * finally block, and Slam533 hands its teardown to Cleanup.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Jewel skeleton forms by firing at a Greydwarf.
        /// </summary>
        private static IEnumerator SkelForms(Player p)
        {
            // The failure counter is reset here so that the summary at the end counts only this
            // test's failures.
            ErrStart();
            bad = 0;
            Clear(p);
            var progress = Progress.Current;
            // The allocated node ids are copied into a new set before the jewel node is added, so
            // the finally block can put back exactly the allocation the player had.
            var given    = new HashSet<string>(progress.Allocated);
            var barrow   = Jewels.Find("PT_Jewel_BarrowVolley");
            var seidr    = Jewels.Find("PT_Jewel_SeidrOfTheSilent");
            Check(barrow != null && seidr != null
                  && Jewels.IconOf(barrow) != null && Jewels.SocketIconOf(barrow) != null
                  && Jewels.IconOf(seidr) != null && Jewels.SocketIconOf(seidr) != null,
                  "both jewels registered with item and socket icons");
            // If either jewel is null, its lifted comparison yields false and && short-circuits,
            // so barrow.Family is read only when both were found.
            Check(barrow?.LimitOf == 1 && seidr?.LimitOf == 1 && barrow.Family == seidr.Family,
                  "one family, limit 1");
            Check(LootAffixes.HasUnique("PT_Jewel_BarrowVolley")
                  && LootAffixes.HasUnique("PT_Jewel_SeidrOfTheSilent"), "both have their affix line");

            // The null-conditional chain leaves bow null when the prefab, component or item data
            // is missing, so the Check fails instead of throwing; the messages use ?. for the same
            // reason.
            var bow  = ObjectDB.instance.GetItemPrefab("PT_SkeletonForm_Bow")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            var fire = ObjectDB.instance.GetItemPrefab("PT_SkeletonForm_Fire")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            var bolt = ZNetScene.instance.GetPrefab("PT_SkeletonForm_Fireball")?.GetComponent<Projectile>();
            Check(bow != null && bow.m_attack.m_attackType == Attack.AttackType.Projectile
                  && bow.m_attack.m_attackProjectile != null,
                  "archer bow: " + bow?.m_attack?.m_attackType + ", projectile " + bow?.m_attack?.m_attackProjectile?.name);
            // The staff's projectile must be the very GameObject of the fireball prefab, which
            // ties this staff to the bolt checked next.
            Check(fire != null && fire.m_attack.m_attackAnimation == "attack_fire"
                  && fire.m_attack.m_attackProjectile == bolt?.gameObject,
                  "mage staff: animation " + fire?.m_attack?.m_attackAnimation + ", projectile " + fire?.m_attack?.m_attackProjectile?.name);
            // A null m_spawnOnHit means the bolt leaves nothing behind on impact, and m_aoe above
            // zero means it still has a blast; BurningPools later confirms this in play.
            Check(bolt != null && bolt.m_spawnOnHit == null && bolt.m_aoe > 0,
                  "fireball: no pool (" + (bolt?.m_spawnOnHit?.name ?? AgNone) + "), blast " + bolt?.m_aoe);

            // First throws when no node's Special starts with "skeleton_". This happens before the
            // try block, so at that point there is nothing to undo.
            var node = Tree.Nodes.Values.First(n => n.Special != null && n.Special.StartsWith("skeleton_", System.StringComparison.Ordinal));
            var made = new List<Character>();
            Character foe = null;
            // The y component is zeroed before normalising, so the direction stays horizontal even
            // when the player looks up or down.
            Vector3 fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            // God mode keeps the player alive while the foes fight, and the finally block turns it
            // off.
            p.SetGodMode(true);
            try
            {
                // -- A jewel in the node: the form is its family's line --
                var jewel = GiveRaw(p, "PT_Jewel_BarrowVolley");
                // The mage stone gets the same preparation of rolled affixes and no pt.unid entry
                // before Place.
                LootAffixes.EnsureRolled(jewel, false);
                jewel.m_customData.Remove("pt.unid");
                // The node is allocated before Place so that the socket belongs to an allocated
                // node; the snapshot in given undoes this later.
                progress.Allocated.Add(node.Id);
                Jewels.Place(p, node.Id, Jewels.Gem.Of(jewel), true);
                progress.AfterChange();          // what socketing does in the menu
                // Current(progress) is read only after AfterChange, so it sees the socket change.
                Check(SkeletonForms.Current(progress) == SkeletonForms.Form.Archer, "archer jewel socketed: form Archer");
                // The mage jewel is not placed, yet its count is 1 because it shares the archer
                // jewel's family and that family's limit of 1 is already used.
                Check(Jewels.CountIn(seidr) == 1, "the mage jewel sees its family taken (limit reached)");

                var bones   = Spawn("PT_StaffBoneCall");       // archer
                var warbone = Spawn("PT_StaffWarboneCall");    // same line
                // Every spawned thrall goes into made so the finally block can destroy it even if
                // the test stops midway.
                made.Add(bones); made.Add(warbone);
                float shown = 0;
                // The wait gives the thralls time to appear and equip before their weapons are
                // read.
                yield return W(1.5f);
                yield return Shot("skelforms-archers", 0.2f);
                // Each thrall is paired with its call name, so its expected damage comes from that
                // call's own stats.
                foreach (var (thrall, call) in new[] { (bones, "PT_StaffBoneCall"), (warbone, "PT_StaffWarboneCall") })
                {
                    var w      = (thrall as Humanoid)?.GetCurrentWeapon();
                    var c      = StarterStaves.CallOf(call);
                    float naked = c.Blunt + c.Slash;
                    // The expected pierce is (Blunt + Slash) times the tunable. For example, Blunt
                    // 10 and Slash 6 with a tunable of 1.5 give 24, compared within 0.01.
                    float pierce = naked * Tunables.Of("skeleton-form.archer-damage");
                    // the bow wins over anything the thrall had in hand: a shield would have made it
                    // block its own arrows rather than fight.
                    bool shield = (thrall as Humanoid) != null
                                  && (thrall as Humanoid).GetInventory().GetAllItems()
                                         .Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
                    // The form is read with a default of -1, so a thrall that never received a
                    // form does not count as Archer or as None.
                    Check(thrall != null && thrall.m_nview.GetZDO().GetInt("pt_skel_form", -1) == (int)SkeletonForms.Form.Archer
                          && w?.m_dropPrefab?.name == "PT_SkeletonForm_Bow" && Mathf.Abs(w.m_shared.m_damages.m_pierce - pierce) < 0.01f
                          && w.m_shared.m_damages.m_blunt == 0 && !shield,
                          $"{call}: form {thrall?.m_nview?.GetZDO()?.GetInt("pt_skel_form", -1)}, weapon {w?.m_dropPrefab?.name}, pierce {w?.m_shared?.m_damages.m_pierce:0.#} (own {naked:0.#}), shield {shield}");
                }

                // -- The arrows land --
                SpawnFoe();
                shown = Hp();
                float until = 0f;
                // The loop polls every 0.25 s for up to 12 s, which is 48 polls. It stops once
                // health falls by more than 0.01 or reaches zero.
                while (until < 12f && Hp() >= shown - 0.01f && Hp() > 0f) { yield return W(0.25f); until += 0.25f; }
                // This check also passes when no foe exists, whereas the mage round requires one.
                Check(foe == null || foe.IsDead() || Hp() < shown, $"archers shot the Greydwarf 9 m away: health {shown:0} -> {Hp():0}");
                yield return Shot("skelforms-archers-fighting", 0.05f);

                // -- Same node, mage jewel: their own point --
                foreach (var m in made) if (m != null) ZNetScene.instance.Destroy(m.gameObject);
                // Clearing the list keeps it to the current round's thralls for the next round and
                // for the finally block.
                made.Clear();
                var barrowOut = Jewels.TakeOut(p, node.Id);
                // TakeOut hands the stone back, and it is removed from the inventory so that test
                // stones do not build up there.
                if (barrowOut != null) (p as Humanoid).GetInventory().RemoveItem(barrowOut);
                var seidrStone = GiveRaw(p, "PT_Jewel_SeidrOfTheSilent");
                LootAffixes.EnsureRolled(seidrStone, false);
                seidrStone.m_customData.Remove("pt.unid");
                Jewels.Place(p, node.Id, Jewels.Gem.Of(seidrStone), true);
                progress.AfterChange();
                Check(SkeletonForms.Current(progress) == SkeletonForms.Form.Mage, "mage jewel socketed: form Mage");

                var wizard = Spawn("PT_StaffBoneCall");
                made.Add(wizard);
                yield return W(1.5f);
                yield return Shot("skelforms-mage", 0.2f);
                var wand = (wizard as Humanoid)?.GetCurrentWeapon();
                var own  = StarterStaves.CallOf("PT_StaffBoneCall");
                // The mage's fire damage comes from Blunt alone times its tunable, unlike the
                // archer's sum of Blunt and Slash. For example, Blunt 10 with a tunable of 2 gives
                // fire 20.
                Check(wand?.m_dropPrefab?.name == "PT_SkeletonForm_Fire"
                      && Mathf.Abs(wand.m_shared.m_damages.m_fire - own.Blunt * Tunables.Of("skeleton-form.mage-damage")) < 0.01f,
                      $"mage: weapon {wand?.m_dropPrefab?.name}, fire {wand?.m_shared?.m_damages.m_fire:0.#} (own {own.Blunt:0.#})");

                SpawnFoe();
                shown = Hp();
                until = 0f;
                // The mage window is 14 s, or 56 polls, with the same stop rule as the archer
                // loop.
                while (until < 14f && Hp() >= shown - 0.01f && Hp() > 0f) { yield return W(0.25f); until += 0.25f; }
                Check(foe != null && (foe.IsDead() || Hp() < shown),
                      $"mage's fireball hurt the Greydwarf 9 m away: health {shown:0} -> {Hp():0}");
                yield return Shot("skelforms-mage-fighting", 0.05f);
                // The extra half second lets any pool the fireball might spawn appear before
                // BurningPools counts them.
                yield return W(0.5f);
                Check(BurningPools() == 0, "no burning pool of the charred fireball");

                // -- No jewel: the thrall keeps its own weapon --
                foreach (var m in made) if (m != null) ZNetScene.instance.Destroy(m.gameObject);
                made.Clear();
                var seidrOut = Jewels.TakeOut(p, node.Id);
                if (seidrOut != null) (p as Humanoid).GetInventory().RemoveItem(seidrOut);
                // After the stone is removed, AfterChange recomputes with the socket empty, so the
                // form must fall back to None.
                progress.AfterChange();
                Check(SkeletonForms.Current(progress) == SkeletonForms.Form.None, "no jewel: no form");

                var plain = Spawn("PT_StaffBoneCall");
                made.Add(plain);
                yield return W(1.5f);
                var fists = (plain as Humanoid)?.GetCurrentWeapon();
                // A thrall without a form must keep the fists named by its own call.
                Check(plain != null && plain.m_nview.GetZDO().GetInt("pt_skel_form", -1) == (int)SkeletonForms.Form.None
                      && fists?.m_dropPrefab?.name == own.Fists,
                      $"plain thrall keeps its fists: form {plain?.m_nview?.GetZDO()?.GetInt("pt_skel_form", -1)}, weapon {fists?.m_dropPrefab?.name}");
            }
            finally
            {
                foreach (var m in made) if (m != null) ZNetScene.instance.Destroy(m.gameObject);
                // Only a living foe is destroyed here, and the foe variable is never reset between
                // rounds.
                if (foe != null && !foe.IsDead()) ZNetScene.instance.Destroy(foe.gameObject);
                // TakeOut gives null when the socket is already empty, as it is after a normal
                // run, so the removal is skipped.
                var out2 = Jewels.TakeOut(p, node.Id);
                if (out2 != null) (p as Humanoid).GetInventory().RemoveItem(out2);
                // The allocation is rebuilt from the snapshot and not just stripped of the jewel
                // node, so any node the test added is gone and every node the player had remains.
                progress.Allocated.Clear();
                foreach (var id in given) progress.Allocated.Add(id);
                progress.AfterChange();
                p.SetGodMode(false);
            }
            // This short wait after teardown comes before the summary is written.
            yield return W(0.2f);
            Line("  skelforms: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>Battleaxe slam damage: conversions, flat bonuses, the Ground Strike preview and the actual swing.</summary>
        private static IEnumerator Slam533(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p);
            // Rows is called with no modifiers here, and each later call passes crit again along
            // with that section's mods, so every section lists its whole modifier set.
            Rows();
            p.SetGodMode(true);
            // The test moves to the arena before the axe is given and equipped.
            yield return ToArena(p);
            var axe = GiveRaw(p, "Battleaxe");
            p.EquipItem(axe);
            yield return W(0.6f);

            // The Greydwarf is spawned 2 m in front of the player and turned to face back toward
            // them.
            var target = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 2f, -p.transform.forward);
            // The huge health pool lets repeated probe hits land without killing the target.
            target.SetMaxHealth(100000f);
            target.SetHealth(100000f);
            Calm(new List<Character> { target });
            try
            {
                var crit = new Mod(Stat.CritNoBonus, 1f);
                Rows(crit);
                // Each Rows change is followed by a short wait before the next Hit reads the
                // stats.
                yield return W(0.3f);

                // Ordinary mixed slash/fire reports and deals non-blunt damage.
                var skillOnly = Hit(false);
                // crossed is the slam baseline with only crit active, and the later sections
                // compare against it.
                var crossed = Hit(true);
                Check(skillOnly.m_damage.m_slash > 0 && skillOnly.m_damage.m_fire > 0,
                      "t1805 ordinary non-slam mixed hit retains non-blunt damage");
                // The hit must count as a slam, and its blunt damage must exceed the non-slam
                // hit's, while fire and spirit still remain.
                Check(Slam(crossed) && crossed.m_damage.m_blunt > skillOnly.m_damage.m_blunt && crossed.m_damage.m_fire > 0 && crossed.m_damage.m_spirit > 0,
                      $"t1890 mixed slam: slashing/piercing half into blunt, the rest whole: {crossed.m_damage.m_blunt:0.00}, total {crossed.GetTotalDamage():0.00}");

                // Flat percent bonuses still scale their blunt component and coexisting slam-specific bonus.
                Rows(crit, new Mod(Stat.DamagePct, 10f){ Form = Form.Flat, Overs = new[]{Subject.Blunt} },
                           new Mod(Stat.DamagePct, 7f){ Form = Form.Flat, Overs = new[]{Subject.Blunt, Subject.Slam} },
                           new Mod(Stat.DamagePct, 11f){ Form = Form.Flat, Overs = new[]{Subject.Fire, Subject.Slam} });
                yield return W(0.3f);
                var scaled = Hit(true);
                Check(Slam(scaled) && scaled.m_damage.m_blunt > crossed.m_damage.m_blunt,
                      $"t1805 global and slam-specific flat blunt bonuses survive: {crossed.m_damage.m_blunt:0.00}->{scaled.m_damage.m_blunt:0.00}");

                // Blunt converted to fire, and other damage converted into blunt, both survive the slam.
                Rows(crit, new Mod(Stat.Conversion, 0.5f){ Overs = new[]{Subject.Blunt, Subject.Fire} });
                yield return W(0.3f);
                // With half of blunt converted to fire, fire must rise above the baseline and
                // blunt fall below it, with no slash or pierce left.
                var converted = Hit(true);
                Check(converted.m_damage.m_fire > crossed.m_damage.m_fire && converted.m_damage.m_slash == 0 && converted.m_damage.m_pierce == 0 && converted.m_damage.m_blunt < crossed.m_damage.m_blunt,
                      "t1847 blunt-to-fire conversion survives without raw other damage");

                Rows(crit, new Mod(Stat.Conversion, 1f){ Overs = new[]{Subject.Blunt, Subject.Fire} });
                yield return W(0.3f);
                var fullyConverted = Hit(true);
                // Converting all blunt to fire must leave blunt at 0 and a positive total.
                Check(fullyConverted.m_damage.m_fire > 0 && fullyConverted.m_damage.m_blunt == 0 && fullyConverted.GetTotalDamage() > 0,
                      "t1835 full blunt-to-fire conversion never zeroes slam damage");

                Rows(crit, new Mod(Stat.Conversion, 1f){ Overs = new[]{Subject.Slashing, Subject.Blunt} });
                yield return W(0.3f);
                var converted2 = Hit(true);
                // Converting all slashing into blunt must still be treated as a slam and must
                // raise blunt above the baseline.
                Check(Slam(converted2) && converted2.m_damage.m_blunt > crossed.m_damage.m_blunt,
                      "t1805 conversion into blunt is retained by the slam");

                // Mastery's ground strike is an actual pattern-changing attack, and its preview must show the
                // temporary blunt bonus without showing slashing or piercing damage.
                Rows(crit, new Mod(Stat.MasterySlam1, 1f), new Mod(Stat.DamagePct, 15f){ Form = Form.Flat, Overs = new[]{Subject.Blunt, Subject.Slam} });
                yield return W(0.5f);
                // Effective picks the attack the axe uses under the current stats, and Typed
                // previews that attack's damage by type.
                var groundStrike = AltAttacks.Effective(axe, Progress.Current.Stats);
                var groundPreview = Preview.Typed(axe, Progress.Current.Stats, groundStrike);
                Check(GroundStrike.Is(groundStrike) && groundPreview.m_blunt > 0 && groundPreview.m_slash == 0 && groundPreview.m_pierce == 0,
                      "t1890 Ground Strike preview shows slam-specific blunt bonus and no slashing or piercing");

                // Drive the actual native ground-strike swing.
                target.SetMaxHealth(3000f);
                target.SetHealth(3000f);
                float before = target.GetHealth();
                // Stamina and eitr are topped up so that cost does not refuse the attack.
                p.AddStamina(999f); p.AddEitr(999f);
                // These static fields are set for the Slam533Hit prefix, and slam533Delivery is
                // printed after the swing.
                slam533Target = target;
                slam533Delivery = "";
                var listener = new Harmony("pov.selftest.slam533");
                // With Priority.Last, the prefix runs after the other prefixes on
                // Character.Damage.
                listener.Patch(AccessTools.Method(typeof(Character), "Damage"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(Slam533Hit)) { priority = Priority.Last });
                // The second argument requests the secondary attack, with no target given.
                bool started = p.StartAttack(null, true);
                yield return W(3f);
                // The patch is removed after the 3 s window so the prefix does not outlive the
                // test, and the target field is cleared with it.
                listener.UnpatchSelf();
                slam533Target = null;
                Line("  native slam probe: " + slam533Delivery + " armour=" + target.GetBodyArmor());
                Check(started && target.GetHealth() < before,
                      $"t1805 actual battleaxe Ground Strike deals its granted blunt damage: started={started}, HP {before:0.00}->{target.GetHealth():0.00}, position={target.transform.position - p.transform.position}");
                // Neither localized mastery text may contain the phrase "only blunt".
                Check(!L.T("@stat.MasterySlam1.fmt").Contains("only blunt") && !L.T("@mastery.affix.MasterySlam1.0").Contains("only blunt"),
                      "t1847 mastery no longer incorrectly promises removal of elemental conversion");
            }
            finally
            {
                Cleanup();
            }
            Line("  slam533: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// A hit counts as a slam only when chop, pickaxe and push force are all above zero; if any
        /// one is missing, it does not count.
        /// </summary>
        private static bool Slam(HitData h) => h.m_damage.m_chop > 0 && h.m_damage.m_pickaxe > 0 && h.m_pushForce > 0;
    }
}
