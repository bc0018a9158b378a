using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The tether and ageing of a bought companion. Born stamps the ZDO; after Life seconds it is gone.</summary>
    public sealed partial class MinionLife : MonoBehaviour
    {

    }
}
