// Stand-in for the host game: FootStep (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    public void OnFoot(Transform foot) { }
}
