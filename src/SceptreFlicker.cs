/*
 * Gives a sceptre object a flickering light and, when its particle renderer has no material, the
 * sparks' material from Sceptres.
 */
using UnityEngine;

namespace PassiveTree;

// One scepter's own shine: its light flickers by Perlin noise from a per-object seed, and a
// particle renderer without a material gets the scepter spark material.
public class SceptreFlicker : MonoBehaviour
{
    private Light l;
    private float seed;

    private void Awake()
    {
        l = GetComponent<Light>();
        seed = Random.value * 10f;

        ParticleSystemRenderer lightning = GetComponent<ParticleSystemRenderer>();
        if (lightning != null && lightning.sharedMaterial == null)
        {
            Material spark = Sceptres.SparkMaterial();
            if (spark != null) lightning.sharedMaterial = spark;
        }
    }

    private void Update()
    {
        // Perlin noise keeps the intensity near 0.5 to 1.4, varying fast with time; the seed keeps
        // sceptres out of step.
        if (l != null) l.intensity = 0.5f + Mathf.PerlinNoise(seed, Time.time * 14f) * 0.9f;
    }
}
