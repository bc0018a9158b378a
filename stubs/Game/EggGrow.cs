// Stand-in for the host game: EggGrow (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EggGrow : MonoBehaviour
{
    public void GrowUpdate() { }
}
