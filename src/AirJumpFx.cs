/*
 * Shows the air jump effect on every peer through a routed RPC sent to everybody. Without a routed
 * RPC it shows the effect locally. The handler is registered once per ZRoutedRpc instance.
 * Restarting the game or network clears that record, and spawning or the next jump registers it
 * again. Only prefabs without a ZNetView are spawned, so each peer creates its own local copy.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Plays a game effect for an air jump, for the jumper and for everyone watching.
    /// </summary>
    public static class AirJumpFx
    {
        private const string Rpc = "PT_AirJumpFx";
        /// <summary>
        /// The instance the handler was registered with; a new instance after a reconnect needs its
        /// own registration.
        /// </summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<Vector3, Vector3, bool>(Rpc,
                (sender, at, wallAt, wall) => Show(at, wallAt, wall));
            registered = ZRoutedRpc.instance;
        }

        public static void Play(Player p, bool wall, Vector3 wallNormal)
        {
            if (p == null) return;
            Vector3 at = p.transform.position + Vector3.up * 0.15f;
            // The wall effect sits 0.6 m higher and 0.45 m toward the wall, opposite its normal.
            Vector3 wallAt = wall ? at + Vector3.up * 0.6f - wallNormal * 0.45f : at;
            Register();
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, at, wallAt, wall);
            else Show(at, wallAt, wall);
        }

        private static void Show(Vector3 at, Vector3 wallAt, bool wall)
        {
            Fx("fx_perfectdodge", at);
            if (wall) Fx("fx_land", wallAt);
        }

        private static void Fx(string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(name);
            // Prefabs with a ZNetView are skipped, which keeps each effect a local object instead
            // of a networked one that every peer would spawn again.
            if (prefab != null && prefab.GetComponent<ZNetView>() == null)
                Object.Instantiate(prefab, at, Quaternion.identity);
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Hook
        {
            private static void Postfix() { registered = null; }
        }
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class HookNet
        {
            private static void Postfix() { registered = null; }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class HookSpawn
        {
            private static void Postfix() { Register(); }
        }
    }

}
