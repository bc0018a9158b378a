/*
 * How a registered gem's parameter changes with the gem's rank.
 */
namespace Selnotix.Api
{
    /// <summary>Grows with the rank, stays fixed, or is a drawback.</summary>
    public enum GemParamGrowth
    {
        Grows,
        Fixed,
        Drawback,
    }
}
