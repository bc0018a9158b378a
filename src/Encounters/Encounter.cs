using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Общее для всех встреч: уровень зверя по месту рождения, состояние встречи в ZDO самого зверя,
    /// право на встречу через сервер и поиск свободного места под неё.
    /// </summary>
    public static class Encounter
    {
        /// <summary>Фиксированный уровень встречи, int в ZDO.</summary>
        public const string LevelKey = "pt.enc.lvl";
        /// <summary>Состояние встречи, int; 0 — свободна.</summary>
        public const string StateKey = "pt.enc.state";
        /// <summary>Личность встречи: строка из uid ZDO зверя.</summary>
        public const string IdKey = "pt.enc.id";
        /// <summary>Кто взял встречу: PlayerID игрока.</summary>
        public const string ByKey = "pt.enc.by";

        static long next;
        static ZRoutedRpc registered;

        /// <summary>
        /// Запрос права на встречу. Сервер перечитывает состояние в ZDO и отдаёт право только одному игроку.
        /// </summary>
        const string Ask = "PoV_EncClaim";
        const string Answer = "PoV_EncClaimed";
        static readonly Dictionary<long, Action<bool>> waiting = new Dictionary<long, Action<bool>>();
        internal const float TrunkReach = 1f;

        static readonly Dictionary<int, float> solid = new Dictionary<int, float>();
        static readonly List<ZDO> near = new List<ZDO>();

        /// <summary>
        /// Уровень зверя по месту: на арене — число из её границ, иначе — по биому.
        /// </summary>
        public static int LevelAt(Vector3 pos)
        {
            Vector3 a = pos;
            if (a.y > 3000f) a.y = 0f;
            int capped;
            if (CreatureLevels.ArenaAt(a, out capped))
                return Mathf.Max(1, capped);
            Heightmap.Biome b = Heightmap.FindBiome(a);
            if (b == Heightmap.Biome.None && WorldGenerator.instance != null)
                b = WorldGenerator.instance.GetBiome(a);
            return Mathf.Max(1, BiomeLevels.Of(b));
        }

        /// <summary>
        /// Уровень по биому места, без границ арены.
        /// </summary>
        public static int BiomeLevelAt(Vector3 pos)
        {
            Vector3 a = pos;
            if (a.y > 3000f) a.y = 0f;
            Heightmap.Biome b = Heightmap.FindBiome(a);
            if (b == Heightmap.Biome.None && WorldGenerator.instance != null)
                b = WorldGenerator.instance.GetBiome(a);
            return Mathf.Max(1, BiomeLevels.Of(b));
        }

        /// <summary>
        /// Может ли начаться новая встреча: не когда встречи мира выключены. what - какая, для лога.
        /// </summary>
        public static bool MayStart(string what)
        {
            if (WorldSystems.EncountersOn) return true;
            LogOnce.Say("[Encounters]", "switched off in this world: " + what, false);
            return false;
        }

        /// <summary>
        /// Уровень встречи: фиксированный из ZDO; владелец записывает его при первом обращении.
        /// Пока записи нет — уровень по месту.
        /// </summary>
        public static int Level(ZNetView v)
        {
            if (v == null || !v.IsValid()) return 1;
            ZDO z = v.GetZDO();
            int f = z.GetInt(LevelKey, 0);
            if (f <= 0 && v.IsOwner())
            {
                f = LevelAt(v.transform.position);
                z.Set(LevelKey, f);
            }
            return f > 0 ? f : LevelAt(v.transform.position);
        }

        /// <summary>Личность встречи: из ZDO или из uid зверя; владелец её записывает.</summary>
        public static string Id(ZNetView v)
        {
            if (v == null || !v.IsValid()) return "";
            ZDO z = v.GetZDO();
            string s = z.GetString(IdKey, "");
            if (s.Length == 0)
            {
                s = z.m_uid.UserID.ToString("x") + "-" + z.m_uid.ID.ToString("x");
                if (v.IsOwner()) z.Set(IdKey, s);
            }
            return s;
        }

        /// <summary>Состояние встречи этого зверя. Зверь без пометки считается свободным.</summary>
        public static int State(ZNetView v)
        {
            if (v == null || !v.IsValid()) return 0;
            return v.GetZDO().GetInt(StateKey, 0);
        }

        /// <summary>
        /// Попросить право на зверя: сервер переводит состояние из from в to, только если оно ещё from,
        /// записывает взявшего и передаёт ему владение ZDO. Ответ приходит в done.
        /// </summary>
        public static void Claim(ZNetView v, int from, int to, Action<bool> done)
        {
            if (v == null || !v.IsValid() || ZRoutedRpc.instance == null)
            {
                if (done != null) done(false);
                return;
            }
            Register();
            ZDOID id = v.GetZDO().m_uid;
            long seq = ++next;
            waiting[seq] = done;
            ZPackage p = new ZPackage();
            p.Write(id); p.Write(from); p.Write(to); p.Write(seq);
            p.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask, p);
        }

        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Ask, (sender, pkg) =>
            {
                try
                {
                    ZDOID id = pkg.ReadZDOID();
                    int from = pkg.ReadInt(), to = pkg.ReadInt();
                    long seq = pkg.ReadLong(), who = pkg.ReadLong();
                    bool ok = false;
                    ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    if (z != null && z.GetInt(StateKey, 0) == from)
                    {
                        z.Set(StateKey, to);
                        z.Set(ByKey, who);
                        z.SetOwner(sender);
                        ok = true;
                    }
                    ZPackage reply = new ZPackage();
                    reply.Write(seq); reply.Write(ok);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, Answer, reply);
                }
                catch (Exception e) { LogOnce.Say("[Встречи]", "claim: " + e.Message, true); }
            });
            ZRoutedRpc.instance.Register<ZPackage>(Answer, (sender, pkg) =>
            {
                long seq = pkg.ReadLong();
                bool ok = pkg.ReadBool();
                if (waiting.TryGetValue(seq, out Action<bool> done))
                {
                    waiting.Remove(seq);
                    try { if (done != null) done(ok); }
                    catch (Exception e) { LogOnce.Say("[Встречи]", "claim answer: " + e.Message, true); }
                }
            });
        }

        /// <summary>
        /// Место под встречу: случайная точка в пределах spread, годная по карте высот и свободная вокруг.
        /// </summary>
        public static Vector3? Ground(Vector3 around, float spread, float radius, int tries, System.Random rng,
            float maxSlope = 1.2f, float reach = 0f, bool wildOk = false)
        {
            for (int i = 0; i < tries; i++)
            {
                Vector3 at = around + new Vector3((float)(rng.NextDouble() * 2.0 - 1.0) * spread, 0f, (float)(rng.NextDouble() * 2.0 - 1.0) * spread);
                if (!LandFits(at, radius, maxSlope, out float h)) continue;
                if (!Free(at, radius, reach, wildOk)) continue;
                at.y = h;
                return at;
            }
            return null;
        }

        /// <summary>
        /// Годность места по карте высот, без физики: центр и восемь точек на окружности радиуса radius —
        /// не в воде и без перепада больше maxSlope.
        /// </summary>
        public static bool LandFits(Vector3 at, float radius, float maxSlope, out float h)
        {
            WorldGenerator gen = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;
            h = gen != null ? TerrainHeight(at.x, at.z) : at.y;
            if (zs != null && h < zs.m_waterLevel + 1.0f) return false;

            for (int r = 0; r < 8; r++)
            {
                float a = r * (Mathf.PI * 2f / 8);
                float px = at.x + Mathf.Cos(a) * radius;
                float pz = at.z + Mathf.Sin(a) * radius;
                float g = gen != null ? TerrainHeight(px, pz) : h;
                if (Mathf.Abs(g - h) > maxSlope || (zs != null && g < zs.m_waterLevel + 0.5f)) return false;
            }
            return true;
        }

        /// <summary>
        /// Свободно ли место: нет временных зон очистки, локаций генератора, построек игроков и помех рядом.
        /// </summary>
        public static bool Free(Vector3 at, float radius, float reach = 0f, bool wildOk = false)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
                foreach (ZoneSystem.ClearArea c in zs.m_tempClearAreas)
                    if (Utils.DistanceXZ(c.m_center, at) < c.m_radius + radius) return false;
            if (NearLocation(at, Mathf.Max(radius, reach))) return false;
            if (Built(at, radius + 20f)) return false;
            return !Obstructed(at, radius + 1f, wildOk);
        }

        /// <summary>Высота рельефа в точке по генератору мира, без построек.</summary>
        public static float TerrainHeight(float x, float z)
        {
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null) return 0f;
            Vector3 zp = ZoneSystem.GetZonePos(ZoneSystem.GetZone(new Vector3(x, 0f, z)));
            float minX = zp.x - 32f, minZ = zp.z - 32f, maxX = minX + 64f, maxZ = minZ + 64f;
            Heightmap.Biome b00 = gen.GetBiome(minX, minZ, 0.02f, false), b10 = gen.GetBiome(maxX, minZ, 0.02f, false),
                b01 = gen.GetBiome(minX, maxZ, 0.02f, false), b11 = gen.GetBiome(maxX, maxZ, 0.02f, false);
            if (b00 == b10 && b00 == b01 && b00 == b11) return gen.GetBiomeHeight(b00, x, z, out Color _, false, true);
            float lx = DUtils.SmoothStep(0f, 1f, Mathf.Clamp01((x - minX) / 64f)),
                  lz = DUtils.SmoothStep(0f, 1f, Mathf.Clamp01((z - minZ) / 64f));
            return DUtils.Lerp(DUtils.Lerp(gen.GetBiomeHeight(b00, x, z, out Color _, false, true), gen.GetBiomeHeight(b10, x, z, out Color _, false, true), lx),
                               DUtils.Lerp(gen.GetBiomeHeight(b01, x, z, out Color _, false, true), gen.GetBiomeHeight(b11, x, z, out Color _, false, true), lx), lz);
        }

        /// <summary>Суша ли точка: рельеф выше воды хотя бы на above.</summary>
        public static bool Dry(Vector3 at, float above = 0.5f)
        {
            ZoneSystem zs = ZoneSystem.instance;
            return zs == null || TerrainHeight(at.x, at.z) >= zs.m_waterLevel + above;
        }

        /// <summary>Стоит ли рядом локация генератора: точку уже заняла её внешняя зона.</summary>
        public static bool NearLocation(Vector3 at, float reach, Vector2s? except = null)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            Vector2s zone = ZoneSystem.GetZone(at);
            for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                {
                    Vector2s z = new Vector2s((short)(zone.x + dx), (short)(zone.y + dz));
                    if (except.HasValue && z == except.Value) continue;
                    if (zs.m_locationInstances.TryGetValue(z, out ZoneSystem.LocationInstance inst) && inst.m_location != null
                        && Utils.DistanceXZ(inst.m_position, at) < inst.m_location.m_exteriorRadius + reach)
                        return true;
                }
            return false;
        }

        /// <summary>Слои твёрдого, на которое можно встать.</summary>
        static int StandMask
        {
            get { return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle"); }
        }

        /// <summary>
        /// Хватит ли места, чтобы встать и не застрять: капсула на месте свободна, и хотя бы три из
        /// двенадцати направлений открыты на 3 м.
        /// </summary>
        public static bool Standable(Vector3 feet)
        {
            Vector3 a = feet + Vector3.up * 0.55f, b = feet + Vector3.up * 1.5f;
            int mask = StandMask;
            if (UnityEngine.Physics.CheckCapsule(a, b, 0.4f, mask, QueryTriggerInteraction.Ignore)) return false;
            int sides = 0;
            for (int r = 0; r < 12; r++)
            {
                float ra = r * (Mathf.PI * 2f / 12);
                Vector3 dir = new Vector3(Mathf.Sin(ra), 0f, Mathf.Cos(ra));
                if (!UnityEngine.Physics.CapsuleCast(a, b, 0.4f, dir, 3f, mask, QueryTriggerInteraction.Ignore))
                    sides++;
            }
            return sides >= 3;
        }

        /// <summary>Ближайшая от at годная точка, по кольцам через 1,5 м до maxR.</summary>
        public static Vector3? StandableNear(Vector3 at, float maxR)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return null;
            for (float r = 1.5f; r <= maxR; r += 1.5f)
            {
                int steps = Mathf.Max(8, Mathf.RoundToInt(r * 3f));
                for (int i = 0; i < steps; i++)
                {
                    float a = i * Mathf.PI * 2f / steps;
                    Vector3 c = at + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
                    if (zs.GetGroundHeight(c, out float gh) && zs.GetSolidHeight(c, out float sh, 1000))
                    {
                        // Не под высоким навесом и не у самой воды.
                        if (sh - gh > 1.5f || gh < zs.m_waterLevel + 0.3f) continue;
                        c.y = sh + 0.1f;
                        if (Standable(c)) return c;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Посадить встречу ногами на землю, если она отошла от земли больше чем на tolerance.
        /// Владелец сдвигает и ZDO, чтобы встреча не вернулась на старое место.
        /// </summary>
        public static bool Snap(ZNetView nview, Transform t, float tolerance = 0.3f)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || t == null || !zs.IsZoneLoaded(t.position)) return false;
            if (!zs.GetGroundHeight(t.position, out float gh)) return false;
            if (Mathf.Abs(gh - t.position.y) > tolerance)
            {
                Vector3 p = t.position;
                p.y = gh;
                t.position = p;
                if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().SetPosition(p);
            }
            return true;
        }

        /// <summary>
        /// Упирается ли в точку твёрдый объект из соседних ZDO. При wildOk дикие обитатели помехой не считаются.
        /// </summary>
        public static bool Obstructed(Vector3 at, float radius, bool wildOk = false)
        {
            ZDOMan zdoman = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zdoman == null || scene == null) return false;
            near.Clear();
            zdoman.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), near, null);
            foreach (ZDO z in near)
            {
                if (z == null) continue;
                int prefab = z.GetPrefab();
                float reach = ReachOf(z, scene);
                if (reach < 0f) continue;
                Vector3 d = z.GetPosition() - at;
                d.y = 0f;
                float r = radius + reach;
                if (d.sqrMagnitude > r * r) continue;
                if (wildOk && Halls.HallsSeat.IsWild(prefab)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Размах объекта на земле с учётом масштаба из ZDO, или -1, если он не помеха. Кэшируется по префабу.
        /// </summary>
        static float ReachOf(ZDO z, ZNetScene scene)
        {
            int prefab = z.GetPrefab();
            if (!solid.TryGetValue(prefab, out float unit))
            {
                GameObject pf = scene.GetPrefab(prefab);
                unit = -1f;
                if (pf != null && pf.GetComponent<Character>() == null && pf.GetComponent<ItemDrop>() == null && !pf.name.StartsWith("PoV_"))
                    unit = SolidReach(pf);
                solid[prefab] = unit;
            }
            if (unit < 0f) return unit;
            Vector3 s = z.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
            float k = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            return unit * (k > 0f ? k : 1f);
        }

        /// <summary>
        /// Наибольший горизонтальный размах твёрдых коллайдеров префаба от его корня, м, или -1, если ни один
        /// не опускается ниже 2,5 м над корнем. Каждый коллайдер берётся по углам своего бокса.
        /// </summary>
        internal static float SolidReach(GameObject pf)
        {
            float unit = -1f;
            Transform root = pf.transform;
            int solid = StandMask;
            foreach (Collider col in pf.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger || (solid & (1 << col.gameObject.layer)) == 0) continue;
                Vector3 bc, ext;
                switch (col)
                {
                    case BoxCollider b: bc = b.center; ext = b.size * 0.5f; break;
                    case SphereCollider sp: bc = sp.center; ext = Vector3.one * sp.radius; break;
                    case CapsuleCollider ca: bc = ca.center; ext = new Vector3(ca.radius, ca.height * 0.5f, ca.radius); break;
                    case MeshCollider mc when mc.sharedMesh != null: bc = mc.sharedMesh.bounds.center; ext = mc.sharedMesh.bounds.extents; break;
                    default: bc = Vector3.zero; ext = Vector3.one * 0.5f; break;
                }
                Transform ct = col.transform;
                float r = 0f, top = float.MaxValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 world = bc + new Vector3((i & 1) == 0 ? -ext.x : ext.x, (i & 2) == 0 ? -ext.y : ext.y, (i & 4) == 0 ? -ext.z : ext.z);
                    Vector3 local = root.InverseTransformPoint(ct.TransformPoint(world));
                    top = Mathf.Min(top, local.y);
                    local.y = 0f;
                    r = Mathf.Max(r, local.magnitude);
                }
                if (top > 2.5f) continue;
                unit = Mathf.Max(unit, r);
            }
            // Дерево мешает только стволом.
            if (unit > 1f && pf.GetComponent<TreeBase>() != null) unit = 1f;
            return unit;
        }

        /// <summary>
        /// Убрать диких обитателей вокруг точки. Возвращает число убранных.
        /// </summary>
        public static int ClearWild(Vector3 at, float radius)
        {
            ZDOMan zdoman = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zdoman == null || scene == null) return 0;
            near.Clear();
            zdoman.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), near, null);
            int done = 0;
            foreach (ZDO z in near.ToArray())
            {
                if (z == null || !z.IsValid() || !Halls.HallsSeat.IsWild(z.GetPrefab())) continue;
                float reach = radius + Mathf.Max(0f, ReachOf(z, scene));
                Vector3 d = z.GetPosition() - at;
                d.y = 0f;
                if (d.sqrMagnitude > reach * reach) continue;
                ZNetView nv = scene.FindInstance(z);
                if (nv != null)
                {
                    nv.ClaimOwnership();
                    scene.Destroy(nv.gameObject);
                }
                else
                {
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    zdoman.DestroyZDO(z);
                }
                done++;
            }
            return done;
        }

        /// <summary>Сгенерирована ли зона точки.</summary>
        public static bool Generated(Vector3 at)
        {
            return ZoneSystem.instance == null || ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(at));
        }

        /// <summary>
        /// Стоит ли рядом своё строение: охранная зона или постройка, поставленная игроком.
        /// </summary>
        public static bool Built(Vector3 at, float radius)
        {
            foreach (PrivateArea a in PrivateArea.m_allAreas)
                if (a != null && Utils.DistanceXZ(a.transform.position, at) < a.m_radius + radius) return true;
            var buf = new List<Piece>();
            Piece.GetAllPiecesInRadius(at, radius, buf);
            foreach (Piece p in buf)
                if (p != null && p.IsPlacedByPlayer()) return true;
            return false;
        }

        /// <summary>Число игроков в радиусе r от точки.</summary>
        public static int PlayersNear(Vector3 at, float r)
        {
            var buf = new List<Player>();
            Player.GetPlayersInRange(at, r, buf);
            return buf.Count;
        }

        /// <summary>
        /// Уровень существа по его родному биому.
        /// </summary>
        public static int NativeLevel(string prefab)
        {
            switch (prefab)
            {
                case "Skeleton": case "Ghost": case "Skeleton_NoArcher":
                    return BiomeLevels.Of(Heightmap.Biome.BlackForest);
                case "Skeleton_Poison": case "Draugr": case "Wraith": case "Draugr_Ranged": case "Draugr_Elite":
                    return BiomeLevels.Of(Heightmap.Biome.Swamp);
                case "Charred_Melee": case "Charred_Mage": case "Charred_Archer": case "Charred_Twitcher":
                    return BiomeLevels.Of(Heightmap.Biome.AshLands);
                default:
                    return BiomeLevels.Of(Heightmap.Biome.BlackForest);
            }
        }

        /// <summary>
        /// Регистрация RPC встреч при старте игры.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGame
        {
            static void Postfix()
            {
                Register();
            }
        }

    }
}
