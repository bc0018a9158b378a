using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The rune shield on an enemy's bar: the same glass, runes, embers and shards the player's
    /// RuneShield draws, one instance per bar. It sits at the bar's left end and is as wide as
    /// the bar times the ward's span.
    /// </summary>
    public sealed class RuneShieldBar : MonoBehaviour
    {
        RectTransform root;
        RuneShieldGlass glass;
        RuneShieldRunes runes;
        RuneShieldEmbers embers;
        RuneShieldShards shards;
        float held;

        public static RuneShieldBar Attach(Transform parent)
        {
            var go = new GameObject("PT_RuneShieldBar", typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var bar = go.AddComponent<RuneShieldBar>();
            bar.root = (RectTransform)go.transform;
            bar.root.SetParent(parent, false);
            bar.root.anchorMin = bar.root.anchorMax = bar.root.pivot = new Vector2(0f, 0.5f);
            bar.root.anchoredPosition = Vector2.zero;
            bar.glass = bar.Layer<RuneShieldGlass>("Glass");
            bar.runes = bar.Layer<RuneShieldRunes>("Runes");
            bar.embers = bar.Layer<RuneShieldEmbers>("Embers");
            bar.shards = bar.Layer<RuneShieldShards>("Shards");
            go.SetActive(false);
            return bar;
        }

        /// <summary>Back to an empty, hidden shield, for a view taken up by another enemy.</summary>
        public void ResetState()
        {
            held = 0f;
            glass.Fill = runes.Fill = embers.Fill = 0f;
            glass.Charge = runes.Charge = embers.Charge = 0f;
            glass.Flash = 0f;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// `width` times the clamped `span` is the shield's width, `share` its fill 0..1, `show`
        /// whether the bar wants a shield drawn this frame.
        /// </summary>
        public void Sync(float width, float height, float span, float share, bool charging, bool show)
        {
            root.sizeDelta = new Vector2(width * Mathf.Clamp(span, 0.02f, 3f), height);
            // Later siblings draw on top, so the shield stays over the bar.
            if (root.GetSiblingIndex() != root.parent.childCount - 1) root.SetAsLastSibling();
            held = Mathf.Clamp01(share);
            glass.Fill = runes.Fill = embers.Fill = held;
            // Charge eases toward its target at 2.5 per second, as on the player's shield.
            glass.Charge = Mathf.MoveTowards(glass.Charge, charging ? 1f : 0f, Time.unscaledDeltaTime * 2.5f);
            runes.Charge = embers.Charge = glass.Charge;
            var full = Plugin.ShieldRunes.Value;
            glass.enabled = show;
            runes.enabled = embers.enabled = full && show;
            shards.enabled = full;
            gameObject.SetActive(show || full);
        }

        /// <summary>
        /// A blow on the shield: `share` is how much it took, `broke` when it went to nothing. The
        /// glass flashes and shards burst from the cut, or from the whole shield on a break.
        /// </summary>
        public void Hit(float share, bool broke)
        {
            glass.Flash = Mathf.Min(1, glass.Flash + .35f + Mathf.Clamp01(share) * 1.6f + (broke ? .5f : 0f));
            if (!Plugin.ShieldRunes.Value) return;
            if (broke) shards.Burst(0f, held, 18 + Mathf.RoundToInt(Mathf.Clamp01(share) * 12f), 1.35f);
            else
            {
                var band = root.rect.height * 0.8f / Mathf.Max(1f, root.rect.width);
                shards.Burst(Mathf.Max(0f, held - band), held, 5 + Mathf.RoundToInt(Mathf.Clamp01(share) * 16f), 1f);
            }
        }

        T Layer<T>(string name) where T : Graphic
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            var t = (RectTransform)go.transform;
            t.SetParent(root, false);
            go.layer = root.gameObject.layer;
            t.anchorMin = Vector2.zero; t.anchorMax = Vector2.one;
            t.offsetMin = Vector2.zero; t.offsetMax = Vector2.zero;
            return go.GetComponent<T>();
        }
    }
}
