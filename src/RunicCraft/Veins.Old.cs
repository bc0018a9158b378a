/*
 * Two components run on vein objects. VeinMark polls its network object's synced state about once
 * a second. It follows that state and settles the object until the settled flag is set. After
 * that, the owner may re-ground it, with at most two successful re-grounds. VeinGlow pulses the
 * emission colour of its child renderers, with timing offset by world position.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    // Tiny networked marker: follows its synced state and settles onto the ground.
    public sealed class VeinMark : MonoBehaviour
    {
        ZNetView nv;
        float next, born;
        int grounded;

        void Awake()
        {
            nv = GetComponent<ZNetView>();
            born = Time.time;
            // A random start delay of up to one second staggers the per-second checks across many
            // marks.
            next = Time.time + UnityEngine.Random.value;
        }

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            if (nv == null || !nv.IsValid()) return;
            var zdo = nv.GetZDO();
            // Without the seeded flag, the component disables itself, and nothing here turns it
            // back on.
            if (zdo == null || !zdo.GetBool(Veins.SeededKey, false)) { enabled = false; return; }
            Veins.Follow(nv);
            // Settle receives the mark's age in seconds since Awake.
            if (!zdo.GetBool(Veins.SettledKey, false)) Veins.Settle(nv, Time.time - born);
            // once settled, the owner re-grounds the vein a couple of times
            else if (grounded < 2 && nv.IsOwner() && Veins.Reground(nv)) grounded++;
        }
    }

    // rolling emission pulse for veins
    public sealed class VeinGlow : MonoBehaviour
    {
        public float Max = 1f, Period = 4.5f;
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        static readonly int Emissive = Shader.PropertyToID("_EmissiveColor");
        Renderer[] rs;
        MaterialPropertyBlock mpb;
        float phase;

        void Start()
        {
            rs = GetComponentsInChildren<Renderer>();
            mpb = new MaterialPropertyBlock();
            // A phase based on position keeps neighbouring veins out of step.
            phase = transform.position.x * 0.37f + transform.position.z * 0.21f;
        }

        void Update()
        {
            if (rs == null) return;
            float x = 0.5f - 0.5f * Mathf.Cos((Time.time + phase) * 2f * Mathf.PI / Period);
            // Smoothstep of a raised cosine: at a quarter Period, x is 0.5 and wave is 0.5; at
            // half Period, both reach 1.
            float wave = x * x * (3f - 2f * x);
            var c = Color.white * (Max * wave);
            foreach (var r in rs)
            {
                if (r == null || r.name.StartsWith("crystal")) continue;
                // Reading the current block first keeps any other properties already set on the
                // renderer.
                r.GetPropertyBlock(mpb);
                mpb.SetColor(Emission, c);
                mpb.SetColor(Emissive, c);
                r.SetPropertyBlock(mpb);
            }
        }
    }

}
