using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// A networked spot of ground carrying up to five effect layers. Every value read from its ZDO is clamped before it is used, and a layer
// type this build does not know is skipped.
public sealed class GroundPatch : MonoBehaviour {
    public ZNetView View;

    public long Owner;

    public long Seq;

    public long Impact;

    public ZDOID Creator;

    public double Born;
    public float Life;
    public float Radius;
    public GroundSource Source;
    public bool Counts;
    // A drawn-only patch made locally (Mods4.Fire Paint), with no ZDO behind it.
    public bool Painted;

    public int Action;

    public int LayerCount;

    // One bit per GroundType that is present, kept in step with Layers by Refresh.
    public int TypeMask;

    internal bool Gone;
    internal long Cell;
    internal GroundPatchRenderer Look;

    private Player ownerRef;

    private void Awake() {
        View = GetComponent<ZNetView>();
        GroundEffects.Register(this);
    }

    private void OnDestroy() {
        GroundEffects.Unregister(this);

        // The renderer is handed back on destroy so it is not left bound to a dead patch.
        if (Look != null) { Look.Release(); Look = null; }
    }

    // Polls once a frame until the ZDO names a layer, then takes a renderer. Never on a headless server.
    private void Update() {
        if (Look != null || Env.Headless || Gone || !Refresh()) return;
        Look = GroundPatchRenderer.Take(this);
    }

    public bool Valid => !Gone && View != null && View.IsValid();

    public double End => Born + Life;

    /// <summary>
    /// Allows a 0.05 s early start so a patch born a moment ahead of this clock still counts as
    /// live.
    /// </summary>
    public bool Live(double now) => Valid && LayerCount > 0 && now >= Born - 0.05 && now < End;

    // Re-parses the ZDO only when it has actually changed since the last parse.
    public bool Refresh() {
        if (!Valid) return false;
        ZDO z = View.GetZDO();

        // An unchanged revision keeps the last parsed fields and just reports whether any layer
        // survived.
        if (z.DataRevision == parsed) return LayerCount > 0;
        parsed = z.DataRevision;

        Owner   = z.GetLong(GroundEffects.KOwner, 0);
        Seq     = z.GetLong(GroundEffects.KSeq, 0);
        Impact  = z.GetLong(GroundEffects.KImpact, 0);
        Creator = z.GetZDOID("pt.gp.creator");

        // Born is recorded in milliseconds and read back as seconds.
        Born     = z.GetLong(GroundEffects.KBorn, 0) / 1000d;
        Life     = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KLife, 0f)), 0f, 60f);
        Radius   = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KRadius, 0f)), 0f, 12f);
        Source   = (GroundSource)Mathf.Clamp(z.GetInt(GroundEffects.KSource, 0), 0, 3);
        Counts   = z.GetBool(GroundEffects.KCounts, false);
        Action   = z.GetInt(GroundEffects.KAction, 0);

        // The count is capped at 5 to match the Layers array and the five key slots.
        int n = Mathf.Clamp(z.GetInt(GroundEffects.KCount, 0), 0, 5);
        // Counters reset before the loop so a re-parse replaces the old layers rather than
        // appending to them.
        LayerCount = 0;
        TypeMask = 0;
        for (int i = 0; i < n; i++) {
            int t = z.GetInt(GroundEffects.KType[i], -1);
            // A skipped type leaves no gap: LayerCount only advances for kept layers, so three
            // stored slots with one unknown type yield two layers.
            if (t < 0 || t > 4) continue;
            GroundLayer layer = new GroundLayer {
                Type        = (GroundType)t,
                Dps         = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KDps[i], 0f)), 0f, 1e6f),
                Build       = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KBuild[i], 0f)), 0f, 1e6f),
                BuildBonus  = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KBonus[i], 0f)), -1f, 50f),
                Effect      = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KEffect[i], 1f)), 0f, 50f),
                Pen         = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KPen[i], 0f)), 0f, 5f),
                Control     = z.GetBool(GroundEffects.KControl[i], false),
                AilmentOwner = z.GetLong(GroundEffects.KAilOwner[i], 0),
                Infused     = Mathf.Clamp01(Finite(z.GetFloat(GroundEffects.KInfused[i], 0f))),
                Ref         = Mathf.Clamp(Finite(z.GetFloat(GroundEffects.KRef[i], 0f)), 0f, 1e6f),
            };
            Layers[LayerCount++] = layer;
            TypeMask |= GroundEffects.Bit(layer.Type);
        }

        return LayerCount > 0;
    }

    /// <summary>
    /// NaN or infinity becomes 0 before clamping, because Mathf.Clamp does not turn NaN into a
    /// bound.
    /// </summary>
    private static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;

    public Player OwnerPlayer() {
        // The cached player is reused only while its ID still matches Owner, so an owner change
        // forces a new search.
        if (ownerRef != null && ownerRef.GetPlayerID() == Owner) return ownerRef;
        ownerRef = null;

        foreach (Player p in Player.GetAllPlayers()) {
            if (p == null || p.GetPlayerID() != Owner) continue;
            ownerRef = p;
            break;
        }

        return ownerRef;
    }

    // The strongest layer of a type. When asking for damage, control layers and layers with nothing to apply are skipped.
    public int Strongest(GroundType t, bool damage) {
        int best = -1;
        // Starts below zero so a layer scoring 0 can still win when damage is false.
        float bestScore = -1f;
        for (int i = 0; i < LayerCount; i++) {
            GroundLayer g = Layers[i];
            if (g.Type != t) continue;
            if (damage && g.Control) continue;
            if (damage && g.Dps <= 0f && g.Build <= 0f) continue;
            // Build is weighted by 0.001 so it only breaks ties on Dps; Dps 10 with Build 500
            // scores 10.5 and beats Dps 10 with Build 0.
            float score = g.Dps + g.Build * 0.001f;
            // Equal scores keep the earlier layer, so the first of two identical layers wins.
            if (score <= bestScore) continue;
            bestScore = score;
            best = i;
        }
        return best;
    }

    public bool Absorbable {
        get {
            for (int i = 0; i < LayerCount; i++) {
                if (Layers[i].Control) continue;
                if (Layers[i].Ref > 0f) return true;
            }
            return false;
        }
    }

    public GroundType Dominant {
        get {
            // With no layers this falls back to Fire; with layers, an all-zero Dps set picks the
            // first layer, since 0 beats the -1 start.
            GroundType t = LayerCount > 0 ? Layers[0].Type : GroundType.Fire;
            float best = -1f;
            for (int i = 0; i < LayerCount; i++) {
                if (Layers[i].Dps <= best) continue;
                best = Layers[i].Dps;
                t = Layers[i].Type;
            }
            return t;
        }
    }

    /// <summary>
    /// Starts at uint.MaxValue so the first Refresh always parses, since a fresh ZDO revision will
    /// not match it.
    /// </summary>
    private uint parsed = uint.MaxValue;

    public readonly GroundLayer[] Layers = new GroundLayer[5];
}
