namespace PassiveTree;

using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

// The bell's toll for every peer: one routed message that rings each matching
// bell's look, and the placement preview ring.
public static class BellFx
{
    private const string Rpc = "PT_BellToll";
    /// <summary>
    /// Kept so a new ZRoutedRpc instance (a new session) gets the handler registered again, and the
    /// same one never twice.
    /// </summary>
    private static ZRoutedRpc registered;
    public static int Shown;

    private static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3, float>(Rpc,
            (sender, at, radius) => Show(at, radius));
    }

    public static void Toll(Vector3 at, float radius)
    {
        Register();
        // Sent to everybody, the sender included, so the striking peer rings its own bell through
        // the same path.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(
            ZRoutedRpc.Everybody, Rpc, at, radius);
        else Show(at, radius); // before the routing layer is up
    }

    // Every bell within a metre of the spot.
    private static void Show(Vector3 at, float radius)
    {
        if (Env.Headless) return; // no look on a headless server
        foreach (var t in CreatedTargets.All)
        {
            // Matched by position, within 1 m (squared distance 1), since the message carries no
            // bell id.
            if (t == null || t.Kind != CreatedKind.Bell || (t.transform.position - at).sqrMagnitude > 1f) continue;
            var bell = t.GetComponent<BellLook>();
            if (bell == null) continue;
            bell.Ring(radius);
            Shown++;
        }
    }

    // The placement preview: the ring the bell would cover and its foot.
    private static LineRenderer aim, inner;
    private static GameObject aimRoot;

    private static LineRenderer Make(Material m)
    {
        var go = new GameObject("l");
        go.transform.SetParent(aimRoot.transform, false);
        var l = go.AddComponent<LineRenderer>();
        l.sharedMaterial = m;
        l.useWorldSpace = true;
        l.loop = true;
        l.alignment = LineAlignment.View;
        l.shadowCastingMode = ShadowCastingMode.Off;
        l.receiveShadows = false;
        return l;
    }

    // Blue where the bell may be set, red where it may not.
    public static void Aim(Vector3 at, float radius, bool ok)
    {
        if (Env.Headless) return;
        var material = Lines.Material;
        if (material == null) return;
        if (aimRoot == null)
        {
            aimRoot = new GameObject("PT_BellAim");
            // Kept across scene loads and reused; AimOff only hides it.
            Object.DontDestroyOnLoad(aimRoot);
            aim = Make(material);
            inner = Make(material);
        }
        aimRoot.SetActive(true);
        var surf = GroundSurface.At(at);
        var colour = ok ? new Color(0.55f, 0.86f, 1f, 0.75f) : new Color(1f, 0.25f, 0.2f, 0.75f);
        BellLook.Circle(aim, at, radius, surf);
        BellLook.Circle(inner, at, BellLook.FootRadius, surf, 24);
        aim.startColor = aim.endColor = colour;
        aim.startWidth = aim.endWidth = 0.09f;
        inner.startColor = inner.endColor = colour;
        inner.startWidth = inner.endWidth = 0.13f;
    }

    public static void AimOff()
    {
        if (aimRoot != null) aimRoot.SetActive(false);
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Hook
    {
        private static void Postfix() => Register();
    }
}
