/*
 * Once a second, a Harmony postfix on Minimap.Update refreshes two things. It puts a level label
 * for the player's area on the small map and shows or hides a timed status giving the percentage
 * by which experience is cut in the current biome. The label is a mirrored copy of the map's
 * biome-name text, built on first use and reused after that. statusOn records whether the status
 * is showing, so Hide runs only once after the cut ends.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    internal static partial class XpPenaltyLabel
    {
        internal const string StatusKey = "XpPenalty";
        internal const string HudStatusKey = "PassiveTree_XpPenalty";
        static bool statusOn;
        /// <summary>
        /// Time.time before which the postfix skips its work, limiting it to once per second.
        /// </summary>
        static float next;
        static TMP_Text areaLabel;
        internal const float AreaFontShare = 0.7f;
        static void AreaOnMap(Minimap map, int area)
        {
            var biome = map.m_biomeNameSmall;
            if (biome == null) return;
            if (areaLabel == null)
            {
                var go = Object.Instantiate(biome.gameObject, biome.transform.parent, false);
                go.name = "PT_AreaLevel";
                // Removes any Animator copied with the biome label, so only this code sets the
                // copy's state.
                foreach (var a in go.GetComponents<Animator>()) Object.Destroy(a);
                areaLabel = go.GetComponent<TMP_Text>();
                var from = biome.rectTransform;
                var rt = areaLabel.rectTransform;
                // Mirrors the layout across the parent's width. Anchors at x 0.8 to 1.0 become 0.0
                // to 0.2, pivot x 1 becomes 0, and anchoredPosition x -10 becomes 10.
                rt.anchorMin = new Vector2(1f - from.anchorMax.x, from.anchorMin.y);
                rt.anchorMax = new Vector2(1f - from.anchorMin.x, from.anchorMax.y);
                rt.pivot = new Vector2(1f - from.pivot.x, from.pivot.y);
                rt.anchoredPosition = new Vector2(-from.anchoredPosition.x, from.anchoredPosition.y);
                rt.sizeDelta = from.sizeDelta;
                // Flips right alignments to their left counterparts. Any other alignment falls
                // back to TopLeft.
                switch (biome.alignment)
                {
                    case TextAlignmentOptions.BottomRight: areaLabel.alignment = TextAlignmentOptions.BottomLeft; break;
                    case TextAlignmentOptions.Right: areaLabel.alignment = TextAlignmentOptions.Left; break;
                    case TextAlignmentOptions.TopRight: areaLabel.alignment = TextAlignmentOptions.TopLeft; break;
                    default: areaLabel.alignment = TextAlignmentOptions.TopLeft; break;
                }
                areaLabel.enableAutoSizing = false;
                areaLabel.fontSize = AreaFontSize(biome.fontSize);
                areaLabel.enableWordWrapping = false;
                areaLabel.raycastTarget = false;
            }
            // An area of 0 or less hides the label. Text is set only while it is shown.
            areaLabel.gameObject.SetActive(area > 0);
            if (area > 0) areaLabel.text = AreaText(area);
        }
        internal static float AreaFontSize(float biomeSize)
        {
            // A biome font size of 24 gives Round(16.8) = 17.
            return Mathf.Round(biomeSize * AreaFontShare);
        }
        internal static string AreaText(int area)
        {
            return string.Format(L.Id("ui.xp.area-level.short", "Lvl {0}"), area);
        }
        internal static TMP_Text AreaLabel { get { return areaLabel; } }
        [HarmonyPatch(typeof(Minimap), "Update")]
        static class Minimap_XpPenalty
        {
            static void Postfix(Minimap __instance)
            {
                if (Time.time < next) return;
                next = Time.time + 1f;
                var player = Player.m_localPlayer;
                var progress = Progress.Current;
                // The area is 0, hiding the label, when there is no player or progress, no small
                // map root, or the large map is open.
                var area = player != null && progress != null && __instance.m_smallRoot != null && __instance.m_mode != Minimap.MapMode.Large ? CreatureLevels.AreaLevel(player) : 0;
                AreaOnMap(__instance, player != null && progress != null && __instance.m_mode != Minimap.MapMode.Large ? area : 0);
                // The cut is one minus the biome share, rounded to whole percent. A share of 0.75
                // gives 25, and a share of 1 or more gives 0 or less, so no status appears. This
                // does not depend on the map mode.
                var shown = Mathf.RoundToInt((player != null && progress != null ? 1f - BiomeLevels.ShareAt(player.transform.position, progress.Level) : 0f) * 100f);
                // Shown only while the player is alive. Death or no cut hides a status this code
                // showed.
                if (shown > 0 && player != null && !player.IsDead())
                {
                    TimedStatus.Show(StatusKey, "Overlevelled", "", "v2:skill-experience", 0f, true, "-" + shown + "%", true, true, null, null);
                    // Tip is rebuilt every second so the player level, area level and percent stay
                    // current.
                    TimedStatus.Retip(StatusKey, string.Format(L.Id("ui.xp.biome-penalty.tip", "Your level ({0}) has outgrown this biome (biome level {1}). Passive tree experience earned here - kills, work and travel - is cut by {2}%. Craft experience is not cut. Go to a harder biome to earn full experience."), progress.Level, CreatureLevels.AreaLevel(player), shown));
                    statusOn = true;
                }
                else if (statusOn) { TimedStatus.Hide(StatusKey); statusOn = false; }
            }
        }
    }
}
