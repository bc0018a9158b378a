/*
 * Shock raises the damage a character takes by the potency of its strongest unexpired claim. On
 * the owner of the target's net view, Apply adds a claim to a per-character list, extends the
 * lightning status effect, puts the target on the watched list and publishes the strongest potency
 * and its expiry to the ZDO. Step prunes expired claims and republishes, throttled to one write
 * every 0.1 s. Current reads the list on the owner and the ZDO fields elsewhere. The ApplyDamage
 * prefix multiplies damage by 1 + potency and records that factor, which the stagger prefix
 * divides back out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Шок: цель получает больше урона на величину сильнейшего действующего claim.
    // Владелец цели держит список claim-ов и публикует сильнейший в ZDO,
    // остальные клиенты читают поле.
    public static class ShockAilment
    {
        /// <summary>
        /// Owner is a player ID, or 0 when there is no player or the claim was restored from the
        /// ZDO. Potency is a fraction, so 0.3 means +30%. Until is in local Time.time.
        /// </summary>
        public struct Claim
        {
            public long Owner;
            public float Potency;
            public float Until;
        }

        // Не больше восьми claim-ов; при переполнении выселяется слабейший.
        public const int MaxClaims = 8;
        /// <summary>
        /// Potency of the strongest claim as published by the owner.
        /// </summary>
        const string ZKey = "pt_shock";
        /// <summary>
        /// Expiry in network seconds, because Time.time differs between clients.
        /// </summary>
        const string ZUntil = "pt_shock_u";

        /// <summary>
        /// Keyed weakly, so each list goes away with its character.
        /// </summary>
        readonly static ConditionalWeakTable<Character, List<Claim>> table = new ConditionalWeakTable<Character, List<Claim>>();
        /// <summary>
        /// Strong references to the characters that Step must service; they are removed when
        /// expired, lost or no longer owned.
        /// </summary>
        readonly static List<Character> watched = new List<Character>();
        /// <summary>
        /// Per character: last published potency, last published local expiry, and the local time
        /// of that write.
        /// </summary>
        readonly static ConditionalWeakTable<Character, float[]> sent = new ConditionalWeakTable<Character, float[]>();
        /// <summary>
        /// Factor applied by the ApplyDamage call now running on this thread, or 1. It starts at 0
        /// and returns to 0 after the outermost call.
        /// </summary>
        [ThreadStatic] static float raised;

        /// <summary>
        /// d only gates the result, which must be positive and not NaN. The value is baseShare × (1
        /// + inc) × more, each factor floored at 0, then capped at maximum. Example: 0.1 × 1.5 ×
        /// 1.2 = 0.18.
        /// </summary>
        public static float Potency(float d, float inc, float more, float baseShare, float maximum)
        {
            if (d <= 0f || float.IsNaN(d)) return 0f;
            float built = Mathf.Max(0f, baseShare) * Mathf.Max(0f, 1f + inc) * Mathf.Max(0f, more);
            return built > 0f ? Mathf.Min(built, maximum) : 0f;
        }

        public static float Potency(float d, float inc, float more)
            => Potency(d, inc, more, Tunables.Of("shock.base"), Tunables.Of("shock.maximum"));

        /// <summary>
        /// Base max health, at least 1, times Ailments.Full, which is floored at 0.0001; a null
        /// target gives 0.
        /// </summary>
        public static float Threshold(Character target)
            => target == null ? 0f : Mathf.Max(1f, EnemyDifficulty.BaseMaxHealth(target)) * Mathf.Max(0.0001f, Ailments.Full);

        public static float EffectInc(Player from, HitData hit = null)
        {
            // Общий и семейный increased суммируются.
            return ElementalBonuses.ReadInc(from, Stat.AilmentEffectPct)
                + ElementalBonuses.ReadInc(from, Stat.AilmentEffectPct, Subject.Shock)
                + ElementalBonuses.ReadInc(from, Stat.AilmentDamagePct, Subject.Shock)
                + CrossAilments.Read(hit, Stat.AilmentDamagePct, Subject.Shock);
        }

        public static float EffectMore(Player from)
        {
            // Общий и семейный more — раздельные множители.
            return (1f + ElementalBonuses.ReadMore(from, Stat.AilmentEffectPct))
                * (1f + ElementalBonuses.ReadMore(from, Stat.AilmentEffectPct, Subject.Shock))
                * (1f + ElementalBonuses.ReadMore(from, Stat.AilmentDamagePct, Subject.Shock));
        }

        public static float Seconds(Player from, HitData hit = null)
        {
            float percent = ElementalBonuses.Read(from, Stat.AilmentDurationPct)
                + ElementalBonuses.Read(from, Stat.StatusDurationPct)
                + ElementalBonuses.Read(from, Stat.AilmentDurationPct, Subject.Shock)
                + CrossAilments.Read(hit, Stat.AilmentDurationPct, Subject.Shock);
            // The summed percent bonuses go through EffectDuration.Factor and scale the tunable
            // base duration.
            return Tunables.Of("shock.duration") * EffectDuration.Factor(from, percent);
        }

        /// <summary>
        /// Rejects non-positive potency and claims already expired, then prunes expired ones.
        /// Example: with an existing claim (0.2, until 10), a new (0.1, until 8) is refused, and a
        /// new (0.3, until 12) evicts the old one. On overflow the lowest potency goes; among ties,
        /// the earliest one goes.
        /// </summary>
        public static bool Add(List<Claim> claims, Claim c, float now)
        {
            if (c.Potency <= 0f || c.Until <= now) return false;
            claims.RemoveAll(x => x.Until <= now);
            // Новый claim не принимается, если его перекрывает старый; перекрытые им старые выселяются.
            foreach (var x in claims)
                if (x.Potency >= c.Potency && x.Until >= c.Until) return false;
            claims.RemoveAll(x => x.Potency <= c.Potency && x.Until <= c.Until);
            claims.Add(c);
            if (claims.Count > MaxClaims)
            {
                int weakest = 0;
                for (int i = 1; i < claims.Count; i++)
                    if (claims[i].Potency < claims[weakest].Potency) weakest = i;
                claims.RemoveAt(weakest);
            }
            return true;
        }

        /// <summary>
        /// Index of the highest-potency unexpired claim, or -1 when there is none; ties keep the
        /// earliest.
        /// </summary>
        public static int Strongest(List<Claim> claims, float now)
        {
            int best = -1;
            for (int i = 0; i < claims.Count; i++)
                if (claims[i].Until > now && (best < 0 || claims[i].Potency > claims[best].Potency)) best = i;
            return best;
        }

        public static float Acting(List<Claim> claims, float now)
        {
            int i = Strongest(claims, now);
            return i < 0 ? 0f : claims[i].Potency;
        }

        /// <summary>
        /// Network time when ZNet exists, otherwise local time.
        /// </summary>
        static double NetNow => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>
        /// Creates the list lazily. It is seeded from the ZDO as one Owner-0 claim, with the
        /// remaining network time turned into local time. Example: ZUntil 105, NetNow 100,
        /// Time.time 40 gives Until 45.
        /// </summary>
        static List<Claim> Claims(Character c)
        {
            if (table.TryGetValue(c, out var l)) return l;
            l = new List<Claim>();
            var zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo != null)
            {
                float p = zdo.GetFloat(ZKey, 0f);
                float rest = (float)(zdo.GetFloat(ZUntil, 0f) - NetNow);
                if (p > 0f && rest > 0f) l.Add(new Claim { Owner = 0, Potency = p, Until = Time.time + rest });
            }
            table.Add(c, l);
            return l;
        }

        public static float Current(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.IsDead()) return 0f;
            if (c.m_nview.IsOwner())
            {
                if (!table.TryGetValue(c, out var l))
                {
                    // Claim-ов в памяти ещё нет: поднимаем их из ZDO.
                    var zdo = c.m_nview.GetZDO();
                    // With no list and no published potency, returns without allocating.
                    if (zdo == null || zdo.GetFloat(ZKey, 0f) <= 0f) return 0f;
                    l = Claims(c);
                }
                if (l.Count == 0) return 0f;
                var sem = c.GetSEMan();
                // When the lightning status has ended, the claims are dropped and zeros are
                // published.
                if (sem != null && !sem.HaveStatusEffect(SEMan.s_statusEffectLightning))
                {
                    l.Clear();
                    Publish(c, l, true);
                    return 0f;
                }
                return Acting(l, Time.time);
            }
            var ours = c.m_nview.GetZDO();
            if (ours == null) return 0f;
            float v = ours.GetFloat(ZKey, 0f);
            // Remote readers trust the published potency only before its network expiry.
            return v > 0f && NetNow < ours.GetFloat(ZUntil, 0f) ? v : 0f;
        }

        public static bool Apply(Character target, Player from, float potency, float seconds, short variant = -1)
        {
            if (target == null || target.IsDead() || potency <= 0f || seconds <= 0f) return false;
            // Only the owner keeps claims.
            if (target.m_nview == null || !target.m_nview.IsValid() || !target.m_nview.IsOwner()) return false;
            var list = Claims(target);
            var sem = target.GetSEMan();
            // Claims left over from an ended lightning effect do not stack with the new one.
            if (sem != null && !sem.HaveStatusEffect(SEMan.s_statusEffectLightning)) list.Clear();
            var claim = new Claim
            {
                Owner = from != null ? from.GetPlayerID() : 0L,
                Potency = potency,
                Until = Time.time + seconds
            };
            // A rejected claim fires no event, gauge update or publish.
            if (!Add(list, claim, Time.time)) return false;
            EventNet.Mark(from, Trigger.Shock);
            AilmentGauges.PassShock(target, variant);
            var status = sem?.GetStatusEffect(SEMan.s_statusEffectLightning);
            if (status != null)
            {
                // Видимый эффект продлевается до конца самого долгого claim.
                float most = 0f;
                foreach (var x in list) most = Mathf.Max(most, x.Until - Time.time);
                // Sets the effect's lifetime to its current duration plus the longest remaining
                // claim time.
                status.m_ttl = status.GetDuration() + most;
            }
            // Step can now prune this target and republish it.
            if (!watched.Contains(target)) watched.Add(target);
            Publish(target, list, true);
            DebugBus.Emit(DebugBus.Channel.Ailments, () => string.Format(
                "{0}: шок {1:0.#}% на {2:0.#} с (действует {3:0.#}%)",
                Localization.instance.Localize(target.m_name), potency * 100f, seconds, Acting(list, Time.time) * 100f));
            return true;
        }

        public static bool FromHit(Character target, Player from, float reference, HitData hit, short variant)
        {
            // reference acts only as the positive gate inside Potency.
            float stored = Potency(reference, EffectInc(from, hit), EffectMore(from));
            if (stored <= 0f) return false;
            // Проверяем до Apply: после него шок уже на цели.
            bool fleshCandidate = StormLord.FleshCandidate(target, from, hit);
            bool ok = Apply(target, from, stored, Seconds(from, hit), variant);
            // Runs only when the shock landed and the target qualified before it.
            if (ok && fleshCandidate) StormLord.FirstShock(target, from);
            return ok;
        }

        // Без попадания: hit не передаётся.
        public static bool FromPower(Character target, Player from, float perSecond, short variant = -1)
            => FromHit(target, from, perSecond, null, variant);

        // Отладка: (potency, остаток секунд) сильнейшего claim, иначе false.
        public static bool Strongest(Character c, out float potency, out float seconds)
            => Strongest(c, out potency, out seconds, out _);

        // То же с владельцем сильнейшего claim.
        public static bool Strongest(Character c, out float potency, out float seconds, out long owner)
        {
            // Zeroed first, so a false return leaves zeros.
            potency = 0f; seconds = 0f; owner = 0L;
            // Reads only the in-memory list, which is created on the owner's paths; it never falls
            // back to the ZDO.
            if (c == null || !table.TryGetValue(c, out var l)) return false;
            int i = Strongest(l, Time.time);
            if (i < 0) return false;
            potency = l[i].Potency; seconds = l[i].Until - Time.time; owner = l[i].Owner;
            return true;
        }

        public static void Clear(Character c)
        {
            if (c == null || !table.TryGetValue(c, out var l)) return;
            // The forced publish writes zeros at once, with no 0.1 s throttle.
            l.Clear();
            Publish(c, l, true);
        }

        /// <summary>
        /// A non-forced call within 0.1 s of the last write is skipped. Any call is skipped when
        /// the potency and expiry are unchanged.
        /// </summary>
        static void Publish(Character c, List<Claim> list, bool force)
        {
            var nv = c?.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var last = sent.GetValue(c, _ => new float[3]);
            int i = Strongest(list, Time.time);
            float p = i < 0 ? 0f : list[i].Potency, until = i < 0 ? 0f : list[i].Until;
            if (!force && Time.time - last[2] < 0.1f) return;
            // В ZDO пишутся только изменившиеся значения.
            if (Mathf.Approximately(last[0], p) && Mathf.Approximately(last[1], until)) return;
            var zdo = nv.GetZDO();
            if (zdo == null) return;
            zdo.Set(ZKey, p);
            // Local expiry goes to network time: Time.time 40, until 45, NetNow 100 gives 105. The
            // value is 0 when no claim acts.
            zdo.Set(ZUntil, i < 0 ? 0f : (float)(NetNow + (until - Time.time)));
            // The throttle time updates only on a real write.
            last[0] = p; last[1] = until; last[2] = Time.time;
        }

        // Владелец чистит истёкшие claim-ы и публикует сильнейший; остальные читают поле.
        public static void Step()
        {
            if (watched.Count == 0) return;
            // Walks backwards so RemoveAt keeps the remaining indices valid.
            for (int i = watched.Count - 1; i >= 0; i--)
            {
                var c = watched[i];
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()
                    || !table.TryGetValue(c, out var l))
                { watched.RemoveAt(i); continue; }
                l.RemoveAll(x => x.Until <= Time.time);
                Publish(c, l, false);
                // If the throttle skipped the final zero write, remote readers still stop at the
                // published expiry.
                if (l.Count == 0) watched.RemoveAt(i);
            }
        }

        // Во сколько шок поднял урон удара.
        static readonly ConditionalWeakTable<HitData, Box> amplified = new ConditionalWeakTable<HitData, Box>();
        /// <summary>
        /// Wraps the float because ConditionalWeakTable needs reference-type values.
        /// </summary>
        sealed class Box
        {
            public float F;
        }

        public static float RaisedBy(HitData hit)
        {
            // Returns 1 for hits that shock did not amplify.
            return hit != null && amplified.TryGetValue(hit, out var box) ? box.F : 1f;
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd
        {
            /// <summary>
            /// The watched list holds strong references, so it is emptied at scene teardown.
            /// </summary>
            static void Postfix() => watched.Clear();
        }

        // Шок поднимает входящий урон цели.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class DamageTaken
        {
            /// <summary>
            /// Higher priority puts this prefix ahead of normal-priority prefixes from other
            /// patches.
            /// </summary>
            [HarmonyPriority(Priority.HigherThanNormal)]
            static void Prefix(Character __instance, HitData hit, out float __state)
            {
                // Saves the outer factor for the Finalizer and starts this call at 1.
                __state = raised;
                raised = 1f;
                // Drops any earlier entry for this HitData; this also keeps Add below from
                // throwing on a duplicate key.
                if (hit != null) amplified.Remove(hit);
                if (__instance == null || hit == null || __instance.IsDead()) return;
                // Урон по себе и край мира не усиливаются.
                if (hit.m_hitType == HitData.HitType.Self || hit.m_hitType == HitData.HitType.EdgeOfWorld) return;
                // No amplification while WintersDebt.Paying is set.
                if (WintersDebt.Paying) return;
                float p = Current(__instance);
                if (p <= 0f) return;
                // Potency 0.25 scales every damage type by 1.25.
                float f = 1f + p;
                hit.m_damage.Modify(f);
                raised = f;
                amplified.Add(hit, new Box { F = f });
            }

            /// <summary>
            /// The Finalizer runs even if ApplyDamage throws, so nested calls unwind to the
            /// caller's factor.
            /// </summary>
            static void Finalizer(float __state) => raised = __state;
        }

        // Урон уже поднят шоком: снимаем этот множитель и кладём свой, по shock.stagger-scale.
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        static class StaggerTaken
        {
            static void Prefix(Character __instance, ref float damage)
            {
                if (__instance == null || damage <= 0f) return;
                float p = Current(__instance);
                // Outside ApplyDamage, raised is back at its starting 0, so undone is 1 and only
                // the stagger factor applies.
                float undone = raised > 0f ? raised : 1f;
                // With no shock and no raise, stagger passes unchanged.
                if (p <= 0f && undone == 1f) return;
                // Example: p 0.25, raised 1.25, scale 0.4 gives 1.1 / 1.25 = 0.88, which is a net
                // 1.1 over the unshocked damage.
                damage *= (1f + p * Mathf.Max(0f, Tunables.Of("shock.stagger-scale"))) / undone;
            }
        }
    }
}
