/*
 * Describes one gear cell for outside callers; Title asks Words for the text filed under the
 * internal Slot's enum name.
 */
using PassiveTree.Gear;

namespace Selnotix.Api
{
    /// <summary>What one of the cells reads as.</summary>
    public sealed class CellInfo
    {
        internal Slot Slot;

        public string Id { get; internal set; }
        public CellKind Kind { get; internal set; }
        public int Index { get; internal set; }
        public string Title => Words.Get(Slot.ToString());
        public bool Worn { get; internal set; }
    }
}
