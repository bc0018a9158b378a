// Stand-in for the host game: ZSyncAnimation (members as the plug-in uses and patches them).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value) { }
    public void SetFloat(string name, float value) { }
    public static int GetHash(string name) { return name.GetStableHashCode(); }
    public void SetTrigger(string name) { }
    public void SetSpeed(float speed) { }
    public void SetFloat(int hash, float value) { }
    public void SetBool(int hash, bool value) { }
}
