/*
 * Applies the player's passive-tree combat stats through Harmony patches on blocking, dying and
 * the player's update, plus helpers that other code calls. A thorns response is registered per hit
 * with Begin, updated by RecordBlock while the block resolves, and consumed once by Complete,
 * which deals a counter hit to the attacker scaled by distance. The block postfix raises block and
 * parry events, reflects damage, heals and fires area bursts. While it works it temporarily sets
 * Conditions.NowBlocking and NowParrying and restores them afterwards. Bleeding lives in one
 * static list of Wound records, ticked by Bleed and cleared when the scene is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Shared static state (the wound list, counters, the cached blood effect) lives here, so every
/// caller in the process sees the same wounds and block counts.
/// </summary>
public static class Combat
{
    /// <summary>
    /// Builds thorns hits and tracks one pending response per incoming HitData until Complete or
    /// Take consumes it.
    /// </summary>
    public static class Thorns
    {
        /// <summary>
        /// Distance falloff is full up to 3 m from the enemy's edge and falls linearly to zero at 8
        /// m; at 5.5 m Falloff returns 1 - 0.5 = 0.5.
        /// </summary>
        public const float FullRange = 3f;
        public const float ZeroRange = 8f;
        /// <summary>
        /// Generated hits carry one of these markers in m_skillLevel, with m_skill and
        /// m_skillRaiseAmount zeroed; IsHit needs all three to match before it treats a hit as
        /// thorns.
        /// </summary>
        private const float PhysicalMarker = -314159.25f;
        private const float PoisonMarker = -314160.25f;
        /// <summary>
        /// A ConditionalWeakTable does not keep the HitData alive, so a response whose hit is
        /// collected without Complete simply disappears.
        /// </summary>
        private static readonly ConditionalWeakTable<HitData, Response> pending = new();

        /// <summary>
        /// Per-hit record of who was hit, by whom, with which stats and base damage. Multiplier
        /// starts at 1 and RecordBlock only ever raises it.
        /// </summary>
        internal sealed class Response
        {
            internal readonly Character Defender;
            internal readonly Character Attacker;
            internal readonly StatSet Stats;
            internal readonly float BaseDamage;
            internal bool Parry;
            internal bool Blocked;
            internal float Multiplier = 1f;

            internal Response(Character defender, Character attacker, StatSet stats, float damage)
            {
                Defender = defender;
                Attacker = attacker;
                Stats = stats;
                BaseDamage = damage;
            }
        }

        /// <summary>
        /// A failed block gives 1. Otherwise each factor is 1 unless its condition and stat both
        /// hold, and the larger is returned, so a share changes the result only when it exceeds 1.
        /// </summary>
        internal static float ResponseMultiplier(bool success, bool shield, bool parry, StatSet s)
        {
            if (!success) return 1f;
            float block = shield && s.Has(Stat.ShieldBlockThorns) ? Tunables.Of("thorns.block.share") : 1f;
            float riposte = parry && s.Has(Stat.ParryDoubleThorns) ? Tunables.Of("thorns.riposte.share") : 1f;
            return Mathf.Max(block, riposte);
        }
        internal static bool Pending(HitData hit) => hit != null && pending.TryGetValue(hit, out _);
        /// <summary>
        /// Removing first is required because ConditionalWeakTable.Add throws on an existing key; a
        /// second Begin for the same hit replaces the earlier response.
        /// </summary>
        internal static Response Begin(HitData hit, Character defender, Character attacker, StatSet s, float damage)
        {
            var response = new Response(defender, attacker, s, damage);
            pending.Remove(hit);
            pending.Add(hit, response);
            return response;
        }
        /// <summary>
        /// Does nothing unless Begin registered the hit. Repeated calls keep the highest
        /// multiplier, and Blocked and Parry are only ever set, never cleared.
        /// </summary>
        internal static void RecordBlock(HitData hit, bool success, bool shield, bool parry, StatSet s)
        {
            if (hit != null && pending.TryGetValue(hit, out var response))
            {
                response.Multiplier = Mathf.Max(response.Multiplier, ResponseMultiplier(success, shield, parry, s));
                if (success) response.Blocked = true;
                if (success && parry) response.Parry = true;
            }
        }
        /// <summary>
        /// Removing on read means a response can be consumed once; later Take or Complete calls for
        /// that hit find nothing.
        /// </summary>
        internal static Response Take(HitData hit)
        {
            if (hit == null || !pending.TryGetValue(hit, out var response)) return null;
            pending.Remove(hit);
            return response;
        }
        /// <summary>
        /// Acts only while the table still maps the hit to this exact response, so a second
        /// Complete call, or a response replaced by Begin, returns without dealing damage.
        /// </summary>
        internal static void Complete(HitData hit, Response expected)
        {
            if (expected == null) return;
            Response response = null;
            if (hit != null && pending.TryGetValue(hit, out var current) && ReferenceEquals(current, expected)) response = Take(hit);
            if (!ReferenceEquals(response, expected) || !Alive(response.Attacker) || response.Defender == null) return;
            float fall = Falloff(response.Defender, response.Attacker);
            // Beyond ZeroRange the falloff is 0 and no counter hit is made.
            if (fall <= 0f) return;

            // The saved flags are restored in the outer finally, including on the early return at
            // the multiplier check. Meanwhile stat lookups made during the response see the
            // recorded block and parry state.
            bool blocking = Conditions.NowBlocking;
            bool parrying = Conditions.NowParrying;
            if (response.Blocked)
            {
                Conditions.NowBlocking = true;
                Conditions.NowParrying = response.Parry;
            }
            try
            {
                // The block and parry window base is computed first, then scaled by thorns
                // increases and multipliers scoped to the attacker as target: base 10 with +0.5
                // increase and ×1.2 gives 10 × 1.5 × 1.2 = 18.
                float n = WindowBase(response.Stats, response.BaseDamage, response.Blocked, response.Parry);
                if (response.Stats != null)
                {
                    var subjects = TargetSubjects.Of(response.Attacker, null).Slotted();
                    n = n * Mathf.Max(0f, 1f + response.Stats.Alt(Stat.Thorns, Form.Inc, subjects))
                        * response.Stats.MulOf(Stat.Thorns, subjects);
                }
                // The block multiplier is applied only here, after all scaling, and a non-positive
                // product skips the hit entirely.
                if (n * response.Multiplier <= 0f) return;
                var hd = new HitData();
                Fill(hd, n * response.Multiplier, response.Stats);
                // Falloff scales every damage type after Fill has converted and scaled the amount.
                hd.m_damage.Modify(fall);
                hd.m_point = response.Attacker.GetCenterPoint();
                // The defender is set as the hit's attacker so the damage is credited back to
                // whoever was struck.
                hd.SetAttacker(response.Defender);
                // A parried response uses the larger bleed effect size. The finally block resets
                // ThornFx.Next to 1 even if Damage throws, so the size never leaks into later
                // hits.
                ThornFx.Next = response.Parry ? BleedSize : 1f;
                try { response.Attacker.Damage(hd); }
                finally { ThornFx.Next = 1f; }
                // The poison look comes from the marker that Fill wrote into hd.
                ThornVisuals.Launch(response.Defender, hd.m_point, IsPoison(hd));
            }
            finally
            {
                Conditions.NowBlocking = blocking;
                Conditions.NowParrying = parrying;
            }
        }
        /// <summary>
        /// Pairs each ailment subject with the gauge that ParryAilments fills.
        /// </summary>
        private static readonly (Subject Ailment, AilmentGauges.Kind Gauge)[] ParryKinds =
        {
            (Subject.Chill, AilmentGauges.Kind.Chill),
            (Subject.Burning, AilmentGauges.Kind.Ignite),
            (Subject.Shock, AilmentGauges.Kind.Shock),
            (Subject.Poisoning, AilmentGauges.Kind.Poison),
            (Subject.Bleeding, AilmentGauges.Kind.Bleed),
        };
        /// <summary>
        /// For each ailment, the share of parried damage comes from a stat keyed by that ailment
        /// plus ParryResponse, and ailments with no share are skipped. With 40 parried and a 0.25
        /// share, 10 goes into the gauge, built at the generic plus ailment-specific build rate.
        /// </summary>
        internal static void ParryAilments(Character attacker, float parried, StatSet s, Player p)
        {
            if (parried <= 0f || s == null) return;
            foreach (var pair in ParryKinds)
            {
                var key = Subjects.Of(pair.Ailment, Subject.ParryResponse).Require(pair.Ailment, Subject.ParryResponse);
                float from = s.Get(Stat.FromDamageShare, key);
                if (from <= 0f) continue;
                float build = s.Get(Stat.AilmentBuildPct) + s.Get(Stat.AilmentBuildPct, Subjects.Of(pair.Ailment).Slotted());
                AilmentGauges.Put(attacker, pair.Gauge, parried * from, build, p);
            }
        }
        /// <summary>
        /// A block raises the base to at least Amount(s). A parry then adds parry-only flat thorns
        /// and applies parry-only increase and multiplier. Example: before 10, Amount 15, blocked
        /// gives 15; parry flat 5, increase 0.2, multiplier 1 gives (15 + 5) × 1.2 = 24.
        /// </summary>
        internal static float WindowBase(StatSet s, float before, bool blocked, bool parry)
        {
            float out0 = blocked && s != null ? Mathf.Max(before, Amount(s)) : before;
            if (parry && s != null)
            {
                var parryOnly = Subjects.Of(Subject.ParryResponse).Slotted();
                // When thorns are natively flat, Total already is the flat value; otherwise the
                // flat form is read as an alternate.
                var flat = Attrs.NativeForm(Stat.Thorns) == Form.Flat ? s.Total(Stat.Thorns, parryOnly) : s.Alt(Stat.Thorns, Form.Flat, parryOnly);
                out0 = (out0 + Mathf.Max(0f, flat)) * Mathf.Max(0f, 1f + s.Alt(Stat.Thorns, Form.Inc, parryOnly)) * s.MulOf(Stat.Thorns, parryOnly);
            }
            return out0;
        }
        /// <summary>
        /// Preview overload: it forces the blocking state so condition-dependent stats resolve as
        /// in a real block, uses Amount as the base and restores the flags in finally.
        /// </summary>
        public static float WindowBase(StatSet s, bool parry)
        {
            bool blocking = Conditions.NowBlocking, parrying = Conditions.NowParrying;
            Conditions.NowBlocking = true;
            Conditions.NowParrying = parry;
            try { return WindowBase(s, Amount(s), true, parry); }
            finally { Conditions.NowBlocking = blocking; Conditions.NowParrying = parrying; }
        }
        /// <summary>
        /// Null characters give 1. Distance is horizontal only, because y is zeroed, and is
        /// measured to the enemy's edge by subtracting its radius, never going below 0.
        /// </summary>
        public static float Falloff(Character self, Character enemy)
        {
            if (self == null || enemy == null) return 1f;
            var d = enemy.transform.position - self.transform.position;
            d.y = 0f;
            float dist = Mathf.Max(0f, d.magnitude - enemy.GetRadius());
            return 1f - Mathf.InverseLerp(FullRange, ZeroRange, dist);
        }
        /// <summary>
        /// Sums all typed damage except chop and pickaxe.
        /// </summary>
        public static float Hurtful(HitData hit)
        {
            if (hit == null) return 0f;
            var t = hit.m_damage;
            return t.m_damage + t.m_blunt + t.m_slash + t.m_pierce + t.m_fire + t.m_frost
                + t.m_lightning + t.m_poison + t.m_spirit;
        }
        public static float Amount(float incoming, StatSet s) => Amount(s);
        public static bool IsHit(HitData h) => h != null && h.m_skill == 0 && h.m_skillRaiseAmount == 0f
            && (h.m_skillLevel == PhysicalMarker || h.m_skillLevel == PoisonMarker);
        public static bool IsPoison(HitData h) => IsHit(h) && h.m_skillLevel == PoisonMarker;
        /// <summary>
        /// Tags as physical thorns only. Unlike Fill, it leaves the damage, status effect hash and
        /// backstab bonus as they are.
        /// </summary>
        public static void Mark(HitData hd)
        {
            hd.m_skill = 0;
            hd.m_skillRaiseAmount = 0f;
            hd.m_skillLevel = PhysicalMarker;
        }
        /// <summary>
        /// Returns the flat thorns total times its multiplier; only when that is not positive does
        /// the increased-only fallback below apply.
        /// </summary>
        public static float Amount(StatSet s)
        {
            if (s == null) return 0f;
            float flat = Mathf.Max(0f, s.Total(Stat.Thorns) * s.MulOf(Stat.Thorns));
            if (flat > 0f) return flat;
            // «base» добавляется только к increased — без flat inc даёт 0
            return s.Alt(Stat.Thorns, Form.Inc) > 0f ? Mathf.Max(0f, Tunables.Of("thorns.increased.base")) : 0f;
        }
        /// <summary>
        /// Only blunt, slash and pierce count, clamped at 0.
        /// </summary>
        public static float Physical(HitData h) => h == null ? 0f
            : Mathf.Max(0f, h.m_damage.m_blunt + h.m_damage.m_slash + h.m_damage.m_pierce);
        public static float BleedBuild(float ordinary, float specific)
            => StatText.Clamp(Stat.AilmentBuildPct, Mathf.Max(0f, ordinary + specific));
        public static float PoisonBuild(float poison, float bleed, float specific)
            => StatText.Clamp(Stat.AilmentBuildPct, Mathf.Max(0f, poison + bleed + specific));
        /// <summary>
        /// s must not be null, because its stats are read directly. The amount is clamped at 0,
        /// split into damage types by Conversion.Thorns, then scaled by generic damage plus thorns
        /// increase.
        /// </summary>
        public static void Fill(HitData hd, float amount, StatSet s)
        {
            amount = Mathf.Max(0f, amount);
            var t = Conversion.Thorns(amount, s);
            DamageModel.Scale(ref t, s, s.Get(Stat.DamagePct) + s.Alt(Stat.Thorns, Form.Inc));
            hd.m_damage = t;
            // The hit is marked as poison thorns when poison is at least half the total: 6 poison
            // of 10 total qualifies, 4 of 10 does not.
            bool poison = t.m_poison > 0f && t.m_poison >= t.GetTotalDamage() * 0.5f;
            hd.m_skill = 0;
            hd.m_skillRaiseAmount = 0f;
            hd.m_skillLevel = poison ? PoisonMarker : PhysicalMarker;
            // The status effect is cleared and the backstab bonus set to the neutral 1, so the
            // reflected hit carries only its damage.
            hd.m_statusEffectHash = 0;
            hd.m_backstabBonus = 1f;
        }
    }

    /// <summary>
    /// Tags hits produced by death bursts; Is also accepts anything Phantoms.Is recognises.
    /// </summary>
    public static class Echo
    {
        private const float Marker = -314161.25f;
        public static void Mark(HitData hd)
        {
            hd.m_skill = 0;
            hd.m_skillRaiseAmount = 0f;
            hd.m_skillLevel = Marker;
            hd.m_statusEffectHash = 0;
        }
        public static bool Is(HitData h) => Phantoms.Is(h)
            || (h != null && h.m_skill == 0 && h.m_skillRaiseAmount == 0f && h.m_skillLevel == Marker);
    }

    /// <summary>
    /// Null when no progress is loaded, and most handlers return early in that case.
    /// </summary>
    private static StatSet S => Progress.Current?.Stats;
    public static bool BleedTick;
    public const int BleedBursts = 2;
    public const float BleedSpread = .55f;
    public const float BleedSize = 1.4f;
    public const float BleedBurstRadius = 4f;
    /// <summary>
    /// Tracks whether the Bleeding status is on screen, so Hide is called only once when the last
    /// wound ends.
    /// </summary>
    private static bool ownBleedShown;

    private static bool Local(Character c) => c != null && c == Player.m_localPlayer;
    /// <summary>
    /// Null target is false. Otherwise the hit is allowed unless a player hits another player who
    /// has PvP off.
    /// </summary>
    public static bool PvpOk(Character target, Character from)
    {
        return target != null && (!target.IsPlayer() || from == null || from == target
            || !from.IsPlayer() || target.IsPVPEnabled());
    }
    /// <summary>
    /// Predicts whether the game will discard this hit, returning true for null input, non-owned,
    /// dead, teleporting, cutscene or dodge-invincible targets, a missing attacker, or
    /// player-on-player hits against a non-PvP target without m_ignorePVP.
    /// </summary>
    public static bool GameWillDrop(Character target, HitData hit)
    {
        if (target == null || hit == null) return true;
        if (target.IsDebugFlying()) return true;
        if (target.m_nview == null || !target.m_nview.IsOwner()) return true;
        if (target.GetHealth() <= 0f || target.IsDead() || target.IsTeleporting() || target.InCutscene()) return true;
        if (hit.m_dodgeable && target.IsDodgeInvincible()) return true;
        var attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return true;
        return target.IsPlayer() && !target.IsPVPEnabled() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP;
    }
    /// <summary>
    /// Recent damage is summed within a 6 s window that every new hit extends. Taking 10 at t=0 and
    /// 5 at t=4 gives 15; a hit at t=11 first resets the sum.
    /// </summary>
    public static void NotePlayerDamage(float amount)
    {
        if (Time.time > lossFadeAt) recentLoss = 0f; // потерю помнят секунды, не вечно
        recentLoss += amount;
        lossFadeAt = Time.time + 6f;
    }
    static float recentLoss;
    static float lossFadeAt;

    internal static int BlockCount, ParryCount;
    /// <summary>
    /// Nesting depth: nonzero means this block happened inside another block response's damage
    /// calls, so reflect, parry ailments and bursts are skipped to stop responses chaining.
    /// </summary>
    static int responding; // свой удар в ответ на блок — не вторая запись блока

    /// <summary>
    /// Ram hits never count as parries. A parry needs a blocker with a timed-block bonus above 1
    /// and a started block timer still inside ParryWindow.
    /// </summary>
    internal static bool IsParry(Humanoid h, HitData hit)
    {
        if (h == null || (hit != null && ShieldOps.IsRam(hit))) return false;
        var shield = h.GetCurrentBlocker();
        return shield != null && shield.m_shared.m_timedBlockBonus > 1f
            && h.m_blockTimer != -1f && h.m_blockTimer < ParryWindow.Seconds(h);
    }
    internal static bool IsShield(ItemDrop.ItemData item) => item != null && item.m_shared != null
        && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    internal static bool Alive(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid()
        && !c.IsDead() && c.GetHealth() > 0f;

    // ---- блок/парирование: парирование — событие блока + фирменный ответ --------------
    internal struct BlockState
    {
        public bool IsShield;
        public bool IsParry;
        public float Incoming;
        public HitData.DamageTypes Mix;
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    static class Humanoid_BlockAttack
    {
        /// <summary>
        /// Non-local humanoids get a default state and the postfix ignores them anyway.
        /// </summary>
        static void Prefix(Humanoid __instance, HitData hit, out BlockState __state)
        {
            __state = default;
            if (!Local(__instance)) return;
            var shield = __instance.GetCurrentBlocker();
            __state.IsShield = IsShield(shield);
            __state.IsParry = IsParry(__instance, hit);
            __state.Incoming = Thorns.Hurtful(hit);
            __state.Mix = hit.m_damage.Clone();
        }
        /// <summary>
        /// Runs only for a successful block by the local player with loaded stats. Events and
        /// counters are recorded even for nested blocks.
        /// </summary>
        static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, BlockState __state)
        {
            if (!__result || !Local(__instance)) return;
            var s = S;
            if (s == null) return;
            var p = Player.m_localPlayer;
            bool inResponse = responding > 0;
            bool blocking = Conditions.NowBlocking, parrying = Conditions.NowParrying;
            Conditions.NowBlocking = true;
            Conditions.NowParrying = __state.IsParry;
            responding++;
            try
            {
            Events.Mark(Trigger.Block);
            BlockCount++;
            if (__state.IsParry)
            {
                ParryCount++;
                Events.Mark(Trigger.Parry);
                ChargedAttacks.Grant(Trigger.Parry, Subjects.None);
                Tokens.Parried();
            }
            if (__state.IsParry && !inResponse && Alive(attacker))
                Thorns.ParryAilments(attacker, __state.Incoming, s, p);
            Thorns.RecordBlock(hit, __result, __state.IsShield, __state.IsParry, s);
            // Reflect is a fraction of the pre-block damage: ReflectPct 0.3 against 50 incoming
            // gives 15 blunt.
            float thorns = inResponse ? 0f : s.Get(Stat.ReflectPct) * __state.Incoming;
            if (thorns > 0f && Alive(attacker))
            {
                var rh = new HitData { m_point = attacker.GetCenterPoint() };
                rh.m_damage.m_blunt = thorns;
                rh.SetAttacker(p);
                Thorns.Mark(rh);
                // With the mastery, the reflected hit copies the incoming damage mix, scaled to
                // the reflect total. A mix of 40 slash and 10 fire with 15 reflect is scaled by 15
                // / 50 = 0.3, giving 12 slash and 3 fire.
                if (s.Has(Stat.MasteryReflect1))
                {
                    float total = __state.Mix.GetTotalDamage();
                    if (total > 0f)
                    {
                        rh.m_damage = __state.Mix;
                        rh.m_damage.m_chop = rh.m_damage.m_pickaxe = 0f; // полный «входящий урон», не удар топором
                        rh.m_damage.Modify(thorns / total);
                    }
                    CriticalHits.NoCrit(rh); // ручной удар в ответ не родит второй ответный уровень
                    HitFlags.Set(rh, 8);
                }
                attacker.Damage(rh);
            }
            EventGains.Fire(Trigger.Block, s);
            Auras.Blocked(p);
            // Plain blocks end here; the finally block still lowers the depth and restores the
            // flags.
            if (!__state.IsParry) return;
            EventGains.Fire(Trigger.Parry, s);
            Cleanse.OnParry(p, s);
            float recover = s.Get(Stat.ParryRecoverPct);
            // Heals the remembered recent loss times the recover fraction, so 20 lost with 0.5
            // recovery heals 10.
            if (recover > 0f && recentLoss > 0f)
            {
                p.Heal(recentLoss * recover, true);
                recentLoss = 0f; // парирование вернуло — новый отсчёт
            }
            bool stunArea = s.Has(Stat.ParryStunArea);
            bool parryThorns = s.Has(Stat.ParryThorns);
            if ((stunArea || parryThorns) && !inResponse) ParryBurst(p, attacker, s, stunArea, parryThorns);
            }
            catch (Exception exception) { Guard.Report("парирование: ответ блока", exception); }
            finally
            {
                responding--;
                Conditions.NowBlocking = blocking;
                Conditions.NowParrying = parrying;
            }
        }
    }

    /// <summary>
    /// Radius is 4 × (1 + area) × area multiplier, so area 0.5 with multiplier 1 gives 6 m. The
    /// thorns part centres on the player; the stagger part centres on the attacker.
    /// </summary>
    static void ParryBurst(Player p, Character attacker, StatSet s, bool stun, bool thorns)
    {
        float radius = 4f * (1f + s.Get(Stat.AreaPct)) * s.MulOf(Stat.AreaPct);
        if (thorns)
        {
            float reflect = Thorns.Amount(s);
            // Without any thorns stat the burst still deals a fallback of 5.
            if (reflect <= 0f) reflect = 5f;
            var reps = new List<Character>();
            AreaReach.InRange(p.transform.position, radius, reps);
            foreach (var c in reps)
            {
                // The parried attacker is excluded because it already received the direct
                // response.
                if (c == attacker || !Alive(c) || !HitBuilder.Hostile(p, c)) continue;
                var bh = new HitData();
                Thorns.Fill(bh, reflect, s);
                bh.m_point = c.GetCenterPoint();
                bh.SetAttacker(p);
                c.Damage(bh);
                ThornVisuals.Launch(p, bh.m_point, Thorns.IsPoison(bh));
            }
        }
        if (!stun || attacker == null || p == null) return;
        var origin = attacker.transform.position;
        var hit = new List<Character>();
        AreaReach.InRange(origin, radius, hit);
        int frame = Time.frameCount;
        // The set is cleared when the frame changes, so several parries in one frame stagger each
        // enemy at most once.
        if (stunFrame != frame) { stunFrame = frame; stunnedThisFrame.Clear(); }
        foreach (var c in hit)
        {
            if (c == p || c == attacker || !Alive(c) || c.IsPlayer() || c.IsTamed()
                || !BaseAI.IsEnemy(p, c)) continue;
            if (!stunnedThisFrame.Add(c.GetInstanceID())) continue;
            c.Stagger((c.transform.position - origin).normalized);
            WaveFx.Play(WaveFx.Cue.ParryResponse, c.GetCenterPoint(), Vector3.zero, .6f);
        }
    }
    static int stunFrame = -1;
    static readonly HashSet<int> stunnedThisFrame = new();

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Character_OnDeath_ThornsBurst
    {
        /// <summary>
        /// Runs before death handling, only on the owner of a non-player killed by a thorns-marked
        /// hit from a player with a positive burst stat.
        /// </summary>
        static void Prefix(Character __instance)
        {
            try
            {
                var last = __instance != null ? __instance.m_lastHit : null;
                if (last == null || __instance.IsPlayer() || !Thorns.IsHit(last)) return;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                var p = last.GetAttacker() as Player;
                if (p == null) return;
                float burst = ElementalBonuses.Read(p, Stat.ThornsBurstPct);
                if (burst <= 0f) return;
                float area = ElementalBonuses.Read(p, Stat.AreaPct);
                // The area factor never drops below 0.1, so heavy negative area still leaves a
                // small radius.
                float rad = Tunables.Of("thorns.burst.radius") * Mathf.Max(.1f, 1f + area);
                var at = __instance.GetCenterPoint();
                var near = new List<Character>();
                AreaReach.InRange(__instance.transform.position, rad, near);
                foreach (var c in near)
                {
                    if (c == __instance || !Alive(c) || c.IsPlayer() || c.IsTamed()
                        || !BaseAI.IsEnemy(p, c)) continue;
                    // Burst hits copy the killing hit's damage scaled by the burst fraction but
                    // carry no thorns marker, so a kill by a burst does not trigger another burst.
                    var th = new HitData();
                    th.m_damage = last.m_damage;
                    th.m_damage.Modify(burst);
                    th.m_point = c.GetCenterPoint();
                    th.m_dir = (th.m_point - at).normalized;
                    th.SetAttacker(p);
                    c.Damage(th);
                    ThornVisuals.LaunchFrom(at, th.m_point, Thorns.IsPoison(last));
                }
            }
            catch (Exception tex) { Guard.Report("смерть: Character_OnDeath_ThornsBurst", tex); }
        }
    }

    // ---- урон наружу: бонус попадания + плоский урон ----------------------------------
    public static float OutgoingBonus(Character target, HitData hit)
    {
        var s = S;
        var p = Player.m_localPlayer;
        if (s == null || p == null) return 0;
        float b = 0f;
        if (target != null) b += Series.OnHit(hit);
        return b;
    }

    /// <summary>
    /// Flat damage is added only when the target is present and CriticalHits.AttackOf reports a
    /// non-zero attack.
    /// </summary>
    public static float OutgoingFlat(Character target, HitData hit)
    {
        var s = S;
        var p = Player.m_localPlayer;
        if (s == null || p == null) return 0;
        float f = 0f;
        if (target != null && CriticalHits.AttackOf(hit) != 0) f += s.Flat(Stat.DamagePct, Subjects.None);
        return f;
    }

    // ---- кровотечение ------------------------------------------------------------------

    public static float BleedLeft(Character c)
    {
        float remaining = 0f;
        foreach (var w in wounds)
            if (w.C == c & w.Left > 0) remaining += w.Remaining;
        return remaining;
    }
    static GameObject bloodFx;
    /// <summary>
    /// Set on the first lookup, so if the prefab is never found, bloodFx stays null and Blood keeps
    /// returning null without searching again.
    /// </summary>
    static bool bloodLooked;
    static GameObject Blood()
    {
        if (bloodFx != null || bloodLooked) return bloodFx;
        bloodLooked = true; // ищем ОДИН раз: дочерние префабы, FindObjectsOfTypeAll каждый тик — фризы
        // The networked prefab list is tried first; all loaded GameObjects are scanned only as a
        // fallback.
        var zs = ZNetScene.instance; if (zs != null) bloodFx = zs.GetPrefab("vfx_BloodHit");
        if (bloodFx == null)
            foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>())
                if (o != null && o.name == "vfx_BloodHit") { bloodFx = o; break; }
        return bloodFx;
    }
    const int Bursts = BleedBursts;
    const float Spread = BleedSpread;
    const float Size = BleedSize; // кровь — чуть крупнее обычного

    /// <summary>
    /// Nothing is spawned headless. Each burst spawns two effects, so Spill(c, 2) makes 4, each
    /// aimed upward with y between 0.2 and 0.8 and offset inside the Spread radius.
    /// </summary>
    static void Spill(Character c, int bursts)
    {
        if (Env.Headless) return;
        var fx = Blood(); if (fx == null || c == null) return;
        var at = c.GetCenterPoint();
        for (int i = 0; i < bursts * 2; i++)
        {
            var dir = UnityEngine.Random.onUnitSphere; dir.y = Mathf.Abs(dir.y) * .6f + .2f;
            var go = Fx.Local(fx, at + UnityEngine.Random.insideUnitSphere * Spread, Quaternion.LookRotation(dir), null);
            if (go == null) continue;
            go.transform.localScale *= Size;
            UnityEngine.Object.Destroy(go, 6f); // брызги долетают и висят сколько нужно, пока не свернутся в пятно
        }
    }

    /// <summary>
    /// Adds each target with a live wound; the set collapses several sources on the same target.
    /// </summary>
    public static void Wounded(HashSet<Character> into)
    {
        foreach (var w in wounds)
            if (w.C != null && w.Left > 0) into.Add(w.C);
    }
    public static bool Bleeding(Character target)
    {
        if (target == null) return false;
        foreach (var w in wounds) if (w.C == target && w.Left > 0) return true;
        return false;
    }
    /// <summary>
    /// Removes and returns the remaining damage of this source's live wounds on the target. A null
    /// source matches wounds stored with id 0. The loop runs backwards so RemoveAt does not skip
    /// entries.
    /// </summary>
    public static float ConsumeWounds(Character target, Player from)
    {
        if (target == null) return 0f;
        long fromId = from != null ? from.GetPlayerID() : 0L;
        float total = 0f;
        for (int i = wounds.Count - 1; i >= 0; i--)
        {
            var w = wounds[i];
            if (w.C != target || w.FromId != fromId || w.Left <= 0f) continue;
            total += w.Remaining;
            wounds.RemoveAt(i);
        }
        return total;
    }
    /// <summary>
    /// Drops wounds from every source, then refreshes the local player's panel if it was the
    /// target.
    /// </summary>
    public static void CloseWound(Character target)
    {
        if (target == null) return;
        for (int i = wounds.Count - 1; i >= 0; i--)
            if (wounds[i].C == target) wounds.RemoveAt(i);
        if (target == Player.m_localPlayer) ShowOwnBleed();
    }

    /// <summary>
    /// The panel shows the longest time left and the total damage still to come, rounded up, so
    /// 12.2 shows as 13. It is hidden when there is none or the player is dead.
    /// </summary>
    static void ShowOwnBleed()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        float dur = 0f, total = 0f;
        foreach (var w in wounds)
            if (w.C == p && w.Left > 0f)
            {
                dur = Mathf.Max(dur, w.Left);
                total += w.Remaining;
            }
        if (dur <= 0f || p.IsDead())
        {
            if (ownBleedShown) { TimedStatus.Hide("Bleeding"); ownBleedShown = false; }
            return;
        }
        TimedStatus.Show("Bleeding", "Bleeding",
            "A wound loses health every second until it closes. The number is the damage still to come.",
            "v2:bleed", dur, true, Mathf.CeilToInt(total).ToString(CultureInfo.InvariantCulture));
        ownBleedShown = true;
    }
    public static float WoundLeft(Character target) => BleedLeft(target);
    /// <summary>
    /// Spreads the amount evenly over the base bleed duration: 30 with a 5 s base becomes 6 per
    /// second for 5 seconds.
    /// </summary>
    public static void GiveWound(Character target, float left, Player from)
    {
        if (target == null || left <= 0f) return;
        float dps = DamagingAilments.BaseSeconds(Subject.Bleeding);
        Wounded(target, from, left / dps, dps);
    }

    /// <summary>
    /// Duration is adjusted by WoundSeconds and, for the local player's melee hit, by a weapon
    /// factor. The Bleed event fires only if the wound was added or refreshed.
    /// </summary>
    public static void OpenWound(Character target, float physical, Player from)
    {
        if (target == null || physical <= 0f || !PvpOk(target, from)) return;
        DamagingAilments.Prepare(Subject.Bleeding, target, from, physical, Ailments.Hit, out var dps, out var seconds);
        seconds = AilmentOps.WoundSeconds(target, seconds);
        if (from == Player.m_localPlayer && Ailments.Hit != null && !Ailments.Hit.m_ranged)
            seconds *= Loot.ItemBaseRolls.BleedSecondsFactor(from.GetCurrentWeapon(), DamagingAilments.BaseSeconds(Subject.Bleeding));
        if (dps <= 0f || seconds <= 0f) return;
        if (Wounded(target, from, dps, seconds))
            EventNet.Mark(from, Trigger.Bleed, true, Subject.None, 0);
    }
    /// <summary>
    /// Keeps one wound per target and source id. A weaker rate leaves the existing wound and
    /// returns false; an equal or stronger one replaces rate and duration but keeps any owed
    /// damage.
    /// </summary>
    static bool Wounded(Character target, Player from, float dps, float seconds)
    {
        long fromId = from != null ? from.GetPlayerID() : 0L;
        foreach (var w in wounds)
            if (w.C == target && w.FromId == fromId)
            {
                if (dps < w.Dps) return false;
                w.Dps = dps;
                w.Left = seconds;
                w.From = from;
                Spill(target, 2);
                if (target == Player.m_localPlayer) ShowOwnBleed();
                return true;
            }
        // A new wound first pays one second later, and gets one more burst of blood than a refresh
        // does.
        wounds.Add(new Wound { C = target, Left = seconds, Dps = dps, Next = Time.time + 1f, Last = Time.time, From = from, FromId = fromId });
        Spill(target, Bursts + 1);
        if (target == Player.m_localPlayer) ShowOwnBleed();
        return true;
    }

    /// <summary>
    /// Ticks only when there is no local player, because otherwise the Player.Update postfix drives
    /// Bleed.
    /// </summary>
    public static void HostTick()
    {
        if (Player.m_localPlayer != null || wounds.Count == 0) return;
        Bleed();
    }
    /// <summary>
    /// Each pass accrues damage for the time since the wound last ticked and pays it roughly once
    /// per second. Dead, invalid, expired or no longer PvP-allowed wounds are removed.
    /// </summary>
    static void Bleed()
    {
        if (wounds.Count == 0)
        {
            if (ownBleedShown) ShowOwnBleed(); // истёкла последняя рана — панель закрывается сама
            return;
        }
        var lp = Player.m_localPlayer;
        bool shown = false;
        for (int i = wounds.Count - 1; i >= 0; i--)
        {
            var w = wounds[i];
            if (w.C == null || w.C.IsDead() || w.Left <= 0 || !PvpOk(w.C, w.From))
            {
                if (w.C == lp) shown = true;
                wounds.RemoveAt(i); continue;
            }
            float gap = Time.time - w.Last;
            w.Last = Time.time;
            var pos = w.C.transform.position;
            // A target counts as moving above 0.2 m/s by velocity or by position change. Moving
            // 0.15 m in 0.5 s gives 0.0225 > 0.04 × 0.25 = 0.01, so it counts.
            bool moving = w.C.GetVelocity().sqrMagnitude > 0.04f
                || (w.HasPos && gap > .0001f && (pos - w.Pos).sqrMagnitude > 0.04f * gap * gap);
            w.Pos = pos; w.HasPos = true;
            float dps = w.Dps;
            if (moving)
            {
                float md = 1f + ElementalBonuses.ReadMore(w.From, Stat.AilmentDamagePct, Subject.Bleeding, Subject.VsMoving);
                float ma = ElementalBonuses.Read(w.From, Stat.AilmentDamagePct, Subject.Bleeding, Subject.VsMoving) / Mathf.Max(.0001f, md);
                // The moving rate adds flat and applies increase and multiplier. With rate 10,
                // flat 2, increase 0.3, extra 0 and multiplier 1.5 this gives 12 × 1.3 × 1.5 =
                // 23.4.
                dps = (w.Dps + Mathf.Max(0f, ElementalBonuses.ReadFlat(w.From, Stat.AilmentDamagePct, Subject.VsMoving)))
                    * Mathf.Max(0f, 1f + ElementalBonuses.Read(w.From, Stat.AilmentDamagePct, Subject.VsMoving) + ma)
                    * Mathf.Max(0f, md);
            }
            bool keep = moving && ElementalBonuses.Read(w.From, Stat.BleedWhileMoving) > 0; // «даже при движении»
            // With bleed-while-moving active and the target moving, damage accrues for the whole
            // gap and the duration does not drain. Otherwise accrual is capped at the time left.
            float due = keep ? gap : Mathf.Min(gap, w.Left);
            if (due > 0) w.Owed += dps * due;
            if (!keep) w.Left -= gap;
            // Pays once the second has passed or the wound has run out, so a final partial second
            // is not lost.
            if (Time.time < w.Next && w.Left > 0) continue;
            w.Next = Time.time + 1f;
            float pay = w.Owed; w.Owed = 0f;
            // Owed is already reset, so sums of 0.001 or less are dropped rather than carried
            // over.
            if (pay <= .001f) continue;
            DamageNet.BleedTick(w.C, pay, w.From);
            Spill(w.C, Bursts);
            if (w.C == lp) shown = true;
        }
        if (shown) ShowOwnBleed();
    }

    // ---- кровь вытекает, где ранили ---------------------------------------------------
    sealed class Wound
    {
        public Character C;
        public float Left, Dps, Owed, Next, Last;
        public Vector3 Pos;
        public bool HasPos;
        /// <summary>
        /// Damage still to come: rate 4 with 2.5 s left and 1 owed gives 4 × 2.5 + 1 = 11.
        /// </summary>
        public float Remaining => Dps * Mathf.Max(0f, Left) + Owed;
        public Player From;
        public long FromId;
    }
    static readonly List<Wound> wounds = new();

    // ---- взорванная кровь: брызги вокруг погибшего --------------------------------------
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Character_OnDeath_BleedBurst
    {
        /// <summary>
        /// Uses the strongest-rate wound whose source has a burst stat. The damage is all bleeding
        /// left on the dying character, from every source, times the burst fraction and BurstScale.
        /// </summary>
        static void Prefix(Character __instance)
        {
            try { if (__instance == null || __instance.IsPlayer()) return;
            // берём самую тяжёлую рану и её источник
            Wound w = null;
            foreach (var x in wounds)
                if (x.C == __instance && x.Left > 0 && x.From != null
                    && ElementalBonuses.Read(x.From, Stat.BleedBurstPct) > 0)
                    if (w == null || x.Dps > w.Dps) w = x;
            if (w == null) return;
            float burst = ElementalBonuses.Read(w.From, Stat.BleedBurstPct);
            if (burst <= 0f) return;
            // This must be read before the wounds are zeroed below, or the burst would be 0.
            float left = Combat.BleedLeft(__instance) * burst * BurstScale(w.From);
            foreach (var x in wounds) if (x.C == __instance) x.Left = 0f; // смерть гасит кровотечения ВСЕГДА
            if (left <= 0f) return;
            float rad = Tunables.Of("bleed.burst-radius") * Mathf.Max(.1f, 1f + ElementalBonuses.Read(w.From, Stat.AreaPct));
            var at = __instance.GetCenterPoint();
            // разлёт: брызги крови на самом теле, затем — на врагов вокруг
            Combat.Spill(__instance, 8);
            var hit = new List<Character>(); AreaReach.InRange(__instance.transform.position, rad, hit);
            foreach (var c in hit)
            {
                if (c == null || c == __instance || c.IsPlayer() || c.IsDead()
                    || c.IsTamed() || !BaseAI.IsEnemy(w.From, c)) continue;
                var bh = new HitData();
                bh.m_damage.m_slash = left;
                bh.m_point = c.GetCenterPoint(); bh.m_dir = (bh.m_point - at).normalized;
                bh.SetAttacker(w.From);
                // The Echo marker tags these slash hits so Echo.Is can recognise them.
                Combat.Echo.Mark(bh);
                c.Damage(bh);
                Combat.Spill(c, 1);
            }
            } catch (System.Exception bex) { Guard.Report("смерть: Character_OnDeath_BleedBurst", bex); }
        }
        /// <summary>
        /// The local player's scale comes from their own stat set: generic, area and slash
        /// increases summed, 1 + 0.2 + 0.1 + 0.3 = 1.6. Other players use ElementalBonuses
        /// readings.
        /// </summary>
        static float BurstScale(Player p)
        {
            if (p == Player.m_localPlayer)
            {
                var ls = Progress.Current?.Stats;
                if (ls != null)
                    return Mathf.Max(0f, 1f + ls.Get(Stat.DamagePct) + ls.Get(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted())
                        + DamageModel.TypeIncrease(ls, DmgType.Slash));
            }
            return Mathf.Max(0f, 1f + ElementalBonuses.Read(p, Stat.DamagePct) + ElementalBonuses.Read(p, Stat.DamagePct, Subject.Area)
                + ElementalBonuses.Read(p, Stat.DamagePct, Subject.Physical));
        }
    }

    // ---- кровь течёт: раны тикают в кадре локального игрока -----------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Player_Update_Bleed
    {
        /// <summary>
        /// Only the local player's update ticks wounds, so the wound list is advanced once per
        /// frame.
        /// </summary>
        static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Combat.Bleed();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    static class SceneEnd_Wounds
    {
        /// <summary>
        /// Wounds hold Character references, so the list is emptied when the scene ends and the
        /// panel flag reset.
        /// </summary>
        static void Postfix() { Combat.wounds.Clear(); Combat.ownBleedShown = false; }
    }
}
