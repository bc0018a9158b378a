using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;
using static Skills;

namespace PassiveTree;

/// Before/after numbers for the passive tree's choice preview.
public static partial class Preview
{
}
