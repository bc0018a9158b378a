/*
 * Runs several stat-driven combat effects for the local player. A periodic roll can cast chain
 * lightning at a random nearby enemy. A fire field deals back a share of the fire taken in the
 * last second. Kills of burning or bleeding enemies can explode, and hits can add damage sized
 * from the target's max health. Harmony patches on RPC_Damage and ApplyDamage measure incoming
 * fire, the Player.Update postfix drives the field and lightning ticks, the Damage postfix rolls
 * health hits, and the OnDeath prefix triggers explosions. Damage dealt here runs with a
 * thread-static flag set so the patches can tell it apart. Helpers also convert one stat family
 * into another as "gifts".
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class BossSigilPowers
    {
        /// <summary>
        /// Shared scratch list for area queries, cleared before each use and copied before
        /// iterating.
        /// </summary>
        static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Ring buffer of the times and fire amounts of the last Window recorded fire hits.
        /// </summary>
        static readonly float[] takenAt = new float[Window];
        static readonly float[] takenFire = new float[Window];
        static readonly Subjects AttackRows = Subjects.Of(Subject.Attack, Subject.Melee, Subject.Ranged).Slotted();

        /// <summary>
        /// Counters and last values written only for inspection; nothing in this class reads them
        /// back.
        /// </summary>
        public static int AirCasts, AirRolls, Retorts, RetortTicks, Explosions, HealthHits;
        public static float LastRetortDps, LastExplosion, LastHealthHit;
        public static float LastIn, LastRaw, LastUsed;
        public static bool LastTick;
        /// <summary>
        /// When non-null, Taken appends one formatted line per damage to the local player.
        /// </summary>
        public static List<string> Trace;

        /// <summary>
        /// True only while Deal is inside Character.Damage, and reset in finally even if Damage
        /// throws.
        /// </summary>
        [ThreadStatic] static bool ours;
        public static bool Ours { get { return ours; } }

        /// <summary>
        /// The last HitData seen by the RPC_Damage prefix for the local player, with its fire
        /// before ApplyDamage. Taken uses it to tell RPC hits from other damage.
        /// </summary>
        static HitData rawHit;
        static float rawFire;

        static StatSet S { get { return Progress.Current?.Stats; } }

        /// <summary>
        /// Excludes self, the dead, players and tamed creatures before asking BaseAI whether the
        /// pair are hostile.
        /// </summary>
        static bool Enemy(Character c, Character me)
        {
            return c != null && c != me && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(me, c);
        }

        static void Deal(Character c, Character from, HitData.DamageTypes d, Vector3 origin)
        {
            HitData h = new HitData { m_damage = d };
            h.m_point = c.GetCenterPoint();
            Vector3 diff = h.m_point - origin;
            // Falls back to straight up when target and origin nearly coincide, avoiding
            // normalizing a near-zero vector.
            h.m_dir = diff.sqrMagnitude > 0.001f ? diff.normalized : Vector3.up;
            h.SetAttacker(from);
            // Marked as an echo and flagged as ours so OnHit and OnFireTaken skip this hit.
            Combat.Echo.Mark(h);
            ours = true;
            try { c.Damage(h); }
            finally { ours = false; }
        }

        public static float AirChance(StatSet s)
        {
            return s != null ? s.Get(Stat.EikthyrChainChance, Subjects.Of(Subject.Periodic).Require(Subject.Periodic)) : 0f;
        }

        public static float AirRadius(StatSet s)
        {
            // Base radius 80, scaled by chain-lightning range bonuses and never below 1.
            return s != null ? Mathf.Max(1f, s.Apply(Stat.RangePct, 80f, Subjects.Of(Subject.ChainLightning))) : 80f;
        }

        static float nextAir;
        public static float AirEvery { get { return Cooldowns.Of(1.2f, Subject.PassiveEffect); } }

        public static bool AirTick(Player me, bool force = false)
        {
            StatSet s = S;
            if (me == null || s == null) return false;
            // force skips the stat and always casts if an enemy is near.
            float chance = force ? 1f : AirChance(s);
            if (chance <= 0f) return false;
            // Counts every roll made with a positive chance, hit or miss.
            AirRolls++;
            if (UnityEngine.Random.value >= chance) return false;
            near.Clear();
            AreaReach.InRange(me.transform.position, AirRadius(s), near);
            List<Character> ok = new List<Character>();
            foreach (Character c in near) if (Enemy(c, me)) ok.Add(c);
            if (ok.Count == 0) return false;
            Character target = ok[UnityEngine.Random.Range(0, ok.Count)];
            ItemDrop.ItemData w = ((Humanoid)me).GetCurrentWeapon();
            // Uses the equipped weapon's total damage, or 10 without a weapon or with a tamed-only
            // one. The fire dealt has a floor of 8: if Share were 0.5, a 10-damage weapon would
            // give 5, raised to 8.
            float bare = w != null && !w.m_shared.m_tamedOnly ? w.GetDamage().GetTotalDamage() : 10f;
            float fire = Mathf.Max(8f, bare * ChainLightning.Share);
            ChainLightning.CastAt(target, me, fire, ChainLightning.Targets(s, true));
            AirCasts++;
            return true;
        }

        public static float RetortShare(StatSet s)
        {
            return s != null ? s.Get(Stat.RetortField, Subjects.Of(Subject.Fire).Require(Subject.Fire)) : 0f;
        }

        public static float RetortDuration(StatSet s)
        {
            // One second base duration, adjusted by aura effect-duration bonuses.
            return 1f * EffectDuration.Local(s == null ? 0f : s.Get(Stat.EffectDurationPct, Subjects.Of(Subject.Aura).Require(Subject.Aura)));
        }

        public static float RetortArea(StatSet s)
        {
            // Base area 4, scaled by aura area bonuses and never below 0.5.
            return Mathf.Max(0.5f, s == null ? 4f : s.Apply(Stat.AreaPct, 4f, Subjects.Of(Subject.Aura)));
        }

        const int Window = 32;
        static int takenNext;
        static float retortDps;
        static float retortUntil, retortNext, retortRadius;

        public static bool RetortActive { get { return Time.time < retortUntil; } }

        static float TakenLastSecond()
        {
            // Sums fire from buffer slots stamped within the last second. With more than Window
            // hits in that second, the oldest are overwritten and drop out.
            float t = 0f;
            float from = Time.time - 1f;
            for (int i = 0; i < Window; i++)
                if (takenAt[i] > from && takenAt[i] <= Time.time)
                    t += takenFire[i];
            return t;
        }

        public static void OnFireTaken(float fire)
        {
            // Gem auras get every fire hit except those from this class's own damage, gem hits or
            // gem self-hits, even when no field share is set.
            if (fire > 0f && !ours && !PassiveTree.Gems.GemHits.Ours && !PassiveTree.Gems.GemRuntime.SelfHit) PassiveTree.Gems.GemAuras.FireTaken(fire);
            StatSet s = S;
            if (fire <= 0f || s == null || ours) return;
            float share = RetortShare(s);
            if (share <= 0f) return;
            takenAt[takenNext] = Time.time;
            takenFire[takenNext] = fire;
            takenNext = (takenNext + 1) % Window;
            // Recomputed from the whole window on each hit: 30 fire in the last second with share
            // 0.5 gives 15 per second.
            retortDps = TakenLastSecond() * share;
            float dur = RetortDuration(s);
            // Each hit restarts the field for the full duration from now.
            retortUntil = Time.time + dur;
            retortRadius = RetortArea(s);
            // An idle field ticks at once, while a running one keeps its schedule so frequent hits
            // do not speed up ticks.
            if (retortNext < Time.time) retortNext = Time.time;
            Retorts++;
            LastRetortDps = retortDps;
            RetortFx.Publish(Player.m_localPlayer, retortRadius, dur);
        }

        public static float RetortRadiusNow { get { return retortRadius; } }

        static void RetortTick(Player me)
        {
            if (!RetortActive || Time.time < retortNext) return;
            // Ticks every 0.25 s, each dealing a quarter of retortDps, so one second deals
            // retortDps before scaling.
            retortNext = Time.time + 0.25f;
            StatSet s = S;
            if (s == null) return;
            HitData.DamageTypes d = new HitData.DamageTypes { m_fire = retortDps * 0.25f };
            // Scaled by the sum of general, area and aura damage bonuses.
            DamageModel.Scale(ref d, s, s.Get(Stat.DamagePct) + s.Get(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted()) + s.Get(Stat.DamagePct, Subjects.Of(Subject.Aura).Slotted()));
            Vector3 at = me.transform.position;
            near.Clear();
            AreaReach.InRange(at, retortRadius, near);
            foreach (Character c in new List<Character>(near))
                if (Enemy(c, me))
                {
                    Deal(c, me, d, at);
                    RetortTicks++;
                }
        }

        /// <summary>
        /// Reverses mitigation by dividing by the product of the vanilla weakness factor, the part
        /// not resisted and the damage-taken amplifier clamped to 0.4–5. With 20 fire, factor 1,
        /// 50% resist and amp 1, gross is 0.5 and the result is 40. When gross is at most 0.01, for
        /// instance at full resistance, the input comes back unchanged.
        /// </summary>
        public static float Unmitigated(Player p, float fire)
        {
            StatSet s = S;
            if (p == null || s == null || fire <= 0f) return fire;
            VanillaResists.Ledger v = VanillaResists.Read(p);
            float vanilla = v.WeakFactor(HitData.DamageType.Fire);
            float pct = Resistances.Of(s, Subject.Fire, s.Get(Stat.FireResistPct) + s.Get(Stat.ElementalResistPct) + v.Of(HitData.DamageType.Fire));
            float retaken = Mathf.Max(0f, 1f - pct);
            float amp = Mathf.Clamp(1f + s.Get(Stat.DamageTakenPct), 0.4f, 5f);
            float gross = vanilla * retaken * amp;
            return gross > 0.01f ? fire / gross : fire;
        }

        static float Raw(HitData.DamageTypes d)
        {
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>
        /// Spreads maxHealth × share over the damage types in proportion to like. At 1000 max
        /// health and share 0.05, a hit of 30 slash and 10 fire becomes 37.5 slash and 12.5 fire.
        /// When like has no positive total, all of it goes to blunt.
        /// </summary>
        public static HitData.DamageTypes HealthHit(Character target, HitData.DamageTypes like, float share)
        {
            float total = target.GetMaxHealth() * share;
            float raw = Raw(like);
            HitData.DamageTypes d = new HitData.DamageTypes();
            if (raw <= 0f) { d.m_blunt = total; return d; }
            float scale = total / raw;
            d.m_blunt = like.m_blunt * scale; d.m_slash = like.m_slash * scale; d.m_pierce = like.m_pierce * scale;
            d.m_fire = like.m_fire * scale; d.m_frost = like.m_frost * scale; d.m_lightning = like.m_lightning * scale;
            d.m_poison = like.m_poison * scale; d.m_spirit = like.m_spirit * scale;
            return d;
        }

        /// <summary>
        /// Burning kills use the victim's max health and bleeding kills the remaining bleed. Damage
        /// is held × share × max(0, 1 + pct), so 200 held, share 0.1 and pct 0.5 give 30, within 5
        /// m × max(0.1, 1 + area). Returns 0 when nothing explodes.
        /// </summary>
        public static float Explode(Character dead, Player killer, Subject state, float bleedLeft, bool force = false)
        {
            if (dead == null || killer == null) return 0f;
            float chance = force ? 1f : ElementalBonuses.Read(killer, Stat.KillExplosionChance, state);
            if (chance <= 0f || (!force && UnityEngine.Random.value >= chance)) return 0f;
            float share = ElementalBonuses.Read(killer, Stat.KillExplosionShare, state);
            if (share <= 0f) return 0f;
            bool burning = state == Subject.VsBurning;
            float held = burning ? dead.GetMaxHealth() : bleedLeft;
            if (held <= 0f) return 0f;
            float pct = ElementalBonuses.Read(killer, Stat.DamagePct)
                + ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Area)
                + (burning
                    ? ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Fire) + ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Elemental)
                    : ElementalBonuses.Read(killer, Stat.DamagePct, Subject.Physical));
            float fire = held * share * Mathf.Max(0f, 1f + pct);
            float radius = 5f * Mathf.Max(0.1f, 1f + ElementalBonuses.Read(killer, Stat.AreaPct));
            Vector3 at = dead.GetCenterPoint();
            // Only the visual is skipped headless; damage still applies.
            if (!Env.Headless)
                WaveFx.Area(burning ? WaveFx.Cue.Fire : WaveFx.Cue.BleedBurst, dead.transform.position, Vector3.up, radius);
            HitData.DamageTypes d = new HitData.DamageTypes();
            if (burning) d.m_fire = fire;
            else d.m_slash = fire;
            near.Clear();
            AreaReach.InRange(dead.transform.position, radius, near);
            foreach (Character c in new List<Character>(near))
                if (c != dead && Enemy(c, killer))
                    Deal(c, killer, d, at);
            Explosions++;
            LastExplosion = fire;
            return fire;
        }

        public static float SpellDamageGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = s.Get(Stat.ModifierTransferPct, Subjects.Of(Subject.DamageBonuses, Subject.Spell).Require(Subject.DamageBonuses, Subject.Spell));
            // Grants a share of attack-row damage bonuses to spells; the other gift helpers follow
            // the same share × source pattern.
            return share <= 0f ? 0f : share * s.Get(Stat.DamagePct, AttackRows);
        }

        static float Share(StatSet s, Subject what, Subject to)
        {
            // With Subject.None only the source subject is required on the transfer row.
            return to != Subject.None
                ? s.Get(Stat.ModifierTransferPct, Subjects.Of(what, to).Require(what, to))
                : s.Get(Stat.ModifierTransferPct, Subjects.Of(what).Require(what));
        }

        public static float AttackDamageGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.DamageBonuses, Subject.Attack);
            return share <= 0f ? 0f : share * s.Get(Stat.DamagePct, Subjects.Of(Subject.Spell).Slotted());
        }

        public static float AttackSpeedGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.CastSpeedBonuses, Subject.Attack);
            return share <= 0f ? 0f : share * s.Get(Stat.CastSpeedPct);
        }

        public static float MaxEitrGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.HealthBonuses, Subject.OfEitr);
            return share <= 0f ? 0f : share * s.Get(Stat.MaxHealthPct);
        }

        public static float ParryGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = Share(s, Subject.BlockPowerBonuses, Subject.None);
            return share <= 0f ? 0f : share * s.Get(Stat.BlockPowerPct);
        }

        public static float CastSpeedGift(StatSet s)
        {
            if (s == null) return 0f;
            float share = s.Get(Stat.ModifierTransferPct, Subjects.Of(Subject.AttackSpeedBonuses, Subject.Spell).Require(Subject.AttackSpeedBonuses, Subject.Spell));
            // Transfers attack speed minus skill speed, so skill-speed bonuses are not passed on.
            return share <= 0f ? 0f : share * (s.Get(Stat.AttackSpeedPct) - s.Get(Stat.SkillSpeedPct));
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class RawFire
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit)
            {
                // Captured before other prefixes, so rawFire is the fire as it arrived over RPC.
                if (__instance == null || hit == null || __instance != Player.m_localPlayer) return;
                rawHit = hit;
                rawFire = hit.m_damage.m_fire;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Taken
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit, out float __state)
            {
                // Fire before ApplyDamage, or 0 for anyone other than the local player.
                __state = __instance != null && hit != null && __instance == Player.m_localPlayer ? hit.m_damage.m_fire : 0f;
            }

            static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (__instance == null || hit == null || __instance != Player.m_localPlayer) return;
                float fire = Mathf.Max(__state, hit.m_damage.m_fire);
                // Burning ticks and hits that did not come through the captured RPC already carry
                // mitigation, so Unmitigated scales them back up. Direct RPC hits use the larger
                // of the observed fire and the captured raw fire.
                bool tick = hit.m_hitType == HitData.HitType.Burning || hit != rawHit;
                if (!tick) fire = Mathf.Max(fire, rawFire); else if (fire > 0f) fire = Unmitigated((Player)__instance, fire);
                LastIn = Mathf.Max(__state, hit.m_damage.m_fire);
                LastRaw = rawFire;
                LastTick = tick;
                LastUsed = fire;
                if (Trace != null) Trace.Add(string.Format("{0:0.00} {1} in {2:0.0} raw {3:0.0} same {4} used {5:0.0}", Time.time, hit.m_hitType, LastIn, rawFire, hit == rawHit, fire));
                // Cleared so a later ApplyDamage without an RPC counts as a tick.
                rawHit = null;
                try { OnFireTaken(fire); }
                catch (Exception ex) { Guard.Report("сигилы: ответный жар", ex); }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || __instance.IsDead()) return;
                try
                {
                    RetortTick(__instance);
                    AirRain.Tick(__instance);
                    // The timer advances before the roll, so a missed roll still waits a full
                    // AirEvery, and nothing is scheduled while the chance is zero.
                    if (Time.time >= nextAir && AirChance(S) > 0f)
                    {
                        nextAir = Time.time + AirEvery;
                        AirTick(__instance);
                    }
                }
                catch (Exception ex) { Guard.Report("сигилы: такт", ex); }
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        static class OnHit
        {
            static void Postfix(Character __instance, HitData hit)
            {
                // Secondary hits from this and related systems are ignored so a health hit cannot
                // trigger further health hits.
                if (ours || hit == null || ChainLightning.Ours || Immobilize.Ours || Phantoms.Is(hit) || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit))
                    return;
                // Hits without a skill type never roll a health hit.
                if (hit.m_skill == Skills.SkillType.None) return;
                Player me = Player.m_localPlayer;
                if (me == null || hit.GetAttacker() != me || !Enemy(__instance, me)) return;
                StatSet s = S;
                if (s == null) return;
                float chance = s.Get(Stat.MaxHealthHitChance);
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                float share = s.Get(Stat.MaxHealthHitShare);
                if (share <= 0f) return;
                HitData.DamageTypes d = HealthHit(__instance, hit.m_damage, share);
                LastHealthHit = Raw(d);
                HealthHits++;
                Deal(__instance, me, d, me.transform.position);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        static class OnDeath
        {
            [HarmonyPriority(Priority.High)]
            static void Prefix(Character __instance)
            {
                try
                {
                    // Runs only on the owner of a dying non-player, and only when the last hit
                    // came from a player.
                    if (__instance == null || __instance.IsPlayer() || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                    Player killer = __instance.m_lastHit?.GetAttacker() as Player;
                    if (killer == null) return;
                    // A victim both burning and bleeding can trigger both explosions in one death.
                    if (DamageNet.Has(__instance, SEMan.s_statusEffectBurning)) Explode(__instance, killer, Subject.VsBurning, 0f);
                    float left = Combat.BleedLeft(__instance);
                    if (left > 0f) Explode(__instance, killer, Subject.VsBleeding, left);
                }
                catch (Exception ex) { Guard.Report("сигилы: взрыв при убийстве", ex); }
            }
        }
    }
}
