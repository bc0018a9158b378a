using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Cycles the <see cref="Image"/> of this element through <see cref="Frames"/> at 20 frames per
    /// second while <see cref="Awoken"/> is set; otherwise it shows <see cref="Idle"/>.
    /// </summary>
    public class PortalSpin : MonoBehaviour
    {
        public Sprite[] Frames;
        public Sprite Idle;
        private Image image;
        private bool awake;
        /// <summary>The canvas this stands in: while it is disabled, the frames do not change, so as not to rebuild its mesh for nothing.</summary>
        private Canvas tile;
        /// <summary>
        /// Time the current cycle started, or below zero when it should restart on the next update.
        /// </summary>
        private float shown = -1f;
        /// <summary>
        /// Index of the sprite last set, so the same frame is not assigned again.
        /// </summary>
        private int at = -1;

        public bool Awoken
        {
            get => awake;
            set
            {
                if (awake == value) return;
                awake = value;
                // Reset so waking restarts the cycle at frame 0.
                at = -1;
                shown = -1f;
                if (!awake && image != null && Idle != null) image.sprite = Idle;
            }
        }

        private void Awake()
        {
            image = GetComponent<Image>();
            // The nearest parent canvas; without one the frames always advance.
            tile = GetComponentInParent<Canvas>();
        }

        private void OnEnable()
        {
            // Re-enabling restarts the cycle from frame 0.
            shown = -1f;
            if (!awake && image != null && Idle != null) image.sprite = Idle;
        }

        private void Update()
        {
            if (!awake || image == null || Frames == null || Frames.Length == 0) return;
            if (tile != null && !tile.enabled) return; // hidden canvas: keep the last frame
            var t = Time.unscaledTime;
            if (shown < 0) shown = t;
            // At 20 frames per second with 8 frames, one cycle lasts 0.4 s.
            var frame = Mathf.Abs((int)((t - shown) * 20f)) % Frames.Length;
            if (frame == at) return;
            at = frame;
            image.sprite = Frames[frame];
        }
    }
}
