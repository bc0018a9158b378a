using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Values keyed by Stat: native adds, flat and increased alternates, a multiplicative more, and
    /// rule rows that hold only under their gates, subjects or sources. Add(s,f) keeps meaning flat.
    /// </summary>
    public partial class StatSet
    {

        // A conditional stat: a stat held at some level, held by some condition while doing something.
        partial struct Rule
        {
        }
    }
}
