/*
 * Runs in-game self-tests as coroutines. One measures how much adrenaline a player gains directly,
 * from a hit taken and from a hit given. Another checks that the area swing's target search is
 * blocked by walls, first by a wall placed in the open and then by a wall of a dungeon run's entry
 * cell. A helper finds a weapon whose projectile leaves an area blast, and a boss step runs
 * flagged sections and then restores the settings it changed. The steps reset the shared acBad
 * counter and call ErrStart first, and they print a summary with ErrStop last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Measures the adrenaline of a direct gain, of a hit taken and of a hit given, with a
        /// trinket worn if one exists, and hands the three values to <paramref name="got"/>.
        /// </summary>
        private static IEnumerator Adren1112(Player p, string where, Action<float[]> got)
        {
            // Holds, in order, the direct, hit-taken and hit-given readings; they reach the
            // callback only at the very end.
            float[] res = new float[3];
            Clear(p);
            // God mode is off so the hit taken really lowers health; it is switched back on before
            // the callback.
            p.SetGodMode(false);
            // Picks the first trinket in the item list with a positive max adrenaline; when there
            // is none the test runs without one and logs AgNone.
            string trinket = ObjectDB.instance.m_items
                .Select(g => g.GetComponent<ItemDrop>())
                .Where(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && d.m_itemData.m_shared.m_maxAdrenaline > 0f)
                .Select(d => d.gameObject.name)
                .FirstOrDefault();
            ItemDrop.ItemData tr = trinket != null ? Give(p, trinket) : null;
            if (tr != null)
                p.EquipItem(tr, true);
            // Each food is eaten only if GiveRaw returned an item; a missing one is skipped
            // silently.
            foreach (string food in new[] { "CookedLoxMeat", "SerpentStew", "FishWraps" })
            {
                ItemDrop.ItemData meal = GiveRaw(p, food);
                if (meal != null)
                    p.EatFood(meal);
            }
            ItemDrop.ItemData club = Give(p, "Club");
            yield return Wield(p, club, 4f);
            yield return W(0.5f);
            // Health is refilled after eating and wielding, so the health lost by the hit is
            // measured from full.
            p.SetHealth(p.GetMaxHealth());
            float max = p.GetMaxAdrenaline();
            // The forward vector is flattened to the horizontal; if the player looks almost
            // straight up or down the result is near zero, so world forward is used instead.
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            if (fwd.sqrMagnitude < 0.1f)
                fwd = Vector3.forward;
            Character mob = RcSpawn("Greydwarf", p.transform.position + fwd * 1.5f, -fwd);
            yield return W(0.6f);
            if (mob != null)
            {
                // With its AI off the greydwarf stays put and doesn't attack, and 5000 health
                // keeps club hits from killing it, so a drop in health still shows a hit landed.
                BaseAI ai = mob.GetComponent<BaseAI>();
                if (ai != null)
                    ai.enabled = false;
                mob.SetMaxHealth(5000f);
                mob.SetHealth(5000f);
            }
            // Adrenaline is zeroed before each stage so every reading is that stage's gain alone.
            p.m_adrenaline = 0f;
            p.AddAdrenaline(2f);
            res[0] = p.GetAdrenaline();
            // The call log is cleared here and after each stage, so each joined list holds only
            // that stage's AddAdrenaline calls.
            adrenCalls.Clear();
            float hp0 = p.GetHealth();
            p.m_adrenaline = 0f;
            // The hit is made unblockable and undodgeable with 2 blunt damage, so it always lands
            // and does little harm.
            RcHitFront(p, mob, h =>
            {
                h.m_blockable = false;
                h.m_dodgeable = false;
                h.m_damage.m_blunt = 2f;
            });
            yield return W(0.4f);
            res[1] = p.GetAdrenaline();
            string takenCalls = string.Join(" ", adrenCalls.Select(x => x.ToString("0.0")));
            float lost = hp0 - p.GetHealth();
            adrenCalls.Clear();
            p.m_adrenaline = 0f;
            float hp = mob != null ? mob.GetHealth() : 0f;
            // Up to three swings, stopping as soon as the mob's health falls below its starting
            // value; with no mob no swing is made. Each try moves the mob back to 1.3 m ahead,
            // aims at its centre and refills stamina.
            for (int k = 0; k < 3 && mob != null && mob.GetHealth() >= hp; k++)
            {
                Move(mob, p.transform.position + fwd * 1.3f);
                RcLook(p, (mob.GetCenterPoint() - p.m_eye.position).normalized);
                yield return W(0.3f);
                p.AddStamina(999f);
                p.StartAttack(null, false);
                yield return RcAttackEnd(p, 3f);
            }
            string givenCalls = string.Join(" ", adrenCalls.Select(x => x.ToString("0.0")));
            adrenCalls.Clear();
            Attack attack = club?.m_shared.m_attack;
            res[2] = p.GetAdrenaline();
            // Counts as struck only when the mob's health actually dropped.
            bool struck = mob != null && mob.GetHealth() < hp;
            // Lists status effects with a non-zero adrenaline modifier (magnitude above 0.001),
            // which would scale the readings above.
            IEnumerable<string> mods = p.GetSEMan().GetStatusEffects()
                .OfType<SE_Stats>()
                .Where(s => Mathf.Abs(s.m_adrenalineModifier) > 0.001f)
                .Select(s => s.name + " " + s.m_adrenalineModifier.ToString("0.00"));
            Line(string.Format("  adrenaline {0}: trinket {1} worn {2}, max {3:0.0}, rate {4:0.00}, teleporting {5}; ",
                    where, trinket ?? AgNone, tr != null && p.IsItemEquiped(tr), max, Game.m_adrenalineRate, p.IsTeleporting())
                + string.Format("direct {0:0.00}, hit taken {1:0.00} (health lost {2:0.0}, calls [{3}], per hit {4:0.0}), hit given {5:0.00} (struck {6}, enemy {7}, calls [{8}], attack gives {9:0.0}); modifiers [{10}]",
                    res[0], res[1], lost, takenCalls, p.m_nonBlockDamageAdrenaline, res[2], struck,
                    mob != null && BaseAI.IsEnemy(p, mob), givenCalls, attack != null ? attack.m_attackAdrenaline : -1f, string.Join(AgComma, mods)));
            if (mob != null)
                ZNetScene.instance.Destroy(mob.gameObject);
            p.m_adrenaline = 0f;
            p.SetGodMode(true);
            // The callback runs last, after the mob is removed and god mode is restored.
            got(res);
        }

        /// <summary>
        /// The 1.1.13 checks: the area swing's search goes through the wall check, first against a
        /// wall in the open, then against a wall of the dungeon's entry cell.
        /// </summary>
        private static IEnumerator Halls1113Step(Player p)
        {
            // Starts error collection and resets the problem count that the summary line reports.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The player is read again so later steps act on the current local player.
            p = Player.m_localPlayer;
            List<Character> made = new List<Character>();
            GameObject wall = null;
            // Recorded so the finally block can bring the player back here if they are left above
            // 3000 m.
            Vector3 home = p.transform.position;
            try
            {
                // Passes only when a transpiler on Attack.DoAreaAttack has a patch method declared
                // in a type nested inside AreaReach.
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Attack), "DoAreaAttack"));
                Ac(info != null && info.Transpilers.Any(t => t.PatchMethod.DeclaringType?.DeclaringType == typeof(AreaReach)),
                    "the area swing's search goes through AreaReach (its transpiler is in place)");
                Vector3 fwd = RcOpen(p, 16f);
                Vector3 from = p.transform.position;
                Vector3 wallAt = from + fwd * 6f;
                // The wall is sunk 0.2 m below the ground under it, so no gap is left at its foot.
                wallAt.y = CreatureGround(wallAt) - 0.2f;
                wall = Encounters.Decor.Local("stone_wall_4x2", null, wallAt, Quaternion.LookRotation(fwd), new Vector3(2f, 2f, 1f));
                Ac(wall != null, "a wall as the halls build it: " + (wall != null
                    ? string.Join(AgComma, wall.GetComponentsInChildren<Collider>().Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct())
                    : "no prefab"));
                // Each goto summary leaves the try, so the finally cleanup still runs before the
                // summary line.
                if (wall == null) goto summary;
                // Syncs transforms so the raycast sees the new wall's colliders without waiting
                // for a physics step.
                Physics.SyncTransforms();
                RaycastHit face;
                bool seen = Physics.Raycast(from + Vector3.up * ArenaFlat, fwd, out face, 12f, AreaReach.Mask, QueryTriggerInteraction.Ignore);
                Ac(seen, seen
                    ? $"the wall's face {face.distance:0.0} m ahead, {face.collider.name} on {LayerMask.LayerToName(face.collider.gameObject.layer)}"
                    : "the wall is not seen ahead");
                if (!seen) goto summary;
                // One boar stands 2 m in front of the wall's face and one 3 m beyond it; both are
                // placed again after the one-second wait so they start from those spots.
                Character front = RcSpawn("Boar", face.point - fwd * 2f, -fwd);
                Character back = RcSpawn("Boar", face.point + fwd * 3f, -fwd);
                made.Add(front);
                made.Add(back);
                yield return W(1f);
                Tough(made);
                Calm(made);
                RcPut(front, face.point - fwd * 2f);
                RcPut(back, face.point + fwd * 3f);
                Physics.SyncTransforms();
                yield return W(0.3f);
                yield return Walls1113("open", p, face.point, front, back);
                UnityEngine.Object.Destroy(wall);
                wall = null;
                // Destroy takes effect at the end of the frame, so a frame passes before syncing
                // and testing reach again.
                yield return null;
                Physics.SyncTransforms();
                // With the wall gone the back boar must be reachable from the face point, which
                // shows it was the wall that blocked it.
                Ac(AreaReach.Reaches(face.point, back, null), "the wall taken away: the boar behind it is reached from the same spot");
                Gone(made);
                made.Clear();
                HallMap m = HmDeepMap();
                hmTestMaps.Add(m.Id);
                (bool ok, string why, _) = HmLaunch(m, p.GetPlayerID());
                Ac(ok, $"a run launched: {why}");
                HallMapRun run = null;
                yield return HmEnterLobby(Player.m_localPlayer, m, x => run = x);
                Ac(run != null, "the run's lobby is here");
                if (run == null) goto summary;
                // Waits up to 60 s for door state 2 and a built grid; the check after it reports
                // whether the grid was built.
                yield return Until(() => run.Door == 2 && run.gridBuilt, 60f);
                Ac(run.gridBuilt, $"the dungeon stands ({run.gridCells} cells)");
                Vector3 entry = run.World(run.Plan.Entry.At);
                Move(Player.m_localPlayer, entry + Vector3.up * 0.6f);
                yield return W(2f);
                Physics.SyncTransforms();
                Vector3 hFace = Vector3.zero;
                Vector3 hDir = Vector3.zero;
                Vector3 hBack = Vector3.zero;
                string found = "";
                Vector3 mid = entry + Vector3.up * ArenaFlat;
                RaycastHit hit, floor;
                // Sweeps 16 directions 22.5° apart, a full circle from the cell's middle. Hits
                // closer than 3 m are skipped, and behind each hit it steps from 1.5 m to 9 m in
                // 0.5 m steps, looking for a spot with no collider within 0.45 m and a floor
                // within 3 m below. For example i = 4 tests 90°. The first success breaks the
                // inner loop and, because hDir is now set, ends the outer one.
                for (int i = 0; i < 16 && hDir == Vector3.zero; i++)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                    if (!Physics.Raycast(mid, dir, out hit, 30f, AreaReach.Mask, QueryTriggerInteraction.Ignore) || hit.distance < 3f)
                        continue;
                    for (float behind = 1.5f; behind <= 9f; behind += 0.5f)
                    {
                        Vector3 room = hit.point + dir * behind;
                        if (!Physics.CheckSphere(room, 0.45f, AreaReach.Mask, QueryTriggerInteraction.Ignore)
                            && Physics.Raycast(room, Vector3.down, out floor, 3f, AreaReach.Mask, QueryTriggerInteraction.Ignore))
                        {
                            hFace = hit.point;
                            hDir = dir;
                            hBack = floor.point + Vector3.up * 0.2f;
                            found = string.Format("{0} on {1} {2:0.0} m from the middle, room {3:0.0} m behind it",
                                hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.distance, behind);
                            break;
                        }
                    }
                }
                Ac(hDir != Vector3.zero, "a wall of the entry cell with room behind it: " + (found.Length > 0 ? found : "none found"));
                if (hDir == Vector3.zero) goto summary;
                // The front spot is 2 m before the wall and 1 m below the ray height, then dropped
                // onto the ground if a ray from 1 m above finds it within 4 m.
                Vector3 hFront = hFace - hDir * 2f;
                hFront.y = mid.y - 1f;
                RaycastHit ground;
                if (Physics.Raycast(hFront + Vector3.up, Vector3.down, out ground, 4f, AreaReach.Mask, QueryTriggerInteraction.Ignore))
                    hFront = ground.point + Vector3.up * 0.2f;
                GameObject boar = ZNetScene.instance.GetPrefab("Boar");
                Character f2 = UnityEngine.Object.Instantiate(boar, hFront, Quaternion.LookRotation(-hDir)).GetComponent<Character>();
                Character b2 = UnityEngine.Object.Instantiate(boar, hBack, Quaternion.LookRotation(-hDir)).GetComponent<Character>();
                made.Add(f2);
                made.Add(b2);
                yield return W(1f);
                Tough(made);
                Calm(made);
                PutAt(f2, hFront);
                PutAt(b2, hBack);
                Physics.SyncTransforms();
                yield return W(0.3f);
                yield return Walls1113("halls", Player.m_localPlayer, hFace, f2, b2);
            }
            finally
            {
                if (wall != null)
                    UnityEngine.Object.Destroy(wall);
                Gone(made);
                Player pl = Player.m_localPlayer;
                // A player still above 3000 m is teleported back to the spot recorded at the
                // start.
                if (pl != null && pl.transform.position.y > 3000f)
                    pl.TeleportTo(home + Vector3.up, Quaternion.identity, true);
                HmCleanup();
                Clear(Player.m_localPlayer);
            }
            // Reached by every goto and by normal completion, after the finally block has run.
            summary:
            Line("  halls1113: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// The first weapon whose projectile leaves an area blast on hit: the blast's prefab and a
        /// copy of the weapon's item data, or null when none is found.
        /// </summary>
        private static (GameObject, ItemDrop.ItemData)? Blast1113(Player p)
        {
            // Tries the names in order and returns the first whose attack projectile spawns a
            // prefab with an Aoe component; missing items are skipped.
            foreach (string name in new[] { "StaffFireball", "PT_BombEmber" })
            {
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (drop == null)
                    continue;
                Projectile proj = drop.m_itemData.m_shared.m_attack?.m_attackProjectile?.GetComponent<Projectile>();
                GameObject blast = proj != null ? proj.m_spawnOnHit : null;
                if (blast != null && blast.GetComponent<Aoe>() != null)
                    return (blast, drop.m_itemData.Clone());
            }
            return null;
        }

        /// <summary>
        /// The boss checks of the halls, each section chosen by its flag; the star cap, the
        /// difficulty preset and the view range are put back afterwards.
        /// </summary>
        private static IEnumerator HmBossStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The view range is raised for the test and cleared again in the finally block.
            Tunables.TestSet("hmap.view", 10000f);
            // -1 marks a setting that doesn't exist, so the finally block leaves it alone.
            int maxStars0 = RarityRoll.MaxStars != null ? RarityRoll.MaxStars.Value : -1;
            int preset0 = DifficultyPreset.Chosen != null ? DifficultyPreset.Chosen.Value : -1;
            try
            {
                // Sections run in a fixed order; the clones section runs without yielding.
                if (BossSelected("clones"))
                    HmBossClones();
                if (BossSelected("top"))
                    yield return HmBossTop(p);
                if (BossSelected("hildir"))
                    yield return HmBossHildir(p);
                // One call covers both flags, with each passed on separately.
                if (BossSelected("empty") || BossSelected("preset"))
                    yield return HmBossEmpty(p, BossSelected("empty"), BossSelected("preset"));
            }
            finally
            {
                Tunables.TestSet("hmap.view", default(float?));
                if (RarityRoll.MaxStars != null && maxStars0 >= 0)
                    RarityRoll.MaxStars.Value = maxStars0;
                // The preset is written back and laid out again only when a section changed it.
                if (DifficultyPreset.Chosen != null && preset0 >= 0 && DifficultyPreset.Chosen.Value != preset0)
                {
                    DifficultyPreset.Chosen.Value = preset0;
                    DifficultyPreset.Lay();
                }
                Player pl = Player.m_localPlayer;
                // The teleport back happens only when an arena position is known.
                if (pl != null && arena.HasValue && pl.transform.position.y > 3000f)
                    pl.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                // The summary is printed inside finally, so it appears even if a section throws.
                Line("  hmapboss: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }
    }
}
