using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>Slowly pulses the alpha of the search contour line, updated in whole steps
/// (12 per second); paused while the containing canvas is disabled.</summary>
public sealed class SearchContourBreath : MonoBehaviour
{
    public Image Line;
    private Canvas tile;
    private int lastStep = -1;

    /// <summary>
    /// Resetting lastStep forces a repaint on enable even when the step has not changed.
    /// </summary>
    private void OnEnable() { lastStep = -1; if (tile == null) tile = GetComponentInParent<Canvas>(); Paint(); }

    private void Update()
    {
        if (tile != null && !tile.enabled) return; // canvas hidden: nothing to paint
        Paint();
    }

    private void Paint()
    {
        if (Line == null) return;
        // Only 12 colour writes a second at most; repeats within one step are skipped so the Image
        // is not dirtied every frame.
        int step = Mathf.FloorToInt(Time.unscaledTime * 12f);
        if (step == lastStep) return;
        lastStep = step;
        // 1.3089969 is 5π/12 rad per second, so one period is 24/5 = 4.8 s, or about 57.6 steps.
        float t = 0.5f + 0.5f * Mathf.Sin(step / 12f * 1.3089969f); // ~4.8 s period, integer steps
        Line.color = new Color(0.68f, 0.87f, 0.9f, 0.6f + 0.12f * t);
    }
}
