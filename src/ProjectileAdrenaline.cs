/*
 * Keeps marked projectiles, and anything they spawn on impact, from granting adrenaline. A
 * projectile is marked in a weak table and, by its owner, in its network object, so local and
 * remote copies both read as suppressed. Transpilers send the projectile's skill-amount store, its
 * AddAdrenaline call, the area effect's Damage call and the stagger code's GetAttacker call
 * through static helpers that check that mark. A hit from a marked source carries the sentinel
 * skill amount, and AdrenalineAttacker turns that into a null attacker.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace PassiveTree
{
    internal static class ProjectileAdrenaline
    {
        private const string Key = "pt.projectile.no-adrenaline";
        private const float NoReward = -272030.5f;
        /// <summary>
        /// This is set only while a suppressed projectile's SpawnOnHit runs, and projectiles and
        /// areas created during that call inherit the mark. Being thread-static, it is not seen by
        /// work on another thread.
        /// </summary>
        [ThreadStatic] private static bool suppressChildren;
        /// <summary>
        /// Keys are held weakly, so a destroyed projectile leaves the table without cleanup. The
        /// value only marks presence.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, object> suppressed =
            new ConditionalWeakTable<Projectile, object>();

        internal static void Suppress(Projectile projectile)
        {
            if (projectile == null) return;
            projectile.m_adrenaline = 0f;
            suppressed.GetValue(projectile, _ => new object());
            // Only the owner writes the network flag.
            if (projectile.m_nview != null && projectile.m_nview.IsValid() && projectile.m_nview.IsOwner())
                projectile.m_nview.GetZDO().Set(Key, true);
        }

        internal static bool Suppressed(Projectile projectile)
        {
            object ignored;
            // Either mark is enough: the table holds projectiles marked on this peer, and the
            // network flag holds those marked by their owner elsewhere.
            return projectile != null && (suppressed.TryGetValue(projectile, out ignored)
                || projectile.m_nview != null && projectile.m_nview.IsValid()
                && projectile.m_nview.GetZDO().GetBool(Key));
        }

        // A reserved sentinel skill amount marks a hit that must grant no
        // adrenaline, so every reader of the hit sees zero reward.
        internal static void Suppress(HitData hit) { hit.m_skillRaiseAmount = NoReward; }

        /// <summary>
        /// Stands in for a field store on HitData. The stack already holds the hit and the amount,
        /// and the transpiler pushes the projectile as the third argument.
        /// </summary>
        private static void StoreSkillAmount(HitData hit, float amount, Projectile source)
        {
            if (Suppressed(source)) Suppress(hit);
            else hit.m_skillRaiseAmount = amount;
        }

        internal static bool Suppressed(HitData hit)
        { return hit != null && hit.m_skillRaiseAmount == NoReward; }
        private static Character AdrenalineAttacker(HitData hit)
        { return Suppressed(hit) ? null : hit.GetAttacker(); }
        /// <summary>
        /// Stands in for Character.AddAdrenaline. The owner and amount are already on the stack,
        /// and the projectile is pushed after them.
        /// </summary>
        private static void GrantProjectileReward(Character owner, float amount, Projectile source)
        { if (!Suppressed(source)) owner.AddAdrenaline(amount); }
        /// <summary>
        /// Stands in for IDestructible.Damage inside Aoe.OnHit, with the area pushed as the third
        /// argument. The hit is flagged before damage is dealt.
        /// </summary>
        private static void AreaDamage(IDestructible target, HitData hit, Aoe area)
        {
            ZNetView view = area.m_nview;
            if (view != null && view.IsValid() && view.GetZDO().GetBool(Key)) Suppress(hit);
            target.Damage(hit);
        }

        /// <summary>
        /// The replaced instruction's labels and exception blocks move onto the inserted load,
        /// which keeps branches and try regions valid once that instruction is dropped.
        /// </summary>
        private static CodeInstruction LoadSource(CodeInstruction original)
        {
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            load.labels.AddRange(original.labels);
            load.blocks.AddRange(original.blocks);
            return load;
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Setup
        {
            private static void Postfix(Projectile __instance)
            { if (ProjectileAdrenaline.suppressChildren) ProjectileAdrenaline.Suppress(__instance); }
        }

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        private static class Children
        {
            private static void Prefix(Projectile __instance, out bool __state)
            {
                __state = ProjectileAdrenaline.suppressChildren;
                // OR keeps the flag on inside nested spawns. The finalizer restores the value
                // saved in __state even if SpawnOnHit throws.
                ProjectileAdrenaline.suppressChildren |= ProjectileAdrenaline.Suppressed(__instance);
            }

            private static void Finalizer(bool __state)
            { ProjectileAdrenaline.suppressChildren = __state; }
        }

        [HarmonyPatch(typeof(Aoe), "Awake")]
        private static class SpawnedArea
        {
            private static void Postfix(Aoe __instance)
            {
                // Only the owner of a new area writes the flag, and only during a suppressed
                // spawn.
                if (!ProjectileAdrenaline.suppressChildren || __instance.m_nview == null
                    || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                __instance.m_nview.GetZDO().Set(Key, true);
            }
        }

        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static class AreaHit
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo damage = AccessTools.Method(typeof(IDestructible), "Damage");
                MethodInfo filtered = AccessTools.Method(
                    typeof(ProjectileAdrenaline), nameof(AreaDamage));
                foreach (CodeInstruction instruction in code)
                {
                    // Each Damage call is swapped for a load of the area plus a call to
                    // AreaDamage.
                    if (!instruction.Calls(damage)) { yield return instruction; continue; }
                    yield return LoadSource(instruction);
                    yield return new CodeInstruction(OpCodes.Call, filtered);
                }
            }
        }

        [HarmonyPatch]
        private static class Hit
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Both methods store the skill amount and may call AddAdrenaline, so the same
                // rewrite applies to each.
                yield return AccessTools.Method(typeof(Projectile), "OnHit");
                yield return AccessTools.Method(typeof(Projectile), "DoAOE");
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                FieldInfo field = AccessTools.Field(typeof(HitData), nameof(HitData.m_skillRaiseAmount));
                MethodInfo set = AccessTools.Method(typeof(ProjectileAdrenaline), nameof(StoreSkillAmount));
                MethodInfo reward = AccessTools.Method(typeof(Character), nameof(Character.AddAdrenaline));
                MethodInfo grant = AccessTools.Method(typeof(ProjectileAdrenaline), nameof(GrantProjectileReward));
                foreach (CodeInstruction instruction in code)
                {
                    if (instruction.StoresField(field))
                    {
                        yield return LoadSource(instruction);
                        yield return new CodeInstruction(OpCodes.Call, set);
                    }
                    else if (instruction.Calls(reward))
                    {
                        yield return LoadSource(instruction);
                        yield return new CodeInstruction(OpCodes.Call, grant);
                    }
                    else yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class Stagger
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                MethodInfo @get = AccessTools.Method(typeof(HitData), "GetAttacker");
                MethodInfo filtered = AccessTools.Method(typeof(ProjectileAdrenaline), nameof(AdrenalineAttacker));
                foreach (CodeInstruction instruction in code)
                {
                    if (instruction.Calls(@get))
                    {
                        // GetAttacker is an instance call that takes only the hit, so the static
                        // helper fits the same stack and needs no extra load. A suppressed hit
                        // yields no attacker.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = filtered;
                    }
                    yield return instruction;
                }
            }
        }
    }
}
