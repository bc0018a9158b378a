/*
 * Tracks elemental and poison penetration for each hit and applies it when the target resolves
 * resistances. When a character is damaged, Capture attaches a Payload to the HitData through a
 * weak table. The local player's values come from its own stats, and other players' values come
 * from floats that Publish stores on their ZDO. The payload travels with the hit as a trailer
 * appended on Serialize, is read back on Deserialize, and is copied on Clone. While RPC_Damage
 * runs, thread-static state marks the target so the ApplyResistance prefix can substitute
 * penetrated resistances.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Penetration
    {
        /// <summary>
        /// Marker int written ahead of the trailer; Read treats its absence as a hit that carries
        /// no penetration data.
        /// </summary>
        private const int Tag = 0x50504E31;
        /// <summary>
        /// Trailer size: the tag int, four floats for fire, frost, lightning and poison, and one
        /// bool for Applied. Read needs at least this many bytes left before it reads anything.
        /// </summary>
        private const int TrailerBytes = 4 + 16 + 1;

        /// <summary>
        /// Payloads are keyed weakly by the hit, so an entry goes away with its HitData and nothing
        /// has to remove it after damage.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Payload> hits =
            new ConditionalWeakTable<HitData, Payload>();

        /// <summary>
        /// Nesting depth of RPC_Damage on this thread; ApplyResistance is changed only while this
        /// is above zero.
        /// </summary>
        [ThreadStatic] private static int inCharacterHit;
        /// <summary>
        /// Character whose RPC_Damage is running on this thread; the prefix saves the previous one
        /// so nested calls restore it.
        /// </summary>
        [ThreadStatic] private static Character currentTarget;
        /// <summary>
        /// Set while the replacement resistance step runs, so the ApplyResistance call made inside
        /// it falls through to the original.
        /// </summary>
        [ThreadStatic] private static bool resolving;

        /// <summary>
        /// The order is shared by keys, Replicated and PenetrationValues: fire, frost, lightning
        /// and poison sit at indexes 0 to 3.
        /// </summary>
        private static readonly Subject[] types =
        {
            Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison,
        };

        /// <summary>
        /// ZDO float keys for the four penetration values, hashed once.
        /// </summary>
        private static readonly int[] keys =
        {
            "PT_Penetration/Fire".GetStableHashCode(),
            "PT_Penetration/Frost".GetStableHashCode(),
            "PT_Penetration/Lightning".GetStableHashCode(),
            "PT_Penetration/Poison".GetStableHashCode(),
        };

        // Каждый тип, кроме яда, учитывает и элементальное пробивание.
        private static Subjects Typed(Subjects scope, Subject type)
        {
            scope.Add(type);
            if (type != Subject.Poison) scope.Add(Subject.Elemental);
            return scope;
        }

        public static void Publish(ZDO zdo, StatSet stats)
        {
            if (zdo == null) return;
            for (int i = 0; i < types.Length; i++)
            {
                // A missing stat set publishes zero for every type.
                float value = stats?.Get(Stat.PenetrationPct, Typed(Subjects.None, types[i])) ?? 0f;
                // Invalid or negative values are stored as zero, the same floor PenetrationValues
                // applies when peers read them.
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) value = 0f;
                // Set is skipped when the stored float already matches, so an unchanged value is
                // not written again.
                if (zdo.GetFloat(keys[i], 0f) != value) zdo.Set(keys[i], value);
            }
        }

        private static PenetrationValues Replicated(Player player)
        {
            // With no player, net view or ZDO, the result is default, which is all zeros.
            ZDO zdo = player?.m_nview?.GetZDO();
            if (zdo == null) return default;
            return new PenetrationValues(
                zdo.GetFloat(keys[0], 0f), zdo.GetFloat(keys[1], 0f),
                zdo.GetFloat(keys[2], 0f), zdo.GetFloat(keys[3], 0f));
        }

        public static void Set(HitData hit, PenetrationValues values, bool applied = false)
        {
            if (hit == null) return;
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first; this makes Set an overwrite.
            hits.Remove(hit);
            hits.Add(hit, new Payload { Values = values, Applied = applied });
        }

        public static PenetrationValues Of(HitData hit)
        {
            // Hits with no payload read as zero penetration.
            return hit != null && hits.TryGetValue(hit, out Payload p) ? p.Values : default;
        }

        public static PenetrationValues Resolve(StatSet stats, Subjects scope)
        {
            // Each type is looked up with the caller's scope plus that type, and also Elemental
            // for the first three types.
            return new PenetrationValues(
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Fire)) ?? 0f,
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Frost)) ?? 0f,
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Lightning)) ?? 0f,
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Poison)) ?? 0f);
        }

        public static void Capture(Character target, HitData hit)
        {
            // A hit that already has a payload keeps it, so values copied by Clone or read from
            // the network are not recomputed here.
            if (hit == null || hits.TryGetValue(hit, out _)) return;
            if (Phantoms.Is(hit))
            {
                // Phantom hits get an explicit zero payload, which also stops later captures of
                // the same hit.
                Set(hit, default);
                return;
            }
            Player attacker = hit.GetAttacker() as Player;
            // Hits from non-players get no entry, and Of reports zero for them.
            if (attacker == null) return;

            if (attacker != Player.m_localPlayer)
            {
                // Only the local player's stats are at hand; another player's values come from
                // what that player's client published.
                Set(hit, Replicated(attacker));
                return;
            }

            StatSet stats = Progress.Current?.Stats;

            // The scope combines the hit's context with subjects of the target, so penetration
            // stats scoped to either one count.
            Subjects scope = HitContext.Of(hit);
            scope.AddAll(TargetSubjects.Of(target, hit));
            Set(hit, Resolve(stats, scope));
        }

        public static void Copy(HitData from, HitData to)
        {
            if (to == null) return;
            // The clone's entry is always cleared. It gets an entry only when the source has a
            // payload, and that entry is a new Payload, so later changes to one hit do not touch
            // the other.
            hits.Remove(to);
            if (from != null && hits.TryGetValue(from, out Payload p))
                hits.Add(to, new Payload
                {
                    Values = p.Values,
                    Applied = p.Applied,
                    HasEffective = p.HasEffective,
                    Effective = p.Effective,
                });
        }

        public static void Write(HitData hit, ZPackage pkg)
        {
            if (hit == null || !hits.TryGetValue(hit, out Payload p)) return;
            // The order here must match Read: tag, fire, frost, lightning, poison, Applied.
            // HasEffective and Effective are not sent, so on a received hit Display derives the
            // modifier from the native one.
            pkg.Write(Tag);
            pkg.Write(p.Values.Fire);
            pkg.Write(p.Values.Frost);
            pkg.Write(p.Values.Lightning);
            pkg.Write(p.Values.Poison);
            pkg.Write(p.Applied);
        }

        public static void Read(HitData hit, ZPackage pkg)
        {
            if (hit == null) return;
            // Any old entry is dropped first, so a hit read without a trailer ends up with no
            // payload.
            hits.Remove(hit);
            // The position is remembered so the reader can be rewound when the next int is not the
            // tag, leaving those bytes for whatever reads next.
            int rest = pkg.GetPos();
            // With fewer than 21 bytes left there is no trailer, and nothing is consumed.
            if (pkg.Size() - rest < TrailerBytes) return;
            if (pkg.ReadInt() != Tag)
            {
                pkg.SetPos(rest);
                return;
            }
            var values = new PenetrationValues(
                pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            Set(hit, values, pkg.ReadBool());
        }

        // Видимый модификатор после пробивания; игнорируемый урон не пробивается.
        private static HitData.DamageModifier Display(HitData.DamageModifier m, float p)
        {
            if (p <= 0f || m == HitData.DamageModifier.Ignore) return m;
            // Example: Resistant (0.5) with 0.3 penetration gives 1 - 0.5 + 0.3 = 0.8, which is
            // shown as SlightlyResistant.
            float mult = PenetrationMath.Multiplier(m, p);
            return PenetrationMath.Display(mult);
        }

        public static HitData.DamageModifier Display(HitData hit, HitData.DamageType type, HitData.DamageModifier native)
        {
            // Hits without a payload, or whose payload is not marked Applied, show the native
            // modifier.
            if (hit == null || !hits.TryGetValue(hit, out Payload payload) || !payload.Applied) return native;
            // A stored Effective set wins. Otherwise the modifier is derived from the native one
            // and the penetration for this type, which is zero for non-elemental types.
            return payload.HasEffective
                ? payload.Effective.GetModifier(type)
                : Display(native, payload.Values.Of(type));
        }

        /// <summary>
        /// True while an RPC_Damage call is in progress on the calling thread.
        /// </summary>
        internal static bool InCharacterHit => inCharacterHit > 0;

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class CaptureOutgoing
        {
            /// <summary>
            /// Runs after other Damage prefixes; errors are reported and swallowed, so the hit
            /// still goes through.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                try { Capture(__instance, hit); }
                catch (Exception e) { Guard.Report("пробивание сопротивлений", e); }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class ResolveResistance
        {
            /// <summary>
            /// Runs first among RPC_Damage prefixes; the previous target is kept in __state.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Character __instance, out Character __state)
            {
                __state = currentTarget;
                currentTarget = __instance;
                inCharacterHit++;
            }

            /// <summary>
            /// Harmony runs a finalizer even when RPC_Damage throws, so the target and depth are
            /// always restored, and the depth never drops below zero.
            /// </summary>
            private static void Finalizer(Character __state)
            {
                currentTarget = __state;
                if (inCharacterHit > 0) inCharacterHit--;
            }
        }

        // Пробивание применяется только при вызове из RPC_Damage, иначе остаётся родное сопротивление.
        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
        private static class ResistanceCall
        {
            /// <summary>
            /// __0 and __1 are ApplyResistance's modifiers and its out significant modifier.
            /// </summary>
            private static bool Prefix(HitData __instance, ref HitData.DamageModifiers __0, ref HitData.DamageModifier __1)
            {
                // Outside RPC_Damage, during the nested call made while resolving, or for a null
                // hit, the original runs unchanged.
                if (inCharacterHit <= 0 || resolving || __instance == null) return true;
                if (EnemyDifficulty.FixedHealth(currentTarget)) return true;
                // The modifiers are replaced by VanillaResists' values for this hit and target
                // first. If Apply throws, the original still runs with these adjusted modifiers.
                __0 = VanillaResists.AtDamageStep(__instance, currentTarget, __0);
                resolving = true;
                // Returning false makes Harmony skip the original, leaving __1 as Apply set it.
                try { Apply(__instance, __0, out __1); return false; }
                catch (Exception e)
                {
                    Guard.Report("пробивание сопротивлений", e);
                    resolving = false;
                    return true;
                }
                finally { resolving = false; }
            }
        }

        /// <summary>
        /// Both postfixes run last, so the trailer sits after anything other postfixes append and
        /// is read back at the same point.
        /// </summary>
        [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
        private static class Serialize { [HarmonyPriority(HarmonyLib.Priority.Last)] private static void Postfix(HitData __instance, ZPackage pkg) => Write(__instance, pkg); }
        [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
        private static class Deserialize { [HarmonyPriority(HarmonyLib.Priority.Last)] private static void Postfix(HitData __instance, ZPackage pkg) => Read(__instance, pkg); }
        [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
        private static class Clone { private static void Postfix(HitData __instance, HitData __result) => Copy(__instance, __result); }

        /// <summary>
        /// Per-hit state. Applied gates Display, and HasEffective tells whether Effective holds
        /// precomputed modifiers.
        /// </summary>
        private sealed class Payload
        {
            public PenetrationValues Values;
            public bool Applied;
            public bool HasEffective;
            public HitData.DamageModifiers Effective;
        }
    }
}
