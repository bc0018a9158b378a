/*
 * Plain data for one content affix: id, name, family, minimum level, per-tier levels, roll weight
 * (100 by default), tags and rows.
 */
using System.Collections.Generic;

namespace Selnotix.Api
{
    /// <summary>A content affix: its tiers' levels, roll weight, tags and rows.</summary>
    public sealed class ContentAffix
    {
        public string Id;
        public string Name;
        public string Family;
        public int MinLevel;
        public int[] TierLevels;
        public float Weight = 100f;
        public List<string> Tags = new List<string>();
        public List<ContentAffixRow> Rows = new List<ContentAffixRow>();
    }
}
