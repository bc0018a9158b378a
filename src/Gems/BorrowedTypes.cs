/*
 * Lists the support ids that borrow a weapon's damage as one type, with the type and the subject
 * each claims; the index of a row in this list is the row SupportMods uses for weapon shares. Also
 * holds a stamina price record and the per-frame check that adds Raven to projectile tags.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree.Gems
{
    // Every damage type a weapon's borrowed share rows can name, with the subject each claims.
    public static class BorrowedTypes
    {
        /// <summary>
        /// Exact, case-sensitive match on the id; −1 when none matches.
        /// </summary>
        public static int Row(string id)
        {
            for (int i = 0; i < All.Length; i++) if (All[i].Item1 == id) return i;
            return -1;
        }
        /// <summary>
        /// The order fixes the row indices, and SupportMods sizes its share array by this length.
        /// </summary>
        public static readonly (string Id, HitData.DamageType Type, Subject Claim)[] All = new[]
        {
            ("support-weapon-fire", HitData.DamageType.Fire, Subject.Fire),
            ("support-weapon-cold", HitData.DamageType.Frost, Subject.Frost),
            ("support-weapon-lightning", HitData.DamageType.Lightning, Subject.Lightning),
            ("support-weapon-poison", HitData.DamageType.Poison, Subject.Poison),
            ("support-weapon-spirit", HitData.DamageType.Spirit, Subject.Spirit),
        };
    }

    public sealed class StaminaPrice
    {
        public string Own;
        public string Share;
        public string Per;
        public bool Unscaled;
        public bool None;
    }

    // Projectile tags count as Raven too while the character owns the flock shots stat.
    public static class GemTagRows
    {
        static int frame = -1;
        static bool heralds;
        public static Tag Of(Tag own)
        {
            // Tags without Projectile, or that already have Raven, come back unchanged.
            if ((own & Tag.Projectile) == 0 || (own & Tag.Raven) != 0) return own;
            if (!Heralds()) return own;
            return own | Tag.Raven;
        }
        // Read once a frame.
        static bool Heralds()
        {
            // A test value, or the offline tool, skips the stat read; offline with no test value
            // gives false.
            if (Test.HasValue || Env.OfflineTool) return Test.GetValueOrDefault();
            int now = UnityEngine.Time.frameCount;
            // The stat is read at most once per frame number and reused until the frame changes.
            if (now != frame)
            {
                frame = now;
                heralds = Progress.Current?.Stats?.Has(Stat.FlockShots) ?? false;
            }
            return heralds;
        }
        // Set to force the answer, for tests.
        public static bool? Test;
    }
}
