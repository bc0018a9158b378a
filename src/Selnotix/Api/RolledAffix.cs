/*
 * One rolled content affix as an item or creature carries it: the affix id, its tier and the roll
 * within that tier.
 */
namespace Selnotix.Api
{
    /// <summary>A rolled content affix: id, tier and roll.</summary>
    public struct RolledAffix
    {
        public string Id;
        public int Tier;
        public float Roll;
    }
}
