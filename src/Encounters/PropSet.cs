/*
 * Builds a prop from a named layout and switches it between states. Build makes an inactive host,
 * reads the "states" and "variants" word lists from the layout's meta, and calls Make. Make turns
 * each layout part into a prefab copy (Place) or a recursively built nested PropSet, and may put
 * it under a group pivot. Show enables the parts tagged with a state and moves group pivots to
 * that state's anchors, either at once or through Update. Copies are made with
 * ZNetView.m_forceDisableInit raised, and child-prefab templates are cached on a hidden shelf that
 * persists across scene loads.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// Реквизит из раскладки: части по группам, состояниям и вариантам; группы плавно
    /// переезжают к якорям выбранного состояния.
    /// </summary>
    public class PropSet : MonoBehaviour
    {
        /// <summary>Размещённая часть набора.</summary>
        sealed class Part
        {
            /// <summary>Собственный объект части.</summary>
            public GameObject Go;
            /// <summary>Состояния, где активен объект; пустой список — активен всегда.</summary>
            public List<string> States;
            /// <summary>Часть-вложение, собранная как отдельный PropSet.</summary>
            public PropSet Nested;
        }

        /// <summary>
        /// Holds only parts whose object was actually created. Show walks this list to toggle
        /// state-bound parts and forward states to nested sets.
        /// </summary>
        readonly List<Part> parts = new List<Part>();

        /// <summary>Точки отсчёта групп по имени из тега «~группа».</summary>
        readonly Dictionary<string, Transform> groups = new Dictionary<string, Transform>();
        /// <summary>
        /// Flame objects taken from fireplaces by Place. They start inactive, and Fire switches
        /// them together.
        /// </summary>
        readonly List<GameObject> fires = new List<GameObject>();

        /// <summary>Имя раскладки.</summary>
        public string Name;

        /// <summary>Выбранный вариант комплектации.</summary>
        public string Variant;
        /// <summary>
        /// Last non-null state passed to Show. Show returns before assigning on null, so a null
        /// request leaves the previous value.
        /// </summary>
        public string State;

        /// <summary>
        /// Cleared by Make when a plain part's prefab is missing or a nested set is itself
        /// incomplete. A nested layout that is not found at all leaves it true.
        /// </summary>
        public bool Complete = true;

        /// <summary>Раскладка набора.</summary>
        public Layout L;

        /// <summary>
        /// Pending easing targets per group pivot. Show fills it when animating, and Update
        /// consumes it. An entry goes away on arrival, or when Show snaps that pivot.
        /// </summary>
        readonly Dictionary<Transform, (Vector3 pos, Quaternion rot)> target
            = new Dictionary<Transform, (Vector3, Quaternion)>();

        /// <summary>
        /// Assigned in Build before Make, because Make classifies tags against these sets. Before
        /// that they are null, which is why Has checks for null.
        /// </summary>
        HashSet<string> states;
        HashSet<string> variants;

        /// <summary>Префабы, о нехватке которых уже предупреждено, — без повторов в журнале.</summary>
        static readonly HashSet<string> missing = new HashSet<string>();

        /// <summary>Изолированные шаблоны дочернего объекта префаба-источника, ключ "префаб/путь".</summary>
        static readonly Dictionary<string, GameObject> childTemplates = new Dictionary<string, GameObject>();

        /// <summary>
        /// Список видимых рендереров с отсутствующим материалом или неподдерживаемым шейдером.
        /// </summary>
        public List<string> BrokenMaterials()
        {
            // Each material slot is checked separately, so one renderer can add several entries.
            var broken = new List<string>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
            {
                // Effect renderers are skipped. Objects hidden by state are already excluded,
                // because GetComponentsInChildren(false) ignores inactive objects.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!r.enabled) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) broken.Add(PartName(r.transform) + "/" + r.name + ": no material");
                    else
                    {
                        Shader sh = m.shader;
                        // A material is flagged when its shader is missing, is unsupported on the
                        // current hardware, or has "InternalError" in its name.
                        if (sh == null || !sh.isSupported || sh.name.Contains("InternalError"))
                            broken.Add(PartName(r.transform) + "/" + r.name + ": " + m.name
                                + " (" + (sh != null ? sh.name : "no shader") + ")");
                    }
                }
            }
            return broken;
        }

        /// <summary>Имя части верхнего уровня, к которой относится t.</summary>
        string PartName(Transform t)
        {
            while (t.parent != null && t.parent != transform) t = t.parent;
            // Climbs until the parent is this set's host. A renderer inside a group therefore
            // reports the pivot's name, "~" followed by the group, not the part's name.
            return t.name;
        }

        /// <summary>Объекты размещённых частей.</summary>
        public IEnumerable<GameObject> Parts
        {
            // Skips parts whose object has since been destroyed, which Unity's null check detects.
            get { foreach (Part p in parts) if (p.Go != null) yield return p.Go; }
        }

        /// <summary>Точка отсчёта группы или null.</summary>
        public Transform Group(string g)
        {
            return groups.TryGetValue(g, out Transform t) ? t : null;
        }

        /// <summary>
        /// True only for words listed in the layout's "states" meta.
        /// </summary>
        public bool Has(string state)
        {
            return states != null && states.Contains(state);
        }

        /// <summary>
        /// Splits on spaces and drops empty entries. For example, "intact  broken" gives {intact,
        /// broken}. A null layout or a missing key gives an empty set.
        /// </summary>
        static HashSet<string> Words(Layout l, string key)
        {
            var s = new HashSet<string>();
            if (l != null && l.Meta.TryGetValue(key, out var line))
                foreach (string w in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    s.Add(w);
            return s;
        }

        /// <summary>Собирает набор под parent и делает видимым состоянием state.</summary>
        /// <param name="colliders">Сохранить коллайдеры размещённых объектов.</param>
        public static PropSet Build(string name, Transform parent, Vector3 pos, Quaternion rot,
            float scale = 1f, string variant = null, string state = null, bool colliders = false)
        {
            Layout l = Layout.Get(name);
            // An unknown layout returns null before anything is created; Dress records such an
            // item for a later retry.
            if (l == null) return null;
            var host = new GameObject("PoV_Prop_" + name);
            // Children placed under the inactive host stay inactive in the hierarchy until the
            // host is activated. Their Awake and OnEnable are deferred until then, after Place has
            // already removed scripts and colliders.
            host.SetActive(false);
            host.transform.SetParent(parent, false);
            host.transform.localPosition = pos;
            host.transform.localRotation = rot;
            // Scale is uniform; nested sets receive only the x component of a part's scale.
            host.transform.localScale = Vector3.one * scale;
            var set = host.AddComponent<PropSet>();
            set.Name = name;
            set.L = l;
            set.Variant = variant;
            set.states = Words(l, "states");
            set.variants = Words(l, "variants");
            set.Make(colliders);
            host.SetActive(true);
            // HashSet keeps no order, so the raw meta line is split again to take its first word
            // as the default. For example, "open closed" gives "open". With no states, st stays
            // null and Show does nothing.
            string st = state;
            if (st == null && set.states.Count > 0)
                foreach (string s in l.Meta["states"].Split(' '))
                    if (s.Length > 0) { st = s; break; }
            // Shows the state without animation, so pivots start at their anchors instead of
            // easing from the origin.
            set.Show(st, false);
            // A box is fitted only when colliders were not kept and the meta "collider" value,
            // after trimming, is not "off".
            if (!colliders && !(l.Meta.TryGetValue("collider", out string cm) && cm.Trim() == "off"))
                set.FitBox();
            return set;
        }

        /// <summary>
        /// Размещает части раскладки: отбирает по варианту, раскладывает по группам,
        /// вложенные наборы собирает отдельно.
        /// </summary>
        void Make(bool keepColliders)
        {
            foreach (Layout.Part lp in L.Parts)
            {
                // A tag such as "~lid+broken+v2" yields group "lid", state "broken" if listed in
                // states, and variant "v2" if listed in variants. Other words are ignored, and a
                // later "~" tag overrides an earlier one.
                string[] tags = lp.Tag != null ? lp.Tag.Split('+') : new string[0];
                string group = null;
                var ss = new List<string>();
                bool hadVariant = false, ok = false;
                foreach (string raw in tags)
                {
                    if (raw.Length == 0) continue;
                    if (raw[0] == '~') { group = raw.Substring(1); continue; }
                    if (variants.Contains(raw))
                    {
                        hadVariant = true;
                        if (raw == Variant) ok = true;
                    }
                    else if (states.Contains(raw)) ss.Add(raw);
                }
                // A part carrying any variant tag survives only if one of them equals Variant.
                // With Variant null, every variant-tagged part is dropped, while untagged parts
                // appear in every variant.
                if (hadVariant && !ok) continue;

                Transform host = transform;
                // Grouped parts are positioned in the pivot's space, so moving the pivot moves all
                // of them.
                if (group != null) host = Pivot(group);
                var p = new Part { States = ss };
                // A bare "=" has length 1 and is passed to Place as an ordinary prefab name.
                if (lp.Prefab.Length > 1 && lp.Prefab[0] == '=')
                {
                    // Часть «=имя» собирается как вложенный набор; её коробка коллизии снимается.
                    p.Nested = Build(lp.Prefab.Substring(1), host, lp.Pos,
                        Quaternion.Euler(lp.Rot), lp.Scale.x, null, null, false);
                    if (p.Nested != null)
                    {
                        p.Go = p.Nested.gameObject;
                        // Removes the box the nested Build fitted. Destroy is deferred, but the
                        // outer FitBox measures renderers, not colliders, so it is unaffected.
                        foreach (BoxCollider c in p.Go.GetComponents<BoxCollider>()) Destroy(c);
                        if (!p.Nested.Complete) Complete = false;
                    }
                }
                else
                {
                    p.Go = Place(lp.Prefab, host, lp.Pos, Quaternion.Euler(lp.Rot), lp.Scale, fires, keepColliders);
                    if (p.Go == null) Complete = false;
                }
                // A nested layout that returned null leaves no part and no Complete change.
                if (p.Go != null) parts.Add(p);
            }
        }

        /// <summary>Точка отсчёта группы; создаётся при первом обращении.</summary>
        Transform Pivot(string group)
        {
            // A pivot is created on first use at identity under the host. It is named "~" plus the
            // group, which PartName then reports.
            if (groups.TryGetValue(group, out Transform t)) return t;
            var p = new GameObject("~" + group).transform;
            p.SetParent(transform, false);
            groups[group] = p;
            return p;
        }

        /// <summary>
        /// Сдвигает набор в родителе так, чтобы центр видимых границ лёг на начало родителя по XZ.
        /// Возвращает сдвиг или ноль, если он мал.
        /// </summary>
        public Vector3 CenterOnRoot(string state = "intact")
        {
            Transform root = transform.parent;
            if (root == null) return Vector3.zero;
            // Switches to the requested state first, so the measured bounds match it. An
            // undeclared state measures whatever is currently visible.
            if (Has(state)) Show(state, false);
            bool first = false;
            Bounds b = default;
            // Uses world-space renderer bounds, unlike LocalBounds.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r is ParticleSystemRenderer || !r.enabled) continue;
                if (!first) { b = r.bounds; first = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!first) return Vector3.zero;
            // d is the visible centre's offset from the set's current local position, in the
            // parent's space.
            Vector3 d = root.InverseTransformPoint(b.center) - transform.localPosition;
            var delta = new Vector3(d.x, 0f, d.z);
            // Offsets under 0.2 units (squared 0.04) are ignored, and Y is never changed. Example:
            // at local position (0,0,0) with the centre at (1, y, 0.5), d is (1, y, 0.5),
            // sqrMagnitude is 1.25, and the set moves to (-1, 0, -0.5).
            if (delta.sqrMagnitude < 0.04f) return Vector3.zero;
            transform.localPosition -= delta;
            return delta;
        }

        /// <summary>Показывает части состояния и переводит группы к якорям этого состояния.</summary>
        public void Show(string state, bool animate = true)
        {
            if (state == null) return;
            State = state;
            // "lit" and "unlit" switch the flames in addition to the usual part toggling.
            if (state == "lit") Fire(true);
            else if (state == "unlit") Fire(false);
            foreach (Part p in parts)
            {
                // Parts with an empty state list are never touched here, so they stay visible in
                // every state.
                if (p.States.Count > 0 && p.Go != null) p.Go.SetActive(p.States.Contains(state));
                // A nested set is forwarded only states it declares; otherwise it keeps its own
                // state.
                if (p.Nested != null && p.Nested.Has(state)) p.Nested.Show(state, animate);
            }
            foreach (KeyValuePair<string, Transform> g in groups)
            {
                // The anchor key joins group and state, for example "lid" and "open" give
                // "lid-open", and only the first point is used. Groups without an anchor for the
                // state stay put and keep any pending target.
                if (!L.Anchors.TryGetValue(g.Key + "-" + state, out var pts) || pts.Count == 0) continue;
                Quaternion q = L.AnchorRot.TryGetValue(g.Key + "-" + state, out Vector3 ar)
                    ? Quaternion.Euler(ar) : Quaternion.identity;
                // Snapping also drops any pending target, so Update does not pull the pivot back
                // toward an older state.
                if (animate) target[g.Value] = (pts[0], q);
                else { g.Value.localPosition = pts[0]; g.Value.localRotation = q; target.Remove(g.Value); }
            }
        }

        /// <summary>Гасит или зажигает огонь декорации: её скрипт огня снят, пламя — обычный объект.</summary>
        public void Fire(bool on)
        {
            // Only flames gathered by this set's own Place calls are here. Nested sets switch
            // theirs when they receive "lit" or "unlit" through Show.
            foreach (GameObject g in fires)
                if (g != null) g.SetActive(on);
        }

        void Update()
        {
            if (target.Count == 0) return;
            List<Transform> done = null;
            foreach (var kv in target)
            {
                Transform t = kv.Key;
                if (t == null) continue;
                // Moves at 2.2 units and 160 degrees per second; for example, a pivot 1.1 units
                // away needs 0.5 s if rotation is already done.
                t.localPosition = Vector3.MoveTowards(t.localPosition, kv.Value.pos, Time.deltaTime * 2.2f);
                t.localRotation = Quaternion.RotateTowards(t.localRotation, kv.Value.rot, Time.deltaTime * 160f);
                // Arrival means within 0.001 units (squared 0.000001) and 0.1 degrees.
                if ((t.localPosition - kv.Value.pos).sqrMagnitude < 0.000001f
                    && Quaternion.Angle(t.localRotation, kv.Value.rot) < 0.1f)
                    (done ?? (done = new List<Transform>())).Add(t);
            }
            // Removal waits until after the loop, because the dictionary cannot be changed while
            // it is being enumerated.
            if (done != null) foreach (Transform t in done) target.Remove(t);
        }

        /// <summary>
        /// Границы видимых мешей набора в системе координат space (по умолчанию — собственной),
        /// по углам границ каждого меша.
        /// </summary>
        public Bounds LocalBounds(Transform space = null)
        {
            space = space ?? transform;
            bool first = false;
            Bounds b = default;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(false))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!r.enabled) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // A MeshFilter is preferred, then a skinned mesh. Renderers with neither are
                // ignored.
                Mesh mesh = mf != null ? mf.sharedMesh : (r as SkinnedMeshRenderer)?.sharedMesh;
                if (mesh == null) continue;
                Bounds mb = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits of i choose the sign per axis. For example, i = 5 (binary 101) gives
                    // (+x, -y, +z).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each mesh's eight local corners go through the renderer's transform into
                    // space. The result is therefore aligned to space's axes rather than to the
                    // world's.
                    Vector3 p = space.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no measured mesh the bounds stay default with zero size; FitBox and Dress check
            // for that.
            return b;
        }

        /// <summary>Ставит на набор коробку коллизии по его видимым границам.</summary>
        void FitBox()
        {
            // The box is placed on the host, in the host's own space.
            Bounds lb = LocalBounds();
            if (lb.size == Vector3.zero) return;
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.center = lb.center;
            box.size = lb.size;
            // Only the host's layer changes; placed children keep theirs.
            gameObject.layer = LayerMask.NameToLayer("piece");
        }

        // ----- поставка объектов по раскладке ----------------------------------------

        /// <summary>
        /// Копия префаба части, созданная без инициализации сети. У обычных частей пламя костров
        /// уходит в fires, интерактивные скрипты снимаются; у предметов гасятся частицы и свет;
        /// коллайдеры остаются только при keepColliders.
        /// </summary>
        /// <returns>Размещённый объект или null, если префаба нет.</returns>
        static GameObject Place(string spec, Transform host, Vector3 pos, Quaternion rot, Vector3 scale,
            List<GameObject> fires, bool keepColliders)
        {
            GameObject src;
            bool decor = false;
            bool loot = false;
            // A "!" prefix goes to LocationProp.Template with the whole spec and is treated as
            // loot.
            if (spec[0] == '!')
            {
                src = LocationProp.Template(spec);
                loot = true;
            }
            else if (spec.IndexOf('/') > 0)
            {
                src = ChildTemplate(spec); // дочерний объект префаба
                loot = true;
            }
            else
            {
                src = Source(spec);
                // A prefab carrying ItemDrop counts as decor, which later has its particles and
                // lights switched off.
                decor = src != null && src.GetComponent<ItemDrop>() != null;
            }
            if (src == null)
            {
                // Warns once per spec, but only once ZNetScene exists. A spec missing earlier is
                // not recorded and can warn later.
                if (ZNetScene.instance != null && missing.Add(spec))
                    Plugin.Log?.LogWarning("[Реквизит] нет префаба: " + spec);
                return null;
            }
            // Копия без инициализации ZNetView.
            bool prev = ZNetView.m_forceDisableInit;
            // The previous flag value is restored in finally, so a failing Instantiate leaves it
            // as it was.
            ZNetView.m_forceDisableInit = true;
            GameObject g;
            try { g = UnityEngine.Object.Instantiate(src, host, false); }
            finally { ZNetView.m_forceDisableInit = prev; }
            // Naming the copy after its spec lets BrokenMaterials and PartName report parts by
            // spec.
            g.name = spec;
            // Needed because copies of inactive shelf templates start inactive. Under the
            // still-inactive host the copy stays inactive in the hierarchy.
            g.SetActive(true);
            g.transform.localPosition = pos;
            g.transform.localRotation = rot;
            g.transform.localScale = scale;
            if (!loot)
            {
                foreach (Fireplace f in g.GetComponentsInChildren<Fireplace>(true))
                {
                    foreach (GameObject e in new[] { f.m_enabledObject, f.m_enabledObjectLow, f.m_enabledObjectHigh })
                        if (e != null) { e.SetActive(false); fires.Add(e); }
                    if (f.m_playerBaseObject != null) f.m_playerBaseObject.SetActive(false);
                }
                Decor.Strip(g);
            }
            // Applies to loot parts too. DestroyImmediate removes these components before the host
            // is activated.
            foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb is Fireplace || mb is Door || mb is Bed || mb is Sign || mb is ItemStand
                    || mb is Trader || mb is Talker || mb is Teleport || mb is TeleportWorld
                    || mb is Vegvisir || mb is RuneStone || mb is EffectArea) UnityEngine.Object.DestroyImmediate(mb);
            if (decor)
            {
                foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                    if (pr != null) pr.enabled = false;
                }
                foreach (Light l in g.GetComponentsInChildren<Light>(true)) l.enabled = false;
            }
            // Without keepColliders, every collider in the copy is removed.
            if (!keepColliders)
                foreach (Collider col in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            return g;
        }

        static GameObject Source(string name)
        {
            // Scene prefabs take priority, then item prefabs from ObjectDB. Without either
            // instance the result is null.
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (g == null && ObjectDB.instance != null) g = ObjectDB.instance.GetItemPrefab(name);
            return g;
        }

        /// <summary>
        /// Шаблон дочернего объекта префаба по ключу «префаб/путь»: копия префаба, обрезанная до
        /// ветви к этому ребёнку, хранится на скрытой полке и переиспользуется.
        /// </summary>
        static GameObject ChildTemplate(string key)
        {
            // A cached template counts only while it has not been destroyed.
            if (childTemplates.TryGetValue(key, out GameObject t) && t != null) return t;
            int slash = key.IndexOf('/');
            // Everything after the first slash is matched by Find as one name. For example,
            // "prefab/core_wood_pole" matches a child "core_wood_pole (1)".
            GameObject src = Source(key.Substring(0, slash));
            if (src == null) return null;
            // The shelf is inactive and survives scene loads, so templates never run Awake. Place
            // copies from them.
            if (shelf == null)
            {
                GameObject obj = new GameObject("PoV_PropTemplates");
                obj.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(obj);
                shelf = obj.transform;
            }
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject g;
            try { g = UnityEngine.Object.Instantiate(src, shelf, false); }
            finally { ZNetView.m_forceDisableInit = prev; }
            g.name = key;
            g.transform.localPosition = Vector3.zero;
            g.transform.localRotation = Quaternion.identity;
            g.transform.localScale = Vector3.one;
            Transform keep = Find(g.transform, key.Substring(slash + 1));
            // A missing child destroys the copy and caches nothing, so the next call retries.
            if (keep == null) { UnityEngine.Object.DestroyImmediate(g); return null; }
            // Ancestors of the kept child remain as bare transforms, so its offset inside the
            // prefab is preserved.
            Prune(g.transform, keep);
            Decor.Strip(g);
            childTemplates[key] = g;
            return g;
        }

        /// <summary>
        /// Ищет потомка по имени, допуская суффикс через пробел — «core_wood_pole (1)»:
        /// сначала среди прямых детей, затем глубже.
        /// </summary>
        internal static Transform Find(Transform t, string name)
        {
            // Direct children are checked first, then each child's subtree depth-first. "pole"
            // matches "pole" or "pole (1)", but not "poles" or "pole_top".
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c.name == name || (c.name.StartsWith(name, StringComparison.Ordinal)
                    && c.name.Length > name.Length && c.name[name.Length] == ' '))
                    return c;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = Find(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Удаляет всё, кроме ветви от корня до keep и поддерева keep; с узлов этой ветви выше keep
        /// снимаются рендереры, фильтры мешей и LOD-группы.
        /// </summary>
        static void Prune(Transform t, Transform keep)
        {
            var path = new HashSet<Transform>();
            // The path includes every ancestor up to the scene root, but Walk descends only from
            // t, so the extra entries do nothing.
            for (Transform p = keep; p != null; p = p.parent) path.Add(p);
            Walk(t, keep, path);
        }

        /// <summary>Рекурсивный обход для Prune.</summary>
        static void Walk(Transform t, Transform keep, HashSet<Transform> path)
        {
            // Iterates backward because DestroyImmediate removes children at once and shifts later
            // indices.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform c = t.GetChild(i);
                // The kept child's subtree, and its own components, are left untouched.
                if (c == keep) continue;
                if (path.Contains(c)) Walk(c, keep, path);
                else UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            // Ancestors on the path, the root included, lose their visuals so only the kept branch
            // renders.
            if (t != keep)
            {
                foreach (Renderer r in t.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
                foreach (MeshFilter f in t.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(f);
                foreach (LODGroup l in t.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(l);
            }
        }

        /// <summary>
        /// Hidden parent for child templates, created on first use by ChildTemplate.
        /// </summary>
        static Transform shelf;
    }
}
