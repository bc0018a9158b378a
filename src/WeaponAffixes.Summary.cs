using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ItemDataSpace = ItemDrop.ItemData;

namespace PassiveTree
{
    // The weapon an attack actually used becomes the subject of its own weapon
    // stats. Classifies one attack at its resolution seam: kind from the skill
    // the item used, groups from its mechanics. One definition per bonus and
    // one place that applies it, so a weapon's stats are the union of its own
    // sources with no duplication.
    public static partial class WeaponAffixes
    {
    }
}
