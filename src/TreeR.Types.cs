/*
 * Defines plain data records for a passive tree. Mech copies its arguments, then fills its short
 * name, category, tags, far branch and icon from lookup tables keyed by its key, using defaults
 * when the key is absent. Key stores its stat mods unchanged, and RingPlan groups stat lists and
 * names for each ring.
 */
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree
{
    public static partial class TreeR
    {
        private class Mech
        {
            public string Key, Title, Short, Cat, Icon;
            public string[] Tags;
            public Branch B, Far;
            public (Stat, float)[] Smalls;
            public (string, (Stat, float)[])[] Opts;
            public Mech(string key, string title, Branch b, (Stat, float)[] smalls, params (string, (Stat, float)[])[] opts)
            {
                Key = key;
                Title = title;
                B = b;
                Smalls = smalls;
                Opts = opts;
                // Falls back to the full title when no short name is registered for the key.
                Short = Shorts.TryGetValue(key, out string sh) ? sh : title;
                if (Cats.TryGetValue(key, out var cl))
                {
                    Cat = cl.Item1;
                    Tags = cl.Item2;
                }
                else
                {
                    // Keys missing from Cats get the "General" category and an empty, non-null tag
                    // array.
                    Cat = "General";
                    Tags = new string[0];
                }

                // Far defaults to the main branch b when no separate far branch is listed.
                Far = Fars.TryGetValue(key, out var far) ? far : b;
                // Icon stays null when unlisted, so readers must handle a missing icon.
                Icon = Icons.TryGetValue(key, out string ic) ? ic : null;
            }
        }

        private class Key
        {
            public string Title, Extra, Icon, Cat;
            public string[] Tags;
            public Branch B;
            public (Stat, float)[] Mods;
            public Key(string title, Branch b, string icon, string cat, string[] tags, string extra,
                params (Stat, float)[] mods)
            {
                Title = title;
                B = b;
                Icon = icon;
                Cat = cat;
                Tags = tags;
                Extra = extra;
                Mods = mods;
            }
        }

        private class RingPlan
        {
            public Stat Weapon, WeaponSpeed;
            public (Stat, float)[] Outer, OuterIn, Use, Craft, CraftIn, Prof, X0, X1;
            public string WeaponName, UseName, CraftName, ProfName, OuterName, CraftInName;
        }
    }
}
