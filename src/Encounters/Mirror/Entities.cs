using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

/// Helpers for the templates built at scene load.
internal static class Entities
{
    /// <summary>
    /// Takes a template's standing noise off: looping sources that start by themselves no longer
    /// do, and its AI's idle sounds are cleared. One-shot effects (hits, deaths) stay.
    /// </summary>
    internal static void QuietenStatic(GameObject go)
    {
        if (go == null) return;
        foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
            if (a != null && a.loop && a.playOnAwake) { a.playOnAwake = false; a.Stop(); }
        foreach (MonsterAI ai in go.GetComponentsInChildren<MonsterAI>(true))
            if (ai != null) ai.m_idleSound = new EffectList();
    }
}
