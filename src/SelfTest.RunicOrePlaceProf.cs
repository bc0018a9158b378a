/*
 * Three coroutine steps of the self-test run here, each yielding waits, screenshots and arena
 * moves while it reports through Line. Each step opens error capture with ErrStart and closes it
 * with ErrStop, counts failed Check calls in a local bad counter and ends with one summary line.
 * The ore step drops two heaps and photographs them. The placement step tours the world's veins
 * and checks each one. The numbers step sets trained rows, checks the crafter's and miner's
 * figures, mines spawned veins and checks the loot catalog and anvil icon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Drops a heap of bog scrap beside one of iron scrap, checks the size of their models and takes a shot of both.</summary>
        static IEnumerator RunicOreStep(Player p) {
            // ErrStart is paired with an ErrStop call on every exit of this step, including the
            // early yield break.
            ErrStart();
            int bad = 0;
            yield return ToArena(p);

            // Pins the time of day at 0.5 of the cycle so the screenshot's lighting does not
            // depend on when the test runs; it is released after the shot.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            // Auto pickup is switched off so the player does not collect the heaps before they are
            // measured, and the earlier setting is restored at the end.
            bool wasPickup = Player.m_enableAutoPickup;
            Player.m_enableAutoPickup = false;

            // the bog scrap's model is half the size of the iron scrap's
            var iv = ObjectDB.instance.GetItemPrefab("IronScrap").transform;
            var bv = ObjectDB.instance.GetItemPrefab("PT_OreBogScrap").transform;
            // Compares the x scale of each prefab's first child. If either prefab has no children
            // the ratio is 0 and the check fails. For example, 0.5 against 1.0 gives 0.50, which
            // passes, since the tolerance accepts only values strictly between 0.49 and 0.51.
            float sizeRatio = iv.childCount > 0 && bv.childCount > 0 ? bv.GetChild(0).localScale.x / iv.GetChild(0).localScale.x : 0f;
            Check(Mathf.Abs(sizeRatio - 0.5f) < 0.01f, "bog scrap model scale vs iron scrap: " + sizeRatio.ToString("F2"), ref bad);

            // one heap of iron scrap beside one of bog scrap, a little ahead
            var ch = p.transform.forward;
            var right = p.transform.right;
            var place = p.transform.position + ch * 2.2f;
            // The heaps land 2.2 m ahead of the player and 1.2 m apart along the player's right
            // axis, each released ArenaBumpsMax above its spot.
            var good = Drop("IronScrap", place - right * 0.6f + Vector3.up * ArenaBumpsMax);
            var mine = Drop("PT_OreBogScrap", place + right * 0.6f + Vector3.up * ArenaBumpsMax);
            Check(good != null && mine != null, "both piles dropped", ref bad);
            // If either drop failed, the step reports a single problem and ends without
            // screenshots.
            if (good == null || mine == null) {
                Line("  runicore: 1 problem(s)");
                Line("  errors: " + ErrStop());
                EnvMan.instance.m_debugTimeOfDay = false;
                Player.m_enableAutoPickup = wasPickup;
                yield break;
            }
            // Gives the heaps 1.5 s to come to rest before Lift reads them.
            yield return W(1.5f);
            Line("  on the ground: bog scrap " + Lift(mine).ToString("F2") + ", iron scrap " + Lift(good).ToString("F2"));

            // stood close, looking down at the two heaps, so both models are in the shot
            Move(p, place - ch * 1.6f);
            var look = (place - p.transform.position - Vector3.up * ArenaFlat).normalized;
            p.SetLookDir(look);
            p.m_lookDir = look;
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 0.6f;
            if (p.m_visual != null) p.m_visual.SetActive(false);
            yield return Shot("bog-scrap-size", 1f);

            if (p.m_visual != null) p.m_visual.SetActive(true);
            if (good != null) ZNetScene.instance.Destroy(good);
            if (mine != null) ZNetScene.instance.Destroy(mine);
            EnvMan.instance.m_debugTimeOfDay = false;
            Player.m_enableAutoPickup = wasPickup;
            yield return W(0.1f);
            Line("  runicore: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>Visits the nearest vein of each kind, and a random other one where there are many, and checks that each
        /// has settled, sits inside nothing, does not hang in the air and shows enough of itself.</summary>
        static IEnumerator RunicPlaceStep(Player p) {
            ErrStart();
            int bad = 0;
            int tries = 0;
            // Polls once per real second for up to 90 s until the world key exists; after that the
            // tour runs regardless.
            while (tries < 90 && !WorldKeys.Has("pov_runic_veins_v1")) {
                yield return new WaitForSecondsRealtime(1f);
                tries++;
            }
            var home = p.transform.position;
            var veins = new List<ZDO>();
            // The fixed seed makes the extra vein chosen for each kind repeat from run to run,
            // given the same set of veins.
            var pick = new System.Random(7);

            var defs = Veins.All.Where(v => !Defs.RetiredMaterial(v.Ore)).ToList();
            foreach (var vein in defs) {
                var from = new List<ZDO>();
                int index = 0;
                // The iterative query is called until it returns true, filling the list with every
                // ZDO of this vein's prefab.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(vein.Id, from, ref index)) { }
                // Sorting by distance from the starting position makes the first entry the nearest
                // vein of this kind.
                var fixedOnes = from.OrderBy(z => Vector3.Distance(z.GetPosition(), home)).ToList();
                if (fixedOnes.Count > 0) veins.Add(fixedOnes[0]);

                // where there are more than four, a random one of the others is seen too
                if (fixedOnes.Count > 4) veins.Add(fixedOnes[1 + pick.Next(fixedOnes.Count - 1)]);
            }
            p.m_godMode = true;
            p.m_ghostMode = true;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            var cs = ClutterSystem.instance;
            float wasDistance = cs != null ? cs.m_distance : 0f;
            int inPlace = 0, moved = 0, removed = 0, blocked = 0, floating = 0, done = 0;
            // Id, recorded position and prefab name are captured before any teleport, so the
            // report can compare against the original spot and still name a vein whose ZDO was
            // removed. The name falls back to "?".
            foreach (var v in veins.Select(z => (id: z.m_uid, at: z.GetPosition(),
                                                 name: ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "?")).ToList()) {
                done++;
                // Up to 20 teleport attempts, 0.5 s apart, to 2 m above and 7 m along negative z
                // from the recorded spot; the first success ends the loop.
                for (float t = 0; t < 10; t += 0.5f) {
                    if (p.TeleportTo(v.at + new Vector3(0, 2f, -7f), Quaternion.identity, true)) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                GameObject rock = null;
                // Polls every 0.5 s for up to 70 s. It stops early once the ZDO is gone, or once
                // its instance exists and the settled flag is set; polling is skipped while a
                // teleport is still in progress.
                for (float waited = 0; waited < 70; waited += 0.5f) {
                    yield return new WaitForSecondsRealtime(0.5f);
                    if (!p.IsTeleporting()) {
                        var z = ZDOMan.instance.GetZDO(v.id);
                        if (z == null) break;
                        rock = ZNetScene.instance.FindInstance(z)?.gameObject;
                        if (rock != null && z.GetBool(Veins.SettledKey)) break;
                    }
                }

                // The ZDO is re-read after waiting. If it is gone, the vein counts as removed,
                // which is logged but not counted as a problem.
                var live = ZDOMan.instance.GetZDO(v.id);
                if (live == null) {
                    removed++;
                    Line("  " + done + ". " + v.name + " at " + v.at.ToString("F0") + ": removed (no place)");
                    continue;
                }
                if (rock == null || !live.GetBool(Veins.SettledKey)) {
                    bad++;
                    Line("  " + done + ". " + v.name + " at " + v.at.ToString("F0") + ": did not settle (object " + (rock != null) +
                         ", owner " + live.GetOwner() + ", zone " + ZoneSystem.instance.IsZoneLoaded(v.at) + ", player " +
                         p.transform.position.ToString("F0") + ") ! FAIL");
                    continue;
                }
                // Only horizontal drift counts. For example, recorded at x 100, z 200 and now at
                // 100.3, 200.4 gives exactly 0.5, which still counts as in place.
                float slide = Vector2.Distance(new Vector2(v.at.x, v.at.z), new Vector2(live.GetPosition().x, live.GetPosition().z));
                if (slide > 0.5f) moved++; else inPlace++;

                // the vein must sit inside nothing, must not hang in the air and must show enough of itself
                var blockers = Veins.Blockers(rock, out float air, out float shown);
                bool covered = blockers.Length == 0;
                bool reachable = !(air > 0.05f) && !(shown < 0.35f);
                if (!covered) blocked++;
                if (!reachable) floating++;
                Line("  " + done + ". " + v.name + " " + WorldGenerator.instance.GetBiome(rock.transform.position) + " at " + rock.transform.position.ToString("F0") +
                     (slide > 0.5f ? " moved " + slide.ToString("F0") + " m" : "") +
                     ", air " + air.ToString("F2") + ", shown " + (shown * 100f).ToString("F0") + "%" +
                     (covered ? "" : ", inside: " + blockers) + (!(covered && reachable) ? " ! FAIL" : ""));
                // A vein that is both blocked and floating still adds only one problem.
                if (!covered || !reachable) bad++;

                // Flattened direction from the player to the rock. Within 0.1 m horizontally it
                // falls back to world forward, so normalizing never divides by nearly zero.
                var face = rock.transform.position - p.transform.position;
                face.y = 0;
                face = face.sqrMagnitude > 0.01f ? face.normalized : Vector3.forward;
                // The shot is taken from 4.5 m back and 0.8 m up, tilted slightly down, with the
                // camera at 2.5 and the player hidden.
                Move(p, rock.transform.position - face * 4.5f + Vector3.up * 0.8f);
                p.transform.rotation = Quaternion.LookRotation(face);
                var look = (face - Vector3.up * 0.25f).normalized;
                p.SetLookDir(look);
                p.m_lookDir = look;
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 2.5f;
                if (p.m_visual != null) p.m_visual.SetActive(false);
                yield return Shot("place-" + done + "-" + v.name, 1.5f);
                if (p.m_visual != null) p.m_visual.SetActive(true);
            }
            // Restores the player's position, the time of day, god and ghost mode and the clutter
            // distance saved before the tour.
            Move(p, home);
            EnvMan.instance.m_debugTimeOfDay = false;
            p.m_godMode = false;
            p.m_ghostMode = false;
            if (cs != null) cs.m_distance = wasDistance;
            Line("  visited " + done + ": in place " + inPlace + ", moved " + moved + ", removed " + removed + ", blocked " + blocked +
                 ", floating " + floating);
            // done equals the number of veins gathered, extras included. This fails if nothing
            // settled and was checked, or if kinds with no vein found leave fewer visits than
            // kinds.
            Check(done >= defs.Count && inPlace + moved > 0, "veins visited " + done, ref bad);
            yield return W(0.1f);
            Line("  runicplace: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>Checks the crafter's and the miner's numbers under trained rows, that a hit with the unusual ore chance at 100%
        /// yields the vein's unusual ore, and that the loot catalog and the anvil icon are loaded.</summary>
        static IEnumerator RunicProfStep(Player p) {
            ErrStart();
            int bad = 0;
            // The first three rows are limited to rune crafting through Overs, the overdraft row
            // has no limit, and the extra chance row applies only to unusual ore.
            var rune = new[] { Subject.RuneCraft };
            Rows(new Mod(Stat.CritChance, 0.11f, false) { Overs = rune },
                 new Mod(Stat.CostPct, -0.11f, false) { Overs = rune },
                 new Mod(Stat.CapacityFlat, 1f, false) { Overs = rune },
                 new Mod(Stat.PotentialOverdraft, 1f, false),
                 new Mod(Stat.ExtraChance, 0.11f, false) { Overs = new[] { Subject.UnusualOre } });
            // Half a second for the rows to reach the computed stats.
            yield return W(0.5f);

            // the crafter's own numbers behind those rows
            var c = Craft.Me();
            // The expected crit is 0.16, while the row adds 0.11.
            Check(Mathf.Abs(c.Crit - 0.16f) < 0.001f && Mathf.Abs(c.Cut - 0.11f) < 0.001f
                  && c.ExtraSlots == 1 && c.Overdraft, $"crafter: crit {c.Crit:0.00}, cut {c.Cut:0.00}, extra slot {c.ExtraSlots}, Last Touch {c.Overdraft}", ref bad);

            // the miner's chance of an unusual ore per hit
            float miner = OreBonus.MinerChance();
            Check(Mathf.Abs(miner - 0.11f) < 0.001f, "Miner unusual ore chance per hit " + miner.ToString("0.00"), ref bad);

            // the unusual ore rows must not count as extra ore
            var onPit = Progress.Current.Stats;
            // Reads extra chance for plain ore. It must stay zero, which shows the Overs limit
            // keeps the unusual ore row out.
            float ex = onPit.Get(Stat.ExtraChance, Subjects.Of(new[] { Subject.Ore }).Slotted());
            Check(Mathf.Abs(ex) < 0.0001f, "unusual ore rows do not leak into extra ore: " + ex.ToString(), ref bad);

            // the forging cost with the trained cut
            var cost = PotentialCost.Of(3, c.Cut, c.Crit, 0, c.Overdraft);
            // The label's product is 16.02, while the check requires Normal to be exactly 17.
            Check(cost.Normal == 17, "forge with one alloy costs (15+3)×0.89 -> " + cost.Normal, ref bad);

            // with the unusual ore chance at 100% each hit must yield the vein's unusual ore
            Rows(new Mod(Stat.ExtraChance, 1f, false) { Overs = new[] { Subject.UnusualOre } });
            yield return W(0.4f);
            yield return ToArena(p);
            var alloys = new[] { (vein: "PT_VeinRunebearingCopper", want: "PT_OreRunebearingCopper"),
                                 (vein: "MineRock_Tin", want: "PT_OreHeavyTin|PT_OreScarletTin") };

            int at = 0;
            foreach (var v in alloys) {
                var wanted = v.want.Split('|');
                // The first rock is 1.5 m to the left of a point 3 m ahead, and the second 1.5 m
                // to the right.
                var from = p.transform.position + p.transform.forward * 3f + p.transform.right * (at * 3f - 1.5f);
                at++;
                // Spawned with Object.Instantiate and removed through ZNetScene.Destroy after
                // checking.
                var rock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(v.vein), from, Quaternion.identity);
                yield return W(0.8f);
                // Instance ids of all existing drops are recorded so that only drops created by
                // the hit are counted.
                var snap = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(x => x.GetInstanceID()));
                int had = ((Humanoid)p).GetInventory().GetAllItems().Where(x => x.m_dropPrefab != null && wanted.Contains(x.m_dropPrefab.name)).Sum(x => x.m_stack);
                const float MinerRank = 5f;
                var hit = new HitData();
                // Tier 5 with pickaxe damage 5, attributed to the player whose rows were just set.
                hit.m_point = from + Vector3.up * 0.5f;
                hit.m_toolTier = 5;
                hit.m_damage.m_pickaxe = MinerRank;
                hit.SetAttacker(p);
                rock.GetComponent<Destructible>().Damage(hit);
                yield return W(2.5f);
                var fresh = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(x => !snap.Contains(x.GetInstanceID())).
                    Select(x => x.m_itemData.m_dropPrefab.name).ToList();
                // a drop that the player already picked up counts too
                var held = ((Humanoid)p).GetInventory().GetAllItems().Where(x => x.m_dropPrefab != null && wanted.Contains(x.m_dropPrefab.name)).ToList();
                if (held.Sum(x => x.m_stack) > had) fresh.AddRange(held.Select(x => x.m_dropPrefab.name));
                // A '|' in the wanted name lists alternatives, so either tin ore passes for the
                // tin vein.
                Check(fresh.Any(f => wanted.Contains(f)), v.vein + " hit at 100%: " + (fresh.Count > 0 ? string.Join(",", fresh) : "nothing"), ref bad);
                if (rock != null) ZNetScene.instance.Destroy(rock);
            }
            Rows();
            // Waits ArenaBumpsMax seconds after the bare Rows() call before the catalog checks.
            yield return W(ArenaBumpsMax);

            // Each affix id must resolve in the catalog.
            foreach (var affix in new[] { "weapon.fire-penetration", "ring.poison-penetration", "weapon.damage-vs-burning", "ring.damage-vs-shocked" })
                Check(Loot.LootCatalog.Find(affix) != null, "affix loaded: " + affix, ref bad);
            // Any catalog problem fails the step, and the first one is quoted.
            Check(Loot.LootCatalog.Problems.Count == 0, "catalog problems: " + Loot.LootCatalog.Problems.Count +
                  (Loot.LootCatalog.Problems.Count > 0 ? " " + Loot.LootCatalog.Problems[0] : ""), ref bad);
            var anvilPiece = Anvil.Prefab.GetComponent<Piece>();
            // The anvil piece's icon must have a texture named exactly PT_RunicAnvil_icon.
            Check(anvilPiece.m_icon != null && anvilPiece.m_icon.texture != null &&
                  anvilPiece.m_icon.texture.name == "PT_RunicAnvil_icon", "anvil icon " + anvilPiece.m_icon?.texture?.name, ref bad);
            yield return W(0.1f);
            Line("  runicprof: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // One of the item, let fall in the world at the spot; null when the game has no such item.
        private static GameObject Drop(string id, Vector3 at)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            return prefab != null ? UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity) : null;
        }

        // How high the dropped item rests above the ground under it.
        private static float Lift(GameObject go) =>
            ZoneSystem.instance.GetGroundHeight(go.transform.position, out float ground) ? go.transform.position.y - ground : 0f;
    }
}
