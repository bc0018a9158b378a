/*
 * Dims the screen through a black full-screen overlay and, after a teleport into the halls, moves
 * the local player onto the recorded arrival point. Ensure lazily builds the single component and
 * its canvas, and both Flash and Arrive call it first. Flash sets a 0.3 s window in unscaled time.
 * Arrive stores a target point and a scaled timestamp in static fields. Update redraws the veil
 * every frame, adds to BlackTime while the player teleports, and settles a pending arrival either
 * by placing the player or by dropping the target.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    ///     Затемнение через UI-Image: короткая вспышка — 0.3 с; после
    ///     телепортации в чертоги игрока ставят на точное место.
    /// </summary>
    public class HallsFade : MonoBehaviour
    {
        /// <summary>
        /// The one lazily created instance; it is static so the static entry points can reach the
        /// veil and the fade window.
        /// </summary>
        static HallsFade inst;
        Image veil;
        float until;
        float from;
        /// <summary>
        /// Pending arrival target, or null when there is none. Each branch in Update that ends the
        /// wait resets it to null, so the player is placed at most once per Arrive.
        /// </summary>
        static Vector3? arrive;
        /// <summary>
        /// Scaled Time.time at the Arrive call. Update measures its 1, 2.2 and 40 second thresholds
        /// from this value.
        /// </summary>
        static float arriveAt;
        /// <summary>Суммарное время телепортаций игрока.</summary>
        public static float BlackTime;

        static HallsFade Ensure()
        {
            if (inst != null) return inst;
            var go = new GameObject("PT_HallsFade");
            // DontDestroyOnLoad keeps the overlay through scene loads, so a later Ensure still
            // finds inst.
            DontDestroyOnLoad(go);
            inst = go.AddComponent<HallsFade>();
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 20 draws the veil above screen-space overlay canvases that use a lower
            // order.
            canvas.sortingOrder = 20;
            var img = new GameObject("veil", typeof(RectTransform));
            img.transform.SetParent(go.transform, false);
            var r = (RectTransform)img.transform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            // Stretch anchors with zero offsets make the image cover the whole screen at any
            // resolution.
            r.offsetMin = r.offsetMax = Vector2.zero;
            inst.veil = img.AddComponent<Image>();
            inst.veil.color = new Color(0f, 0f, 0f, 0f);
            // Turning off raycastTarget lets clicks reach the UI underneath the veil.
            inst.veil.raycastTarget = false;
            return inst;
        }

        public static void Flash()
        {
            var f = Ensure();
            // Unscaled time lets the fade keep running while timeScale is zero.
            f.from = Time.unscaledTime;
            f.until = Time.unscaledTime + 0.3f;
        }

        /// <summary>Телепортация в чертоги: после неё игрока ставят на точное место.</summary>
        public static void Arrive(Vector3 at)
        {
            Ensure();
            arrive = at;
            arriveAt = Time.time;
        }

        void Update()
        {
            // Alpha falls linearly from 1 to 0 over the window. For example, 0.15 s after Flash it
            // is 1 - 0.15/0.3 = 0.5, which gives an on-screen alpha of 0.5 × 0.85 = 0.425.
            var a = Time.unscaledTime < until ? 1f - (Time.unscaledTime - from) / 0.3f : 0f;
            if (veil != null) veil.color = new Color(0f, 0f, 0f, Mathf.Clamp01(a) * 0.85f);
            var player = Player.m_localPlayer;
            if (player != null && player.IsTeleporting()) BlackTime += Time.deltaTime;
            if (!arrive.HasValue || player == null) return;
            var at = arrive.Value;
            var run = HallsRun.At(at);
            // телепортация закончилась позицией из сети: один раз ставим на место
            if (!player.IsTeleporting() && Time.time - arriveAt > 1f)
            {
                // Once teleporting has ended, placement happens only inside a run, when the height
                // differs by more than 3 and the HallsRooms.Flat value is under 40. In every case
                // the target is then cleared.
                if (run != null && Mathf.Abs(player.transform.position.y - at.y) > 3f
                    && HallsRooms.Flat(player.transform.position, at) < 40f)
                    HallsRun.Place(player, at);
                arrive = null;
                return;
            }
            // After 40 s without settling, the target is abandoned.
            if (Time.time - arriveAt > 40f) { arrive = null; return; }
            if (run == null) return;
            if (Time.time - arriveAt <= 2.2f) return;
            // From 2.2 s on, while the player is still teleporting, the player is placed as soon
            // as a ray cast down from 2 above the target hits one of these layers within 5.
            if (!Physics.Raycast(at + Vector3.up * 2f,
                    Vector3.down, 5f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"),
                    QueryTriggerInteraction.Ignore)) return;
            HallsRun.Place(player, at);
            arrive = null;
        }
    }
}
