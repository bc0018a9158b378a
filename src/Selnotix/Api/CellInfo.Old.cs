using System;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace Selnotix.Api
{
    /// <summary>One cell of the player's inventory: where it is, what it is, and whether it is worn.</summary>
    public sealed class CellInfo
    {
        public string Id { get; internal set; }
        public CellKind Kind { get; internal set; }
        public int Index { get; internal set; }
        /// <summary>The human label, already translated.</summary>
        public string Title => PassiveTree.Gear.Words.Get(Slot.ToString());
        public bool Worn { get; internal set; }
        internal PassiveTree.Gear.Slot Slot;
    }
}
