using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace PassiveTree
{
    // Live label for the combat experience penalty of the biome being stood in,
    // placed on the small map (MinimapLine.Place pins it there) whenever one is taking effect.
    internal static class XpPenaltyLabel
    {
        private static TextMeshProUGUI label;
        private static UITooltip tip;
        private static float next;
        private static TMP_Text areaLabel;

        internal const float AreaFontShare = 0.7f;

        private static void AreaOnMap(Minimap map, int area)
        {
            TMP_Text source = map.m_biomeNameSmall;
            if (source == null)
            {
                return;
            }

            if (areaLabel == null)
            {
                GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
                copy.name = "PT_AreaLevel";
                // The cloned name label carries its own animators, which would keep driving the
                // copy's text or fade; removing them leaves the copy under this code's control
                // only.
                foreach (Animator animator in copy.GetComponents<Animator>())
                {
                    UnityEngine.Object.Destroy(animator);
                }

                areaLabel = copy.GetComponent<TMP_Text>();
                RectTransform src = source.rectTransform;
                RectTransform rt = areaLabel.rectTransform;
                // Mirror the biome name's rect across the horizontal centre: x anchors flip as 1 -
                // max / 1 - min, so an anchor span of 0.6..1 becomes 0..0.4 and the level sits
                // opposite the name.
                rt.anchorMin = new Vector2(1f - src.anchorMax.x, src.anchorMin.y);
                rt.anchorMax = new Vector2(1f - src.anchorMin.x, src.anchorMax.y);
                rt.pivot = new Vector2(1f - src.pivot.x, src.pivot.y);
                rt.anchoredPosition = new Vector2(-src.anchoredPosition.x, src.anchoredPosition.y);
                rt.sizeDelta = src.sizeDelta;
                // Right-hand alignments are swapped to their left counterparts; any other
                // alignment falls back to TopLeft.
                areaLabel.alignment = source.alignment switch
                {
                    TextAlignmentOptions.BottomRight => TextAlignmentOptions.BottomLeft,
                    TextAlignmentOptions.Right => TextAlignmentOptions.Left,
                    TextAlignmentOptions.TopRight => TextAlignmentOptions.TopLeft,
                    _ => TextAlignmentOptions.TopLeft,
                };

                // Auto sizing is off so the fixed share of the name's size holds, e.g. 24 * 0.7
                // rounds to 17.
                areaLabel.enableAutoSizing = false;
                areaLabel.fontSize = AreaFontSize(source.fontSize);
                areaLabel.enableWordWrapping = false;
                areaLabel.raycastTarget = false;
            }

            // An area of 0 means no level to show, including when the map is large or no player or
            // progress exists.
            areaLabel.gameObject.SetActive(area > 0);
            if (area > 0)
            {
                areaLabel.text = AreaText(area);
            }
        }

        internal static float AreaFontSize(float biomeSize) => Mathf.Round(biomeSize * AreaFontShare);

        internal static string AreaText(int area) => string.Format(L.Id("ui.xp.area-level.short", "Lvl {0}"), area);

        internal static TMP_Text AreaLabel => areaLabel;

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Minimap_XpPenalty
        {
            private static void Postfix(Minimap __instance)
            {
                // Throttled to one refresh per second of game time, since position lookups run
                // every frame otherwise.
                if (Time.time < next)
                {
                    return;
                }

                next = Time.time + 1f;
                Player player = Player.m_localPlayer;
                Progress progress = Progress.Current;
                bool show = player != null && progress != null &&
                            __instance.m_smallRoot != null && __instance.m_mode != Minimap.MapMode.Large;

                float share = show ? BiomeLevels.ShareAt(player.transform.position, progress.Level) : 1f;
                // Shares within half a percent of full are treated as no penalty, so a rounded
                // "-0%" never appears.
                bool talk = share < 0.995f;
                int area = show ? CreatureLevels.AreaLevel(player.transform.position) : 0;

                AreaOnMap(__instance, show ? area : 0);

                talk &= show;
                // The penalty label is built lazily, only the first time a penalty is in effect.
                if (label == null && talk)
                {
                    label = UI.UiKit.Text(__instance.m_smallRoot.transform, "PT_XpPenalty", "",
                        15f, new Color(0.95f, 0.62f, 0.42f, 1f), TextAlignmentOptions.Top, false);
                    label.raycastTarget = true;
                    tip = label.gameObject.AddComponent<UITooltip>();
                    tip.m_tooltipPrefab = UI.TooltipPrefabs.Find();
                }

                if (label == null)
                {
                    return;
                }

                // Place reports whether the label could be pinned; if not, it stays hidden.
                talk &= UI.MinimapLine.Place(label, __instance, 30f, 22f);
                label.gameObject.SetActive(talk);
                if (!talk)
                {
                    return;
                }

                // Share 0.75 gives a penalty of 25.
                int penalty = Mathf.RoundToInt((1f - share) * 100f);
                label.text = string.Format(L.Id("ui.xp.biome-penalty.combat", "Combat XP penalty -{0}%"), penalty);
                if (tip != null)
                {
                    tip.m_topic = L.Id("ui.xp.biome-penalty.combat.topic", "Biome combat experience penalty");
                    tip.m_text = string.Format(L.Id("ui.xp.biome-penalty.tip", "Your level ({0}) has outgrown this biome (biome level {1}). Passive tree experience earned here - kills, work and travel - is cut by {2}%. Craft experience is not cut. Go to a harder biome to earn full experience."),
                        progress.Level, CreatureLevels.AreaLevel(player.transform.position), penalty);
                }
            }
        }
    }
}
