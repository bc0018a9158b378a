/*
 * Runs in-game self-test steps as Unity coroutines that drive the player, spawn objects and log
 * pass or fail lines. T1291Step checks the PoV Link button layout in the tree and craft panels,
 * reading the linked plugin through reflection. T2011, T2179 and T2180 check essence and bomb
 * weapon kinds, that an evaded hit stops the shield recharge, the point-default migration and
 * chest payment through the chest's owner. Tasks1017 installs Harmony hooks whose T17 callbacks
 * write hits, damage calls and messages into shared static fields, runs a chain of sub-tests with
 * resets between them, then unpatches, clears that state and writes the collected text to a file.
 * Each step is bracketed by ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ---- t1291: the PoV Link button, in both panels ---------

        /// <summary>Opens the tree window and the craft panel, finds the companion corner and, where
        /// PoV Link is loaded, checks that its button is visible, above Report a problem, drawn over it
        /// and on screen. Reports t1291.</summary>
        private static IEnumerator T1291Step(Player p)
        {
            ErrStart();
            // The count starts from the bridge check's problems, so the final tally at the end
            // covers the bridge and both panels together.
            int bad = T1291Bridge();
            // The plugin is looked up by its GUID; link is only valid when this returns true. The
            // corner check below runs either way, but the button checks need the plugin.
            bool linkLoaded = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("prirazo.povlink", out var link);
            Line("  t1291 PoV Link: " + (linkLoaded
                ? $"{link.Metadata.Version} loaded, bridge says companion '{Link.Companion}' {Link.Version}, signed in {Link.SignedIn}"
                : "Link not installed - skipped"));
            // Ensure must run first so that Instance is not read before the window exists.
            TreeWindow.Ensure(); TreeWindow w = TreeWindow.Instance;
            // The finally closes the window both when the loop completes and when the coroutine's
            // enumerator is disposed early.
            try
            {
                // Two passes: false checks the tree panel, true the craft panel.
                foreach (var craft in new[] { false, true })
                {
                    // On the tree pass the window is toggled only if it is closed; on the craft
                    // pass ToggleTree(true) is always called.
                    if (!TreeWindow.IsOpen || craft) w.ToggleTree(craft);
                    // Waits while the window is building, at most 60 times 0.5 s (30 s), then one
                    // more second for layout.
                    for (int i = 0; i < 60 && w.Building; i++) yield return W(0.5f);
                    yield return W(1);
                    string pn = craft ? "craft" : "tree";
                    bool found = Link.CompanionCorner(out var root, out var feedback);
                    // The corner passes only if it was found, both outputs are set and Report a
                    // problem is active in the hierarchy.
                    bool okCorner = found && root != null && feedback != null && feedback.gameObject.activeInHierarchy;
                    if (!okCorner) bad++;
                    Line($"  t1291 [{pn}] CompanionCorner: {found}, root {(root != null ? root.name : "null")}, Report a problem {(feedback == null ? "null" : feedback.gameObject.activeInHierarchy ? "visible" : "hidden")}" + (okCorner ? "" : "  ! FAIL"));
                    if (linkLoaded && root != null)
                    {
                        // Find with a plain name searches only the direct children of root; the
                        // cast yields null if the child is not a RectTransform.
                        var btn = root.transform.Find("PoVLink") as RectTransform;
                        bool visible = btn != null && btn.gameObject.activeInHierarchy;
                        // Above means a larger anchored y, which compares correctly only when both
                        // share the same parent anchoring.
                        bool above = btn != null && feedback != null && btn.anchoredPosition.y > feedback.anchoredPosition.y;
                        // In Unity UI a later sibling is drawn after, and so over, an earlier one.
                        bool sibling = btn != null && feedback != null && btn.GetSiblingIndex() > feedback.GetSiblingIndex();
                        var c = new Vector3[4]; bool screen = false;
                        if (btn != null)
                        {
                            // GetWorldCorners fills bottom-left, top-left, top-right,
                            // bottom-right, so c[0] and c[2] span the rectangle.
                            btn.GetWorldCorners(c);
                            // A screen-space overlay canvas has no camera; with a null camera
                            // WorldToScreenPoint takes the world x and y as they are.
                            var cam = btn.GetComponentInParent<Canvas>()?.worldCamera;
                            var a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
                            var d = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
                            // Both corners must lie inside the screen and the button must be more
                            // than 20 by 10 pixels; corners (100,50) and (130,58) fail because the
                            // height is only 8.
                            screen = a.x >= 0 && a.y >= 0 && d.x <= Screen.width && d.y <= Screen.height && d.x - a.x > 20 && d.y - a.y > 10;
                        }
                        var lbl = btn?.GetComponentInChildren<TextMeshProUGUI>()?.text ?? "";
                        string fallback = "";
                        // Reads the plugin's own assembly by reflection; if the plugin has no
                        // Instance, fb is null and no fallback text is reported.
                        var fb = link.Instance?.GetType().Assembly.GetType("PoVLink.Fallback");
                        if (fb != null)
                        {
                            // Both are static properties, read with a null target; Message is read
                            // only when Active is a true bool.
                            if (fb.GetProperty("Active")?.GetValue(null) is bool fa && fa)
                                fallback = (string)fb.GetProperty("Message")?.GetValue(null);
                        }
                        bool btnOk = visible && above && sibling && screen;
                        if (!btnOk) bad++;
                        Line("  t1291 [" + pn + "] Link button: " + (btn == null ? "MISSING" : $"'{lbl}' visible {visible}, above Report a problem {above}, drawn over it {sibling}, on screen {screen}") + (fallback.Length > 0 ? ", fallback shown: " + fallback : "") + (btnOk ? "" : "  ! FAIL"));
                        // A screenshot is taken per panel, but only when the button was checked.
                        yield return Shot("t1291-" + pn, 0.25f);
                    }
                }
            }
            finally { if (TreeWindow.IsOpen) w.Toggle(); }
            Line("  t1291 PoV Link button: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // ---- t2011: essences are no weapons, bombs stay bombs ---------

        private static IEnumerator T2011Step(Player p)
        {
            ErrStart();
            // acBad is shared with Ac and must be zeroed so earlier steps do not leak failures
            // into this report.
            acBad = 0;
            Clear(p);
            foreach (string essence in new[] { "PT_EssenceRime", "PT_EssenceTar" })
            {
                // A missing item counts as one failure and skips that name.
                ItemDrop.ItemData item = Give(p, essence);
                if (item == null) { Ac(false, "no " + essence); continue; }
                WeaponProfile prof = WeaponAffixes.For(item, true, false, null);
                // An essence passes only if it gets no weapon kind and is also listed as not a
                // weapon.
                Ac(prof.Kind == WeaponKind.None && WeaponAffixes.IsNotWeapon(essence),
                    $"{essence}: weapon kind {prof.Kind} (None expected), marked not a weapon {WeaponAffixes.IsNotWeapon(essence)}");
            }
            foreach (string bomb in new[] { "PT_BombRime", "PT_BombTar" })
            {
                ItemDrop.ItemData item = Give(p, bomb);
                if (item == null) { Ac(false, "no " + bomb); continue; }
                // For is evaluated a second time only to build the message.
                Ac(WeaponAffixes.For(item, true, false, null).Kind == WeaponKind.Bombs,
                    $"{bomb} stays a bomb: {WeaponAffixes.For(item, true, false, null).Kind}");
            }
            yield return W(0.2f);
            Clear(p);
            Line("  t2011: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // ---- t2179: an evaded hit stops the shield recharge, which restarts after its delay ---------

        private static IEnumerator T2179Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Gives 200 flat shield and an evasion rating of 1e6, so the hits in the loop below
            // are expected to be evaded.
            Rows(new[]
            {
                new Mod(Stat.ShieldFlat, 200f, false) { Form = Form.Flat },
                new Mod(Stat.EvasionRatingPct, 1e6f, false) { Form = Form.Flat }
            });
            yield return W(0.4f);
            // Spawns the foe 3 m in front of the player, facing back toward it.
            Character foe = RcSpawn("Greydwarf", p.transform.position + p.transform.forward * 3f, -p.transform.forward);
            // Without a foe the step still clears the rows and prints its report before ending.
            if (foe == null)
            {
                Ex(false, "no greydwarf");
                Rows(Array.Empty<Mod>());
                Line("  t2179: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
                yield break;
            }
            Calm(new List<Character> { foe });
            C1027NoAi(foe);
            yield return W(0.3f);
            // Resets the shield, spends half of it and starts the recharge, so it is below max and
            // recharging before any hit.
            EnergyShield.Reset();
            Ex(EnergyShield.Max > 0f, $"shield max {EnergyShield.Max:0.#}");
            EnergyShield.Spend(EnergyShield.Max * 0.5f);
            EnergyShield.StartRecharge();
            Ex(EnergyShield.Regenerating, "shield hit in advance, its delay over: recharging");
            // God mode is off only for the hit loop and is switched back on after it.
            p.SetGodMode(false);
            bool seen = false;
            // Up to 40 tries; the loop ends at the first evaded hit.
            for (int i = 0; i < 40 && !seen; i++)
            {
                p.AddStamina(999f);
                // Each try first spends 1 and restarts the recharge, so the shield is recharging
                // again before the next hit.
                EnergyShield.Spend(1f);
                EnergyShield.StartRecharge();
                yield return W(0.05f);
                // Shield value, evasion count and recharge flag are captured just before the hit,
                // for comparison afterwards.
                float before = EnergyShield.Current;
                int evadedBefore = Evasion.Total;
                bool wasRegen = EnergyShield.Regenerating;
                p.Damage(C1027Plain(p, foe, 1f, 0f));
                yield return null;
                // An evaded hit is detected by Evasion.Total having risen during the one frame
                // after Damage.
                if (Evasion.Total > evadedBefore)
                {
                    seen = true;
                    Ex(wasRegen, "before the evaded hit it was recharging");
                    Ex(!EnergyShield.Regenerating, "the evaded hit stopped the recharge");
                    Ex(EnergyShield.Current >= before - 0.01f, $"the evaded hit took nothing from the shield ({before:0.#} -> {EnergyShield.Current:0.#})");
                    // Waits the shield delay plus a 0.25 s margin before checking that the
                    // recharge has restarted.
                    yield return W(EnergyShield.Delay + 0.25f);
                    Ex(EnergyShield.Regenerating, $"recharge restarts after the delay of {EnergyShield.Delay:0.##} s");
                }
                // After every sixth try (i = 5, 11, 17 and so on) waits for the
                // evasion.decay-reset tunable plus 0.2 s.
                if (i % 6 == 5) yield return W(Tunables.Of("evasion.decay-reset") + 0.2f);
            }
            Ex(seen, "a hit was evaded");
            p.SetGodMode(true);
            Rows(Array.Empty<Mod>());
            Clear(p);
            ZNetScene.instance.Destroy(foe.gameObject);
            Line("  t2179: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // ---- t2180: point defaults move once, chests pay through their owner ---------

        private static IEnumerator T2180Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            // The three config values are saved here and restored after the migration checks.
            int oldBoss = Plugin.PointsPerBoss.Value;
            int oldMonolith = Plugin.PointsPerMonolith.Value;
            int oldVersion = Plugin.ConfigVersion.Value;
            Plugin.PointsPerBoss.Value = 5;
            Plugin.PointsPerMonolith.Value = 5;
            // At version 36 the migration must not touch the values: a host who sets 5 keeps 5.
            Plugin.ConfigVersion.Value = 36;
            Plugin.MoveOldPointDefaults();
            Ex(Plugin.PointsPerBoss.Value == 5 && Plugin.PointsPerMonolith.Value == 5,
                $"a host's chosen 5 survives the next launch: boss {Plugin.PointsPerBoss.Value}, monolith {Plugin.PointsPerMonolith.Value} (expected 5, 5)");
            // Dropping the version to 35 must make the migration replace the values with 4 and 3
            // and raise the version to 36, in a single call.
            Plugin.ConfigVersion.Value = 35;
            Plugin.MoveOldPointDefaults();
            Ex(Plugin.PointsPerBoss.Value == 4 && Plugin.PointsPerMonolith.Value == 3 && Plugin.ConfigVersion.Value == 36,
                $"a file from before the move goes once: boss {Plugin.PointsPerBoss.Value}, monolith {Plugin.PointsPerMonolith.Value}, version {Plugin.ConfigVersion.Value} (expected 4, 3, 36)");
            Plugin.PointsPerBoss.Value = oldBoss;
            Plugin.PointsPerMonolith.Value = oldMonolith;
            Plugin.ConfigVersion.Value = oldVersion;
            // CountRule is checked as a truth table: (f,f,f,t), (t,f,f,f) and (f,t,f,f) count,
            // while (f,f,f,f) and (f,t,t,f) do not.
            Ex(Conveniences.CountRule(false, false, false, true), "a box owned by a nearby player counts (paid through the owner)");
            Ex(!Conveniences.CountRule(false, false, false, false), "a box nobody can pay from does not count (t2164)");
            Ex(Conveniences.CountRule(true, false, false, false) && Conveniences.CountRule(false, true, false, false), "a box we own or may claim counts");
            Ex(!Conveniences.CountRule(false, true, true, false), "our own open box of someone else's does not count by the claim rule");
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            yield return W(0.6f);
            Container chest = go.GetComponent<Container>();
            long me = ZNet.GetUID();
            // The chest starts with 10 wood, so a payment of 3 must leave 7.
            chest.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "", false, false);
            yield return W(0.2f);
            ZDO zdo = chest.m_nview.GetZDO();
            // An owner of our UID plus 777 stands for a player who is not present, so OwnerHere
            // must be false.
            zdo.SetOwner(me + 777L);
            Ex(!Conveniences.OwnerHere(chest), "owner far away (no such player here): not paid through him");
            zdo.SetOwner(me);
            // With us as the owner, the owner's side of the payment is invoked directly for 3
            // wood.
            Conveniences.TestOwnerPayRpc(chest, "$item_wood", 3, -1);
            yield return W(0.3f);
            int inHand = chest.GetInventory().CountItems("$item_wood", -1, true);
            // The items stored in the ZDO are loaded into a separate 5 by 5 inventory, so the
            // saved record is checked, not only the live inventory.
            Inventory record = new Inventory("t2180", null, 5, 5);
            record.Load(new ZPackage(zdo.GetByteArray(ZDOVars.s_items, null)));
            Ex(inHand == 7 && record.CountItems("$item_wood", -1, true) == 7,
                $"the owner's end of the payment took 3 of 10 and wrote the box: {inHand} in hand, {record.CountItems("$item_wood", -1, true)} in the record (expected 7, 7)");
            ZNetScene.instance.Destroy(go);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  t2180: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
            Line("  t2180 not covered here: a chest owned by another connected player (needs two clients)");
        }

        // ---- tasks 1017: hooks and helpers ---------

        private static void T17HitPoint(Attack __instance, GameObject go, Collider collider, Vector3 point, float distance)
        {
            // Harmony prefix on Attack.AddHitPoint. It keeps only the local player's hit point
            // nearest to the attacker; a distance not below t17Nearest is ignored.
            if (__instance == null || __instance.m_character != Player.m_localPlayer || go == null || distance >= t17Nearest) return;
            // Characters and created targets are skipped, so only world geometry counts as a hit
            // point.
            if (go.GetComponent<Character>() != null || go.GetComponentInParent<CreatedTarget>() != null) return;
            t17Nearest = distance;
            t17Met = true;
            t17Point = point;
        }

        private static int[] T17R(string k)
        {
            // Creates the counters for a kind on first use. Index 0 counts damage calls, 1 attack
            // hits among them, 2 hits offered to phantoms, 3 attack hits offered and 4 melee
            // attack hits offered.
            if (!t17Rec.TryGetValue(k, out int[] r)) t17Rec[k] = r = new int[] { 0, 0, 0, 0, 0 };
            return r;
        }

        /// <summary>
        /// Postfix on Character.Damage. It counts only hits on t17Target, filing phantom strikes
        /// under their own key and every other hit under the current t17Kind.
        /// </summary>
        private static void T17Dmg(Character __instance, HitData hit)
        {
            if (t17Target == null || __instance != t17Target || hit == null) return;
            int[] rec = T17R(Phantoms.Is(hit) ? "phantom strike" : t17Kind);
            rec[0]++;
            if (HitKinds.IsAttackHit(hit)) rec[1]++;
        }

        /// <summary>
        /// Prefix on ApplyDamage, counted only while Combat.BleedTick is set, always under t17Kind,
        /// and in the same two slots as Damage calls.
        /// </summary>
        private static void T17Apply(Character __instance, HitData hit)
        {
            if (!Combat.BleedTick || t17Target == null || __instance != t17Target || hit == null) return;
            int[] rec = T17R(t17Kind);
            rec[0]++;
            if (HitKinds.IsAttackHit(hit)) rec[1]++;
        }

        /// <summary>
        /// Prefix on Phantoms.OnHit; it fills slots 2 to 4 of the counters, so offered hits can be
        /// compared with dealt ones.
        /// </summary>
        private static void T17Offered(Character target, HitData hit)
        {
            if (t17Target == null || target != t17Target || hit == null) return;
            int[] rec = T17R(Phantoms.Is(hit) ? "phantom strike" : t17Kind);
            rec[2]++;
            if (HitKinds.IsAttackHit(hit)) rec[3]++;
            if (HitKinds.IsMeleeAttackHit(hit)) rec[4]++;
        }

        private static void T17Msg(Player __instance, string msg)
        {
            // Only the last message to the local player is kept; each one overwrites the one
            // before.
            if (__instance == Player.m_localPlayer) t17Msg = msg;
        }

        /// <summary>
        /// Stands in for Input.GetKey in methods rewritten by T17AltT, so every key check there
        /// reads as held.
        /// </summary>
        private static bool T17Alt(KeyCode k)
        {
            return true;
        }

        private static IEnumerable<CodeInstruction> T17AltT(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getKey = AccessTools.Method(typeof(Input), "GetKey", new[] { typeof(KeyCode) });
            MethodInfo alt = AccessTools.Method(typeof(SelfTest), "T17Alt");
            foreach (CodeInstruction ins in instructions)
            {
                // T17Alt has the same static signature as Input.GetKey(KeyCode), so swapping the
                // call operand leaves the stack unchanged.
                if (ins.Calls(getKey)) ins.operand = alt;
                yield return ins;
            }
        }

        /// <summary>
        /// Distance in the horizontal plane only: (0,5,0) to (3,0,4) gives 5.
        /// </summary>
        private static float T17Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static string T17V(Vector3 v)
        {
            // x and z get one decimal and y two, separated by AgComma.
            return "(" + v.x.ToString("0.0") + AgComma + v.y.ToString("0.00") + AgComma + v.z.ToString("0.0") + ")";
        }

        private static CreatedTarget T17Newest(CreatedKind k)
        {
            // Returns the last matching target in CreatedTargets.All order, or null if none
            // matches.
            return CreatedTargets.All.LastOrDefault(c => c != null && c.Kind == k);
        }

        private static IEnumerator T17Ground(Player p)
        {
            // Puts the player 0.1 m above the ground point, then waits up to 4 s (40 steps of 0.1
            // s) to be grounded, plus 0.2 s.
            Move(p, RcGroundPoint(p.transform.position) + Vector3.up * 0.1f);
            for (float t = 0f; !p.IsOnGround() && t < 4f; t += 0.1f) yield return W(0.1f);
            yield return W(0.2f);
        }

        private static void T17Hurt(Player p, Character c, HitData.DamageTypes dmg, Vector3 point)
        {
            if (c == null) return;
            // A PlayerHit from the player toward the creature; if both stand at the same spot, the
            // direction is the zero vector.
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = (c.transform.position - p.transform.position).normalized,
                m_hitType = HitData.HitType.PlayerHit,
                m_damage = dmg
            };
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        private static Dictionary<string, int> T17Bag(Player p)
        {
            var bag = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                // Stacks are grouped by drop prefab name, falling back to the shared item name
                // when there is no prefab.
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                // Stacks of the same name are added together.
                bag[name] = (bag.TryGetValue(name, out int had) ? had : 0) + item.m_stack;
            }
            return bag;
        }

        private static string T17Diff(Dictionary<string, int> a, Dictionary<string, int> b)
        {
            var changes = new List<string>();
            // Keys present on only one side count as 0 on the other, so items gained or lost
            // completely still appear.
            foreach (string key in a.Keys.Union(b.Keys))
            {
                int before = a.TryGetValue(key, out int x) ? x : 0;
                int after = b.TryGetValue(key, out int y) ? y : 0;
                // The delta is signed by the format: Wood 10 to 7 gives "Wood -3", and 2 to 5
                // gives "+3".
                if (before != after) changes.Add(key + " " + (after - before).ToString("+0;-0"));
            }
            // When nothing changed the result is AgNone instead of an empty string.
            return changes.Count != 0 ? string.Join(AgComma, changes.ToArray()) : AgNone;
        }

        private static IEnumerator Tasks1017(Player p)
        {
            // The report buffer and file base are set once and kept across runs; the base is Out
            // if given, else pov-newtry in the config folder.
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            p.SetGodMode(true);
            ErrStart();
            // UnpatchSelf in the finally removes only the patches made under this Harmony id.
            var harmony = new Harmony("pov.selftest.tasks1017");
            try
            {
                // A patch failure is only logged; the sub-tests still run, and the counters filled
                // by the failed hook then stay empty.
                try
                {
                    harmony.Patch(AccessTools.Method(typeof(Attack), "AddHitPoint"),
                        prefix: new HarmonyMethod(typeof(SelfTest), "T17HitPoint"));
                    harmony.Patch(AccessTools.Method(typeof(Character), "Damage"),
                        postfix: new HarmonyMethod(typeof(SelfTest), "T17Dmg") { priority = 0 });
                    harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                        prefix: new HarmonyMethod(typeof(SelfTest), "T17Apply"));
                    harmony.Patch(AccessTools.Method(typeof(Phantoms), "OnHit"),
                        prefix: new HarmonyMethod(typeof(SelfTest), "T17Offered"));
                    harmony.Patch(AccessTools.Method(typeof(Player), "Message"),
                        prefix: new HarmonyMethod(typeof(SelfTest), "T17Msg"));
                }
                catch (Exception ex)
                {
                    Line("  ! patches: " + ex.Message);
                }
                // Each sub-test is wrapped by Safe; between them, rows, inventory, created targets
                // and god mode are reset because the sub-tests change them.
                yield return Safe("t1092 created targets at the hit point", T1092(p));
                Rows(Array.Empty<Mod>());
                Clear(p);
                RaClearCreated();
                p.SetGodMode(true);
                yield return Safe("t1097 Smite under a roof", T1097(p));
                Rows(Array.Empty<Mod>());
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1099 phantom strike only on attack hits", ByName("T1099", p));
                Rows(Array.Empty<Mod>());
                Clear(p);
                RaClearCreated();
                p.SetGodMode(true);
                // The target is cleared so that hits from t1099 are not counted during t1098.
                t17Target = null;
                yield return Safe("t1098 status templates at full adrenaline", ByName("T1098", p));
                Rows(Array.Empty<Mod>());
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1089 monolith visages", T1089());
                yield return Safe("t1090 Alt+RMB at the runecarver table", T1090(p));
                Rows(Array.Empty<Mod>());
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1091 vanilla creature drops", ByName("T1091", p));
                yield return Safe("t1095/t1088/t1093 texts", ByName("T17Texts"));
            }
            finally
            {
                // Runs even if the coroutine stops early, removing the hooks and clearing the
                // shared hook state.
                harmony.UnpatchSelf();
                Rows(Array.Empty<Mod>());
                RaClearCreated();
                t17Target = null;
                t17Rec.Clear();
            }
            Line("  errors: " + ErrStop());
            try
            {
                // Writes the collected text to the base path plus -tasks1017.txt; any write error
                // is swallowed.
                File.WriteAllText(ntBase + "-tasks1017.txt", nt.ToString());
            }
            catch
            {
            }
        }
    }
}
