/*
 * Runs the boss-sigil powers for the local player from Harmony hooks. A postfix on Player.Update
 * is the beat: it runs the retort bites, the air rain and the cooldown-gated air roll. An
 * RPC_Damage prefix captures each incoming hit so the ApplyDamage patch can work out the fire the
 * player took, and that fire feeds both the retort window and the gem auras. A Character.Damage
 * postfix rolls the health hit on the player's own blows, and an OnDeath prefix rolls the kill
 * explosions. Every hit made here goes through Deal, which raises the thread-static flag that the
 * other hooks read to skip it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The powers the Boss Sigils unlock with their boss.
    ///
    /// Air: a chance, on cooldown, to strike a nearby enemy with a bolt that
    ///      jumps.  What it does is the same chain lightning, so it is
    ///      dealt by that.
    /// Retort: a share of the fire the player took in the last second burns
    ///      the enemies around them over a few seconds.  Nothing dealt here
    ///      feeds it again.
    /// Explosion: a chance, when a burning or bleeding enemy is killed, that
    ///      it bursts over the enemies around it.  The hit is marked as an
    ///      echo, so nothing takes it for one the player swung.
    /// </summary>
    public static class BossSigilPowers
    {
        /// <summary>
        /// True only while Deal is inside Character.Damage, so hooks that run during that call,
        /// such as OnHit and OnDamageTaken, can tell the hit came from here.
        /// </summary>
        [ThreadStatic] private static bool ours;
        public  static bool Ours => ours;

        /// <summary>
        /// Counts and last values of each power, written as the powers fire; nothing in this class
        /// reads them back.
        /// </summary>
        public static int   AirCasts, AirRolls, Retorts, RetortTicks,
                            Explosions, HealthHits;
        public static float LastRetortDps, LastExplosion, LastHealthHit;
        /// <summary>
        /// Written by the Taken postfix on each hit to the local player: the fire seen on entry,
        /// the fire captured at RPC time, the fire finally used, and whether the hit took the
        /// Unmitigated path.
        /// </summary>
        public static float LastIn, LastRaw, LastUsed; public static bool LastTick;
        /// <summary>
        /// When non-null, every hit the local player takes appends one formatted line to it; left
        /// null, nothing is recorded.
        /// </summary>
        public static List<string> Trace;

        /// <summary>
        /// Scratch list that AreaReach fills, cleared before every use and shared by all three
        /// powers.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();

        /// <summary>
        /// Null when no progress is loaded; every power checks for that and then does nothing.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// A target must be alive, not the attacker, not a player, not tamed, and hostile to the
        /// attacker by BaseAI's rule.
        /// </summary>
        private static bool Enemy(Character c, Character me)
        {
            return c != null && c != me && !c.IsDead() && !c.IsPlayer()
                && !c.IsTamed() && BaseAI.IsEnemy(me, c);
        }

        /// <summary>Deal one hit from us, marked so that nothing downstream
        /// takes it for one of the player's own.</summary>
        private static void Deal(Character c, Character from,
                                 HitData.DamageTypes d, Vector3 origin)
        {
            // A fresh hit carrying only damage, point, direction and attacker; every other field
            // keeps its HitData default.
            var h = new HitData { m_damage = d };
            h.m_point = c.GetCenterPoint();
            var dir = h.m_point - origin;
            // A target centred on the origin would give a zero-length direction, so it falls back
            // to straight up.
            h.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up;
            h.SetAttacker(from);
            // Marked as an echo, so the OnHit postfix and other echo checks skip it.
            PassiveTree.Combat.Echo.Mark(h);
            // Cleared in finally, so an exception inside Damage cannot leave every later hit
            // looking like one of ours.
            ours = true;
            try { c.Damage(h); }
            finally { ours = false; }
        }

        // ---- Air -----------------------------------------------------

        public static float AirChance(StatSet s) =>
            s?.Get(Stat.EikthyrChainChance,
                   Subjects.Of(Subject.Periodic).Require(Subject.Periodic))
            ?? 0f;

        /// <summary>The radius a bolt may strike its first enemy in.</summary>
        public static float AirRadius(StatSet s) =>
            s == null ? 80f
                      : Mathf.Max(1f, s.Apply(Stat.RangePct, 80f,
                                              Subjects.Of(Subject.ChainLightning)));

        /// <summary>
        /// One air roll per cooldown: a 1.2 second base passed through Cooldowns with the
        /// passive-effect subject.
        /// </summary>
        public static float AirEvery => Cooldowns.Of(1.2f, Subject.PassiveEffect);

        /// <summary>
        /// force skips the chance roll. A roll that misses, or finds no enemy, still counts in
        /// AirRolls but not in AirCasts.
        /// </summary>
        public static bool AirTick(Player me, bool force = false)
        {
            var s = S;
            if (me == null || s == null) return false;
            float chance = force ? 1f : AirChance(s);
            if (chance <= 0f) return false;
            ++AirRolls;
            // A chance of 0.25 passes when Random.value draws below 0.25, about one roll in four.
            if (UnityEngine.Random.value >= chance) return false;

            near.Clear();
            AreaReach.InRange(me.transform.position, AirRadius(s), near, null);
            var pool = new List<Character>();
            foreach (var c in near) if (Enemy(c, me)) pool.Add(c);
            if (pool.Count == 0) return false;

            // The integer Random.Range excludes its upper bound, so each index from 0 to Count-1
            // can be picked with equal odds.
            var first = pool[UnityEngine.Random.Range(0, pool.Count)];
            var w = me.GetCurrentWeapon();
            // Weapon total damage times ChainLightning.Share, with 10 used when unarmed or holding
            // a tamed-only item, and floored at 8. With a share of 0.4, a weapon total of 50 gives
            // 20, while 10 gives 4 and is raised to 8.
            float dmg = Mathf.Max(8f, (w != null && !w.m_shared.m_tamedOnly
                ? w.GetDamage().GetTotalDamage() : 10f) * ChainLightning.Share);
            ChainLightning.CastAt(first, me, dmg, ChainLightning.Targets(s, true));
            ++AirCasts;
            return true;
        }

        // ---- Retort ---------------------------------------------------

        public static float RetortShare(StatSet s) =>
            s?.Get(Stat.RetortField, Subjects.Of(Subject.Fire).Require(Subject.Fire))
            ?? 0f;

        /// <summary>
        /// EffectDuration.Local applied to the aura-only effect-duration bonus, or to 0 when there
        /// are no stats.
        /// </summary>
        public static float RetortDuration(StatSet s) =>
            EffectDuration.Local(
                s?.Get(Stat.EffectDurationPct,
                       Subjects.Of(Subject.Aura).Require(Subject.Aura)) ?? 0f)
            * 1f;

        /// <summary>
        /// A base radius of 4 passed through the aura area bonus and floored at 0.5; with no stats
        /// it stays 4.
        /// </summary>
        public static float RetortArea(StatSet s) =>
            Mathf.Max(0.5f, s?.Apply(Stat.AreaPct, 4f,
                                     Subjects.Of(Subject.Aura)) ?? 4f);

        /// <summary>
        /// Each new fire hit pushes retortUntil forward, so the window lasts one duration past the
        /// latest hit.
        /// </summary>
        public static bool RetortActive => Time.time < retortUntil;
        /// <summary>
        /// retortDps is the burn rate for the whole window, recomputed on every hit; retortNext is
        /// the earliest time the next quarter-second bite may land.
        /// </summary>
        private static float retortDps, retortUntil, retortNext, retortRadius;
        /// <summary>The fire taken lately and when, for the last second's
        /// total.  Nothing dealt by us is counted.</summary>
        private const int Window = 32;
        /// <summary>
        /// A ring buffer of the last 32 recorded fire hits; takenNext is the slot overwritten next,
        /// so the 33rd hit replaces the first.
        /// </summary>
        private static readonly float[] takenAt = new float[Window], takenFire = new float[Window];
        private static int takenNext;

        private static float TakenLastSecond()
        {
            // Sums the entries stamped in (now - 1, now]. Past 32 hits within one second, the
            // oldest drop out of the sum.
            float sum = 0f, from = Time.time - 1f;
            for (int i = 0; i < Window; ++i)
                if (takenAt[i] > from && takenAt[i] <= Time.time) sum += takenFire[i];
            return sum;
        }

        /// <summary>The heat last handed on to the gem auras; zero when the
        /// hit was one of our own.</summary>
        internal static float LastAnsweringHeatFeed;

        /// <summary>
        /// For plain fire, the heat handed to the auras equals the fire.
        /// </summary>
        public static void OnFireTaken(float fire) => OnDamageTaken(fire, fire);

        /// <summary>
        /// Heat from any hit not made here, by gem hits or as a gem self-hit, goes to the gem auras
        /// first; fire then feeds the retort. Taken may pass zero heat alongside positive fire.
        /// </summary>
        private static void OnDamageTaken(float fire, float heat)
        {
            LastAnsweringHeatFeed = !ours && !PassiveTree.Gems.GemHits.Ours
                && !PassiveTree.Gems.GemRuntime.SelfHit ? heat : 0f;
            if (LastAnsweringHeatFeed > 0f) PassiveTree.Gems.GemAuras.FireTaken(LastAnsweringHeatFeed);
            var s = S;
            // Fire from our own retort or health hit never re-arms the retort, so the retort
            // cannot feed itself.
            if (fire <= 0f || s == null || ours) return;
            float share = RetortShare(s);
            if (share <= 0f) return;
            // Recorded only while the retort has a share, so the buffer holds nothing from time
            // spent without the power.
            takenAt[takenNext] = Time.time; takenFire[takenNext] = fire;
            takenNext = (takenNext + 1) % Window;
            // For example, 30 and then 20 fire within a second at a share of 0.5 gives 25 per
            // second, and RetortTick then bites for 6.25 before scaling.
            retortDps = TakenLastSecond() * share;
            float dur = RetortDuration(s);
            retortUntil = Time.time + dur;
            retortRadius = RetortArea(s);
            // A stale retortNext is pulled up to now, so a fresh window bites on the next frame; a
            // bite already pending inside a live window is left alone.
            if (retortNext < Time.time) retortNext = Time.time;
            ++Retorts;
            LastRetortDps = retortDps;
            RetortFx.Publish(Player.m_localPlayer, retortRadius, dur);
        }

        /// <summary>
        /// The radius of the current window, kept after the window ends until the next fire hit
        /// replaces it.
        /// </summary>
        public static float RetortRadiusNow => retortRadius;

        /// <summary>Four small bites a second, until the window closes.</summary>
        private static void RetortTick(Player me)
        {
            // This runs every frame but acts at most once per 0.25 seconds.
            if (!RetortActive || Time.time < retortNext) return;
            retortNext = Time.time + 0.25f;
            var s = S;
            if (s == null) return;
            var d = new HitData.DamageTypes();
            // A quarter of the per-second rate, so four bites make up one second's damage before
            // scaling.
            d.m_fire = retortDps * 0.25f;
            // The general damage bonus and the slotted area and aura bonuses are summed into one
            // increase.
            DamageModel.Scale(ref d, s, s.Get(Stat.DamagePct)
                + s.Get(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted())
                + s.Get(Stat.DamagePct, Subjects.Of(Subject.Aura).Slotted()));
            Vector3 c = me.transform.position;
            near.Clear();
            AreaReach.InRange(c, retortRadius, near, null);
            // Every enemy in range takes the full bite; it is not split among them.
            foreach (var e in new List<Character>(near))
                if (Enemy(e, me)) { Deal(e, me, d, c); ++RetortTicks; }
        }

        // ---- Retort, back out -------------------------------

        private static HitData rawHit;
        /// <summary>
        /// The hit as RPC_Damage received it. Taken compares its own hit against rawHit to learn
        /// whether this capture belongs to it.
        /// </summary>
        private static HitData.DamageTypes rawDamage;

        /// <summary>
        /// The fire as it was before the player's own fire weakness,
        /// resistances and damage taken cut it.
        /// </summary>
        public static float Unmitigated(Player p, float fire)
        {
            // Fire comes back unchanged when there is no player or no stats, or when no fire was
            // taken.
            var s = S;
            if (p == null || s == null || fire <= 0f) return fire;
            var ledger = VanillaResists.Read(p);
            float weak = ledger.WeakFactor(HitData.DamageType.Fire);
            // The share kept after fire and elemental resistances from stats plus the vanilla
            // ledger, as Resistances.Of combines them, floored at 0.
            float keep = Mathf.Max(0f, 1f - Resistances.Of(s, Subject.Fire,
                s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct)
                + ledger.Of(HitData.DamageType.Fire)));
            // Clamped to 0.4 through 5, so +20% damage taken gives 1.2 and -80% is held at 0.4.
            float taken = Mathf.Clamp(1f + s.Get(Stat.DamageTakenPct), 0.4f, 5f);
            float applied = weak * keep * taken;
            // Divides the cuts back out: 12 fire with weak 1, keep 0.6 and taken 1 gives 20. A
            // product at or below 0.01 returns the fire unchanged.
            return applied > 0.01f ? fire / applied : fire;
        }

        /// <summary>
        /// Runs first among prefixes, so it sees the hit and its damage before later patches alter
        /// them.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class RawFire
        {
            [HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || __instance != Player.m_localPlayer) return;
                rawHit = hit; rawDamage = hit.m_damage;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Taken
        {
            [HarmonyPriority(HarmonyLib.Priority.First)]
            private static void Prefix(Character __instance, HitData hit,
                out HitData.DamageTypes __state)
            {
                // __state holds the local player's damage as ApplyDamage was entered, and is all
                // zero for anyone else.
                __state = __instance != null && hit != null
                    && __instance == Player.m_localPlayer
                    ? hit.m_damage : default;
            }

            private static void Postfix(Character __instance, HitData hit,
                HitData.DamageTypes __state)
            {
                if (__instance == null || hit == null || __instance != Player.m_localPlayer) return;
                // The larger of the fire on entry and the fire after ApplyDamage.
                float fire = Mathf.Max(__state.m_fire, hit.m_damage.m_fire);
                // Burning ticks, and hits that did not arrive through the captured RPC_Damage, are
                // run back through Unmitigated. A matched hit instead takes the larger of its fire
                // and the fire captured at RPC time.
                bool rpc = hit.m_hitType == HitData.HitType.Burning || hit != rawHit;
                if (!rpc) fire = Mathf.Max(fire, rawDamage.m_fire);
                else if (fire > 0f) fire = Unmitigated((Player)__instance, fire);
                LastIn = Mathf.Max(__state.m_fire, hit.m_damage.m_fire);
                LastRaw = rawDamage.m_fire;
                LastTick = rpc; LastUsed = fire;
                if (Trace != null) Trace.Add($"{Time.time:0.00} {hit.m_hitType} in {LastIn:0.0} raw {rawDamage.m_fire:0.0} same {hit == rawHit} used {fire:0.0}");
                // What is handed on: a burning tick's whole damage;
                // otherwise the fire used.
                bool arrow = hit.m_hitType == HitData.HitType.Burning;
                float used = fire;
                if (arrow)
                {
                    // A captured burning hit hands on its RPC-time total. Otherwise it uses
                    // DamageNet's raw applied damage when present, or else the fire plus the
                    // spirit seen on entry.
                    if (hit == rawHit) used = rawDamage.GetTotalDamage();
                    else used = DamageNet.RawAppliedDamage != null
                        ? ((HitData.DamageTypes)DamageNet.RawAppliedDamage).GetTotalDamage()
                        : fire + __state.m_spirit;
                }
                // A non-burning hit that lands while Ailments holds a burning hit on the player
                // hands on no heat, though its fire still feeds the retort.
                if (!arrow && Ailments.Target == __instance && Ailments.Hit != null
                    && Ailments.Hit.m_hitType == HitData.HitType.Burning)
                    used = 0f;
                // Cleared, so a later hit not routed through RPC_Damage cannot match this capture.
                rawHit = null;
                // Errors are reported through Guard and not thrown out of the damage path.
                try { OnDamageTaken(fire, used); } catch (Exception e) { Guard.Report("sigils: retaliating heat", e); }
            }
        }

        // ---- the beat that runs them ---------------------------------

        private static float nextAir;

        /// <summary>
        /// The per-frame beat, run only for the living local player.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
                try
                {
                    RetortTick(__instance);
                    AirRain.Tick(__instance);
                    // nextAir is only reset while the air has a chance, so the first roll after
                    // gaining the power comes at once, and later rolls come one per AirEvery.
                    if (Time.time >= nextAir && AirChance(S) > 0f)
                    {
                        nextAir = Time.time + AirEvery;
                        AirTick(__instance);
                    }
                }
                catch (Exception e) { Guard.Report("sigils: beat", e); }
            }
        }

        // Rolled on any hit the player lands on an enemy: not every hit
        // goes through the player's own attack path (a bow shot does
        // not), so this is where it is counted.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class OnHit
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                // Skips hits made here, by chain lightning or Immobilize, and phantom, echo and
                // thorns hits, so one health hit cannot start another.
                if (ours || hit == null || ChainLightning.Ours || Immobilize.Ours
                    || Phantoms.Is(hit) || PassiveTree.Combat.Echo.Is(hit)
                    || PassiveTree.Combat.Thorns.IsHit(hit)) return;
                // Hits with no skill type are skipped.
                if (hit.m_skill == Skills.SkillType.None) return;
                var me = Player.m_localPlayer;
                if (me == null || hit.GetAttacker() != me || !Enemy(__instance, me))
                    return;

                var s = S;
                if (s == null) return;
                float chance = s.Get(Stat.MaxHealthHitChance);
                // Chance and share are read separately; a roll that passes with a zero share still
                // does nothing.
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                float share = s.Get(Stat.MaxHealthHitShare);
                if (share <= 0f) return;
                // Dealt after the triggering hit's Damage has returned, as a separate hit coming
                // from the player's position.
                var d = HealthHit(__instance, hit.m_damage, share);
                LastHealthHit = Raw(d);
                ++HealthHits;
                Deal(__instance, me, d, me.transform.position);
            }
        }

        /// <summary>
        /// Sums the eight combat damage types; other DamageTypes fields are left out.
        /// </summary>
        private static float Raw(HitData.DamageTypes d) =>
            d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
            + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>What a health hit falls as: a share of the target's
        /// maximum health, held in the proportions of the hit that struck
        /// it.  Blunt where the hit is of nothing.</summary>
        public static HitData.DamageTypes HealthHit(Character target,
                                                    HitData.DamageTypes like,
                                                    float share)
        {
            // 1000 max health at a share of 0.05 gives 50. A hit of 30 slash and 10 fire scales by
            // k = 1.25 into 37.5 slash and 12.5 fire.
            float total = target.GetMaxHealth() * share;
            float raw = Raw(like);
            var d = new HitData.DamageTypes();
            // A pattern with no damage sends the whole amount as blunt, which also keeps k from
            // dividing by zero.
            if (raw <= 0f) { d.m_blunt = total; return d; }
            float k = total / raw;
            d.m_blunt     = like.m_blunt * k;     d.m_slash     = like.m_slash * k;
            d.m_pierce    = like.m_pierce * k;    d.m_fire      = like.m_fire * k;
            d.m_frost     = like.m_frost * k;     d.m_lightning = like.m_lightning * k;
            d.m_poison    = like.m_poison * k;    d.m_spirit    = like.m_spirit * k;
            return d;
        }

        /// <summary>
        /// force skips the chance roll but still needs a positive share. The state subject selects
        /// which chance and share rows are read.
        /// </summary>
        public static float Explode(Character dead, Player killer, Subject state,
                                    float bleedLeft, bool force = false)
        {
            if (dead == null || killer == null) return 0f;
            float chance = force ? 1f : ElementalBonuses.Read(killer, Stat.KillExplosionChance, state);
            if (chance <= 0f || (!force && UnityEngine.Random.value >= chance)) return 0f;
            float share = ElementalBonuses.Read(killer, Stat.KillExplosionShare, state);
            if (share <= 0f) return 0f;

            bool burning = state == Subject.VsBurning;
            // A burning death bursts for a share of max health, and a bleeding death for a share
            // of the bleed still left.
            float pool = burning ? dead.GetMaxHealth() : bleedLeft;
            if (pool <= 0f) return 0f;
            // 400 max health at a share of 0.1, with +20% damage, +10% area, +30% fire and no
            // elemental bonus, gives 40 × 1.6 = 64 fire. The factor is floored at 0.
            float dmg = pool * share * Mathf.Max(0f, 1f
                + ElementalBonuses.Read(killer, Stat.DamagePct)
                + ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Area)
                + (burning ? ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Fire)
                           + ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Elemental)
                           : ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Physical)));
            // A radius of 5 scaled by the area bonus, with the factor floored at 0.1: +40% gives
            // 7, and -95% gives 0.5.
            float radius = 5f * Mathf.Max(0.1f, 1f + ElementalBonuses.Read(killer, Stat.AreaPct));
            var at = dead.GetCenterPoint();
            // The visual is skipped when headless; the damage is not.
            if (!Env.Headless)
                WaveFx.Area(burning ? WaveFx.Cue.Hellfire : WaveFx.Cue.Bloodtoll,
                            dead.transform.position, Vector3.up, radius);
            var d = new HitData.DamageTypes();
            if (burning) d.m_fire = dmg; else d.m_slash = dmg;

            near.Clear();
            AreaReach.InRange(dead.transform.position, radius, near, null);
            // Iterates a copy, because a Deal that kills a neighbour may run the death hook and
            // clear near mid-loop.
            foreach (var c in new List<Character>(near))
                if (c != dead && Enemy(c, killer)) Deal(c, killer, d, at);
            // Counted even when no enemy stood in range.
            ++Explosions; LastExplosion = dmg;
            return dmg;
        }

        // ---- one damage kind granting another ------------------------

        /// <summary>The rows attack damage is read from: attack, melee and
        /// ranged.</summary>
        private static readonly Subjects AttackRows = Subjects.Of(Subject.Attack, Subject.Melee, Subject.Ranged).Slotted();

        /// <summary>
        /// Spells gain a share of the slotted attack, melee and ranged damage increases, read from
        /// a transfer row that requires both DamageBonuses and Spell.
        /// </summary>
        public static float SpellDamageGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = s.Get(Stat.ModifierTransferPct,
                Subjects.Of(Subject.DamageBonuses, Subject.Spell).Require(Subject.DamageBonuses, Subject.Spell));
            return share > 0f
                ? share * s.Get(Stat.DamagePct,
                    AttackRows)
                : 0f;
        }

        /// <summary>
        /// With to set to None, the row must carry what and None; otherwise it must carry both what
        /// and to.
        /// </summary>
        private static float Share(StatSet s, Subject what, Subject to) =>
            to == Subject.None
                ? s.Get(Stat.ModifierTransferPct, Subjects.Of(what).Require(what, Subject.None))
                : s.Get(Stat.ModifierTransferPct, Subjects.Of(what, to).Require(what, to));

        /// <summary>
        /// Attacks gain a share of the slotted spell damage increases.
        /// </summary>
        public static float AttackDamageGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.DamageBonuses, Subject.Attack);
            return share > 0f
                ? share * s.Get(Stat.DamagePct,
                    Subjects.Of(Subject.Spell).Slotted())
                : 0f;
        }

        /// <summary>
        /// Attacks gain a share of cast speed.
        /// </summary>
        public static float AttackSpeedGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.CastSpeedBonuses, Subject.Attack);
            return share > 0f ? share * s.Get(Stat.CastSpeedPct) : 0f;
        }

        /// <summary>
        /// Max eitr gains a share of the max health increase.
        /// </summary>
        public static float MaxEitrGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.HealthBonuses, Subject.OfEitr);
            return share > 0f ? share * s.Get(Stat.MaxHealthPct) : 0f;
        }

        /// <summary>
        /// A share of the block power increases, with the multiplier taken out.
        /// </summary>
        public static float ParryGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.BlockPowerBonuses, Subject.None);
            return share > 0f ? share * BlockIncreases(s) : 0f;
        }

        /// <summary>The increases to <see cref="Stat.BlockPowerPct"/>, with its
        /// multiplier taken back out of the total.</summary>
        public static float BlockIncreases(StatSet s)
        {
            // A total of +80% with a multiplier of 1.2 gives 1.8 / 1.2 - 1 = 0.5. A non-positive
            // multiplier returns 0.
            float mul = s.MulOf(Stat.BlockPowerPct);
            return mul > 0f ? (1f + s.Get(Stat.BlockPowerPct)) / mul - 1f : 0f;
        }

        public static float CastSpeedGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = s.Get(Stat.ModifierTransferPct,
                Subjects.Of(Subject.AttackSpeedBonuses, Subject.Spell).Require(Subject.AttackSpeedBonuses, Subject.Spell));
            // Spells gain a share of attack speed beyond skill speed.
            return share > 0f ? share * (s.Get(Stat.AttackSpeedPct) - s.Get(Stat.SkillSpeedPct)) : 0f;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class OnDeath
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Only the instance that owns the dying creature's network view rolls, and
                    // never for a dying player.
                    if (__instance == null || __instance.IsPlayer() || __instance.m_nview == null
                        || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                    // Only a kill whose last hit came from a Player can burst.
                    var killer = __instance.m_lastHit?.GetAttacker() as Player;
                    if (killer == null) return;
                    // A creature that is both burning and bleeding gets two separate rolls and can
                    // burst twice.
                    if (DamageNet.Has(__instance, SEMan.s_statusEffectBurning))
                        Explode(__instance, killer, Subject.VsBurning, 0f);
                    float bleed = Combat.BleedLeft(__instance);
                    if (bleed > 0f)
                        Explode(__instance, killer, Subject.VsBleeding, bleed);
                }
                catch (Exception e) { Guard.Report("sigils: explosion on kill", e); }
            }
        }
    }
}
