/*
 * Runs in-game checks as coroutines, each bracketed by ErrStart and ErrStop and logging its
 * results through Line. Pass and fail counts go into bad, acBad or exBad and are summarised at the
 * end of each check. Waits are yielded between actions so the game advances before each result is
 * read. Each check undoes its own setup afterwards: modifier rows, inventory, god mode and spawned
 * objects. Tasks1017 installs Harmony hooks that fill shared t17 fields (nearest hit point,
 * per-kind hit counters, last message), runs sub-tests through Safe, unpatches in a finally block
 * and writes the nt buffer to a text file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs twice, once for the tree view and once for the craft view. Each pass checks that
        /// the bridge finds a companion corner whose "Report a problem" element is active. When PoV
        /// Link is installed, it also checks that the link button lies above that element, is drawn
        /// after it and fits on screen. Each failing pass adds one to bad.
        /// </summary>
        private static IEnumerator T1291Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // The bridge check returns its own problem count, which starts the tally.
            bad += T1291Bridge();
            PluginInfo link;
            // link stays null when the plugin is absent, and every later use of link comes after
            // the linkLoaded check at the continue.
            bool linkLoaded = Chainloader.PluginInfos.TryGetValue("prirazo.povlink", out link);
            Line("  t1291 PoV Link: " + (linkLoaded ? link.Metadata.Version + " loaded, bridge says companion '" + Link.Companion + "'"
                + " " + Link.Version + ", signed in " + Link.SignedIn : "Link not installed - skipped"));
            // Instance is read only after Ensure has run.
            UI.TreeWindow.Ensure();
            UI.TreeWindow w = UI.TreeWindow.Instance;
            try
            {
                foreach (bool craft in new[] { false, true })
                {
                    // The first pass opens the tree only if no window is open. The second pass
                    // always toggles with craft set to true.
                    if (!UI.TreeWindow.IsOpen || craft) w.ToggleTree(craft);
                    // Polls at most 60 times at half a second, about 30 s, while the window is
                    // still building, then allows one more second.
                    for (int i = 0; i < 60 && w.Building; i++) yield return W(0.5f);
                    yield return W(1f);
                    string which = craft ? "craft" : "tree";
                    bool ok = Link.CompanionCorner(out GameObject root, out RectTransform report);
                    // A placement counts only if the call succeeded and the report element exists
                    // and is active in the hierarchy.
                    bool placed = ok && root != null && report != null && report.gameObject.activeInHierarchy;
                    if (!placed) bad++;
                    Line("  t1291 [" + which + "] CompanionCorner: " + ok + ", root " + (root != null ? root.name : "null")
                        + ", Report a problem " + (report == null ? "null" : report.gameObject.activeInHierarchy
                            ? "visible" : "hidden") + (placed ? "" : "  ! FAIL"));

                    // Without the plugin or a root, the button checks and this view's screenshot
                    // are both skipped.
                    if (!linkLoaded || root == null) continue;
                    RectTransform btn = root.transform.Find("PoVLink") as RectTransform;
                    bool shown = btn != null && btn.gameObject.activeInHierarchy;
                    // A larger anchored y means higher on screen. A later sibling index is
                    // rendered on top of earlier siblings in Unity UI.
                    bool above = btn != null && report != null && btn.anchoredPosition.y > report.anchoredPosition.y;
                    bool drawn = btn != null && report != null && btn.GetSiblingIndex() > report.GetSiblingIndex();
                    Vector3[] corners = new Vector3[4];
                    bool onScreen = false;
                    if (btn != null)
                    {
                        btn.GetWorldCorners(corners);
                        // Corner 0 is bottom-left, 2 is top-right, in world space; onto the screen they are the
                        // button's edges as it will be drawn, the sizeDelta value being logical points not pixels.
                        Camera cam = btn.GetComponentInParent<Canvas>()?.worldCamera;
                        Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                        Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                        // The button must lie inside the screen and measure more than 20 by 10
                        // pixels. For example, on 1920x1080, lo (1700,40) and hi (1880,80) give
                        // 180 by 40 and pass. A null camera, as with an overlay canvas, passes the
                        // world point through unchanged.
                        onScreen = lo.x >= 0f && lo.y >= 0f && hi.x <= Screen.width && hi.y <= Screen.height
                            && hi.x - lo.x > 20f && hi.y - lo.y > 10f;
                    }
                    string label = btn?.GetComponentInChildren<TextMeshProUGUI>()?.text ?? "";
                    string fallback = "";
                    // The fallback type is looked up by reflection in the plugin's assembly. If it
                    // is missing or not active, fallback stays empty and nothing is logged about
                    // it.
                    Type fb = link.Instance?.GetType().Assembly.GetType("PoVLink.Fallback");
                    if (fb != null && (bool)(fb.GetProperty("Active")?.GetValue(null) ?? false))
                        fallback = (string)fb.GetProperty("Message")?.GetValue(null);
                    // One failure per view, however many of the four conditions fail.
                    if (!(shown && above && drawn && onScreen)) bad++;
                    Line("  t1291 [" + which + "] Link button: " + (btn == null ? "MISSING" : "'" + label + "' visible "
                        + shown + ", above Report a problem " + above + ", drawn over it " + drawn
                        + ", on screen " + onScreen) + (fallback.Length > 0 ? ", fallback shown: " + fallback : "")
                        + (shown && above && drawn && onScreen ? "" : "  ! FAIL"));
                    yield return Shot("t1291-" + which, 0.25f);
                }
            }
            finally
            {
                // Close whatever this test opened, success or error: a window left open over the pause menu
                // has been mistaken for a game that cannot be closed and paid a restart for nothing.
                if (UI.TreeWindow.IsOpen) w.Toggle();
            }
            Line("  t1291 PoV Link button: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator T2179Step(Player p)
        {
            // t2179: an evaded hit takes nothing from the shield but stops its recharge, which starts again
            // once the delay is over.
            ErrStart();
            exBad = 0;
            Clear(p);
            // Stays on through setup and is switched off only for the hit loop.
            p.SetGodMode(true);
            yield return ToArena(p);
            // A 200 flat shield plus a very large evasion bonus, so that evaded hits come often
            // within the loop.
            Rows(new[] { new Mod(Stat.ShieldFlat, 200f, false) { Form = Form.Flat },
                new Mod(Stat.EvasionRatingPct, 1e6f, false) { Form = Form.Flat } });
            yield return W(0.4f);
            // Spawned 3 m ahead of the player, facing back toward them.
            Character foe = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 3f, -p.transform.forward);
            // With no foe, the rows are cleared before the coroutine ends.
            if (foe == null) { Ex(false, "no greydwarf"); Rows(System.Array.Empty<Mod>()); Line("  t2179: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
            Calm(new List<Character> { foe });
            C1027NoAi(foe);
            yield return W(ArenaBumpsMax);
            // After the reset, half of Max is spent and recharge is started, so there is a
            // recharge in progress for an evaded hit to interrupt.
            EnergyShield.Reset();
            Ex(EnergyShield.Max > 0f, "shield max " + EnergyShield.Max.ToString("0.#"));
            EnergyShield.Spend(EnergyShield.Max * 0.5f);
            EnergyShield.StartRecharge();
            Ex(EnergyShield.Regenerating, "shield hit in advance, its delay over: recharging");

            // several times, because whether a hit is evaded is left to chance
            p.SetGodMode(false);
            bool seen = false;
            // At most 40 hits, and the loop stops at the first evaded one.
            for (int i = 0; i < 40 && !seen; i++)
            {
                ((Character)p).AddStamina(999f);
                // Spends 1 and restarts recharge before every hit, so the shield is below max and
                // recharging whenever a hit lands.
                EnergyShield.Spend(1f);
                EnergyShield.StartRecharge();
                yield return W(0.05f);
                float before = EnergyShield.Current;
                // Snapshot of the evasion total; a rise after the hit marks that hit as evaded.
                int evaded = Evasion.Total;
                bool wasRegen = EnergyShield.Regenerating;
                ((Character)p).Damage(C1027Plain(p, foe, 1f, 0f));
                // One frame passes so the hit is processed before the comparison.
                yield return null;
                if (Evasion.Total > evaded)
                {
                    seen = true;
                    Ex(wasRegen, "before the evaded hit it was recharging");
                    Ex(!EnergyShield.Regenerating, "the evaded hit stopped the recharge");
                    // A 0.01 tolerance absorbs float rounding in the shield value.
                    Ex(EnergyShield.Current >= before - 0.01f, "the evaded hit took nothing from the shield (" + before.ToString("0.#") + " -> " + EnergyShield.Current.ToString("0.#") + ")");
                    // Waits the shield delay plus a 0.25 s margin before expecting recharge again.
                    yield return W(EnergyShield.Delay + 0.25f);
                    Ex(EnergyShield.Regenerating, "recharge restarts after the delay of " + EnergyShield.Delay.ToString("0.##") + " s");
                }
                // On tries 5, 11, 17, 23, 29 and 35, pauses for the evasion.decay-reset tunable
                // plus 0.2 s, which is six pauses across 40 tries.
                if (i % 6 == 5) yield return W(Tunables.Of("evasion.decay-reset") + 0.2f);
            }
            Ex(seen, "a hit was evaded");
            // God mode goes back on before teardown.
            p.SetGodMode(true);
            Rows(System.Array.Empty<Mod>()); Clear(p);
            ZNetScene.instance.Destroy(foe.gameObject);
            Line("  t2179: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Prefix on Attack.AddHitPoint. It keeps the nearest point the local player's attack
        /// touched on anything that is neither a character nor a created target. It only ever
        /// lowers t17Nearest, so each new swing needs a larger starting value. Because it returns
        /// void, the original method still runs.
        /// </summary>
        private static void T17HitPoint(Attack __instance, GameObject go, Collider collider, Vector3 point, float distance)
        {
            if (__instance == null || __instance.m_character != Player.m_localPlayer || go == null) return;
            if (distance >= t17Nearest) return;
            if (go.GetComponent<Character>() != null || go.GetComponentInParent<CreatedTarget>() != null) return;
            t17Nearest = distance;
            t17Met = true;
            t17Point = point;
        }

        private static void T17Msg(Player __instance, string msg)
        {
            if (__instance != Player.m_localPlayer) return;
            // Keeps only the most recent message shown to the local player.
            t17Msg = msg;
        }
        private static bool T17Alt(KeyCode k)
        {
            // Stands in for Input.GetKey, so every key it replaces reads as held.
            return true;
        }

        private static float T17Flat(Vector3 a, Vector3 b)
        {
            // Height is ignored. For example, (0,5,0) and (3,0,4) are 5 apart.
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static string T17V(Vector3 v)
        {
            // x and z are shown to one decimal and y to two, with AgComma between them.
            return "(" + v.x.ToString("0.0") + AgComma + v.y.ToString("0.00") + AgComma + v.z.ToString("0.0") + ")";
        }

        private static CreatedTarget T17Newest(CreatedKind k)
        {
            // Takes the last live target of the kind in the list, or null if there is none.
            return CreatedTargets.All.LastOrDefault(c => c != null && c.Kind == k);
        }

        private static IEnumerator T17Ground(Player p)
        {
            // Drops the player 0.1 m above the ground, then polls every 0.1 s for up to 4 s until
            // grounded, and settles for 0.2 s more.
            Move(p, OnGround(p.transform.position) + Vector3.up * 0.1f);
            for (float t = 0f; !p.IsOnGround() && t < 4f; t += 0.1f) yield return W(0.1f);
            yield return W(0.2f);
        }
        private static IEnumerator Tasks1017(Player p)
        {
            // The buffer and file base are created once and reused by later runs. With Out empty,
            // the base falls back to "pov-newtry" in the BepInEx config folder.
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? System.IO.Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            p.SetGodMode(true);
            ErrStart();
            // A dedicated id, so UnpatchSelf removes only these hooks.
            Harmony patch = new Harmony("pov.selftest.tasks1017");
            try
            {
                // A failed patch is only logged, and the sub-tests still run with whatever hooks
                // did apply.
                try
                {
                    patch.Patch(AccessTools.Method(typeof(Attack), "AddHitPoint"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(T17HitPoint)));
                    patch.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)), postfix: new HarmonyMethod(typeof(SelfTest), nameof(T17Dmg)) { priority = Priority.Last });
                    patch.Patch(AccessTools.Method(typeof(Character), nameof(Character.ApplyDamage)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(T17Apply)));
                    patch.Patch(AccessTools.Method(typeof(Phantoms), "OnHit"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(T17Offered)));
                    patch.Patch(AccessTools.Method(typeof(Player), nameof(Player.Message)), prefix: new HarmonyMethod(typeof(SelfTest), nameof(T17Msg)));
                }
                catch (Exception e)
                {
                    Line("  ! patches: " + e.Message);
                }

                // Each sub-test is followed by a reset of rows, inventory and god mode. Created
                // targets are cleared after the sub-tests that make them.
                yield return Safe("t1092 created targets at the hit point", T1092(p)); Rows(System.Array.Empty<Mod>()); Clear(p); RaClearCreated(); p.SetGodMode(true);
                yield return Safe("t1097 Smite under a roof", T1097(p)); Rows(System.Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
                yield return Safe("t1099 phantom strike only on attack hits", T1099(p)); Rows(System.Array.Empty<Mod>()); Clear(p); RaClearCreated(); p.SetGodMode(true);
                // Cleared before t1098, so later damage does not count toward the previous target.
                t17Target = null;
                yield return Safe("t1098 status templates at full adrenaline", T1098(p)); Rows(System.Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
                yield return Safe("t1089 monolith visages", T1089());
                yield return Safe("t1090 Alt+RMB at the runecarver table", T1090(p)); Rows(System.Array.Empty<Mod>()); Clear(p); p.SetGodMode(true);
                yield return Safe("t1091 vanilla creature drops", T1091(p));
                yield return Safe("t1095/t1088/t1093 texts", T17Texts());
            }
            finally
            {
                // Runs even when the coroutine stops early, so the hooks never outlive the run.
                patch.UnpatchSelf();
                // Per-kind counters are dropped so the next run starts from zero.
                Rows(System.Array.Empty<Mod>()); RaClearCreated(); t17Target = null; t17Rec.Clear();
            }
            Line("  errors: " + ErrStop());
            try
            {
                // Writes everything collected in nt. A write error is ignored and the log lines
                // already written remain.
                System.IO.File.WriteAllText(ntBase + "-tasks1017.txt", nt.ToString());
            }
            catch { }
        }
    }
}
