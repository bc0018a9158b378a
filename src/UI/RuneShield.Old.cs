/*
 * Overlays a layered shield bar on a UI element and keeps it matched to that element frame by
 * frame. Sync rebuilds the overlay whenever the source's parent changes, copies the source's
 * layout, and passes the clamped share and eased charge to the four layer graphics. Hit adds flash
 * and launches shard bursts, and Span reports the bar's world-space line to other code. All state
 * is static, so only one shield exists at a time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class RuneShield
    {
        private static RectTransform root;

        private static RuneShieldGlass glass;

        private static RuneShieldRunes runes;

        private static RuneShieldEmbers embers;

        private static RuneShieldShards shards;

        /// <summary>
        /// Filled fraction from 0 to 1 set by the last Sync; Hit and Span use it.
        /// </summary>
        private static float held;

        /// <summary>
        /// Set after the first diagnostic log for the current overlay and cleared on rebuild.
        /// </summary>
        private static bool told;

        /// <summary>
        /// Unity's null check is also true for destroyed objects, so this turns false once the
        /// overlay is torn down.
        /// </summary>
        public static bool Alive
        {
            get
            {
                if (root != null)
                {
                    return glass != null;
                }
                return false;
            }
        }

        /// <summary>
        /// span multiplies fullWidth to give the overlay width, clamped to 0.02..3; fullWidth 200
        /// and span 0.5 give a bar 100 wide.
        /// </summary>
        public static void Sync(RectTransform src, float fullWidth, float span, float share, bool charging, bool show)
        {
            if (src == null || src.parent == null)
            {
                return;
            }

            // Rebuilds when the overlay is missing or the source moved to another parent,
            // destroying the old overlay first.
            if (root == null || ((Transform)root).parent != ((Transform)src).parent)
            {
                if (root != null)
                {
                    UnityEngine.Object.Destroy(((Component)root).gameObject);
                }
                Build(((Transform)src).parent);
                told = false;
            }

            if (root == null)
            {
                return;
            }

            ((RectTransform)root).anchorMin = src.anchorMin;
            ((RectTransform)root).anchorMax = src.anchorMax;
            ((RectTransform)root).pivot = src.pivot;
            ((RectTransform)root).anchoredPosition = src.anchoredPosition;
            ((RectTransform)root).sizeDelta = src.sizeDelta;
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, fullWidth * Mathf.Clamp(span, 0.02f, 3f));
            ((Transform)root).SetAsLastSibling();
            held = Mathf.Clamp01(share);
            glass.Fill = held;
            runes.Fill = held;
            embers.Fill = held;
            float target = (charging ? 1f : 0f);
            // Charge eases toward 1 while charging and back toward 0 otherwise at 2.5 per second,
            // 0.4 s for a full swing; the other layers copy the glass value.
            glass.Charge = Mathf.MoveTowards(glass.Charge, target, Time.unscaledDeltaTime * 2.5f);
            runes.Charge = glass.Charge;
            embers.Charge = glass.Charge;
            bool runesOn = Plugin.ShieldRunes.Value;
            ((Behaviour)glass).enabled = show;
            ((Behaviour)runes).enabled = runesOn && show;
            ((Behaviour)embers).enabled = runesOn && show;
            ((Behaviour)shards).enabled = runesOn;
            ((Component)root).gameObject.SetActive(value: true);
            if (show && !told)
            {
                told = true;
                Plugin.Log.LogInfo(State());
            }
        }

        /// <summary>
        /// Flash gains 0.35 + 1.6 × share, plus 0.5 on a break, capped at 1; share 0.2 without a
        /// break adds 0.67.
        /// </summary>
        public static void Hit(float share, bool broke)
        {
            if (Alive)
            {
                float num = Mathf.Clamp01(share);
                glass.Flash = Mathf.Min(1f, glass.Flash + 0.35f + num * 1.6f + (broke ? 0.5f : 0f));
                if (Plugin.ShieldRunes.Value)
                {
                    if (broke)
                    {
                        // A break scatters 18 to 30 shards along the whole filled part.
                        shards.Burst(0f, held, 18 + Mathf.RoundToInt(num * 12f), 1.35f);
                        return;
                    }

                    // Otherwise shards come from the end of the filled part, over a stretch 0.8
                    // times the bar's height long. A 200 by 20 bar gives 16 / 200 = 0.08, so with
                    // held 0.5 the range is 0.42 to 0.5, with 5 to 21 shards.
                    float f = (float)root.rect.height * 0.8f / Mathf.Max(1f, (float)root.rect.width);
                    shards.Burst(Mathf.Max(0f, held - f), held, 5 + Mathf.RoundToInt(num * 16f), 1f);
                }
            }
        }

        /// <summary>
        /// Gives world-space points on the bar's horizontal centre line: start at the left edge,
        /// mid at the middle of the filled part, and axis pointing along the bar. Returns false,
        /// with zero points and a right axis, when the shield is missing, inactive, or under one
        /// unit long.
        /// </summary>
        public static bool Span(out Vector3 start, out Vector3 mid, out Vector3 axis)
        {
            start = (mid = Vector3.zero);
            axis = Vector3.right;
            if (!Alive || !((Component)root).gameObject.activeInHierarchy)
            {
                return false;
            }

            Rect rect = root.rect;
            Vector3 vector = ((Transform)root).TransformPoint(new Vector3(rect.xMin, rect.center.y, 0f));
            Vector3 vector2 = ((Transform)root).TransformPoint(new Vector3(rect.xMax, rect.center.y, 0f));
            if ((vector2 - vector).sqrMagnitude < 1f)
            {
                return false;
            }

            start = vector;
            axis = (vector2 - vector).normalized;
            mid = Vector3.Lerp(vector, vector2, held * 0.5f);
            return true;
        }

        public static string State()
        {
            if (!Alive)
            {
                return "[Рунный щит] слоя нет: полоса здоровья ещё не построена";
            }

            Canvas componentInParent = ((Component)root).GetComponentInParent<Canvas>();
            Rect rect = root.rect;
            return $"[Рунный щит] полоса {rect.width:0}x{rect.height:0}, щит {rect.width * held:0} px, " + "канвас " + (((Object)componentInParent != (Object)null) ? ((Object)componentInParent).name + " " + componentInParent.renderMode.ToString() : "нет") + ", " + $"слой {LayerMask.LayerToName(((Component)root).gameObject.layer)}, масштаб {((Transform)root).lossyScale.x:0.00}, " + $"вершин: стекло {glass.Verts}, руны {runes.Verts}, кромка {embers.Verts}, осколки {shards.Verts}, " + "лист рун " + (((Object)UiKit.RuneAtlas != (Object)null) ? "есть" : "не загрузился");
        }

        public static Transform Host => root;

        public static void Demo()
        {
            Hit(0.35f, broke: false);
        }

        /// <summary>
        /// Children are created glass, runes, embers, shards; uGUI draws later siblings over
        /// earlier ones.
        /// </summary>
        private static void Build(Transform parent)
        {
            GameObject gameObject = new GameObject("PT_RuneShield", typeof(RectTransform));
            root = (RectTransform)gameObject.transform;
            ((Transform)root).SetParent(parent, false);
            gameObject.layer = ((Component)parent).gameObject.layer;
            glass = Layer<RuneShieldGlass>("Glass");
            runes = Layer<RuneShieldRunes>("Runes");
            embers = Layer<RuneShieldEmbers>("Embers");
            shards = Layer<RuneShieldShards>("Shards");
        }

        /// <summary>
        /// Creates a graphic child on root's layer, stretched to fill root exactly.
        /// </summary>
        private static T Layer<T>(string name) where T : Graphic
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            RectTransform rectTransform = (RectTransform)gameObject.transform;
            rectTransform.SetParent(root, false);
            gameObject.layer = ((Component)root).gameObject.layer;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            return gameObject.GetComponent<T>();
        }
    }

    /// <summary>
    /// Blue palette from deep to hot; CrimsonInk below is the red counterpart, and its Lit has the
    /// same values as CorruptedLabel's Ink.
    /// </summary>
    internal static class ShieldInk
    {
        public static readonly Color Deep = new Color32(22, 86, 160, byte.MaxValue);

        public static readonly Color Lit = new Color32(86, 200, byte.MaxValue, byte.MaxValue);

        public static readonly Color Hot = new Color32(228, 252, byte.MaxValue, byte.MaxValue);
    }

    internal static class CrimsonInk
    {
        public static readonly Color Deep = new Color32(120, 14, 22, byte.MaxValue);

        public static readonly Color Lit = new Color32(235, 59, 66, byte.MaxValue);

        public static readonly Color Hot = new Color32(byte.MaxValue, 196, 180, byte.MaxValue);
    }
}
