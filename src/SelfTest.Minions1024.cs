/*
 * Runs a long, resumable self-test of summoner staves as an enumerator. MoveNext dispatches on the
 * integer state abai, does one step, stores the wait to yield in abaj and sets the state to resume
 * at, then returns true. The private helpers are loop bodies over the same fields: each one either
 * schedules a wait with a new state or falls straight into the next stage. Together they form
 * nested loops over the staves in abav, the investment levels in abbi and the shield staves in
 * abbt. Settings changed at the start are kept in abam and aban and put back near the end, and
 * every failed check is counted in abak through fzd.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class bvw : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Each case first sets abai to -1. Once a path returns without scheduling a new state,
            /// as Finish does, any later call lands in default and keeps returning false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (abai)
                {
                    default:
                        return false;
                    case 0:
                        abai = -1;
                        SelfTest.ErrStart();
                        abak.bad = 0;
                        // Pins the environment to a fixed debug time of day, so every screenshot
                        // in the run is taken under the same time setting.
                        if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                        // The rows are cleared first and then replaced by one flat +2500 max eitr
                        // modifier. This leaves room for the reserves of several minions at once.
                        SelfTest.Clear(p); SelfTest.Rows(new[] { new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat } });
                        abaj = SelfTest.W(0.6f);
                        abai = 1; return true;
                    case 1:
                        abai = -1;
                        // Food is recomputed before the refill, so the 99999 added eitr is capped
                        // against a maximum that already includes the new row.
                        Effects.RecomputeFood(p); p.AddEitr(99999f);
                        // The test runs with the mod's own summons; the setting is restored at the end.
                        abam = StarterStaves.VanillaSummons;
                        if (StarterStaves.VanillaSummonsSetting != null) { StarterStaves.VanillaSummonsSetting.Value = false; }
                        // The held-part check needs the HUD setting on; it is restored at the end.
                        aban = Plugin.HudReservedEitr?.Value ?? true;
                        if (Plugin.HudReservedEitr != null) { Plugin.HudReservedEitr.Value = true; }
                        abaj = SelfTest.W(0.3f);
                        abai = 2; return true;
                    case 2:
                        abai = -1;
                        // abao is p's facing flattened onto the ground plane. Later cameras and
                        // the opponent's spawn point are offset along it, so height differences in
                        // the facing do not tilt them.
                        abao = p.transform.forward; abao.y = 0f; abao.Normalize();
                        foreach (EnemyDifficulty.Stage f in Enum.GetValues(typeof(EnemyDifficulty.Stage)))
                        {
                            // None is skipped, so only real stages get a health and damage factor
                            // line in the log.
                            if (f == EnemyDifficulty.Stage.None) continue;
                            SelfTest.Line($"  stage {f}: health x{EnemyDifficulty.StageFactor(f, true):0.00}, damage x{EnemyDifficulty.StageFactor(f, false):0.00}");
                        }
                        // The tooltip is held in place while the shots are taken.
                        abap = new Harmony("pov.selftest.minions1024");
                        // The prefix is removed again by UnpatchSelf in Finish. If patching
                        // throws, the failure is only logged and the run goes on without the
                        // frozen tooltip.
                        try { abap.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                            prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip))); }
                        catch (Exception bk) { SelfTest.Line("  ! tooltip freeze: " + bk.Message); }
                        // Every candidate staff, one at a time: tooltip text, a model in the right hand,
                        // a call fielding what its tooltip names, and max eitr returning to where it
                        // started once the minions go.
                        abaq = new List<string>();
                        // abar makes the reserved-eitr bar check run only once per test. abas
                        // makes the not-a-pet check run only once across call staves.
                        abar = false; abas = false;
                        // abav holds (staff, opponent) pairs and abaw is the index into it.
                        // NextStaff reads both and advances by returning to case 3.
                        abav = SelfTest.ladder;
                        abaw = 0;
                        return NextStaff();
                    case 3:
                        abai = -1;
                        Effects.RecomputeFood(p); p.AddEitr(99999f);
                        abaz = SelfTest.Give(p, abax);
                        // A staff that cannot be given counts as one problem, and the run skips
                        // straight to the next entry.
                        if (abaz == null) { SelfTest.fzd(false, abax + ": no item", ref abak); abaw++; return NextStaff(); }
                        // Builds the short label used in screenshot names. For example,
                        // "PT_StaffBoneCall" loses "PT_Staff" and becomes "BoneCall"; the second
                        // Replace then finds nothing.
                        abba = abax.Replace("PT_Staff", "").Replace("Staff", "");
                        abbb = SelfTest.EliteStaff(abax);
                        // Elite staves field one minion, everything else three — and every one of them
                        // is held, so the expected holding is eitr per minion times how many.
                        abbc = abbb ? 1 : 3;
                        // abbd is the per-minion reserve after the current stats are applied. It
                        // is compared against the measured drop in max eitr in case 15.
                        abbd = StarterStaves.ReserveOf(StarterStaves.BaseReserve(abax), Progress.Current?.Stats, 1);
                        {
                            List<string> tooltip = StarterStaves.TooltipLines(abaz);
                            // The check fails on an empty tooltip as well as on a first line
                            // without "eitr". The whole tooltip is joined with " | " into the log
                            // line either way.
                            SelfTest.fzd(tooltip.Count > 0 && tooltip[0].Contains("eitr"),
                                abax + " (" + (abbb ? "elite" : "swarm") + ", " + abbd.ToString("0") + " eitr per minion) tooltip: "
                                + string.Join(" | ", tooltip), ref abak);
                        }
                        InventoryGui.instance?.Show(null, 1);
                        // abbf is used here as elapsed seconds for the grid wait. NextInvestment
                        // later reuses it as the investment level.
                        abbf = 0f;
                        return WaitForGrid();
                    case 4:
                        abai = -1;
                        // Adds 0.2 per pass, matching the W(0.2) that WaitForGrid scheduled.
                        abbf += 0.2f;
                        return WaitForGrid();
                    case 5:
                        abai = -1;
                        // sgFreeze is raised just before the tooltip is shown for the shot. It is
                        // cleared again in case 7 and in Finish.
                        SelfTest.sgFreeze = true;
                        abaj = SelfTest.SgShow(InventoryGui.instance.m_playerGrid, abaz);
                        abai = 6; return true;
                    case 6:
                        abai = -1;
                        abaj = SelfTest.Shot("minions1024-" + abba + "-inventory", 0.3f);
                        abai = 7; return true;
                    case 7:
                        abai = -1;
                        // The tooltip and the inventory are put away before wielding, so the hand
                        // shots are taken without them.
                        SelfTest.sgFreeze = false; UITooltip.HideTooltip(); InventoryGui.instance?.Hide();
                        abaj = SelfTest.W(0.4f);
                        abai = 8; return true;
                    case 8:
                        abai = -1;
                        abaj = SelfTest.Wield(p, abaz, 4f);
                        abai = 9; return true;
                    case 9:
                        abai = -1;
                        // ArenaFlat serves here as a wait in seconds. Elsewhere it serves as a
                        // distance in metres and as a minimum model length.
                        abaj = SelfTest.W(ArenaFlat);
                        abai = 10; return true;
                    case 10:
                        abai = -1;
                        // If no RightHand child is found, both hand shots and the sceptre check
                        // are skipped and the investments start at once.
                        abbe = Utils.FindChild(p.transform, "RightHand");
                        if (abbe != null)
                        {
                            abbg = p.transform.right; abbh = p.transform.forward;
                            // The camera sits 2 m to p's right and ArenaFlat ahead of the hand,
                            // 0.3 m up, looking at a point 0.2 m above the hand.
                            abaj = SelfTest.Cam(abbe.position + abbg * 2f + abbh * ArenaFlat + Vector3.up * 0.3f, abbe.position + Vector3.up * 0.2f, "minions1024-" + abba + "-hand", 34f);
                            abai = 11; return true;
                        }
                        return StartInvestments();
                    case 11:
                        abai = -1;
                        {
                            // Picks the enabled renderer under the hand with the largest bounds
                            // diagonal and builds a text with its size and its distance from the
                            // hand. That text is only logged for non-call staves.
                            float largest = 0f;
                            string inHand = "";
                            foreach (Renderer renderer in abbe.GetComponentsInChildren<Renderer>(false))
                            {
                                if (!renderer.enabled) continue;
                                if (renderer.bounds.size.magnitude > largest) { largest = renderer.bounds.size.magnitude; inHand = renderer.name + " " + renderer.bounds.size.x.ToString("0.00") + "x" + renderer.bounds.size.y.ToString("0.00") + "x" + renderer.bounds.size.z.ToString("0.00") + ", centre " + (renderer.bounds.center - abbe.position).magnitude.ToString("0.00") + " m from the hand"; }
                            }
                            // A sceptre is a whole model held in the middle of the hand.
                            bool isCall = StarterStaves.CallOf(abax) != null;
                            // Only meshes whose name starts with "PT_Model_" count as the sceptre.
                            // For other staves the model stays null and is not checked.
                            MeshRenderer model = isCall ? abbe.GetComponentsInChildren<MeshRenderer>(false).FirstOrDefault(r => r.name.StartsWith("PT_Model_")) : null;
                            if (isCall)
                            {
                                // Passes when the model's bounds diagonal is longer than ArenaFlat
                                // and its centre lies within 0.45 m of the hand.
                                bool held = model != null && model.bounds.size.magnitude > ArenaFlat && (model.bounds.center - abbe.position).magnitude < 0.45f;
                                SelfTest.fzd(held, abax + " in the right hand: " + (model == null ? "no sceptre model" : model.name + " " + model.bounds.size.magnitude.ToString("0.00") + " m long, centre " + (model.bounds.center - abbe.position).magnitude.ToString("0.00") + " m from the grip") + " (expected a whole sceptre held in the middle)", ref abak);
                            }
                            else SelfTest.Line("    in hand: " + inHand);
                        }
                        // Wider shot from 3 m right, 1.8 m ahead and 1.3 m up of p's feet, looking
                        // at a point 1.1 m above them.
                        abaj = SelfTest.Cam(p.transform.position + abbg * 3f + abbh * 1.8f + Vector3.up * 1.3f, p.transform.position + Vector3.up * 1.1f, "minions1024-" + abba + "-handwide", 50f);
                        abai = 12; return true;
                    case 12:
                        abai = -1;
                        return StartInvestments();
                    case 13:
                        abai = -1;
                        // A leftover thrall from an earlier call would distort the reserve this checks.
                        {
                            // Leftover minions are unsummoned, followed by a 1.5 s wait, before
                            // the new call in case 14.
                            List<Character> leftover = MinionHud.Mine(p).ToList();
                            if (leftover.Count > 0)
                            {
                                SelfTest.Line($"    leftover thralls before the call: {leftover.Count} ({string.Join(AgComma, leftover.Select(c => Utils.GetPrefabName(c.gameObject)))})");
                                SelfTest.Unsummon(leftover);
                                abaj = SelfTest.W(1.5f);
                                abai = 14; return true;
                            }
                        }
                        return CallMinions();
                    case 14:
                        abai = -1;
                        return CallMinions();
                    case 15:
                        abai = -1;
                        {
                            // Only non-null entries of called count as fielded minions for this
                            // call.
                            abbl = SelfTest.called.Where(c => c != null).ToList();
                            // abbk is the max eitr just before the call, so the difference is what
                            // the call holds. For example, abbk 2600 and three minions at 40 each
                            // leave 2480, so 120 is held and matches 40 × 3.
                            float heldEitr = abbk - p.GetMaxEitr();
                            MinionLife life = abbl.Count > 0 ? abbl[0].GetComponent<MinionLife>() : null;
                            // abbm labels the investment level in log lines and ladder rows.
                            abbm = abbf > 0f ? "mid investment" : "no investment";
                            SelfTest.fzd(abbl.Count == abbc && Mathf.Abs(heldEitr - abbd * abbc) < 1f,
                                $"{abax} [{abbm}]: {abbl.Count}/{abbc} minion(s) {(abbl.Count > 0 ? Utils.GetPrefabName(abbl[0].gameObject) : "-")}, eitr held {heldEitr:0} (expected {abbd * abbc:0}), lifetime {(life != null ? life.Life : 0f):0} s", ref abak);
                            // With no minion fielded, the shield checks, the fight and the ladder
                            // row are skipped for this level.
                            if (abbl.Count == 0) { abbj++; return NextInvestment(); }
                            // A thrall is never a pet: no tame hover text, no petting on use,
                            // marked summoned but not tamed, and the minion role.
                            if (!abas || StarterStaves.CallOf(abax) == null)
                            {
                                Character first = abbl[0];
                                Tameable tameable = first.GetComponent<Tameable>();
                                string hover = tameable != null ? tameable.GetHoverText() : "";
                                // Interact is called as if p used the creature. A true result is
                                // reported as being petted.
                                bool petted = tameable != null && tameable.Interact(p, false, false);
                                bool tamed = CreatureTags.Has(first, CreatureTags.Mark.Tamed);
                                bool summoned = CreatureTags.Has(first, CreatureTags.Mark.Summoned);
                                var role = CreatureBonuses.Of(first);
                                string shownHover = tameable != null ? hover.Replace("\n", " / ") : "(no Tameable)";
                                SelfTest.fzd(!(hover.Contains(Localization.instance.Localize("$hud_pet"))
                                            || hover.Contains(Localization.instance.Localize("$hud_tame"))) && !petted && !tamed && summoned
                                    && role.Minion && !role.Pet,
                                    $"{abax} t1582 not a pet: hover \"{shownHover}\", pet on use {petted}, marks tamed {tamed} summoned {summoned}, role minion {role.Minion} pet {role.Pet}", ref abak);
                                if (StarterStaves.CallOf(abax) != null) abas = true;
                            }
                            // Runs once per test, on a swarm staff with the investment whose total
                            // reserve is at least 100; for example, 40 × 3 = 120 qualifies.
                            // Spending 35% of the current eitr first means the bar is not full
                            // when the shot is taken.
                            if (!abar && !abbb && abbf > 0f && abbd * abbc >= 100f)
                            {
                                abar = true;
                                p.UseEitr(p.GetEitr() * 0.35f);
                                abaj = SelfTest.W(ArenaFlat);
                                abai = 16; return true;
                            }
                        }
                        return ShieldChecks();
                    case 16:
                        abai = -1;
                        {
                            abbs = HudBars.ReservedPart;
                            bool barShown = Hud.instance != null && Hud.instance.m_eitrAnimator != null
                                && Hud.instance.m_eitrAnimator.GetBool("Visible");
                            bool partShown = abbs != null && abbs.gameObject.activeInHierarchy;
                            // Passes only when the held part is active, wider than 4 px and the
                            // eitr bar's animator reports Visible. The message prints held eitr
                            // out of max plus held.
                            SelfTest.fzd(partShown && abbs.rect.width > 4f && barShown,
                                $"eitr bar with the held part: bar shown {barShown}, held part " +
                                (partShown ? abbs.rect.width.ToString("0") + " px" : AgNone) +
                                $", held {MinionReserve.Total:0} of {p.GetMaxEitr() + MinionReserve.Total:0}", ref abak);
                            abaj = SelfTest.Shot("minions1024-eitr-bar", 0.2f);
                            abai = 17; return true;
                        }
                    case 17:
                        abai = -1;
                        // The HUD setting is turned off here, checked in case 18 and turned back
                        // on there.
                        Plugin.HudReservedEitr.Value = false;
                        abaj = SelfTest.W(0.4f);
                        abai = 18; return true;
                    case 18:
                        abai = -1;
                        // With the setting off the held part is hidden.
                        SelfTest.fzd(abbs == null || !abbs.gameObject.activeInHierarchy,
                            "eitr bar with the checkbox off: held part " + (abbs != null && abbs.gameObject.activeInHierarchy ? "still shown" : "hidden"), ref abak);
                        Plugin.HudReservedEitr.Value = true;
                        abaj = SelfTest.W(0.3f);
                        abai = 19; return true;
                    case 19:
                        abai = -1;
                        // Refills the eitr spent in case 15 before the shield checks. abbs is
                        // dropped because the bar checks are done.
                        p.AddEitr(99999f);
                        abbs = null;
                        return ShieldChecks();
                    case 20:
                        abai = -1;
                        abaj = SelfTest.W(0.5f);
                        abai = 21; return true;
                    case 21:
                        abai = -1;
                        // Full health and eitr before the cast; health and ward are read just before it.
                        p.SetHealth(p.GetMaxHealth());
                        p.AddEitr(99999f);
                        // abbz holds the minion's health and abca its ward just before the cast.
                        // abca is later reused as the fight timer.
                        abbz = abbw.GetHealth();
                        abca = abbx.WardLeft;
                        p.StartAttack(null, false);
                        abaj = SelfTest.W(2.5f);
                        abai = 22; return true;
                    case 22:
                        abai = -1;
                        {
                            // The allowance is 97% of the health before, minus 1, minus max health
                            // × 2.5 / Life, which is a drain of max health over Life seconds for
                            // the 2.5 s waited. For example, 200 before, 200 max and Life 50 allow
                            // a drop to 183.
                            bool drainedMore = abbw != null && !abbw.IsDead()
                                && abbw.GetHealth() < abbz * 0.97f - 1f - abbw.GetMaxHealth() * 2.5f / Mathf.Max(1f, abbx.Life);
                            // Passes when the minion is alive, lost no more than the allowance and
                            // its ward grew by more than 0.5.
                            SelfTest.fzd(abbw != null && !abbw.IsDead() && !drainedMore && abbx.WardLeft > abca + 0.5f,
                                $"t1567 {abbv} on a minion: health {abbz:0} -> {(abbw != null ? abbw.GetHealth() : 0f):0} (drain only), shield {abca:0} -> {abbx.WardLeft:0}", ref abak);
                        }
                        // The shield staff is removed from the inventory, so the next shield or
                        // the re-wielded summon staff starts clean.
                        p.UnequipItem(abby, false);
                        p.GetInventory().RemoveItem(abby);
                        abbw = null; abbx = null; abby = null; abbv = null;
                        abbu++;
                        return NextShield();
                    case 23:
                        abai = -1;
                        return StartFight();
                    case 24:
                        abai = -1;
                        // One fight screenshot per staff and level, taken once the fight has run 3
                        // s with the investment. It is framed on the midpoint between the first
                        // living minion and the opponent.
                        if (!abbr && abbf > 0f && abca >= 3f && abbn != null)
                        {
                            abbr = true;
                            Character fighter = abbl.FirstOrDefault(c => c != null && !c.IsDead());
                            if (fighter != null)
                            {
                                Vector3 middle = (fighter.transform.position + abbn.transform.position) * 0.5f;
                                abaj = SelfTest.Cam(middle - abao * 5f + p.transform.right * 3f + Vector3.up * 2.5f, middle + Vector3.up * 0.6f, "minions1024-" + abba + "-fight", 0f);
                                abai = 25; return true;
                            }
                        }
                        // abca counts fight seconds in steps of 0.25, matching the W(0.25) in
                        // FightStep. Case 25 adds the same step after the screenshot.
                        abca += 0.25f;
                        return FightStep();
                    case 25:
                        abai = -1;
                        abca += 0.25f;
                        return FightStep();
                    case 26:
                        abai = -1;
                        return AwaitExpiry();
                    case 27:
                        abai = -1;
                        // Passes when max eitr is within 0.6 of abbk, the value taken before the
                        // call.
                        SelfTest.fzd(Mathf.Abs(p.GetMaxEitr() - abbk) < 0.6f,
                            $"{abax} [{abbm}]: minions gone, max eitr back {p.GetMaxEitr():0.0} (expected {abbk:0.0})", ref abak);
                        // Clears the per-level fields and goes on to the next investment level.
                        abbl = null; abbm = null; abbn = null;
                        abbj++;
                        return NextInvestment();
                    case 28:
                        abai = -1;
                        // The checkbox lives on the settings window's UI page.
                        SettingsWindow.Toggle(TreeWindow.Instance.Root);
                        abaj = SelfTest.W(0.5f);
                        abai = 29; return true;
                    case 29:
                        abai = -1;
                        {
                            // SettingsWindow's fields are reached through Traverse. The page whose
                            // Key is "ui" is kept in abau.
                            abat = Traverse.Create(SettingsWindow.Instance);
                            abau = null;
                            IList pages = abat.Field("pages").GetValue() as IList;
                            if (pages != null) foreach (object page in pages) if (Traverse.Create(page).Field("Key").GetValue<string>() == "ui") abau = page;
                            // Without that page the check fails, and the run closes the settings
                            // and moves to the vanilla stage.
                            if (abau == null) { SelfTest.fzd(false, "settings: UI page not found", ref abak); return CloseSettings(); }

                            // abal is created here and cleared in case 31. Its want field is set
                            // before abal.sqh is used as the search predicate.
                            abal = new SelfTest.bbo();
                            // Select is found by the page's runtime type and invoked through
                            // reflection. ForceUpdateCanvases then lays the page out.
                            abat.Method("Select", new[] { abau.GetType() }, new[] { abau }).GetValue();
                            Canvas.ForceUpdateCanvases();
                            abaj = SelfTest.W(0.3f);
                            abai = 30; return true;
                        }
                    case 30:
                        abai = -1;
                        {
                            RectTransform content = Traverse.Create(abau).Field("Content").GetValue<RectTransform>();
                            abal.want = L.Id("settings.reserved-eitr.name", "Show reserved eitr");
                            TextMeshProUGUI node = content.GetComponentsInChildren<TextMeshProUGUI>(true)
                                .FirstOrDefault(abal.sqh);
                            // Passes only when the checkbox label is found and the setting's
                            // default value is true.
                            SelfTest.fzd(node != null && (bool)Plugin.HudReservedEitr.DefaultValue, $"settings: \"{abal.want}\" {(node != null ? "found" : "missing")}, on by default {(bool)Plugin.HudReservedEitr.DefaultValue}", ref abak);

                            // Scroll the checkbox into the middle of the view.
                            ScrollRect scroll = abat.Field("scroll").GetValue<ScrollRect>();
                            if (node != null && scroll != null && scroll.viewport != null)
                            {
                                // y is how far the label sits below the content's origin. For
                                // example, with total 1000, view 400 and y 500, (500 − 200) / 600
                                // = 0.5 gives a position of 0.5. Content no taller than the view
                                // stays at the top, 1.
                                float y = -content.InverseTransformPoint(node.transform.position).y;
                                float view = scroll.viewport.rect.height, total = content.rect.height;
                                scroll.verticalNormalizedPosition = total > view
                                    ? 1f - Mathf.Clamp01((y - view * 0.5f) / (total - view)) : 1f;
                            }
                            abaj = SelfTest.Shot("minions1024-settings-reserved-eitr", 0.4f);
                            abai = 31; return true;
                        }
                    case 31:
                        abai = -1;
                        abal = null;
                        return CloseSettings();
                    case 32:
                        abai = -1;
                        // Starts the vanilla stage with cleared rows, full eitr and full health,
                        // then equips the vanilla skeleton staff.
                        SelfTest.Clear(p); Effects.RecomputeFood(p); p.AddEitr(99999f);
                        p.SetHealth(p.GetMaxHealth());
                        {
                            ItemDrop.ItemData staff = SelfTest.Give(p, "StaffSkeleton");
                            abaj = SelfTest.Wield(p, staff, 4f);
                        }
                        abai = 33; return true;
                    case 33:
                        abai = -1;
                        abaj = SelfTest.W(1f);
                        abai = 34; return true;
                    case 34:
                        abai = -1;
                        // abbd, abbf and abbq are reused here as eitr, max eitr and health before
                        // the cast. abbp becomes the search timer.
                        abbd = p.GetEitr(); abbf = p.GetMaxEitr();
                        abbq = p.GetHealth();
                        p.StartAttack(null, false);
                        abbn = null; abbp = 0f;
                        return AwaitSkeleton();
                    case 35:
                        abai = -1;
                        // Takes the first living Skeleton_Friendly within 40 m of p; the squared
                        // distance is compared against 1600.
                        foreach (Character c in Character.GetAllCharacters())
                            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly"
                                && (c.transform.position - p.transform.position).sqrMagnitude < 40f * 40f) { abbn = c; break; }
                        abbp += 0.25f;
                        return AwaitSkeleton();
                }
            }

            /// <summary>
            /// Sets up the next staff and its opponent, or, past the last entry, prints the ladder
            /// and opens the tree window for the settings check in case 28.
            /// </summary>
            private bool NextStaff()
            {
                if (abaw < abav.Length)
                {
                    (string, string) entry = abav[abaw];
                    abax = entry.Item1; abay = entry.Item2;
                    SelfTest.Clear(p);
                    abaj = SelfTest.W(0.3f);
                    abai = 3; return true;
                }
                abav = null;
                SelfTest.Line("  summoner ladder:");
                foreach (string row in abaq) SelfTest.Line(row);
                // The settings window opens over the tree.
                TreeWindow.Ensure();
                if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
                abaj = SelfTest.W(0.6f);
                abai = 28; return true;
            }

            private bool WaitForGrid()
            {
                // Wait up to three seconds for the grid to fill — an empty grid reads as no item.
                if (abbf < 3f && !(InventoryGui.IsVisible() && InventoryGui.instance.m_playerGrid != null && InventoryGui.instance.m_playerGrid.m_elements.Count > 0))
                {
                    abaj = SelfTest.W(0.2f);
                    abai = 4; return true;
                }
                abaj = SelfTest.W(0.6f);
                abai = 5; return true;
            }

            private bool StartInvestments()
            {
                // Each staff is run without and with the minion investment.
                abbi = new[] { 0f, 1f };
                abbj = 0;
                return NextInvestment();
            }

            /// <summary>
            /// Each level is applied to both TestMinionDamage and TestMinionHealth before the call.
            /// After the last level both are reset to 0, the staff is unequipped and abaw moves to
            /// the next staff.
            /// </summary>
            private bool NextInvestment()
            {
                if (abbj < abbi.Length)
                {
                    abbf = abbi[abbj];
                    CreatureBonuses.TestMinionDamage = abbf; CreatureBonuses.TestMinionHealth = abbf;
                    abaj = SelfTest.W(ArenaFlat);
                    abai = 13; return true;
                }
                abbi = null;
                CreatureBonuses.TestMinionDamage = CreatureBonuses.TestMinionHealth = 0f;
                p.UnequipItem(abaz, false);
                abaz = null; abba = null; abbe = null;
                abax = null; abay = null;
                abaw++;
                return NextStaff();
            }

            /// <summary>
            /// The refill happens before abbk is read, so the baseline is full max eitr without any
            /// reserve. It is compared against in cases 15 and 27.
            /// </summary>
            private bool CallMinions()
            {
                Effects.RecomputeFood(p); p.AddEitr(99999f); p.AddStamina(999f);
                abbk = p.GetMaxEitr();
                abaj = SelfTest.CallThralls(p, abbc);
                abai = 15; return true;
            }

            private bool ShieldChecks()
            {
                // On the bone conduit with the investment, both shield staves are cast on a thrall:
                // its health may drop only by the drain, and its ward has to grow.
                if (abax == "PT_StaffBoneCall" && abbf > 0f)
                {
                    abbt = new[] { "PT_StaffBloodSeal", "StaffShield" };
                    abbu = 0;
                    return NextShield();
                }
                return StartFight();
            }

            /// <summary>
            /// Moves the first living minion ArenaFlat to p's right and equips the next shield
            /// staff. If no minion is left, the remaining shield staves are dropped.
            /// </summary>
            private bool NextShield()
            {
                if (abbu < abbt.Length)
                {
                    abbv = abbt[abbu];
                    abbw = abbl.FirstOrDefault(c => c != null && !c.IsDead());
                    if (abbw != null)
                    {
                        abbx = abbw.GetComponent<MinionLife>();
                        SelfTest.PutAt(abbw, p.transform.position + p.transform.right * ArenaFlat);
                        abby = SelfTest.Give(p, abbv);
                        abaj = SelfTest.Wield(p, abby, 4f);
                        abai = 20; return true;
                    }
                }
                abbt = null;
                // The summon staff is wielded again before the fight in case 23.
                abaj = SelfTest.Wield(p, abaz, 4f);
                abai = 23; return true;
            }

            private bool StartFight()
            {
                // The minions fight the staff's opponent, placed ahead of them, for up to 20 seconds.
                Character lead = abbl.FirstOrDefault(c => c != null && !c.IsDead());
                // The opponent from the staff's pair is spawned 6 m ahead of the lead minion along
                // abao, or ahead of p if no minion lives. abbo keeps its max health.
                abbn = SelfTest.Mob(p, abay, (lead != null ? lead.transform.position : p.transform.position) + abao * 6f);
                abbo = abbn != null ? abbn.GetMaxHealth() : 0f;
                ItemDrop.ItemData weapon = lead != null ? (lead as Humanoid)?.GetCurrentWeapon() : null;
                if (lead != null) SelfTest.Line($"    {Utils.GetPrefabName(lead.gameObject)}: {lead.GetMaxHealth():0} hp, weapon {(weapon != null ? weapon.m_shared.m_damages.GetTotalDamage() : 0f):0} x damage factor {EnemyDifficulty.DamageFactor(lead):0.00}, +{CreatureBonuses.DamageIncrease(lead) * 100f:0}% damage; {abay} {abbo:0} hp, damage factor {(abbn != null ? EnemyDifficulty.DamageFactor(abbn) : 0f):0.00}");
                // abbp is the fight start time. abbq stays −1 unless the opponent dies.
                abbp = Time.time; abbq = -1f; abbr = false;
                abca = 0f;
                return FightStep();
            }

            private bool FightStep()
            {
                // The fight ends at 20 s, when the opponent is gone or dead, or when every minion
                // is dead.
                if (abca < 20f && abbn != null && !abbn.IsDead() && abbl.Any(c => c != null && !c.IsDead()))
                {
                    abaj = SelfTest.W(0.25f);
                    abai = 24; return true;
                }
                if (abbn != null && abbn.IsDead()) abbq = Time.time - abbp;
                // A dead or missing opponent counts as fully taken, 1.
                float taken = abbn != null && !abbn.IsDead() ? 1f - abbn.GetHealth() / Mathf.Max(1f, abbo) : 1f;
                int up = abbl.Count(c => c != null && !c.IsDead());
                // Dead minions count as 0 and the sum is divided by abbc. For example, two of
                // three at full health give 66%.
                float health = abbl.Where(c => c != null && !c.IsDead()).Sum(c => c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth())) / abbc;
                string result = $"{(abbq >= 0f ? "killed in " + abbq.ToString("0.0") + " s" : "took " + (taken * 100f).ToString("0") + "% in 20 s")}; minions up {up}/{abbc} ({health * 100f:0}% health)";
                SelfTest.Line($"    fight [{abbm}] {abbc}x vs {abay}: {result}");
                abaq.Add($"  | {abba} | {(abbb ? "elite" : "swarm")} | {abbd:0} x{abbc} | {abbm} | {result} |");
                // The fight is over; a surviving opponent is removed.
                if (abbn != null && !abbn.IsDead())
                {
                    ZNetView view = abbn.GetComponent<ZNetView>();
                    // Ownership is claimed before the networked object is destroyed.
                    if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(abbn.gameObject); }
                }
                // Without the investment the bone conduit's minions are left to expire on their own.
                if (abax == "PT_StaffBoneCall" && abbf == 0f)
                    return AwaitExpiry();
                // Every other staff and level has its minions unsummoned, then waits 2 s before
                // the max eitr check in case 27.
                SelfTest.Unsummon(MinionHud.Mine(p));
                abaj = SelfTest.W(2f);
                abai = 27; return true;
            }

            private bool AwaitExpiry()
            {
                // Waits in 0.5 s steps while any minion is alive, active and has not run more than
                // 1.5 s past its Life.
                if (abbl.Any(c => c != null && !c.IsDead() && (c.GetComponent<MinionLife>()?.Active ?? false)
                    && c.GetComponent<MinionLife>().Elapsed < c.GetComponent<MinionLife>().Life + 1.5f))
                {
                    abaj = SelfTest.W(0.5f);
                    abai = 26; return true;
                }
                abaj = SelfTest.W(2f);
                abai = 27; return true;
            }

            /// <summary>
            /// Closes both windows. If there is no vanilla setting, the vanilla stage is skipped
            /// and the run finishes.
            /// </summary>
            private bool CloseSettings()
            {
                SettingsWindow.Hide();
                if (TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
                // Last, the vanilla switch: the vanilla staff pays its vanilla cost and holds nothing.
                if (StarterStaves.VanillaSummonsSetting != null)
                {
                    StarterStaves.VanillaSummonsSetting.Value = true;
                    abaj = SelfTest.W(0.5f);
                    abai = 32; return true;
                }
                return Finish();
            }

            private bool AwaitSkeleton()
            {
                // Searches for up to 7 s in 0.25 s steps until a skeleton is found.
                if (abbp < 7f && abbn == null)
                {
                    abaj = SelfTest.W(0.25f);
                    abai = 35; return true;
                }
                MinionLife life = abbn != null ? abbn.GetComponent<MinionLife>() : null;
                // Passes when a skeleton exists and is not held, max eitr is within 0.6 of before,
                // and both eitr dropped by more than 50 and health by more than 1.
                SelfTest.fzd(abbn != null && (life == null || !life.Active)
                    && Mathf.Abs(p.GetMaxEitr() - abbf) < 0.6f && p.GetEitr() < abbd - 50f
                    && p.GetHealth() < abbq - 1f,
                    $"vanilla switch on, Dead Raiser: skeleton {abbn != null}, held {life != null && life.Active}, max eitr {abbf:0} -> {p.GetMaxEitr():0}, eitr {abbd:0} -> {p.GetEitr():0}, health {abbq:0} -> {p.GetHealth():0} (expected: vanilla cost, nothing held)", ref abak);
                if (abbn != null)
                {
                    Tameable tameable = abbn.GetComponent<Tameable>();
                    string hover = tameable != null ? tameable.GetHoverText() : "";
                    SelfTest.fzd(!hover.Contains(Localization.instance.Localize("$hud_pet")), "t1582 vanilla-mode skeleton is not a pet either: \"" + hover.Replace("\n", " / ") + "\"", ref abak);
                    SelfTest.Unsummon(new[] { abbn });
                }
                // Puts back the vanilla summons value saved in case 1.
                StarterStaves.VanillaSummonsSetting.Value = abam; abbn = null;
                return Finish();
            }

            /// <summary>
            /// Restores the HUD setting and the tooltip flag, removes the patch, clears the rows
            /// and logs the problem count and errors. Returning false with abai at −1 ends the run.
            /// </summary>
            private bool Finish()
            {
                if (Plugin.HudReservedEitr != null) Plugin.HudReservedEitr.Value = aban;
                SelfTest.sgFreeze = false;
                abap.UnpatchSelf();
                SelfTest.Clear(p); SelfTest.Rows(Array.Empty<Mod>());
                SelfTest.Line("  minions1024: " + (abak.bad == 0 ? "OK" : abak.bad + " problem(s)"));
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                return false;
            }
        }
    }
}
