/*
 * Runs four coroutine self-checks against a live player, yielding waits so the game can settle
 * between setup and inspection. Every step brackets its work with ErrStart and ErrStop and counts
 * failures in a tally passed by ref to a matching Check helper. Each step ends by printing OK or a
 * problem count, then the error summary. The steps change shared state (the summon setting, stat
 * rows, spawned objects, inventory items) and put it back before returning, so later steps start
 * clean. Step d keeps a plain local counter instead of a tally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Tests the summon staff's alternate cast as a sacrifice. It needs two thralls and picks
        /// the weakest when none is aimed at. It costs stamina but no eitr, fires the trigger,
        /// releases one reserve hold and summons nothing. A second part compares minion health at
        /// quality 1 and 2.
        /// </summary>
        private static IEnumerator Tasks1026aStep(Player p)
        {
            ErrStart();
            Tasks1026aTally a = default(Tasks1026aTally); a.bad = 0;

            Clear(p);

            // Keeps the current vanilla-summons value so it can be restored at the end; the
            // setting is forced off while the test runs.
            bool d = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            // Adds 40 flat max eitr so the first summons can be paid; after the wait,
            // RecomputeFood folds the row into the player's eitr pool and AddEitr fills it.
            Rows(new Mod(Stat.MaxEitrFlat, 40) { Form = Form.Flat });
            yield return W(0.5f);
            Effects.RecomputeFood(p);
            p.AddEitr(999);


            ItemDrop.ItemData bc = Give(p, "PT_StaffBoneCall");
            p.EquipItem(bc);
            yield return W(ArenaFlat);
            ItemDrop.ItemData dr = Give(p, "StaffSkeleton");
            // Both the mod staff and the vanilla Dead Raiser must offer a secondary attack.
            Check1026a(bc.HaveSecondaryAttack() && dr.HaveSecondaryAttack(), $"alt cast offered: Bone Call {bc.HaveSecondaryAttack()}, Dead Raiser {dr.HaveSecondaryAttack()}", ref a);
            Check1026a(StarterStaves.TooltipLines(bc).Any(l => l.Contains(L.Id("ui.summon.sacrifice", "Sacrifice"))), "tooltip: " + string.Join(" | ", StarterStaves.TooltipLines(bc)), ref a);

            StarterStaves.Call call = StarterStaves.CallOf("PT_StaffBoneCall");
            // Flattens the facing so summons land level, e.g. forward (0.3, 0.5, 0.4) becomes
            // (0.3, 0, 0.4) and normalizes to (0.6, 0, 0.8).
            Vector3 ahead = p.transform.forward;
            ahead.y = 0;
            ahead.Normalize();
            // The two thralls stand 3 m ahead and 3 m to either side, at quality 1.
            StarterStaves.Summon(p, call, 1, p.transform.position + ahead * 3 + p.transform.right * 3, out Character skeleton, false, 1);
            StarterStaves.Summon(p, call, 1, p.transform.position + ahead * 3 - p.transform.right * 3, out Character wounded, false, 1);
            yield return W(1.5f);
            Check1026a(skeleton != null && wounded != null, $"two thralls: {skeleton != null}, {wounded != null}; held {MinionReserve.Count}", ref a);
            if (skeleton != null && wounded != null)
            {
                // A hit whose attacker is a thrall must be credited to the summoner, and the
                // player must credit itself.
                HitData hd = new HitData(); hd.SetAttacker(skeleton);
                Check1026a(KillCredit.Of(hd) == p && KillCredit.Of(p) == p, "kill credit of a thrall's blow: " + (KillCredit.Of(hd)?.GetPlayerName() ?? AgNobody) + " (expected the summoner)", ref a);
                // Scales this thrall's health by ArenaBumpsMax; the check below relies on that
                // leaving it weaker than its twin.
                wounded.SetHealth(wounded.GetMaxHealth() * ArenaBumpsMax);
                yield return W(ArenaBumpsMax);
                // Looking almost straight up aims at no thrall, so Aimed must return null and the
                // sacrifice falls back to Weakest.
                p.SetLookDir(Vector3.up * 0.95f + ahead * 0.05f);
                yield return W(ArenaBumpsMax);
                Check1026a(MinionSacrifice.Aimed(p) == null && MinionSacrifice.Weakest(p) == wounded,
                    $"aimed {(MinionSacrifice.Aimed(p)?.name ?? AgNone)}, weakest is the wounded thrall {MinionSacrifice.Weakest(p) == wounded}", ref a);

                // Baselines taken before the cast. Afterwards the time since the trigger must have
                // shrunk and be under 6 s, showing a fresh firing, and the reserve count must drop
                // by exactly one.
                float sa = Events.Since(Trigger.MinionSacrifice);
                int holdsBefore = MinionReserve.Count;


                // Leaves ample stamina but drains all eitr. The primary summon must then be
                // refused, which proves the alt cast tested next runs without eitr.
                p.AddStamina(999); p.UseEitr(p.GetEitr());
                Check1026a(!p.StartAttack(null, false), "ordinary summon with no free eitr is rejected", ref a);

                // Reads the secondary attack prototype before it starts. Its eitr cost must be
                // zero and its stamina cost positive and equal to the primary attack's.
                Attack sac = bc.m_shared.m_secondaryAttack;
                Check1026a(MinionSacrifice.Is(sac), "unstarted sacrifice prototype is recognized", ref a);
                Check1026a(sac.m_attackEitr == 0 && sac.m_attackStamina == bc.m_shared.m_attack.m_attackStamina && sac.m_attackStamina > 0,
                    $"sacrifice costs: eitr {sac.m_attackEitr}, stamina {sac.m_attackStamina}", ref a);
                bool started = p.StartAttack(null, true);
                // Polls every 0.1 s for up to 4 s until the wounded thrall is gone or dead. A
                // further second lets the trigger and hold release settle.
                for (float t = 0; t < 4 && wounded != null && !wounded.IsDead(); t += 0.1f) yield return W(0.1f);
                yield return W(1.0f);
                Check1026a(started, "alt cast started " + started, ref a);
                Check1026a(wounded == null || wounded.IsDead(), "the wounded thrall was sacrificed: " + (wounded == null || wounded.IsDead()), ref a);
                Check1026a(skeleton != null && !skeleton.IsDead(), "the other thrall lives: " + (skeleton != null && !skeleton.IsDead()), ref a);
                Check1026a(Events.Since(Trigger.MinionSacrifice) < sa && Events.Since(Trigger.MinionSacrifice) < 6,
                    $"MinionSacrifice trigger fired {Events.Since(Trigger.MinionSacrifice):0.0} s ago", ref a);
                Check1026a(MinionReserve.Count == holdsBefore - 1, $"eitr hold released: {holdsBefore} -> {MinionReserve.Count}", ref a);
                // Only the unharmed thrall should remain, since the sacrifice removes one and adds
                // none.
                Check1026a(Mine(p).Count == 1, "thralls left: " + Mine(p).Count + " (expected 1, the alt cast does not summon)", ref a);
                Unsummon(Mine(p));
                yield return W(1.5f);


                while (p.InAttack()) yield return W(0.1f);
                // With no minions left the sacrifice has no target and must refuse to start.
                Check1026a(!p.StartAttack(null, true), "alt cast without minions does not start", ref a);
            }

            p.UnequipItem(bc, false);
            Unsummon(Mine(p));

            yield return W(0.5f);
            // Raises flat eitr to 500 so both frost summons, including the quality 2 one, can be
            // paid.
            Rows(new Mod(Stat.MaxEitrFlat, 500) { Form = Form.Flat });
            yield return W(0.5f);
            Effects.RecomputeFood(p);
            p.AddEitr(999);
            StarterStaves.Call frostCall = StarterStaves.CallOf("PT_StaffFrostboneCall");
            // Quality 2 must have 1.25 times the quality 1 health, within 0.01 of that ratio, e.g.
            // 100 and 125.
            StarterStaves.Summon(p, frostCall, 1, p.transform.position + ahead * 3, out Character plain, false, 1);
            StarterStaves.Summon(p, frostCall, 2, p.transform.position + ahead * 3 + p.transform.right * 2, out Character superb, false, 1);
            yield return W(1.0f);
            Check1026a(plain != null && superb != null && Mathf.Abs(superb.GetMaxHealth() / plain.GetMaxHealth() - 1.25f) < 0.01f,
                $"t1666 quality 1/2 minion max health: {plain?.GetMaxHealth()} / {superb?.GetMaxHealth()} (expected ratio 1.25)", ref a);


            Unsummon(Mine(p));
            // Restores the vanilla-summons value saved at the start.
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = d;
            Clear(p);
            Rows();
            Line("  tasks1026a: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Tests that inscribing a gate with a portal makes that portal lead back to the gate, and
        /// that re-inscribing moves the link to another portal. Also checks that ore sight marks
        /// frost and gold veins, both whole and fractured.
        /// </summary>
        private static IEnumerator Tasks1026bStep(Player p)
        {
            ErrStart();
            Tasks1026bTally a = default(Tasks1026bTally); a.bad = 0;

            List<GameObject> made = new List<GameObject>();
            Vector3 back = RcOpen(p, 16);
            ZNetScene zns = ZNetScene.instance;
            UnityEngine.GameObject vp = zns.GetPrefab("portal_wood");
            UnityEngine.GameObject vg = zns.GetPrefab("PT_GoldlightGate");
            if (vp == null || vg == null) Check1026b(false, $"t1635 prefabs: portal_wood {vp != null}, gate {vg != null}", ref a);
            else
            {
                // Cross with up gives a horizontal side axis to back. Portals go 8 and 14 m along
                // back, offset 4 and 6 m to one side, and the gate goes 8 m along on the other
                // side; all face the player.
                Vector3 over = Vector3.Cross(Vector3.up, back);
                GameObject g0 = UnityEngine.Object.Instantiate(vp, p.transform.position + back * 8 + over * 4, Quaternion.LookRotation(-back));
                made.Add(g0);
                GameObject g1 = UnityEngine.Object.Instantiate(vp, p.transform.position + back * 14 + over * 6, Quaternion.LookRotation(-back));
                made.Add(g1);
                GameObject mark = UnityEngine.Object.Instantiate(vg, p.transform.position + back * 8 - over * 4, Quaternion.LookRotation(-back));
                made.Add(mark);
                yield return RcWait(1.0f);

                ZDO z0 = g0.GetComponent<ZNetView>().GetZDO();
                ZDO z1 = g1.GetComponent<ZNetView>().GetZDO();
                ZDO zm = mark.GetComponent<ZNetView>().GetZDO();
                // Each portal gets its own tag with a random suffix, so the two never share a tag.
                // The gate's tag is cleared.
                z0.Set(ZDOVars.s_tag, "pov-t1635-" + Random.Range(1000, 9999));
                z1.Set(ZDOVars.s_tag, "pov-t1635b-" + Random.Range(1000, 9999));
                zm.Set(ZDOVars.s_tag, "");
                // Links by ZDO uid. After the wait, the gate's link must be valid and the portal
                // must lead back. BackOf's position must equal the gate's, and the portal must
                // report a target.
                GoldlightGate.Inscribe(zm.m_uid, z0.m_uid);
                yield return RcWait(0.5f);
                GoldlightGate.Link l0 = GoldlightGate.BackOf(z0);
                TeleportWorld tw = g0.GetComponent<TeleportWorld>();
                Check1026b(GoldlightGate.LinkOf(zm).Valid && GoldlightGate.LeadsBack(z0) &&
                    GoldlightGate.Same(l0.Pos, zm.GetPosition()) && tw != null && tw.TargetFound(),
                    $"t1635 gate -> portal: gate link {GoldlightGate.LinkOf(zm).Valid}, portal leads back {GoldlightGate.LeadsBack(z0)}, to the gate {GoldlightGate.Same(l0.Pos, zm.GetPosition())}, portal target found {tw?.TargetFound()} (expected all True)", ref a);

                // Pointing the gate at the second portal must drop the first portal's return link.
                GoldlightGate.Inscribe(zm.m_uid, z1.m_uid);
                yield return RcWait(0.5f);
                Check1026b(!GoldlightGate.LeadsBack(z0) && GoldlightGate.LeadsBack(z1),
                    $"t1635 re-inscribed to another portal: old portal leads back {GoldlightGate.LeadsBack(z0)} (expected False), new {GoldlightGate.LeadsBack(z1)} (expected True)", ref a);
            }

            foreach (string vein in new[] { "TrollFrost_Dead", "goldvein" })
            {
                // Whole veins: the ore table comes from WeakSpots for the Destructible.
                Destructible d = ZNetScene.instance.GetPrefab(vein)?.GetComponent<Destructible>();
                Check1026b(d != null && MapSight.Sights(WeakSpots.OreTable(d)), $"t1634 {vein}: destructible {d != null}, ore sight marks it {d != null && MapSight.Sights(WeakSpots.OreTable(d))} (expected True)", ref a);
            }

            foreach (string path in new[] { "TrollFrost_Frac", "goldvein_frac" })
            {
                GameObject vein = ZNetScene.instance.GetPrefab(path);
                // Fractured veins: MineRock5 drops are tried first, then MineRock.
                DropTable t = vein?.GetComponent<MineRock5>()?.m_dropItems ?? vein?.GetComponent<MineRock>()?.m_dropItems;
                Check1026b(t != null && MapSight.Sights(t), $"t1634 {path}: vein {t != null}, ore sight marks it {t != null && MapSight.Sights(t)} (expected True)", ref a);
            }


            Line("  t1631 superseded: classes ship in 6.0, access checked by newtry:ascaccess");

            /* Clean up. */
            foreach (GameObject o in made)
                if (o != null)
                {
                    // Objects without a valid net view are skipped; the rest are claimed, then
                    // destroyed through ZNetScene.
                    ZNetView v = o.GetComponent<ZNetView>();
                    if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(o); }
                }
            Clear(p);
            Rows();
            Line("  tasks1026b: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Tests that using the rune away from a monolith keeps it and leaves the player in place.
        /// Also tests that a sword's lightning gets the damage bonus only on a charged hit.
        /// </summary>
        private static IEnumerator Tasks1026cStep(Player p)
        {
            ErrStart();
            Tasks1026cTally a = default(Tasks1026cTally); a.bad = 0;

            // Looks for a Harmony prefix on Humanoid.UseItem from a class named SelfRuneUse; the
            // check requires it.
            Patches pi = Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "UseItem"));
            bool pre = pi != null && pi.Prefixes.Any(x => x.PatchMethod.DeclaringType?.Name == "SelfRuneUse");
            ItemDrop.ItemData give = Give(p, "PT_GreatRuneOfAwakening");
            // CountItems is given the item's shared name, so the rune is counted by that rather
            // than by prefab name.
            string runeName = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int runes = p.GetInventory().CountItems(runeName);
            Vector3 at = p.transform.position;
            /* No monolith in range: the key finds none, the rune is kept, no teleport. */
            if (give != null) p.UseItem(null, give, false);
            yield return W(0.2f);
            int runesAfter = p.GetInventory().CountItems(runeName);
            // The player must not move: a squared distance under 1 means less than 1 m.
            Vector3 away = p.transform.position - at;
            Check1026c(pre && give != null && runesAfter == runes && away.sqrMagnitude < 1, $"t1608 UseItem prefix SelfRuneUse {pre}, Awakening away from a monolith kept {runesAfter}/{runes} (expected the patch, the rune kept, no teleport)", ref a);
            if (give != null) p.GetInventory().RemoveItem(give);
            give = null; runeName = null;

            /* t1592: Elemental Edge on weapon lightning, conditioned to a charged sword hit. */
            Mod ln = new Mod(Stat.DamagePct, 0.6f) { Form = Form.Inc, Overs = new[] { Subject.Swords, Subject.Elemental, Subject.ChargedAttack } };
            // Together, ln and cv make a 60 percent increase limited by swords, elemental and
            // charged-attack subjects, plus a 0.5 conversion over slashing, lightning and swords.
            // EdgeShare must read 0.6 charged and 0 uncharged.
            Mod cv = new Mod(Stat.Conversion, 0.5f) { Overs = new[] { Subject.Slashing, Subject.Lightning, Subject.Swords } };
            give = Give(p, "SwordIron");
            if (give == null) Check1026c(false, "t1592 no SwordIron", ref a);
            else
            {
                Rows(ln, cv);
                yield return W(ArenaBumpsMax);
                EdgeProbe h;
                // The probe holds the current stats and the sword's affix profile. It is reused by
                // ref for both the charged and uncharged reading.
                h.s = Progress.Current.Stats;
                h.profile = WeaponAffixes.For(give);
                float charged = EdgeShare(true, ref h), uncharged = EdgeShare(false, ref h);
                Check1026c(Mathf.Abs(charged - 0.6f) < 0.01f && Mathf.Abs(uncharged) < 0.01f, $"t1592 Elemental Edge on lightning of a sword hit: charged {charged:0.###}, uncharged {uncharged:0.###} (expected 0.6 and 0)", ref a);
                p.GetInventory().RemoveItem(give);
                Rows();
            }

            Line("  tasks1026c: " + (a.bad == 0 ? "OK" : a.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Tests that opening the salvage tab at a workbench with nothing to salvage shows no rows,
        /// the plain button text and the empty-list hint.
        /// </summary>
        private static IEnumerator Tasks1026dStep(Player p)
        {
            ErrStart();
            SalvageBench a = new SalvageBench { p = p };
            int bad = 0;

            InventoryGui ig = InventoryGui.instance;
            GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
            // Without the GUI or the workbench prefab the step fails at once but still prints the
            // error summary.
            if (ig == null || bench == null) { Line("  t1559: no InventoryGui or workbench  ! FAIL"); Line("  errors: " + ErrStop()); yield break; }
            Clear(a.p);
            // Places a workbench 2 m in front of the player.
            GameObject rs = UnityEngine.Object.Instantiate(bench, a.p.transform.position + Fw(a.p) * 2, Quaternion.identity);
            yield return W(0.8f);
            a.st = rs.GetComponentInChildren<CraftingStation>();
            // The key is recomputed before and after the inventory opens, and the crafting panel
            // is refreshed before the tab is clicked.
            RecomputeKey(ref a);
            ig.Show(null, 1);
            yield return W(0.4f);
            RecomputeKey(ref a);
            ig.UpdateCraftingPanel(false);
            yield return W(0.2f);
            bool opened = CraftSalvage.TestOpenTab();
            Line($"  t1559 tab opened by click: {opened}");
            yield return W(0.4f);

            int rows = ig.m_availableRecipes.Count;
            string ownText = CraftSalvage.TestButtonText(ig);
            string hint = CraftSalvage.TestIdleText(ig);
            string blank = L.Id("ui.salvage.button", "Salvage");
            string none = L.Id("ui.salvage.empty", "");
            // The hint must match the localized empty-list text and also be non-empty, so a
            // missing text cannot pass by matching.
            bool ok = rows == 0 && ownText == blank && hint == none && hint.Length > 0;
            if (!ok) bad++;
            Line($"  t1559 empty salvage tab: rows {rows}, button '{ownText}', hint '{hint}' (expected 0 rows, button '{blank}', the empty-list hint){(ok ? "" : "  ! FAIL")}");

            // Leaves salvaging mode, closes the GUI and removes the bench.
            CraftSalvage.TestSalvaging(false);
            ig.Hide();
            ZNetView rv = rs.GetComponent<ZNetView>();
            if (rv != null && rv.IsValid()) { rv.ClaimOwnership(); ZNetScene.instance.Destroy(rs); }
            else UnityEngine.Object.Destroy(rs);
            Line($"  t1559 empty tab: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }
    }
}
