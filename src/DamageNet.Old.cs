/*
 * Applies combat side effects (bleed ticks, crit markers, eitr grants and life or resource leech)
 * on whichever peer owns the object involved: locally when this peer owns it, otherwise by a
 * routed RPC to the owner. Harmony patches record the attacker of an incoming damage RPC and
 * measure the target's health around ApplyDamage. The loss is turned into leech amounts, either
 * queued here or sent to the attacker's owner, where they wait as drains in four static lists. A
 * Player.Update postfix pays the drains out each frame at a per-drain rate under a shared ceiling,
 * and clears them on death. An SEMan.Update postfix publishes an ailment bitmask on the ZDO so
 * that non-owners can answer Has and IsBleeding.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class DamageNet
    {
        /// <summary>
        /// Sender and handler both use these constants, so a routed call only reaches a handler
        /// registered under the same name.
        /// </summary>
        const string BleedRpc = "PT_BleedTick";
        const string LeechRpc = "PT_Leech";
        const string EitrRpc = "PT_Eitr";
        const string CritRpc = "PT_Crit";
        const string LeechSpellRpc = "PT_LeechSpell";
        const string LeechTargetRpc = "PT_LeechTarget";
        const string LeechKindRpc = "PT_LeechKind";
        /// <summary>
        /// The ZRoutedRpc the handlers were last registered on. A different instance fails the
        /// reference check and is registered again, while repeated calls on the same instance
        /// return early.
        /// </summary>
        static ZRoutedRpc registeredOn;

        // The attacker of the hit that Character.RPC_Damage is currently handling.
        static Character rpcAttacker;

        /// <summary>
        /// Fraction of the maximum resource that one drain pays per second. Without a config entry
        /// it is 0.02, and configured values are floored at 0.001.
        /// </summary>
        public static ConfigEntry<float> LeechRate;
        /// <summary>
        /// Fraction of the maximum resource that all drains of one pool may pay per second
        /// together. Without a config entry it is 0.2; negative values become 0, and 0 turns the
        /// ceiling off.
        /// </summary>
        public static ConfigEntry<float> LeechCap;

        /// <summary>
        /// Pending leech amounts, one Drain per qualifying hit. Body and spell drains are paid
        /// together under one ceiling in Pull; eitr and shield drains are each paid separately in
        /// Player_Update_Leech.
        /// </summary>
        static readonly List<Drain> leechBody = new List<Drain>();
        static readonly List<Drain> leechSpell = new List<Drain>();
        static readonly List<Drain> leechEitr = new List<Drain>();
        static readonly List<Drain> leechShield = new List<Drain>();

        /// <summary>
        /// Senders call this lazily before invoking, so the handlers exist on the current
        /// ZRoutedRpc whenever traffic starts.
        /// </summary>
        public static void Register()
        {
            var z = ZRoutedRpc.instance;
            if (z == null || ReferenceEquals(z, registeredOn))
            {
                return;
            }

            // Each handler ignores the sender argument and acts on this peer's objects or its
            // local player.
            z.Register<ZDOID, float>(BleedRpc, (_, id, tick) => OnBleed(id, tick));
            z.Register<float>(LeechRpc, (_, dealt) => OnLeech(dealt));
            z.Register<float>(LeechSpellRpc, (_, dealt) => OnLeechSpell(dealt));
            z.Register<float, bool, ZPackage>(LeechTargetRpc, (_, dealt, spell, p) => OnLeechTarget(dealt, spell, p));
            // The damage kind travels as an int and is cast back to DmgType here. The packed
            // target subjects are unpacked and expanded before LeechKind uses them.
            z.Register<float, int, ZPackage>(LeechKindRpc, (_, dealt, kind, p) =>
            {
                // The amount comes from another peer, so it is clamped before it is used.
                LeechKind(Mathf.Min(dealt, 100000f), (DmgType)kind, TargetSubjects.Unpack(p).Slotted());
            });
            z.Register<float>(EitrRpc, (_, amt) => OnEitr(amt));
            // Find can return null here when the character is not loaded on this peer.
            z.Register<ZDOID>(CritRpc, (_, id) => DamageNumbers.Crit(Find(id)));
            registeredOn = z;
        }

        /// <summary>
        /// Returns null when there is no scene, no instance for the id, or no Character on it. The
        /// implicit Unity bool check also treats a destroyed object as missing.
        /// </summary>
        static Character Find(ZDOID id)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            return go ? go.GetComponent<Character>() : null;
        }

        /// <summary>
        /// The owner shows the crit number directly; any other peer forwards the target's ZDOID to
        /// the owner's peer, which resolves it with Find.
        /// </summary>
        public static void MarkCrit(Character target)
        {
            if (target == null || !target.m_nview || !target.m_nview.IsValid())
            {
                return;
            }

            if (target.m_nview.IsOwner())
            {
                DamageNumbers.Crit(target);
                return;
            }

            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(target.m_nview.GetZDO().GetOwner(), CritRpc, target.GetZDOID());
        }

        /// <summary>
        /// Ticks of zero or less are ignored. The attacker is kept only on the local path, because
        /// the RPC carries just the id and amount, so a remote owner applies the bleed with no
        /// attacker.
        /// </summary>
        public static void BleedTick(Character target, float tick, Player from)
        {
            if (target == null || !target.m_nview || !target.m_nview.IsValid() || tick <= 0f)
            {
                return;
            }

            if (target.m_nview.IsOwner())
            {
                ApplyBleed(target, tick, from);
                return;
            }

            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(target.m_nview.GetZDO().GetOwner(), BleedRpc, target.GetZDOID(), tick);
        }

        static void OnBleed(ZDOID id, float tick)
        {
            var c = Find(id);
            // Ownership is checked again on arrival, because only the owner applies the damage in
            // this path.
            if (c == null || c.IsDead() || !c.m_nview.IsOwner())
            {
                return;
            }

            // The amount comes from another peer, so it is clamped to 100000 first.
            ApplyBleed(c, Mathf.Min(tick, 100000f), null);
        }

        /// <summary>
        /// Builds a slash-only hit at the target's centre. Combat.BleedTick stays true for the
        /// whole ApplyDamage call, so the leech prefix below skips the tick, and the finally block
        /// resets the flag even if ApplyDamage throws.
        /// </summary>
        static void ApplyBleed(Character c, float tick, Player from)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = tick;
            hit.m_point = c.GetCenterPoint();
            if (from != null)
            {
                hit.SetAttacker(from);
            }

            Combat.BleedTick = true;
            try
            {
                c.ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
            }
            finally
            {
                Combat.BleedTick = false;
            }
        }

        // The physical share of a weapon hit's damage; a spell, or a hit that is missing, counts in full.
        internal static float LeechShare(HitData hit, bool spell)
        {
            if (spell || hit == null)
            {
                return 1f;
            }

            // Negative components count as zero. Example: blunt 30 and fire 10 give earning 30 out
            // of a total of 40, a share of 0.75. A hit with no total damage earns 0.
            var d = hit.m_damage;
            var earning = Mathf.Max(0f, d.m_blunt) + Mathf.Max(0f, d.m_slash) + Mathf.Max(0f, d.m_pierce);
            var dealt = d.GetTotalDamage();
            return dealt > 0f ? Mathf.Clamp01(earning / dealt) : 0f;
        }

        /// <summary>
        /// These three handlers clamp the remote amount to 100000 before passing it to Leech.
        /// </summary>
        static void OnLeech(float dealt) { Leech(Mathf.Min(dealt, 100000f), false); }

        static void OnLeechSpell(float dealt) { Leech(Mathf.Min(dealt, 100000f), true); }

        static void OnLeechTarget(float dealt, bool spell, ZPackage targets) { Leech(Mathf.Min(dealt, 100000f), spell, TargetSubjects.Unpack(targets).Slotted()); }

        /// <summary>
        /// Example: a rate of 0.02 with a LeechRatePct bonus of 0.5 gives 0.03. A bonus of -0.95
        /// would give 0.05, but the multiplier is floored at 0.1, so the result is 0.002.
        /// </summary>
        static float LeechPerInstance
        {
            get
            {
                var rate = LeechRate != null ? Mathf.Max(0.001f, LeechRate.Value) : 0.02f;
                var bonus = Progress.Current?.Stats?.Get(Stat.LeechRatePct) ?? 0f;
                return rate * Mathf.Max(0.1f, 1f + bonus);
            }
        }

        static float LeechCeiling => LeechCap != null ? Mathf.Max(0f, LeechCap.Value) : 0.2f;

        /// <summary>
        /// Turns damage dealt into queued drains for the local player. Spell hits combine
        /// SpellLifestealPct with the LifestealPct rows that name spells; weapon hits use
        /// LifestealPct. Both then add the ResourceLeechPct rows scoped to health. Eitr is worked
        /// out on its own from the ResourceLeechPct rows scoped to eitr.
        /// </summary>
        static void Leech(float dealt, bool spell, Subjects targets = default)
        {
            var p = Player.m_localPlayer;
            var s = Progress.Current?.Stats;
            if (!p || s == null || p.IsDead())
            {
                return;
            }

            var scope = spell ? s.Get(Stat.SpellLifestealPct, targets) + SpellRows(s, targets) : s.Get(Stat.LifestealPct, targets);

            scope += s.Get(Stat.ResourceLeechPct, Into(targets, Subject.OfHealth));

            var share = dealt * scope;
            // LeechMore scales only a positive share, so zero or negative scopes queue nothing.
            if (share > 0f)
            {
                share *= Berserker.LeechMore(p, s);
            }

            // A drain stores an absolute amount. How fast it is paid is decided each frame from
            // the maximum health, so a drain queued at full health would have nothing to fill, and
            // none is queued then.
            if (share > 0f && p.GetHealth() < p.GetMaxHealth())
            {
                (spell ? leechSpell : leechBody).Add(new Drain { Left = share });
            }

            var eitr = dealt * s.Get(Stat.ResourceLeechPct, Into(targets, Subject.OfEitr));
            if (eitr > 0f && p.GetEitr() < p.GetMaxEitr())
            {
                leechEitr.Add(new Drain { Left = eitr });
            }
        }

        // The elemental forms a weapon hit is split into for leech.
        static readonly DmgType[] LeechKinds = { DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit };

        /// <summary>
        /// Leech for one elemental form of a weapon hit. The element's subject is added to the
        /// targets, and only the option sets that name both the resource and this element count. So
        /// rows that don't mention the element are ignored here; the physical part is handled by
        /// Leech instead.
        /// </summary>
        static void LeechKind(float dealt, DmgType kind, Subjects targets)
        {
            var p = Player.m_localPlayer;
            var s = Progress.Current?.Stats;
            if (!p || s == null || p.IsDead() || dealt <= 0f)
            {
                return;
            }

            var chip = DamageModel.SubjectOf(kind);
            var wide = targets;
            wide.Add(chip);

            // The filter on chip keeps only the option sets that contain this element, on top of
            // the resource filter inside Into.
            var body = dealt * s.Get(Stat.ResourceLeechPct, Into(wide, Subject.OfHealth).Where(o => System.Array.IndexOf(o, chip) >= 0));

            var eitr = dealt * s.Get(Stat.ResourceLeechPct, Into(wide, Subject.OfEitr).Where(o => System.Array.IndexOf(o, chip) >= 0));

            if (body > 0f)
            {
                // When LeechToShield applies to this element, the health amount goes to the shield
                // queue instead and never to health, even if health is missing.
                if (s.Get(Stat.LeechToShield, Subjects.Of(chip).Slotted()) > 0f)
                {
                    if (EnergyShield.Current < EnergyShield.Max)
                    {
                        leechShield.Add(new Drain { Left = body });
                    }
                }
                else if (p.GetHealth() < p.GetMaxHealth())
                {
                    leechBody.Add(new Drain { Left = body });
                }
            }

            if (eitr > 0f && p.GetEitr() < p.GetMaxEitr())
            {
                leechEitr.Add(new Drain { Left = eitr });
            }
        }

        internal static int ShieldDrains => leechShield.Count;

        // Lets tests call LeechKind directly, without an RPC.
        internal static void TestLeechKind(float dealt, DmgType kind) { LeechKind(dealt, kind, Subjects.None.Slotted()); }

        /// <summary>
        /// Adds the resource to the targets, expands them with Slotted, and keeps only the arrays
        /// that contain the resource. Stat rows are then counted only when they are scoped to that
        /// resource.
        /// </summary>
        static Subjects Into(Subjects targets, Subject resource)
        {
            Subjects s = targets;
            s.Add(resource);
            return s.Slotted().Where(o => System.Array.IndexOf(o, resource) >= 0);
        }

        // General lifesteal rows, restricted to those that name spells.
        static float SpellRows(StatSet s, Subjects targets)
        {
            Subjects t = targets;
            t.Add(Subject.Spell);
            return s.Get(Stat.LifestealPct, t.Slotted().Where(o => System.Array.IndexOf(o, Subject.Spell) >= 0));
        }

        // Body and spell drains share one ceiling, scaled down together when they would exceed it.
        static float Pull(float rate, float dt, float ceiling)
        {
            var n = leechBody.Count + leechSpell.Count;
            if (n == 0 || dt <= 0f || rate <= 0f)
            {
                return 0f;
            }

            var scale = ceiling > 0f && rate * n > ceiling ? ceiling / (rate * n) : 1f;
            return Take(leechBody, rate * scale * dt) + Take(leechSpell, rate * scale * dt);
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt doesn't skip the next drain. Each drain gives
        /// min(Left, step), and a drain with 0.0001 or less left is removed. The result is the
        /// total taken, which callers cap to the room left.
        /// </summary>
        static float Take(List<Drain> pool, float step)
        {
            var pulled = 0f;
            for (var i = pool.Count - 1; i >= 0; i--)
            {
                var d = pool[i];
                var ticks = Mathf.Min(d.Left, step);
                d.Left -= ticks;
                pulled += ticks;
                if (d.Left <= 0.0001f)
                {
                    pool.RemoveAt(i);
                }
            }

            return pulled;
        }

        /// <summary>
        /// Drops every pending drain in all four queues; Player_Update_Leech calls it when the
        /// local player is dead.
        /// </summary>
        public static void ForgetLeech()
        {
            leechBody.Clear();
            leechSpell.Clear();
            leechEitr.Clear();
            leechShield.Clear();
        }

        /// <summary>
        /// Amounts of zero or less are ignored. The local player gets eitr at once; for anyone else
        /// the amount is routed to the owner of that player's ZDO, and nothing is sent when the
        /// view or ZDO is missing.
        /// </summary>
        public static void GrantEitr(Player to, float amount)
        {
            if (to == null || amount <= 0f)
            {
                return;
            }

            if (to == Player.m_localPlayer)
            {
                to.AddEitr(amount);
                return;
            }

            var z = to.m_nview != null && to.m_nview.IsValid() ? to.m_nview.GetZDO() : null;
            if (z == null)
            {
                return;
            }

            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(z.GetOwner(), EitrRpc, amount);
        }

        /// <summary>
        /// The eitr goes to this peer's local player, not looked up by id, and is capped at 1000
        /// per message.
        /// </summary>
        static void OnEitr(float amount)
        {
            var p = Player.m_localPlayer;
            if (p && !p.IsDead())
            {
                p.AddEitr(Mathf.Min(amount, 1000f));
            }
        }

        // Counts the burning, frost and lightning effects on the target.
        public static int ElementalAilments(Character c)
        {
            // Goes through Has, so remote characters are read from the owner's ZDO mask; the
            // result is 0 to 3.
            return (Has(c, SEMan.s_statusEffectBurning) ? 1 : 0) + (Has(c, SEMan.s_statusEffectFrost) ? 1 : 0) + (Has(c, SEMan.s_statusEffectLightning) ? 1 : 0);
        }

        // Bitmask of ailments the owner writes to the ZDO, so that other peers can read them.
        const string AilKey = "pt_ail";
        /// <summary>
        /// One bit per ailment in the pt_ail int. Has maps six of these from status hashes;
        /// Bleeding is read only by IsBleeding, since bleeding is tracked by Combat rather than by
        /// a status effect hash.
        /// </summary>
        const int Burning = 1, Poisoned = 2, Frozen = 4, Wet = 8, Bleeding = 16, Immobilized = 32, Shocked = 64;

        /// <summary>
        /// The owner, or a character without a valid view, asks Combat directly. Other peers test
        /// bit 16 of the ZDO mask, which reads as not bleeding until the owner has written it.
        /// </summary>
        public static bool IsBleeding(Character target)
        {
            if (target == null)
            {
                return false;
            }

            if (target.m_nview == null || !target.m_nview.IsValid() || target.m_nview.IsOwner())
            {
                return Combat.Bleeding(target);
            }

            return (target.m_nview.GetZDO().GetInt(AilKey, 0) & Bleeding) != 0;
        }

        /// <summary>
        /// The owner reads its own SEMan. Other peers map the hash to a mask bit, for example frost
        /// to 4, and read the ZDO. Hashes with no bit fall back to the local SEMan.
        /// </summary>
        public static bool Has(Character c, int hash)
        {
            if (c == null)
            {
                return false;
            }

            // An unowned enemy's client copy of its SEMan can hold a rumour the owner has already retracted.
            var se = c.GetSEMan();
            if (c.m_nview == null || !c.m_nview.IsValid() || c.m_nview.IsOwner())
            {
                return se != null && se.HaveStatusEffect(hash);
            }

            var bit = hash == SEMan.s_statusEffectBurning ? Burning
                : hash == SEMan.s_statusEffectPoison ? Poisoned
                : hash == SEMan.s_statusEffectFrost ? Frozen
                : hash == SEMan.s_statusEffectWet ? Wet
                : hash == Immobilize.Hash ? Immobilized
                : hash == SEMan.s_statusEffectLightning ? Shocked
                : 0;
            if (bit == 0)
            {
                return se != null && se.HaveStatusEffect(hash);
            }

            return (c.m_nview.GetZDO().GetInt(AilKey, 0) & bit) != 0;
        }

        /// <summary>
        /// The prefix stores the attacker for the leech patch to read, and the finalizer clears it
        /// even if RPC_Damage throws. ApplyDamage calls made outside a damage RPC therefore see no
        /// attacker and don't leech.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class RPC_Damage_Context
        {
            static void Prefix(HitData hit) { rpcAttacker = hit?.GetAttacker(); }

            [HarmonyFinalizer]
            static void Finalizer() { rpcAttacker = null; }
        }

        /// <summary>
        /// Carries data from the ApplyDamage prefix to its postfix: attacker, spell flag, target
        /// health before the hit, target subjects, per-element fractions (null when none) and the
        /// physical share.
        /// </summary>
        sealed class Sip
        {
            public Player From; public bool Spell; public float Health;
            public Subjects Scope;
            public float[] Kinds;
            public float Share = 1f;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class ApplyDamage_Leech
        {
            /// <summary>
            /// Only hits from a player against a different, living character qualify. Hits with no
            /// skill, or with no skill raise, are skipped as well.
            /// </summary>
            static void Prefix(Character __instance, HitData hit, out Sip __state)
            {
                __state = null;
                var p = rpcAttacker as Player;
                if (p == null || hit == null || __instance == null || p == __instance || __instance.IsDead())
                {
                    return;
                }

                // Bleed ticks and echoed hits do not leech.
                if (Combat.BleedTick || Combat.Echo.Is(hit))
                {
                    return;
                }

                if (hit.m_skill == Skills.SkillType.None || hit.m_skillRaiseAmount <= 0f)
                {
                    return;
                }

                // Thorns damage does not leech.
                if (Combat.Thorns.IsHit(hit))
                {
                    return;
                }

                __state = new Sip
                {
                    From = p,
                    Spell = CombatCategories.For(hit.m_skill, hit.m_ranged) == CombatCategory.Spell,
                    Scope = TargetSubjects.Of(__instance, hit),
                    Health = __instance.GetHealth()
                };
                // Spell hits get a share of 1; weapon hits get their physical fraction.
                __state.Share = LeechShare(hit, __state.Spell);

                // For weapon hits, the fraction of the damage that each elemental form makes up.
                if (!__state.Spell)
                {
                    var total = hit.m_damage.GetTotalDamage();
                    var d = hit.m_damage;
                    if (total > 0f)
                    {
                        var kinds = new float[LeechKinds.Length];
                        var any = false;
                        for (var i = 0; i < kinds.Length; i++)
                        {
                            // DamageModel.Get reads one form from the damage copy. Example: 10
                            // fire out of a total of 50 gives 0.2. Negative values count as zero,
                            // and the fraction is clamped to 0–1.
                            kinds[i] = Mathf.Clamp01(Mathf.Max(0f, DamageModel.Get(ref d, LeechKinds[i])) / total);
                            any |= kinds[i] > 0f;
                        }

                        if (any)
                        {
                            __state.Kinds = kinds;
                        }
                    }
                }

                // A hit with no physical share and no elemental fractions leaves __state null, so
                // the postfix returns at once.
                if (__state.Share <= 0f && __state.Kinds == null)
                {
                    __state = null;
                }
            }

            static void Postfix(Character __instance, Sip __state)
            {
                if (__state == null || __instance == null)
                {
                    return;
                }

                // Measured as health before minus health after, so it reflects what ApplyDamage
                // actually removed rather than the raw hit numbers. Zero or less leeches nothing.
                var dealt = __state.Health - __instance.GetHealth();

                // Each elemental form leeches on its own, sent to the attacker's owner when the attacker is remote.
                if (dealt > 0f && __state.Kinds != null)
                {
                    var p = __state.From;
                    var z = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
                    for (var i = 0; i < LeechKinds.Length; i++)
                    {
                        if (__state.Kinds[i] <= 0f)
                        {
                            continue;
                        }

                        // Example: 40 health lost with a fire fraction of 0.2 gives 8 for fire
                        // leech.
                        var k = dealt * __state.Kinds[i];
                        if (p == Player.m_localPlayer)
                        {
                            LeechKind(k, LeechKinds[i], __state.Scope.Slotted());
                        }
                        else if (z != null)
                        {
                            Register();
                            ZRoutedRpc.instance?.InvokeRoutedRPC(z.GetOwner(), LeechKindRpc, k, (int)LeechKinds[i], TargetSubjects.Pack(__state.Scope));
                        }
                    }
                }

                // The elemental parts above used the full loss; the physical part uses the share.
                // Example: 40 lost with a share of 0.75 gives 30.
                dealt *= __state.Share;
                if (dealt <= 0f)
                {
                    return;
                }

                var c = __instance;
                var d = dealt;
                // The message is built in a lambda that captures the local copies c and d.
                DebugBus.Emit(DebugBus.Channel.Damage, () => $"  снято с {Localization.instance.Localize(c.m_name)}: {d:0.#} (по убыли здоровья)");

                var pOwner = __state.From;

                // A local attacker leeches at once; otherwise the amount, spell flag and packed
                // subjects are routed to the owner of the attacker's ZDO.
                if (ReferenceEquals(pOwner, Player.m_localPlayer))
                {
                    Leech(dealt, __state.Spell, __state.Scope);
                    return;
                }

                var z2 = pOwner.m_nview != null && pOwner.m_nview.IsValid() ? pOwner.m_nview.GetZDO() : null;
                if (z2 == null)
                {
                    return;
                }

                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(z2.GetOwner(), LeechTargetRpc, dealt, __state.Spell, TargetSubjects.Pack(__state.Scope));
            }
        }

        /// <summary>
        /// A class, so the change to Left in Take updates the entry held in the list.
        /// </summary>
        sealed class Drain
        {
            public float Left;
        }

        // Pays out the queued eitr, shield and health drains for the local player each frame.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Player_Update_Leech
        {
            /// <summary>
            /// Only the local player's own update pays drains. Death clears every queue, so nothing
            /// carries over.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return;
                }

                if (__instance.IsDead())
                {
                    DamageNet.ForgetLeech();
                    return;
                }

                if (DamageNet.leechEitr.Count > 0)
                {
                    var maxEitr = ((Character)__instance).GetMaxEitr();
                    var eitrRoom = maxEitr - __instance.GetEitr();
                    // No room clears the eitr queue instead of keeping it.
                    if (eitrRoom <= 0f)
                    {
                        DamageNet.leechEitr.Clear();
                    }
                    else
                    {
                        var eitrActive = DamageNet.leechEitr.Count;
                        var eitrStep = maxEitr * DamageNet.LeechPerInstance;
                        var eitrCap = maxEitr * DamageNet.LeechCeiling;
                        // Example: max eitr 100 and LeechPerInstance 0.02 give 2 per second per
                        // drain. With a ceiling of 20, fifteen drains want 30, so the scale is
                        // 0.667. Any amount taken from the drains beyond the room left is not
                        // granted.
                        var eitrScale = eitrCap > 0f && eitrStep * eitrActive > eitrCap ? eitrCap / (eitrStep * eitrActive) : 1f;
                        var granted = Mathf.Min(eitrRoom, DamageNet.Take(DamageNet.leechEitr, eitrStep * eitrScale * Time.deltaTime));
                        if (granted > 0f)
                        {
                            __instance.AddEitr(granted);
                        }
                    }
                }

                if (DamageNet.leechShield.Count > 0)
                {
                    var capacity = EnergyShield.Max;
                    var room = capacity - EnergyShield.Current;
                    // A full shield, or one with no capacity, drops the shield drains.
                    if (room <= 0f || capacity <= 0f)
                    {
                        DamageNet.leechShield.Clear();
                    }
                    else
                    {
                        var n = DamageNet.leechShield.Count;
                        var step = capacity * DamageNet.LeechPerInstance;
                        var cap = capacity * DamageNet.LeechCeiling;
                        // Same scaling as eitr, measured against the shield capacity.
                        var scale = cap > 0f && step * n > cap ? cap / (step * n) : 1f;
                        var granted = Mathf.Min(room, DamageNet.Take(DamageNet.leechShield, step * scale * Time.deltaTime));
                        if (granted > 0f)
                        {
                            EnergyShield.Feed(granted);
                        }
                    }
                }

                // Eitr and shield were handled above, so this return only skips the health step.
                if (DamageNet.leechBody.Count == 0 && DamageNet.leechSpell.Count == 0)
                {
                    return;
                }

                var max = __instance.GetMaxHealth();

                var room2 = max - __instance.GetHealth();
                if (room2 <= 0f)
                {
                    // Full health clears only the health drains; eitr and shield keep their own
                    // queues.
                    DamageNet.leechBody.Clear();
                    DamageNet.leechSpell.Clear();
                    return;
                }

                // Rate and ceiling scale with max health; Pull returns what the body and spell
                // drains paid this frame, capped to the missing health.
                var refund = Mathf.Min(room2, DamageNet.Pull(max * DamageNet.LeechPerInstance, Time.deltaTime, max * DamageNet.LeechCeiling));
                if (refund > 0f)
                {
                    __instance.Heal(refund, false);
                }
            }
        }

        // The last ailment mask written for each SEMan, so the ZDO is only written when it changes.
        sealed class Mask
        {
            /// <summary>
            /// Starts at -1, which no mask value can equal, so the first update always writes, even
            /// a mask of 0.
            /// </summary>
            public int Value = -1;
        }

        /// <summary>
        /// Keyed weakly by SEMan, so an entry goes away once its SEMan is collected.
        /// </summary>
        readonly static ConditionalWeakTable<SEMan, Mask> written = new ConditionalWeakTable<SEMan, Mask>();

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
        static class SEMan_Update
        {
            /// <summary>
            /// Builds the current ailment word and writes it to the ZDO only when it differs from
            /// the last one written for this SEMan, which saves repeated writes every frame.
            /// </summary>
            static void Postfix(SEMan __instance, ZDO zdo)
            {
                if (zdo == null || __instance == null)
                {
                    return;
                }

                var word = (__instance.HaveStatusEffect(SEMan.s_statusEffectBurning) ? Burning : 0)
                    | (__instance.HaveStatusEffect(SEMan.s_statusEffectPoison) ? Poisoned : 0)
                    | (__instance.HaveStatusEffect(SEMan.s_statusEffectFrost) ? Frozen : 0)
                    | (__instance.HaveStatusEffect(SEMan.s_statusEffectWet) ? Wet : 0)
                    | (Combat.Bleeding(__instance.m_character) ? Bleeding : 0)
                    | (__instance.HaveStatusEffect(Immobilize.Hash) ? Immobilized : 0)
                    | (__instance.HaveStatusEffect(SEMan.s_statusEffectLightning) ? Shocked : 0);
                var mask = written.GetValue(__instance, _ => new Mask());
                if (mask.Value == word)
                {
                    return;
                }

                mask.Value = word;
                zdo.Set(AilKey, word);
            }
        }
    }
}
