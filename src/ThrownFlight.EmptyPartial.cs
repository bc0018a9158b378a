using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

public sealed partial class ThrownFlight : MonoBehaviour
{
}
