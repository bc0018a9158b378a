using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{

    public partial class RuneWard : MonoBehaviour
    {

        public partial struct PoolPlan
        {
        }
    }
}
