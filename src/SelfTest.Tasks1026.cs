/*
 * Each coroutine is an in-game self test that spawns items, summons or world objects near the
 * player, applies temporary stat rows through Rows, waits with yields, and checks the resulting
 * game state. Failures are counted in a local `bad` through a nested Check that prints every
 * result with Line and marks failures. Each run is bracketed by ErrStart and ErrStop, whose result
 * is printed as the errors line, and ends with a summary that says OK only when nothing failed.
 * Test state such as items, rows, summons, settings and spawned objects is removed or restored
 * before the summary.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // t1608 and t1592: the rune-use patch on UseItem, and the elemental edge on charged sword hits.
        static System.Collections.IEnumerator NewTaskB(Player p)
        {
            // Failure counter read by the summary line; only the nested Check raises it.
            int bad = 0;
            // ErrStart is matched by an ErrStop on every exit path of this coroutine, including
            // the early exit for a missing sword.
            ErrStart();
            // t1608: UseItem carries the SelfRuneUse prefix; the Awakening rune used away from a monolith is kept and does not teleport.
            var useInfo = Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), "UseItem"));
            // A null patch info, meaning UseItem is not patched, gives false, as does a patched
            // method with no prefix declared in a type named SelfRuneUse.
            bool useHeld = useInfo != null
                && useInfo.Prefixes.Any(x => x.PatchMethod.DeclaringType?.Name == "SelfRuneUse");
            var awaken = Give(p, "PT_GreatRuneOfAwakening");
            // CountItems is given the shared item name from the prefab rather than the prefab
            // name, so before and after counts refer to the same rune stack.
            string awName = ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // A kept rune leaves this count unchanged after use.
            int awBefore = p.GetInventory().CountItems(awName, -1, true);
            // Starting position; the check treats any move of 1 unit or more as a teleport.
            Vector3 awHere = p.transform.position;
            // With no rune given, no use is attempted and the check fails through its awaken !=
            // null term.
            if (awaken != null) p.UseItem(null, awaken, false);
            yield return W(0.2f);
            int awAfter = p.GetInventory().CountItems(awName, -1, true);
            Check(useHeld && awaken != null && awAfter == awBefore
                && (p.transform.position - awHere).sqrMagnitude < 1f,
                $"t1608 UseItem prefix SelfRuneUse {useHeld}, Awakening away from a monolith kept {awAfter}/{awBefore} (expected the patch, the rune kept, no teleport)");
            // The rune is removed so later tests start without it.
            if (awaken != null) p.GetInventory().RemoveItem(awaken);
            awaken = null; awName = null;
            // t1592: an elemental damage row on charged sword attacks, with part of the slashing converted to lightning; charged hits gain it, uncharged ones do not.
            var edgeRow = new Mod(Stat.DamagePct, 0.6f) { Form = Form.Inc, Overs = new[] { Subject.Swords, Subject.Elemental, Subject.ChargedAttack } };
            var conv = new Mod(Stat.Conversion, 0.5f) { Overs = new[] { Subject.Slashing, Subject.Lightning, Subject.Swords } };
            var sword = Give(p, "SwordIron");
            // Rows have not been applied yet, so this exit only reports the failure, prints the
            // summary and calls ErrStop before ending the coroutine.
            if (sword == null) { Check(false, "t1592 no SwordIron"); Line("  tasks1026c: " + (bad == 0 ? "OK" : bad + " problem(s)")); Line("  errors: " + ErrStop()); yield break; }
            // Both rows are active together for both CElec calls; the empty Rows() call after the
            // check removes them.
            Rows(edgeRow, conv);
            // The wait lets the stats pick up the new rows before they are read.
            yield return W(0.3f);
            {
                var s = Progress.Current.Stats;
                // Both flags false; the same profile is used for the charged and uncharged hit.
                var profile = WeaponAffixes.For(sword, false, false);
                // Each call builds a fresh hit, so the charged result cannot leak into the
                // uncharged one.
                float CElec(bool charge)
                {
                    var h = new HitData { m_damage = new DamageTypes { m_slash = 20f } };
                    h.m_skill = Skills.SkillType.Swords;
                    h.m_damage.m_lightning = 10f;
                    // Amplify changes h in place; the charge flag is the only input that differs
                    // between the two calls.
                    Damage.Amplify(h, s, null, charge, profile);
                    // The hit starts with 10 lightning, so the result is the lightning gained as
                    // a share of those 10; the check below wants 0.6 for a charged hit and 0 for
                    // an uncharged one.
                    return (h.m_damage.m_lightning - 10f) / 10f;
                }
                // For example, a charged hit leaving 16 lightning gives (16 - 10) / 10 = 0.6, and
                // an uncharged hit left at 10 gives 0.
                float ce = CElec(true);
                float cu = CElec(false);
                // Both results must be within 0.01 of their targets.
                Check(Mathf.Abs(ce - 0.6f) < 0.01f && Mathf.Abs(cu) < 0.01f,
                    $"t1592 Elemental Edge on lightning of a sword hit: charged {ce:0.###}, uncharged {cu:0.###} (expected 0.6 and 0)");
            }
            // The sword is removed before the rows are cleared, so nothing from this test stays in
            // the inventory or stats.
            p.GetInventory().RemoveItem(sword);
            Rows();
            sword = null;

            Line("  tasks1026c: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Declared once per coroutine, each local Check updates that coroutine's own `bad`.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }
        }

        // t1635 and t1634: the goldlight gate linked to portals, and the ore sight on rocks and veins.
        static System.Collections.IEnumerator NewTaskA(Player p)
        {
            int bad = 0;
            ErrStart();
            // Every spawned object is added here so the cleanup loop at the end can destroy it.
            var ruins = new System.Collections.Generic.List<GameObject>();

            // t1635: two portals and a gate spawned ahead of the player; the gate is inscribed to one portal, then to the other.
            Vector3 cast = RcOpen(p, 16f);
            var zsc = ZNetScene.instance;
            var lpfab = zsc.GetPrefab("portal_wood");
            var gp = zsc.GetPrefab("PT_GoldlightGate");
            // A missing prefab fails the check and skips the portal tests, but the ore sight tests
            // below still run.
            if (lpfab == null || gp == null)
            {
                Check(false, $"t1635 prefabs: portal_wood {(lpfab != null)}, gate {(gp != null)}");
            }
            else
            {
                // lat is horizontal and perpendicular to cast, so portal A (8 ahead, 4 to one
                // side) and the gate (8 ahead, 4 to the other) stand 8 apart, with portal B
                // farther out at 14 ahead and 6 to the side.
                Vector3 lat = Vector3.Cross(Vector3.up, cast);
                var lA = UnityEngine.Object.Instantiate(lpfab, p.transform.position + cast * 8f + lat * 4f, Quaternion.LookRotation(-cast));
                ruins.Add(lA);
                var lB = UnityEngine.Object.Instantiate(lpfab, p.transform.position + cast * 14f + lat * 6f, Quaternion.LookRotation(-cast));
                ruins.Add(lB);
                var lG = UnityEngine.Object.Instantiate(gp, p.transform.position + cast * 8f - lat * 4f, Quaternion.LookRotation(-cast));
                ruins.Add(lG);
                // The wait gives the spawned network objects time to get their ZDOs before those
                // are read.
                yield return RcWait(1f);
                var lzA = lA.GetComponent<ZNetView>().GetZDO();
                var lzB = lB.GetComponent<ZNetView>().GetZDO();
                var lzG = lG.GetComponent<ZNetView>().GetZDO();
                // Integer Random.Range excludes its upper bound, so each tag ends in a number from
                // 1000 to 9998; the two prefixes differ, so the portal tags never match each
                // other.
                lzA.Set(ZDOVars.s_tag, "pov-t1635-" + Random.Range(1000, 9999));
                lzB.Set(ZDOVars.s_tag, "pov-t1635b-" + Random.Range(1000, 9999));
                lzG.Set(ZDOVars.s_tag, "");
                // The link is made by ZDO ids, gate first and portal second.
                GoldlightGate.Inscribe(lzG.m_uid, lzA.m_uid);
                yield return RcWait(0.5f);
                var lBack = GoldlightGate.BackOf(lzA);
                var lTw = lA.GetComponent<TeleportWorld>();
                // Passes only if the gate holds a valid link, portal A leads back, its back
                // position matches the gate's position, and A's TeleportWorld reports a target.
                Check(GoldlightGate.LinkOf(lzG).Valid && GoldlightGate.LeadsBack(lzA)
                    && GoldlightGate.Same(lBack.Pos, lzG.GetPosition()) && lTw != null && lTw.TargetFound(),
                    $"t1635 gate -> portal: gate link {GoldlightGate.LinkOf(lzG).Valid}, portal leads back {GoldlightGate.LeadsBack(lzA)}, to the gate {GoldlightGate.Same(lBack.Pos, lzG.GetPosition())}, portal target found {lTw?.TargetFound()} (expected all True)");
                // Re-inscribing to portal B must also drop portal A's link back, which the next
                // check verifies.
                GoldlightGate.Inscribe(lzG.m_uid, lzB.m_uid);
                yield return RcWait(0.5f);
                Check(!GoldlightGate.LeadsBack(lzA) && GoldlightGate.LeadsBack(lzB),
                    $"t1635 re-inscribed to another portal: old portal leads back {GoldlightGate.LeadsBack(lzA)} (expected False), new {GoldlightGate.LeadsBack(lzB)} (expected True)");
                // The references are cleared, but the objects stay in `ruins` for cleanup.
                lA = null;
                lB = null;
                lG = null;
                lzA = null;
                lzB = null;
                lzG = null;
            }

            // t1634: the ore sight marks the destructibles' ore tables and the veins' drop tables.
            string[] t1634ore = { "TrollFrost_Dead", "goldvein" };
            // Each destructible prefab must exist and have an ore table that MapSight.Sights
            // marks.
            foreach (string pfb in t1634ore)
            {
                var d = ZNetScene.instance.GetPrefab(pfb)?.GetComponent<Destructible>();
                Check(d != null && MapSight.Sights(WeakSpots.OreTable(d)), $"t1634 {pfb}: destructible {d != null}, ore sight marks it {d != null && MapSight.Sights(WeakSpots.OreTable(d))} (expected True)");
            }
            string[] t1634v = { "TrollFrost_Frac", "goldvein_frac" };
            foreach (string pfb in t1634v)
            {
                var go = ZNetScene.instance.GetPrefab(pfb);
                // The MineRock5 drop table is used when present; otherwise, including when that
                // table is null, the MineRock table is used.
                var mr = go?.GetComponent<MineRock5>()?.m_dropItems ?? go?.GetComponent<MineRock>()?.m_dropItems;
                Check(mr != null && MapSight.Sights(mr), $"t1634 {pfb}: vein {mr != null}, ore sight marks it {mr != null && MapSight.Sights(mr)} (expected True)");
            }

            // This line is only informational and never counted as a failure.
            Line("  t1631 superseded: classes ship in 6.0, access checked by newtry:ascaccess");

            foreach (var go in ruins)
            {
                // Entries already destroyed are skipped.
                if (go == null) continue;
                var zn = go.GetComponent<ZNetView>();
                // Ownership is claimed before ZNetScene.Destroy; objects without a valid ZNetView
                // are left in place.
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            }
            Clear(p);
            Rows();
            Line("  tasks1026b: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }
        }

        // Bone Call's alt cast sacrifices a thrall; kill credit goes to the summoner; quality 2 summons have 1.25x the maximum health (t1666).
        static System.Collections.IEnumerator OldTasks(Player p)
        {
            int bad = 0;
            ErrStart();
            Clear(p);
            // The saved value is written back to the setting before the summary.
            bool oldPrimary = StarterStaves.VanillaSummons;
            // The setting is changed only when it exists; otherwise VanillaSummons stays as it
            // was.
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
            // A flat max eitr row sized by SweepRadius; food is recomputed after the wait so the
            // row takes effect, and then eitr is topped up.
            Rows(new Mod(Stat.MaxEitrFlat, SweepRadius) { Form = Form.Flat });
            yield return W(0.5f);
            Effects.RecomputeFood(p);
            p.AddEitr(999f);

            var exr = Give(p, "PT_StaffBoneCall");
            p.EquipItem(exr, true);
            yield return W(ArenaFlat);
            // Dead Raiser is only given, not equipped, so the alt cast check can compare both
            // staves.
            var exv = Give(p, "StaffSkeleton");
            Check(exr.HaveSecondaryAttack() && exv.HaveSecondaryAttack(),
                $"alt cast offered: Bone Call {exr.HaveSecondaryAttack()}, Dead Raiser {exv.HaveSecondaryAttack()}");
            // A failure prints every tooltip line to show what was found instead.
            Check(StarterStaves.TooltipLines(exr).Any(l => l.Contains(L.Id("ui.summon.sacrifice", "Sacrifice"))), "tooltip: " + string.Join(" | ", StarterStaves.TooltipLines(exr)));

            // Two thralls ahead; the second one wounded; kill credit first, then the sacrifice.
            var bcA = StarterStaves.CallOf("PT_StaffBoneCall");
            Vector3 bcF = p.transform.forward;
            // Forward is flattened and renormalized so the summon spots stay level with the
            // player.
            bcF.y = 0f; bcF.Normalize();
            // The thralls stand 3 ahead and 3 to the right or left, so they are clearly apart.
            StarterStaves.Summon(p, bcA, 1, p.transform.position + bcF * 3f + p.transform.right * 3f, out var bcW, false, 1);
            StarterStaves.Summon(p, bcA, 1, p.transform.position + bcF * 3f - p.transform.right * 3f, out var bcX, false, 1);
            yield return W(1.5f);
            Check(bcW != null && bcX != null,
                $"two thralls: {bcW != null}, {bcX != null}; held {MinionReserve.Count}");
            // Every later step needs both thralls, so it is skipped if either summon failed.
            if (bcW != null && bcX != null)
            {
                var bcH = new HitData();
                // A blow from the thrall must credit the summoner, and the player must credit
                // itself.
                bcH.SetAttacker(bcW);
                Check(KillCredit.Of(bcH) == p && KillCredit.Of(p) == p,
                    "kill credit of a thrall's blow: " + (KillCredit.Of(bcH)?.GetPlayerName() ?? AgNobody) + " (expected the summoner)");
                // At 30% of maximum health, this thrall is the weakest of the two.
                bcX.SetHealth(bcX.GetMaxHealth() * 0.3f);
                yield return W(0.3f);

                // Look upward so no thrall is aimed at; the sacrifice falls back to the weakest.
                p.SetLookDir(Vector3.up * 0.95f + bcF * 0.05f);
                yield return W(0.3f);
                Check(MinionSacrifice.Aimed(p) == null && MinionSacrifice.Weakest(p) == bcX,
                    $"aimed {MinionSacrifice.Aimed(p)?.name ?? AgNone}, weakest is the wounded thrall {MinionSacrifice.Weakest(p) == bcX}");
                // The time since the last sacrifice trigger is recorded so that a new firing can
                // be detected as a smaller value later.
                float okSince = Events.Since(Trigger.MinionSacrifice);
                int before = MinionReserve.Count;
                p.AddStamina(999f);
                // All eitr is drained, so an ordinary cast must fail while the sacrifice, which
                // costs no eitr, can still start.
                p.UseEitr(p.GetEitr());
                Check(!p.StartAttack(null, false), "ordinary summon with no free eitr is rejected");
                var proto = exr.m_shared.m_secondaryAttack;
                Check(MinionSacrifice.Is(proto), "unstarted sacrifice prototype is recognized");
                // The sacrifice must cost no eitr and the same positive stamina as the primary
                // attack.
                Check(proto.m_attackEitr == 0f
                    && proto.m_attackStamina == exr.m_shared.m_attack.m_attackStamina
                    && proto.m_attackStamina > 0f,
                    $"sacrifice costs: eitr {proto.m_attackEitr}, stamina {proto.m_attackStamina}");
                bool okStart = p.StartAttack(null, true);
                // Polls every 0.1 s for up to 4 s, stopping early once the wounded thrall is gone
                // or dead.
                for (float t = 0f; t < 4f && bcX != null && !bcX.IsDead(); t += 0.1f) yield return W(0.1f);
                yield return W(1f);
                Check(okStart, "alt cast started " + okStart);
                Check(bcX == null || bcX.IsDead(), "the wounded thrall was sacrificed: " + (bcX == null || bcX.IsDead()));
                Check(bcW != null && !bcW.IsDead(), "the other thrall lives: " + (bcW != null && !bcW.IsDead()));
                Check(Events.Since(Trigger.MinionSacrifice) < okSince && Events.Since(Trigger.MinionSacrifice) < 6f,
                    $"MinionSacrifice trigger fired {Events.Since(Trigger.MinionSacrifice):0.0} s ago");
                // The sacrifice must release exactly one hold from the reserve.
                Check(MinionReserve.Count == before - 1, $"eitr hold released: {before} -> {MinionReserve.Count}");
                Check(Mine(p).Count == 1, "thralls left: " + Mine(p).Count + " (expected 1, the alt cast does not summon)");
                Unsummon(Mine(p));
                yield return W(1.5f);

                // With no thrall: the sweep finds nothing, and no cast starts.
                while (p.InAttack()) yield return W(0.1f);
                Check(!p.StartAttack(null, true), "alt cast without minions does not start");
            }

            p.UnequipItem(exr, false);
            Unsummon(Mine(p));
            yield return W(0.5f);

            // Frostbone Call with 500 maximum eitr from a test row: a quality 1 and a quality 2 summon compare their maximum health.
            Rows(new Mod(Stat.MaxEitrFlat, 500f) { Form = Form.Flat });
            yield return W(0.5f);
            Effects.RecomputeFood(p);
            p.AddEitr(999f);
            var fps = StarterStaves.CallOf("PT_StaffFrostboneCall");
            StarterStaves.Summon(p, fps, 1, p.transform.position + bcF * 3f, out var bcM, false, 1);
            // The quality 2 summon must have 1.25 times the maximum health of the quality 1
            // summon; for example, 100 against 125.
            StarterStaves.Summon(p, fps, 2, p.transform.position + bcF * 3f + p.transform.right * 2f, out var bcN, false, 1);
            yield return W(1f);
            Check(bcM != null && bcN != null && Mathf.Abs(bcN.GetMaxHealth() / bcM.GetMaxHealth() - 1.25f) < 0.01f,
                $"t1666 quality 1/2 minion max health: {bcM?.GetMaxHealth()} / {bcN?.GetMaxHealth()} (expected ratio 1.25)");
            Unsummon(Mine(p));
            if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = oldPrimary;

            Clear(p);
            Rows();
            Line("  tasks1026a: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  " + what + (ok ? "" : "  ! FAIL"));
            }
        }

        static System.Collections.IEnumerator CraftSalvageTests(Player p)
        {
            int bad = 0;
            ErrStart();
            var inv = InventoryGui.instance;
            var wbPrefab = ZNetScene.instance.GetPrefab("piece_workbench");
            // Without the GUI or the workbench prefab, the test reports a failure and calls
            // ErrStop before ending.
            if (inv == null || wbPrefab == null) { Line("  t1559: no InventoryGui or workbench  ! FAIL"); Line("  errors: " + ErrStop()); yield break; }
            Clear(p);
            // The workbench is placed 2 units in front of the player.
            var wbGo = UnityEngine.Object.Instantiate(wbPrefab, p.transform.position + Fw(p) * 2f, Quaternion.identity);
            yield return W(0.8f);
            // Show the inventory at the workbench, open the salvage tab and check that it lists nothing.
            var std = wbGo.GetComponentInChildren<CraftingStation>();
            // TopLevel is called both before and after Show, with the workbench's CraftingStation
            // as its argument.
            TopLevel(p, std);
            inv.Show(null, 1);
            yield return W(0.4f);
            TopLevel(p, std);
            inv.UpdateCraftingPanel(false);
            yield return W(0.2f);
            // Whether the tab opened by click is only printed, not counted.
            bool tabByClick = CraftSalvage.TestOpenTab();
            Line($"  t1559 tab opened by click: {tabByClick}");
            yield return W(0.4f);
            int n = inv.m_availableRecipes.Count;
            string label = CraftSalvage.TestButtonText(inv), idle = CraftSalvage.TestIdleText(inv);
            string expLabel = L.Id("ui.salvage.button", "Salvage");
            string expIdle = L.Id("ui.salvage.empty", "");
            // The hint must be non-empty as well as matching, so an empty localized hint fails
            // even if it equals the empty fallback.
            bool emptyOk = n == 0 && label == expLabel && idle == expIdle && idle.Length > 0;
            if (!emptyOk) bad++;
            Line($"  t1559 empty salvage tab: rows {n}, button '{label}', hint '{idle}' (expected 0 rows, button '{expLabel}', the empty-list hint){(emptyOk ? "" : "  ! FAIL")}");
            // Salvaging is turned off before the inventory is hidden.
            CraftSalvage.TestSalvaging(false);
            inv.Hide();
            var wbZn = wbGo.GetComponent<ZNetView>();
            // A workbench with a valid network view is removed through ZNetScene after claiming
            // ownership; otherwise it is destroyed locally.
            if (wbZn != null && wbZn.IsValid()) { wbZn.ClaimOwnership(); ZNetScene.instance.Destroy(wbGo); }
            else UnityEngine.Object.Destroy(wbGo);
            Line("  t1559 empty tab: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
