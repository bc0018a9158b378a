/*
 * Lets a hit's fire, frost, lightning and poison damage penetrate the target's resistance tiers,
 * with curse shred and blight resistance folded in. When a hit is dealt, Capture attaches
 * penetration values in a weak table keyed by the HitData: the local player's from its stats,
 * other players' from what Publish stored on their ZDO. The Serialize, Deserialize and Clone
 * postfixes carry that payload across the network and into copies. While RPC_Damage runs, a prefix
 * replaces ApplyResistance with Apply, which scales damage and records the effective modifiers
 * that Display later reports; the Applied flag keeps a hit from being penetrated twice.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static class Penetration
    {
        /// <summary>
        /// Marks the trailer Write appends, so Read can tell it apart from whatever else follows in
        /// the package.
        /// </summary>
        private const int Tag = 0x50504E31;
        /// <summary>
        /// The tag int (4 bytes) plus four floats (16) plus the Applied bool (1) makes 21 bytes.
        /// </summary>
        private const int TrailerBytes = 21;

        /// <summary>
        /// Per-hit state: Applied means penetration has already changed this hit's damage;
        /// Effective holds the modifiers to show from then on and is valid only when HasEffective
        /// is set.
        /// </summary>
        private sealed class Payload
        {
            public PenetrationValues Values;
            public bool Applied;
            public bool HasEffective;
            public HitData.DamageModifiers Effective;
        }

        /// <summary>
        /// Each payload stays reachable while its HitData is, so hits that are dropped need no
        /// cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Payload> hits =
            new ConditionalWeakTable<HitData, Payload>();

        /// <summary>
        /// Same order as keys and as the PenetrationValues constructor arguments; Publish pairs
        /// them by index.
        /// </summary>
        private static readonly Subject[] types = { Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison };
        private static readonly HitData.DamageType[] curseTypes = {
            HitData.DamageType.Fire,
            HitData.DamageType.Frost,
            HitData.DamageType.Lightning,
            HitData.DamageType.Poison,
            HitData.DamageType.Spirit
        };

        /// <summary>
        /// Depth of nested RPC_Damage calls on this thread; ApplyResistance is taken over only
        /// while it is above zero.
        /// </summary>
        [ThreadStatic]
        private static int inCharacterHit;
        /// <summary>
        /// The character whose RPC_Damage is running, which Apply reads for curses and the
        /// resistance prefix reads for fixed health.
        /// </summary>
        [ThreadStatic]
        private static Character currentTarget;

        // Once this resolver takes a hit, ApplyResistance calls made by its own
        // adjusted copy must not try to take the hit once more.
        [ThreadStatic]
        private static bool resolving;

        /// <summary>
        /// ZDO keys for the published values, one for each entry of types.
        /// </summary>
        private static readonly int[] keys =
        {
            "PT_Penetration/Fire".GetStableHashCode(),
            "PT_Penetration/Frost".GetStableHashCode(),
            "PT_Penetration/Lightning".GetStableHashCode(),
            "PT_Penetration/Poison".GetStableHashCode()
        };

        internal static bool InCharacterHit => inCharacterHit > 0;

        // Every type but poison also counts as elemental.
        private static Subjects Typed(Subjects scope, Subject type)
        {
            // Fire with an empty scope yields Fire and Elemental; Poison yields Poison alone.
            scope.Add(type);
            if (type != Subject.Poison)
                scope.Add(Subject.Elemental);
            return scope;
        }

        /// <summary>
        /// Stores the local player's four penetration totals, each taken for its own type plus
        /// elemental, on the player's ZDO for peers to read.
        /// </summary>
        public static void Publish(ZDO zdo, StatSet stats)
        {
            if (zdo == null)
                return;
            for (int i = 0; i < types.Length; i++)
            {
                float value = stats?.Get(Stat.PenetrationPct, Typed(Subjects.None, types[i])) ?? 0f;
                // NaN, infinite or negative totals are stored as zero.
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) value = 0f;
                // Writes only when the stored value differs, so an unchanged stat leaves the ZDO
                // untouched.
                if (zdo.GetFloat(keys[i], 0f) != value)
                    zdo.Set(keys[i], value);
            }
        }

        /// <summary>
        /// Reads a player's published values back; a player with no network view or ZDO gives all
        /// zeros.
        /// </summary>
        private static PenetrationValues Replicated(Player player)
        {
            ZDO zdo = (player != null) ? player.m_nview?.GetZDO() : null;
            return (zdo != null)
                ? new PenetrationValues(zdo.GetFloat(keys[0], 0f), zdo.GetFloat(keys[1], 0f),
                    zdo.GetFloat(keys[2], 0f), zdo.GetFloat(keys[3], 0f))
                : default;
        }

        /// <summary>
        /// Drops any payload the hit already has first, since ConditionalWeakTable.Add throws on an
        /// existing key.
        /// </summary>
        public static void Set(HitData hit, PenetrationValues values, bool applied = false)
        {
            if (hit == null)
                return;
            hits.Remove(hit);
            hits.Add(hit, new Payload { Values = values, Applied = applied });
        }

        public static PenetrationValues Of(HitData hit)
        {
            return (hit != null && hits.TryGetValue(hit, out Payload p)) ? p.Values : default;
        }

        public static PenetrationValues Resolve(StatSet stats, Subjects scope)
        {
            return new PenetrationValues(
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Fire)) ?? 0f,
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Frost)) ?? 0f,
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Lightning)) ?? 0f,
                stats?.Get(Stat.PenetrationPct, Typed(scope, Subject.Poison)) ?? 0f);
        }

        /// <summary>
        /// Runs once per hit: a hit that already carries a payload, such as one deserialized from a
        /// peer, keeps it.
        /// </summary>
        public static void Capture(Character target, HitData hit)
        {
            if (hit == null || hits.TryGetValue(hit, out _))
                return;
            // Phantom hits get an empty payload rather than none, so Apply will not fill in the
            // attacker's replicated values for them.
            if (Phantoms.Is(hit))
            {
                Set(hit, default);
                return;
            }
            // Other players' hits take their published values; hits not made
            // by a player carry none.
            Player player = hit.GetAttacker() as Player;
            if (player == null)
                return;
            if (player != Player.m_localPlayer)
            {
                Set(hit, Replicated(player));
                return;
            }
            // The local player's hits resolve against full stats with the hit's context and the
            // target's subjects in scope, so stats limited to those subjects count.
            StatSet stats = Progress.Current?.Stats;
            Subjects scope = HitContext.Of(hit);
            scope.AddAll(TargetSubjects.Of(target, hit));
            Set(hit, Resolve(stats, scope));
        }

        /// <summary>
        /// Gives the clone its own Payload copy, so marking one of them Applied leaves the other as
        /// it was; a source with no payload leaves the clone with none.
        /// </summary>
        public static void Copy(HitData from, HitData to)
        {
            if (to == null)
                return;
            hits.Remove(to);
            if (from != null && hits.TryGetValue(from, out Payload p))
                hits.Add(to, new Payload
                {
                    Values = p.Values,
                    Applied = p.Applied,
                    HasEffective = p.HasEffective,
                    Effective = p.Effective
                });
        }

        /// <summary>
        /// Appends the trailer only when the hit has a payload; hits without one serialize with
        /// nothing added.
        /// </summary>
        public static void Write(HitData hit, ZPackage pkg)
        {
            if (hit == null || !hits.TryGetValue(hit, out Payload p))
                return;
            pkg.Write(Tag);
            pkg.Write(p.Values.Fire);
            pkg.Write(p.Values.Frost);
            pkg.Write(p.Values.Lightning);
            pkg.Write(p.Values.Poison);
            pkg.Write(p.Applied);
        }

        /// <summary>
        /// With fewer than 21 bytes left, or a different leading int, the position is restored and
        /// the hit keeps no payload, so packages without the trailer still read correctly.
        /// </summary>
        public static void Read(HitData hit, ZPackage pkg)
        {
            if (hit == null)
                return;
            hits.Remove(hit);
            int start = pkg.GetPos();
            if (pkg.Size() - start < TrailerBytes)
                return;
            if (pkg.ReadInt() != Tag)
            {
                pkg.SetPos(start);
                return;
            }
            Set(hit, new PenetrationValues(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()),
                pkg.ReadBool());
        }

        /// <summary>
        /// Stands in for ApplyResistance during RPC_Damage. A missing payload on a player's hit is
        /// filled from replicated values. An Applied hit gets the plain native call, so penetration
        /// is not added twice. Curse handling may rewrite the modifiers and clear the penetration
        /// it has used, and with neither a curse nor penetration the native call runs.
        /// </summary>
        public static void Apply(HitData hit, HitData.DamageModifiers modifiers,
            out HitData.DamageModifier significant)
        {
            if (!hits.TryGetValue(hit, out Payload captured))
            {
                Player player = hit.GetAttacker() as Player;
                if (player != null && !Phantoms.Is(hit))
                {
                    Set(hit, Replicated(player));
                    hits.TryGetValue(hit, out captured);
                }
            }
            if (captured != null && captured.Applied)
            {
                hit.ApplyResistance(modifiers, out significant);
                return;
            }
            PenetrationValues pen = captured?.Values ?? default;
            bool cursed = false;
            HitData.DamageModifiers shown = default;
            // Blight resistance alone routes the hit through Cursed even when the target has no
            // curse.
            if (currentTarget != null && (Curses.Any(currentTarget) || BlightPacts.Resist(currentTarget) > 0f))
                modifiers = Cursed(hit, currentTarget, modifiers, ref pen, out shown, out cursed);
            if (!cursed && !pen.Any)
            {
                hit.ApplyResistance(modifiers, out significant);
                return;
            }
            // A curse can affect a hit with no payload, so one is made to hold the Applied flag
            // and the Effective modifiers.
            if (captured == null)
            {
                Set(hit, default);
                hits.TryGetValue(hit, out captured);
            }
            captured.Applied = true;
            captured.HasEffective = true;
            // The shown modifiers start from the curse's display tiers or a copy of the input, and
            // each type with penetration left is rebucketed: Resistant with 0.3 penetration gives
            // 0.8 and shows as SlightlyResistant.
            HitData.DamageModifiers effective = cursed ? shown : modifiers.Clone();
            if (pen.Fire > 0f) effective.m_fire = Display(modifiers.m_fire, pen.Fire);
            if (pen.Frost > 0f) effective.m_frost = Display(modifiers.m_frost, pen.Frost);
            if (pen.Lightning > 0f) effective.m_lightning = Display(modifiers.m_lightning, pen.Lightning);
            if (pen.Poison > 0f) effective.m_poison = Display(modifiers.m_poison, pen.Poison);
            captured.Effective = effective;
            // Types a curse handled arrive here as Normal with zero penetration, so this pass
            // leaves them alone.
            PenetrationMath.Apply(hit, modifiers, pen, out significant);
        }

        /// <summary>
        /// Scales each cursed type's damage on the hit in place and sets its modifier to Normal so
        /// the native call does not reduce it again. It also records the type's display tier and
        /// zeroes its penetration so PenetrationMath.Apply does not add it a second time; spirit
        /// has no penetration value to clear.
        /// </summary>
        private static HitData.DamageModifiers Cursed(HitData hit, Character target,
            HitData.DamageModifiers mods, ref PenetrationValues pen,
            out HitData.DamageModifiers shown, out bool any)
        {
            HitData.DamageModifiers adjusted = mods.Clone();
            shown = mods.Clone();
            any = false;
            float fire = pen.Fire, frost = pen.Frost, lightning = pen.Lightning, poison = pen.Poison;
            float drink = BlightPacts.Resist(target);
            foreach (HitData.DamageType type in curseTypes)
            {
                float shred = Curses.ResistDown(target, type);
                if (shred <= 0f && drink <= 0f)
                    continue;
                HitData.DamageModifier modifier = adjusted.GetModifier(type);
                // Ignore and Immune types are left to the native call, whether cursed or not.
                if (modifier == HitData.DamageModifier.Ignore || modifier == HitData.DamageModifier.Immune)
                    continue;
                // Penetration keeps meaning something against what a curse shreds;
                // a quaffed flask simply stops counting at one hundred per cent.
                float multiplier = (drink <= 0f)
                    ? PenetrationMath.Multiplier(modifier, pen.Of(type) + shred)
                    : Math.Max(0f, PenetrationMath.Multiplier(modifier,
                        pen.Of(type) + Math.Max(0f, shred)) - drink);
                // Example: Resistant, no penetration, shred 0.2 and blight 0.3 give 1 - 0.5 + 0.2
                // = 0.7, less 0.3 = 0.4, shown as VeryResistant; without the blight, 0.7 shows as
                // Resistant.
                switch (type)
                {
                    case HitData.DamageType.Fire:
                        hit.m_damage.m_fire *= multiplier;
                        adjusted.m_fire = HitData.DamageModifier.Normal;
                        shown.m_fire = PenetrationMath.Display(multiplier);
                        fire = 0f;
                        break;
                    case HitData.DamageType.Frost:
                        hit.m_damage.m_frost *= multiplier;
                        adjusted.m_frost = HitData.DamageModifier.Normal;
                        shown.m_frost = PenetrationMath.Display(multiplier);
                        frost = 0f;
                        break;
                    case HitData.DamageType.Lightning:
                        hit.m_damage.m_lightning *= multiplier;
                        adjusted.m_lightning = HitData.DamageModifier.Normal;
                        shown.m_lightning = PenetrationMath.Display(multiplier);
                        lightning = 0f;
                        break;
                    case HitData.DamageType.Poison:
                        hit.m_damage.m_poison *= multiplier;
                        adjusted.m_poison = HitData.DamageModifier.Normal;
                        shown.m_poison = PenetrationMath.Display(multiplier);
                        poison = 0f;
                        break;
                    case HitData.DamageType.Spirit:
                        hit.m_damage.m_spirit *= multiplier;
                        adjusted.m_spirit = HitData.DamageModifier.Normal;
                        shown.m_spirit = PenetrationMath.Display(multiplier);
                        break;
                }
                any = true;
            }
            // Types a curse handled carry zero here; the others keep their original penetration.
            pen = new PenetrationValues(fire, frost, lightning, poison);
            return adjusted;
        }

        /// <summary>
        /// Tier a modifier shows at after penetration p; Ignore, or no penetration, stays as it is.
        /// </summary>
        private static HitData.DamageModifier Display(HitData.DamageModifier m, float p)
        {
            return (p > 0f && m != HitData.DamageModifier.Ignore)
                ? PenetrationMath.Display(PenetrationMath.Multiplier(m, p))
                : m;
        }

        /// <summary>
        /// Modifier to show for one damage type: the native one until the hit's penetration has
        /// been applied, then the stored effective tier, or a tier worked out from the values when
        /// none was stored.
        /// </summary>
        public static HitData.DamageModifier Display(HitData hit, HitData.DamageType type,
            HitData.DamageModifier native)
        {
            return (hit != null && hits.TryGetValue(hit, out Payload p) && p.Applied)
                ? (p.HasEffective ? p.Effective.GetModifier(type) : Display(native, p.Values.Of(type)))
                : native;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class CaptureOutgoing
        {
            /// <summary>
            /// Runs after other prefixes, so the payload is taken from the hit as they left it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    Capture(__instance, hit);
                }
                catch (Exception e)
                {
                    Guard.Report("resistance penetration", e);
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class ResolveResistance
        {
            /// <summary>
            /// __state keeps the previous target so that a nested RPC_Damage restores it; the
            /// finalizer runs even when the method throws, so the depth and the target never stay
            /// set.
            /// </summary>
            [HarmonyPriority(800)]
            private static void Prefix(Character __instance, out Character __state)
            {
                __state = Penetration.currentTarget;
                Penetration.currentTarget = __instance;
                Penetration.inCharacterHit++;
            }

            private static void Finalizer(Character __state)
            {
                Penetration.currentTarget = __state;
                if (Penetration.inCharacterHit > 0)
                    Penetration.inCharacterHit--;
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
        private static class ResistanceCall
        {
            private static bool Prefix(HitData __instance, ref HitData.DamageModifiers __0,
                ref HitData.DamageModifier __1)
            {
                // Outside RPC_Damage the original runs as is.
                if (inCharacterHit <= 0 || resolving || __instance == null)
                    return true;
                // Targets with fixed health keep their native resistances.
                if (EnemyDifficulty.FixedHealth(Penetration.currentTarget))
                    return true;
                __0 = VanillaResists.AtDamageStep(__instance, Penetration.currentTarget, __0);
                resolving = true;
                try
                {
                    // Captured values and curse shred alike.
                    Apply(__instance, __0, out __1);
                    return false;
                }
                catch (Exception e)
                {
                    Guard.Report("resistance penetration", e);
                    resolving = false;
                    return true;
                }
                finally
                {
                    resolving = false;
                }
            }
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
        private static class Serialize
        {
            /// <summary>
            /// Runs after other postfixes, so the trailer is the last thing written, and Read, also
            /// running last, finds it after other readers have taken their part.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(HitData __instance, ZPackage pkg) => Write(__instance, pkg);
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
        private static class Deserialize
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(HitData __instance, ZPackage pkg) => Read(__instance, pkg);
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
        private static class Clone
        {
            private static void Postfix(HitData __instance, HitData __result) => Copy(__instance, __result);
        }
    }
}
