/*
 * Uses CorruptZones to decide whether a room's centre lies in a corrupt zone. If it does, the
 * room's mirror look is swapped, a roster of blighted creatures is built, and the room's creatures
 * are marked with the blighted look. Enter and Leave work as a pair: Enter saves the current
 * MirrorLooks value before applying look 6, and Leave puts it back only when a value was saved.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    /// <summary>
    /// What the room becomes when it stands inside a corrupt zone: the
    /// blighted look, a blighted roster of creatures, and the blight's wear
    /// on the room's own creatures.
    /// </summary>
    public static class MirrorBlight
    {
        /// <summary>
        /// A stable hash, so every peer reads the same ZDO key.
        /// </summary>
        public static readonly int LookKey = "pt_blight_look".GetStableHashCode();

        /// <summary>
        /// -1 means no look is saved, and Leave then does nothing.
        /// </summary>
        private static int restore = -1;

        public static bool Blighted(Vector3 at)
        {
            return CorruptZones.Inside(at);
        }

        public static bool Blighted(MirrorRoom room)
        {
            return room != null && Blighted(room.Centre);
        }

        /// <summary>
        /// Clad the room in the blighted look, and remember what was there to
        /// take back.
        /// </summary>
        public static void Enter(MirrorRoom room)
        {
            // Skipped when look 6 is already on, so restore never saves the blighted look itself.
            if (!Blighted(room) || MirrorLooks.Current == 6)
            {
                return;
            }
            restore = MirrorLooks.Current;
            MirrorLooks.Apply(6);
        }

        /// <summary>Put back what was there, and only then -- a room that was
        /// never claimed has nothing of ours to undo.</summary>
        public static void Leave()
        {
            if (restore < 0)
            {
                return;
            }
            int back = restore;
            // Cleared before Apply, so a second Leave does nothing.
            restore = -1;
            MirrorLooks.Apply(back);
        }

        /// <summary>
        /// The blighted retinue, named as the prefabs BlightMist.MistKin
        /// resolves for each seat. Null outside the zone or when none resolve.
        /// </summary>
        public static string[] Roster(MirrorRoom room)
        {
            if (!Blighted(room))
            {
                return null;
            }
            List<string> names = new List<string>();
            for (int i = 0; i < 6; i++)
            {
                // Six seats: seats 0 to 3 use slot 0, seat 4 uses slot 2 and seat 5 uses slot 1,
                // each with its own random roll.
                GameObject prefab = BlightMist.MistKin((RunicBiomeKin.Slot)(i == 5 ? 1 : i == 4 ? 2 : 0), Random.value);
                if (prefab != null)
                {
                    names.Add(prefab.name);
                }
            }
            // Null rather than an empty array when no prefab resolved.
            return names.Count > 0 ? names.ToArray() : null;
        }

        /// <summary>
        /// Clothe one of the room's own creatures in the blight: the look key
        /// on its ZDO and, once, the component that shows it. Returns false
        /// outside the zone.
        /// </summary>
        public static bool Dress(MirrorRoom room, GameObject go)
        {
            if (!Blighted(room) || go == null)
            {
                return false;
            }
            ZNetView view = go.GetComponent<ZNetView>();
            // The flag is written only on a valid network view; the component is added either way.
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(LookKey, true);
            }
            // Added only once, so repeated calls do not stack components.
            if (go.GetComponent<BlightLook>() == null)
            {
                go.AddComponent<BlightLook>();
            }
            return true;
        }
    }
}
