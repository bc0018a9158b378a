/*
 * Breathes the glow's alpha up and down by writing a per-renderer property block, so the shared
 * material itself is left unchanged.
 */
using UnityEngine;

namespace PassiveTree;

/// <summary>A slow breath of pale light on the vein's glow.</summary>
public class RuneVeinPulse : MonoBehaviour
{
    MeshRenderer glow;
    MaterialPropertyBlock block;
    float phase;

    void Awake()
    {
        glow = GetComponent<MeshRenderer>();
        block = new MaterialPropertyBlock();
        // A random starting phase over a full cycle keeps nearby veins from pulsing in unison.
        phase = Random.value * 6.283f;
    }

    void Update()
    {
        if (glow == null) return;
        // Alpha swings between 0.34 and 0.90 at 1.8 radians per second, about one breath every 3.5
        // seconds.
        float a = 0.62f + 0.28f * Mathf.Sin(Time.time * 1.8f + phase);
        glow.GetPropertyBlock(block);
        block.SetColor("_Color", new Color(0.55f, 0.92f, 1f, a));
        glow.SetPropertyBlock(block);
    }
}
