/*
 * Builds a networked blight hare from the game's Hare prefab and drives it as a chaser that bursts
 * on reaching a player. Prefab clones the hare under an inactive holder, adds Brain and swaps its
 * materials for blight-textured copies. A ZNetScene.Awake postfix rebuilds the template for each
 * new scene and destroys the old one along with its copies. On the owning client, Brain chases the
 * nearest live player inside the hare's corrupt zone. Once close, it damages the players around
 * it, sends a routed RPC for the burst effects and removes the hare.
 */
using System;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;

namespace PassiveTree
{
    public static class BlightHare
    {
        public const string Name = "PT_BlightHare";
        /// <summary>
        /// Sight bounds the chase, Burst is the flat reach that triggers the explosion, and Radius
        /// is the damage reach.
        /// </summary>
        private const float Sight = 28f, Burst = 1.8f, Radius = 4f;
        private const float BaseDamage = 22f;

        private static readonly string[] BurstFx =
        {
            "vfx_corpse_destruction_small", "vfx_blob_attack",
            "vfx_BloodHit", "sfx_blob_attack", "sfx_tick_attack_land",
        };
        private static GameObject prefab;
        private static Transform shelf;
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on; a new instance gets its own
        /// registration.
        /// </summary>
        private static ZRoutedRpc registered;

        public static GameObject Prefab()
        {
            if (ZNetScene.instance == null) return null;
            if (prefab != null) { Content.Prefab(prefab); return prefab; }
            var hare = ZNetScene.instance.GetPrefab("Hare");
            if (hare == null || hare.GetComponent<Character>() == null) return null;
            // The holder is inactive and survives scene loads, so the clone stays inactive and its
            // Brain's Awake does not run on the template.
            if (shelf == null) { var holder = new GameObject("PT_BlightHare_Template") { }; holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); shelf = holder.transform; }
            var go = UnityEngine.Object.Instantiate(hare, shelf);
            go.name = Name;
            if (go.GetComponent<Brain>() == null) go.AddComponent<Brain>();
            Skin(go);
            Content.Prefab(go);
            return prefab = go;
        }

        private static void Skin(GameObject go)
        {
            if (Env.Headless) return;
            var body = BlightLook.Load("PassiveTree.blight-kin.hare-albedo.jpg", false);
            var glow = BlightLook.Load("PassiveTree.blight-kin.hare-emission-red.jpg", true);
            // Without the body texture the hare keeps its stock look; the glow texture is
            // optional.
            if (body == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    var m = shared[i];
                    var tex = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    // Only materials whose main texture name contains hare, in any letter case,
                    // are replaced.
                    if (tex == null || tex.name.IndexOf("hare", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // A clone, never the imported material
                    var kin = new Material(m) { name = Name + "_" + m.name, mainTexture = body };
                    kin.SetTexture("_MainTex", body);
                    if (glow != null && kin.HasProperty("_EmissionMap"))
                    {
                        kin.SetTexture("_EmissionMap", glow);
                        kin.SetColor("_EmissionColor", Color.white * 2.2f);
                        kin.EnableKeyword("_EMISSION");
                        kin.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    }
                    shared[i] = kin;
                }
                r.sharedMaterials = shared;
            }
        }
        private static void Rpc()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<Vector3>("PT_BlightHareBurst", (_, at) => Show(at));
            // Runs once per registration and plays each burst effect far below the world.
            Prewarm();
        }
        internal static void ShowForTest(Vector3 at) => Show(at);
        internal static string[] BurstNames => BurstFx;
        private static void Show(Vector3 at) { if (Env.Headless) return; foreach (var n in BurstFx) Fx.Local(WaveFx.Resolve(n), at + Vector3.up * 0.4f, Quaternion.identity); }
        private static void Prewarm() { if (Env.Headless) return; foreach (var n in BurstFx) { var bank = WaveFx.Resolve(n); if (bank != null) Fx.Local(bank, new Vector3(0, -10000, 0), Quaternion.identity); } }
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class Register
        {
            private static void Postfix()
            {
                try
                {
                    // The old template goes only once the new one has taken its place in Content.
                    var old = prefab;
                    // Clearing the cache makes Prefab clone this scene's Hare instead of returning
                    // the old template.
                    prefab = null; Prefab();
                    if (old != null)
                    {
                        foreach (var r in old.GetComponentsInChildren<Renderer>(true))
                            foreach (var m in r.sharedMaterials) if (m != null && m.name.StartsWith(Name + "_")) UnityEngine.Object.Destroy(m);
                        UnityEngine.Object.Destroy(old);
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[BlightHare] {e.Message}"); }
            }
        }

        public sealed class Brain : MonoBehaviour
        {
            private Character me; private BaseAI ai; private ZNetView nview;
            private float nextLook; private Player prey; private bool burst;

            /// <summary>
            /// Awake runs on every client the hare spawns on, so each of those clients registers
            /// the handler that Explode's RPC needs.
            /// </summary>
            private void Awake() { me = GetComponent<Character>(); ai = GetComponent<BaseAI>(); nview = GetComponent<ZNetView>(); Rpc(); }

            private Player Nearest()
            {
                // A hare outside a corrupt zone hunts no one. A player counts only where that
                // zone's depth at their position is above zero and within 28 units, and the
                // nearest one wins.
                var at = CorruptZones.At(transform.position); if (at == null) return null;
                Player best = null; float bestD = Sight * Sight;
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead() || p.InGhostMode() || at.Shape.Depth(p.transform.position) <= 0f) continue;
                    float d = (p.transform.position - transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
                return best;
            }

            private void FixedUpdate()
            {
                // Runs on every client before the owner check: once the hare is no longer
                // blighted, an AI switched off by the chase is restored and the prey is dropped.
                if (!burst && ai != null && !ai.enabled && me != null && !BlightMist.IsBlighted(me)) { ai.enabled = true; prey = null; }
                if (burst || me == null || nview == null || !nview.IsValid() || !nview.IsOwner() || me.IsDead() || !BlightMist.IsBlighted(me)) return;
                // Targets are searched at most every 0.5 s; steering runs each fixed step.
                if (UnityEngine.Time.time >= nextLook) { nextLook = UnityEngine.Time.time + 0.5f; prey = Nearest(); }
                if (ai != null) ai.enabled = prey == null;     // the core AI frees the creature when nothing is near
                if (prey == null) return;
                var to = prey.transform.position - transform.position;
                to.y = 0f;
                // Reach is measured flat with y zeroed, while the damage radius below uses full 3D
                // distance.
                if (to.magnitude <= Burst) { Explode(); return; }
                me.SetMoveDir(to.normalized); me.SetRun(true);
                // Turns a quarter of the way toward the target per step; a grounded hare jumps
                // with a 4% chance per step.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), 0.25f);
                if (me.IsOnGround() && UnityEngine.Random.value < 0.04f) me.Jump(false);
            }

            private void Explode()
            {
                // burst is set first so FixedUpdate stops driving the hare; Rpc makes sure the
                // handler exists.
                burst = true; Rpc();
                // Target 0 addresses every peer; peers that registered the handler play the burst
                // effects locally.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "PT_BlightHareBurst", transform.position);
                float damage = BaseDamage * BlightMist.Factor(me, false);
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null || p.IsDead() || (p.transform.position - transform.position).sqrMagnitude > Radius * Radius) continue;
                    var hit = new HitData();
                    // With a factor of 1, the 22 damage splits into 13.2 blunt and 8.8 poison.
                    hit.m_damage.m_blunt = damage * 0.6f;
                    hit.m_damage.m_poison = damage * 0.4f;
                    hit.m_point = p.transform.position + Vector3.up; hit.m_dir = (p.transform.position - transform.position).normalized;
                    // The hare is recorded as the attacker, which BlightBlood's damage patch
                    // checks for blight.
                    hit.m_pushForce = 30f; hit.SetAttacker(me);
                    p.Damage(hit);
                }
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
