using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Short UI words for the stats a node grants. Unknown stats fall back to their own name.</summary>
    public static partial class StatText
    {

        /// <summary>The tail of a node line: the scope, condition or source it applies to.</summary>
        public static string DescribeTail(Mod m)
        {
            // This must mirror DescribeHead step by step. If a case is moved in one method and not
            // the other, a head would be joined to the tail of a different wording.
            m = Legacy(Spoken(m));
            if (PairSplit(m, null, out _, out Mod rest)) return AffixSuffix(rest);
            if (CrossbowRecipeSplit(m, null, out _, out rest)) return AffixSuffix(rest);
            if (MechanicSplit(m, null, out _, out rest)) return AffixSuffix(rest);
            string tree = TreePhraseTail(m);
            if (tree != null) return tree;
            if (PhantomWord(m) != null) return AffixSuffix(m, Subject.PhantomStrike, AilmentOver(m));
            string conversion = ConversionTail(m);
            if (conversion != null) return conversion;
            if (ItemAffixes.IsLocal(m)) return AffixSuffix(m, Subject.Item, Subject.Attack);
            Subject saved = SavedResource(m);
            if (saved != Subject.None) return SavedTail(m, saved);
            // A gain row has no tail here, because GainLine already names every damage-type and
            // thorns over in the head.
            if (GainLine(m) != null) return "";
            if (ModuleSplit(m, null, out _, out rest)) return AffixSuffix(rest);
            Subject ailment = AilmentOver(m);
            if (ailment != Subject.None) return AffixSuffix(NoMates(m, ailment), ailment);
            Subject area = AreaOver(m);
            Subject type = TypeOver(m);
            if (type != Subject.None || area != Subject.None) return AffixSuffix(NoMates(m, type), type, area);
            // This is the catch-all for rows that none of the special wordings claimed.
            return AffixSuffix(m) + Dangling(m);
        }
    }
}
