using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Rifts
    {
    }
}
