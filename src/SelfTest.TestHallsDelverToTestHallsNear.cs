/*
 * Runs three coroutine self-tests for the halls dungeons, each printing one ok or FAIL line per
 * check and a summary line at the end. The delver test applies a fixed set of chest and sight
 * modifiers and forces the treasure tunable. It then enters a halls run and checks the loot
 * context, delver marks and exits, room pickables and chest marking, and a finally block undoes
 * the setup. The damage test checks a Mirror ghost's reflected hit and the creature level ladders,
 * and compares spawned creatures against each other using MainHit and Same. The near test checks
 * how entrances are placed beside a point, how a made zone waits for its site, and that a vegvisir
 * reveals that site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Every setup step before the try block is undone in the finally block, so the undo also
        /// runs on the early yield break when no run exists.
        /// </summary>
        private static IEnumerator TestHallsDelver(Player p)
        {
            ErrStart();
            // acBad is zeroed here and read only in the finally summary, so problems from an
            // earlier test do not leak into this test's result line.
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);
            // The loot check below expects quantity of at least 1.49 and rarity of at least 0.39,
            // which are just under 1 + 0.5 and 0.4 to allow for float slack.
            Rows(new[]
            {
                new Mod(Stat.ChestQuantityPct, 0.5f, false),
                new Mod(Stat.ChestRarityPct, 0.4f, false),
                new Mod(Stat.DungeonPickupExtraChance, 1f, false),
                new Mod(Stat.ChestSight, 1f, false),
                new Mod(Stat.TreasureMap, 1f, false),
                new Mod(Stat.WayOut, 1f, false),
                new Mod(Stat.ReturnPath, 1f, false),
                new Mod(Stat.Breadcrumbs, 1f, false),
                new Mod(Stat.DungeonSight, 1f, false)
            });
            // Forcing treasure.chance to 1 makes the chest rolls deterministic; the finally block
            // sets it back to null.
            Tunables.TestSet("treasure.chance", 1f);
            yield return W(0.5f);
            try
            {
                HallsRun run = null;
                var gate = HGate(p, 30);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, false);
                // p is re-read after entering, and the steps after this read Player.m_localPlayer
                // directly rather than the player passed in.
                p = Player.m_localPlayer;
                run = HallsRun.Mine;
                if (run == null)
                {
                    Ac(false, "no run");
                    yield break;
                }
                // The context is built as a dungeon-chest roll at the run's level and position,
                // and its Quantity and Rarity are what the masteries check reads.
                LootDrops.Context ctx = EncounterLoot.Context(p, "delver-test", p.transform.position, run.Level, 0f, 0f, "dungeon-chest");
                Ac(ctx.Quantity >= 1.49f && ctx.Rarity >= 0.39f,
                    "a halls chest roll reads the chest masteries: quantity x" + ctx.Quantity.ToString("0.00") + ", rarity +" + ctx.Rarity.ToString("0.00"));
                // Picks the first trial whose room layout has an untagged pickable part. If none
                // has one, FirstOrDefault yields the default, inLayout counts that layout, and the
                // standing-pickables check below accepts zero.
                var trial = HallsDefs.Trials.FirstOrDefault(t => run.LayoutOf(HallsRooms.Kind.Room, t).Parts.Any(x => x.Tag == null && HallsRun.Pickable(x.Prefab)));
                var layout = run.LayoutOf(HallsRooms.Kind.Room, trial);
                var inLayout = layout.Parts.Count(x => x.Tag == null && HallsRun.Pickable(x.Prefab));
                Line("  room with pickables: " + HallsDefs.TrialKey(trial) + ", " + inLayout + " in its layout ("
                    + string.Join(AgComma, layout.Parts.Where(x => HallsRun.Pickable(x.Prefab)).Select(x => x.Prefab).Distinct()) + ")");
                // Stages a route of the chosen trial followed by Seals for the current player's id
                // and name, then moves into that room.
                run.TestStage(HRoute(1, new[] { trial, Trial.Seals }), 0, p.GetPlayerID(), p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return W(4f);

                var at = Player.m_localPlayer.transform.position;
                // All delver readings are taken from the player's position inside the room. The
                // exit point must lie within 2.5 m of the run's first Back prop, at least two
                // openings must be found, and a dungeon id must exist.
                var marks = HallsDelver.Marks(at, 80f).ToList();
                var exit = HallsDelver.ExitPoint(at);
                var openings = HallsDelver.Openings(at).Count();
                var back = HProps(run, PropKind.Back).FirstOrDefault();
                Ac(marks.Count > 0 && exit.HasValue && back != null && Vector3.Distance(exit.Value, back.transform.position) < 2.5f && openings >= 2 && HallsDelver.DungeonId(at) != null,
                    string.Format("Chest Sight sees {0} halls sources; Way Out / Return Path lead to the way back ({1} m); Breadcrumbs mark {2} openings; once-per-dungeon id {3}",
                        marks.Count,
                        exit.HasValue && back != null ? Vector3.Distance(exit.Value, back.transform.position).ToString("0.0") : "-",
                        openings,
                        HallsDelver.DungeonId(at)));

                // Counts the scene's pickables near the player, not layout entries, so this
                // confirms that the layout actually produced objects.
                var standing = RoomPickables();
                Ac(inLayout == 0 || standing.Count > 0, "the room's pickables are the real thing: " + standing.Count + " standing (" + inLayout + " in the layout)");
                if (standing.Count > 0)
                {
                    var pk = standing[0];
                    var pkAt = pk.transform.position;
                    // Item stacks are summed rather than slots counted, so a pick that adds to an
                    // existing stack still raises the total.
                    var before = Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_stack);
                    Ac(Gathering.IsDungeonLoot(pk), "a pickable in the halls counts as dungeon loot");
                    Move(Player.m_localPlayer, pk.transform.position + Vector3.up * 0.3f);
                    yield return W(0.4f);
                    var picked = pk.Interact(Player.m_localPlayer, false, false);
                    yield return W(2.5f);
                    // Drops within 3 m of the pickable are added to the count, so an item that
                    // fell to the ground instead of going into the inventory still counts. With
                    // the extra-pickup chance at 1, after should exceed before.
                    var after = Player.m_localPlayer.GetInventory().GetAllItems().Sum(i => i.m_stack)
                        + Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && Vector3.Distance(d.transform.position, pkAt) < 3f);
                    Ac(picked && after > before, "it is picked as in the game (" + before + " -> " + after + " items with what fell; the extra-dungeon-loot chance forced)");
                    // Restaging to a Seals then Watch route moves the player into a fresh room,
                    // where the earlier pickable should no longer be near.
                    run.TestStage(HRoute(1, new[] { Trial.Seals, Trial.Watch }), 0, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName());
                    yield return HIntoRoom(run, 25f);
                    yield return W(4f);
                    // The original pickable must not appear among the pickables within 40 m of the
                    // new position.
                    Ac(RoomPickables().Count(x => x == pk) == 0, "the room's pickables go with the room");
                    yield return HSolve(Player.m_localPlayer, run, 120f);
                    yield return W(1.5f);
                    var chests = HProps(run, PropKind.Chest);
                    // Treasure Map needs a second chest to mark, so with fewer than two chests the
                    // check becomes an informational line.
                    if (chests.Count >= 2)
                    {
                        // Opens the first chest's position as a Treasure Map trigger, then counts
                        // the marks within 120 m whose third tuple item is set.
                        HallsDelver.ChestOpened(run, chests[0].transform.position);
                        var marked = HallsDelver.Marks(Player.m_localPlayer.transform.position, 120f).Count(x => x.Item3);
                        Ac(marked >= 1, "Treasure Map: opening a halls chest marks another (" + marked + " marked)");
                    }
                    else
                    {
                        Line("  (Treasure Map: " + chests.Count + " chest in this room - nothing else to mark)");
                    }
                }

                // Re-reads the local player's position on every call, so the same local function
                // follows the player from one room to the next.
                List<Pickable> RoomPickables()
                {
                    var here = Player.m_localPlayer.transform.position;
                    return Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)
                        .Where(x => x != null && Vector3.Distance(x.transform.position, here) < 40f)
                        .ToList();
                }
            }
            finally
            {
                // An empty row set clears the modifiers applied at the start.
                Rows(Array.Empty<Mod>());
                Tunables.TestSet("treasure.chance", null);
                HTests(false);
                HCleanup();
                Line("  hallsdelver: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            // After cleanup, a local player still above a height of 3000 is sent back to the
            // arena; a null player is skipped.
            var c = Player.m_localPlayer;
            if (c != null && c.transform.position.y > 3000f)
                yield return ToArena(c);
        }

        /// <summary>
        /// Uses its own failure counter, bad, rather than acBad. Spawned objects are collected in
        /// made and removed at the end.
        /// </summary>
        private static IEnumerator TestHallsDmg1116(Player p)
        {
            ErrStart();
            var bad = 0;
            var made = new List<GameObject>();
            Clear(p);
            // God mode is off so that the reflected hit can actually lower the player's health.
            p.SetGodMode(false);
            // Flattening forward keeps every spawn offset in the horizontal plane.
            var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            var shooter = TgMob(made, "Ghost", p.transform.position + fwd * 4f, -fwd, RarityMods.Mod.Mirror);
            Check(shooter != null, "a Mirror ghost stands");
            if (shooter != null)
            {
                // A high level gives the ghost a large damage factor, so any scaling of the
                // reflection by that factor would show up clearly in the fire amount.
                CreatureLevels.Set(shooter, 181, 19, false);
                EnemyDifficulty.Ensure(shooter);
                yield return W(0.4f);
                var factor = EnemyDifficulty.DamageFactor(shooter);
                Line("  the ghost's damage factor at level 181: x" + factor.ToString("0.0") + " (world Combat x" + Game.m_enemyDamageRate.ToString("0.##") + ")");
                // Keeps the mirror active for ten seconds and clears LastMirror, so only a
                // reflection of this hit can be read afterwards.
                RarityMods2.Habits.Ensure(shooter).MirrorUntil = Time.time + 10f;
                RarityMods2.LastMirror = null;
                // The Received fields are primed with sentinels, Fire -1 and HadAttacker true. The
                // check below passes only if the reflected hit overwrites both.
                Received.Watch = p;
                Received.Fire = -1f;
                Received.HadAttacker = true;
                p.SetHealth(p.GetMaxHealth());
                var before = p.GetHealth();
                var share = RarityMods2.MirrorShare;
                // A 1000-fire ranged hit from the player. With a share of 0.25 the expected
                // reflection would be 250 fire, within 0.5.
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_fire = 1000f }, m_ranged = true, m_point = shooter.GetCenterPoint(), m_dir = fwd };
                hit.SetAttacker(p);
                shooter.Damage(hit);
                yield return W(0.6f);
                // Watch is cleared so that later hits are not recorded.
                Received.Watch = null;
                var reflected = RarityMods2.LastMirror;
                Check(reflected != null, "the barrier reflected the ranged hit");
                if (reflected != null)
                {
                    Check(reflected.GetAttacker() == null, "the reflection carries no attacker, so nothing scales it as the creature's blow");
                    Check(Mathf.Abs(reflected.m_damage.m_fire - 1000f * share) < 0.5f,
                        "the reflection is " + share.ToString("P0") + " of the hit (the mirror.share knob): " + reflected.m_damage.m_fire.ToString("0.#") + " fire");
                }
                // The "about" figure multiplies the reflection by the ghost's factor and the world
                // enemy damage rate, showing what scaling it as the creature's own blow would
                // give.
                Check(Received.Fire > 0f && Mathf.Abs(Received.Fire - 1000f * share) < 0.5f && !Received.HadAttacker,
                    "it lands on the shooter as it was made: " + Received.Fire.ToString("0.#") + " fire, no attacker (before the fix: about "
                    + (1000f * share * factor * Game.m_enemyDamageRate).ToString("0") + ")");
                var loss = before - p.GetHealth();
                Line("  the shooter's health went " + before.ToString("0") + " -> " + p.GetHealth().ToString("0") + " (their armour, resistances and shield take their part)");
                // Armour, resistances and shield can only reduce the damage, so the loss is
                // bounded by the reflected amount plus 0.5 slack.
                Check(loss <= 1000f * share + 0.5f, "the shooter lost at most the reflection: " + loss.ToString("0.#") + " of " + (1000f * share).ToString("0.#"));
                p.SetHealth(p.GetMaxHealth());
            }

            Line("  reference creature per biome (level: health / main hit, as the ladder reads them):");
            foreach (var biome in new[]
            {
                Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
            })
            {
                // In Ref, the second argument true reads health and false reads the main hit, as
                // the printed labels show.
                var level = BiomeLevels.Of(biome);
                Line(string.Format("    {0} {1} {2}: {3:0} / {4:0.#}", biome, level, RunicKin.AnchorFor(biome), CreatureLevels.Ref(level, true, false), CreatureLevels.Ref(level, false, false)));
            }
            var hits = new[]
            {
                CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.AshLands), false, false),
                CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.DeepNorth), false, false)
            };
            Check(hits[1] > hits[0], "the Deep North reference hits harder than the Ashlands one: " + hits[1].ToString("0") + " vs " + hits[0].ToString("0"));
            var ashHealth = CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.AshLands), true, false);
            var northHealth = CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.DeepNorth), true, false);
            // The 0.5 slack lets equal values pass despite rounding.
            Check(northHealth >= ashHealth - 0.5f, "the Deep North reference holds at least the Ashlands health: " + northHealth.ToString("0") + " vs " + ashHealth.ToString("0"));
            var fellAt = 0;
            var fell = "";
            // Scans four ladders (regular or boss, health or hit) over levels 1 to 300 and tracks
            // each ladder's running maximum. A value more than 0.01 below the maximum is a fall.
            // top resets for each ladder but fellAt does not, so only the first fall found is
            // reported.
            foreach (var boss in new[] { false, true })
            {
                foreach (var health in new[] { true, false })
                {
                    var top = 0f;
                    for (var level = 1; level <= 300; level++)
                    {
                        var v = CreatureLevels.Ref(level, health, boss);
                        if (v < top - 0.01f && fellAt == 0)
                        {
                            fellAt = level;
                            fell = string.Format("{0} {1} {2:0.#} -> {3:0.#} at {4}", boss ? "boss" : "regular", health ? "health" : "hit", top, v, level);
                        }
                        top = Mathf.Max(top, v);
                    }
                }
            }
            Check(fellAt == 0, "the regular and the boss ladders never fall from level 1 to 300" + (fellAt == 0 ? "" : ": " + fell));

            // Cross(up, fwd) gives the horizontal side axis, which spreads the five creatures in
            // pairs ahead of the player.
            var sideAx = Vector3.Cross(Vector3.up, fwd);
            var skel = Spawn("Skeleton", p.transform.position + fwd * 8f + sideAx * 3f);
            var same = Spawn("Skeleton", p.transform.position + fwd * 8f - sideAx * 3f);
            var mt = Spawn("Skeleton", p.transform.position + fwd * 10f + sideAx * 3f);
            var grey = Spawn("Greydwarf", p.transform.position + fwd * 10f - sideAx * 3f);
            var wolf = Spawn("Wolf", p.transform.position + fwd * 12f);
            // If any spawn fails, whether from a missing prefab or no Character, the whole
            // comparison counts as one failure.
            if (skel != null && same != null && mt != null && grey != null && wolf != null)
            {
                var blackForest = BiomeLevels.Of(Heightmap.Biome.BlackForest);
                var mountain = BiomeLevels.Of(Heightmap.Biome.Mountain);
                // skel is set to its home level, while same stays untouched as the plain
                // reference. mt and grey are lifted to the Mountain level with Black Forest as the
                // second argument, and wolf is left as the Mountain native.
                CreatureLevels.Set(skel, blackForest, blackForest, false);
                CreatureLevels.Set(mt, mountain, blackForest, false);
                CreatureLevels.Set(grey, mountain, blackForest, false);
                foreach (var c in new[] { skel, same, mt, grey, wolf }) { EnemyDifficulty.Ensure(c); c.SetHealth(c.GetMaxHealth()); }
                yield return W(0.5f);
                Line(string.Format("  skeleton at home {0:0.#} hit / {1:0} hp; plain skeleton {2:0.#} / {3:0}; ", MainHit(skel), skel.GetMaxHealth(), MainHit(same), same.GetMaxHealth())
                    + string.Format("lifted to {0}: skeleton {1:0.#} / {2:0}, greydwarf {3:0.#} / {4:0}; wolf {5:0.#} / {6:0}",
                        mountain, MainHit(mt), mt.GetMaxHealth(), MainHit(grey), grey.GetMaxHealth(), MainHit(wolf), wolf.GetMaxHealth()));
                Check(Same(MainHit(skel), MainHit(same)) && Same(skel.GetMaxHealth(), same.GetMaxHealth()),
                    "a Black Forest skeleton at its own level is the forest's skeleton 1:1");
                Check(Same(MainHit(mt), MainHit(wolf)) && Same(mt.GetMaxHealth(), wolf.GetMaxHealth()),
                    "the skeleton lifted to the Mountain's level hits and holds like the mountain wolf");
                Check(Same(MainHit(grey), MainHit(wolf)) && Same(grey.GetMaxHealth(), wolf.GetMaxHealth()),
                    "so does the greydwarf: what it was at home is not carried over");
                // MainHit already includes DamageFactor, so the wolf's hit is compared with the
                // Mountain reference times its global factor.
                Check(Same(MainHit(wolf), CreatureLevels.Ref(mountain, false, false) * EnemyDifficulty.GlobalFactor(wolf, false)),
                    "the wolf at its own level is the Mountain reference: " + MainHit(wolf).ToString("0.#") + " vs " + CreatureLevels.Ref(mountain, false, false).ToString("0.#"));
            }
            else
            {
                Check(false, "the ladder's creatures stand");
            }

            // Characters are removed through Gone4; any other spawned object is destroyed
            // directly.
            foreach (var g in made) if (g != null) { var c = g.GetComponent<Character>(); if (c != null) Gone4(c); else Object.Destroy(g); }
            Line("  hallsdmg1116: " + (bad == 0 ? "OK" : bad + " FAIL(s)") + "; errors: " + ErrStop());

            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            // Returns null when there is no scene or prefab. Every instantiated object goes into
            // made for cleanup, even one without a Character, and each faces back toward the
            // player.
            Character Spawn(string prefab, Vector3 at)
            {
                var source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (source == null) return null;
                var go = Object.Instantiate(source, at, Quaternion.LookRotation(-fwd));
                made.Add(go);
                return go.GetComponent<Character>();
            }
        }

        /// <summary>
        /// Takes the highest total damage among a humanoid's default items and scales it by its
        /// damage factor. For items of 20 and 35 the result is 35 times the factor. Non-humanoids
        /// and those without default items give 0.
        /// </summary>
        private static float MainHit(Character c)
        {
            var h = c as Humanoid;
            if (h == null || h.m_defaultItems == null) return 0f;
            var best = 0f;
            foreach (var item in h.m_defaultItems)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop != null) best = Mathf.Max(best, drop.m_itemData.m_shared.m_damages.GetTotalDamage());
            }
            return best * EnemyDifficulty.DamageFactor(c);
        }

        private static bool Same(float a, float b)
        {
            // The tolerance is the larger of 0.05 and 0.1% of b: for b = 200 it is 0.2, for b = 10
            // it is 0.05. Because it depends on b only, the order of the arguments matters.
            return Mathf.Abs(a - b) <= Mathf.Max(0.05f, Mathf.Abs(b) * 0.001f);
        }

        /// <summary>
        /// Failures are counted in its own bad counter. The gate it places is destroyed and the
        /// zone's test state is forgotten at the end.
        /// </summary>
        private static IEnumerator TestHallsNear(Player p)
        {
            var bad = 0;
            // The first call may add one site; a repeated call must add none.
            var doa = HallsGate.TestNearEntrance();
            Check(doa == 0 || doa == 1, "the old-world step adds at most one site: " + doa);
            Check(HallsGate.TestNearEntrance() == 0, "a second run adds nothing");
            var spot = p.transform.position;
            ZoneSystem.GetZone(spot);
            var placed = false;
            // Tries spots 90 m to each side in turn and stops at the first one where an entrance
            // is placed.
            foreach (var off in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                spot = p.transform.position + off * 90f;
                if (HallsGate.PlaceBeside(ZoneSystem.GetZone(spot), spot, Heightmap.FindBiome(spot))) { placed = true; break; }
            }
            Check(placed, "an entrance found flat ground beside the point");
            yield return new WaitForSeconds(1f);
            HallsGate found = null;
            var foundD = 1e9f;
            // Finds the gate nearest the spot, which must stand between 15 and 110 m away.
            foreach (var gg in Object.FindObjectsByType<HallsGate>(FindObjectsSortMode.None))
            { var d = Vector3.Distance(gg.transform.position, spot); if (d < foundD) { foundD = d; found = gg; } }
            Check(found != null && foundD >= 15f && foundD <= 110f, "the gate stands beside, not on, the dungeon: " + foundD.ToString("0.0") + " m");
            if (found != null)
            {
                // Takes the shot from 12 m in front of the gate and 2 m up, then returns the
                // player near the spot before the gate is destroyed.
                p.transform.position = found.transform.position + Vector3.forward * 12f + Vector3.up * 2f;
                yield return Shot("hallsnear", 1.5f);
                p.transform.position = spot + Vector3.up;
                ZNetScene.instance.Destroy(found.gameObject);
            }
            var whereZ = ZoneSystem.GetZone(p.transform.position);
            // Stores the zone's test key, with a trailing space, as a world key before the
            // made-zone check reads the zone.
            WorldKeys.Set(HallsGate.TestKey(whereZ) + " ");
            Check(HallsGate.TestMadeZone(whereZ),
                "a site in a made zone with no entrance waits for one");
            var hvKey = HallsGate.TestKey(whereZ);
            Pins.Note(Pins.Kind.Halls, hvKey, p.transform.position, 0f, "", false, true, Pins.Overlay.None, false);
            var readings = 0;
            var saw = false;
            // Reads at most 50 reveals and stops on a null result or once the made zone's key
            // appears; readings reports how many were taken.
            for (var i = 0; i < 50 && !saw; i++)
            {
                var r = HallsVegvisir.Reveal("GDKing", p.transform.position);
                if (r == null) break;
                readings++;
                if (r.Key == hvKey) saw = true;
            }
            Check(saw, "reading a Black Forest vegvisir marks the made zone's site, reading " + readings);
            Pins.Note(Pins.Kind.Halls, hvKey, p.transform.position, 0f, "", false, true, Pins.Overlay.None, false);

            // Clears the zone's test state so that later runs start from the same situation.
            HallsGate.TestForget(whereZ);
            Line("  hallsnear: " + (bad == 0 ? "ok" : bad + " failed"));

            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }
        }
    }
}
