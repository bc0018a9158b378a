using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>Map dungeon rules tuned through their knobs.</summary>
    public static class HallMapRules
    {
        /// <summary>Whether a player's own rain cloud soaks under a dungeon's vault: true while the
        /// knob is on and the point lies in a run.</summary>
        public static bool RainsIndoors(Vector3 at)
        {
            // Values of 0.5 and above count as on, so the knob acts as a switch. The point must
            // also lie inside a run.
            return Tunables.Of("hmap.storm-indoors") >= 0.5f && HallMapRun.At(at) != null;
        }

        /// <summary>1 lets a player's own rain cloud soak under a dungeon's vault, 0 turns it back
        /// off.</summary>
        internal static readonly Tunables.Knob[] Knobs = {
            new Tunables.Knob("hmap.storm-indoors", Stat.ItemQuantityPct,
                "Halls room maps: a player's own rain cloud (levitation rain, the Storm Lord) soaks under the dungeon's vault (1 on, 0 a roof keeps it off as everywhere)", 1f, false, ""),
        };
    }
}
