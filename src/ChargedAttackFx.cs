using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    // A charged attack is a distinct kind of swing, so it gets distinct hands for it: a
    // glow over the weapon hand, or both on a two-handed weapon, that lights as the charge
    // comes up and goes out when the swing lands.
    public static class ChargedAttackFx
    {
        const string Rpc = "PT_ChargeFx";
        const int Gained = 0;
        const int Landed = 1;

        const int Right = 1;
        const int Left = 2;

        static readonly int HandsKey = "pt_charge_hands".GetStableHashCode();

        static ZRoutedRpc registered;

        /// <summary>Every client's own reading: one RPC, sent from wherever the charge stands.</summary>
        static void Register()
        {
            // Registering twice on the same instance is skipped; a new ZRoutedRpc instance after a
            // restart or reconnect gets registered again.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<Vector3, int>(Rpc,
                (long sender, Vector3 at, int kind) => Show(at, kind));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>The charge came up: the hands publish what they should show, and the RPC
        /// goes out only in the moment it does.</summary>
        public static void Charged(Player p)
        {
            if (p != null) p.GetComponent<Hands>()?.Publish();
        }

        /// <summary>The swing landed.</summary>
        public static void Hit(Vector3 at) { Send(at, Landed); }

        static void Send(Vector3 at, int kind)
        {
            Register();
            // Without routing, for example with no network up yet, the effect still plays here.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, at, kind);
            else
                Show(at, kind);
        }

        /// <summary>The moment a charge comes up: the shield charge effect, or the runestone
        /// sound where that is missing. On impact: the backstab burst and a camera shake.</summary>
        static void Show(Vector3 at, int kind)
        {
            if (kind == Gained)
            {
                // The runestone sound plays only when the shield charge effect could not be made.
                if (Fx("fx_ShieldCharge_1", at)) return;
                Fx("sfx_runestone_activate", at);
                return;
            }

            Fx("fx_backstab", at);
            Fx("fx_hit_camshake", at);
        }

        static bool Fx(string name, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(name);
            // Networked prefabs are refused, because a local Instantiate of one would make an
            // object the network does not know about; false lets Show try the fallback sound.
            if (prefab == null || prefab.GetComponent<ZNetView>() != null) return false;
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            return true;
        }

        /// <summary>What the hands carry: the item itself, not the swing type, which is why a
        /// torch counts. Unarmed is its own answer when nothing is drawn at all.</summary>
        static int HandsOf(Player p)
        {
            // A hidden item still counts, so a weapon put away keeps its hand.
            ItemDrop.ItemData right = p.m_rightItem ?? p.m_hiddenRightItem;
            ItemDrop.ItemData left = p.m_leftItem ?? p.m_hiddenLeftItem;

            int hands = 0;
            if (right != null && (right.IsWeapon() || right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch))
                hands |= right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    ? Right | Left : Right;
            if (left != null && left.IsWeapon())
                hands |= left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    ? Right | Left : Left;

            // With nothing usable in either hand, a fully empty pair glows on both (Right | Left =
            // 3), and anything else falls back to the right hand.
            if (hands == 0) hands = right == null && left == null ? Right | Left : Right;
            return hands;
        }

        // The game's own answer to a charged weapon: the perfect dodge's sparks around a
        // hand. They are copied from there once, and the copy each hand gets is built like
        // that - so this is that burst, made to stay. Built once and kept, because the
        // copies outlive whatever built it.
        static GameObject glow;
        static bool glowBuilt;
        static Transform shelf;

        static GameObject Glow(Player p)
        {
            // Tried once only. When the sparks are missing or building fails, glow stays null for
            // good and no hand ever glows.
            if (glowBuilt) return glow;
            glowBuilt = true;
            try
            {
                EffectList.EffectData[] list = p.m_perfectDodgeEffects?.m_effectPrefabs;
                GameObject burst = list != null && list.Length > 0 ? list[0].m_prefab : null;
                Transform spark = burst != null ? burst.transform.Find("Particle System") : null;
                if (spark == null)
                {
                    Plugin.Log?.LogWarning("[ChargeFx] perfect dodge sparks not found - no hand glow");
                    return null;
                }

                if (shelf == null)
                {
                    var root = new GameObject("PT_ChargeGlow_Template");
                    // The inactive root keeps the template from playing or showing; copies are
                    // switched on when they are placed on a hand.
                    root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    shelf = root.transform;
                }

                GameObject copy = UnityEngine.Object.Instantiate(spark.gameObject, shelf, false);
                copy.name = "PT_ChargeGlow";
                // Walking backwards over the children keeps the indices valid while
                // DestroyImmediate removes them.
                for (int i = copy.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
                foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true;
                    main.duration = 1f;
                    main.playOnAwake = true;
                    main.prewarm = false;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
                    main.startSpeedMultiplier *= 0.2f;
                    // World space leaves the particles behind as the hand moves, giving a trail
                    // rather than a rigid cluster.
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.enabled = true;
                    // The bursts are cleared and a steady rate is set, so the one-shot burst turns
                    // into a continuous glow.
                    emission.SetBursts(new ParticleSystem.Burst[0]);
                    emission.rateOverTime = 28f;
                    ParticleSystem.ShapeModule shape = ps.shape;
                    shape.radius = 0.1f;
                }

                // Sound and timed self-destruction are stripped, so a copy neither replays the
                // dodge sound nor removes itself.
                foreach (AudioSource src in copy.GetComponentsInChildren<AudioSource>(true))
                    UnityEngine.Object.DestroyImmediate(src);
                foreach (TimedDestruction td in copy.GetComponentsInChildren<TimedDestruction>(true))
                    UnityEngine.Object.DestroyImmediate(td);

                glow = copy;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[ChargeFx] glow: " + e.Message); }
            return glow;
        }

        /// <summary>The glow on a transform, tinted to what a charge on that hand is worth.</summary>
        internal static GameObject Sparks(Player p, Transform on, Color colour)
        {
            GameObject template = Glow(p);
            if (template == null || on == null) return null;
            GameObject fx = UnityEngine.Object.Instantiate(template, on, false);
            fx.transform.localPosition = Vector3.zero;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = colour;
            }
            fx.SetActive(true);
            return fx;
        }

        /// <summary>Finish the burst it is in, then let go - what the game does with its own.</summary>
        internal static void StopSparks(GameObject fx)
        {
            if (fx == null) return;
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(fx, 1f);
        }

        /// <summary>
        /// The hands, as their own component on the player. Each hand's glow is parented to
        /// the hand itself, so it moves with it and goes where the hand goes. The shared flag
        /// marks who publishes: its owner, once a frame, whether any charge is up or nothing
        /// drawn has it down. Peers read and change.
        /// </summary>
        public sealed class Hands : MonoBehaviour
        {
            Player p;
            ZNetView nview;
            int shown;

            GameObject right;
            GameObject left;

            void Awake()
            {
                p = GetComponent<Player>();
                nview = GetComponent<ZNetView>();
            }

            /// <summary>Runs from the charge itself too, in the moment it comes up, so the
            /// RPC that announces it does not wait for the next Update.</summary>
            public void Publish()
            {
                // Only the local player's own, owned view writes the flag; every other copy only
                // reads it in Update.
                if (p == null || nview == null || !nview.IsValid()
                    || !nview.IsOwner() || p != Player.m_localPlayer) return;

                // 0 means no glow. A dead player or no ready charge always publishes 0.
                int now = ChargedAttacks.Ready && !p.IsDead() ? HandsOf(p) : 0;
                // Written only when it differs, so an unchanged state costs no ZDO change in a
                // frame.
                if (nview.GetZDO().GetInt(HandsKey, 0) != now) nview.GetZDO().Set(HandsKey, now);
            }

            void Update()
            {
                if (p == null || nview == null || !nview.IsValid()) return;
                Publish();

                int now = nview.GetZDO().GetInt(HandsKey, 0);
                // The glows change only when the published bits differ from what this copy last
                // showed.
                if (now == shown) return;

                VisEquipment vis = p.GetVisEquipment();
                Change(ref right, (shown & Right) != 0, (now & Right) != 0, vis != null ? vis.m_rightHand : null);
                Change(ref left, (shown & Left) != 0, (now & Left) != 0, vis != null ? vis.m_leftHand : null);
                shown = now;
            }

            void Change(ref GameObject fx, bool was, bool on, Transform hand)
            {
                if (was == on) return;
                // With no hand transform, the glow and burst fall back to the player's own
                // transform.
                if (hand == null) hand = p.transform;

                // Either way the burst comes first, on the same hand it stays on.
                Burst(hand);

                if (on)
                {
                    GameObject glow = ChargedAttackFx.Glow(p);
                    if (glow != null)
                    {
                        fx = UnityEngine.Object.Instantiate(glow, hand, false);
                        fx.transform.localPosition = Vector3.zero;
                        fx.SetActive(true);
                    }
                }
                else if (fx != null)
                {
                    foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>())
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    // Stopping emission and then destroying after one second lets the particles
                    // already out finish, instead of vanishing.
                    UnityEngine.Object.Destroy(fx, 1f);
                    fx = null;
                }
            }

            void Burst(Transform hand)
            {
                if (p.m_perfectDodgeEffects != null && p.m_perfectDodgeEffects.HasEffects())
                    p.m_perfectDodgeEffects.Create(hand.position, hand.rotation, hand, 1f, -1, p.GetZDOID());
                else
                    Show(hand.position, Gained);
            }

            void OnDestroy()
            {
                if (right != null) UnityEngine.Object.Destroy(right);
                if (left != null) UnityEngine.Object.Destroy(left);
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        static class AddHands
        {
            static void Postfix(Player __instance)
            {
                if (__instance.GetComponent<Hands>() == null) __instance.gameObject.AddComponent<Hands>();
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            /// <summary>
            /// Clearing the reference forces registration again on the next Send or spawn, even if
            /// the instance happens to be reused.
            /// </summary>
            static void Postfix() { registered = null; }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class HookNet
        {
            static void Postfix() { registered = null; }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class HookSpawn
        {
            static void Postfix() { Register(); }
        }
    }

    public static class ChargedAilments
    {
        const int Tag = 0x50434131; // 'PCA1'

        sealed class Payload
        {
            public float Increased;
            public Payload(float value) { Increased = value; }
        }

        /// <summary>
        /// Keyed weakly on the hit, so a payload goes away with its hit and never needs removing by
        /// hand.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Payload> payloads
            = new System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Payload>();

        public static float Bonus(HitData hit)
        {
            Payload p;
            // Echo hits always read 0, even when they carry a payload copied over from the
            // original hit.
            return hit != null && !Combat.Echo.Is(hit) && payloads.TryGetValue(hit, out p) ? p.Increased : 0f;
        }

        public static void Set(HitData hit, float value)
        {
            if (hit == null) return;
            // Remove before Add, because the table's Add throws when the key is already there.
            payloads.Remove(hit);
            // NaN, infinity and zero are never stored; Bonus then reads 0 for that hit, the same
            // as no entry.
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value != 0f)
                payloads.Add(hit, new Payload(value));
        }

        public static void Capture(HitData hit, StatSet stats)
        {
            // A hit that already has a payload keeps it, so capturing twice never overwrites the
            // first value; echoes never get one.
            if (hit == null || stats == null || payloads.TryGetValue(hit, out _) || Combat.Echo.Is(hit)) return;
            if (CriticalHits.ChargeOf(hit) == null) return;
            Set(hit, stats.Get(Stat.AilmentBuildPct,
                Subjects.Of(Subject.ChargedAttack, Subject.Ailment)
                    .Require(Subject.ChargedAttack, Subject.None)));
        }

        [HarmonyPatch(typeof(HitData), "Serialize")]
        static class Serialize
        {
            static void Postfix(HitData __instance, ZPackage pkg) { Write(__instance, pkg); }
        }

        [HarmonyPatch(typeof(HitData), "Deserialize")]
        static class Deserialize
        {
            static void Postfix(HitData __instance, ZPackage pkg) { Read(__instance, pkg); }
        }

        [HarmonyPatch(typeof(HitData), "Clone")]
        static class Clone
        {
            /// <summary>
            /// The copy gets the same bonus; a zero bonus leaves the copy without an entry.
            /// </summary>
            static void Postfix(HitData __instance, HitData __result) { Set(__result, Bonus(__instance)); }
        }

        public static void Write(HitData hit, ZPackage pkg)
        {
            float value = Bonus(hit);
            // A zero bonus writes nothing at all, so a hit without one serializes exactly as the
            // game's own would.
            if (value == 0f) return;
            pkg.Write(Tag);
            pkg.Write(value);
        }

        public static void Read(HitData hit, ZPackage pkg)
        {
            // The bonus is cleared first, so a hit read again into the same object never keeps a
            // value from its earlier contents.
            Set(hit, 0f);
            int start = pkg.GetPos();
            // Eight bytes are needed: a four-byte tag and a four-byte float. Fewer left means no
            // bonus was written.
            if (pkg.Size() - start < 8) return;
            // The tag is checked before the value is taken; when it does not match, the read
            // position is put back so whatever follows in the package is read as if nothing had
            // been here.
            if (pkg.ReadInt() != Tag) { pkg.SetPos(start); return; }
            Set(hit, pkg.ReadSingle());
        }
    }

}
