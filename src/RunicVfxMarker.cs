/*
 * Plain per-creature state: a rank, the next hit-effect time, and a death-played flag.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

internal sealed class RunicVfxMarker : MonoBehaviour
{
    public RunicKin.Rank Kind;
    public float NextHitEffect;
    public bool DeathPlayed;
}
