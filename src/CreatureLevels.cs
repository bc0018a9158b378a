/*
 * Gives each creature a level and turns that level into health, damage and experience multipliers.
 * Set stores a staged level, a native level and a boss flag on the creature's ZDO. Of,
 * StrengthLevel and Combat each pick a level in a fixed order: blight mist, then the staged value,
 * then registered areas, risen levels or the biome underfoot. Factor, Scale and Across turn levels
 * into ratios through Ref, which reads a rising ladder of anchor creatures or bosses. Both ladders
 * are cached for ten seconds of unscaled time, and areas are registered and removed through the
 * keys the Add methods return.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree
{
    public static class CreatureLevels
    {
        /// <summary>
        /// Key for the staged level on the ZDO; a stored value of zero means no level was ever
        /// staged.
        /// </summary>
        static readonly int LevelKey = "pt_level".GetStableHashCode();
        /// <summary>
        /// Key for the level the creature came from, used as the "from" side of Scale and to tell
        /// whether staging moved it across biomes.
        /// </summary>
        static readonly int NativeKey = "pt_level_native".GetStableHashCode();
        /// <summary>
        /// Largest vertical gap between an interior area's centre and a position that still counts
        /// as inside it.
        /// </summary>
        const float InteriorBand = 250f;
        /// <summary>
        /// Key for the boss flag; when set, Factor uses the boss ladder and skips the cross-biome
        /// path.
        /// </summary>
        static readonly int BossKey = "pt_level_boss".GetStableHashCode();

        /// <summary>
        /// Per-prefab cache of scene-prefab health and base damage, filled lazily by OwnBase and
        /// never cleared.
        /// </summary>
        static readonly Dictionary<string, (float health, float damage)> bases = new Dictionary<string, (float health, float damage)>();

        /// <summary>
        /// Order matters: NextBossBiome walks this array and takes the entry after the last one
        /// whose global key is set. BossLadder reads each prefab's health.
        /// </summary>
        public static readonly (string prefab, string globalKey, Heightmap.Biome biome)[] Bosses = new[]
        {
            ("Eikthyr", "defeated_eikthyr", Heightmap.Biome.Meadows),
            ("gd_king", "defeated_gdking", Heightmap.Biome.BlackForest),
            ("Bonemass", "defeated_bonemass", Heightmap.Biome.Swamp),
            ("Dragon", "defeated_dragon", Heightmap.Biome.Mountain),
            ("GoblinKing", "defeated_goblinking", Heightmap.Biome.Plains),
            ("SeekerQueen", "defeated_queen", Heightmap.Biome.Mistlands),
            ("Fader", "defeated_fader", Heightmap.Biome.AshLands),
            ("FrozenKing_p3", "defeated_frozenking", Heightmap.Biome.DeepNorth),
        };

        public static int WorldShift => 0;

        /// <summary>
        /// Both levels are clamped to at least 1, so a staged reading above zero always means Set
        /// ran. The boss flag can be set here but is never cleared; with no valid view nothing is
        /// stored.
        /// </summary>
        public static void Set(Character c, int level, int native, bool boss = false)
        {
            ZNetView nview = c != null ? c.m_nview : null;
            if(nview == null || !nview.IsValid()) return;
            nview.GetZDO().Set(LevelKey, Mathf.Max(1, level));
            nview.GetZDO().Set(NativeKey, Mathf.Max(1, native));
            if(boss) nview.GetZDO().Set(BossKey, true);
        }

        /// <summary>
        /// Returns 0 for a null creature, an invalid view, or a creature that was never staged.
        /// </summary>
        internal static int NativeOf(Character c)
        {
            ZNetView nview = c != null ? c.m_nview : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(NativeKey) : 0;
        }

        /// <summary>
        /// Precedence is blight mist (unless the creature belongs to a Halls run), then the staged
        /// level, then the current level of the biome at its feet. For example, an unstaged
        /// creature standing in a biome whose Now is 7 reads 7.
        /// </summary>
        public static int Of(Character c)
        {
            if(BlightMist.IsBlighted(c) && !HallsRun.IsMob(c))
                return MistLevel(c);
            ZNetView nview = c != null ? c.m_nview : null;
            if(nview != null && nview.IsValid())
            {
                int staged = nview.GetZDO().GetInt(LevelKey);
                if(staged > 0) return staged;
            }
            return c != null ? BiomeLevels.Now(Heightmap.FindBiome(c.transform.position)) : 0;
        }

        /// <summary>
        /// Same order as Of, but a positive mirror strength overrides everything. Between the
        /// staged level and the fallback, it uses the risen level. The last fallback is the Of
        /// level of the creature's defence-stage land, not the ground it stands on.
        /// </summary>
        public static int StrengthLevel(Character c)
        {
            if(c == null) return 0;
            ZNetView nv = c.m_nview;
            int strength = nv != null && nv.IsValid() ? nv.GetZDO().GetInt("pt.mirror.strength", 0) : 0;
            if(strength > 0) return strength;
            if(BlightMist.IsBlighted(c) && !HallsRun.IsMob(c))
                return MistLevel(c);
            ZNetView nview = c.m_nview;
            if(nview != null && nview.IsValid())
            {
                int staged = nview.GetZDO().GetInt(LevelKey);
                if(staged > 0) return staged;
            }
            int level = RisenLevel(c);
            return level > 0 ? level : BiomeLevels.Of(LandOf(EnemyDifficulty.DefenceStage(c)));
        }

        /// <summary>
        /// True only when a staged level above zero is stored, which happens only through Set.
        /// </summary>
        public static bool Assigned(Character c)
        {
            ZNetView nview = c != null ? c.m_nview : null;
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(LevelKey) > 0;
        }
        static readonly int HomeKey = "pt_home_biome".GetStableHashCode();

        // The land a creature is Of is the ground it was born on, fixed for its life.
        public static Heightmap.Biome HomeBiome(Character c)
        {
            if(c == null) return Heightmap.Biome.None;
            ZNetView nview = c.m_nview;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Zero means no home has been recorded yet, so it is worked out from the position.
            int home = zdo?.GetInt(HomeKey) ?? 0;
            if(home == 0)
            {
                Vector3 at = c.transform.position;
                // Falls back to Heightmap.FindBiome only when no WorldGenerator exists.
                home = (int)(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f) : Heightmap.FindBiome(at));
                // First owner to look wins, so every client fixes the same land for the creature.
                if(home != 0 && zdo != null && nview.IsOwner()) zdo.Set(HomeKey, home);
            }
            return (Heightmap.Biome)home;
        }

        /// <summary>
        /// Gives the level an unstaged, wild, unblighted non-player has been lifted to because its
        /// stage land or home biome is ascended. The result is 0 unless the higher Now value
        /// exceeds the stage land's Of level. Example: stage land Of 5, ascended with Now 12, and
        /// an unascended home gives 12. If Now were 5, the result is 0.
        /// </summary>
        public static int RisenLevel(Character c)
        {
            if(c == null || c.IsPlayer() || Assigned(c)) return 0;
            if(!EnemyDifficulty.IsWild(c) || BlightMist.IsBlighted(c)) return 0;
            Heightmap.Biome ap = LandOf(EnemyDifficulty.DefenceStage(c));
            int apex = BiomeLevels.Of(ap);

            int level = 0;
            if(BiomeAscension.Is(ap)) level = BiomeLevels.Now(ap);
            Heightmap.Biome home = HomeBiome(c);
            if(home != ap && BiomeAscension.Is(home))
                level = Mathf.Max(level, BiomeLevels.Now(home));

            return level > apex ? level : 0;
        }

        public static bool Risen(Character c) => RisenLevel(c) > 0;

        public static Heightmap.Biome RisenTo(Character c)
        {
            int level = RisenLevel(c);
            // Maps the risen level back to the biome on that rung of the ladder.
            return level > 0 ? BiomeLevels.BiomeAt(level) : Heightmap.Biome.None;
        }

        /// <summary>
        /// Multiplier from the stage land's Of level up to the risen level, never below 1. Example:
        /// home 5, risen 12, Ref(5)=100, Ref(12)=300 gives 3.
        /// </summary>
        public static float Rise(Character c, bool hp)
        {
            int level = RisenLevel(c);
            if(level <= 0) return 1f;
            int home = BiomeLevels.Of(LandOf(EnemyDifficulty.DefenceStage(c)));
            return home > 0 ? Mathf.Max(1f, Scale(home, level, hp, c.IsBoss())) : 1f;
        }

        /// <summary>
        /// Experience multiplier equal to the anchor-health ratio between the walked land and the
        /// birth land, clamped to 0.02–50. Staged creatures use their native and staged levels, and
        /// staged bosses or those with no native level get 1. Unstaged creatures use their risen
        /// level. Example: anchor health 100 at birth and 400 where walked gives 4.
        /// </summary>
        public static float RiseXp(Character c)
        {
            if(c == null || c.IsPlayer() || c.IsBoss()) return 1f;
            int level;
            Heightmap.Biome birth, walked;
            ZNetView nview = c.m_nview;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;

            int staged = zdo?.GetInt(LevelKey) ?? 0;
            int native = zdo?.GetInt(NativeKey) ?? 0;
            if(staged > 0)
            {
                if(native <= 0 || zdo.GetBool(BossKey)) return 1f;
                birth = BiomeLevels.BiomeAt(native);
                walked = BiomeLevels.BiomeAt(staged);
                level = staged;
            }
            else
            {
                level = RisenLevel(c);
                if(level <= 0) return 1f;
                birth = LandOf(EnemyDifficulty.DefenceStage(c));
                walked = BiomeLevels.BiomeAt(level);
            }
            if(birth == walked) return 1f;

            float own = AnchorBase(birth), far = AnchorBase(walked);
            // The negated comparison also rejects NaN.
            if(!(own > 0f) || !(far > 0f)) return 1f;
            return Mathf.Clamp(far / own, 0.02f, 50f);
        }
        /// <summary>
        /// Health of the biome's anchor prefab from the scene, or 0 when there is no anchor or no
        /// scene.
        /// </summary>
        static float AnchorBase(Heightmap.Biome b)
        {
            string prefab = RunicKin.AnchorFor(b);
            GameObject go = prefab != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character a = go != null ? go.GetComponent<Character>() : null;
            return a != null ? a.m_health : 0f;
        }

        /// <summary>
        /// The next undefeated guardian's level is the floor. Ground that is ascended can only
        /// raise it, never lower it.
        /// </summary>
        public static int MistLevelAt(Vector3 at)
        {
            int wall = NextBossLevel();
            Heightmap.Biome ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f) : 0;
            if(!BiomeAscension.Is(ground)) return wall;
            return Mathf.Max(wall, BiomeLevels.Now(ground));
        }

        /// <summary>
        /// Uses the creature's home biome rather than where it stands now, so its mist level does
        /// not change as it moves.
        /// </summary>
        public static int MistLevel(Character c)
        {
            int wall = NextBossLevel();
            Heightmap.Biome home = HomeBiome(c);
            if(!BiomeAscension.Is(home)) return wall;
            return Mathf.Max(wall, BiomeLevels.Now(home));
        }

        /// <summary>
        /// Any stage not listed maps to Biome.None.
        /// </summary>
        public static Heightmap.Biome LandOf(EnemyDifficulty.Stage s)
        {
            switch(s)
            {
                case EnemyDifficulty.Stage.Meadows: return Heightmap.Biome.Meadows;
                case EnemyDifficulty.Stage.BlackForest: return Heightmap.Biome.BlackForest;
                case EnemyDifficulty.Stage.Swamp: return Heightmap.Biome.Swamp;
                case EnemyDifficulty.Stage.Mountain: return Heightmap.Biome.Mountain;
                case EnemyDifficulty.Stage.Plains: return Heightmap.Biome.Plains;
                case EnemyDifficulty.Stage.Mistlands: return Heightmap.Biome.Mistlands;
                case EnemyDifficulty.Stage.Ashlands: return Heightmap.Biome.AshLands;
                case EnemyDifficulty.Stage.DeepNorth: return Heightmap.Biome.DeepNorth;
                default: return Heightmap.Biome.None;
            }
        }

        // A player is their own ladder; a creature reads its staging, its zone, or the ground it stands on.
        public static int Combat(Character c)
        {
            if(c == null) return 0;
            if(c is Player player) return AreaLevel(player);
            if(BlightMist.IsBlighted(c) && !HallsRun.IsMob(c))
                return MistLevel(c);
            ZNetView nview = c.m_nview;
            if(nview != null && nview.IsValid())
            {
                ZDO zdo = nview.GetZDO();
                int staged = zdo.GetInt(LevelKey);
                if(staged > 0) return staged;
                // An unstaged mob of a blight zone takes the level of the zone's Top biome. If the
                // zone is gone or that level is 0, it falls through to the area level.
                if(zdo.GetBool(BlightMist.MobKey))
                {
                    CorruptZone zone = BlightMist.Find(zdo.GetString(BlightMist.ZoneKey, ""));
                    if(zone != null)
                    {
                        int top = BiomeLevels.Of(zone.Top);
                        if(top > 0) return top;
                    }
                }
            }
            // Passing true makes place-only areas and blight zones skip creatures, so only plain
            // areas or the ground apply.
            return AreaLevel(c.transform.position, true);
        }

        /// <summary>
        /// Every path multiplies by the Extra product except the invalid-view case, which returns
        /// exactly 1. An unstaged blighted creature scales from the guardian wall to its mist level
        /// only when the mist level is higher; other unstaged creatures use Rise. A staged creature
        /// whose level equals its native level gets only the Extra product.
        /// </summary>
        public static float Factor(Character c, bool hp)
        {
            ZNetView nview = c != null ? c.m_nview : null;
            if(nview == null || !nview.IsValid()) return 1f;
            float extra = 1f;
            // Walking the invocation list multiplies every handler's result, each floored at 0.01,
            // instead of keeping only the last handler's return value.
            if(Extra != null)
                foreach(Func<Character, bool, float> f in Extra.GetInvocationList())
                    extra *= Mathf.Max(0.01f, f(c, hp));
            ZDO zdo = nview.GetZDO();
            int level = zdo.GetInt(LevelKey);
            int native = zdo.GetInt(NativeKey);
            if(level <= 0)
            {
                if(BlightMist.IsBlighted(c) && !HallsRun.IsMob(c))
                {
                    int wall = NextBossLevel();
                    int mist = MistLevel(c);
                    return mist <= wall ? extra : extra * Scale(wall, mist, hp);
                }
                return extra * Rise(c, hp);
            }
            if(native <= 0 || level == native) return extra;
            bool boss = zdo.GetBool(BossKey);
            // Across is tried only when staging crossed into another biome's rung. A zero result
            // falls back to Scale.
            if(!boss && BiomeLevels.BiomeAt(level) != BiomeLevels.BiomeAt(native))
            {
                float across = Across(c, zdo, level, hp);
                if(across > 0f) return across * extra;
            }
            return Scale(native, level, hp, boss) * extra;
        }

        // Creature-to-reference across biomes: the creature's own base and stage share against the ladder.
        static float Across(Character c, ZDO z, int level, bool hp)
        {
            // Builds the creature's own scene-prefab base, times its stage share and any stored
            // blight ratio, then divides the ladder reference by it, clamped to 0.01–400. Example:
            // own 200 and Ref 800 gives 4. A result of 0 tells Factor to use Scale.
            float own = OwnBase(c, hp);
            if(own <= 0f) return 0f;
            own *= EnemyDifficulty.StagePart(c, hp);
            if(z.GetBool(BlightMist.MobKey))
                own *= z.GetFloat(hp ? BlightMist.HpRatioKey : BlightMist.DmgRatioKey, 1f);
            float target = Ref(level, hp);
            if(!(own > 0f) || !(target > 0f)) return 0f;
            return Mathf.Clamp(target / own, 0.01f, 400f);
        }

        /// <summary>
        /// Reads the scene prefab rather than the live instance, so changes made to this instance's
        /// health do not affect the base.
        /// </summary>
        internal static float OwnBase(Character c, bool hp)
        {
            string prefab = c != null ? Utils.GetPrefabName(c.gameObject) : null;
            if(string.IsNullOrEmpty(prefab)) return 0f;
            if(!bases.TryGetValue(prefab, out var b))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                Character a = go != null ? go.GetComponent<Character>() : null;
                if(a == null) return 0f;
                b = (a.m_health, BlightMist.BaseDamage(go));
                bases[prefab] = b;
            }
            return hp ? b.health : b.damage;
        }

        /// <summary>
        /// Extra multipliers for Factor; each handler gets the creature and whether health (true)
        /// or damage is asked for.
        /// </summary>
        public static event Func<Character, bool, float> Extra;

        /// <summary>
        /// Ratio Ref(to)/Ref(from) clamped to 0.01–200, and 1 when either reference is missing.
        /// Example: Ref(5)=200 and Ref(10)=800 gives 4.
        /// </summary>
        public static float Scale(int from, int to, bool hp, bool boss = false)
        {
            float a = Ref(from, hp, boss), b = Ref(to, hp, boss);
            return a > 0f && b > 0f ? Mathf.Clamp(b / a, 0.01f, 200f) : 1f;
        }

        /// <summary>
        /// Takes the highest-indexed defeated boss even if earlier ones are undefeated. With no
        /// ZoneSystem or no kills this is Meadows; with every key set it is DeepNorth.
        /// </summary>
        public static Heightmap.Biome NextBossBiome()
        {
            ZoneSystem zones = ZoneSystem.instance;
            int last = -1;
            if(zones != null)
                for(int i = 0; i < Bosses.Length; i++)
                    if(zones.GetGlobalKey(Bosses[i].globalKey)) last = i;
            return last + 1 < Bosses.Length ? Bosses[last + 1].biome : Heightmap.Biome.DeepNorth;
        }

        /// <summary>
        /// Floored at 1 so the mist wall is never zero.
        /// </summary>
        public static int NextBossLevel() => Mathf.Max(1, BiomeLevels.Of(NextBossBiome()));

        /// <summary>
        /// A circular region with a level callback. PlacesOnly areas are ignored for creatures, and
        /// Interior areas also test height.
        /// </summary>
        sealed class Area { public Vector3 At; public float Radius; public Func<int> Level; public bool PlacesOnly; public bool Interior; }
        static readonly List<Area> areas = new List<Area>();
        /// <summary>
        /// The radius check is horizontal only. Interior areas additionally need the position at
        /// height 3000 or above and within InteriorBand of the centre.
        /// </summary>
        static bool Holds(Area a, Vector3 pos)
        {
            if(a.Interior)
            {
                if(pos.y < 3000f || Mathf.Abs(a.At.y - pos.y) > InteriorBand) return false;
            }
            Vector3 d = a.At - pos; d.y = 0f;
            return d.sqrMagnitude <= a.Radius * a.Radius;
        }

        /// <summary>
        /// The returned object is the only handle for RemoveArea. Areas are checked in insertion
        /// order, and the first one that holds a position decides its level.
        /// </summary>
        public static object AddArea(Vector3 at, float radius, Func<int> level)
        {
            Area a = new Area { At = at, Radius = radius, Level = level };
            areas.Add(a);
            return a;
        }

        // A place that claims only the people in it, and passes creature checks by.
        public static object AddPlaceArea(Vector3 at, float radius, Func<int> level)
        {
            Area a = new Area { At = at, Radius = radius, Level = level, PlacesOnly = true };
            areas.Add(a);
            return a;
        }

        public static void RemoveArea(object key)
        {
            // Keys that are not Area objects are ignored.
            if(key is Area a) areas.Remove(a);
        }

        public static int InteriorCount { get { int n = 0; foreach(Area a in areas) if(a.Interior) n++; return n; } }

        public static object AddInteriorArea(Vector3 at, float radius, Func<int> level)
        {
            Area a = new Area { At = at, Radius = radius, Level = level, Interior = true };
            areas.Add(a);
            return a;
        }

        // A position inside an interior is levelled by that interior and nothing else.
        public static bool InteriorAt(Vector3 pos, out int level)
        {
            // The first interior holding the position decides. If its level callback gives 0 or
            // less, the result is false without checking later interiors.
            level = 0;
            if(pos.y < 3000f) return false;
            foreach(Area a in areas)
            {
                if(!a.Interior || !Holds(a, pos)) continue;
                level = a.Level();
                return level > 0;
            }
            return false;
        }

        public static int AreaLevel(Vector3 pos) => AreaLevel(pos, false);

        // A player under their own elected encounter is fought at that rung, any other by where they stand.
        public static int AreaLevel(Player player)
        {
            // A positive encounter level wins; otherwise the position decides as for any
            // non-creature.
            int level = PassiveTree.Encounters.Mirror.MirrorEncounter.PlayerLevel(player);
            return level > 0 ? level : AreaLevel(player.transform.position);
        }

        public static int AreaLevel(Vector3 pos, bool creature)
        {
            int level;
            // With no area claiming the position, the current level of the biome there applies.
            return ArenaAt(pos, out level, creature) ? level : BiomeLevels.Now(Heightmap.FindBiome(pos));
        }

        public static bool ArenaAt(Vector3 pos, out int level) => ArenaAt(pos, out level, false);

        /// <summary>
        /// The first holding area wins even when its level is 0. That returns false and also skips
        /// the corrupt-zone check. For non-creatures below height 3000, a live corrupt zone counts
        /// only when its level beats the ground's current level.
        /// </summary>
        public static bool ArenaAt(Vector3 pos, out int level, bool creature)
        {
            level = 0;
            foreach(Area a in areas)
            {
                if(creature && a.PlacesOnly) continue;
                if(!Holds(a, pos)) continue;
                level = a.Level();
                return level > 0;
            }
            if(!creature && pos.y < 3000f && CorruptZones.Live.Count > 0)
            {
                CorruptZone z = CorruptZones.At(pos);
                if(z != null && z.Level > BiomeLevels.Now(Heightmap.FindBiome(pos))) { level = z.Level; return true; }
            }
            return false;
        }

        /// <summary>
        /// Sorted rungs of (level, health, damage), made non-decreasing by Rising.
        /// </summary>
        static List<(int level, float health, float damage)> ladder;
        static List<(int level, float health, float damage)> bossLadder;
        static float builtAt = -999f;
        static float bossBuiltAt = -999f;

        /// <summary>
        /// Drops both caches so the next Ref rebuilds them regardless of age.
        /// </summary>
        public static void Invalidate() { ladder = null; bossLadder = null; }

        /// <summary>
        /// Reference damage at the level times the given share and the hazard factor, never below
        /// 1.
        /// </summary>
        public static float HazardHit(int level, float share) =>
            Mathf.Max(1f, Ref(level, false) * share * EnemyDifficulty.HazardFactor());

        /// <summary>
        /// Interpolates in log space between rungs. Example: rungs (5,100) and (10,400) at level 7
        /// give t=0.4 and 100·4^0.4≈174. Below the first rung the first value holds, and a single
        /// rung is returned as is. Above the top, the last segment's rate continues: level 12 gives
        /// 400·4^0.4≈696.
        /// </summary>
        public static float Ref(int level, bool hp, bool boss = false)
        {
            List<(int level, float health, float damage)> l = boss ? BossLadder() : Ladder();
            float V(int i) => hp ? l[i].health : l[i].damage;
            if(l.Count == 0) return 0f;
            if(level <= l[0].level) return V(0);
            for(int i = 1; i < l.Count; i++)
                if(level <= l[i].level)
                {
                    // The Max(1, …) keeps two rungs at the same level from dividing by zero.
                    float t = (float)(level - l[i - 1].level) / Mathf.Max(1, l[i].level - l[i - 1].level);
                    return Mathf.Exp(Mathf.Lerp(Mathf.Log(V(i - 1)), Mathf.Log(V(i)), t));
                }
            int n = l.Count - 1;
            if(n == 0) return V(0);
            float rate = Mathf.Log(V(n) / V(n - 1)) / Mathf.Max(1, l[n].level - l[n - 1].level);
            return V(n) * Mathf.Exp(rate * (level - l[n].level));
        }

        /// <summary>
        /// One rung per boss whose prefab exists and whose biome level is positive, with health and
        /// damage scaled by its stage factor. An empty result is not cached, so it is rebuilt on
        /// every call until the scene has the prefabs.
        /// </summary>
        static List<(int level, float health, float damage)> BossLadder()
        {
            if(bossLadder != null && Time.unscaledTime - bossBuiltAt < 10f) return bossLadder;
            var list = new List<(int level, float health, float damage)>();
            foreach(var it in Bosses)
            {
                string prefab = it.prefab;
                Heightmap.Biome b = it.biome;
                GameObject go = ZNetScene.instance?.GetPrefab(prefab);
                Character c = go != null ? go.GetComponent<Character>() : null;
                int level = BiomeLevels.Of(b);
                if(c == null || level <= 0) continue;
                EnemyDifficulty.Stage stage = EnemyDifficulty.Classify(prefab);
                float hp = c.m_health * EnemyDifficulty.StageFactor(stage, true);
                float dmg = BlightMist.BaseDamage(go) * EnemyDifficulty.StageFactor(stage, false);
                if(hp > 0f && dmg > 0f) list.Add((level, hp, dmg));
            }
            list.Sort((x, y) => x.level.CompareTo(y.level));
            Rising(list);
            if(list.Count == 0) return list;
            bossLadder = list;
            bossBuiltAt = Time.unscaledTime;
            return bossLadder;
        }

        // The value is the strongest guardian at or below each level.
        static void Rising(List<(int level, float health, float damage)> list)
        {
            // The running maximum keeps every log ratio non-negative, so interpolation and
            // extrapolation never fall with level.
            for(int i = 1; i < list.Count; i++)
                list[i] = (list[i].level, Mathf.Max(list[i].health, list[i - 1].health), Mathf.Max(list[i].damage, list[i - 1].damage));
        }

        /// <summary>
        /// One rung per biome other than Ocean and None that has a positive level, an anchor, and
        /// positive health and damage. Biomes that share a level add separate rungs at that level.
        /// </summary>
        static List<(int level, float health, float damage)> Ladder()
        {
            if(ladder != null && Time.unscaledTime - builtAt < 10f) return ladder;
            var list = new List<(int level, float health, float damage)>();
            foreach(Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                if(b == Heightmap.Biome.Ocean || b == Heightmap.Biome.None) continue;
                int level = BiomeLevels.Of(b);
                string anchor = RunicKin.AnchorFor(b);
                if(level <= 0 || anchor == null) continue;
                float hp = BlightMist.AnchorHealth(anchor);
                float dmg = BlightMist.BaseDamage(ZNetScene.instance?.GetPrefab(anchor)) * EnemyDifficulty.StagePartOf(anchor, false);
                if(hp > 0f && dmg > 0f) list.Add((level, hp, dmg));
            }
            list.Sort((x, y) => x.level.CompareTo(y.level));
            Rising(list);
            if(list.Count == 0) return list;
            ladder = list;
            builtAt = Time.unscaledTime;
            return ladder;
        }
    }
}
