/*
 * Holds part of a static self-test class made of coroutine steps and the helpers they use. Each
 * step puts the local player into a setup, samples the result and either logs it through Line or
 * checks it through Ac, with the expected value often written in parentheses in the text. Steps
 * that change shared configuration through Rows, CompileRows, settings or progress save what they
 * change first and put it back before they end. The rest are world helpers: terrain searches over
 * the world generator, camera framing, and spawning, freezing and killing props and mobs, some of
 * which record what they create in lists or in tgHidden.
 */
namespace PassiveTree
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using UnityEngine;
    using static global::PassiveTree.Effects;
    using Object = UnityEngine.Object;
    using Random = UnityEngine.Random;

    public static partial class SelfTest
    {
        /// <summary>
        /// Logs each eligible fist item in the inventory's first row after unequipping it, leaving
        /// the hidden left-hand slot cleared.
        /// </summary>
        private static IEnumerator Tasks1027aStep(Player p)
        {
            // Only row 0 is scanned, one cell per column.
            for (int i = 0; i < PlayerInventory.Columns; i++)
            {
                // Skips empty cells, items other than PT_ItemFists, and fists stamped "pt.plain"
                // with "1".
                if (p.GetInventory().GetItemAt(i, 0) is not { } slot || slot.PrefabName() != "PT_ItemFists" || Crafting.Stamped(slot, "pt.plain") == "1")
                    continue;
                p.UnequipItem(slot, true);
                (typeof(Humanoid).GetField("m_hiddenLeftItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? typeof(Humanoid).GetField("m_hiddenLeftHandItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)).SetValue(p, null);
                Line($"  t1665 slot {i}: {p.GetInventory().GetWidth()}-wide bag - {Describe.Line(slot, Progress.Current)}");
            }
            yield break;
        }

        /// <summary>
        /// A throw-weapon probe that needs the player's health outside 30 to 70, so a run straight
        /// after the jewel probe is skipped, as the else branch reports.
        /// </summary>
        private static IEnumerator Tasks1027dStep(Player p)
        {
            if (p.GetHealth() < 30f || p.GetHealth() > 70f)
            {
                // Without a spot to work from there is nothing to measure, so the probe stops
                // here.
                if (!Point(out Vector3 near)) { Line("  throw probe: no spot"); yield break; }
                yield return TeleportRoute(p, near);
                // The target dog stands 1.5 m to the side and 11 m ahead and faces back toward the
                // player; the offset is measured from the spot, and every distance logged later is
                // measured from that spot too.
                Character dummy = RcSpawn("Skeleton_Dog", new(1.5f, 0f, 11f), Vector3.back);
                // With its AI turned off the dog stays where the spears push it, so the logged
                // distances come only from the hits.
                Ai(dummy, false);
                if (dummy != null)
                {
                    // 10000 health keeps the dummy alive through many landings, so it is the
                    // pushing, not death, that ends the test.
                    dummy.SetMaxHealth(10000f);
                    ((Humanoid)p).EquipItem(Give(p, "PT_ShieldMetalTower"), true);
                    // One control frame with the first two input flags set, held for 0.3 s and
                    // then released, gives the press that starts the throw pose.
                    p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
                    yield return new WaitForSeconds(0.3f);
                    p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    float jt = 0f;
                    // Waits up to 2.5 s on a nominal counter for a JavelinThrow component. Each
                    // WaitForSeconds(0.01) lasts at least one frame, so the real wait can be
                    // longer than the counter shows.
                    while (dummy != null && jt < 2.5f && !p.TryGetComponent(out JavelinThrow jpb))
                    { yield return new WaitForSeconds(0.01f); jt += 0.01f; }
                    // Fixes pierce at 30 and the hold time at 1.1, then sends the control flag
                    // that lets the throw go, so every flight hits the same way.
                    if (p.TryGetComponent(out JavelinThrow jp))
                    { jp.Weapon.m_damage.m_pierce = 30f; jp.Held = 1.1f; p.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false); }
                    yield return new WaitForSeconds(0.4f);
                    // The five HUD slots are compared with the expected pattern in parentheses.
                    Line($"  throw probe: pose held {Hud_Skills_.Shown(0)} left, thrown {Hud_Skills_.Shown(1)}, received {Hud_Skills_.Shown(2)}, returned {Hud_Skills_.Shown(3)}, weapon back {Hud_Skills_.Shown(4)} (true,false,false,false,true)");
                    Line($"  throw probe: after first flight distance {Vector3.Distance(near, dummy.transform.position):0.0} m, health {dummy.GetHealth():0.#}/{dummy.GetMaxHealth():0.#} (reaches the turret and consumes shield defense)");
                    yield return new WaitForSeconds(1.2f);
                    // A second throw is made only if the spear count is still under the lodge
                    // limit and the component is still there.
                    if (JavelinThrow.Spears(dummy) < JavelinThrow.LodgeLimit && p.TryGetComponent(out JavelinThrow jp2))
                    { jp2.Weapon.m_damage.m_pierce = 30f; jp2.Held = 1.1f; p.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false); yield return new WaitForSeconds(0.4f); }
                    int lim = JavelinThrow.LodgeLimit;
                    // Starts at 2 on the assumption that the two thrown spears have already
                    // landed, so LodgeLimit - 2 landings bring the count to the cap. With a limit
                    // of 5, indexes 2, 3 and 4 give three more landings.
                    for (int i = 2; i < lim; i++)
                    {
                        if (dummy == null) break;
                        JavelinThrow.Land(dummy, 30f);
                        yield return new WaitForSeconds(0.1f);
                    }
                    float spm = dummy != null ? Vector3.Distance(near, dummy.transform.position) : 0f;
                    Line($"  throw probe: after {lim} landings spears {JavelinThrow.Spears(dummy)} (max) and rooted {JavelinThrow.Rooted(dummy)} (true), distance {spm:0.0} m (rooted, does not slide past the turret), health {dummy?.GetHealth():0.#}");
                    // Refills health so that the hits at the cap test the cap, not a killing blow.
                    dummy?.SetHealth(10000f);
                    yield return new WaitForSeconds(0.2f);
                    Line($"  throw probe: re-struck at the cap - spears {JavelinThrow.Spears(dummy)} (still {lim}), distance {Vector3.Distance(near, dummy.transform.position):0.0} m");
                    // Further landings at the cap should leave the spear count at lim.
                    for (int i = 2; i < lim; i++) { JavelinThrow.Land(dummy, 30f); yield return new WaitForSeconds(0.1f); }
                    // Keeps landing spears in pairs until the dummy has moved more than 0.4 m past
                    // the spot along x, or is gone. Each pass can log the count, distance and
                    // health.
                    while (dummy != null && dummy.transform.position.x <= near.x + 0.4f)
                    {
                        JavelinThrow.Land(dummy, 30f);
                        yield return new WaitForSeconds(0.15f);
                        // Checks again between the two hits so that the second landing is skipped
                        // once the first has pushed the dummy past the line.
                        if (dummy != null && dummy.transform.position.x <= near.x + 0.4f) JavelinThrow.Land(dummy, 30f);
                        yield return new WaitForSeconds(0.15f);
                        if (dummy == null) break;
                        Line($"  throw probe: endurance spears {JavelinThrow.Spears(dummy)} (last {lim}), distance {Vector3.Distance(near, dummy.transform.position):0.0} m, health {dummy.GetHealth():0.#}");
                    }
                    Line($"  throw probe: turret toppled - x = {(dummy != null ? dummy.transform.position.x : (float?)null):0.0}, rooted {JavelinThrow.Rooted(dummy)} (cleared on the death and the recompute)");
                    // Despawns the dummy over the network scene if it is still there, then waits
                    // before going back.
                    if (dummy != null) ZNetScene.instance.Destroy(dummy.gameObject);
                    yield return new WaitForSeconds(2.4f);
                }
                // God mode is turned off whether or not the dummy spawned.
                p.SetGodMode(false);
                Line(Alive(p) ? "  throw probe: returned home" : "  ! throw probe: did not return");
            }
            else
                Line("  throw probe: skipped (run right after jewelprobe1018)");
            yield break;
        }

        /// <summary>
        /// Tests keyed teleport targets, then checks that the skill-tree view rebuilds to the
        /// tree's full shape after a reset and after a globe grant, and restores the saved stats at
        /// the end.
        /// </summary>
        private static IEnumerator Tasks1028Step(Player p)
        {
            TeleportTarget decoy = Object.FindAnyObjectByType<TeleportTarget>();
            // The second target must be different from the first and have a display name.
            TeleportTarget elsewhere = Object.FindObjectsByType<TeleportTarget>(FindObjectsSortMode.None).FirstOrDefault(t => t != decoy && t.DisplayName is not null);
            Line($"  t1666 keyed decoy: {decoy?.Id}, target reachable {decoy?.Reachable},");
            Line($"       other target reachable {elsewhere?.Id}: {elsewhere?.Reachable}, effect sum {_cache.Query(Stat.MaxHpFlat).Sum:0.#}");
            Line($"       informer hidden {TeleportTarget.HideFromInformer(decoy?.gameObject)}, colliders off: {decoy?.enabled == false && decoy.GetComponent<Collider>()?.enabled == false}");
            // The rest of the probe needs both targets.
            if (decoy is null || elsewhere is null) { Line("  ! no keyed decoy and no other keyed target in the grid"); yield break; }
            // Looks up the inventory GUI's tree-refresh method under either of two names. The
            // probe goes on only if one exists and the GUI is open.
            MethodInfo rv = typeof(InventoryGui).GetMethod("UpdateSkillList", BindingFlags.NonPublic | BindingFlags.Instance) ?? typeof(InventoryGui).GetMethod("UpdateTechTree", BindingFlags.NonPublic | BindingFlags.Instance);
            if (rv is null || !InventoryGui.IsVisible()) { Line("  t1667 no runtime view"); yield break; }
            // Keeps the current stat set so that Restore can put it back after the reset and the
            // grant.
            StatSet jsave = Progress.Current.Stats;
            // TryReset returns an error text or null. Any text ends the probe before anything has
            // been changed.
            string jreset = Skillcraft.TryReset();
            if (jreset is not null) { Line($"  t1669 could not reset for the probe: {jreset}"); yield break; }
            // Clearing Opened and writing progress, then waiting 0.3 s, gives the view time to
            // rebuild before its shape is sampled. The same three steps follow the grant and the
            // restore.
            Progress.Current.Opened = false;
            Progress.Write();
            yield return new WaitForSeconds(0.3f);
            // True when the current render has one node per tree node and one line per tree link,
            // and has clusters exactly when the tree does.
            bool Jshape(string from) => Render.Current is { } r && r.Node.Count == Tree.Nodes.Count && r.Line.Count == Tree.Links.Count && (r.Cluster.Count == 0) == (Tree.Clusters.Count == 0);
            Line($"  t1667 reset shape {Jshape("reset")} ({Render.Current?.Node.Count}/{Tree.Nodes.Count} nodes, {Render.Current?.Line.Count}/{Tree.Links.Count} links)");
            // Grants one globe. The returned error text is only logged and does not stop the
            // probe.
            string jglobe = Skillcraft.TryGrantGlobes(1);
            Progress.Current.Opened = false;
            Progress.Write();
            yield return new WaitForSeconds(0.3f);
            Line($"  t1668 grant shape {Jshape("grant")}; grant error {jglobe}; globes left {Consumables.Count(p.GetInventory(), Consumables.Globe)}");
            // Puts back the stats saved before the reset, so the final passive sum can be compared
            // with the first one logged.
            Skillcraft.Restore(jsave);
            Progress.Current.Opened = false;
            Progress.Write();
            yield return new WaitForSeconds(0.3f);
            Line($"  final: passive {_cache.Query(Stat.MaxHpFlat).Sum:0.#}");
            yield break;
        }

        /// <summary>
        /// Makes rain fall on the player with a drop value of 66 and logs the biome, wetness, water
        /// level and whether the player is eating the rain.
        /// </summary>
        private static IEnumerator Tasks533Step(Player p)
        {
            const float RainDrop = 66;
            Effects.RainWithMe(p, RainDrop);
            // The depth figure is the player's height minus the water level.
            Line($"  t2329 {p.GetCurrentBiome()}: wet {p.IsWet()}, water depth {p.m_waterLevel:0.##}, rains at {p.transform.position.y - p.m_waterLevel:0.##} under, eating {EatingRain(p)}");
            yield break;
        }

        /// <summary>
        /// Logs the owner order carried by two serialised packages, then compiles a single flat
        /// RainEat row and samples rain eating under it.
        /// </summary>
        private static IEnumerator Tasks534Step(Player p)
        {
            try
            {
                (ZPackage r, ZPackage s) = OwnerBetween(p, new ZNetView());
                // Reads only the first string from each package's reader.
                Line($"  t2332 {p.m_name} owner serialised reader order {r.Reader().ReadString()}, sender order {s.Reader().ReadString()}");
                // A flat +1 RainEat modifier, compiled alone so that nothing else changes the
                // result.
                Mod rain = new(Stat.RainEat, 1f, false) { Form = Form.Flat };
                yield return CompileRows(new() { rain });
                // Rain at 20 after the compile, so the grounded sample sees the new row.
                Effects.RainWithMe(p, 20f);
                // Reports whether the effect cache exists and how many entries it holds for key 0.
                Line($"  grounded: under the rain {EatingRain(p)}, index {_cache is not null}, compiled {_cache?.Of(new(0))?.Count}");
                Rows();
            }
            finally { CompileRows(new()); }
            Line("  flown or swimming are optional jewel conditions; the vanilla test client cannot put this probe elsewhere");
            yield break;
        }

        /// <summary>
        /// Samples fog and the low-health tint under cloud patches stashed on the player.
        /// </summary>
        private static IEnumerator Storm534Step(Player p)
        {
            Effects.RainWithMe(p, 20f);
            // Counts the storm clouds whose summoner id is this player's id.
            Line($"  t2329 another client's live cloud: {Object.FindObjectsByType<StormCloud>(FindObjectsSortMode.None).Count(c => c.Summoner() == p.GetPlayerID())}");
            CloudPatch.Stash(p, new() { Coverage = 10 });
            Line($"  no chart: even with the jewels {UnityEngine.RenderSettings.fog} (the package feed shapes it)");
            // The second stash sets every field. The same density of 0.0095 and coverage of 10 are
            // then passed to MistDensity to get the expected chart value.
            CloudPatch.Stash(p, new() { Coverage = 10, Density = 0.0095f, Height = 22f, Mass = 1f, Motion = 0 });
            yield return new WaitForSeconds(0.4f);
            // The depth figure is 75 in the Ash Lands and 55 anywhere else. start records the fog
            // end distance before it is logged.
            float want = CloudPatch.MistDensity(0.0095f, 10, null), depth = p.GetCurrentBiome() == Heightmap.Biome.AshLands ? 75 : 55, start = UnityEngine.RenderSettings.fogEndDistance;
            Line($"  t2329 {p.GetCurrentBiome()} at {p.transform.position.y - p.m_waterLevel:0.#} under the sea: fog {UnityEngine.RenderSettings.fog} ({UnityEngine.RenderSettings.fogEndDistance:0} m reach, {UnityEngine.RenderSettings.fogColor} tint, started {start:0})");
            Line($"    dwell {CloudPatch.Stay}s after leaving it, then {depth}m back to the chart's {want:N4}");
            // Sets a heavy red tint, runs one health pulse tick and reads the tint back. The same
            // is then done for a gray drizzle tint.
            UnityEngine.RenderSettings.fogColor = new(0.5f, 0.1f, 0.1f);
            Control.HealthPulseTick();
            Color heavily = UnityEngine.RenderSettings.fogColor;
            UnityEngine.RenderSettings.fogColor = new(0.28f, 0.32f, 0.36f);
            Control.HealthPulseTick();
            Line($"  t2331 low health glow {heavily} for the heavy chart, then {UnityEngine.RenderSettings.fogColor} for the drizzle");
            // Leaves the fog tint at a fixed value after the two samples.
            UnityEngine.RenderSettings.fogColor = new(0.2401f, 0.231495f, 0.1871f, 0.5f);
            yield break;
        }

        /// <summary>
        /// Moves the player far up, runs a suppressed burst there, then brings the player back to
        /// where the step started.
        /// </summary>
        private static IEnumerator Ship534Step(Player p)
        {
            Vector3 jw = p.transform.position;
            // The target is the start position's direction scaled by the skybox _Atmosphere value,
            // less the current height and a further 400.
            yield return TeleportVia(p, jw.normalized * (UnityEngine.RenderSettings.skybox.GetFloat("_Atmosphere") - p.transform.position.y - 400f));
            Line($"  t2330 above the atmosphere: {p.transform.position.y:0.0} km, feet on land {Ground(p.transform.position) < ZoneSystem.instance.m_waterLevel && p.transform.position.y > ZoneSystem.instance.m_waterLevel}");
            // Runs a burst-interval check while suppressed, using two points that rise ahead of
            // the player at different offsets.
            yield return BurstSuppressed(Stat.BurstInterval, 1, p, 0.5f, p.transform.position + new Vector3(-80f, 120f, 0f), p.transform.position + new Vector3(-40f, 60f, 0f));
            // jw was saved before the first teleport, so this returns to the starting position.
            yield return TeleportVia(p, jw);
            Line($"  t2330 along the ordered path, back at {p.transform.position}");
        }

        /// <summary>
        /// Compiles a flat SupportBalance row, summons two skeleton followers on either side of a
        /// chosen point, and logs each one's aggression state and the player's active beams.
        /// </summary>
        private static IEnumerator Medic534Step(Player p)
        {
            Point(out Vector3 jw);
            Rows(new Mod[] { new(Stat.SupportBalance, 1f, false) { Form = Form.Flat } });
            yield return CompileRows(_rows);
            yield return TeleportRoute(p, jw);
            // The followers are placed on the player's right and left. A follower that fails to
            // spawn is skipped.
            foreach (Character jch in new[] { NewFollower(p, "Skeleton", jw, p.transform.right), NewFollower(p, "Skeleton", jw, -p.transform.right) })
            {
                if (jch == null) continue;
                // Counted again for each follower: the active MinionAi components whose summoner
                // is this player.
                MinionAi[] jbeams = Object.FindObjectsByType<MinionAi>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Where(m => m.Summoner == p).ToArray();
                Line($"  t2333 {jch.name} balance probe: aggression floor {MpApi.AggressionState(jch.GetComponent<BaseAI>())}, {jbeams.Length} active shared-target beam(s)");
            }
            // Clears the rows and compiles again, so the SupportBalance row does not outlast the
            // step.
            Rows();
            yield return CompileRows(_rows);
        }

        /// <summary>
        /// Logs a crafting result: the recipe and its amount, the food flag, the count before that
        /// is passed in, the count now held, and the player's extra chance for meals.
        /// </summary>
        private static void FoodRewardProbe(InventoryGui __0, Player __1, int __2)
        {
            Recipe jrecipe = __0.m_craftRecipe;
            ItemDrop.ItemData.SharedData jshared = jrecipe?.m_item?.m_itemData?.m_shared;
            // Adds up the stacks of every inventory item whose shared name matches the recipe's
            // item.
            int jcount = __1.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == jshared?.m_name).Sum(i => i.m_stack);
            Line($"  food reward probe: recipe={jrecipe?.name}, amount={jrecipe?.m_amount}, food={jshared?.m_food}, count before={__2}, after={jcount}, extra={Progress.Current.Stats.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Meal }).Slotted())}");
        }

        /// <summary>
        /// Checks that using an eye portal that names a goal sets that goal directly and does not
        /// open the portal map.
        /// </summary>
        private static IEnumerator T2191Eye(Player p)
        {
            // Clears both flags so that only the item use can set them.
            Skillcraft.OpenPortalMap = false;
            Skillcraft.OpenPortalGoal = null;
            yield return Pack(p, "PT_ItemEyePortal", 1);
            ItemDrop.ItemData jeye = p.GetInventory().GetAllItems().FirstOrDefault(i => i.PrefabName() == "PT_ItemEyePortal");
            if (jeye is null) { Ac(false, "t2191 no eye portal granted"); yield break; }
            // Writes the goal into the item's custom data and refreshes its tooltip through
            // reflection, if the method exists, before the item is used.
            jeye.m_customData["pt.portal"] = "StartTemple";
            typeof(ItemDrop.ItemData).GetMethod("UpdateTooltip", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(jeye, null);
            p.UseItem(null, jeye, false);
            yield return new WaitForSeconds(0.4f);
            Ac(!Skillcraft.OpenPortalMap && Skillcraft.OpenPortalGoal == "StartTemple", $"t2191 a named eye goes to it without the portal gate ({Skillcraft.OpenPortalMap}, {Skillcraft.OpenPortalGoal ?? "no goal"})");
            Skillcraft.OpenPortalGoal = null;
            // Leaves OpenPortalMap set to true afterward, whatever it was before.
            Skillcraft.OpenPortalMap = true;
        }

        // Riding with Any Saddle: the attack press reaches the beast while the rider stays seated,
        // holding the button strikes again, and a jump dismounts.
        private static IEnumerator T2193Mount(Player p)
        {
            Rows(new Mod[] { new(Stat.AnySaddle, 1f, false) { Form = Form.Flat } });
            yield return W(0.5f);
            foreach (string jname in new[] { "Bjorn", "Wolf" })
            {
                // The beast spawns 2.5 m ahead on the flat forward direction and faces the player.
                Vector3 jat = p.transform.position + p.transform.forward.TgFlat().normalized * 2.5f;
                Character jbeast = TrSpawn(jname, jat, -p.transform.forward.TgFlat().normalized);
                if (jbeast == null) { Ac(false, $"t2193 no {jname}"); continue; }
                jbeast.SetTamed(true);
                Calm(new() { jbeast });
                yield return W(0.5f);
                CraftSaddle.Ride(jbeast.GetComponent<Tameable>());
                float jt = 0f;
                // Allows up to 3 s for the ride to seat the player. A beast that fails to seat is
                // removed and the loop moves to the next name.
                while (jt < 3f && !p.IsRiding()) { yield return W(0.1f); jt += 0.1f; }
                Ac(p.IsRiding(), $"t2193 {jname}: seated by Any Saddle");
                if (!p.IsRiding()) { ZNetScene.instance.Destroy(jbeast.gameObject); continue; }
                // LastStrike is cleared before each press, so a true value afterward can only come
                // from that press.
                CraftSaddle.LastStrike = false;
                // One frame with the first two input flags set gives a fresh attack press.
                p.SetControls(Vector3.zero, true, true, false, false, false, false, false, false, false, false, false);
                yield return W(0.3f);
                Ac(p.IsRiding(), $"t2193 {jname}: the attack press leaves the rider seated");
                Ac(CraftSaddle.LastStrike, $"t2193 {jname}: the press reaches the beast, attack started {CraftSaddle.LastStrike}, in attack {jbeast.InAttack()}, weapon {((Humanoid)jbeast).GetCurrentWeapon()?.m_shared.m_name ?? AgNone}");

                jt = 0f;
                // Waits up to 4 s for the first attack to finish, so the held press cannot be
                // mistaken for the first one.
                while (jt < 4f && jbeast.InAttack()) { yield return W(0.1f); jt += 0.1f; }

                // The second press, a continued one (no new button down), while seated still, with
                // the attack finished: the second strike.
                CraftSaddle.LastStrike = false;
                jt = 0f;
                // Sends the held flag every 0.05 s, for up to 2.5 s, until a strike is recorded or
                // the rider is no longer seated.
                while (jt < 2.5f && !CraftSaddle.LastStrike && p.IsRiding()) { p.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false, false); yield return W(0.05f); jt += 0.05f; }
                Ac(CraftSaddle.LastStrike && p.IsRiding(), $"t2193 {jname}: holding the button strikes again, still seated {p.IsRiding()}");

                // Dismount and the beast released.
                p.SetControls(Vector3.zero, false, false, false, false, false, false, true, false, false, false, false);
                jt = 0f;
                while (jt < 2f && p.IsRiding()) { yield return W(0.1f); jt += 0.1f; }
                Ac(!p.IsRiding(), $"t2193 {jname}: jump dismounts");
                ZNetScene.instance.Destroy(jbeast.gameObject);
                yield return W(0.3f);
            }
        }

        // Sacrifice and Living Steel: the hosted weapon is the player's minion but never a victim, so
        // alone it is not sacrificed; with a summoned thrall out, the thrall is taken and the weapon lives.
        private static IEnumerator T2197Steel(Player p)
        {
            // Saves the vanilla-summons value and turns the setting off, so that the staff summons
            // through this code's own path. Every early exit below restores it and clears the
            // rows.
            bool jVanilla = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = false;
            Mod jHost = new(Stat.ForgeHost, 1, false);
            Mod jEitr = new(Stat.MaxEitrFlat, 400, false) { Form = Form.Flat };
            // Hosting plus 400 flat eitr. The food recompute and the eitr top-up give the summons
            // enough to spend.
            Rows(new Mod[] { jHost, jEitr });
            yield return W(0.6f);
            Effects.RecomputeFood(p);
            p.AddEitr(9999f);
            Inventory jbag = p.GetInventory();
            // Places an iron sword at quality 2 in row 0, four columns from the right edge.
            ItemDrop.ItemData jsword = jbag.AddItem("SwordIron", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(jbag.GetWidth() - 4, 0), false, false, true);
            if (jsword is null) { Ac(false, "t2197 no sword"); if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = jVanilla; Rows(); yield break; }
            // Removing the pt.unid key lets the forge host pick the sword up. The loop then waits
            // up to 6 s for one living weapon.
            jsword.m_customData.Remove("pt.unid");
            float jt = 0;
            while (jt < 6 && ForgeHost.AliveCount < 1) { yield return W(0.1f); jt += 0.1f; }
            Ac(ForgeHost.AliveCount == 1, $"t2197 a living weapon is out: {ForgeHost.AliveCount}");
            Character jblade = ForgeHost.Slots[0].Blade;
            if (jblade == null) { Ac(false, "t2197 no blade"); if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = jVanilla; Rows(); yield break; }
            // The sword's durability is taken as the baseline, so any sacrifice that cost the
            // weapon would show as a drop.
            float jblade0 = jsword.m_durability;
            Ac(MinionSacrifice.Mine(jblade, p) && !MinionSacrifice.Victim(jblade, p) && !Minions.Expendable(jblade), $"t2197 the weapon is the player's minion {MinionSacrifice.Mine(jblade, p)}, not a victim {!MinionSacrifice.Victim(jblade, p)}");
            Ac(MinionSacrifice.Weakest(p) == null, $"t2197 alone with the weapon nobody is to be sacrificed: weakest {MinionSacrifice.Weakest(p)?.name ?? AgNone}");
            Ac(!MinionSacrifice.Sacrifice(p, jblade), $"t2197 a direct sacrifice of the weapon is refused");

            // A summoned thrall is, and the Living Steel press costs it rather than the weapon.
            ItemDrop.ItemData jstaff = Give(p, "PT_StaffBoneCall");
            p.EquipItem(jstaff, true);
            // Waits after equipping the staff, before its alternate attack is tried with no thrall
            // present.
            yield return W(ArenaFlat);
            bool jstarted = p.StartAttack(null, true);
            yield return W(0.5f);
            // Without a thrall the alternate attack must refuse to start, and the weapon must be
            // untouched.
            Ac(!jstarted && ForgeHost.Slots[0].Alive && Mathf.Approximately(jsword.m_durability, jblade0), $"t2197 no thrall: the alternate attack does not start ({jstarted}), weapon alive {ForgeHost.Slots[0].Alive}, durability {jblade0:0.#} -> {jsword.m_durability:0.#}");
            Vector3 jat = p.transform.position + p.transform.forward.TgFlat().normalized * 3 + p.transform.right * 2;
            // The thrall is summoned 3 m ahead and 2 m to the right.
            StarterStaves.Summon(p, StarterStaves.CallOf("PT_StaffBoneCall"), 1, jat, out Character jthrall);
            yield return W(1.5f);
            if (jthrall == null) { Ac(false, "t2197 no thrall summoned"); if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = jVanilla; Rows(); yield break; }
            // Caps durability at 5 and keeps that as the new baseline. The check below then looks
            // at which minion has the lowest health.
            jsword.m_durability = Mathf.Min(jsword.m_durability, 5);
            float jwear = jsword.m_durability;
            yield return W(0.3f);
            Ac(MinionSacrifice.Weakest(p) == jthrall, $"t2197 with the weapon's health lowest ({jblade.GetHealth():0.#} vs {jthrall.GetHealth():0.#}) the thrall is picked: {MinionSacrifice.Weakest(p)?.name ?? AgNone}");
            jstarted = p.StartAttack(null, true);
            jt = 0;
            // Waits up to 4 s for the thrall to die or despawn, then another 0.5 s so that any
            // later durability loss would also be seen.
            while (jt < 4 && jthrall != null && !jthrall.IsDead()) { yield return W(0.1f); jt += 0.1f; }
            yield return W(0.5f);
            Ac(jstarted && (jthrall == null || jthrall.IsDead()), $"t2197 the sacrifice took the thrall: started {jstarted}, gone {jthrall == null || jthrall.IsDead()}");
            // Allows 0.01 of tolerance on the durability, so small float changes do not fail the
            // check.
            Ac(ForgeHost.Slots[0].Alive && jsword.m_durability >= jwear - 0.01f, $"t2197 the weapon lives through it: alive {ForgeHost.Slots[0].Alive}, durability {jwear:0.#} -> {jsword.m_durability:0.#}");
            if (StarterStaves.VanillaSummonsSetting is not null) StarterStaves.VanillaSummonsSetting.Value = jVanilla;
            Rows();
            yield return W(0.5f);
        }

        /// <summary>
        /// Logs every living ground telegraph with its position, triangle count, progress and
        /// distance from the camera (-1 with no camera), then the fog state and the environment
        /// name.
        /// </summary>
        private static void TgSay(string where)
        {
            Camera jcam = Camera.main;
            Line($"  [{where}] living {GroundTelegraph.Living}: " + string.Join("; ", GroundTelegraph.All.Select(t => $"{t.transform.position:F1} tris {t.Triangles} p {t.Progress:0.00} cam {(jcam != null ? Vector3.Distance(jcam.transform.position, t.transform.position) : -1f):0.0} m")) + $"; fog {RenderSettings.fogDensity:0.0000} {RenderSettings.fog}, exposure env {(EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : "-")}");
        }
        private static float TgGround(Vector3 jat)
        {
            // Uses the zone system's ground height where there is one, otherwise the point's own
            // height.
            return ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(jat, out float jg) ? jat.y : jg;
        }
        /// <summary>
        /// Drops the vertical part, so the magnitudes that use it are horizontal distances.
        /// </summary>
        private static Vector3 TgFlat(this Vector3 v)
        {
            v.y = 0;
            return v;
        }
        // Frames the camera on the focus from the first of 16 directions, fanning out from 'from' in
        // 22.5 degree steps, that has a clear line; then hides trees, logs and destructibles near the
        // camera or halfway to the focus, but not those within 5 m of the focus or part of a character.
        private static void TgCam(Vector3 focus, Vector3 from, float dist, float fov)
        {
            Camera jcam = Camera.main;
            if (jcam == null)
            {
                return;
            }

            jcam.fieldOfView = fov;
            int jmask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net");
            Vector3 jdir = from.normalized;
            for (int i = 0; i < 16; i++)
            {
                // The angle alternates from side to side and widens: i = 0 gives 0°, 1 gives
                // -22.5°, 2 gives +22.5°, 3 gives -45° and so on, up to 15, which gives -180°.
                Vector3 jday = Quaternion.AngleAxis((i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 22.5f, Vector3.up) * from.normalized;
                // Casts a 0.4 m sphere from ArenaFlat out along the candidate direction to the
                // camera distance. Only hits on the listed layers count, and triggers are ignored.
                // If no direction is clear, the first one is kept.
                if (!Physics.SphereCast(focus + (jday * ArenaFlat), 0.4f, jday, out _, dist - ArenaFlat, jmask, QueryTriggerInteraction.Ignore))
                {
                    jdir = jday;
                    break;
                }
            }

            jcam.transform.position = focus + (jdir * dist);
            jcam.transform.LookAt(focus);
            // Collects colliders within 12 m of the camera and within 9 m of the point halfway to
            // the focus.
            List<Collider> jhits =  new List<Collider>(Physics.OverlapSphere(jcam.transform.position, 12f));
            jhits.AddRange(Physics.OverlapSphere(Vector3.Lerp(jcam.transform.position, focus, 0.5f), 9f));
            foreach (Collider jcol in jhits)
            {
                if (jcol == null)
                {
                    continue;
                }

                Component jroot = jcol.GetComponentInParent<TreeBase>() ?? (Component)jcol.GetComponentInParent<Destructible>() ?? jcol.GetComponentInParent<TreeLog>();
                if (jroot == null || jroot.GetComponentInParent<Character>() != null || (jroot.transform.position - focus).TgFlat().magnitude < 5f)
                {
                    continue;
                }

                foreach (Renderer jr in jroot.GetComponentsInChildren<Renderer>())
                {
                    if (jr != null && jr.enabled)
                    {
                        // Each renderer that was enabled and is now hidden is recorded in
                        // tgHidden.
                        jr.enabled = false;
                        tgHidden.Add(jr);
                    }
                }
            }
        }

        // A flat meadow searched outward from near: Meadows ground at least 2.5 m above the water,
        // within 1.5 m of level on rings of 7 and 14 m around it, the rings at least 2 m above the water.
        private static Vector3? TgFlatMeadow(Vector3 near)
        {
            WorldGenerator jgen = WorldGenerator.instance;
            if (jgen == null)
            {
                return null;
            }

            float jwater = ZoneSystem.instance.m_waterLevel;
            // Rings from 30 m out to just under 2500 m in 25 m steps, with 24 bearings 15° apart
            // on each, so the nearest ring is tried first.
            for (float d = 30f; d < 2500f; d += 25f)
            {
                for (int i = 0; i < 24; i++)
                {
                    float ang = i * Mathf.PI / 12f;
                    float alongX = near.x + (Mathf.Cos(ang) * d), alongZ = near.z + (Mathf.Sin(ang) * d);
                    if (jgen.GetBiome(alongX, alongZ) != Heightmap.Biome.Meadows)
                    {
                        continue;
                    }

                    float jh = jgen.GetHeight(alongX, alongZ);
                    if (jh < jwater + 2.5f)
                    {
                        continue;
                    }
                    bool jlevel = true;
                    // Two rings, at 7 m and 14 m, with 12 samples 30° apart on each. The first
                    // sample that fails stops both loops.
                    for (float r = 7f; r <= 14 && jlevel; r += 7)
                        for (int k = 0; k < 12 && jlevel; k++)
                        {
                            float ang2 = k * Mathf.PI / 6f;
                            float h2 = jgen.GetHeight(alongX + (Mathf.Cos(ang2) * r), alongZ + (Mathf.Sin(ang2) * r));
                            jlevel = Mathf.Abs(h2 - jh) <= 1.5f && h2 >= jwater + 2f;
                        }

                    if (jlevel)
                    {
                        return new Vector3(alongX, jh, alongZ);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Spawns the first prefab from the list that exists, placed on the ground with a random
        /// yaw and added to made. If none exists it logs the list and returns null.
        /// </summary>
        private static GameObject TgProp(List<GameObject> made, Vector3 at, params string[] names)
        {
            foreach (string jname in names)
            {
                GameObject jprefab = ZNetScene.instance.GetPrefab(jname);
                if (jprefab == null)
                {
                    continue;
                }

                at.y = TgGround(at);
                GameObject obj = Object.Instantiate(jprefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                made.Add(obj);
                return obj;
            }

            Line("  ! no prop among " + string.Join(", ", names));
            return null;
        }

        /// <summary>
        /// Spawns a level-2 rare mob with the given rarity mods and adds it to made. Its AI is
        /// disabled and its speeds are set to zero, so it stays where it was placed.
        /// </summary>
        private static Character TgMob(List<GameObject> made, string prefab, Vector3 at, Vector3 face, RarityMods.Mod mods)
        {
            Character jmob = RcSpawn(prefab, at, face);
            if (jmob == null)
            {
                return null;
            }

            made.Add(jmob.gameObject);
            jmob.SetLevel(2);
            CreatureRarity.Set(jmob, ItemRarity.Rare);
            RarityMods.Set(jmob, mods);
            BaseAI jai = jmob.GetComponent<BaseAI>();
            if (jai != null)
            {
                jai.enabled = false;
            }

            jmob.m_speed = jmob.m_runSpeed = jmob.m_walkSpeed = 0f;
            return jmob;
        }

        private static void TgKill(Character c, Player by)
        {
            if (c == null)
            {
                return;
            }

            HitData jhit = new();
            jhit.m_point = c.GetCenterPoint();
            jhit.m_dir = Vector3.down;
            // Ten times max health plus 1000, so the blow kills regardless of the target's health.
            // A max of 200 gives 3000. The player is set as the attacker, so the kill is credited
            // to them.
            jhit.m_damage.m_damage = (c.GetMaxHealth() * 10f) + 1000f;
            jhit.SetAttacker(by);
            c.Damage(jhit);
        }

        // The true surface across the disc: highest vertex lift over ground, and the lift at the rock.
        private static float TgLift(GroundTelegraph t, out int verts, out float atRock, Vector3? rock)
        {
            verts = 0;
            atRock = 0f;
            float jmax = 0f;
            Mesh jmesh = t.Mesh;
            if (jmesh == null)
            {
                // With no mesh there is nothing to measure, and 99 is returned in place of a lift.
                return 99f;
            }

            Vector3[] jv = jmesh.vertices;
            // The set keeps each vertex used by the triangles only once. Vertices outside the disc
            // radius on the flat are skipped.
            foreach (int i in new HashSet<int>(jmesh.triangles))
            {
                Vector3 w = t.transform.TransformPoint(jv[i]);
                if ((w - t.transform.position).TgFlat().magnitude > t.Radius)
                {
                    continue;
                }

                float jlift = w.y - TgGround(w);
                verts++;
                if (jlift > jmax)
                {
                    jmax = jlift;
                }

                // Only vertices within 0.8 m of the rock on the flat feed atRock, which keeps the
                // largest lift found there.
                if (rock == null || (w - rock.Value).TgFlat().magnitude >= 0.8f)
                {
                    continue;
                }

                atRock = Mathf.Max(atRock, jlift);
            }

            return jmax;
        }

        // Finds a Meadows slope on rings around near out to 1.2 km: the first spot 3 to 45 m above the
        // water whose 6 m ring spans a drop of 2.5 to 7 m and stays more than 1 m above the water.
        private static Vector3? FindSlope(Vector3 near)
        {
            WorldGenerator jgen = WorldGenerator.instance;
            if (jgen == null)
            {
                return null;
            }

            float jwater = ZoneSystem.instance.m_waterLevel;
            // Starts at SweepRadius and steps out 20 m per ring, with 24 bearings on each. Black
            // Forest spots pass the height and ring checks, but only a Meadows spot is returned.
            for (float r = SweepRadius; r < 1200f; r += 20f)
            {
                for (int i = 0; i < 24; i++)
                {
                    float jang = i * Mathf.PI / 12f;
                    float sx = near.x + (Mathf.Cos(jang) * r), sz = near.z + (Mathf.Sin(jang) * r);
                    Heightmap.Biome jbiome = jgen.GetBiome(sx, sz);
                    if (jbiome != Heightmap.Biome.Meadows && jbiome != Heightmap.Biome.BlackForest)
                    {
                        continue;
                    }

                    float jh = jgen.GetHeight(sx, sz);
                    if (jh < jwater + 3 || jh > jwater + 45)
                    {
                        continue;
                    }

                    float jhi = jh, jlo = jh;
                    for (int k = 0; k < 8; k++)
                    {
                        float jo = k * Mathf.PI / 4f;
                        float jr = jgen.GetHeight(sx + (Mathf.Cos(jo) * 6f), sz + (Mathf.Sin(jo) * 6f));
                        jhi = Mathf.Max(jhi, jr);
                        jlo = Mathf.Min(jlo, jr);
                    }

                    // The drop must be strictly between 2.5 and 7 m. Ring heights of 12 and 8 give
                    // 4 and pass; a 7 m drop fails.
                    if (jhi - jlo > 2.5f && jhi - jlo < 7 && jlo > jwater + 1 && jbiome == Heightmap.Biome.Meadows)
                    {
                        return new Vector3(sx, jh, sz);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first spot of the given biome that is flat on an 8 m ring. It searches 32
        /// bearings 11.25° apart per ring, or returns null if reach is 100 or less.
        /// </summary>
        private static Vector3? FindBiome(Vector3 near, Heightmap.Biome biome, float reach)
        {
            WorldGenerator jgen = WorldGenerator.instance;
            if (jgen == null)
            {
                return null;
            }

            // Rings outward from 100 m in 50 m steps.
            for (float r = 100f; r < reach; r += 50f)
            {
                for (int i = 0; i < 32; i++)
                {
                    float jang = i * Mathf.PI / 16f;
                    float x = near.x + (Mathf.Cos(jang) * r), z = near.z + (Mathf.Sin(jang) * r);
                    if (jgen.GetBiome(x, z) != biome)
                    {
                        continue;
                    }

                    float jh = jgen.GetHeight(x, z);

                    // The spot and an 8 m ring around it must lie within 3 m of one height.
                    float jlo = jh, jhi = jh;
                    for (int k = 0; k < 8; k++)
                    {
                        float jdir = k * Mathf.PI / 4f;
                        float r2 = jgen.GetHeight(x + (Mathf.Cos(jdir) * 8f), z + (Mathf.Sin(jdir) * 8f));
                        jlo = Mathf.Min(jlo, r2);
                        jhi = Mathf.Max(jhi, r2);
                    }

                    if (jhi - jlo < 3f)
                    {
                        return new Vector3(x, jh, z);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only centre-screen messages, each replacing the last one in lastMessage.
        /// </summary>
        private static void CatchMessage(MessageHud.MessageType type, string msg)
        {
            if (type == MessageHud.MessageType.Center)
            {
                lastMessage = msg;
            }
        }

        private static IEnumerator Teleport2222Step(Player p)
        {
            ErrStart();
            // Sets the play hours to one fixed time step for the run. The last lines put back the
            // profile's play time, or the time step when there is no game instance.
            Progress.Current.PlayHours = Time.fixedDeltaTime;
            yield return new WaitForSeconds(ArenaFlat);
            ZDOID station = default;
            // Makes up to three tries at placing a beacon at a picked point. A try counts only
            // once the beacon's data revision has risen above zero.
            for (int i = 0; i < 3 && station == default; i++)
            {
                Vector3 at = Point();
                yield return new WaitForSeconds(1f);
                ZDO zdo = PieceOps.Place("$piece_beacon", at, p);
                if (zdo is not null && zdo.DataRevision > 0u)
                {
                    station = zdo.m_uid;
                    yield return new WaitForSeconds(1f);
                    yield return new WaitForSeconds(0.5f);
                }
            }

            Line($"  8222 before press: actionable {TeleportAction.AllActionable.Length(true)}, earth {Earth.Count(p)}, saved history {Progress.Current.SpawnSet.Count}");
            yield return new WaitForSeconds(0.5f);
            TeleportAction jaction = Object.FindFirstObjectByType<TeleportAction>();
            if (jaction == null) { Line($"  t2222 no teleport action: grid {TeleportRole.All().Count()}, actionable {TeleportAction.AllActionable.Length(true)}, table {KnownTeleports.Entries().Count()}"); yield break; }
            GroundTarget jkeepTarget = jaction.Target;
            // A start-portal token is added to the inventory, so the press below can show whether
            // it is used up.
            ItemDrop.ItemData jkeeper = Tokens.Make(PieceOps.Table[Tokens.PortalToStart]);
            p.GetInventory().AddItem(jkeeper);
            int jkeepRemoved = 0;
            yield return new WaitForSeconds(0.35f);
            yield return Process1118f(p);
            Line($"  8222 continued session: grid {TeleportRole.All().Count()}, target {jaction.Target?.DisplayName ?? "END"}, target difference {object.ReferenceEquals(jaction.Target, jkeepTarget)}");
            // Presses for 0.45 s, then releases.
            p.SetControls(default, true, false, false, false, false, false, false, false, false, false, false);
            yield return new WaitForSeconds(0.45f);
            p.SetControls(default, false, false, false, false, false, false, false, false, false, false, false);
            float jt = 0f;
            // Polls every 0.05 s for up to 1.2 s, stopping once the token is gone or an EarthSink
            // has appeared. jkeepRemoved is 1 once the token has left the inventory, otherwise 0.
            while (jt < 1.2f && (jkeepRemoved = p.GetInventory().ContainsItem(jkeeper) ? 0 : 1) == 0 && !p.TryGetComponent<EarthSink>(out _)) { yield return new WaitForSeconds(0.05f); jt += 0.05f; }
            yield return new WaitForSeconds(0.45f);
            jkeepRemoved = p.GetInventory().ContainsItem(jkeeper) ? 0 : 1;
            Line($"  8222 second sample: removed {jkeepRemoved}, sinking {p.TryGetComponent<EarthSink>(out _)}, actionable this frame {TeleportAction.Actionable(jaction, p)}, next press {TeleportAction.ActionText(jaction)}, pre-origin decline {Events3271r.Observed(station, p)}");
            yield return new WaitForSeconds(0.45f);
            // A third sample 0.45 s later, to catch a removal that happens late.
            jkeepRemoved = p.GetInventory().ContainsItem(jkeeper) ? 0 : 1;
            Line($"  8222 third sample: removed {jkeepRemoved}, sinking {p.TryGetComponent<EarthSink>(out _)}, actionable {TeleportAction.Actionable(jaction, p)}, next press {TeleportAction.ActionText(jaction) ?? "NEXT"} at {(jaction.Target != null ? Vector3.Distance(jaction.Target.transform.position, TeleportAction.Ground(jaction.Target)) : 0f):0.0} m");
            Line($"  8222 keyed portal consumption: removed {jkeepRemoved}, live key {p.GetInventory().GetAllItems().Any(i => string.Equals(i.PrefabName(), PieceOps.Table[Tokens.PortalToStart], StringComparison.OrdinalIgnoreCase))}, requested key {Portals.GetPortalName(p.GetInventory(), jaction.Target) == Skillcraft.StartPortal}");
            Progress.Current.PlayHours = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerStats().m_playTime : Time.fixedDeltaTime;
            yield return new WaitForSeconds(0.25f);
        }
        /// <summary>
        /// Logs only whether the player has the throw weapon equipped.
        /// </summary>
        private static IEnumerator Throw1023Step(Player p)
        {
            Line($"  t1660/1022 throw weapon{(JavelinThrow.Has(p) ? " equipped" : " not equipped")}");
            yield break;
        }
    }
}
