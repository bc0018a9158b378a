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
using PassiveTree.Encounters;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The failure counts of ECheck and Ex.
        private static int ebad, exBad;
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
    }
}
