/*
 * Turns frontal, blockable hits on a guarding creature into blocks. The hook is a Harmony prefix
 * on Character.RPC_Damage, and it acts only for non-player creatures that this peer owns. A heavy
 * blow instead opens the guard for a tuned time, which is stored on the creature's ZDO, staggers
 * the creature and still lands in full. A ranged hit on a creature with the Bulwark fusion is also
 * passed to Fresh.Return before the block clears it. Returner is a one-shot component that applies
 * a stored hit to a target after a delay and then destroys itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using HarmonyX = HarmonyLib.Harmony;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Fresh
        {
            #region Gravestone

            internal sealed partial class Gravestone : MonoBehaviour
            {
                /// <summary>
                /// Static, so one map is shared by every Gravestone instance; it is keyed by
                /// network object id.
                /// </summary>
                internal static readonly Dictionary<ZDOID, Gravestone> All = new Dictionary<ZDOID, Gravestone>();
                private float lastHealth = -1f;
                private float glow = 1f;
                private float brokeAt = -1f;
                private float lastLit = -1f;
                private readonly LineRenderer[] runes = new LineRenderer[10];
                private readonly float[] litAt = new float[5];
                private readonly TrailRenderer[] wisps = new TrailRenderer[8];
                private readonly Vector3[] wispFrom = new Vector3[8];
                private readonly float[] wispStart = new float[8];
                private readonly float[] wispFor = new float[8];
                private float humVolume = 0.6f;
                private readonly List<Mesh> meshes = new List<Mesh>();
            }

            #endregion

            #region Shield wall

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static class Character_RPC_Damage_Shieldwall
            {
                /// <summary>
                /// Harmony runs higher priorities first, and its default is 400, so this prefix
                /// runs after prefixes of default priority on the same method.
                /// </summary>
                [HarmonyPriority(90)]
                private static void Prefix(Character __instance, HitData hit)
                {
                    // Nothing happens for players, for hits IncomingHit has already marked as
                    // avoided, or where RarityMods2.Owner is false, so the block is decided only
                    // on the owning side.
                    if (__instance == null || hit == null || __instance is Player ||
                        IncomingHit.Avoided || !RarityMods2.Owner(__instance))
                    {
                        return;
                    }

                    // Unblockable hits, and creatures whose guard is not up, take the hit
                    // unchanged.
                    if (!hit.m_blockable || !Fresh.GuardUp(__instance))
                    {
                        return;
                    }

                    Character attacker = hit.GetAttacker();
                    // A hit with no attacker, or one for which RarityMods.Combat gives zero or
                    // less, goes down the normal damage path.
                    if (attacker == null || RarityMods.Combat(hit) <= 0f)
                    {
                        return;
                    }

                    // Hits from behind or from the side are not blocked.
                    if (!Fresh.AtFront(__instance, hit, attacker))
                    {
                        return;
                    }

                    // A contact point within 0.1 of the world origin (squared length under 0.01)
                    // is treated as unset, and the creature's centre is used for the effects
                    // instead.
                    Vector3 point = hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : __instance.GetCenterPoint();
                    if (Fresh.Heavy(__instance, hit, attacker))
                    {
                        // The open time is floored at 0.1 s and converted to milliseconds: a
                        // tunable of 1.5 becomes 1500, and the deadline stored under OpenKey is
                        // NetMs() + 1500. The return below skips the zeroing, so a heavy blow
                        // keeps all its damage and adds a stagger along the hit direction.
                        long for_ = (long)(Mathf.Max(0.1f, Tunables.Of("shieldwall.open")) * 1000f);
                        __instance.m_nview.GetZDO().Set(Fresh.OpenKey, Fresh.NetMs() + for_);
                        __instance.Stagger(hit.m_dir);
                        Fresh.Breaks++;
                        Fresh.Cue(2, point, 1f, 0.5f, __instance.GetZDOID());
                        return;
                    }

                    // Return is called while the hit still carries its original damage and push,
                    // because those fields are cleared just after.
                    if (hit.m_ranged && RarityFusion.Has(__instance, RarityFusion.Fuse.Bulwark))
                    {
                        Fresh.Return(__instance, hit, attacker, point);
                    }

                    // Because the prefix returns void, RPC_Damage still runs; the hit goes through
                    // with no damage, push, stagger or status effect to apply.
                    hit.m_damage = default(HitData.DamageTypes);
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_statusEffectHash = 0;
                    Fresh.Blocks++;

                    if (DamageText.instance != null)
                    {
                        DamageText.instance.ShowText(DamageText.TextType.Blocked,
                            point + Vector3.up * 0.4f, 0f, false);
                    }

                    // Cue 1 marks a block, while the heavy-blow branch above sends cue 2.
                    Fresh.Cue(1, point, 1f, 0.3f, __instance.GetZDOID());
                }
            }

            #endregion

            #region Receiving end

            /// <summary>
            /// Each pending return gets its own GameObject, which checks the clock every frame
            /// until the hit is due.
            /// </summary>
            private sealed class Returner : MonoBehaviour
            {
                private Character target;
                private HitData hit;
                private float due;

                /// <summary>
                /// The due time is an absolute Time.time value: called at 100 s with 0.4 s, the hit
                /// fires on the first frame at or after 100.4 s.
                /// </summary>
                public static void After(float seconds, Character target, HitData hit)
                {
                    GameObject go = new GameObject("PT_BulwarkReturn");
                    Returner r = go.AddComponent<Returner>();
                    r.target = target;
                    r.hit = hit;
                    r.due = Time.time + seconds;
                }

                private void Update()
                {
                    if (Time.time < due)
                    {
                        return;
                    }

                    // The hit is applied only if the target still exists, is alive and the mod is
                    // Working. Its point is moved to the target's centre so that it lands on the
                    // target. The object is destroyed either way, so each Returner fires at most
                    // once.
                    if (target != null && !target.IsDead() && CreatureRarity.Working)
                    {
                        hit.m_point = target.GetCenterPoint();
                        target.Damage(hit);
                        Fresh.ReturnsLanded++;
                    }
                    UnityEngine.Object.Destroy(gameObject);
                }
            }

            #endregion

            #region Fear

            private struct Fears
            {
                public float Until;
                public float LowHealth;
                public bool Fire;
                public bool Cornered;
                public bool Unalerted;
            }

            #endregion
        }
    }
}
