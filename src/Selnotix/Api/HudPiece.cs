/*
 * One HUD element another mod may re-anchor. ClaimedBy reads the host recorded under "hud." plus
 * Id, the same key HudPieces.Claim writes.
 */
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>One element of Path of Selnotix's own HUD cluster, as a parking target.</summary>
    public sealed class HudPiece
    {
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        public RectTransform Rect { get; internal set; }
        /// <summary>The GUID that parked it, or null.</summary>
        public string ClaimedBy => Pov.HostOf("hud." + Id);
    }
}
