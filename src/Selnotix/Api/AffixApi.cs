/*
 * Read-only data holders for the API: one affix tier's value range, step, level bounds, weight and
 * flags, and a stat template with form, subjects and scale. Internal setters let only the owning
 * assembly fill them.
 */
using System.Collections.Generic;
using Jotunn.Configs;
namespace Selnotix.Api
{
    ///<summary>Read-only metadata for one registered affix tier.</summary>
    public sealed class AffixTierInfo
    {
        public string Id { get; internal set; }
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public float Step { get; internal set; }
        public int MinLevel { get; internal set; }
        public int MaxLevel { get; internal set; }
        public float Weight { get; internal set; }
        public bool Special { get; internal set; }
        public bool Endgame { get; internal set; }
    }
    public sealed class AffixStatTemplate
    {
        public string Stat { get; internal set; }
        public string Form { get; internal set; }
        /// <summary>
        /// Exposed as a read-only view and left null until assigned.
        /// </summary>
        public IReadOnlyList<string> Subjects { get; internal set; }
        public float Scale { get; internal set; }
    }
}
