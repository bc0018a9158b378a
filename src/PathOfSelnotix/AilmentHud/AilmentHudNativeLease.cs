/*
 * Disables UI Graphic components under a native HUD root and restores each one's earlier enabled
 * flag on Dispose. Hide and HideBackdrop record (graphic, original enabled) pairs in one shared
 * list, and Dispose writes them back and empties the list so the lease can be used again.
 */
using System;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;
namespace PathOfSelnotix.AilmentHud
{
    /// <summary>
    /// Hides the supplied native enemy HUD presentation until disposal, then restores it.
    /// </summary>
    public sealed class AilmentHudNativeLease : IDisposable
    {
        /// <summary>
        /// Each entry holds a graphic and its enabled state at the time it was first hidden.
        /// </summary>
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Graphic, bool>> graphics =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Graphic, bool>>();
        public void Hide(Transform nativeRoot, Transform overlay)
        {
            if (nativeRoot == null) return;
            // Passing true also collects graphics on inactive objects.
            var all = nativeRoot.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var graphic = all[i];
                // IsChildOf is also true for the overlay itself, so the overlay's own graphics
                // stay visible.
                if (overlay != null && graphic.transform.IsChildOf(overlay)) continue;
                // Skipping graphics already recorded keeps the first state, so a second Hide call
                // cannot make Dispose restore them as disabled.
                if (!graphics.Exists(delegate(System.Collections.Generic.KeyValuePair<Graphic, bool> pair)
                    { return pair.Key == graphic; })) { graphics.Add(
                    new System.Collections.Generic.KeyValuePair<Graphic, bool>(graphic, graphic.enabled)); graphic.enabled = false; }
            }
        }
        /// <summary>Hides one native Image or RawImage backdrop until disposal.</summary>
        public void HideBackdrop(Graphic g)
        {
            // Graphics other than Image or RawImage are ignored without error.
            if (g == null || !(g is Image || g is RawImage) || graphics.Exists(
                delegate(System.Collections.Generic.KeyValuePair<Graphic, bool> pair) { return pair.Key == g; })) return;
            graphics.Add(new System.Collections.Generic.KeyValuePair<Graphic, bool>(g, g.enabled)); g.enabled = false;
        }
        public void Dispose()
        {
            foreach (var pair in graphics)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            graphics.Clear();
        }
    }
}
