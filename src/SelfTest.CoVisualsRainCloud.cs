/*
 * Three coroutine self-tests that stage scenes near the player, record pass or fail through Check
 * (counted in bad) or Ac (counted in acBad), and log progress with Line. CoVisualsRainCloud saves
 * the camera, HUD, depth of field and environment state. It then stages a meadow with a greydwarf,
 * a campfire and a wooden floor, and hovers the player wearing a socketed cape above them to test
 * the rain cloud and take screenshots. Next it pushes a Reeking greydwarf along and measures how
 * closely its ground circle follows, and finally restores what it saved. CoWalkThroughMinions
 * checks passability of a minion, a pet and an enemy while toggling the setting. CoWallBlast
 * compares AreaReach's answers with real explosion damage to boars on either side of a wall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // --- t1572 / t1565: the rain cloud over a cape wearer, and the circle under a Reeking creature ---
        static IEnumerator CoVisualsRainCloud(Player p)
        {
            // Paired with the ErrStop call in the final log line, so the error count is reported
            // only if the coroutine runs to its end.
            ErrStart();
            // Each Check called with ref bad can raise this count; the summary prints OK only if
            // it is still 0.
            int bad = 0;
            // TgMob and TgProp receive this list, and every object in it is destroyed in the
            // cleanup loop at the end.
            var spawned = new List<GameObject>();
            GameCamera gameCam = GameCamera.instance;
            Camera cam = Camera.main;
            GameObject hudRoot = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool hudWas = hudRoot != null && hudRoot.activeSelf;
            EnvMan env = EnvMan.instance;
            // The fallback of 65 is never written back, because the restore at the end also
            // requires cam to be non-null.
            float fovWas = cam != null ? cam.fieldOfView : 65f;
            p.SetGodMode(true);
            Clear(p);
            Rows(Array.Empty<Mod>());
            // The m_dof field is read by name through Traverse; when CameraEffects is absent, dof
            // stays null and every later toggle of it is skipped.
            Behaviour dof = CameraEffects.instance != null ? Traverse.Create(CameraEffects.instance).Field("m_dof").GetValue<Behaviour>() : null;
            bool dofWas = dof != null && dof.enabled;
            if (dof != null)
                dof.enabled = false;
            if (env != null)
            {
                // Freezes the time of day at 0.5 through the debug fields and forces the Clear
                // environment; the screenshots later switch to 0.8 for dusk and back, and cleanup
                // resets both the flag and the forced environment.
                env.m_debugTimeOfDay = true;
                Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
                env.SetForceEnvironment("Clear");
            }

            // a flat meadow to stage the scene on
            Vector3? meadow = TgFlatMeadow(p.transform.position);
            if (meadow.HasValue)
            {
                p.TeleportTo(meadow.Value + Vector3.up * 1.5f, Quaternion.identity, true);
                // Waits in 0.25 s steps while the teleport runs or the zone is unloaded; t doubles
                // as a timeout, so the wait lasts at most SweepRadius seconds.
                for (float t = 0f; t < SweepRadius && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(meadow.Value)); t += 0.25f)
                    yield return W(0.25f);
                yield return W(3f);
                Vector3 m = meadow.Value;
                // Snaps the meadow point to ground height so the player is placed 0.1 m above the
                // surface.
                m.y = TgGround(m);
                Move(p, m + Vector3.up * 0.1f);
                // ClearArena runs inside the format call, and its return value is the number
                // logged as cleared.
                Line(string.Format("  meadow at {0}, cleared {1} trees/rocks/creatures", m.ToString("F0"), ClearArena(m)));
                yield return W(1f);
            }
            else
            {
                Line("  ! no flat meadow found, the scene stays where the character stands");
            }

            // Anchor of the whole scene; fwd and east are fixed world axes, so the layout does not
            // depend on which way the player faces.
            Vector3 at = p.transform.position;
            at.y = TgGround(at);
            Vector3 fwd = Vector3.forward;
            Vector3 east = Vector3.right;
            // When no cape is built, the wield is skipped and the first t1572 check fails, because
            // it requires cape != null.
            ItemDrop.ItemData cape = SgSocketed(p, "CapeDeerHide", "PT_SigilMistHive", 'r');
            if (cape != null)
                yield return Wield(p, cape, 4f);
            yield return W(0.5f);

            StatSet stats = Progress.Current?.Stats;
            BossSigils.Line line = BossSigils.LineFor("PT_SigilMistHive", BossSigils.Slot.Cape);
            Line("  cape line: " + (line != null ? BossSigils.Text(line, 1f, false) : AgNone));
            // Passes only when the stats report the rain and the radius lies within 0.01 of 3 m.
            Check(cape != null && AirRain.Has(stats) && Mathf.Abs(AirRain.RadiusOf(stats) - 3f) < 0.01f,
                string.Format("t1572 cape with the Misty Hive: rain cloud {0}, radius {1:0.00} m (expected True, 3)", AirRain.Has(stats), AirRain.RadiusOf(stats)), ref bad);
            // Exact comparison: a grounded wearer must declare a radius of precisely 0.
            Check(AirRain.Declared(p) == 0f, string.Format("t1572 on the ground: no cloud declared ({0:0.00})", AirRain.Declared(p)), ref bad);

            Vector3 spot = at + fwd * 7f;
            spot.y = TgGround(spot);
            int swept = 0;
            // Removes networked pieces within 18 m of the spot, measured horizontally through
            // TgFlat; pieces without a valid ZNetView stay in place.
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (piece == null)
                    continue;
                if (TgFlat(piece.transform.position - spot).magnitude > 18f)
                    continue;
                ZNetView nv = piece.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // Ownership is claimed before ZNetScene.Destroy, which is done the same way in
                    // the final cleanup.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(piece.gameObject);
                    swept++;
                }
            }
            Line(string.Format("  swept {0} leftover pieces near the spot", swept));
            yield return W(0.5f);

            // a greydwarf, a full campfire and a wood floor under where the cloud will be
            Character mob = TgMob(spawned, "Greydwarf", spot + east * 1.1f, -fwd, RarityMods.Mod.None);
            GameObject pit = TgProp(spawned, spot - east * 1.4f + fwd * 0.3f, new[] { "fire_pit" });
            Fireplace fp = pit != null ? pit.GetComponent<Fireplace>() : null;
            if (fp != null && fp.m_nview != null && fp.m_nview.IsValid())
                fp.m_nview.GetZDO().Set(ZDOVars.s_fuel, fp.m_maxFuel);
            // ArenaFlat serves as a distance here and as a duration in seconds in the waits below.
            GameObject floorGo = TgProp(spawned, spot + fwd * ArenaFlat - east * 0.2f, new[] { "wood_floor" });
            WearNTear floor = floorGo != null ? floorGo.GetComponent<WearNTear>() : null;
            yield return W(5f);

            // CheckWet is looked up by name and handed to FireLow, both before and after the
            // cloud.
            MethodInfo checkWet = AccessTools.Method(typeof(Fireplace), "CheckWet");
            Vector3 probe = spot + east * 0.4f - fwd * 0.6f;
            // Casts from 5 m above the probe straight down for 20 m against the terrain layer
            // only; on a miss, ground is null and gh keeps default values.
            Collider ground = Physics.Raycast(probe + Vector3.up * 5f, Vector3.down, out RaycastHit gh, 20f, LayerMask.GetMask("terrain")) ? gh.collider : null;
            bool wetBefore = mob != null && mob.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            // Baseline values, so the later checks can tell a change caused by the cloud from a
            // state that already held.
            Line(string.Format("  before the cloud: creature wet {0}, fire low {1}, floor wet {2}, embers catch {3} (ground y {4:0}; embers need 30 m and up)",
                wetBefore, FireLow(fp, checkWet), floor != null && floor.IsWet(), EmbersCatch(ground, gh), gh.point.y));
            // Hiding the HUD and disabling GameCamera leaves the camera free for TgCam to place
            // during screenshots.
            if (hudRoot != null)
                hudRoot.SetActive(false);
            if (gameCam != null)
                gameCam.enabled = false;

            // hover above the spot with the cape on; pictures at day and at dusk
            Vector3 hover = spot + Vector3.up * 3.6f;
            float declared = 0f;
            bool shot = false;
            float t0 = Time.time;
            // Move is repeated every frame to hold the player at the hover point for 2.8 s; the
            // screenshot block runs once, after 1.6 s in the air.
            while (Time.time - t0 < 2.8f)
            {
                Move(p, hover);
                p.transform.rotation = Quaternion.LookRotation(fwd);
                if (Time.time - t0 > 1.6f && !shot && cam != null)
                {
                    // The declared radius is sampled once, before the screenshots, and is checked
                    // after the loop.
                    declared = AirRain.Declared(p);
                    TgCam(spot + Vector3.up * 1.6f, -fwd * 1f + east * 0.55f + Vector3.up * 0.42f, 10.5f, 55f);
                    yield return Shot("visuals-raincloud", 0f);
                    Move(p, hover);
                    TgCam(spot + Vector3.up * 2.2f, -east * 1f + fwd * 0.3f + Vector3.up * 0.15f, 9f, 55f);
                    yield return Shot("visuals-raincloud-side", 0f);
                    Line(string.Format("  day: cloud brightness {0:0.00}, sun {1:0.00}", LevitateBody.HiveBrightness,
                        EnvMan.instance?.m_dirLight != null ? EnvMan.instance.m_dirLight.intensity : -1f));
                    // Moves to dusk at 0.8 and waits 0.6 s for the lighting to follow; after the
                    // shot, time goes back to 0.5.
                    if (env != null)
                        Traverse.Create(env).Field("m_debugTime").SetValue(0.8f);
                    Move(p, hover);
                    yield return W(0.6f);
                    Move(p, hover);
                    TgCam(spot + Vector3.up * 2.2f, -east * 1f + fwd * 0.3f + Vector3.up * 0.15f, 9f, 55f);
                    yield return Shot("visuals-raincloud-dusk", 0f);
                    Line(string.Format("  dusk: cloud brightness {0:0.00}, sun {1:0.00}", LevitateBody.HiveBrightness,
                        EnvMan.instance?.m_dirLight != null ? EnvMan.instance.m_dirLight.intensity : -1f));
                    if (env != null)
                        Traverse.Create(env).Field("m_debugTime").SetValue(0.5f);
                    Move(p, hover);
                    shot = true;
                }
                else
                {
                    yield return null;
                }
            }
            t0 = Time.time;
            // A further hold of ArenaFlat seconds at the hover point gives the creature, fire and
            // floor time to react before they are measured.
            while (Time.time - t0 < ArenaFlat)
            {
                Move(p, hover);
                yield return null;
            }

            bool wet = mob != null && mob.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            bool low = FireLow(fp, checkWet);
            bool floorWet = floor != null && floor.IsWet();
            bool embers = EmbersCatch(ground, gh);
            Check(Mathf.Abs(declared - 3f) < 0.01f, string.Format("t1572 airborne: cloud declared for everyone, radius {0:0.00} (expected 3)", declared), ref bad);
            // Requires a transition: the creature must be wet now and must not have been wet
            // before. A missing creature passes.
            Check(mob == null || wet && !wetBefore, string.Format("t1572 the greydwarf under the cloud is Wet: {0}", wet), ref bad);
            Check(fp == null || low, string.Format("t1572 the campfire under the cloud burns low (wet): {0}", low), ref bad);
            Check(floor == null || floorWet, string.Format("t1572 the wooden floor under the cloud is wet: {0}", floorWet), ref bad);
            // The embers check only counts when the ground hit lies at 30 m or higher; a miss or
            // lower ground passes.
            Check(ground == null || gh.point.y < 30f || !embers, string.Format("t1572 embers do not catch under the cloud: {0}", !embers), ref bad);

            // After landing at the anchor, both the declared radius and AirRain.Over at the spot
            // must drop to nothing.
            Move(p, at + Vector3.up * 0.1f);
            yield return W(ArenaFlat);
            Check(AirRain.Declared(p) == 0f && !AirRain.Over(spot),
                string.Format("t1572 landed: cloud gone ({0:0.00}), the fire place no longer under rain {1}", AirRain.Declared(p), !AirRain.Over(spot)), ref bad);
            if (gameCam != null)
                gameCam.enabled = true;
            if (cape != null)
            {
                p.UnequipItem(cape, false);
                yield return W(0.3f);
            }

            // a Reeking greydwarf pushed along; its ground circle has to keep up every frame
            Vector3 reekAt = at - east * 6f + fwd * 2f;
            reekAt.y = TgGround(reekAt);
            Character reek = TgMob(spawned, "Greydwarf", reekAt, east, RarityMods.Mod.Reeking);
            yield return W(1.5f);
            // The circle is found among all telegraphs by TelegraphBelongsTo; if none matches, the
            // check fails and the push is skipped.
            GroundTelegraph circle = reek != null ? GroundTelegraph.All.FirstOrDefault(g => TelegraphBelongsTo(g, reek)) : null;
            Check(circle != null, "t1565 the Reeking creature has its circle: " + (circle != null), ref bad);
            if (reek != null && circle != null)
            {
                if (gameCam != null)
                    gameCam.enabled = false;
                int frames = 0;
                int moved = 0;
                float worst = 0f;
                float sum = 0f;
                Vector3 last = circle.transform.position;
                bool shotReek = false;
                Vector3 pos = reek.transform.position;
                float start = Time.time;
                while (Time.time - start < 2.4f)
                {
                    // pos still holds the position set on the previous frame, so off measures
                    // whether the circle caught up after that frame's update.
                    float off = TgFlat(circle.transform.position - pos).magnitude;
                    // The first frame is left out because the creature has not been pushed yet.
                    if (frames > 0)
                    {
                        worst = Mathf.Max(worst, off);
                        sum += off;
                        if (TgFlat(circle.transform.position - last).magnitude > 0.001f)
                            moved++;
                    }
                    last = circle.transform.position;
                    frames++;
                    // At 60 fps, 4.5 m/s gives about 0.075 m per frame, just under the 0.08 m
                    // limit on the worst offset.
                    pos += east * 4.5f * Time.deltaTime;
                    pos.y = TgGround(pos);
                    reek.transform.position = pos;
                    if (reek.m_body != null)
                    {
                        // The rigidbody is moved along with the transform and its velocity
                        // cleared, so physics does not carry the creature away from pos.
                        reek.m_body.position = pos;
                        reek.m_body.velocity = Vector3.zero;
                    }
                    // Takes one screenshot after ArenaFlat seconds; that Shot yield stands in for
                    // the usual one-frame yield.
                    if (!shotReek && Time.time - start > ArenaFlat && cam != null)
                    {
                        TgCam(pos + Vector3.up * 0.3f, -fwd + Vector3.up * 0.8f + east * 0.2f, 9f, 55f);
                        yield return Shot("visuals-reek-moving", 0f);
                        shotReek = true;
                    }
                    else
                    {
                        yield return null;
                    }
                }
                // Counts the measured frames and keeps at least 1 to avoid dividing by zero: 1
                // frame gives n = 1, and 150 frames give 149.
                int n = Mathf.Max(1, frames - 1);
                // The number of frames the circle moved is compared with n scaled by LumShare.
                Check(worst < 0.08f && moved >= n * LumShare,
                    string.Format("t1565 the circle under a moving creature (4.5 m/s): worst {0:0.000} m off, average {1:0.000} m, moved on {2} of {3} frames (expected < 0.08 m and every frame)",
                        worst, sum / n, moved, n), ref bad);
                if (gameCam != null)
                    gameCam.enabled = true;
            }

            foreach (GameObject go in spawned)
            {
                if (go == null)
                    continue;
                // Networked objects are destroyed through ZNetScene after ownership is claimed;
                // anything without a valid ZNetView is destroyed locally.
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            // Re-enables every renderer collected in tgHidden and empties the list, so a later run
            // starts with it empty.
            foreach (Renderer r in tgHidden)
            {
                if (r != null)
                    r.enabled = true;
            }
            tgHidden.Clear();
            if (gameCam != null)
                gameCam.enabled = true;
            if (cam != null)
                cam.fieldOfView = fovWas;
            if (hudRoot != null)
                hudRoot.SetActive(hudWas);
            if (env != null)
            {
                // Turns off the debug time of day, and the empty name clears the forced
                // environment set at the start.
                env.m_debugTimeOfDay = false;
                env.SetForceEnvironment("");
            }
            if (dof != null)
                dof.enabled = dofWas;
            Line("  visuals1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // --- walking through one's own minions, but not pets or enemies ---
        static IEnumerator CoWalkThroughMinions(Player p)
        {
            ErrStart();
            // Ac raises acBad on each failure; resetting it here keeps the summary to this run.
            acBad = 0;
            yield return ToArena(p);
            Vector3 fw = Fw(p);
            Vector3 c = p.transform.position + fw * 3f;
            // The minion spawns 3 m ahead, the pet 3 m to its right, and the enemy 3 m to its
            // left, all in world axes.
            GameObject minion = SpawnPrefab("Skeleton_Friendly", c);
            GameObject pet = SpawnPrefab("Wolf", c + Vector3.right * 3f);
            Character petChar = pet != null ? pet.GetComponent<Character>() : null;
            // Taming makes the wolf a pet, which must stay solid even though it is friendly.
            if (petChar != null)
                petChar.SetTamed(true);
            GameObject enemy = SpawnPrefab("Skeleton", c - Vector3.right * 3f);
            yield return W(2.5f);

            Character minionChar = minion != null ? minion.GetComponent<Character>() : null;
            // A minion needs both MinionPassThrough.Is and an actual Passable result for the
            // player.
            Ac(minion != null && MinionPassThrough.Is(minionChar) && Passable(minion, p),
                string.Format("summoned skeleton: minion {0}, passable {1}", MinionPassThrough.Is(minionChar), Passable(minion, p)));
            Ac(pet != null && !MinionPassThrough.Is(petChar) && !Passable(pet, p),
                string.Format("tamed wolf (pet): minion {0}, passable {1}", MinionPassThrough.Is(petChar), Passable(pet, p)));
            Ac(enemy != null && !Passable(enemy, p), string.Format("enemy skeleton: passable {0}", Passable(enemy, p)));
            // Switching the setting off must make the minion solid within 0.3 s; switching it back
            // on is given 1.5 s.
            Plugin.WalkThroughMinions.Value = false;
            yield return W(0.3f);
            Ac(!Passable(minion, p), "setting off: the minion is solid again");
            Plugin.WalkThroughMinions.Value = true;
            yield return W(1.5f);
            Ac(Passable(minion, p), "setting on again: passable");
            foreach (GameObject g in new[] { minion, pet, enemy })
            {
                if (g != null)
                    ZNetScene.instance.Destroy(g);
            }
            Line("  walkthrough: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        // --- an explosion at a wall's face hurts the boar before it, not the one behind ---
        static IEnumerator CoWallBlast(Character front, Character back, string where, Vector3 face, Player p)
        {
            // Missing boars count as one failure and end the test before anything else runs.
            if (front == null || back == null)
            {
                Ac(false, where + ": the boars were not made");
                yield break;
            }
            Ac(AreaReach.Reaches(face, front, null), where + ": the boar before the wall is reached from its face");
            Ac(!AreaReach.Reaches(face, back, null), where + ": the boar behind the wall is not reached from its face");
            var inRange = new List<Character>();
            // Fills inRange with characters within 8 m of the face; only the front boar may appear
            // in it.
            AreaReach.InRange(face, 8f, inRange);
            Ac(inRange.Contains(front) && !inRange.Contains(back),
                string.Format("{0}: the mod's area search around the face: before {1}, behind {2}", where, inRange.Contains(front), inRange.Contains(back)));

            (GameObject, ItemDrop.ItemData)? blast = Blast1113(p);
            if (!blast.HasValue)
            {
                Ac(false, where + ": no explosion prefab (fire staff, Ember Bomb)");
                yield break;
            }
            float frontWas = front.GetHealth();
            float backWas = back.GetHealth();
            // The Stopped counter is read before the blast, so the message reports how many hits
            // walls blocked during it.
            int stoppedWas = AreaReach.Stopped;
            GameObject boom = UnityEngine.Object.Instantiate(blast.Value.Item1, face, Quaternion.identity);
            Aoe aoe = boom.GetComponent<Aoe>();
            aoe.Setup(p, Vector3.zero, 0f, null, blast.Value.Item2, null);
            // The radius is 7 m, and the collider box of 14 m matches that diameter. hitOwner is
            // off so the player is not hurt, and the zero delay makes it fire at once.
            aoe.m_radius = 7f;
            if (aoe.m_useCollider != null)
                aoe.m_useCollider.size = Vector3.one * 14f;
            aoe.m_hitOwner = false;
            aoe.m_activationDelay = 0f;
            yield return W(1.5f);

            // A boar destroyed in the meantime counts its current health as 0, so a front boar
            // that had 50 health reports a loss of 50.
            float frontLost = frontWas - (front != null ? front.GetHealth() : 0f);
            float backLost = backWas - (back != null ? back.GetHealth() : 0f);
            Ac(frontLost > 0f, string.Format("{0}: the explosion ({1}) hurts the boar before the wall: -{2:0.0}", where, blast.Value.Item1.name, frontLost));
            Ac(backLost <= 0f, string.Format("{0}: and not the one behind it: -{1:0.0} (walls stopped {2})", where, backLost, AreaReach.Stopped - stoppedWas));
            if (boom != null)
                ZNetScene.instance.Destroy(boom);
        }
    }
}
