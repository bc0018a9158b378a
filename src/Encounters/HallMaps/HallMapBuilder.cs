using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// Строит клетку по <see cref="Layout"/>: каждая деталь ставится по своему тегу. Деталь ставится
    /// префабом Валхейма через <see cref="Decor"/>; ящики и лампы с префиксом "~" ставит <see cref="HallMapStandIn"/>.
    /// </summary>
    public static class HallMapBuilder
    {
        /// <summary>Масштаб трипланарной текстуры у деталей в мировом масштабе.</summary>
        public const float WorldTiles = 0.25f;
        /// <summary>
        /// Keyed by the source material, so each source gets one world-tiled copy that every part
        /// sharing it reuses.
        /// </summary>
        static readonly Dictionary<Material, Material> worldMats = new Dictionary<Material, Material>();
        /// <summary>
        /// Remembers per prefab name whether it resolves to an item, false included, so a name is
        /// looked up only once.
        /// </summary>
        static readonly Dictionary<string, bool>       items     = new Dictionary<string, bool>();

        /// <summary>Слой статичной тверди.</summary>
        public static int SolidLayer => LayerMask.NameToLayer("static_solid");

        /// <summary>Сколько фигур вошло в статичные пакеты. Для журнала.</summary>
        public static int Batched;

        /// <summary>Сколько фигур в пакеты не вошло - без читаемой сетки, под аниматором или под
        /// некинематическим телом.</summary>
        public static int BatchSkipped;

        /// <summary>Источников, у которых выключены тени.</summary>
        public static int ShadowsOff;

        /// <summary>Шейдер части не рисуется на этой платформе - ей ставится стандартный, с текстурой и
        /// цветом.</summary>
        public static int Unsupported;
        /// <summary>
        /// Keyed by the source material, so each unsupported material is rebuilt and counted in
        /// Unsupported only once.
        /// </summary>
        static readonly Dictionary<Material, Material> fixedMats = new Dictionary<Material, Material>();

        /// <summary>
        /// Детали, попавшие в клетку. При <paramref name="live"/> - только интерактивные
        /// (<see cref="HallMapLive.Is"/>), иначе - только прочие.
        /// </summary>
        public static List<Layout.Part> PartsFor(Layout l, CellCtx ctx, bool live = false)
        {
            var n = new List<Layout.Part>();
            if (l == null) return n;
            // A tag the cell rules leave undecided (null) counts as excluded. With live unset only
            // non-interactive parts pass, so the live and plain lists never overlap.
            foreach (var p in l.Parts) if (HallMapTags.Part(p.Tag, ctx).GetValueOrDefault() && HallMapLive.Is(p) == live) n.Add(p);
            return n;
        }

        /// <summary>Ставит одну деталь, с текстурами в мировом масштабе.</summary>
        public static GameObject Make(Layout.Part p, Transform root, Theme biome) => Make(p, root, biome, true);

        /// <param name="worldMap">
        /// Сменить материал фигуры на ее двойник в мировом масштабе (<see cref="WorldTiles"/>).
        /// </param>
        public static GameObject Make(Layout.Part p, Transform root, Theme biome, bool worldMap)
        {
            if (p.Prefab.StartsWith("~box", System.StringComparison.Ordinal))
                return HallMapStandIn.Box(root, p.Pos, Quaternion.Euler(p.Rot), p.Scale,
                    p.Prefab.Length > 5 ? p.Prefab.Substring(5) : "wall", biome);
            // "~light" takes its argument after eight characters; with nothing after it an empty
            // string is passed.
            if (p.Prefab.StartsWith("~light", System.StringComparison.Ordinal))
                return HallMapStandIn.Lamp(root, p.Pos,
                    p.Prefab.Length > 7 ? p.Prefab.Substring(7) : "");

            var go = Decor.Local(p.Prefab, root, p.Pos, Quaternion.Euler(p.Rot), p.Scale);
            // Collision-only parts keep their colliders but draw and light nothing. They return
            // before the material, item and LOD steps, which would be wasted on them.
            if (go != null && HallMapTags.ColOnly(p.Tag))
            {
                HallsProp.Gut(go);
                Still(go);
                Quiet(go);
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                // LOD groups could switch renderers back on, so they are disabled too
                foreach (var lg in go.GetComponentsInChildren<LODGroup>(true)) lg.enabled = false;
                foreach (var lt in go.GetComponentsInChildren<Light>(true)) lt.enabled = false;
                return go;
            }

            if (go != null)
            {
                // Same cleanup order as collision-only parts: Still and Quiet come before any
                // material work, so removed components are never touched again.
                HallsProp.Gut(go);
                Still(go);
                Quiet(go);
                Drawable(go);
                if (IsItem(p.Prefab)) Unglow(go);
                // The largest axis decides the size, so a part scaled 2 x 0.5 x 0.5 counts as
                // large (2 > 1.4) and gets no full-detail widening.
                float s = Mathf.Max(p.Scale.x, Mathf.Max(p.Scale.y, p.Scale.z));
                // Only large parts get world tiling, and only when worldMap is set.
                if (worldMap && s > 1.4f && TilesInWorld(p.Prefab)) WorldMapped(go);
                // Small parts keep their full LOD detail.
                if (s < 0.95f) FullDetail(go, s);
            }
            return go;
        }

        /// <summary>Убирает с детали проекторы кругов, расширения и станции крафта вместе с их разметкой.</summary>
        internal static void Quiet(GameObject go)
        {
            // A projector on a child takes its whole child object with it; one on the root removes
            // only the component, since the part itself must stay.
            foreach (var cp in go.GetComponentsInChildren<CircleProjector>(true))
                if (cp != null) Object.DestroyImmediate(cp.gameObject != go ? (Object)cp.gameObject : cp);
            foreach (var ext in go.GetComponentsInChildren<StationExtension>(true))
                if (ext != null) Object.DestroyImmediate(ext);
            foreach (var st in go.GetComponentsInChildren<CraftingStation>(true))
            {
                if (st == null) continue;
                // The area marker is destroyed before the station, because the reference is read
                // from the station while it still exists.
                if (st.m_areaMarker != null) Object.DestroyImmediate(st.m_areaMarker);
                Object.DestroyImmediate(st);
            }
        }

        /// <summary>Деталь стоит на месте: телеги убраны, тела кинематические.</summary>
        static void Still(GameObject go)
        {
            foreach (var v in go.GetComponentsInChildren<Vagon>(true))
                if (v != null) Object.DestroyImmediate(v);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == null) continue;
                rb.isKinematic = true;
                // Kinematic bodies still collide, so the part blocks players without being pushed
                // or falling.
                rb.detectCollisions = true;
            }
        }

        /// <summary>
        /// Оставляет тени только у <paramref name="keepShadows"/> самых сильных источников клетки и, если
        /// <paramref name="batch"/>, собирает неподвижные сетки в статичные пакеты.
        /// </summary>
        public static void Settle(GameObject cell, int keepShadows = 2, bool batch = true)
        {
            if (cell == null) return;
            // Only lights that cast shadows are ranked, by intensity times range. With keepShadows
            // 2 and five such lights, the three weakest lose their shadows.
            var lights = cell.GetComponentsInChildren<Light>(true)
                .Where(l => l != null && l.shadows != LightShadows.None)
                .OrderByDescending(l => l.intensity * l.range)
                .ToList();
            // A negative keepShadows is clamped to 0, which turns off shadows on every light.
            for (int i = Mathf.Max(0, keepShadows); i < lights.Count; i++)
            {
                lights[i].shadows = LightShadows.None;
                ShadowsOff++;
            }
            if (!batch) return;
            var statics = new List<GameObject>();
            // Inactive renderers are left out on purpose; batching an object that is switched on
            // later would give it a stale combined mesh.
            foreach (var mr in cell.GetComponentsInChildren<MeshRenderer>(false))
            {
                var mf = mr.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                // Static batching needs a readable mesh, and anything under an animation would
                // freeze in place once combined, so these are skipped.
                if (mesh == null || !mesh.isReadable
                    || mr.GetComponentInParent<Animator>() != null || mr.GetComponentInParent<Animation>() != null)
                {
                    BatchSkipped++;
                    continue;
                }
                var rb = mr.GetComponentInParent<Rigidbody>();
                // A non-kinematic body would move its mesh away from the combined copy; kinematic
                // ones such as those set by Still are allowed.
                if (rb != null && !rb.isKinematic)
                {
                    BatchSkipped++;
                    continue;
                }
                statics.Add(mr.gameObject);
            }
            // A single renderer gains nothing from batching, so at least two are needed.
            if (statics.Count > 1)
            {
                try
                {
                    // The cell is the static root, so the combined geometry keeps following the
                    // cell's own transform.
                    StaticBatchingUtility.Combine(statics.ToArray(), cell);
                    Batched += statics.Count;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log?.LogWarning("[Чертоги/карты] пакетирование клетки: " + ex.Message);
                }
            }
        }

        static void FullDetail(GameObject go, float scale)
        {
            // LODs are sized for the prefab's own scale; a scaled-down part would drop detail early,
            // so the bands are widened by the scale.
            foreach (var lg in go.GetComponentsInChildren<LODGroup>(true))
                if (lg != null) lg.size /= Mathf.Max(0.05f, scale);
        }

        // Only Ashlands prefabs get world tiling.
        static bool TilesInWorld(string prefab)
            => !string.IsNullOrEmpty(prefab) && prefab.IndexOf("Ashlands", System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// World tiling for one GameObject's own renderers: each triplanar material that is not yet in
        /// triplanar mode is swapped for a cached twin with <see cref="WorldTiles"/> scale.
        /// </summary>
        static void WorldMapped(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                var ms = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    var m = ms[i];
                    // Materials already in triplanar mode (above 0.5) are left as they are, so
                    // their own scale survives.
                    if (m == null || !m.HasProperty("_TriplanarMap") || m.GetFloat("_TriplanarMap") > 0.5f) continue;
                    if (!worldMats.TryGetValue(m, out var wm) || wm == null)
                    {
                        // The copy keeps every setting of the source; only the triplanar flag and
                        // scale change. The source stays shared and untouched.
                        wm = new Material(m) { name = m.name + " (world)" };
                        wm.SetFloat("_TriplanarMap", 1f);
                        wm.SetFloat("_TriplanarScale", WorldTiles);
                        worldMats[m] = wm;
                    }
                    ms[i] = wm;
                    any = true;
                }
                // The array is written back only when something changed, so unchanged renderers do
                // not get per-renderer material copies.
                if (any) r.sharedMaterials = ms;
            }
        }

        static bool IsItem(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || prefab[0] == '~') return false;
            if (items.TryGetValue(prefab, out var yes)) return yes;
            var direct = Decor.Resolve(prefab);
            // A resolved object that is not itself an item may be a scene copy; its base name is
            // looked up in ZNetScene to see whether the registered prefab is an item.
            var prefabName = direct != null && direct.GetComponent<ItemDrop>() == null && ZNetScene.instance != null
                ? global::Utils.GetPrefabName(direct.name)
                : null;
            var reg = direct != null && direct.GetComponent<ItemDrop>() == null && ZNetScene.instance != null && prefabName != null
                ? ZNetScene.instance.GetPrefab(prefabName)
                : direct;
            // The answer is cached even while ZNetScene is absent, so a name checked early keeps
            // that answer for the rest of the session.
            return items[prefab] = reg != null && reg.GetComponent<ItemDrop>() != null;
        }

        /// <summary>
        /// Items lose their own lights (the whole object when its name holds "glow"), their particles
        /// and any "UpgraderGlow" child.
        /// </summary>
        static void Unglow(GameObject go)
        {
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                if (l != null) Object.Destroy(l.name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) < 0 ? l : (Object)l.gameObject);
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) ps.gameObject.SetActive(false);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != null && t != go.transform && t.name.IndexOf("UpgraderGlow", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    t.gameObject.SetActive(false);
        }

        static void Drawable(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                var ms = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    var m = ms[i];
                    // Only materials whose shader cannot run here are swapped; null materials and
                    // null shaders are skipped.
                    if (m == null || m.shader == null || m.shader.isSupported) continue;
                    if (!fixedMats.TryGetValue(m, out var fixedMat) || fixedMat == null)
                    {
                        var shader = Shader.Find("Standard");
                        // Without the Standard shader the material is left as it is and nothing is
                        // cached, so the next part tries again.
                        if (shader == null) continue;
                        fixedMat = new Material(shader) { name = m.name + " (mac)" };
                        if (m.HasProperty("_MainTex")) fixedMat.mainTexture = m.GetTexture("_MainTex");
                        if (m.HasProperty("_Color")) fixedMat.color = m.GetColor("_Color");
                        if (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null)
                        {
                            fixedMat.SetTexture("_BumpMap", m.GetTexture("_BumpMap"));
                            fixedMat.EnableKeyword("_NORMALMAP");
                        }
                        if (m.HasProperty("_EmissionColor"))
                        {
                            var e = m.GetColor("_EmissionColor");
                            // Near-black emission (0.01 or less) is dropped, so the copy does not
                            // turn on emission for nothing.
                            if (e.maxColorComponent > 0.01f)
                            {
                                fixedMat.EnableKeyword("_EMISSION");
                                fixedMat.SetColor("_EmissionColor", e);
                            }
                        }
                        fixedMats[m] = fixedMat;
                        Unsupported++;
                        LogOnce.Say("[Чертоги/карты]", "шейдер " + m.shader.name + " (" + m.name + ") не рисуется на этой платформе - стандартный", false);
                    }
                    ms[i] = fixedMat;
                    any = true;
                }
                if (any) r.sharedMaterials = ms;
            }
        }

        /// <summary>
        /// Строит все обычные детали клетки за один проход и возвращает число поставленных.
        /// </summary>
        public static int BuildNow(Layout l, Transform root, CellCtx ctx, Theme biome)
        {
            int n = 0;
            foreach (var p in PartsFor(l, ctx)) if (Make(p, root, biome) != null) n++;
            return n;
        }

        /// <summary>
        /// Строит обычные детали клетки порциями: за кадр не дольше <paramref name="budgetMs"/>. По окончании
        /// сообщает число поставленных деталей и затраченное время в миллисекундах.
        /// </summary>
        public static IEnumerator BuildSpread(Layout l, Transform root, CellCtx ctx, Theme biome,
                                              float budgetMs, System.Action<int, double> done)
        {
            var parts = PartsFor(l, ctx);
            int n = 0;
            double work = 0;
            var sw = new Stopwatch();
            int i = 0;
            while (i < parts.Count)
            {
                // The root can be destroyed between frames; the loop then stops and done is never
                // called.
                if (root == null) yield break;
                sw.Restart();
                // At least one part is built per frame, so one slow part can overrun the budget.
                // A budget of zero or less builds one part per frame.
                do
                {
                    if (Make(parts[i], root, biome) != null) n++;
                    i++;
                } while (i < parts.Count && sw.Elapsed.TotalMilliseconds < budgetMs);
                // Only the time spent building is added, not the frames in between, so work is the
                // pure build cost.
                work += sw.Elapsed.TotalMilliseconds;
                // No wait after the last batch, so done runs in the same frame as the final parts.
                if (i < parts.Count) yield return null;
            }
            done?.Invoke(n, work);
        }
    }
}
