using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The name that stands for "no one" in follow and kill-credit lines.
        private const string AgNobody = "nobody";

        // The staff's root creature, spawned where a minion is needed and Skeleton_Friendly gives none.
        private const string StaffRootPrefab = "staff_greenroots_tentaroot";

        // Takes every status effect off the character, quietly; nothing happens for a missing one.
        static void ClearEffects(Character c) { if (c != null) c.GetSEMan().RemoveAllStatusEffects(true); }

        // The distance between two points.
        static float Dist(Vector3 a, Vector3 b) => Vector3.Distance(a, b);

        // The elemental part of the last hit seen by ResistProbe (SelfTest.RcStats1204ToRenounce1203.cs).
        static float probed;

        /// The open shop's rows as text, name and price each, so two openings can be compared.
        static string ShopText() =>
            string.Join("\n", Enumerable.Range(0, Encounters.HallMaps.HallMapShopWindow.TestRows)
                .Select(Encounters.HallMaps.HallMapShopWindow.TestRow).Select(r => r == null ? "-" : r.Name + " " + r.Price));
    }
}
