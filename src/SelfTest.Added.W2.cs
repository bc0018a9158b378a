using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The absolute light floor of a single view; the t1509 bleeding line reads it as 7%.
        private const float LumAbsFloor = 0.07f;
    }
}
