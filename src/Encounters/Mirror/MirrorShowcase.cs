/*
 * Turns console subcommands into staged Looking-Glass scenes in front of the calling player. Run
 * dispatches on the first word. Each scene checks Host, picks a grounded point ahead with Ahead,
 * wipes earlier showcase objects there with ClearAround, then spawns a mirror or a totem stand.
 * Mirror scenes go through MirrorEncounter.SpawnAt or SpawnBossMirror and write level, roster and
 * the born mark at once. Harvest and swallow hand their points to a throwaway MonoBehaviour whose
 * Start coroutine spawns creatures, places the stand after a delay and kills them with Slay.
 * MirrorFight.Horde and MirrorFight.Rush are static flags these commands set for the fights that
 * follow.
 */
using UnityEngine;

namespace PassiveTree.Encounters.Mirror {
    // The showcase: console commands that set the phenomena of the Looking-Glass in front of the
    // player, so they can be watched without playing the whole course. Not a build's
    // mechanic, so kept apart: harvest levels creatures of the land around a totem and
    // has them fall one by one, so the stand shows the count it holds; swallow drops the land's
    // boss at a totem and has it fall into it. Rules: host or admin only, nothing configurable.
    public static class MirrorShowcase {
        /// <summary>
        /// Returns null when there are no arguments or the first word is none of the six known
        /// ones; otherwise it returns the chosen scene's message.
        /// </summary>
        internal static string Run(Player p, string[] a) {
            if (a.Length == 0) return null;
            string what = a[0];
            if (what == "world") {
                // The horde word counts anywhere after the first word, so both "world horde" and
                // "world 12 horde" set it.
                bool horde = System.Array.IndexOf(a, "horde") > 0;
                int lvl = 0;
                // A level is required unless horde is given. With "world horde", TryParse fails on
                // "horde", leaves lvl at 0 and goes on; "world abc" returns null.
                if (a.Length <= 1 || !int.TryParse(a[1], out lvl)) if (!horde) return null;
                // Zero or a negative level falls back to the level of the player's own position,
                // as with "world 0".
                if (lvl <= 0) lvl = MirrorEncounter.LevelFor(p.transform.position);
                // Assigned on every world command, so a world command without horde clears a horde
                // set earlier.
                MirrorFight.Horde = horde;
                return World(p, lvl) + (horde ? "; its far side comes as a horde" : "");
            }
            // Level 0 means the level of the spot 6 m ahead; stars are clamped to 0..5 inside
            // Altar.
            if (what == "altar") return Altar(p, Int(a, 1, 0), Int(a, 2, 0));
            // Harvest and totemmirror default to 30 creatures, which are later cut down to the
            // totem's room.
            if (what == "harvest") return Harvest(p, Int(a, 1, 30));
            if (what == "totemmirror") return TotemMirror(p, Int(a, 1, 30));
            if (what == "swallow") return Swallow(p, a.Length > 1 ? a[1] : null);
            if (what == "bosses") return Bosses(p);
            return null;
        }

        /// <summary>
        /// Reads argument i as an integer and gives "or" when it is missing or not a number.
        /// </summary>
        private static int Int(string[] a, int i, int or) {
            return a.Length > i && int.TryParse(a[i], out int v) ? v : or;
        }

        /// <summary>
        /// Finds the point m metres ahead along the player's facing, flattened onto the horizontal
        /// plane. When the player looks almost straight up or down, the flattened vector is near
        /// zero, so world forward is used instead. The point is then dropped onto the terrain.
        /// </summary>
        private static Vector3 Ahead(Player p, float m, out Vector3 fwd) {
            fwd = p.transform.forward; fwd.y = 0;
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            return Ground(p.transform.position + fwd * m);
        }

        private static Vector3 Ground(Vector3 at) {
            // Keeps the given height when there is no zone system or no ground height is found
            // there.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gh)) at.y = gh;
            return at;
        }

        /// <summary>
        /// Gives the yaw of a rotation looking back along fwd, so spawned things face the player
        /// standing behind that point.
        /// </summary>
        private static float FacingBack(Vector3 fwd) { return Quaternion.LookRotation(-fwd).eulerAngles.y; }
        /// <summary>
        /// False when there is no ZNet, so every scene refuses before networking is up.
        /// </summary>
        private static bool Host { get { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); } }

        // Removes the Looking-Glass's things near a point: mirrors, loose glasses, totem stands,
        // totems on the ground and the mirror's creatures. Networked objects are claimed before
        // they are destroyed. Nothing is cleared while a mirror room is active.
        public static int ClearAround(Vector3 at, float r = 80f) {
            // Returns 0 with no scene, or while MirrorRoom.Active is set, before anything is
            // touched.
            if (ZNetScene.instance == null || MirrorRoom.Active != null) return 0;
            int n = 0;
            // Claims ownership and destroys through ZNetScene when the object has a valid
            // ZNetView, otherwise destroys locally; it counts the object either way.
            void Gone(GameObject go) {
                if (go == null) return;
                var zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                else Object.Destroy(go);
                n++;
            }
            // Uses horizontal distance only, so a difference in height never keeps a thing from
            // being cleared.
            bool Near(Vector3 p) { return Utils.DistanceXZ(p, at) <= r; }
            // Each collection is copied before the loop, so the loop never walks a collection that
            // the destruction might change.
            foreach (var m in new System.Collections.Generic.List<MirrorEncounter>(MirrorEncounter.All))
                if (m != null && Near(m.transform.position)) Gone(m.gameObject);
            // Only glasses that belong to no mirror are removed here; a mirror's own glass goes
            // with its mirror above.
            foreach (var g in Object.FindObjectsByType<MirrorGlass>(FindObjectsSortMode.None))
                if (g != null && Near(g.transform.position) && MirrorEncounter.Of(g) == null) Gone(g.gameObject);
            foreach (var t in new System.Collections.Generic.List<MirrorTotemStand>(MirrorTotemStand.All))
                if (t != null && Near(t.transform.position)) Gone(t.gameObject);
            // the totems on the ground, empty or full
            foreach (var d in new System.Collections.Generic.List<ItemDrop>(ItemDrop.s_instances))
                if (d != null && Near(d.transform.position)) {
                    // Ground totems are recognised only by these two prefab names.
                    string pn = Utils.GetPrefabName(d.gameObject);
                    if (pn == "PT_MirrorTotem" || pn == "PT_MirrorTotemFull") Gone(d.gameObject);
                }
            // the mirror's creatures
            foreach (var c in new System.Collections.Generic.List<Character>(Character.GetAllCharacters()))
                if (c != null && !(c is Player) && MirrorRules.OfMirror(c) && Near(c.transform.position)) Gone(c.gameObject);
            if (n > 0) Plugin.Log?.LogInfo($"[Mirror] showcase: {n} things of the Looking-Glass cleared within {r:0} m");
            return n;
        }

        // the stands of this showcase
        private static void ClearStands(Vector3 at) {
            // Uses ClearAround's default radius of 80 m.
            ClearAround(at);
        }

        private static string World(Player p, int level) {
            if (!Host) return "host or admin only";
            var fwd = Vector3.forward; var at = Ahead(p, 6f, out fwd);
            ClearAround(at);
            var m = MirrorEncounter.SpawnAt(at, FacingBack(fwd));
            if (m == null) return "the mirror's prefab is not registered";
            m.SetLevel(level); m.SetBorn();
            // The message shows at least level 1, even when a lower level was written.
            return $"a Looking-Glass of the world, level {Mathf.Max(1, level)}, grows 6 m in front";
        }

        private static string Altar(Player p, int level, int stars) {
            if (!Host) return "host or admin only";
            var fwd = Vector3.forward; var at = Ahead(p, 6f, out fwd);
            ClearAround(at);
            // Level 0 takes the level of the mirror's own spot rather than the player's position,
            // unlike world.
            if (level <= 0) level = MirrorEncounter.LevelFor(at);
            var m = MirrorEncounter.SpawnBossMirror(at, FacingBack(fwd), level, Mathf.Clamp(stars, 0, 5));
            if (m == null) return "the mirror's prefab is not registered";
            m.SetBorn();
            return $"the altar's Looking-Glass grows 6 m in front: the Reflection alone waits behind it, level {level}, stars {Mathf.Clamp(stars, 0, 5)}";
        }

        // A totem's looking-glass in front: its totem already holds `count` of the land's
        // creatures of the level, graded; step through and wake the standing totem, and they
        // file out to fall one by one, the last filling it.
        private static string TotemMirror(Player p, int count) {
            if (!Host) return "host or admin only";
            Vector3 fwd; var at = Ahead(p, 6.0f, out fwd);
            int lvl = MirrorEncounter.LevelFor(at);
            var roster = MirrorDwellers.Of(Heightmap.FindBiome(at));
            if (roster == null || roster.Length == 0) return "this land has no creatures for a mirror";
            // The room is floored to whole creatures and the count held between 1 and it; a room
            // of 24.6 with a count of 30 gives 24.
            int room = Mathf.FloorToInt(MirrorTotem.Room(lvl));
            count = Mathf.Clamp(count, 1, room);
            var stars = Stars(count);
            var held = new System.Collections.Generic.List<MirrorTotem.One>();
            // The roster is cycled so the kinds come in equal shares; with 3 kinds and 8 creatures
            // the order is a,b,c,a,b,c,a,b. Grades come from Stars.
            for (int i = 0; i < count; i++)
                held.Add(new MirrorTotem.One { Prefab = roster[i % roster.Length], Level = lvl, Stars = stars[i] });
            // Rush is false here, unlike the bosses scene.
            return Grow(at, fwd, lvl, held, false, $"a totem's Looking-Glass grows 6 m in front: its totem holds {count} of the land's creatures (level {lvl}); step through and wake it (E)");
        }

        // Every boss, one totem: all at the one level, the last one above it; the totem sends
        // each out by itself.
        private static string Bosses(Player p) {
            if (!Host) return "host or admin only";
            Vector3 fwd; var at = Ahead(p, 6.0f, out fwd);
            int lvl = MirrorEncounter.LevelFor(at);
            var all = TenBosses();
            // The list is empty when the scene is missing or none of the boss prefabs exist.
            if (all.Count == 0) return "no boss prefabs";
            var held = new System.Collections.Generic.List<MirrorTotem.One>();
            // Only the last entry gets lvl + 1, and no boss carries stars.
            for (int i = 0; i < all.Count; i++)
                held.Add(new MirrorTotem.One { Prefab = all[i], Level = lvl + (i == all.Count - 1 ? 1 : 0), Stars = 0 });
            return Grow(at, fwd, lvl, held, true, $"a totem's Looking-Glass grows 6 m in front, its totem holds {all.Count} bosses: {string.Join(", ", all)}; step through and wake it (E) - they come out one after another, the last alone, then the Reflection");
        }

        // every fifth one star, every eleventh two, every twenty-third three
        internal static int[] Stars(int count) {
            var s = new int[count];
            // The checks run from the rarest down, so an index matching several takes the highest.
            // Index 21 (21 % 11 == 10) gets 2, index 22 gets 3, and index 54 gets 2 even though 54
            // % 5 == 4. Thirty creatures get six ones, two twos and one three.
            for (int i = 0; i < count; i++)
                s[i] = i % 23 == 22 ? 3 : i % 11 == 10 ? 2 : i % 5 == 4 ? 1 : 0;
            return s;
        }

        /// <summary>
        /// Shared ending of totemmirror and bosses. It clears the spot, spawns the mirror facing
        /// back, and writes the level, the held list through MirrorTotem.Write, the gear and the
        /// born mark. It then sets the static Rush flag and logs and returns the message.
        /// </summary>
        private static string Grow(Vector3 at, Vector3 f, int lv, System.Collections.Generic.List<MirrorTotem.One> held, bool rush, string said) {
            ClearAround(at);
            var m = MirrorEncounter.SpawnAt(at, FacingBack(f));
            if (m == null) return "the mirror's prefab is not registered";
            m.SetLevel(lv); m.SetRoster(MirrorTotem.Write(held)); m.SetGear(""); m.SetBorn();
            // Set only when the mirror spawned; it keeps this value until it is assigned again.
            MirrorFight.Rush = rush;
            Plugin.Log?.LogInfo("[Mirror] showcase: " + said);
            return said;
        }

        // up to ten bosses: the named ones first, then any other prefab counted as a boss,
        // the Fader always last where it is one.
        private static System.Collections.Generic.List<string> TenBosses() {
            var list = new System.Collections.Generic.List<string>();
            var scene = ZNetScene.instance;
            void Add(string id, bool named) {
                // Rejects entries once ten are held, duplicates, the mirror's own boss, and ids
                // with no prefab in the scene.
                if (list.Count >= 10 || list.Contains(id) || id == "PoV_MirrorBoss") return;
                // After the prefab check, unnamed ids pass only if IsBoss accepts them and the
                // name neither ends in _p plus digits nor contains _phase, ignoring case; X_p2 or
                // X_Phase1 is refused.
                if (scene == null || scene.GetPrefab(id) == null) return;
                // the unnamed ones must be bosses, and none of their phase forms
                if (!named && (!MirrorTotem.IsBoss(id) || System.Text.RegularExpressions.Regex.IsMatch(id, @"_p\d+$|_phase", System.Text.RegularExpressions.RegexOptions.IgnoreCase))) return;
                list.Add(id);
            }
            // The named list goes in first and in this order, so the scan below only fills
            // whatever room is left.
            foreach (var n in new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Skeleton_Hildir", "Fenring_Cultist_Hildir", "GoblinBruteBros" })
                Add(n, true);
            // Scans every scene prefab, skipping the mod's own PT_ and PoV_ prefabs.
            if (scene != null)
                foreach (var pr in scene.m_prefabs) if (pr != null && !pr.name.StartsWith("PT_") && !pr.name.StartsWith("PoV_")) Add(pr.name, false);
            // Fader is pulled from wherever the scan put it. When IsBoss accepts it, it is
            // appended last, dropping the tenth entry if the list is full so it still fits: ten
            // bosses found without Fader become nine plus Fader.
            list.Remove("Fader");
            if (MirrorTotem.IsBoss("Fader")) {
                if (list.Count >= 10) list.RemoveAt(list.Count - 1);
                list.Add("Fader");
            }
            return list;
        }

        // the pause after the first blow on each creature of the harvest, in seconds
        public static float KillEvery = 0.55f;

        /// <summary>
        /// Checks host and roster, clamps the count to the floored room at the spot 14 m ahead, and
        /// clears the spot. The staged part is left to a HarvestRun object built from these values,
        /// and the message is returned before anything spawns.
        /// </summary>
        private static string Harvest(Player p, int count) {
            if (!Host) return "host or admin only";
            Vector3 fwd; var at = Ahead(p, 14f, out fwd);
            int lvl = MirrorEncounter.LevelFor(at);
            var roster = MirrorDwellers.Of(Heightmap.FindBiome(at));
            if (roster == null || roster.Length == 0) return "this land has no creatures for a totem";
            int room = Mathf.FloorToInt(MirrorTotem.Room(lvl));
            count = Mathf.Clamp(count, 1, room);
            ClearStands(at);
            var run = new GameObject("PoV_MirrorShowHarvest").AddComponent<HarvestRun>();
            run.Centre = at; run.Face = fwd; run.Level = lvl; run.Count = count; run.Roster = roster;
            return $"{count} of the land's creatures around a totem of level {lvl} (room {room}) 14 m in front, the totem already holding the rest of its room; they fall one by one, and the last fills it";
        }

        /// <summary>
        /// Deals maximum health times 50 plus a million damage, neither blockable nor dodgeable,
        /// pushed away from the player and credited to pl as attacker; Unshield runs first.
        /// </summary>
        internal static void Slay(Character c, Player pl) {
            RarityMods3.Unshield(c);
            var h = new HitData();
            h.m_damage.m_damage = c.GetMaxHealth() * 50f + 1000000f;
            h.m_point = c.GetCenterPoint();
            h.m_blockable = false; h.m_dodgeable = false;
            h.m_dir = (c.transform.position - pl.transform.position).normalized;
            h.SetAttacker(pl);
            c.Damage(h);
        }

        /// <summary>
        /// Maps the biome to its boss prefab: Ash Lands and Deep North both give Fader, and every
        /// other unlisted biome gives Eikthyr.
        /// </summary>
        private static string LandBoss(Heightmap.Biome b) {
            switch (b) {
                case Heightmap.Biome.BlackForest: return "gd_king";
                case Heightmap.Biome.Swamp: return "Bonemass";
                case Heightmap.Biome.Mountain: return "Dragon";
                case Heightmap.Biome.Plains: return "GoblinKing";
                case Heightmap.Biome.Mistlands: return "SeekerQueen";
                case Heightmap.Biome.AshLands: return "Fader";
                case Heightmap.Biome.DeepNorth: return "Fader";
                default: return "Eikthyr";
            }
        }

        /// <summary>
        /// The totem stands 7 m ahead and the boss 11 m further along the same line, 18 m from the
        /// player. Without a prefab argument, the boss comes from the player's biome, not the
        /// totem's.
        /// </summary>
        private static string Swallow(Player p, string prefab) {
            if (!Host) return "host or admin only";
            Vector3 fwd; var at = Ahead(p, 7f, out fwd);
            var boss = Ground(at + fwd * 11f); // the boss stands 11 m beyond the totem
            if (string.IsNullOrEmpty(prefab)) prefab = LandBoss(Heightmap.FindBiome(p.transform.position));
            var pr = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Refuses names that have no prefab, and prefabs without a Character component.
            if (pr == null || pr.GetComponent<Character>() == null) return "no creature «" + prefab + "»";
            ClearStands(at);
            var run = new GameObject("PoV_MirrorShowSwallow").AddComponent<SwallowRun>();
            run.Totem = at; run.At = boss; run.Face = fwd; run.Prefab = pr;
            return prefab + " rises 18 m in front, a totem before it; the boss falls and is drawn in";
        }

        /// <summary>
        /// Carries the harvest scene over several seconds. Its fields are set right after
        /// AddComponent, before Start runs, and the object destroys itself at the end or when the
        /// stand fails to spawn.
        /// </summary>
        private sealed class HarvestRun : MonoBehaviour {
            public Vector3 Centre, Face;
            public int Level, Count;
            public string[] Roster;

            private System.Collections.IEnumerator Start() {
                var pl = Player.m_localPlayer;
                var scene = ZNetScene.instance;
                var mobs = new System.Collections.Generic.List<Character>();
                // a ring 7..20 m from the totem, the level's biome roster cycled - equal parts
                for (int i = 0; i < Count; i++) {
                    // Missing prefabs are skipped, so mobs may hold fewer creatures than Count.
                    var pr = scene.GetPrefab(Roster[i % Roster.Length]);
                    if (pr == null) continue;
                    // Places creatures on a golden-angle spiral: each turns about 137.5 degrees
                    // from the last, and the radius grows with the square root of its share,
                    // spreading them evenly over the 7..20 m ring. With Count 30, the first stands
                    // at about 8.7 m and the last at about 19.9 m.
                    float a = i * 2.39996f, r = 7f + 13f * Mathf.Sqrt((i + 0.5f) / Count);
                    var at = Ground(Centre + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r);
                    // Spawned 0.3 m above the ground, facing the totem.
                    var ch = Object.Instantiate(pr, at + Vector3.up * 0.3f, Quaternion.LookRotation(Centre - at)).GetComponent<Character>();
                    if (ch != null) { ch.m_group = "pov-mirror"; mobs.Add(ch); }
                    // A one-frame pause after every fifth spawn spreads the instantiation over
                    // several frames.
                    if (i % 5 == 4) yield return null;
                }
                yield return new WaitForSeconds(1.2f); // awake and settled before the star is set
                // each takes its level and graded star, and the cost they add up to is summed
                var stars = Stars(mobs.Count);
                float sum = 0;
                for (int i = 0; i < mobs.Count; i++) {
                    var c = mobs[i];
                    if (c == null) continue;
                    CreatureLevels.Set(c, Level, CreatureLevels.StrengthLevel(c), false);
                    var z = c.m_nview.GetZDO();
                    // Both flags go on the ZDO before SetLevel. SetLevel then carries the stars as
                    // the game's level, where level 1 is no star, hence stars[i] + 1. Health is
                    // refilled to the new maximum.
                    z.Set("pt.crar.stars", true);
                    z.Set("pt.crar.manual", true);
                    c.SetLevel(stars[i] + 1); c.SetHealth(c.GetMaxHealth());
                    // sum adds each creature's cost at the totem's level.
                    sum += MirrorTotem.Cost(new MirrorTotem.One { Prefab = Utils.GetPrefabName(c.gameObject), Level = Level, Stars = stars[i] }, Level);
                }
                // the totem already holds whatever of its room the creatures do not take
                var held = new System.Collections.Generic.List<MirrorTotem.One>();
                // The held count is the room left after the creatures, floored. The 0.001 keeps a
                // float just under a whole number from losing one: a room of 40 and a sum of 33.5
                // give 6, and a difference of 6.9999 gives 7. A negative difference adds nothing.
                for (int i = Mathf.FloorToInt(MirrorTotem.Room(Level) - sum + 0.001f); i > 0; i--)
                    held.Add(new MirrorTotem.One { Prefab = Roster[i % Roster.Length], Level = Level, Stars = 0 });
                // The stand faces the local player when there is one, otherwise back along the
                // facing.
                var stand = MirrorTotemStand.SpawnAt(Centre, Quaternion.LookRotation(pl != null ? pl.transform.position - Centre : -Face).eulerAngles.y, Level, MirrorTotem.Write(held));
                if (stand == null) { Plugin.Log?.LogWarning("[Mirror] showcase harvest: the totem's stand is not registered"); Object.Destroy(gameObject); yield break; }
                // Gives the stand 3 s before the blows begin.
                yield return new WaitForSeconds(3f);
                float cost = 0;
                // Recounts the cost from the creatures' live combat level and stars after the
                // wait, for the log only.
                foreach (var c in mobs) if (c != null && !c.IsDead()) cost += MirrorTotem.Cost(new MirrorTotem.One { Prefab = Utils.GetPrefabName(c.gameObject), Level = CreatureLevels.Combat(c), Stars = c.GetLevel() - 1 }, Level);
                Plugin.Log?.LogInfo($"[Mirror] showcase harvest: {mobs.Count} creatures, they take {cost:0.##} of the totem's {MirrorTotem.Room(Level):0}, it already holds {held.Count}");
                // the totem's nearest first
                mobs.Sort((x, y) => (x != null ? Utils.DistanceXZ(x.transform.position, Centre) : 999f).CompareTo(y != null ? Utils.DistanceXZ(y.transform.position, Centre) : 999f));
                // Striking stops for every creature once the local player is gone.
                foreach (var c in mobs) if (c != null && !c.IsDead() && pl != null) {
                    // up to six blows each, until it falls
                    for (int k = 0; k < 6 && c != null && !c.IsDead(); k++) {
                        MirrorShowcase.Slay(c, pl);
                        // The first blow is followed by KillEvery seconds, the rest by 0.2 s, so a
                        // creature that survives the first blow is finished quickly.
                        yield return new WaitForSeconds(k == 0 ? MirrorShowcase.KillEvery : 0.2f);
                    }
                }
                yield return new WaitForSeconds(6f); // the settling, the check, the packing
                // A stand that reads as null by now is logged as packed into a Shard.
                Plugin.Log?.LogInfo("[Mirror] showcase harvest: " + (stand == null ? "the totem has packed itself into a Shard" : $"the totem still stands, holding {stand.Filled:0.##} of {stand.Room:0}"));
                Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Stages the swallow. It spawns the boss facing the player and waits. It then raises an
        /// empty totem stand at the higher of the spot's level and the boss's combat level. Finally
        /// it strikes the boss until it dies and logs what the stand holds.
        /// </summary>
        private sealed class SwallowRun : MonoBehaviour {
            public Vector3 Totem, At, Face;
            public GameObject Prefab;

            private System.Collections.IEnumerator Start() {
                var pl = Player.m_localPlayer;
                var b = Object.Instantiate(Prefab, At + Vector3.up * 0.3f, Quaternion.LookRotation(-Face));
                var boss = b.GetComponent<Character>();
                yield return new WaitForSeconds(2.5f); // the boss wakes to its roar
                // If the boss is gone by now, the run ends without a stand.
                if (boss == null) { Object.Destroy(gameObject); yield break; }
                // A spot of level 3 and a boss of combat level 5 give a level-5 stand.
                int lv = Mathf.Max(MirrorEncounter.LevelFor(Totem), CreatureLevels.Combat(boss));
                var stand = MirrorTotemStand.SpawnAt(Totem, Quaternion.LookRotation(pl != null ? pl.transform.position - Totem : -Face).eulerAngles.y, lv, "");
                if (stand == null) { Plugin.Log?.LogWarning("[Mirror] showcase swallow: the totem's stand is not registered"); Object.Destroy(gameObject); yield break; }
                yield return new WaitForSeconds(3f); // the totem stands before the boss falls
                // Up to eight blows, 0.3 s apart; a boss still alive after them is only logged.
                for (int k = 0; k < 8 && boss != null && !boss.IsDead() && pl != null; k++) {
                    MirrorShowcase.Slay(boss, pl);
                    yield return new WaitForSeconds(0.3f);
                }
                if (boss != null && !boss.IsDead()) Plugin.Log?.LogWarning("[Mirror] showcase swallow: the boss would not fall");
                // Waits 7 s for the draw-in before the stand is read.
                yield return new WaitForSeconds(7f);
                Plugin.Log?.LogInfo("[Mirror] showcase swallow: " + (stand != null ? $"the totem (level {lv}) holds {stand.Filled:0.##} of {stand.Room:0}: [{stand.Record}]" : "the totem is gone"));
                Object.Destroy(gameObject);
            }
        }
    }
}
