/*
 * Runs in-game self-checks as coroutines, each yielding waits so the world can load, spawn or tick
 * between actions. Each test zeroes its own failure counter (acBad, ebad or exBad) and records
 * results through a matching helper that prints a line and bumps that counter. It ends with a
 * summary that includes what ErrStop returns for the window ErrStart opened. Shared helpers read
 * ground height, find the nearest location of a kind, teleport and wait for the zone, and plant or
 * sweep objects. The crypt, coast and execute tests change player, world-key and creature state,
 * and put back what they touched before returning home.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PassiveTree.Bridge;
using PassiveTree.Build;
using PassiveTree.Campaign;
using PassiveTree.Data;
using PassiveTree.Encounters;
using PassiveTree.Gems;
using PassiveTree.Gems.Behaviours;
using PassiveTree.Loot;
using PassiveTree.Mapping;
using PassiveTree.Progress;
using PassiveTree.Social;
using PassiveTree.Totems;
using PassiveTree.UI;
using PassiveTree.World;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator EtherealShare1206Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // Collects every catalogued gem flagged as an ethereal volley. The check below needs
            // at least three, each within 0.0001 of 1.0, so a gem at 0.65 fails it.
            List<GemDef> volleys = GemCatalog.All.Where(g => g.EtherealVolley).ToList();
            Ac(volleys.Count >= 3 && volleys.All(g => Math.Abs(g.WeaponDamage - 1f) < 0.0001f),
                "ethereal volleys at full weapon damage: " + string.Join(", ", volleys.Select(g => g.Id + " " + g.WeaponDamage.ToString("P0")).ToArray()));
            // Named volleys are checked one by one so a missing id shows as its own failure. A
            // null def prints blanks through the null-conditional reads instead of throwing.
            foreach (string id in new[] { "tech-fan-of-knives", "tech-barrage", "tech-scatter-bolt" })
            {
                GemDef def = GemCatalog.Find(id);
                Ac(def != null && def.EtherealVolley && Math.Abs(def.WeaponDamage - 1f) < 0.0001f,
                    string.Format("{0}: marked {1}, weapon damage {2:P0} (want 100%)", id, def?.EtherealVolley, def?.WeaponDamage));
            }
            // The throws must not be flagged as volleys themselves and must keep 0.65 within
            // 0.0001, so a throw raised to 1.0 fails here.
            foreach (string id in new[] { "tech-axe-throw", "tech-club-throw" })
            {
                GemDef def = GemCatalog.Find(id);
                Ac(def != null && !def.EtherealVolley && Math.Abs(def.WeaponDamage - 0.65f) < 0.0001f,
                    string.Format("{0}: not an ethereal volley of its own, weapon damage {1:P0} (want 65%)", id, def?.WeaponDamage));
            }
            GemDef splinters = GemCatalog.Find("tech-steel-splinters");
            // Tags is a bit set, so the Ethereal bit is tested by masking. A missing gem counts as
            // untagged, and the check below then fails on the null.
            bool etherealTag = splinters != null && (splinters.Tags & Tag.Ethereal) != 0;
            // The ?? keeps Contains from throwing on a gem with no text. The match is
            // case-sensitive, so only a lowercase "ethereal" fails the check.
            Ac(splinters != null && !etherealTag && !(splinters.Text ?? "").Contains("ethereal"),
                string.Format("Steel Splinters: tag Ethereal {0}, text «{1}»", etherealTag, splinters == null ? "" : splinters.Text ?? ""));
            // Builds a fresh rank-1 Fan of Knives item with a new Iid and renders its tooltip
            // card, so the test reads the card's formatted value rather than the catalogue number.
            GemText.GemCard card = ItemTooltip.GemCardProbe(GemItems.ItemOf(new GemInstance
            {
                Def = GemCatalog.Find("tech-fan-of-knives"),
                Iid = GemInstance.NewIid(),
                Rank = 1,
                Rev = 3
            }));
            // Metric keys may carry markup, so each key is stripped before it is compared with the
            // localised label. With no card or no matching row, shown stays null and the check
            // fails.
            string shown = card?.Metrics.FirstOrDefault(kv => ItemTooltip.StripTags(kv.Key) == L.Id("gem.card.weapon-damage", "Weapon damage")).Value;
            Ac(shown == "100%", "Fan of Knives' card: weapon damage «" + shown + "» (want 100%)");
            yield return null;
            // acBad was zeroed at the start, so this count holds only this test's failures.
            Line("  etherealshare1206: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Shaped as a Harmony prefix. For the local player it stores EvasionForecast's predicted
        /// health damage in evasionPredicted, sets the patched method's result to false and returns
        /// false, so the original body is skipped. For any other character it returns true and the
        /// original runs unchanged.
        /// </summary>
        private static bool EvasionForecastProbe(Character player, HitData hit, Character attacker, StatSet stats, ref bool __result)
        {
            if (player != Player.m_localPlayer)
            {
                return true;
            }
            evasionPredicted = EvasionForecast.HealthDamage((Player)player, hit, attacker, stats);
            __result = false;
            return false;
        }

        /// <summary>
        /// Delegates wholly to Evasion534Step, so it passes or fails exactly as that step does.
        /// </summary>
        private static IEnumerator EvasionDecayStep(Player p)
        {
            yield return Evasion534Step(p);
        }

        /// <summary>
        /// Records one events check: a failure bumps ebad, which Events1112 reports, and every
        /// check prints its text with PASS or ! FAIL appended.
        /// </summary>
        private static void ECheck(bool ok, string text)
        {
            if (!ok)
            {
                ebad++;
            }
            Line("  " + text + (ok ? " PASS" : " ! FAIL"));
        }

        /// <summary>
        /// Runs one events body with ebad reset, between ErrStart and ErrStop. The body is yielded,
        /// so the summary waits until it finishes and counts only that body's ECheck failures.
        /// </summary>
        private static IEnumerator Events1112(Player p, string what, Func<Player, IEnumerator> body)
        {
            ErrStart();
            ebad = 0;
            yield return body(p);
            Line("  " + what + ": " + (ebad == 0 ? "OK" : ebad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Returns the game's ground height at the point's x and z. With no ZoneSystem, or when
        /// GetGroundHeight reports none, it falls back to the point's own y, so asking at (x, 1000,
        /// z) over missing ground gives 1000.
        /// </summary>
        private static float GroundUnder(Vector3 at)
        {
            float height;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(at, out height))
            {
                return at.y;
            }
            return height;
        }

        /// <summary>
        /// Scans every registered location instance and keeps the one whose prefab name passes the
        /// filter and lies nearest on the XZ plane. Height is ignored, ties keep the earlier one,
        /// and null comes back when nothing matches.
        /// </summary>
        private static ZoneSystem.LocationInstance? NearestPlaceLike(Player p, Func<string, bool> name)
        {
            ZoneSystem.LocationInstance? nearest = null;
            float best = float.MaxValue;
            foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (place.m_location != null && name(place.m_location.m_prefabName))
                {
                    float distance = Utils.DistanceXZ(place.m_position, p.transform.position);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = place;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Teleports, then polls every 0.5 s while the teleport is running or the zone under the
        /// player is unloaded. It gives up after 120 polls (60 s of counted waits) and then always
        /// waits a further 3 s.
        /// </summary>
        private static IEnumerator Arrive(Player p, Vector3 at)
        {
            p.TeleportTo(at, p.transform.rotation, true);
            for (float t = 0f; t < 60f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); t += 0.5f)
            {
                yield return W(0.5f);
            }
            yield return W(3f);
        }

        /// <summary>
        /// Instantiates one object for each name in Wild that the scene has a prefab for, spread on
        /// a spiral around centre and dropped onto the ground. Names with no prefab are skipped
        /// without advancing n, so they leave no gap in the layout.
        /// </summary>
        private static List<GameObject> Plant(Vector3 centre, float radius)
        {
            List<GameObject> planted = new List<GameObject>();
            int n = 0;
            foreach (string name in Wild)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    continue;
                }
                float angle = n * 2.4f;
                // % binds like *, so this is 3 + (n*1.7) % radius. With radius 5, n = 3 gives 5.1
                // % 5 = 0.1 and a distance of 3.1, so every object lies between 3 and 3 + radius
                // metres out.
                float distance = 3f + n * 1.7f % radius;
                n++;
                Vector3 pos = centre + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                pos.y = GroundUnder(pos);
                // The returned list is what Sweep takes to remove these objects again.
                planted.Add(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, angle * 57f, 0f)));
            }
            return planted;
        }

        /// <summary>
        /// Removes the objects in a list such as Plant returns. Entries already destroyed compare
        /// equal to null under Unity's rules and are skipped.
        /// </summary>
        private static void Sweep(List<GameObject> list)
        {
            foreach (GameObject go in list)
            {
                if (go == null)
                {
                    continue;
                }
                ZNetView view = go.GetComponent<ZNetView>();
                // Networked objects are claimed first so ZNetScene.Destroy acts as owner; objects
                // without a valid view are destroyed locally.
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        /// <summary>
        /// Feeds UnderHalls the ground point and other players' points. As the messages state, 0
        /// means on the ground, 1 means up in the halls and -1 means outside the zone.
        /// </summary>
        private static IEnumerator HallSpawn1203(Player p)
        {
            Vector3 ground = p.transform.position;
            // Fixing y at 30 puts the dungeon point below exactly 5000 above this ground, matching
            // the "5000 + ground" in its check.
            ground.y = 30f;
            Vector3 near = ground + new Vector3(10f, 0f, -12f);
            Vector3 rooms = new Vector3(ground.x + 5f, 4402f, ground.z);
            Vector3 oaths = new Vector3(ground.x - 20f, 5451f, ground.z + 20f);
            Vector3 dungeon = new Vector3(ground.x, 5030f, ground.z);
            // This point is 40 m off on X alone and must fall outside the zone. The near point, 10
            // m and 12 m off (about 15.6 m), must stay inside.
            Vector3 far = new Vector3(ground.x + 40f, 20f, ground.z);
            ECheck(SpawnDensity.UnderHalls(ground, near) == 0, "a player on the ground counts as on the ground");
            ECheck(SpawnDensity.UnderHalls(ground, rooms) == 1 && SpawnDensity.UnderHalls(ground, oaths) == 1, "players in the room maps and the Halls of Oaths count as up in the halls");
            ECheck(SpawnDensity.UnderHalls(ground, dungeon) == 0, "a player in a game dungeon (5000 + ground) keeps vanilla spawns");
            ECheck(SpawnDensity.UnderHalls(ground, far) == -1, "a player 40 m away on X is outside the zone, as the game's InsideZone says");
            // Reaches the nested patch class by name. If the lookup finds nothing, prefix is null
            // and the step skips instead of invoking.
            MethodInfo prefix = AccessTools.Method(AccessTools.Inner(typeof(SpawnDensity), "SpawnSystem_SkipUnderHalls"), "Prefix");
            SpawnSystem nearest = null;
            float best = float.MaxValue;
            // Picks the SpawnSystem whose origin is nearest the player on the XZ plane, comparing
            // squared distances so no square root is needed.
            foreach (SpawnSystem system in UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None))
            {
                Vector3 offset = system.transform.position - p.transform.position;
                offset.y = 0f;
                if (offset.sqrMagnitude < best)
                {
                    best = offset.sqrMagnitude;
                    nearest = system;
                }
            }
            if (nearest == null || prefix == null)
            {
                Line("  SKIP no SpawnSystem near the player");
                yield break;
            }
            // Invokes the prefix directly on that system. True lets the original spawn code run,
            // which is what a zone under a player on the ground must do.
            ECheck((bool)prefix.Invoke(null, new object[] { nearest }), "the zone under a player on the ground spawns as before");
        }

        /// <summary>
        /// Walks through reawakening a sunken crypt. It finds the nearest crypt and teleports
        /// beside it, then finds a door that DungeonReawaken maps to an entrance. It checks the
        /// gate's hover and Shift+E, first without the rune and then with it, with the crypt's
        /// world key unset and then set.
        /// </summary>
        private static IEnumerator Crypt1112(Player p)
        {
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            ZoneSystem.LocationInstance? crypt = NearestPlaceLike(p, n => n.StartsWith("SunkenCrypt", StringComparison.Ordinal));
            if (!crypt.HasValue)
            {
                ECheck(false, "a sunken crypt in this world");
                yield break;
            }
            Vector3 home = p.transform.position;
            Vector3 beside = crypt.Value.m_position + new Vector3(9f, 0f, 0f);
            // Stands the player 9 m east of the crypt origin and 3 m above the generator's terrain
            // there. Without a WorldGenerator, the crypt's own y is used instead.
            beside.y = (WorldGenerator.instance?.GetHeight(beside.x, beside.z) ?? crypt.Value.m_position.y) + 3f;
            yield return Arrive(p, beside);
            Door gate = null;
            Teleport way = null;
            // Polls up to 40 times at 0.5 s (about 20 s) for the gate to load. It wants a door
            // within 20 m on XZ, below y 3000, that DungeonReawaken resolves to an entrance
            // Teleport.
            for (int i = 0; i < 40 && gate == null; i++)
            {
                foreach (Door door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                {
                    if (door != null && Utils.DistanceXZ(door.transform.position, crypt.Value.m_position) < 20f && door.transform.position.y < 3000f)
                    {
                        Teleport entrance = DungeonReawaken.EntranceOf(door);
                        if (entrance != null)
                        {
                            gate = door;
                            way = entrance;
                            break;
                        }
                    }
                }
                if (gate == null)
                {
                    yield return W(0.5f);
                }
            }
            ECheck(gate != null, string.Format("the crypt's iron gate is its entrance ({0} at {1:0},{2:0}{3})",
                crypt.Value.m_location.m_prefabName, crypt.Value.m_position.x, crypt.Value.m_position.z, gate != null ? ", gate " + gate.name : ""));
            // Even without a gate the player is sent home before the step ends.
            if (gate == null)
            {
                yield return Arrive(p, home + Vector3.up);
                yield break;
            }
            // Places the player 2 m from the gate, on the line toward where they stand and lifted
            // 0.3 m, then waits a second before reading the hover.
            Move(p, gate.transform.position + (p.transform.position - gate.transform.position).normalized * 2f + Vector3.up * 0.3f);
            yield return W(1f);
            // This hover is read before Give, so Reawaken text here would mean the offer appears
            // without a rune.
            ECheck(!gate.GetHoverText().Contains("Reawaken"), "no rune in the bag - the gate's hover is the game's own");
            Give(p, "PT_GreatRuneOfAwakening");
            string hover = gate.GetHoverText();
            ECheck(hover.Contains("Reawaken"), "with the rune the gate's hover offers it: " + hover.Replace("\n", " | "));
            // Finds the interior behind the entrance and its world key. Whether that key was
            // already set is kept in had, so the finally block can leave it as found.
            DungeonGenerator gen = Dungeons.InteriorOf(way.transform.position, out Bounds bounds, out string key);
            bool had = WorldKeys.Has(key);
            // The gate's networked state is saved so the uncleared Shift+E check can show the gate
            // was left unchanged.
            int state = gate.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0);
            if (had)
            {
                // Removing the key makes the crypt read as uncleared for the first interaction.
                WorldKeys.Remove(key);
            }
            // Stands for Shift+E, as the message says. At an uncleared crypt it must report
            // handled yet keep the single rune and leave the state as saved.
            bool handled = gate.Interact(p, false, true);
            int runes = CountOf(p, "PT_GreatRuneOfAwakening");
            ECheck(handled && runes == 1 && gate.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state, 0) == state,
                string.Format("Shift+E at an uncleared crypt's gate: handled {0}, rune kept {1}, gate untouched", handled, runes));
            // Setting the key marks the crypt cleared, so the second interaction must spend the
            // rune.
            WorldKeys.Set(key);
            // Wait is cut to 12 s for this run and restored in finally, which also runs if the
            // iterator throws or is disposed early.
            float wait = DungeonReawaken.Wait;
            DungeonReawaken.Wait = 12f;
            try
            {
                handled = gate.Interact(p, false, true);
                ECheck(handled && CountOf(p, "PT_GreatRuneOfAwakening") == 0,
                    string.Format("Shift+E at a cleared crypt's gate sends the rune: handled {0}, runes left {1}", handled, CountOf(p, "PT_GreatRuneOfAwakening")));
                // Polls up to 15 s for the generator's ZDO to carry a non-empty renew-done mark
                // while Renewing reports nothing in progress. Then it waits 13 s, just past the
                // shortened Wait, before the final check.
                for (int i = 0; i < 30; i++)
                {
                    yield return W(0.5f);
                    if (gen != null && gen.m_nview != null && gen.m_nview.IsValid()
                        && gen.m_nview.GetZDO().GetString("pt.dungeon.renew-done", "").Length > 0
                        && !DungeonReawaken.Renewing(gen))
                    {
                        break;
                    }
                }
                yield return W(13f);
                ECheck(CountOf(p, "PT_GreatRuneOfAwakening") == 0 && gen != null && gen.m_nview.GetZDO().GetString("pt.dungeon.renew-done", "").Length > 0,
                    string.Format("the crypt was reawakened (done mark set {0}), the rune spent ({1} back)",
                        gen?.m_nview.GetZDO().GetString("pt.dungeon.renew-done", "").Length > 0, CountOf(p, "PT_GreatRuneOfAwakening")));
            }
            finally
            {
                DungeonReawaken.Wait = wait;
                // A key that was unset before the test is removed again. A key that was set stays
                // set, because it was set again above.
                if (!had)
                {
                    WorldKeys.Remove(key);
                }
                Clear(p);
            }
            yield return Arrive(p, home + Vector3.up);
        }

        /// <summary>
        /// Searches outward for a coast where WorldGenerator.GetHeight says land but
        /// Encounter.TerrainHeight lies under the sea. It checks that TerrainHeight matches the
        /// loaded ground and that Ground with clearing finds only dry spots. It also checks that a
        /// stall spawned on the sea floor is moved to dry land rather than removed.
        /// </summary>
        private static IEnumerator Ragn1112(Player p)
        {
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            WorldGenerator wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 home = p.transform.position;
            Vector3? spot = null;
            int landSeen = 0;
            int wetSeen = 0;
            // The fixed seed makes the search around each wet spot repeat the same way on every
            // run.
            System.Random rng = new System.Random(2255);
            // Rings grow by 48 m from 64 m to under 4000 m, with points about 16 m apart along
            // each ring. At radius 64 that is ceil(64*6.28/16) = 26 points, 0.25 rad apart. The
            // search stops at the first usable wet spot or after 40 tried.
            for (float radius = 64f; radius < 4000f && !spot.HasValue && wetSeen < 40; radius += 48f)
            {
                for (int k = 0; k < Mathf.CeilToInt(radius * 6.28f / 16f) && !spot.HasValue && wetSeen < 40; k++)
                {
                    float angle = k * 16f / radius;
                    float x = home.x + Mathf.Sin(angle) * radius;
                    float z = home.z + Mathf.Cos(angle) * radius;
                    // Only points the generator puts at least 1.5 m above water count as land. Of
                    // those, only points whose built terrain is more than 1.5 m below water are
                    // wet spots, where the two heights disagree.
                    if (wg.GetHeight(x, z) < water + 1.5f)
                    {
                        continue;
                    }
                    landSeen++;
                    if (Encounter.TerrainHeight(x, z) >= water - 1.5f)
                    {
                        continue;
                    }
                    wetSeen++;
                    Vector3 wet = new Vector3(x, water, z);
                    // A wet spot is kept only if Ground, run around it with clearing on (last
                    // argument true, as in the clearing tries below), finds a spot.
                    if (Encounter.Ground(wet, 96f, 6f, 60, rng, 0.8f, 0f, true).HasValue)
                    {
                        spot = wet;
                    }
                }
            }
            ECheck(spot.HasValue, string.Format("a coast where GetHeight says land and the built terrain is sea, with dry land near (land points looked at {0}, such wet spots {1})", landSeen, wetSeen));
            Vector3 coast = spot.Value;
            Line(string.Format("  spot {0:0},{1:0}: GetHeight {2:0.0}, TerrainHeight {3:0.0}, water {4:0.0}",
                coast.x, coast.z, wg.GetHeight(coast.x, coast.z), Encounter.TerrainHeight(coast.x, coast.z), water));
            // Arrives 40 m above the water over the spot, then turns god mode on again after the
            // teleport.
            yield return Arrive(p, new Vector3(coast.x, water + 40f, coast.z));
            p.SetGodMode(true);
            // The ground there must agree with TerrainHeight within 1.5 m and lie below the water
            // level.
            float floor = GroundUnder(new Vector3(coast.x, 1000f, coast.z));
            ECheck(Mathf.Abs(floor - Encounter.TerrainHeight(coast.x, coast.z)) < 1.5f && floor < water,
                string.Format("the real ground there is the built terrain, under the sea: ground {0:0.0}, TerrainHeight {1:0.0}, GetHeight {2:0.0}",
                    floor, Encounter.TerrainHeight(coast.x, coast.z), wg.GetHeight(coast.x, coast.z)));
            // Samples a 9 by 9 grid at 10 m spacing (81 points), counting only loaded points that
            // report ground. It passes with more than 20 samples and at most a tenth off by over 1
            // m, so 60 samples allow 6.
            int sampled = 0;
            int off = 0;
            float worst = 0f;
            for (float dx = -40f; dx <= 40f; dx += 10f)
            {
                for (float dz = -40f; dz <= 40f; dz += 10f)
                {
                    Vector3 probe = new Vector3(coast.x + dx, 1000f, coast.z + dz);
                    if (ZoneSystem.instance.IsZoneLoaded(probe) && ZoneSystem.instance.GetGroundHeight(probe, out float height))
                    {
                        float diff = Mathf.Abs(height - Encounter.TerrainHeight(probe.x, probe.z));
                        sampled++;
                        if (diff > 1f)
                        {
                            off++;
                        }
                        worst = Mathf.Max(worst, diff);
                    }
                }
            }
            ECheck(sampled > 20 && off <= sampled / 10,
                string.Format("TerrainHeight matches the loaded terrain: {0}/{1} within 1 m (worst {2:0.0} m)", sampled - off, sampled, worst));
            System.Random tries = new System.Random(1112);
            int found = 0;
            int wetFound = 0;
            int uncleared = 0;
            // The first 12 tries, without clearing, are only logged. They draw from the same tries
            // generator, so the clearing tries that follow start from a later random state.
            for (int i = 0; i < 12; i++)
            {
                if (Encounter.Ground(new Vector3(coast.x, 0f, coast.z), 96f, 6f, 30, tries, 0.8f, 0f, false).HasValue)
                {
                    uncleared++;
                }
            }
            Line(string.Format("  Encounter.Ground among the grown coast without clearing: {0}/12 tries found a spot", uncleared));
            for (int i = 0; i < 12; i++)
            {
                Vector3? ground = Encounter.Ground(new Vector3(coast.x, 0f, coast.z), 96f, 6f, 30, tries, 0.8f, 0f, true);
                if (ground.HasValue)
                {
                    found++;
                    Vector3 above = new Vector3(ground.Value.x, 1000f, ground.Value.z);
                    // A found spot counts as wet if its loaded ground is less than 0.3 m above
                    // water; spots in unloaded zones are not judged.
                    if (ZoneSystem.instance.IsZoneLoaded(above) && GroundUnder(above) < water + 0.3f)
                    {
                        wetFound++;
                    }
                }
            }
            ECheck(found > 0 && wetFound == 0, string.Format("Encounter.Ground by the coast: {0} spots, {1} under water", found, wetFound));
            // The RagnStall counters are running totals, so they are saved here and only the
            // differences from this point are judged.
            int moved = RagnStall.Moved;
            int removed = RagnStall.Removed;
            int deferred = RagnStall.Deferred;
            // Spawns the stall on the sea floor at the wet spot. The poll below stops within 20 s
            // once Moved or Removed changes, then 1.5 s more lets the move settle.
            RagnStall stall = RagnStall.SpawnAt(new Vector3(coast.x, floor, coast.z), 0f);
            ECheck(stall != null, "a stall placed under water");
            for (int i = 0; i < 40 && RagnStall.Moved == moved && RagnStall.Removed == removed; i++)
            {
                yield return W(0.5f);
            }
            yield return W(1.5f);
            Line(string.Format("  relocation: moved {0}, removed {1}, deferred {2}",
                RagnStall.Moved - moved, RagnStall.Removed - removed, RagnStall.Deferred - deferred));
            bool alive = stall != null && stall.GetComponent<ZNetView>() != null && stall.GetComponent<ZNetView>().IsValid();
            // Passes only with exactly one move, no removal and a stall whose network view is
            // still valid.
            ECheck(alive && RagnStall.Moved == moved + 1 && RagnStall.Removed == removed,
                string.Format("the stall moved instead of being removed: moved {0}, removed {1}, alive {2}",
                    RagnStall.Moved - moved, RagnStall.Removed - removed, alive));
            if (alive)
            {
                Vector3 kept = stall.GetComponent<ZNetView>().GetZDO().GetPosition();
                // Checks both the networked position and the transform: the record must be dry and
                // more than 1 m from the wet spot on XZ, and the body within 0.6 m of it.
                ECheck(Encounter.Dry(kept, 0f) && Utils.DistanceXZ(kept, coast) > 1f && Utils.DistanceXZ(stall.transform.position, kept) < 0.6f,
                    string.Format("its record and body stand on dry land: {0:0},{1:0}, terrain {2:0.0} (water {3:0.0}), {4:0} m from the wet spot",
                        kept.x, kept.z, Encounter.TerrainHeight(kept.x, kept.z), water, Utils.DistanceXZ(kept, coast)));
                // Claims ownership before Destroy, as Sweep does, so the networked stall is
                // removed.
                stall.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(stall.gameObject);
            }
            yield return Arrive(p, home + Vector3.up);
        }

        /// <summary>
        /// Records one execute check: a failure bumps exBad. Unlike ECheck, the line starts with
        /// PASS or FAIL.
        /// </summary>
        private static void Ex(bool ok, string text)
        {
            if (!ok)
            {
                exBad++;
            }
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        /// <summary>
        /// Resets exBad, the build and the player, moves to the arena, and runs each part through
        /// Safe with its label. Afterwards it clears the build again and reports exBad with the
        /// errors ErrStop returns.
        /// </summary>
        private static IEnumerator Execute1104Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            yield return Safe("execute: thresholds by rarity (rule)", ExRule());
            yield return Safe("execute: fire hits on frozen targets", ExLive(p));
            yield return Safe("instant freeze of burning targets", ExFreeze(p));
            yield return Safe("burning in the ice: no damage while frozen, damage after the thaw", ExIce(p));
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  execute1104: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Expects a 12% base to scale to 12% common, 9% magic, 6% rare and 4% unique, and stars 1,
        /// 3 and 5 to map to magic, rare and unique. Executes(110, 1000, 0.12) must pass since 11%
        /// is under 12%. 130 HP (13%) must not pass, and 0 HP must be left alone.
        /// </summary>
        private static IEnumerator ExRule()
        {
            float common = HitVerdicts.Threshold(0.12f, ItemRarity.Common);
            float magic = HitVerdicts.Threshold(0.12f, ItemRarity.Magic);
            float rare = HitVerdicts.Threshold(0.12f, ItemRarity.Rare);
            float unique = HitVerdicts.Threshold(0.12f, ItemRarity.Unique);
            Ex(Mathf.Abs(common - 0.12f) < 0.0001f && Mathf.Abs(magic - 0.09f) < 0.0001f && Mathf.Abs(rare - 0.06f) < 0.0001f && Mathf.Abs(unique - 0.04f) < 0.0001f,
                string.Format("12% row: common {0:P1}, magic {1:P1}, rare {2:P1}, unique/boss {3:P1} (expected 12% / 9% / 6% / 4%)", common, magic, rare, unique));
            Ex(CreatureStars.Tier(1) == ItemRarity.Magic && CreatureStars.Tier(3) == ItemRarity.Rare && CreatureStars.Tier(5) == ItemRarity.Unique,
                "stars to rarity as loot reads it: 1 magic, 3 rare, 5 unique");
            Ex(HitVerdicts.Executes(110f, 1000f, 0.12f) && !HitVerdicts.Executes(130f, 1000f, 0.12f) && !HitVerdicts.Executes(0f, 1000f, 0.12f),
                "110/1000 HP is executed at 12%, 130/1000 is not, a dead target is not touched");
            yield break;
        }

        /// <summary>
        /// A 12% Execute row with Fire and VsFrozen as its Overs.
        /// </summary>
        private static Mod ExRow()
        {
            return new Mod(Stat.Execute, 0.12f, false) { Overs = new[] { Subject.Fire, Subject.VsFrozen } };
        }

        /// <summary>
        /// An InstantChance row at the given value, with Chill and VsBurning as its Overs.
        /// </summary>
        private static Mod FreezeRow(float v)
        {
            return new Mod(Stat.InstantChance, v, false) { Overs = new[] { Subject.Chill, Subject.VsBurning } };
        }

        /// <summary>
        /// Spawns a Greydwarf 3 m ahead facing the player and sets its health to threshold plus
        /// offset of its maximum. It may raise its rarity or freeze it first, then hits it once
        /// with dmg from the player. It writes dead[i] and what[i] into the caller's arrays for the
        /// caller to read after yielding.
        /// </summary>
        private static IEnumerator ExCase(Player p, bool[] dead, string[] what, int i, float offset, bool frozen, ItemRarity tier, HitData.DamageTypes dmg, bool common = false)
        {
            Vector3 fwd = p.transform.forward;
            Character target = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
            if (target == null)
            {
                dead[i] = false;
                what[i] = "no dummy";
                Ex(false, "a dummy did not spawn");
                yield break;
            }
            yield return W(0.3f);
            // A tier whose value is 0 is left as spawned; other tiers get 1.2 s after Give before
            // the tier is read back.
            if ((int)tier > 0)
            {
                CreatureRarity.Give(target, tier);
                yield return W(1.2f);
            }
            Calm(new List<Character> { target });
            // Clearing the damage modifiers removes resistances and weaknesses, so dmg reaches the
            // target as given.
            target.m_damageModifiers = default(HitData.DamageModifiers);
            // The threshold follows the rarity read back from the creature, not the one requested,
            // unless common forces the 12% base.
            ItemRarity got = HitVerdicts.TierOf(target);
            float threshold = common ? 0.12f : HitVerdicts.Threshold(0.12f, got);
            // For example, a magic target with offset -0.01 starts at 8% of its maximum health,
            // one point under its 9% threshold.
            target.SetHealth((threshold + offset) * target.GetMaxHealth());
            if (frozen)
            {
                target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
            }
            yield return W(0.2f);
            float before = target.GetHealth();
            what[i] = string.Format("{0} ({1} stars) at {2:P1}, threshold {3:P1}", got, CreatureStars.Of(target), before / target.GetMaxHealth(), threshold);
            Line(string.Format("    case {0}: {1}, frozen {2}", i, what[i], DamageNet.Has(target, SEMan.s_statusEffectFrost)));
            // An exception from the hit counts as a failure, and the case still goes on to record
            // and clean up.
            try
            {
                HitData hit = new HitData
                {
                    m_skill = Skills.SkillType.Unarmed,
                    m_point = target.GetCenterPoint(),
                    m_dir = fwd,
                    m_damage = dmg
                };
                hit.SetAttacker(p);
                target.Damage(hit);
            }
            catch (Exception e)
            {
                Ex(false, "hit threw: " + e.Message);
            }
            float after = target != null ? target.GetHealth() : 0f;
            Line(string.Format("    after the hit: health {0:0.#} (dealt {1:0.#}), threshold captured {2:P1}", after, before - after, HitVerdicts.LastThreshold));
            yield return W(0.6f);
            // A target that is destroyed, dead or at zero health counts as dead.
            dead[i] = target == null || target.IsDead() || target.GetHealth() <= 0f;
            // A surviving dummy is destroyed so the next case starts with a fresh one.
            if (target != null && !target.IsDead())
            {
                ZNetScene.instance.Destroy(target.gameObject);
            }
            yield return W(0.2f);
        }
    }
}
