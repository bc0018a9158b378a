/*
 * Defines a fixed table of ore veins, builds a networked prefab for each by cloning the game's tin
 * rock, then reshaping and repainting it, and scatters the veins over the world once per world on
 * the server. Prefab building runs after ZNetScene and ObjectDB wake. Placement polls from
 * Game.Update every 15 seconds until a world key marks it done, and writes persistent ZDOs flagged
 * with SeededKey. The owner of each flagged vein later seats it on the ground near its point
 * through Settle, or removes it when no spot fits. Destroyed veins drop their ore as one stack
 * through a prefix on DropOnDestroyed, and lookup helpers map ore names back to vein definitions
 * and progress keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    // Рудные жилы: стоят в земле, как камни добычи, бьются инструментом подходящего уровня и сыплют свою руду.
    // Жилы раскладываются по биомам со своим шансом на ячейку; возле построек и локаций жилы не ставятся.
    public static class Veins
    {
        /// <summary>
        /// One vein kind. Id is the prefab name that is built and placed, Ore is the item prefab it
        /// drops, Tex is the stem of its embedded texture names, and Tier and Health go to the
        /// cloned Destructible as minimum tool tier and hit points.
        /// </summary>
        public sealed class VeinDef
        {
            public string Id;
            public string Ore;
            public string Name;
            public string Tex;
            public Shape Shape;
            public int Tier;
            public float Health;
            /// <summary>
            /// Chance per biome that a 128 m cell of that biome gets this vein. Order matters:
            /// SightBoss reads only the first entry, and PortalBoss scans the entries in order.
            /// </summary>
            public (Heightmap.Biome biome, float chance)[] Rates;

            /// <summary>
            /// Inclusive range of ore pieces dropped as one stack. Pile draws Random.Range(Min, Max
            /// + 1), so the default gives 4 to 8.
            /// </summary>
            public int Min = 4, Max = 8;      // число руд разово - жилы роняют больше камня
            /// <summary>
            /// Emission strength, passed to VeinGlow as its Max and multiplied into the emission
            /// colour in Painted.
            /// </summary>
            public float Glow = 1.0f;
            /// <summary>
            /// When false, no metal map is loaded and Painted turns metalness off.
            /// </summary>
            public bool Metal = true;
            /// <summary>
            /// When false, no emission map is loaded and no VeinGlow component is added.
            /// </summary>
            public bool Emission = true;
        }

        /// <summary>
        /// Model a vein wears. Tin keeps the cloned tin rock; every other shape replaces it in
        /// Build.
        /// </summary>
        public enum Shape { Tin, Obsidian, Mud, RockA, Arrow }

        /// <summary>
        /// Order matters for Pick: within a biome, earlier entries claim the lower part of the
        /// roll. Summed chances stay below 1 in every biome (Black Forest 0.1 + 0.08 + 0.06 + 0.01
        /// = 0.25, Mistlands 0.45), and the rest of the roll means no vein in that cell.
        /// </summary>
        public static readonly List<VeinDef> All = new List<VeinDef>
        {
            new VeinDef { Id = "PT_VeinThunderCopper", Ore = "PT_OreThunderCopper", Name = "Thunder copper deposit",
                Shape = Shape.RockA, Tex = "thunder-copper", Tier = 0, Health = 90f, Metal = false,
                Rates = new[] { (Heightmap.Biome.BlackForest, 0.1f) } },
            new VeinDef { Id = "PT_VeinHeavyTin", Ore = "PT_OreHeavyTin", Name = "Heavy tin deposit",
                Shape = Shape.Tin, Tex = "heavy-tin", Tier = 0, Health = 90f, Emission = false,
                Rates = new[] { (Heightmap.Biome.BlackForest, 0.08f) } },
            new VeinDef { Id = "PT_VeinRunebearingCopper", Ore = "PT_OreRunebearingCopper", Name = "Runebearing copper deposit",
                Shape = Shape.RockA, Tex = "runic-copper", Tier = 0, Health = 90f,
                Rates = new[] { (Heightmap.Biome.BlackForest, 0.06f) } },
            new VeinDef { Id = "PT_VeinHotIron", Ore = "PT_OreHotIron", Name = "Hot iron deposit",
                Shape = Shape.RockA, Tex = "hot-iron", Tier = 3, Health = 260f, Min = 6, Max = 10,
                Rates = new[] { (Heightmap.Biome.BlackForest, 0.01f), (Heightmap.Biome.AshLands, 0.3f) } },
            new VeinDef { Id = "PT_VeinBogScrap", Ore = "PT_OreBogScrap", Name = "Bog scrap pile",
                Shape = Shape.Mud, Tier = 2, Health = 160f, Metal = false, Emission = false,
                Rates = new[] { (Heightmap.Biome.Swamp, 0.18f) } },
            new VeinDef { Id = "PT_VeinBarrowSilver", Ore = "PT_OreBarrowSilver", Name = "Barrow silver deposit",
                Shape = Shape.RockA, Tex = "barrow-silver", Tier = 2, Health = 160f,
                Rates = new[] { (Heightmap.Biome.Mountain, 0.1f) } },
            new VeinDef { Id = "PT_VeinFrostIron", Ore = "PT_OreFrostIron", Name = "Frost iron deposit",
                Shape = Shape.RockA, Tex = "frost-iron", Tier = 2, Health = 160f, Glow = 0.3f,
                Rates = new[] { (Heightmap.Biome.Mountain, 0.12f), (Heightmap.Biome.DeepNorth, 0.2f) } },
            new VeinDef { Id = "PT_VeinArrowCopper", Ore = "PT_OreArrowCopper", Name = "Arrow copper deposit",
                Shape = Shape.Arrow, Tex = "arrow", Tier = 2, Health = 160f, Metal = false,
                Rates = new[] { (Heightmap.Biome.Mountain, 0.06f), (Heightmap.Biome.DeepNorth, 0.12f) } },
            new VeinDef { Id = "PT_VeinWindTin", Ore = "PT_OreWindTin", Name = "Wind tin deposit",
                Shape = Shape.Tin, Tex = "wind-tin", Tier = 2, Health = 160f, Metal = false, Emission = false,
                Rates = new[] { (Heightmap.Biome.Plains, 0.4f) } },
            new VeinDef { Id = "PT_VeinWhisperSilver", Ore = "PT_OreWhisperSilver", Name = "Whisper silver deposit",
                Shape = Shape.Obsidian, Tex = "whisper-obsidian", Tier = 3, Health = 260f, Metal = false,
                Rates = new[] { (Heightmap.Biome.Mistlands, 0.45f) } },
        };

        /// <summary>
        /// Linear search by prefab name; returns the first match or null.
        /// </summary>
        public static VeinDef Of(string prefab)
        {
            foreach (var d in All)
                if (d.Id == prefab) return d;
            return null;
        }

        /// <summary>
        /// Linear search by ore item name; returns the first match or null, which SightBoss and
        /// PortalBoss turn into a null key.
        /// </summary>
        public static VeinDef OfOre(string ore)
        {
            foreach (var d in All)
                if (d.Ore == ore) return d;
            return null;
        }

        // После какого босса руда жилы видна - по первому биому жилы
        public static string SightBoss(string ore)
        {
            // Only the first Rates entry counts. Hot iron lists Black Forest first, so it returns
            // "defeated_eikthyr" even though its larger chance is in the Ash Lands.
            var d = OfOre(ore);
            if (d == null || d.Rates == null || d.Rates.Length == 0) return null;
            switch (d.Rates[0].Item1)
            {
                case Heightmap.Biome.BlackForest: return "defeated_eikthyr";
                case Heightmap.Biome.Swamp: return "defeated_gdking";
                case Heightmap.Biome.Mountain: return "defeated_bonemass";
                case Heightmap.Biome.Plains: return "defeated_dragon";
                case Heightmap.Biome.Mistlands: return "defeated_goblinking";
                case Heightmap.Biome.AshLands: return "defeated_queen";
                case Heightmap.Biome.DeepNorth: return "defeated_fader";
                default: return null;
            }
        }

        // Каким боссом открывается портал на руду: по главному биому жилы, на ступень дальше. Оловянный камень просит
        // отдельного босса - для него жилы нет.
        public static string PortalBoss(string ore)
        {
            // This ore has no vein in All, so its key is fixed before the lookup.
            if (ore == "PT_OreScarletTin") return "defeated_gdking";
            var d = OfOre(ore);
            if (d == null || d.Rates == null || d.Rates.Length == 0) return null;
            // A biome counts as main when its chance is at least half of the best one, and the
            // first such entry in Rates order decides. Hot iron: best 0.3, Black Forest 0.01 <
            // 0.15 is skipped, Ash Lands gives "defeated_fader". Arrow copper: best 0.12, Mountain
            // 0.06 is not below 0.06, so Mountain wins with "defeated_dragon".
            float best = 0; foreach (var r in d.Rates) if (r.Item2 > best) best = r.Item2;
            foreach (var r in d.Rates)
            {
                if (r.Item2 < best * 0.5f) continue;
                switch (r.Item1)
                {
                    case Heightmap.Biome.BlackForest: return "defeated_gdking";
                    case Heightmap.Biome.Swamp: return "defeated_bonemass";
                    case Heightmap.Biome.Mountain: return "defeated_dragon";
                    case Heightmap.Biome.Plains: return "defeated_goblinking";
                    case Heightmap.Biome.Mistlands: return "defeated_queen";
                    case Heightmap.Biome.AshLands: return "defeated_fader";
                    case Heightmap.Biome.DeepNorth: return "defeated_frozenking";
                }
            }
            return null;
        }

        /// <summary>
        /// A vein is recognised by the VeinMark component that Build adds to every vein prefab.
        /// </summary>
        public static bool Is(GameObject go) { return go != null && go.GetComponent<VeinMark>() != null; }

        /// <summary>
        /// Built prefabs keyed by Id. An entry whose object was destroyed compares equal to null
        /// and is rebuilt by Ensure.
        /// </summary>
        private static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Inactive parent that survives scene loads. The built prefabs under it stay inactive in
        /// the hierarchy, so their components do not wake.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Set on the first error, so repeated Ensure failures are logged only once.
        /// </summary>
        private static bool told;

        /// <summary>
        /// Local position, rotation and scale for each ice shard of the Arrow shape; Arrow
        /// instantiates one shard per entry.
        /// </summary>
        private static readonly (Vector3 p, Quaternion r, Vector3 s)[] Shards =
        {
            (new Vector3(-0.23414f, 0.08300f, 0.16956f), new Quaternion(-0.22413f, -0.56419f, -0.23493f, -0.75912f), new Vector3(0.52270f, 0.31341f, 0.52270f)),
            (new Vector3(-0.39414f, 0.10389f, -0.07044f), new Quaternion(0f, 0f, 0.19340f, 0.98112f), new Vector3(0.52270f, 0.32013f, 0.52270f)),
            (new Vector3(-0.02675f, 0.31204f, 0.04856f), new Quaternion(-0.24392f, -0.96902f, 0.00553f, 0.03850f), new Vector3(0.52270f, 0.32401f, 0.52270f)),
            (new Vector3(-0.14846f, 0.23389f, -0.04002f), new Quaternion(0.12079f, -0.90743f, 0.07934f, -0.39456f), new Vector3(0.52270f, 0.32401f, 0.52270f)),
            (new Vector3(0.06386f, 0.22789f, 0.17756f), new Quaternion(-0.11657f, -0.59134f, -0.15432f, -0.78289f), new Vector3(0.52270f, 0.31341f, 0.52270f)),
            (new Vector3(0.08286f, 0.20200f, 0.08756f), new Quaternion(-0.31399f, -0.94468f, -0.07057f, 0.06323f), new Vector3(0.52270f, 0.32401f, 0.52270f)),
            (new Vector3(-0.06514f, 0.04000f, -0.02044f), new Quaternion(-0.22780f, -0.58130f, 0.24837f, 0.74062f), new Vector3(0.52270f, 0.45033f, 0.52270f)),
            (new Vector3(0.12186f, 0.18100f, -0.13944f), new Quaternion(-0.17660f, -0.89589f, 0.07884f, 0.39998f), new Vector3(0.52270f, 0.32401f, 0.52270f)),
        };

        /// <summary>
        /// Entry point for both Awake postfixes. Any exception from Ensure is caught here and never
        /// reaches the game's own Awake.
        /// </summary>
        private static void Safely()
        {
            try { Ensure(); }
            catch (Exception e) { if (!told) { told = true; Plugin.Log?.LogError("[Рудные жилы] " + e); } }
        }

        /// <summary>
        /// Needs ZNetScene and its tin rock as a template, and returns quietly until both exist. It
        /// runs after both ZNetScene and ObjectDB wake, in either order. Prefabs are built once,
        /// but Content.Prefab and Drops run on every call, so drop tables get filled once ObjectDB
        /// knows the ore items.
        /// </summary>
        private static void Ensure()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            var tin = scene.GetPrefab("MineRock_Tin");
            if (tin == null) return;
            // The shelf is created once and reused for every later call.
            if (shelf == null)
            {
                var go = new GameObject("PT_RunicVeins_prefabs");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                shelf = go.transform;
            }
            foreach (var d in All)
            {
                // A cached prefab is reused. When Build fails, the Id stays out of the cache, so
                // the next call tries again.
                if (!prefabs.TryGetValue(d.Id, out var go) || go == null)
                {
                    go = Build(d, tin, scene);
                    if (go == null) continue;
                    prefabs[d.Id] = go;
                }
                // Runs for cached prefabs too, not only for newly built ones.
                Content.Prefab(go);
                Drops(go, d);
            }
        }

        // Список добычи жилы: одна руда, выпадает от Min до Max штук
        private static void Drops(GameObject go, VeinDef d)
        {
            // If the ore item is not known yet, or the clone has no DropOnDestroyed, the table is
            // left as the tin rock had it.
            var item = ObjectDB.instance?.GetItemPrefab(d.Ore);
            var dd = go.GetComponent<DropOnDestroyed>();
            if (item == null || dd == null) return;
            // Pile depends on this layout: it reads m_dropMin, m_dropMax and only the first
            // entry's item.
            dd.m_dropWhenDestroyed = new DropTable
            {
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = 1, m_weight = 1 },
                },
                m_dropMin = d.Min, m_dropMax = d.Max, m_dropChance = 1f, m_oneOfEach = false,
            };
        }

        /// <summary>
        /// Clones the tin rock, retunes its Destructible and hover name, swaps the model for
        /// non-Tin shapes, then paints it. If the new shape fails, the half-built clone is
        /// destroyed and a plain tin clone with the same stats is returned instead. The result is
        /// parented under shelf.
        /// </summary>
        private static GameObject Build(VeinDef d, GameObject tin, ZNetScene scene)
        {
            var go = PrefabManager.Instance.CreateClonedPrefab(d.Id, tin);
            go.transform.SetParent(shelf, false);
            go.AddComponent<VeinMark>();

            var des = go.GetComponent<Destructible>();
            des.m_health = d.Health;
            des.m_minToolTier = d.Tier;
            // Cleared so that breaking the vein spawns nothing beyond its drop table.
            des.m_spawnWhenDestroyed = null;

            var hover = go.GetComponent<HoverText>();
            if (hover != null) hover.m_text = L.Id("piece." + d.Id + ".name", d.Name);

            // Non-Tin shapes first lose all of the tin rock's children, colliders and LOD group.
            // Only the new model remains, and no LOD group points at removed renderers.
            if (d.Shape != Shape.Tin)
            {
                // Iterates from the last child down, because each DestroyImmediate lowers
                // childCount at once.
                for (int i = go.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                foreach (var col in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
                var lod = go.GetComponent<LODGroup>();
                if (lod != null) UnityEngine.Object.DestroyImmediate(lod);
                bool made = false;
                switch (d.Shape)
                {
                    case Shape.Obsidian: // форма и звуки обсидианового камня
                        made = Borrow(go, scene.GetPrefab("MineRock_Obsidian"));
                        Sounds(des, scene.GetPrefab("MineRock_Obsidian"), destroyed: true); break;
                    case Shape.Mud: // груда грязи со скрапом
                        made = Borrow(go, scene.GetPrefab("mudpile"));
                        Sounds(des, scene.GetPrefab("mudpile"), destroyed: false); break;
                    case Shape.RockA: made = RockA(go); break; // валун, как лесные камни
                    case Shape.Arrow: made = Arrow(go, scene); // лавовый валун с ледяными осколками
                        Extra(des, scene.GetPrefab("fx_crystal_destruction")); break;   // блеск при смерти
                }
                // Any shape helper that reports no renderer ends up here. The setup above is
                // repeated because the earlier clone, with its effect changes, was destroyed.
                if (!made)
                {
                    Plugin.Log?.LogWarning("[Рудные жилы] " + d.Id + ": форма " + d.Shape + " не найдена в игре - жила на форме оловянной");
                    UnityEngine.Object.DestroyImmediate(go);
                    go = PrefabManager.Instance.CreateClonedPrefab(d.Id, tin);
                    go.transform.SetParent(shelf, false);
                    go.AddComponent<VeinMark>();
                    des = go.GetComponent<Destructible>();
                    des.m_health = d.Health; des.m_minToolTier = d.Tier; des.m_spawnWhenDestroyed = null;
                    hover = go.GetComponent<HoverText>();
                    if (hover != null) hover.m_text = L.Id("piece." + d.Id + ".name", d.Name);
                }
            }

            // When Env.Headless is set, painting and the glow component are skipped, and the vein
            // keeps the materials it borrowed.
            if (!Env.Headless)
            {
                Paint(go, d, tin);
                if (d.Emission) go.AddComponent<VeinGlow>().Max = d.Glow;
            }
            return go;
        }

        // Жила на чужой форме берет эффекты удара (и, если нужно, разрушения) у того камня, чью форму носит;
        // иначе его эффекты удара добавляются к разрушению жилы
        private static void Sounds(Destructible des, GameObject from, bool destroyed)
        {
            // The hit effect is copied only when the source has at least one prefab. With
            // destroyed false, as for the mud pile, the source's hit effects are appended to the
            // vein's destroyed effects instead of replacing them.
            var src = from != null ? from.GetComponent<Destructible>() : null;
            if (des == null || src == null) return;
            if (src.m_hitEffect != null && src.m_hitEffect.m_effectPrefabs != null && src.m_hitEffect.m_effectPrefabs.Length > 0)
                des.m_hitEffect = src.m_hitEffect;
            if (destroyed && src.m_destroyedEffect != null && src.m_destroyedEffect.m_effectPrefabs != null && src.m_destroyedEffect.m_effectPrefabs.Length > 0)
                des.m_destroyedEffect = src.m_destroyedEffect;
            if (!destroyed && src.m_hitEffect != null && src.m_hitEffect.m_effectPrefabs != null)
                foreach (var fx in src.m_hitEffect.m_effectPrefabs) Extra(des, fx.m_prefab);
        }

        // Эффекты жилы - над эффектами камня, а не вместо них
        private static void Extra(Destructible des, GameObject fx)
        {
            if (des == null || fx == null) return;
            // Copies the current destroyed effects into a new array, adds one enabled entry for
            // fx, and assigns a new EffectList holding that array.
            var list = new List<EffectList.EffectData>(des.m_destroyedEffect?.m_effectPrefabs ?? new EffectList.EffectData[0])
            { new EffectList.EffectData { m_prefab = fx, m_enabled = true } };
            des.m_destroyedEffect = new EffectList { m_effectPrefabs = list.ToArray() };
        }

        // Форма из другого камня: его части и коллайдеры; чужие скрипты не переносятся
        private static bool Borrow(GameObject to, GameObject from)
        {
            // Copies each child of the source with its scripts and rigidbodies stripped. Root
            // colliders of the four supported kinds are recreated on the target, and a root mesh
            // becomes a child named "model". Success means the target now has at least one
            // renderer, active or not.
            if (from == null) return false;
            foreach (Transform t in from.transform)
            {
                var c = UnityEngine.Object.Instantiate(t.gameObject, to.transform, false);
                c.name = t.name;
                Strip(c);
            }
            foreach (var col in from.GetComponents<Collider>()) CopyCollider(col, to);
            var mf = from.GetComponent<MeshFilter>();
            var mr = from.GetComponent<MeshRenderer>();
            if (mf != null && mr != null)
            {
                var p = new GameObject("model");
                p.transform.SetParent(to.transform, false);
                p.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                p.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
            }
            return to.GetComponentsInChildren<Renderer>(true).Length > 0;
        }

        private static void Strip(GameObject go)
        {
            // Removes every MonoBehaviour and Rigidbody in the subtree, inactive ones included.
            // Colliders and renderers stay.
            foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(m);
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
        }

        private static void CopyCollider(Collider c, GameObject to)
        {
            // Only box, sphere, capsule and mesh colliders are copied, with their shape fields.
            // Any other collider type is dropped.
            switch (c)
            {
                case BoxCollider _:
                    var b = to.AddComponent<BoxCollider>(); b.center = ((BoxCollider)c).center; b.size = ((BoxCollider)c).size; break;
                case SphereCollider _:
                    var s = to.AddComponent<SphereCollider>(); s.center = ((SphereCollider)c).center; s.radius = ((SphereCollider)c).radius; break;
                case CapsuleCollider _:
                    var k = to.AddComponent<CapsuleCollider>(); k.center = ((CapsuleCollider)c).center;
                    k.radius = ((CapsuleCollider)c).radius; k.height = ((CapsuleCollider)c).height; k.direction = ((CapsuleCollider)c).direction; break;
                case MeshCollider _:
                    var m = to.AddComponent<MeshCollider>(); m.sharedMesh = ((MeshCollider)c).sharedMesh; m.convex = ((MeshCollider)c).convex; break;
            }
        }

        // Жила-валун, как лесные камни вокруг
        private static bool RockA(GameObject go)
        {
            // Colliders inside rock_a survive Strip and become the vein's collision. A missing
            // asset or renderer returns false, and Build then falls back to the tin shape.
            var src = VanillaAssets.Load<GameObject>("Assets/world/Props/rock_a/rock_a.prefab");
            if (src == null) return false;
            var inst = UnityEngine.Object.Instantiate(src, go.transform, false);
            inst.name = "rock_a";
            inst.transform.localPosition = Vector3.zero;
            Strip(inst);
            return inst.GetComponentInChildren<Renderer>(true) != null;
        }

        // Стреловая жила - лавовый валун с ледяными осколками
        private static Material crystalMat;

        private static bool Arrow(GameObject go, ZNetScene scene)
        {
            // The shard prefab comes from ZNetScene when it is registered there, otherwise from
            // the asset path. The rock mesh takes the tin rock's material, which Paint later
            // replaces with a painted copy.
            var rock = VanillaAssets.Load<Mesh>("Assets/world/Props/Ashlands/Rocks/model/Ashlands_LavaRock6.obj");
            var prefab = scene.GetPrefab("BlackIceShard_01")
                ?? VanillaAssets.Load<GameObject>("Assets/world/Props/Ice_FimbulWinter/BlackIceShard_01.prefab");
            if (rock == null || prefab == null) return false;
            var mat = ZNetScene.instance.GetPrefab("MineRock_Tin")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;

            var home = new GameObject("rock");
            home.transform.SetParent(go.transform, false);
            // The two offsets nearly cancel: 68.17486 + 0.42991 × -158.33 ≈ 0.10 on x, and
            // 59.22655 + 0.38495 × -153.99 ≈ -0.05 on z. So the scaled mesh sits at about the
            // vein's pivot.
            home.transform.localPosition = new Vector3(68.17486f, -0.06111f, 59.22655f);
            home.transform.localScale = new Vector3(0.42991f, 0.31355f, 0.38495f);
            // Paint tells the rock from the shards by this name; any other name would be painted
            // with the crystal material.
            var mesh = new GameObject("default");
            mesh.transform.SetParent(home.transform, false);
            mesh.transform.localPosition = new Vector3(-158.33f, 0f, -153.99f);
            mesh.AddComponent<MeshFilter>().sharedMesh = rock;
            mesh.AddComponent<MeshRenderer>().sharedMaterial = mat;

            // The borrowed mesh brings no collider, so a 1.35 × 0.5 × 1.1 m box resting on the
            // pivot is added here.
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.25f, 0f); col.size = new Vector3(1.35f, 0.5f, 1.1f);

            // Shards are named crystal0, crystal1 and so on, and lose their network views, so they
            // exist only as part of the vein model.
            int n = 0;
            foreach (var (p, r, s) in Shards)
            {
                var o = UnityEngine.Object.Instantiate(prefab, go.transform, false);
                o.name = "crystal" + n++;
                Strip(o);
                foreach (var nv in o.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nv);
                o.transform.localPosition = p;
                o.transform.localRotation = r;
                o.transform.localScale = s;
            }
            return true;
        }

        // Текстуры жил из ресурсов сборки, с кэшем по имени
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        private static Texture2D Tex(string name, bool linear)
        {
            // Results are cached by name, null included, so a missing or unreadable image is
            // looked up only once. The linear flag only matters on the first load of a name.
            if (textures.TryGetValue(name, out var t)) return t;
            Texture2D tex = null;
            // Reads the embedded resource "PassiveTree.vein.<name>.png"; a null stream leaves tex
            // null.
            using var png = typeof(Veins).Assembly.GetManifestResourceStream("PassiveTree.vein." + name + ".png");
            if (png != null)
            {
                var bytes = new byte[png.Length];
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends.
                for (var read = 0; read < bytes.Length;)
                {
                    var n = png.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // A mipmapped 2×2 texture is handed to UiKit.LoadPng with the bytes. Point
                // filtering and clamped edges are set before loading.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "PT_Vein_" + name };
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                // On failure the texture is destroyed and null is cached. On success, Apply(true,
                // true) builds mipmaps and makes the texture non-readable.
                if (!PassiveTree.UI.UiKit.LoadPng(tex, bytes, false))
                {
                    UnityEngine.Object.Destroy(tex); tex = null;
                }
                else tex.Apply(true, true);
            }
            return textures[name] = tex;
        }

        // Текстура жилы для других частей мода
        internal static Texture2D Texture(string name, bool linear) => Tex(name, linear);

        // Материал жилы на основе материала камня: своя альбедо, без мха и карты блеска, металл и свечение по своим картам
        internal static Material Painted(Material src, string name, Texture2D albedo, Texture2D glow, float glowPower, Texture2D metal)
        {
            // Works on a copy, so the source material is left as it was. Every property is guarded
            // by HasProperty, so a shader without that property just skips the step.
            var mat = new Material(src) { name = name };
            if (albedo != null)
            {
                mat.mainTexture = albedo;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo);
            }
            // Мох родного камня убирается
            if (mat.HasProperty("_MossTransition")) mat.SetFloat("_MossTransition", 1f);
            if (mat.HasProperty("_MossAlpha")) mat.SetFloat("_MossAlpha", 0f);
            // Карта блеска камня снимается
            if (mat.HasProperty("_GlossMap")) mat.SetTexture("_GlossMap", null);
            if (mat.HasProperty("_UseGlossMap")) mat.SetFloat("_UseGlossMap", 0f);
            // Металл - по своей карте, иначе без металла
            if (metal != null && mat.HasProperty("_MetalTex"))
            {
                mat.SetTexture("_MetalTex", metal);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
                if (mat.HasProperty("_MetalGloss")) mat.SetFloat("_MetalGloss", 1f);
            }
            else if (mat.HasProperty("_MetalTex"))
            {
                mat.SetTexture("_MetalTex", Texture2D.blackTexture);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            }
            // Свечение - по своей карте, иначе гасится
            if (glow != null)
            {
                if (mat.HasProperty("_EmissiveTex")) mat.SetTexture("_EmissiveTex", glow);
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", glow);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white * glowPower);
                mat.EnableKeyword("_EMISSION");
            }
            else
            {
                if (mat.HasProperty("_EmissiveTex")) mat.SetTexture("_EmissiveTex", Texture2D.blackTexture);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            }
            return mat;
        }

        private static void Paint(GameObject go, VeinDef d, GameObject tin)
        {
            if (d.Shape == Shape.Mud)
            {
                // Груда: материалы скрапа получают текстуру скрапа, прочие - грязи; без текстур груда лишь подкрашивается
                var grass = Tex("bog-mud_albedo", false);
                var scrap = Tex("bog-scrap_albedo", false);
                var scrapMetal = Tex("bog-scrap_metal", true);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    // If both textures are missing, each renderer gets a slight green tint
                    // instead. If only one is missing, materials of that kind are skipped at the
                    // tex == null check.
                    if (grass == null && scrap == null) { Tint(r, new Color(0.82f, 1f, 0.78f)); continue; }
                    var mats = r.sharedMaterials;
                    for (var i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        // A case-insensitive search for "scrap" in the material name picks the
                        // texture. Scrap materials also get the metal map when the shader has
                        // _MetallicGlossMap.
                        bool isScrap = mats[i].name.IndexOf("scrap", StringComparison.OrdinalIgnoreCase) >= 0;
                        var tex = isScrap ? scrap : grass;
                        if (tex == null) continue;
                        var m = new Material(mats[i]) { name = d.Id + (isScrap ? "_scrap" : "_mud") };
                        m.mainTexture = tex;
                        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                        if (isScrap && scrapMetal != null && m.HasProperty("_MetallicGlossMap")) { m.SetTexture("_MetallicGlossMap", scrapMetal); m.EnableKeyword("_METALLICGLOSSMAP"); }
                        mats[i] = m;
                    }
                    r.sharedMaterials = mats;
                }
                return;
            }

            // The tin rock's material is the base for RockA and Arrow rocks. Tin and Obsidian
            // shapes repaint their own materials instead.
            var src = tin.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            string t = d.Tex;
            // Arrow rocks use the shared "arrow-rock" albedo and emission, while the others build
            // names from Tex. Frost iron, for example, loads frost-iron_albedo and
            // frost-iron_emission, and also frost-iron_metal because Metal is true.
            var albedo = Tex(d.Shape == Shape.Arrow ? "arrow-rock_albedo" : t + "_albedo", false);
            var glow = d.Emission ? Tex(d.Shape == Shape.Arrow ? "arrow-rock_emission" : t + "_emission", false) : null;
            var metal = d.Metal ? Tex(t + "_metal", true) : null;

            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // On the Arrow shape, every renderer except the rock named "default" is a shard
                // and gets the single crystal material.
                bool shard = d.Shape == Shape.Arrow && r.name != "default";
                var mats = r.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (shard) { mats[i] = Crystal(mats[i]); continue; }
                    // For RockA and Arrow rocks, every slot gets a painted copy of the tin
                    // material; a null base leaves the slot unchanged.
                    var s = (d.Shape == Shape.Tin || d.Shape == Shape.Obsidian) ? mats[i] : src;
                    if (s == null) continue;
                    mats[i] = Painted(s, d.Id + "_mat", albedo, glow, d.Glow, metal);
                }
                r.sharedMaterials = mats;
            }
        }

        // Материал ледяных осколков: своя текстура, без свечения
        private static Material Crystal(Material src)
        {
            // One material is made from the first non-null source and then returned for every
            // shard, whatever material the shard had. If none exists yet and the source is null,
            // null is returned.
            if (crystalMat != null || src == null) return crystalMat ?? src;
            crystalMat = new Material(src) { name = "PT_VeinArrowCopper_crystal" };
            var glacier = Tex("arrow-crystal_albedo", false);
            if (glacier != null) { crystalMat.mainTexture = glacier; if (crystalMat.HasProperty("_MainTex")) crystalMat.SetTexture("_MainTex", glacier); }
            if (crystalMat.HasProperty("_EmissionColor")) crystalMat.SetColor("_EmissionColor", Color.black);
            if (crystalMat.HasProperty("_EmissiveColor")) crystalMat.SetColor("_EmissiveColor", Color.black);
            crystalMat.DisableKeyword("_EMISSION");
            return crystalMat;
        }

        /// <summary>
        /// Multiplies each material's _Color by c on a copy, then assigns the copies to this
        /// renderer only.
        /// </summary>
        private static void Tint(Renderer r, Color c)
        {
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var m = new Material(mats[i]);
                if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * c);
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }

        // ------------------------------------------------------------ жребий

        private const string PlacedKey = "pov_runic_veins_v1";
        /// <summary>
        /// Size of the placement cell in metres; each cell gets one roll.
        /// </summary>
        private const float Cell = 128f;
        /// <summary>
        /// Radius from the world centre within which cell centres and dry-run samples count.
        /// </summary>
        private const float Edge = 10200f;
        /// <summary>
        /// Terrain height taken as the water line. Lay wants a point 1.5 m above it, or no more
        /// than 1 m below it in the swamp.
        /// </summary>
        private const float Water = 30f;
        private const float SwampDepth = -1f;
        /// <summary>
        /// Limit in degrees, used by the world-gen slope test in Lay and the relief test in Fits.
        /// </summary>
        private const float MaxSlope = 35f;
        /// <summary>
        /// Keep-out radius around player-built objects; also the cell size of the building grid.
        /// </summary>
        private const float BuildGap = 40f;
        /// <summary>
        /// Minimum spacing between veins and other ore rocks; also the cell size of that grid.
        /// </summary>
        private const float VeinGap = 20f;
        /// <summary>
        /// ZDO flag set on every vein that Lay creates; Settle acts only on flagged veins.
        /// </summary>
        public static readonly int SeededKey = "pt_rvein_seeded".GetStableHashCode();
        /// <summary>
        /// ZDO flag set once Settle has seated a vein, so the vein is not moved again.
        /// </summary>
        public static readonly int SettledKey = "pt_rvein_settled4".GetStableHashCode();

        /// <summary>
        /// Unscaled time of the next placement attempt. It becomes float.MaxValue once the world
        /// key shows placement is done.
        /// </summary>
        private static float nextTry;

        // Сервер раскладывает жилы один раз на мир; ключ мира не дает повторить
        private static void ServerTick()
        {
            // Retries every 15 seconds until every precondition holds.
            if (Time.unscaledTime < nextTry) return;
            nextTry = Time.unscaledTime + 15f;
            var net = ZNet.instance; var zs = ZoneSystem.instance; var gen = WorldGenerator.instance;
            if (net == null || !net.IsServer() || zs == null || ZDOMan.instance == null || gen == null || ZNetScene.instance == null) return;
            if (WorldKeys.Has(PlacedKey)) { nextTry = float.MaxValue; return; }
            // Waits for location instances, because their radii keep veins away from them.
            if (zs.m_locationInstances == null || zs.m_locationInstances.Count == 0) return;
            // Every vein prefab must be registered first, since the created ZDOs refer to these
            // prefab hashes.
            foreach (var b in All) if (ZNetScene.instance.GetPrefab(b.Id) == null) return;

            var sw = Stopwatch.StartNew();
            var sum = Lay(gen, zs, false);
            // Set right after the real run, so later ticks stop at the key check above.
            WorldKeys.Set(PlacedKey);
            Plugin.Log?.LogInfo("[Рудные жилы] " + sum + ", за " + sw.ElapsedMilliseconds + " мс");
        }

        /// <summary>
        /// Spatial hash of points on square cells of one size, used to ask whether any stored point
        /// lies within a radius.
        /// </summary>
        private sealed class Grid
        {
            private readonly float size;
            private readonly Dictionary<long, List<Vector3>> cells = new Dictionary<long, List<Vector3>>();
            public Grid(float s) { size = s; }
            /// <summary>
            /// Puts x in the high 32 bits and z, as unsigned, in the low 32 bits, so negative cells
            /// do not clash with positive ones.
            /// </summary>
            private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
            public void Add(Vector3 p)
            {
                var k = Key(Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.z / size));
                if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<Vector3>();
                list.Add(p);
            }
            /// <summary>
            /// Searches only the 3 × 3 cells around p, so r must not exceed the cell size; Lay
            /// always passes equal values. Distance is horizontal only and must be strictly less
            /// than r.
            /// </summary>
            public bool Near(Vector3 p, float r)
            {
                int cx = Mathf.FloorToInt(p.x / size), cz = Mathf.FloorToInt(p.z / size);
                for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
                {
                    if (!cells.TryGetValue(Key(cx + x, cz + z), out var list)) continue;
                    foreach (var q in list) { float dx = q.x - p.x, dz = q.z - p.z; if (dx * dx + dz * dz < r * r) return true; }
                }
                return false;
            }
        }

        // Габарит тела жилы относительно ее точки
        internal struct Footing { public Vector2 Center, Half; public float Bottom, Height; }

        // Полуразмах жилы по ее твердым коллайдерам - когда видимых частей нет
        internal static float Footprint(GameObject go, Vector3 pivot)
        {
            // Starts at 0.8 m as a floor; the result is capped at 4 m.
            float reach = 0.8f;
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                var b = c.bounds;
                float fx = Mathf.Max(Mathf.Abs(b.min.x - pivot.x), Mathf.Abs(b.max.x - pivot.x));
                float fz = Mathf.Max(Mathf.Abs(b.min.z - pivot.z), Mathf.Abs(b.max.z - pivot.z));
                // Half the sum of each solid collider's x and z reach from the pivot, and the
                // largest such value is kept. A collider reaching 1 m on x and 3 m on z gives 0.5
                // + 1.5 = 2 m.
                reach = Mathf.Max(reach, Mathf.Min(fx, fz) * 0.5f + Mathf.Max(fx, fz) * 0.5f);
            }
            return Mathf.Min(reach, 4f);
        }

        // Тело жилы по включенным мешам; без них - по коллайдерам
        internal static Footing Body(GameObject go, Vector3 pivot)
        {
            // Union of the bounds of enabled mesh renderers on active objects; inactive children
            // are not searched.
            bool any = false; var mm = new Bounds();
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
                if (mr != null && mr.enabled) { if (!any) { mm = mr.bounds; any = true; } else mm.Encapsulate(mr.bounds); }
            // With no meshes, the body is a square of Footprint half size around the pivot, with
            // its bottom at the pivot and a height of 1 m.
            if (!any) { float f = Footprint(go, pivot); return new Footing { Half = new Vector2(f, f), Bottom = 0f, Height = 1f }; }
            // Half sizes are capped at 4 m, and height is kept at least Tolerance (0.3 m), which
            // sets the floor of the relief limit in Fits.
            return new Footing
            {
                Center = new Vector2(mm.center.x - pivot.x, mm.center.z - pivot.z),
                Half = new Vector2(Mathf.Min(mm.extents.x, 4f), Mathf.Min(mm.extents.z, 4f)),
                Bottom = mm.min.y - pivot.y, Height = Mathf.Max(mm.size.y, Tolerance),
            };
        }

        // Девять точек по габариту тела: низшая и высшая земля под жилой
        internal static bool Ground(ZoneSystem zs, Vector3 c, Footing m, out float lo, out float hi)
        {
            // Samples a 3 × 3 pattern at 60% of the half sizes around the body centre. With Half
            // (2, 1), samples sit ±1.2 m on x and ±0.6 m on z. Any failed ground lookup makes the
            // whole test false.
            lo = float.MaxValue; hi = float.MinValue;
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                if (!zs.GetGroundHeight(new Vector3(c.x + m.Center.x + dx * m.Half.x * 0.6f,
                    0f, c.z + m.Center.y + dz * m.Half.y * 0.6f), out var gh)) return false;
                lo = Mathf.Min(lo, gh); hi = Mathf.Max(hi, gh);
            }
            return true;
        }

        private static bool Fits(ZoneSystem zs, Transform self, Vector3 c, Footing m, bool swamp, Heightmap.Biome biome, out float y)
        {
            y = 0f;
            // Order of checks: zone loaded, outside no-build locations, same biome as the laid
            // point (skipped for None), ground readable, relief, water, then clearance. On
            // success, y is the seat height.
            if (!zs.IsZoneLoaded(c)) return false;
            if (Location.IsInsideNoBuildLocation(c)) return false;
            if (biome != Heightmap.Biome.None && WorldGenerator.instance.GetBiome(c) != biome) return false;
            if (!Ground(zs, c, m, out float lo, out float hi)) return false;
            // Relief must stay within 45% of body height, and its slope over 1.2 times the larger
            // half size within 35°. Body height 1 m allows 0.45 m of relief; with a larger half
            // size of 2 m that is atan(0.45 / 2.4) ≈ 10.6°, so here the height limit is the one
            // that applies.
            if (hi - lo > m.Height * MaxBuried || Mathf.Atan((hi - lo) / (Gap * Mathf.Max(m.Half.x, m.Half.y))) * Mathf.Rad2Deg > MaxSlope) return false;
            // The lowest sample must be at least 0.3 m above water; the swamp case allows down to
            // 1 m below it.
            if (lo - zs.m_waterLevel < (swamp ? SwampDepth : Tolerance)) return false;
            // Places the body's bottom 0.15 m below the lowest ground sample.
            y = lo - Embed - m.Bottom;
            // Checks a box from 0.2 m to 3.2 m above the lowest ground, widened by 1.2 m on each
            // side. Any non-trigger collider on the block layers that is not part of the vein
            // itself rejects the spot. At most 24 hits are read.
            int n = Physics.OverlapBoxNonAlloc(new Vector3(c.x + m.Center.x, lo + 0.2f + 1.5f, c.z + m.Center.y),
                new Vector3(m.Half.x + Gap, 1.5f, m.Half.y + Gap), hits, Quaternion.identity, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var co = hits[i];
                if (co != null && !co.transform.IsChildOf(self)) return false;
            }
            return true;
        }

        /// <summary>
        /// Rolls one vein per world cell and writes persistent ZDOs. With dry true it only counts,
        /// and it also measures land per biome. Returns the report text. Rolls depend only on the
        /// world seed and cell index, so a dry run repeats a real run's picks, while the spots
        /// found also depend on what already stands.
        /// </summary>
        internal static string Lay(WorldGenerator gen, ZoneSystem zs, bool dry)
        {
            var builds = new Grid(BuildGap);
            var veins = new Grid(VeinGap);
            var ours = new HashSet<int>();
            // Vein prefabs and the listed ore rocks all count as existing veins for spacing.
            foreach (var d in All) ours.Add(d.Id.GetStableHashCode());
            foreach (var n in new[] { "MineRock_Tin", "rock4_copper", "rock4_copper_frac", "mudpile", "mudpile2", "silvervein", "silvervein_frac", "MineRock_Obsidian", "PT_AzuriteVein" })
                ours.Add(n.GetStableHashCode());
            // При сухом прогоне уже стоящие жилы мода не мешают
            var rocks = new HashSet<int>();
            foreach (var d in All) rocks.Add(d.Id.GetStableHashCode());

            foreach (var kv in ZDOMan.instance.m_objectsByID)
            {
                var zdo = kv.Value; if (zdo == null || !zdo.IsValid()) continue;
                // Any object with a creator id counts as a building. Other objects are recorded
                // only if they are one of the ore prefabs above.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) { builds.Add(zdo.GetPosition()); continue; }
                if (ours.Contains(zdo.GetPrefab()) && (!dry || !rocks.Contains(zdo.GetPrefab()))) veins.Add(zdo.GetPosition());
            }

            // Локации: центр и радиус с запасом
            var locs = new List<KeyValuePair<Vector3, float>>();
            // Radius is the exterior radius, at least 8 m, plus 6 m; a location without data gets
            // 22 m.
            foreach (var li in zs.m_locationInstances.Values)
                locs.Add(new KeyValuePair<Vector3, float>(li.m_position,
                    (li.m_location != null ? Mathf.Max(li.m_location.m_exteriorRadius, 8f) : 16f) + 6f));

            // With no world loaded, the seed is 0.
            int seed = ZNet.World != null ? ZNet.World.m_seed : 0;
            int placed = 0, noSpot = 0;
            var byOre = new Dictionary<string, int>();
            // Счетчики по биомам: ячейки, выбор, постановка и причины отказа попыток
            var why = new Dictionary<Heightmap.Biome, int[]>();
            // Counters per biome: 0 cells, 1 cells with a pick, 2 placed, then refusals for 3
            // water, 4 Ash Lands colour alpha (reported as lava), 5 slope, 6 building, 7 vein, 8
            // location, 9 point in another biome.
            int[] W(Heightmap.Biome b) { if (!why.TryGetValue(b, out var a)) why[b] = a = new int[10]; return a; }
            // Суша по биомам для отчета - по точкам мелкой сетки внутри ячейки
            const int SubGrid = 4;
            var land = new Dictionary<Heightmap.Biome, int>();
            var got = new Dictionary<Heightmap.Biome, int>();
            // ceil(10200 / 128) = 80, so cells run from -80 to 79 on each axis before the circular
            // cut.
            int span = Mathf.CeilToInt(Edge / Cell);
            for (int bx = -span; bx < span; bx++) for (int bz = -span; bz < span; bz++)
            {
                float cx = bx * Cell, cz = bz * Cell;
                float nx = cx + Cell / 2f, nz = cz + Cell / 2f;
                if (nx * nx + nz * nz > Edge * Edge) continue;   // за краем мира

                // The cell's biome is read at its centre, and every attempt must land in that same
                // biome.
                var end = gen.GetBiome(nx, nz);
                var pool = W(end);
                pool[0]++;

                // Dry only: 16 samples per cell, each standing for 32 × 32 m, are counted as land
                // of their biome when above Water. This feeds the km² figure.
                if (dry)
                    for (int sx = 0; sx < SubGrid; sx++) for (int sz = 0; sz < SubGrid; sz++)
                    {
                        float px = cx + (sx + 0.5f) * Cell / SubGrid, pz = cz + (sz + 0.5f) * Cell / SubGrid;
                        if (px * px + pz * pz > Edge * Edge || gen.GetHeight(px, pz) < Water) continue;
                        var b = gen.GetBiome(px, pz);
                        land.TryGetValue(b, out int n); land[b] = n + 1;
                    }

                // Per-cell generator state mixed from the seed and cell indices and forced odd. It
                // yields the pick roll, the attempt points and the rotation, in that order.
                var state = (uint)((long)seed * 2654435761L ^ (long)(uint)(bx * 40503) ^ (long)(uint)(bz * -2048144777) ^ 0x5eed) | 1u;
                // One roll in [0, 1) per cell. A cell gets nothing when its biome has no listed
                // vein or the roll exceeds the summed chances.
                var pick = Pick(end, Rnd(ref state));
                if (pick == null) continue;
                pool[1]++;

                int id = pick.Id.GetStableHashCode();
                bool done = false;
                // Tries up to eight random points in the cell. The first point that passes every
                // test is used; if none passes, the cell stays empty.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    float x = cx + Rnd(ref state) * Cell;
                    float z = cz + Rnd(ref state) * Cell;
                    if (gen.GetBiome(x, z) != end) { pool[9]++; continue; }   // точка в чужом биоме

                    float h = gen.GetHeight(x, z, out var col);
                    // A point must stand 1.5 m above the water line, or no more than 1 m below it
                    // in the swamp, where bog piles may sit in shallow water.
                    if (h - Water < (end == Heightmap.Biome.Swamp ? SwampDepth : 1.5f)) { pool[3]++; continue; }
                    // In the Ash Lands, points whose terrain colour alpha exceeds 0.4 are refused.
                    if (end == Heightmap.Biome.AshLands && col.a > 0.4f) { pool[4]++; continue; }
                    if (Slope(gen, x, z, h) > MaxSlope) { pool[5]++; continue; }
                    var at = new Vector3(x, h, z);
                    // Spacing also counts veins placed earlier in this same pass, which are added
                    // below.
                    if (builds.Near(at, BuildGap)) { pool[6]++; continue; }
                    if (veins.Near(at, VeinGap)) { pool[7]++; continue; }
                    bool block = false;
                    foreach (var lp in locs)
                    {
                        float dx = lp.Key.x - x, dz = lp.Key.z - z;
                        if (dx * dx + dz * dz < lp.Value * lp.Value) { block = true; break; }
                    }
                    if (block) { pool[8]++; continue; }

                    if (!dry)
                    {
                        // The ZDO gets the vein's prefab hash, a random yaw from the cell state
                        // and SeededKey, so its owner later seats it through Settle. A null ZDO
                        // ends this cell's attempts, and the cell counts as having no spot.
                        var zdo = ZDOMan.instance.CreateNewZDO(at, id);
                        if (zdo == null) break;
                        zdo.Persistent = true; zdo.Type = ZDO.ObjectType.Default; zdo.Distant = false;
                        zdo.SetPrefab(id);
                        zdo.SetRotation(Quaternion.Euler(0f, Rnd(ref state) * 360f, 0f));
                        zdo.Set(SeededKey, true);
                    }
                    veins.Add(at);
                    placed++; pool[2]++;
                    var big = gen.GetBiome(x, z);   // жила засчитывается биому точки, где она встала
                    got.TryGetValue(big, out int g); got[big] = g + 1;
                    byOre.TryGetValue(pick.Id, out int oc); byOre[pick.Id] = oc + 1;
                    done = true;
                    break;
                }
                // Counts cells that had a pick but no passing point.
                if (!done) noSpot++;
            }

            var names = new System.Text.StringBuilder();
            foreach (var kv in byOre) names.Append(names.Length > 0 ? ", " : "").Append(kv.Key).Append(' ').Append(kv.Value);

            var tails = new System.Text.StringBuilder();
            foreach (var kv in why)
            {
                var cell = kv.Value; land.TryGetValue(kv.Key, out int ground); got.TryGetValue(kv.Key, out int big);
                // Each dry sample stands for 32 × 32 = 1024 m², so km² = samples × 1024 / 1e6.
                // Density is veins placed in that biome divided by that area.
                float km2 = ground * (Cell / SubGrid) * (Cell / SubGrid) / 1e6f;
                tails.Append($"\n  {kv.Key}: ячеек {cell[0]}, выбрано {cell[1]}, поставлено {cell[2]}")
                    .Append(dry && km2 > 0 ? $", суши {km2:F0} км², {big / km2:F1} жил/км² суши" : "")
                    .Append($" | отказы попыток: вода {cell[3]}, лава {cell[4]}, склон {cell[5]}, постройка {cell[6]}, руда {cell[7]}, локация {cell[8]}, чужой биом {cell[9]}");
            }
            // Report: total placed, count per Id, cells without a spot, then one line per biome.
            return "поставлено " + placed + " (" + names + "), ячеек без места " + noSpot + tails;
        }

        /// <summary>
        /// Walks All in order, subtracting each matching chance from the roll until the roll falls
        /// inside one. Black Forest with roll 0.15: thunder copper takes 0.1, leaving 0.05 &lt;
        /// 0.08, so heavy tin is picked. A roll of 0.25 or more returns null.
        /// </summary>
        private static VeinDef Pick(Heightmap.Biome biome, float roll)
        {
            foreach (var d in All)
                foreach (var r in d.Rates ?? new (Heightmap.Biome, float)[0])
                    if (r.Item1 == biome)
                    {
                        if (roll < r.Item2) return d;
                        roll -= r.Item2;
                    }
            return null;
        }

        /// <summary>
        /// Central differences 2 m to each side, over a 4 m baseline. A 4 m rise across x gives
        /// atan(1) = 45°, which is above MaxSlope.
        /// </summary>
        private static float Slope(WorldGenerator gen, float x, float z, float h)
        {
            float dx = gen.GetHeight(x + 2f, z) - gen.GetHeight(x - 2f, z);
            float dz = gen.GetHeight(x, z + 2f) - gen.GetHeight(x, z - 2f);
            return Mathf.Atan(Mathf.Sqrt(dx * dx + dz * dz) / 4f) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Linear congruential step. The top 24 bits divided by 2^24 give a float in [0, 1).
        /// </summary>
        private static float Rnd(ref uint state)
        {
            state = state * 1664525u + 1013904223u;
            return (state >> 8) / 16777216f;
        }

        // --------------------------------------------- посадка жил на месте

        private static readonly List<Piece> pieces = new List<Piece>();
        /// <summary>
        /// Shared result buffer for the overlap queries in Fits and Blockers, holding at most 24
        /// colliders.
        /// </summary>
        private static readonly Collider[] hits = new Collider[24];
        /// <summary>
        /// Frame of the last counter reset; together with settledThisFrame it limits Settle to
        /// three veins per frame.
        /// </summary>
        private static int settleFrame = -1;
        private static int settledThisFrame;
        /// <summary>
        /// Layer mask for the clearance checks, built on first use.
        /// </summary>
        private static int blockMask;
        /// <summary>
        /// Age in seconds a vein must reach before it may be seated.
        /// </summary>
        private const float Wait = 2.5f;
        private const float Sink = 0.12f;
        /// <summary>
        /// Search radii in metres. Ring 0 is the laid point itself, and each other ring has eight
        /// candidates, 49 in all.
        /// </summary>
        private static readonly float[] Rings = { 0f, 3f, 6f, 9f, 12f, 16f, 20f };
        /// <summary>
        /// Slack in metres: minimum body height, margin above water, and the drift Reground allows.
        /// </summary>
        internal const float Tolerance = 0.3f;
        /// <summary>
        /// Horizontal clearance around the body; also the factor in the slope test.
        /// </summary>
        private const float Gap = 1.2f;
        /// <summary>
        /// Depth in metres at which the body's bottom sits below the lowest ground.
        /// </summary>
        private const float Embed = 0.15f;
        /// <summary>
        /// Largest relief under a vein, as a fraction of its body height.
        /// </summary>
        private const float MaxBuried = 0.45f;

        /// <summary>
        /// Seats a freshly laid vein. A player build within 40 m removes it. Otherwise it moves to
        /// the first ring point that passes Fits and is marked settled, or is removed if no point
        /// passes.
        /// </summary>
        internal static void Settle(ZNetView nv, float age)
        {
            // Разложенная жила садится один раз, у владельца, не больше трех за кадр
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || age < Wait) return;
            var z = nv.GetZDO();
            if (!z.GetBool(SeededKey, false) || z.GetBool(SettledKey, false)) return;
            // The per-frame counter resets the first time Settle runs in a new frame.
            if (Time.frameCount != settleFrame) { settleFrame = Time.frameCount; settledThisFrame = 0; }
            if (settledThisFrame >= 3) return;

            var zs = ZoneSystem.instance; var tf = nv.transform; var at = tf.position;
            if (zs == null) return;
            // Checks nine points 26 m apart around the vein.
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)   // соседние зоны должны быть загружены
                if (!zs.IsZoneLoaded(at + new Vector3(dx * 26f, 0, dz * 26f))) return;
            // Counted before the checks below, so veins that end up removed also use up one of the
            // frame's three.
            settledThisFrame++;

            pieces.Clear();
            // A piece placed by a player within BuildGap removes the vein rather than moving it.
            Piece.GetAllPiecesInRadius(at, BuildGap, pieces);
            foreach (var piece in pieces)
                if (piece != null && piece.IsPlacedByPlayer()) { Gone(nv, "у постройки"); return; }

            if (blockMask == 0)
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");

            // Тело жилы; болотной груде можно стоять ниже уровня воды
            var body = Body(nv.gameObject, at);
            bool swamp = Utils.GetPrefabName(nv.gameObject) == "PT_VeinBogScrap";
            var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;

            // Место ищется по кольцам вокруг точки; поворот колец задан координатами, чтобы у всех вышло одно место
            var seed = (uint)(Mathf.RoundToInt(at.x) * 73856093 ^ Mathf.RoundToInt(at.z) * 19349663 | 1);
            foreach (var r in Rings)
            {
                int n = r <= 0 ? 1 : 8;
                float t0 = Rnd(ref seed) * 360f;
                for (int i = 0; i < n; i++)
                {
                    var c = at + Quaternion.Euler(0f, t0 + i * 360f / n, 0f) * Vector3.forward * r;
                    if (!Fits(zs, tf, c, body, swamp, biome, out float y)) continue;
                    // Sets the position on both the transform and the ZDO; SettledKey stops later
                    // runs.
                    var shown = new Vector3(c.x, y, c.z); tf.position = shown; z.SetPosition(shown); z.Set(SettledKey, true);
                    if (r > 0) Plugin.Log?.LogInfo("[Рудные жилы] место занято - сдвинута на " + r.ToString("F0") + " м: " + shown);
                    return;
                }
            }
            Gone(nv, "нет свободного места");
        }

        // Отчет о месте жилы: зазор низа над землей, доля высоты над высшей землей и имена того, что мешает
        internal static string Blockers(GameObject go, out float air, out float shown)
        {
            // Diagnostics for a placed vein: uses the same body and ground as Fits, and lists the
            // root names of colliders in a slightly narrower clearance box.
            var at = go.transform.position;
            var body = Body(go, at);
            air = shown = float.NaN;
            if (blockMask == 0)
                blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            // Both outputs stay NaN when the ground cannot be sampled.
            if (Ground(ZoneSystem.instance, at, body, out var zlo, out var zhi))
            {
                // Example: pivot y 10, Bottom -0.2, Height 1, lowest ground 9.6 and highest 9.9
                // give air 0.2 and shown (10.8 - 9.9) / 1 = 0.9.
                air = (at.y + body.Bottom) - zlo;
                shown = ((at.y + body.Bottom + body.Height) - zhi) / body.Height;
            }
            var list = new List<string>();
            // Margin is 0.8 × Gap = 0.96 m, and the box spans 0.2 m to 3.2 m above the lowest
            // ground. The vein's own colliders are skipped.
            int n = Physics.OverlapBoxNonAlloc(
                new Vector3(at.x + body.Center.x, zlo + 1.7f, at.z + body.Center.y),
                new Vector3(body.Half.x + Gap * 0.8f, 1.5f, body.Half.y + Gap * 0.8f),
                hits, Quaternion.identity, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (hits[i] == null || hits[i].transform.IsChildOf(go.transform)) continue;
                list.Add(hits[i].transform.root.name);
            }
            return string.Join(",", list);
        }

        // Жила следует за позицией своего ZDO
        internal static void Follow(ZNetView nv)
        {
            var tf = nv.transform; var at = nv.GetZDO().GetPosition();
            // Snaps only when the vein is more than 1 cm away (squared distance 1e-4).
            if ((tf.position - at).sqrMagnitude > 1e-4f) tf.position = at;
        }

        // Жила заново садится на низшую землю под собой, если ушла от нее дальше допуска
        internal static bool Reground(ZNetView nv)
        {
            // Uses the same seat height as Fits, without the clearance or slope tests. Returns
            // false when the zone or ground is unavailable. Returns true when the vein already
            // sits within 0.3 m, or after moving it.
            var zs = ZoneSystem.instance; var tf = nv.transform; var at = tf.position;
            if (zs == null || !zs.IsZoneLoaded(at)) return false;
            var body = Body(nv.gameObject, at);
            if (!Ground(zs, at, body, out float zlo, out float zhi)) return false;
            float need = zlo - Embed - body.Bottom;
            if (Mathf.Abs(need - at.y) <= Tolerance) return true;
            at.y = need; tf.position = at; nv.GetZDO().SetPosition(at);
            return true;
        }

        /// <summary>
        /// Logs the reason and position, then destroys the networked object.
        /// </summary>
        private static void Gone(ZNetView nv, string why)
        {
            Plugin.Log?.LogInfo("[Рудные жилы] " + why + " - убрана: " + nv.transform.position);
            nv.Destroy();
        }

        /// <summary>
        /// Builds vein prefabs when the scene wakes. Low priority makes this run after
        /// higher-priority postfixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix() { Safely(); }
        }

        /// <summary>
        /// Runs again once ObjectDB wakes, so drop tables get their ore items.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB
        {
            [HarmonyPriority(Priority.VeryLow)]
            private static void Postfix() { Safely(); }
        }

        // Жила роняет всю руду одной стопкой над землей
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static class Pile
        {
            /// <summary>
            /// First priority makes this run before other prefixes. Returning false skips the
            /// original drop logic, but only for veins.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(DropOnDestroyed __instance)
            {
                // Non-vein objects, and veins whose first drop has no ItemDrop, go through the
                // original code.
                if (__instance.GetComponent<VeinMark>() == null) return true;
                var table = __instance.m_dropWhenDestroyed;
                var item = table?.m_drops != null && table.m_drops.Count > 0 ? table.m_drops[0].m_item : null;
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) return true;
                // Inclusive count, for example 4 to 8 with the default Min and Max; a count of
                // zero or less drops nothing.
                int count = UnityEngine.Random.Range(table.m_dropMin, table.m_dropMax + 1);
                if (count <= 0) return false;
                var at = __instance.transform.position;
                float ground = ZoneSystem.instance.GetGroundHeight(at);
                // A drop point below the ground is lifted to 0.1 m above it, then raised by
                // m_spawnYOffset, at least 0.4 m.
                if (at.y < ground) at.y = ground + 0.1f;
                // The item data is cloned and its drop prefab set, then dropped as one stack of
                // count with a random yaw.
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = item;
                ItemDrop.DropItem(data, count, at + Vector3.up * Mathf.Max(__instance.m_spawnYOffset, 0.4f),
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                return false;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class WorldStart
        {
            /// <summary>
            /// Delays the first placement attempt until 20 s after the zone system starts.
            /// </summary>
            private static void Postfix() { nextTry = Time.unscaledTime + 20f; }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class Poll
        {
            /// <summary>
            /// Called every frame; ServerTick limits its own rate through nextTry.
            /// </summary>
            private static void Postfix() { ServerTick(); }
        }
    }
}
