/*
 * Runs as a coroutine, pausing the game between checks, and first confirms that both jewels, their
 * prefabs and the fireball are registered. It then sockets the archer jewel in a free board node
 * and summons two calls, which must carry the bow and pierce damage derived from the call's own
 * damage. After they hurt the foe, it swaps in the mage jewel, checks fire damage, the bearer-only
 * Circle and the absence of fire pools, and finally summons a call with an empty socket. The
 * helpers share the static fields made, foe, fwd and bad. The finally block restores the gem
 * board, rows, summons, socket, allocated nodes and god mode even if a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each Found result feeds the one-line summary built from bad at the end, and every yield
        /// lets frames run so summons can spawn, equip and fight.
        /// </summary>
        private static IEnumerator SkeletonFormsStep(Player p)
        {
            ErrStart();
            // Reset here so the summary counts only this step's problems.
            bad = 0;
            Clear(p);
            Progress pr = Progress.Current;
            // A copy, not a reference: pr.Allocated gains the socket node and is cleared in
            // finally, so only a snapshot can put the original set back.
            HashSet<string> before = new HashSet<string>(pr.Allocated);

            // --- two jewels registered: items and sockets
            Jewels.Kind bow = Jewels.Find("PT_Jewel_BarrowVolley"), fire = Jewels.Find("PT_Jewel_SeidrOfTheSilent");
            Found(bow != null && fire != null
                  && Jewels.IconOf(bow) != null && Jewels.SocketIconOf(bow) != null
                  && Jewels.IconOf(fire) != null && Jewels.SocketIconOf(fire) != null, "both jewels registered with item and socket icons");
            // Both jewels have limit 1 and share a family, so one socketed jewel blocks the other,
            // which the check after socketing relies on.
            Found(bow != null && bow.LimitOf == 1 && fire != null && fire.LimitOf == 1 && bow.Family == fire.Family, "one family, limit 1");
            Found(LootAffixes.HasUnique("PT_Jewel_BarrowVolley") && LootAffixes.HasUnique("PT_Jewel_SeidrOfTheSilent"), "both have their affix line");

            // --- the prefabs that do it: a projectile on the bow, the real projectile, the blast
            ItemDrop.ItemData.SharedData bowForm = ObjectDB.instance.GetItemPrefab("PT_SkeletonForm_Bow")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            ItemDrop.ItemData.SharedData staffForm = ObjectDB.instance.GetItemPrefab("PT_SkeletonForm_Fire")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            Projectile fireballP = ZNetScene.instance.GetPrefab("PT_SkeletonForm_Fireball")?.GetComponent<Projectile>();
            Found(bowForm != null && bowForm.m_attack.m_attackType == Attack.AttackType.Projectile
                  && bowForm.m_attack.m_attackProjectile != null,
                  string.Format("archer bow: {0}, projectile {1}", bowForm?.m_attack?.m_attackType, bowForm?.m_attack?.m_attackProjectile?.name));
            // The projectile is compared by reference, so the staff must fire exactly the
            // registered fireball prefab and not a copy.
            Found(staffForm != null && staffForm.m_attack.m_attackAnimation == "attack_fire"
                  && staffForm.m_attack.m_attackProjectile == fireballP?.gameObject,
                  "mage staff: animation " + staffForm?.m_attack?.m_attackAnimation + ", projectile " + staffForm?.m_attack?.m_attackProjectile?.name);
            // A null m_spawnOnHit means nothing is left where it lands, while m_aoe above zero
            // gives the blast; the pool count near the end checks the same thing at runtime.
            Found(fireballP != null && fireballP.m_spawnOnHit == null && fireballP.m_aoe > 0f,
                  string.Format("fireball: no pool ({0}), blast {1}", fireballP?.m_spawnOnHit?.name ?? AgNone, fireballP?.m_aoe));

            // --- a board socket to hold the jewels
            Node g = Tree.Nodes.Values.First(n => n.MainClass == ClassId.None && n.Size[0] == StarterStaves.Size && n.Size[1] == StarterStaves.Size
                                               && n.Id != Tree.CentreId && !n.e_actives && !n.e_cluster && !StarterStaves.IsCallNode(n.Id));
            made = new List<Character>();
            foe = null;
            // Flattened to a horizontal unit vector for the spawn helpers, e.g. forward (0.6,
            // -0.8, 0) becomes (0.6, 0, 0) and then (1, 0, 0).
            fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            p.SetGodMode(true);
            // Saved before the rows and affixes change; finally parses it back, or builds a fresh
            // board when it is null.
            string cleanGem = PassiveTree.Gems.GemPlayer.Raw;
            try
            {
                // Calling Rows() with no rows in finally undoes these two mods.
                Rows(
                    new Mod(Stat.MaxEitrFlat, 3000f, false),
                    new Mod(Stat.CapacityFlat, 100f, false) { Overs = new[] { Subject.SkillBoard } });
                SetAffixes(new[] { "extra-projectile", "pierce", "wide" });

                // -- the archer jewel goes into the socket
                ItemDrop.ItemData bowBone = GiveRaw(p, "PT_Jewel_BarrowVolley");
                LootAffixes.EnsureRolled(bowBone, false);
                bowBone.m_customData.Remove("pt.unid");
                // The node is allocated before the jewel is placed, and AfterChange then lets
                // SkeletonForms.Current see the new state.
                pr.Allocated.Add(g.Id);
                Jewels.Place(p, g.Id, Jewels.Gem.Of(bowBone), true);
                pr.AfterChange();
                Found(SkeletonForms.Current(pr) == SkeletonForms.Form.Archer, "archer jewel socketed: form Archer");
                // The mage jewel is never placed, so a count of 1 can only come from the archer
                // jewel filling their shared family.
                Found(Jewels.CountIn(fire) == 1, "the mage jewel sees its family taken (limit reached)");

                Character bowCall = Wizard("PT_StaffBoneCall");
                Character warCall = Wizard("PT_StaffWarboneCall");
                yield return W(1.5f);

                // -- both calls come out skeleton archers with the bow, pierce from their own damage, and no shield
                yield return Shot("skelforms-archers", 0.2f);
                // Each summon is paired with its call id so the expected damage is read from that
                // call's own definition.
                foreach (var pair in new (Character c, string call)[] { (bowCall, "PT_StaffBoneCall"), (warCall, "PT_StaffWarboneCall") })
                {
                    var (c, call) = pair;
                    Humanoid h = c as Humanoid;
                    ItemDrop.ItemData w = h?.GetCurrentWeapon();
                    StarterStaves.Call def = StarterStaves.CallOf(call);
                    float own = def.Blunt + def.Slash;
                    // Example: Blunt 10 and Slash 6 give own 16, and a tunable of 0.5 makes the
                    // bow's pierce 8; blunt must then be 0, so the bow replaces rather than adds.
                    float bowPierce = own * Tunables.Of("skeleton-form.archer-damage");
                    bool shield = h != null && h.GetInventory().GetAllItems().Any(i => IsForm(i, out bool _));
                    // pt_skel_form is read from the summon's ZDO, where 1 marks an archer and the
                    // bare-tree check expects 0.
                    bool ok = c != null && c.m_nview.GetZDO().GetInt("pt_skel_form", -1) == 1
                              && w?.m_dropPrefab?.name == "PT_SkeletonForm_Bow"
                              && Mathf.Abs(w.m_shared.m_damages.m_pierce - bowPierce) < 0.01f
                              && w.m_shared.m_damages.m_blunt == 0f && !shield;
                    Found(ok, string.Format("{0}: form {1}, weapon {2}, pierce {3:0.#} (own {4:0.#}), shield {5}",
                          call, c?.m_nview?.GetZDO()?.GetInt("pt_skel_form", -1), w?.m_dropPrefab?.name,
                          w?.m_shared?.m_damages.m_pierce, own, shield));
                }

                AliveIn(bowCall, 1, "archer in Circle of Gifts");
                Gem();
                float archerHp = Hp();

                // Polls every 0.25 s until GbClear seconds pass, the foe loses health or its
                // health reaches 0; a GbClear of 10 allows at most 40 waits.
                for (float t = 0f; t < GbClear && Hp() >= archerHp - 0.01f && Hp() > 0f; t += 0.25f)
                    yield return W(0.25f);
                // Unlike the mage check below, this check also passes when foe is null.
                Found(foe == null || foe.IsDead() || Hp() < archerHp,
                      string.Format("archers shot the Greydwarf 9 m away: health {0:0} -> {1:0}", archerHp, Hp()));
                yield return Shot("skelforms-archers-fighting", 0.05f);

                // -- swap the archer jewel for the mage jewel
                foreach (Character m in made) { if (m != null) ZNetScene.instance.Destroy(m.gameObject); }
                made.Clear();
                ItemDrop.ItemData taken = Jewels.TakeOut(p, g.Id);
                // TakeOut hands back the jewel, and removing it from the inventory keeps test
                // jewels from piling up.
                if (taken != null) { p.GetInventory().RemoveItem(taken); }

                ItemDrop.ItemData firePlk = GiveRaw(p, "PT_Jewel_SeidrOfTheSilent");
                LootAffixes.EnsureRolled(firePlk, false);
                firePlk.m_customData.Remove("pt.unid");
                Jewels.Place(p, g.Id, Jewels.Gem.Of(firePlk), true);
                pr.AfterChange();
                Found(SkeletonForms.Current(pr) == SkeletonForms.Form.Mage, "mage jewel socketed: form Mage");
                Character fireCall = Wizard("PT_StaffBoneCall");
                yield return W(1.5f);

                // -- the call is a mage now
                yield return Shot("skelforms-mage", 0.2f);
                Humanoid h2 = fireCall as Humanoid;
                ItemDrop.ItemData staff = h2?.GetCurrentWeapon();
                StarterStaves.Call fireDef = StarterStaves.CallOf("PT_StaffBoneCall");
                Found(staff?.m_dropPrefab?.name == "PT_SkeletonForm_Fire"
                      && Mathf.Abs(staff.m_shared.m_damages.m_fire - fireDef.Blunt * Tunables.Of("skeleton-form.mage-damage")) < 0.01f,
                      string.Format("mage: weapon {0}, fire {1:0.#} (own {2:0.#})",
                      staff?.m_dropPrefab?.name, staff?.m_shared?.m_damages.m_fire, fireDef.Blunt));
                AliveIn(fireCall, 1, "mage in Circle of Gifts");

                SetAffixes(new[] { "extra-projectile", "aura-self" });
                // Waits three aura pulses plus 0.5 s, with a pulse of at least 0.1 s: a 2 s pulse
                // gives 6.5 s and a 0 pulse gives 0.8 s.
                yield return W(Mathf.Max(0.1f, Tunables.Of("gem.board.aura-pulse")) * 3f + 0.5f);
                // With aura-self in the affixes the Circle covers only the bearer, so the mage
                // must count 0 inside it.
                AliveIn(fireCall, 0, "mage under bearer-only Circle");

                Gem();
                float mageHp = Hp();
                for (float t = 0f; t < 14f && Hp() >= mageHp - 0.01f && Hp() > 0f; t += 0.25f)
                    yield return W(0.25f);
                Found(foe != null && (foe.IsDead() || Hp() < mageHp),
                      string.Format("mage's fireball hurt the Greydwarf 9 m away: health {0:0} -> {1:0}", mageHp, Hp()));
                yield return Shot("skelforms-mage-fighting", 0.05f);
                yield return W(0.5f);
                // Checked after a further 0.5 s so any pool spawned by the last hit would already
                // exist.
                Found(CountFirePools() == 0, "no burning pool of the charred fireball");
                foreach (Character m in made) { if (m != null) ZNetScene.instance.Destroy(m.gameObject); }
                made.Clear();
                taken = Jewels.TakeOut(p, g.Id);
                if (taken != null) { p.GetInventory().RemoveItem(taken); }
                // Without this recompute, Current would still report Mage after the jewel is
                // removed.
                pr.AfterChange();

                // -- bare tree again: everything stands down
                Found(SkeletonForms.Current(pr) == SkeletonForms.Form.None, "no jewel: no form");
                Character bare = Wizard("PT_StaffBoneCall");
                yield return W(1.5f);
                Humanoid h3 = bare as Humanoid;
                ItemDrop.ItemData fists = h3?.GetCurrentWeapon();
                // A plain summon must have form 0 and the fists named in its call definition.
                Found(bare != null && bare.m_nview.GetZDO().GetInt("pt_skel_form", -1) == 0
                      && fists?.m_dropPrefab?.name == fireDef.Fists,
                      string.Format("plain thrall keeps its fists: form {0}, weapon {1}",
                      bare?.m_nview?.GetZDO()?.GetInt("pt_skel_form", -1), fists?.m_dropPrefab?.name));
            }
            finally
            {
                // After the board is restored, Invalidate and SchemeChanged make cached gem data
                // and auras pick it up.
                PassiveTree.Gems.GemPlayer.TestSet(cleanGem == null ? PassiveTree.Gems.BoardState.Fresh() : PassiveTree.Gems.BoardState.Parse(cleanGem));
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemAuras.SchemeChanged();
                Rows();

                // Repeated here so summons are still removed when an exception ends the try block
                // early.
                foreach (Character m in made) { if (m != null) ZNetScene.instance.Destroy(m.gameObject); }
                if (foe != null && !foe.IsDead()) ZNetScene.instance.Destroy(foe.gameObject);
                // TakeOut returns null when the socket is already empty, as it is after a normal
                // run.
                ItemDrop.ItemData j = Jewels.TakeOut(p, g.Id);
                if (j != null) { p.GetInventory().RemoveItem(j); }
                // Clearing and re-adding the snapshot drops the socket node and anything else the
                // step allocated.
                pr.Allocated.Clear();
                foreach (string s in before) { pr.Allocated.Add(s); }
                pr.AfterChange();
                p.SetGodMode(false);
            }
            // A short pause lets the restored state settle before the report lines.
            yield return W(0.2f);

            Line("  skelforms: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            // ErrStop reports the errors logged since ErrStart at the top of the step.
            Line("  errors: " + ErrStop());
        }
    }
}
