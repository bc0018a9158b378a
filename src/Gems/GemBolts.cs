/*
 * Broadcasts a lightning bolt between two points through a routed RPC, so every peer draws it.
 * When no RPC instance exists, it draws locally instead, and headless hosts never draw. The
 * handler is registered lazily, both on each Show and after the player spawns, and again whenever
 * the RPC instance changes.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

// Draws a gem's lightning bolt on every machine in the session.
public static class GemBolts
{
    private const string Rpc = "PT_GemBolt";
    /// <summary>
    /// The RPC instance the handler was last registered on; a newer instance fails the comparison
    /// in Ensure and gets its own registration.
    /// </summary>
    private static ZRoutedRpc? registered;

    // Sent to everybody, including the one holding the gem.
    public static void Show(Vector3 a, Vector3 b)
    {
        Ensure();
        ZRoutedRpc? z = ZRoutedRpc.instance;
        if (z != null)
            z.InvokeRoutedRPC(0, Rpc, a, b);
        else if (!Env.Headless)
            // No session yet: draw the bolt locally.
            Smite.DrawBolt(a, b, Core, Edge, 0.2f, 0.09f);
        // The cue plays only on the calling machine, at end point b, whether or not a session
        // exists.
        WaveFx.Play(WaveFx.Cue.LinkBreak, b, Vector3.up, 0.5f);
    }

    // Registers the routed RPC once per RPC instance.
    private static void Ensure()
    {
        ZRoutedRpc? z = ZRoutedRpc.instance;
        if (z == null || registered == z) return;
        registered = z;
        z.Register<Vector3, Vector3>(Rpc, (_, a, b) =>
        {
            // Counts every bolt that arrives, including on headless hosts that skip drawing.
            Received++;
            if (!Env.Headless)
                Smite.DrawBolt(a, b, Core, Edge, 0.2f, 0.09f);
        });
    }

    public static int Received;

    private static readonly Color Core = new(0.78f, 0.9f, 1f, 1f);
    private static readonly Color Edge = new(0.5f, 0.72f, 1f, 0.85f);

    // A session may only exist once the player has spawned.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn
    {
        private static void Postfix() => GemBolts.Ensure();
    }
}
