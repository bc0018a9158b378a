/*
 * Finds the element effects a creature can carry and turns stats or templates into per-element
 * weights. Given reads a creature's summed rules, and Pick draws one element mod from them using a
 * value hashed from the creature's network id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    internal static class ElementHost
    {
        private static List<Live> live;
        internal static List<Live> Elements
        {
            get
            {
                if (live != null) return live;
                // Keeps entries whose mod is nonzero and lies wholly inside ElementMask, and whose
                // family parses as a Subject once its first letter is upper-cased, as "fire"
                // becomes "Fire".
                var found = new List<Live>();
                // only the base element mixes that name a Subject
                foreach (var e in ElementalEssences.All)
                    if (e.Mod != RarityMods.Mod.None && (e.Mod & RarityMods.ElementMask) == e.Mod
                        && Enum.TryParse(char.ToUpperInvariant(e.Family[0]) + e.Family.Substring(1), out Subject s))
                        found.Add(new Live { Element = e, Chip = s });
                return live = found;
            }
        }

        internal static Live Of(string family)
        {
            // Returns the first match in Elements order, or null when nothing matches.
            foreach (var l in Elements) if (l.Element.Family == family) return l;
            return null;
        }

        internal static Live Of(Subject chip)
        {
            foreach (var l in Elements) if (l.Chip == chip) return l;
            return null;
        }

        internal static ContentRules.Sums FromStats(StatSet s)
        {
            var sums = new ContentRules.Sums();
            // A null stat set gives empty sums, and only positive chances become rows.
            if (s == null) return sums;
            foreach (var l in Elements)
            {
                float p = s.Get(Stat.ElementModChance, Subjects.Of(l.Chip).Require(l.Chip, Subject.None));
                if (p > 0f) sums.Add(new ContentRules.Row { Module = "element-mod", Element = l.Element.Family, Value = p });
            }
            return sums;
        }

        // A template whose element-mod chance targets no known element is dead.
        internal static bool Dead(IEnumerable<LootCatalog.ModTemplate> mods)
        {
            // A null list counts as live, but a single chance template whose Overs is null, or
            // names no live element, makes the whole list dead.
            if (mods == null) return false;
            foreach (var t in mods)
            {
                if (t.Stat != Stat.ElementModChance) continue;
                bool live = false;
                foreach (var o in t.Overs ?? new Subject[0]) if (Of(o) != null) live = true;
                if (!live) return true;
            }
            return false;
        }

        internal static RarityMods.Mod Given(Character c)
        {
            var sums = ContentRules.Of(c);
            if (sums.Empty) return RarityMods.Mod.None;
            var nv = c.m_nview;
            // Keying the draw to the ZDO id makes repeated calls for one creature return the same
            // mod.
            return nv == null || !nv.IsValid() ? RarityMods.Mod.None : Pick(sums, nv.GetZDO().m_uid);
        }

        internal static RarityMods.Mod Pick(ContentRules.Sums s, ZDOID id)
        {
            // Adds weights in Elements order: with fire 0.2, frost 0.3 and u 0.35, fire's running
            // total of 0.2 misses and frost's 0.5 hits.
            double u = -1, acc = 0;
            foreach (var l in Elements)
            {
                float w = s.Get(ContentRules.ElementKey(l.Element.Family), 0f);
                if (w <= 0f) continue;
                if (u < 0) u = Luck(id); // only once there is a weight to decide
                acc += w;
                if (u < acc) return l.Element.Mod;
            }
            return RarityMods.Mod.None; // weights summing under 1 can miss
        }

        private static double Luck(ZDOID id)
        {
            // Mixes UserID and ID through multiplies and xor-shifts, then keeps the top 53 bits of
            // r as a fraction below 1.
            long h = id.UserID * -7046029254386353131L ^ (long)id.ID << 1 ^ 5903418262279218679L, g = (h ^ (long)((ulong)h >> 33)) * -49064778989728563L;
            long r = (g ^ (long)((ulong)g >> 33)) * -4265267296055464877L;
            r = r ^ (long)((ulong)r >> 33);
            return ((ulong)r >> 11) * (1.0 / 9007199254740992.0);
        }

        internal sealed class Live { public ElementalEssences.Element Element; public Subject Chip; }
    }
}
