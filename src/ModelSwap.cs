/*
 * Replaces a vanilla item's visible model with a mesh and textures loaded from the mod's asset
 * bundle. Dress finds the largest vanilla mesh under "attach", boxes it in attach space and takes
 * the box's longest side as the item axis. It places, rotates and scales a new child so the
 * bundled mesh spans that length, then disables every other renderer and LOD group. Material
 * clones the vanilla material, resets tiling and drops maps tied to the old UV layout, then plugs
 * in the bundled maps. When needed it switches to a glow-capable shader found once in ObjectDB.
 * Textures are remembered so ApplyFilter can re-apply the filtering setting later.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Подмена ванильной модели предмета моделью из бандла: ванильные
    /// рендереры скрываются, новая модель садится в attach по габаритам
    /// самого крупного ванильного меша и получает свои текстуры и свечение.
    /// </summary>
    public static class ModelSwap
    {
        /// <summary>
        /// Multiplier on white for the emission colour when an emission map is present.
        /// </summary>
        public const float Glow = 2.2f;

        /// <summary>
        /// Every bundled texture handed to Filter, kept so ApplyFilter can revisit them.
        /// </summary>
        private static readonly HashSet<Texture2D> textures = new HashSet<Texture2D>();

        /// <summary>
        /// Cached result of GlowShader; may stay null when nothing suitable was found.
        /// </summary>
        private static Shader glowShader;
        /// <summary>
        /// Set on the first search even when it fails, so the ObjectDB scan runs only once.
        /// </summary>
        private static bool glowLooked;

        /// <summary>
        /// Placement result; a default Fit has Ok false and tells callers the item was left
        /// vanilla.
        /// </summary>
        public struct Fit
        {
            public bool Ok;
            public Transform Attach;
            /// Верх модели в координатах attach.
            public Vector3 Top;
            /// <summary>
            /// Unit vector along the item axis in attach space, pointing toward the head end.
            /// </summary>
            public Vector3 Dir;
            /// <summary>
            /// Box length along the axis in attach units, before gripShift.
            /// </summary>
            public float Length;
        }

        /// <summary>
        /// Сажает бандловую модель на место ванильной.
        /// gripShift - сдвиг вдоль оси в долях длины, reverse - ось в обратную сторону.
        /// Без модели в бандле возвращает пустой Fit и предмет остаётся ванильным.
        /// </summary>
        public static Fit Dress(GameObject item, string dir, float gripShift, string tag, bool reverse = false)
        {
            Fit none;
            none = new Fit();

            AssetBundle b = Bundles.Loaded;
            // Asset path is built from dir twice; for dir "d" the mesh is read from
            // "assets/pt/models/d/d_mesh.asset".
            string d = "assets/pt/models/" + dir + "/" + dir;
            Mesh mesh = b?.LoadAsset<Mesh>(d + "_mesh.asset");
            if (mesh == null)
            {
                Plugin.Log?.LogWarning("[" + tag + "] модели в бандле нет - остаётся ванильная");
                return none;
            }

            // Falls back to the item root when there is no "attach" child.
            Transform attach = item.transform.Find("attach") ?? item.transform;

            // Опорный меш - самый крупный по габаритам с учётом масштаба.
            MeshFilter src = null;
            // Size is compared as the squared bounds size times the squared lossyScale. A later
            // mesh replaces the current pick only when strictly larger, so ties keep the first.
            foreach (MeshFilter f in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                if (src != null &&
                    f.sharedMesh.bounds.size.sqrMagnitude * f.transform.lossyScale.sqrMagnitude
                    <= src.sharedMesh.bounds.size.sqrMagnitude * src.transform.lossyScale.sqrMagnitude) continue;
                src = f;
            }
            // No vanilla mesh to fit against: nothing is changed and the empty Fit is returned.
            if (src == null) return none;

            MeshRenderer srcR = src.GetComponent<MeshRenderer>();

            Bounds b0 = src.sharedMesh.bounds;
            // Maps the source mesh's local space into attach space.
            Matrix4x4 toAttach = attach.worldToLocalMatrix * src.transform.localToWorldMatrix;
            Bounds box = new Bounds(toAttach.MultiplyPoint3x4(b0.center), Vector3.zero);
            // Transforms all eight corners of the local bounds. Bits 0, 1 and 2 of i pick the sign
            // of x, y and z, so i = 5 gives (+x, −y, +z). The box starts as a zero-size point at
            // the transformed centre.
            for (int i = 0; i < 8; i++)
                box.Encapsulate(toAttach.MultiplyPoint3x4(b0.center
                    + Vector3.Scale(b0.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));

            // Ось - длинная сторона ящика.
            int axis = box.size.x >= box.size.y
                && box.size.x >= box.size.z ? 0 : (box.size.y >= box.size.z ? 1 : 2);

            Vector3 sign = Vector3.zero;
            // Points along the axis toward the side of the attach origin where the box centre
            // lies; a centre exactly at 0 counts as positive.
            sign[axis] = box.center[axis] >= 0f ? 1f : -1f;
            if (reverse)
            {
                // Mirrors the centre's component along the axis and flips the direction. For
                // example, centre (0, 0.3, 0) with sign up becomes (0, −0.3, 0) with sign down.
                box.center = box.center - 2f * Vector3.Dot(box.center, sign) * sign;
                sign = -sign;
            }

            float len = box.size[axis];

            // Модель масштабируется по длине ящика вдоль своей длинной оси.
            Bounds mb = mesh.bounds;
            // Longest axis of the bundled mesh, chosen the same way as for the vanilla box.
            int ma = (mb.size.x >= mb.size.y
                && mb.size.x >= mb.size.z) ? 0 : (mb.size.y >= mb.size.z ? 1 : 2);
            Vector3 nodeSignM = Vector3.zero;
            // HeadSign tells which end of the bundled mesh is its head along that axis.
            nodeSignM[ma] = HeadSign(mesh, ma, mb);
            // Scale makes the mesh's long side equal the vanilla length, and the floor avoids
            // dividing by zero. For example, len 1.2 and a mesh size of 0.6 give a scale of 2.
            float scale = len / Mathf.Max(1e-06f, mb.size[ma]);

            GameObject go = new GameObject("PT_Model_" + dir);
            go.transform.SetParent(attach, false);
            // Turns the mesh's head direction onto the vanilla axis direction.
            Quaternion rot0 = Quaternion.FromToRotation(nodeSignM, sign);
            go.transform.localRotation = rot0;
            go.transform.localScale = Vector3.one * scale;
            // Puts the scaled, rotated mesh centre on the box centre, then moves it back along the
            // axis by gripShift times len. For example, len 1.2 and gripShift 0.1 shift it by
            // 0.12.
            go.transform.localPosition = box.center
                - rot0 * (mb.center * scale)
                - sign * (len * gripShift);

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            {
                // The vanilla material, if any, is the template for the new material.
                mr.sharedMaterial = Material(srcR?.sharedMaterial, dir, tag);
            }

            // Ванильная модель прячется целиком: и рендереры, и LOD-группы.
            foreach (Renderer r in attach.GetComponentsInChildren<Renderer>(true))
            {
                // Disables every renderer under attach except the new one, including those on
                // inactive children.
                if (r != mr) r.enabled = false;
            }
            foreach (LODGroup l in attach.GetComponentsInChildren<LODGroup>(true))
                l.enabled = false;

            Fit fit;
            fit = new Fit();
            fit.Ok = true;
            fit.Attach = attach;
            fit.Dir = sign;
            // Top lies 0.42 of the length from the centre toward the head, minus the grip shift.
            // For example, len 1 and gripShift 0.1 give centre + 0.32 × Dir.
            fit.Top = box.center + sign * (len * 0.42f) - sign * (len * gripShift);
            fit.Length = len;
            Plugin.Log?.LogInfo(
                "[" + tag + "] модель поставлена: длина " + len.ToString("0.###")
                + " по оси " + axis + ", масштаб " + scale.ToString("0.###")
                + ", голова " + nodeSignM);
            return fit;
        }

        /// <summary>
        /// Запоминает текстуру и ставит ей фильтрацию по настройке.
        /// </summary>
        private static void Filter(Texture2D t)
        {
            if (t == null) return;
            textures.Add(t);
            // A missing setting, or the setting on, gives point filtering; otherwise bilinear.
            t.filterMode = Plugin.PixelModelTextures == null || Plugin.PixelModelTextures.Value
                ? FilterMode.Point : FilterMode.Bilinear;
        }

        public static void ApplyFilter()
        {
            // Textures that Unity has destroyed compare equal to null and are skipped, but they
            // stay in the set.
            foreach (Texture2D t in textures)
                if (t != null) Filter(t);
        }

        /// <summary>
        /// Копия материала образца со своими текстурами из бандла
        /// и свечением, если в бандле есть его карта.
        /// </summary>
        public static Material Material(Material baseMat, string dir, string tag)
        {
            AssetBundle bundle = Bundles.Loaded;
            string p = "assets/pt/models/" + dir + "/" + dir;
            Texture2D albedo = bundle?.LoadAsset<Texture2D>(p + "_albedo.png");
            Texture2D normal = bundle?.LoadAsset<Texture2D>(p + "_normal.png");
            Texture2D emission = bundle?.LoadAsset<Texture2D>(p + "_emission.png");

            // Copies the template material, or creates one on the Standard shader when there is no
            // template.
            Material m = baseMat != null
                ? new Material(baseMat) : new Material(GameShaders.Find("Standard"));
            m.name = "PT_" + dir;
            foreach (string k in new[]
            {
                "_MainTex", "_BumpMap", "_EmissionMap"
            })
            {
                // Resets tiling and offset so bundled textures map 1:1 onto the new mesh's UVs;
                // non-default values are logged before the reset.
                if (!m.HasProperty(k)) continue;
                Vector2 s = m.GetTextureScale(k), o = m.GetTextureOffset(k);
                if (s != Vector2.one || o != Vector2.zero)
                    Plugin.Log?.LogInfo("[" + tag + "] у образца " + k + ": масштаб " + s + ", сдвиг " + o + " - сброшены");
                m.SetTextureScale(k, Vector2.one);
                m.SetTextureOffset(k, Vector2.zero);
            }

            Filter(albedo);
            Filter(normal);
            Filter(emission);

            // Карты образца рассчитаны на чужую развёртку - снимаются,
            // кроме тех, что заменяются своими.
            List<string> cleared = new List<string>();
            foreach (string k in new[]
            {
                "_MetallicGlossMap", "_SpecGlossMap", "_OcclusionMap",
                "_ParallaxMap", "_DetailMask", "_DetailAlbedoMap",
                "_DetailNormalMap", "_EmissionMap", "_BumpMap"
            })
            {
                // Only maps that are actually set get cleared and logged.
                if (!m.HasProperty(k) || m.GetTexture(k) == null) continue;

                // Emission and normal slots survive here only because bundled replacements for
                // them are set below.
                if (k == "_EmissionMap" && (Object)emission != null) continue;
                if (k == "_BumpMap" && (Object)normal != null) continue;

                m.SetTexture(k, null);
                cleared.Add(k);
            }
            // Without a bundled emission map, emission is fully switched off.
            if ((Object)emission == null && m.HasProperty("_EmissionColor"))
            {
                m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            }
            // No bundled normal map means the normal-map keyword is turned off as well.
            if ((Object)normal == null) m.DisableKeyword("_NORMALMAP");
            // These keywords go off because their maps were removed above.
            foreach (string k in new[]
            {
                "_METALLICGLOSSMAP", "_SPECGLOSSMAP",
                "_PARALLAXMAP", "_DETAIL_MULX2"
            })
                if (m.IsKeywordEnabled(k)) m.DisableKeyword(k);
            if (cleared.Count > 0)
                Plugin.Log?.LogInfo("[" + tag + "] карты образца сняты (чужая развёртка): "
                    + string.Join(", ", cleared));

            // Assigns both mainTexture and _MainTex explicitly.
            if ((Object)albedo != null)
            {
                m.mainTexture = albedo;
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", albedo);
            }
            if ((Object)normal != null && m.HasProperty("_BumpMap"))
            {
                m.SetTexture("_BumpMap", normal);
                m.EnableKeyword("_NORMALMAP");
            }
            // Образец мог быть подкрашен.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);

            // Шейдер без карты свечения заменяется найденным у ванильных предметов.
            if ((Object)emission != null)
            {
                // The current shader has no emission slot, so the ObjectDB glow shader is tried.
                if (!m.HasProperty("_EmissionMap"))
                {
                    Shader glow = GlowShader();
                    if (glow != null) m.shader = glow;
                }

                // Checked again because GlowShader may return null and leave the shader as it was.
                if (m.HasProperty("_EmissionMap"))
                {
                    m.SetTexture("_EmissionMap", emission);
                    // Emission is white times Glow, i.e. 2.2 per channel.
                    m.SetColor("_EmissionColor", Color.white * Glow);
                    m.EnableKeyword("_EMISSION");
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }

                Plugin.Log?.LogInfo("[" + tag + "] материал: шейдер "
                    + m.shader.name + ", свечение "
                    + (m.HasProperty("_EmissionMap") ? "есть" : "нет - шейдер не умеет"));
            }
            return m;
        }

        /// <summary>
        /// Первый шейдер предметов ObjectDB с картами свечения, основы и нормалей;
        /// ищется один раз.
        /// </summary>
        private static Shader GlowShader()
        {
            // After the first call this returns the cached shader, or null.
            if (glowLooked) return glowShader;
            glowLooked = true;

            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return null;

            // The first item material with emission, albedo and normal slots is chosen; search
            // order follows ObjectDB.m_items.
            foreach (GameObject it in odb.m_items)
            {
                if (it == null) continue;
                foreach (MeshRenderer r in it.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material m = r.sharedMaterial;
                    if (m != null && m.HasProperty("_EmissionMap")
                        && m.HasProperty("_MainTex") && m.HasProperty("_BumpMap"))
                    {
                        glowShader = m.shader;
                        return glowShader;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Знак оси головы: +1, если верхний конец меша по оси не уже нижнего, иначе -1.
        /// </summary>
        private static float HeadSign(Mesh mesh, int axis, Bounds mb)
        {
            // Vertex data is not readable on the CPU, so the positive end is assumed to be the
            // head.
            if (!mesh.isReadable) return 1f;
            Vector3[] v = mesh.vertices;

            float lo = mb.min[axis], sz = mb.size[axis];
            float head = 0f, tail = 0f;
            foreach (Vector3 w in v)
            {
                // t is the vertex's position along the axis, from 0 at the minimum to 1 at the
                // maximum.
                float t = (w[axis] - lo) / Mathf.Max(1e-06f, sz);
                // Distance from the line through the bounds centre along the axis, i.e. how far
                // the vertex sticks out sideways.
                Vector3 r = w - mb.center;
                r[axis] = 0f;
                float dist = r.magnitude;
                // Compares the widest point in the top fifth with the widest in the bottom fifth.
                // For example, 0.3 against 0.05 gives +1.
                if (t > 0.8f)
                    head = Mathf.Max(head, dist);
                else if (t < 0.2f)
                    tail = Mathf.Max(tail, dist);
            }

            // Ties count as +1.
            return head >= tail ? 1f : -1f;
        }
    }
}
