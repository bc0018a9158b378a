/*
 * Joins the tunable knobs of every encounter source into one lazily produced sequence: each
 * source's Knobs collection is enumerated only as the caller advances, in the fixed order written
 * below. Nothing is copied or cached, so a knob added to a source appears here on the next call.
 */
using System.Collections.Generic;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;

namespace PassiveTree.Encounters
{
    public static class EncounterKnobs
    {
        /// Параметры всех встреч — в одной ленте.
        public static IEnumerable<Tunables.Knob> All()
        {
            foreach (Tunables.Knob k in BurialShip.Knobs) yield return k;
            foreach (Tunables.Knob k in Merchants.Knobs) yield return k;
            foreach (Tunables.Knob k in TreasureMaps.Knobs) yield return k;
            foreach (Tunables.Knob k in Wanderer.Knobs) yield return k;
            foreach (Tunables.Knob k in Sigrid.Knobs) yield return k;
            foreach (Tunables.Knob k in HallsDefs.Knobs) yield return k;
            foreach (Tunables.Knob k in HallsParty.Knobs) yield return k;
            foreach (Tunables.Knob k in HallMapRun.Knobs) yield return k;
            foreach (Tunables.Knob k in HallMapKnobs.Knobs) yield return k;
            foreach (Tunables.Knob k in HallMapRules.Knobs) yield return k;
        }
    }
}
