/*
 * Immutable carrier for one tooltip row handed to other mods. Only this assembly can build one,
 * through the internal constructor that sets every property at once.
 */
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>One tooltip row with its tint already applied.</summary>
    public sealed class AffixRow
    {
        /// <summary>The row's name.</summary>
        public string Name { get; }
        /// <summary>The row's effect text.</summary>
        public string Effect { get; }
        /// <summary>The row's tint color.</summary>
        public Color Tint { get; }
        /// <summary>The socket's sprite.</summary>
        public Sprite Socket { get; }
        /// <summary>True for an empty socket.</summary>
        public bool EmptySocket { get; }
        /// <summary>True for lines that should read as warnings.</summary>
        public bool Warning { get; }

        /// <summary>
        /// The values come in property order; empty sets EmptySocket and warn sets Warning.
        /// </summary>
        internal AffixRow(string name, string effect, Color tint, Sprite socket, bool empty, bool warn)
        {
            Name = name; Effect = effect; Tint = tint; Socket = socket; EmptySocket = empty; Warning = warn;
        }
    }
}
