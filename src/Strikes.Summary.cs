using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Удар серией - базовая атака выходит в виде очереди дополнительных
/// ударов, а не одним ударом.
/// </summary>
public static partial class Strikes
{

    sealed partial class Queue
    {
    }

}
