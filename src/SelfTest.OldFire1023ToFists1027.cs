/*
 * Three coroutine self-tests run against the live game and report through Line. FireGroundTest and
 * FistToolTest count failed expectations in a probe's bad field between ErrStart and ErrStop,
 * while FistKeystoneProbe only logs what it observes. The two numbered tests first set temporary
 * node mods with Rows and wait briefly for them to apply. They then act: they shoot a fireball,
 * open settings pages or read fist tool tiers, compare the results with expectations, and reset
 * Rows to an empty set. FireGroundTest keeps its cleanup in a finally block, so its windows,
 * ground patches and spawned boar are removed even when it ends early through yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Compat;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>fire1023: a fireball with Ground Creation + fire leaves burning ground that hurts the boar; the compatibility page lists Better Archery.</summary>
        internal static IEnumerator FireGroundTest(Player p)
        {
            // FireProbe carries the state used by its helpers Shoot, AtImpact, PatchesNear and
            // Check; Check adds failures to bad.
            var t = new FireProbe();
            t.p = p;
            ErrStart();
            t.bad = 0;
            t.id = t.p.GetPlayerID();
            // The only node in this test is a flat CreateGround mod of 1, limited to the Spell and
            // Fire subjects.
            var e = new Mod(Stat.CreateGround, 1f, false);
            e.Form = Form.Flat;
            e.Overs = new[] { Subject.Spell, Subject.Fire };
            Mod node = e;
            t.boar = null;
            // Set only when this test opens the tree window, so finally closes that window only
            // then and leaves one the player already had open.
            bool openedTree = false;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffFireball") : null;
            t.staff = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.Clone() : null;
            if (t.staff != null)
            {
                t.staff.m_dropPrefab = prefab;
            }
            // Each step is null-conditional, so a missing item, shared data or attack leaves shot
            // null, and the Check below reports it.
            t.shot = t.staff?.m_shared?.m_attack?.m_attackProjectile;
            t.landed = false;
            t.aimed = Vector3.zero;
            try
            {
                t.Check(t.staff != null && t.shot != null, "Staff of Embers and its fireball found: " + (t.staff != null) + "/" + (t.shot != null));
                // Nothing can be shot without the staff or its projectile; yield break still runs
                // the finally block.
                if (t.staff == null || t.shot == null)
                {
                    yield break;
                }
                // The node is limited to spell subjects, so the staff must be classed as a spell
                // weapon for the node to apply to its fireball.
                WeaponProfile profile = WeaponAffixes.For(t.staff, true, false, null);
                t.Check(profile.Combat == CombatCategory.Spell, string.Format("Staff of Embers counts as a spell weapon: {0}/{1}", profile.Kind, profile.Combat));
                // Removes leftover patches before applying the node alone, so only patches from
                // this run are found later.
                ClearGround();
                Rows(new[] { node });
                yield return W(0.8f);

                // Spawns the boar 7 m in front of the player to serve as the second shot's target
                // and as the victim on the burning ground.
                t.boar = Spawn("Boar", new[] { t.p.transform.position + Fwd(t.p) * 7f }).FirstOrDefault();
                if (t.boar != null)
                {
                    Still(new List<Character> { t.boar });
                    // A very high maximum health keeps the boar alive through the fire and the
                    // hits, so damage shows as a drop in health.
                    t.boar.SetMaxHealth(100000f);
                    t.boar.SetHealth(100000f);
                }
                if (t.boar != null)
                {
                    // WaitReady waits up to 6 s and sets targetReady and targetWhy, which the next
                    // Check reads.
                    yield return WaitReady(t.boar, 6f);
                }
                t.Check(t.boar != null && targetReady, "boar spawned and settled as the target: " + (t.boar != null ? targetWhy : "no boar"));
                if (t.boar == null)
                {
                    yield break;
                }

                // The first shot aims at the terrain; Shoot fills landed and aimed, and AtImpact
                // then picks the patch at that impact.
                yield return t.Shoot(true);
                GroundPatch patch = GroundEffects.All.FirstOrDefault(t.AtImpact);
                t.Check(t.landed && patch != null && patch.LayerCount > 0 && patch.Layers[0].Type == GroundType.Fire,
                    string.Format("fireball on the ground with Ground Creation + fire: {0} burning patch(es) at the impact ({1})", t.PatchesNear(t.aimed, 3f), GroundEffects.LastImpact));
                if (patch != null)
                {
                    // The spot is raised 0.05 m above the patch centre.
                    Vector3 spot = patch.transform.position + Vector3.up * 0.05f;
                    Put(t.boar, spot, t.p);
                    yield return W(0.4f);
                    // Clearing LastPaid means any payment read after the loop came from the ground
                    // during this wait.
                    GroundEffects.LastPaid = null;
                    float hpBefore = t.boar.GetHealth();
                    float start = Time.realtimeSinceStartup;
                    // For up to 2.6 s of real time, and while the patch stays valid, the boar is
                    // put back whenever it drifts more than 0.2 m horizontally; the squared
                    // lengths are compared, 0.2 × 0.2 = 0.04.
                    while (Time.realtimeSinceStartup - start < 2.6f && patch != null && patch.Valid)
                    {
                        Vector3 off = t.boar.transform.position - spot;
                        off.y = 0f;
                        if (off.sqrMagnitude > 0.2f * 0.2f)
                        {
                            Put(t.boar, spot, t.p);
                        }
                        yield return null;
                    }
                    // Only the horizontal distance counts, so the small height offset of the spot
                    // cannot push the boar outside the radius.
                    float dist = new Vector2(t.boar.transform.position.x - spot.x, t.boar.transform.position.z - spot.z).magnitude;
                    float hpAfter = t.boar.GetHealth();
                    HitData paid = GroundEffects.LastPaid;
                    t.Check(dist < patch.Radius, string.Format("the boar stands in it: {0:0.##} m from the centre, radius {1:0.##} m, on the ground {2}", dist, patch.Radius, t.boar.IsOnGround()));
                    // Passes only if health fell and the last payment was not a direct hit, which
                    // shows the damage came from the burning ground and not from a fireball.
                    t.Check(hpAfter < hpBefore && paid != null && !HitKinds.IsDirect(paid),
                        string.Format("the boar on the burning ground loses health: {0:0} -> {1:0}, ground payment {2}", hpBefore, hpAfter, paid == null ? AgNone : "direct hit " + HitKinds.IsDirect(paid)));
                }

                // The second shot hits the boar with the node still active; a body hit must leave
                // no patch within 4 m of the boar.
                yield return t.Shoot(false);
                t.Check(t.landed, "fireball hit the boar itself (no terrain impact)");
                t.Check(t.PatchesNear(t.boar.transform.position, 4f) == 0, string.Format("hit on the boar with the node: {0} patch(es) at the boar (expected none)", t.PatchesNear(t.boar.transform.position, 4f)));
                // Removes the node before the third shot, which aims at the ground again and must
                // leave no patch, with LastImpact mentioning no CreateGround.
                Rows(Array.Empty<Mod>());
                yield return W(0.8f);

                yield return t.Shoot(true);
                t.Check(t.landed && t.PatchesNear(t.aimed, 3f) == 0 && GroundEffects.LastImpact.Contains("no CreateGround"),
                    string.Format("fireball on the ground without the node: impact seen {0}, {1} patch(es) (expected none) - {2}", t.landed, t.PatchesNear(t.aimed, 3f), GroundEffects.LastImpact));

                CompatModes.Mod archery = CompatModes.All.FirstOrDefault(IsBetterArchery);
                bool archeryInstalled = archery != null && CompatModes.Installed(archery);
                t.Check(archery != null && archery.Full != null, "Better Archery registered with its world setting: " + (archery?.Full != null));
                bool applied = true;
                // ApplyAll sits in its own try/catch, so an exception is logged and counted by the
                // Check instead of ending the coroutine.
                try
                {
                    CompatModes.ApplyAll();
                }
                catch (Exception ex)
                {
                    applied = false;
                    Line("  ApplyAll: " + ex.Message);
                }
                t.Check(applied, "applying compatibility modes throws nothing");
                // The tree window is opened first because the settings window is toggled under its
                // Root.
                TreeWindow.Ensure();
                if (!TreeWindow.IsOpen)
                {
                    TreeWindow.Instance.Toggle();
                    openedTree = true;
                }
                yield return new WaitForSecondsRealtime(0.6f);

                if (SettingsWindow.Instance == null || !SettingsWindow.IsOpen)
                {
                    SettingsWindow.Toggle(TreeWindow.Instance.Root);
                }
                yield return new WaitForSecondsRealtime(0.6f);

                SettingsWindow settings = SettingsWindow.Instance;
                bool opened = settings != null && settings.OpenPage("compat");
                t.Check(opened, "settings page «Compatibility» opens");
                // Expects exactly one mod row when Better Archery is installed and none otherwise.
                t.Check(SettingsWindow.CompatRows == (archeryInstalled ? 1 : 0),
                    string.Format("Better Archery installed {0}: {1} mod row(s) on the page (expected {2})", archeryInstalled, SettingsWindow.CompatRows, archeryInstalled ? 1 : 0));
                yield return new WaitForSecondsRealtime(0.4f);
            }
            finally
            {
                SettingsWindow.Hide();
                if (openedTree && TreeWindow.IsOpen)
                {
                    TreeWindow.Instance.Toggle();
                }
                Rows(Array.Empty<Mod>());
                ClearGround();
                // The boar is destroyed through ZNetScene only while its net view is still valid.
                if (t.boar != null && t.boar.m_nview != null && t.boar.m_nview.IsValid())
                {
                    ZNetScene.instance.Destroy(t.boar.gameObject);
                }
            }
            // Prints OK or the failure count, followed by the errors collected since ErrStart.
            Line("  fire1023: " + (t.bad == 0 ? "OK" : "FAIL, " + t.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>own13705: with the keystone's mods as dev affixes, the player punches a tree and two rocks.</summary>
        internal static IEnumerator FistKeystoneProbe(Player p)
        {
            Node node;
            // If the keystone is absent, the probe logs that and stops before changing any state.
            if (Tree.Nodes.TryGetValue("own13705", out node))
            {
                Line("  keystone own13705 '" + node.Name + "' " + node.Size + ": " + string.Join(AgComma, node.Mods.Select(m => m.Key + "=" + m.Value).ToArray()));
            }
            else
            {
                Line("  keystone own13705 not in the tree");
                yield break;
            }
            Progress progress = Progress.Current;
            // Unequips everything so that the attacks below are unarmed punches.
            p.UnequipAllItems();
            yield return new WaitForSeconds(0.5f);

            // Each keystone mod becomes a dev affix, and DevAffixesChanged is called so the stats
            // pick them up; both steps are undone at the end.
            foreach (Mod mod in node.Mods)
            {
                Progress.DevAffixes.Add(mod);
            }
            Progress.DevAffixesChanged();
            yield return new WaitForSeconds(0.3f);

            // The logged tier is 2 plus the rounded UnarmedToolTier stat plus BossesSlain; for
            // example, a stat of 1.4 with 3 bosses gives 2 + 1 + 3 = 6.
            Line("  with the keystone: gather " + progress.Stats.Has(Stat.UnarmedGather)
                + ", tool tier stat " + progress.Stats.Get(Stat.UnarmedToolTier)
                + ", bosses slain " + Dungeons.BossesSlain
                + " -> fist tool tier " + (2 + Mathf.RoundToInt(progress.Stats.Get(Stat.UnarmedToolTier)) + Dungeons.BossesSlain));
            // One tree and two rocks; any prefab that cannot be found is logged and skipped.
            foreach (string name in new[] { "Beech1", "MineRock_Tin", "MineRock_Obsidian" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Line("  " + name + ": no prefab");
                    continue;
                }
                Vector3 at = p.transform.position + p.transform.forward * 1.1f;
                // TargetRef wraps the spawned object so that HealthOf can read its health before
                // and after the punches.
                var target = default(TargetRef);
                target.go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                yield return new WaitForSeconds(1f);

                float before = HealthOf(ref target);
                int punches = 0;
                // Up to 8 swings, ending early once the target is destroyed; the loop relies on
                // Unity's null check for destroyed objects.
                for (int i = 0; i < 8 && target.go != null; i++)
                {
                    // Turns the player toward the target, with the vertical part projected out so
                    // the player never tilts.
                    p.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(target.go.transform.position - p.transform.position, Vector3.up));
                    // Only attacks that StartAttack accepts are counted as punches.
                    if (p.StartAttack(null, false))
                    {
                        punches++;
                    }
                    yield return new WaitForSeconds(ArenaFlat);
                }
                float after = HealthOf(ref target);
                // Prints "destroyed" instead of a health value when the target no longer exists.
                Line("  " + name + ": " + punches + " punches, health " + before.ToString("0") + " -> " + (target.go == null ? "destroyed" : after.ToString("0")) + " (expected lower or destroyed)");
                if (target.go != null)
                {
                    ZNetScene.instance.Destroy(target.go);
                }
            }
            // Removes the keystone affixes again so that they do not remain in later tests.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
        }

        /// <summary>fists1027: the fist tool caps equal the best ordinary axe and pickaxe tiers, also against the loaded targets.</summary>
        internal static IEnumerator FistToolTest(Player p)
        {
            ErrStart();
            // FistCheck holds the best tiers, the stats, the seen count and the failure count, and
            // it is passed by ref to Expect and ExpectTarget.
            var c = default(FistCheck);
            c.bad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);

            // Starting at -1 lets tier 0 qualify, and a missing tool type stays at -1, which fails
            // the >= 0 part of the checks.
            c.axe = -1;
            c.pick = -1;
            string axeName = "-";
            string pickName = "-";
            // Ammo and consumables are skipped; an axe counts only with chop damage above zero and
            // a pickaxe only with pickaxe damage. The strict comparison keeps the first item found
            // among those of equal tier.
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared != null && shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                {
                    if (shared.m_skillType == Skills.SkillType.Axes && shared.m_damages.m_chop > 0f && shared.m_toolTier > c.axe)
                    {
                        c.axe = shared.m_toolTier;
                        axeName = item.name;
                    }
                    if (shared.m_skillType == Skills.SkillType.Pickaxes && shared.m_damages.m_pickaxe > 0f && shared.m_toolTier > c.pick)
                    {
                        c.pick = shared.m_toolTier;
                        pickName = item.name;
                    }
                }
            }
            Expect(FistTool.AxeCap == c.axe && c.axe >= 0, string.Format("axe cap {0} = best ordinary axe {1} tier {2}", FistTool.AxeCap, axeName, c.axe), ref c);
            Expect(FistTool.PickCap == c.pick && c.pick >= 0, string.Format("pickaxe cap {0} = best ordinary pickaxe {1} tier {2}", FistTool.PickCap, pickName, c.pick), ref c);
            // Adds UnarmedGather together with an UnarmedToolTier stat equal to SweepRadius, which
            // the next check expects to push the grown tier past both caps.
            Rows(new[] { new Mod(Stat.UnarmedGather, 1f, false), new Mod(Stat.UnarmedToolTier, SweepRadius, false) });
            yield return W(0.4f);

            c.s = Progress.Current.Stats;
            Expect(FistTool.Grown(c.s) > Mathf.Max(c.axe, c.pick), string.Format("grown tier {0} is past both caps (the test pushes it)", FistTool.Grown(c.s)), ref c);
            // With no target, the tier must equal the larger cap; for example, an axe cap of 3 and
            // a pickaxe cap of 4 expect 4, however high Grown is.
            Expect(FistTool.TierFor(c.s, null) == Mathf.Max(c.axe, c.pick), string.Format("no target: tier {0} (expected {1})", FistTool.TierFor(c.s, null), Mathf.Max(c.axe, c.pick)), ref c);
            // ExpectTarget increments seen for every loaded tree, rock and building it checks.
            c.seen = 0;
            foreach (TreeBase tree in UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                ExpectTarget(tree, "tree", ref c);
            }
            foreach (MineRock5 rock in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
            {
                ExpectTarget(rock, "rock", ref c);
            }
            foreach (WearNTear building in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                ExpectTarget(building, "building", ref c);
            }
            Line(string.Format("  {0} loaded targets checked", c.seen));
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);

            // Once the node is removed, the tier must not be above the larger cap.
            Expect(FistTool.TierFor(Progress.Current.Stats, null) <= Mathf.Max(c.axe, c.pick), string.Format("without the node: tier {0}", FistTool.TierFor(Progress.Current.Stats, null)), ref c);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  fists1027: " + (c.bad == 0 ? "OK" : c.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
