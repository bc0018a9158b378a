/*
 * Adjusts ailments on their way in and out of play. Ailments reaching the local player are cut by
 * resistance and by energy-shield payment, and a bleed may instead be shortened through
 * carefulCut, which Incoming stashes and WoundSeconds spends once, so Incoming must run before
 * WoundSeconds for the same wound. When a non-player creature dies to a player, its remaining fire
 * or wound goes to the nearest hostile creature through Give, which applies it locally or sends
 * the RPC that Listen registers on every Character. Separate patches flash remaining fire into
 * instant damage, lay ember pools behind a burning runner (throttled by trailNext), and shorten
 * elemental effects on the local player once each, tracked in scaled.
 */
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Ailment transplant on death, the fire burst, ailment resistance, ember trails and shortened effects.
///
/// Deaths play out on the machine that owns whoever dies, and the creature an ailment passes to may be
/// owned by another machine, hence the RPC.
/// </summary>
public static class AilmentOps
{
    /// <summary>
    /// RPC name shared by Give's InvokeRPC and Listen's Register; its payload is kind as int, the
    /// amount left, and the sender's player id.
    /// </summary>
    private const string GiveRpc = "PT_AilmentGive";
    /// <summary>
    /// Text trace of the last owned death that had a player attacker, rebuilt by Deaths: fire left,
    /// the dealer's ash stat, and where any fire went.
    /// </summary>
    public static string LastDeath = "";
    /// <summary>
    /// Upper bound on the resistance fraction; a stat of 0.9 clamps to 0.75, so at least a quarter
    /// of any ailment gets through.
    /// </summary>
    public const float AilmentResistCap = 0.75f;

    /// <summary>
    /// Time.time before which Ground lays no further ember pool.
    /// </summary>
    private static float trailNext;
    /// <summary>
    /// Resistance held back by Incoming for a bleed under the careful cut; WoundSeconds applies it
    /// once and sets it back to zero, and zero means nothing is pending.
    /// </summary>
    private static float carefulCut;
    /// <summary>
    /// One-slot buffer that Pool refills before each GroundEffects.Legacy call, so each call
    /// carries exactly one layer.
    /// </summary>
    private static readonly GroundLayer[] one = new GroundLayer[1];

    /// <summary>
    /// Null while no progress is loaded; every caller then leaves the value unchanged or returns.
    /// </summary>
    private static StatSet S => Progress.Current?.Stats;

    /// <summary>
    /// Chill maps to Chill, and Shock together with any unlisted kind falls through to Shock.
    /// </summary>
    private static Subject GaugeChip(AilmentGauges.Kind kind)
    {
        switch (kind)
        {
            case AilmentGauges.Kind.Ignite: return Subject.Burning;
            case AilmentGauges.Kind.Poison: return Subject.Poisoning;
            case AilmentGauges.Kind.Bleed: return Subject.Bleeding;
            case AilmentGauges.Kind.Chill: return Subject.Chill;
            default: return Subject.Shock;
        }
    }

    /// <summary>How much of an ailment gets past — and whether that is allowed to take a rune for it.</summary>
    public static float Incoming(Character target, AilmentGauges.Kind kind, float add, float dealt)
    {
        // Only the local player's incoming ailments are reduced; other targets and amounts of zero
        // or less pass through unchanged.
        if (target == null || target != Player.m_localPlayer || add <= 0f) return add;
        StatSet s = S;
        if (s == null) return add;

        // Resistance is looked up for the ailment's own subject together with the general Ailment
        // subject, then clamped to 0..cap; 0.3 turns an add of 10 into 7.
        float resist = Mathf.Clamp(s.Get(Stat.AilmentResistPct,
            Subjects.Of(new[] { GaugeChip(kind), Subject.Ailment })), 0f, AilmentResistCap);
        if (resist > 0f)
        {
            // With the careful cut the resistance shortens the wound instead, and counting it here as
            // well would take it away twice over.
            if (kind == AilmentGauges.Kind.Bleed && s.Has(Stat.MasteryAilmentres2)) carefulCut = resist;
            else add *= 1f - resist;
        }

        // With share 0.5 and cost 2, dealt 20 costs 20 shield; with 10 shield, paid is 0.5, the
        // shield drops to 0, and add is multiplied by 0.75.
        if (s.Has(Stat.MasteryAilmentres1) && Ailments.ShieldWasFull && EnergyShield.Current > 0f)
        {
            float share = Tunables.Of("barrier.share");
            float cost = dealt * share * Tunables.Of("barrier.cost");
            // A cost of zero or less pays nothing, which also keeps the division from running on
            // zero.
            float paid = cost <= 0f ? 0f : Mathf.Min(1f, EnergyShield.Current / cost);
            EnergyShield.Current -= cost * paid;
            add *= 1f - share * paid;
            // The rune cue plays only when some shield was actually spent.
            if (paid > 0f)
                WaveFx.Local(WaveFx.Cue.KeepRune, target.GetCenterPoint(), Vector3.up, 0.5f);
        }
        return add;
    }

    /// <summary>Careful cut, once: the wound that took is the shorter one.</summary>
    public static float WoundSeconds(Character target, float seconds)
    {
        // Leaves the wound as it is unless a careful-cut stash is pending for the local player.
        if (target != Player.m_localPlayer || carefulCut <= 0f) return seconds;
        // 8 seconds at a stash of 0.25 become 6, never below half a second; clearing the stash
        // lets the next wound run full.
        float kept = Mathf.Max(0.5f, seconds * (1f - carefulCut));
        carefulCut = 0f;
        return kept;
    }

    public static void Give(Character c, AilmentGauges.Kind kind, float left, Player from)
    {
        // Dead targets, non-positive amounts and creatures without a valid view are ignored.
        if (c == null || c.IsDead() || left <= 0f || c.m_nview == null || !c.m_nview.IsValid()) return;
        // The owner applies directly; otherwise the owner is reached by RPC, with 0 as the player
        // id when there is no source player.
        if (c.m_nview.IsOwner()) Apply(c, kind, left, from);
        else c.m_nview.InvokeRPC(GiveRpc, (int)kind, left, from != null ? from.GetPlayerID() : 0L);
    }

    private static void Apply(Character c, AilmentGauges.Kind kind, float left, Player from)
    {
        // Hold runs for every kind, including Shock, which does nothing further.
        AilmentGauges.Hold(c, kind);
        switch (kind)
        {
            case AilmentGauges.Kind.Ignite:
                DamagingAilments.Give(Subject.Burning, c, from, left);
                break;
            case AilmentGauges.Kind.Poison:
                DamagingAilments.Give(Subject.Poisoning, c, from, left);
                break;
            case AilmentGauges.Kind.Bleed:
                Combat.GiveWound(c, left, from);
                break;
            case AilmentGauges.Kind.Chill:
                c.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectFrost, resetTime: true);
                break;
            case AilmentGauges.Kind.Shock: break;
        }
    }

    /// <summary>
    /// Returns the closest living non-player, untamed creature strictly inside range, skipping
    /// non-enemies of owner when owner is given; on equal distances the first found is kept.
    /// </summary>
    private static Character Nearest(Character from, Player owner, float range)
    {
        Character best = null;
        float bestD = range * range;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == from || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
            if (owner != null && !BaseAI.IsEnemy(owner, c)) continue;
            float d = (c.transform.position - from.transform.position).sqrMagnitude;
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    /// <summary>A ground pool, one layer per damage type, each laid down on its own.</summary>
    public static void Pool(Vector3 at, float firePerSecond, float slashPerSecond, float seconds,
                             GroundSource source)
    {
        // Pools are laid on behalf of the local player, so nothing happens without one.
        Player p = Player.m_localPlayer;
        if (p == null) return;
        // Where it settles on the floor below.
        at = Floor.Under(at, 0.5f, 2f);
        // Each damage type gets its own call; a rate of zero or less skips that layer, and both
        // zero lays nothing.
        if (firePerSecond > 0f)
        {
            one[0] = new GroundLayer { Type = GroundType.Fire, Dps = firePerSecond };
            GroundEffects.Legacy(p, source, at, Tunables.Of("ground.radius"), seconds, one);
        }
        if (slashPerSecond > 0f)
        {
            one[0] = new GroundLayer { Type = GroundType.Physical, Dps = slashPerSecond };
            GroundEffects.Legacy(p, source, at, Tunables.Of("ground.radius"), seconds, one);
        }
    }

    public static void BleedCleansed(Player p, float left)
    {
        // Requires loaded stats with the second bleed mastery.
        if (p == null || left <= 0f || !(S?.Has(Stat.MasteryBleed2) ?? false)) return;
        // A share of what the cleansed wound had left, spread over the pool's span.
        float span = EffectDuration.Area(Tunables.Of("ground.seconds"));
        // With 40 left, a ground share of 0.5 and a 5-second span, the pool deals 4 per second for
        // 5 seconds; the 0.5 floor keeps a tiny span from inflating the rate.
        Pool(p.transform.position, 0f, left * Tunables.Of("bleed.ground-share") / Mathf.Max(0.5f, span),
             span, GroundSource.WoundToGround);
    }

    /// <summary>
    /// Registers the give RPC on every Character as it wakes, so Give can reach creatures owned by
    /// another machine.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private static class Listen
    {
        private static void Postfix(Character __instance)
        {
            ZNetView view = __instance?.m_nview;
            if (view == null || !view.IsValid()) return;
            view.Register<int, float, long>(GiveRpc, (sender, kind, left, pid) =>
            {
                // Only the owner applies, matching Give's local branch.
                if (!view.IsOwner()) return;
                Player from = null;
                // The id is matched against loaded players; an unknown id or 0 leaves from null.
                foreach (Player p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == pid) { from = p; break; }
                Apply(__instance, (AilmentGauges.Kind)kind, left, from);
            });
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    private static class Deaths
    {
        /// <summary>
        /// Runs as a prefix, so the dying creature's burning effect and last hit are read before
        /// OnDeath itself runs.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance)
        {
            try
            {
                // Only the owning machine handles a non-player death, and only kills whose last
                // hit came from a player spread anything.
                if (__instance == null || __instance.IsPlayer()
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                HitData last = __instance.m_lastHit;
                Player dealer = last?.GetAttacker() as Player;
                if (dealer == null) return;

                float range = Tunables.Of("ailment.spread-range");
                SE_Burning burning = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                LastDeath = "burning " + (burning != null ? Ailments.FireLeft(burning).ToString("0.#") : "none")
                          + ", ash " + ElementalBonuses.Read(dealer, Stat.MasteryIgnite1);

                // Ignite spread needs both a live burning effect and the dealer's first ignite
                // mastery.
                if (burning != null && ElementalBonuses.Read(dealer, Stat.MasteryIgnite1) > 0f)
                {
                    // 12 fire left at a spread share of 0.5 passes 6 to the nearest enemy.
                    float left = Ailments.FireLeft(burning) * Tunables.Of("ignite.spread-share");
                    Character next = Nearest(__instance, dealer, range);
                    LastDeath += ", next " + (next != null
                        ? next.m_name + " " + Vector3.Distance(next.transform.position, __instance.transform.position).ToString("0.0") + " m"
                        : "none") + ", gives " + left.ToString("0.#");
                    if (next != null && left > 0f)
                    {
                        Give(next, AilmentGauges.Kind.Ignite, left, dealer);
                        WaveFx.Play(WaveFx.Cue.EmberTrail, next.GetCenterPoint(), Vector3.up, 0.8f);
                    }
                }
                // The wound moves only when the killing blow carries the Primary flag, which
                // HitFlags carries across machines.
                if ((HitFlags.Of(last) & HitFlags.Primary) != 0
                    && ElementalBonuses.Read(dealer, Stat.MasteryBleed1) > 0f)
                {
                    float left = Combat.WoundLeft(__instance) * Tunables.Of("bleed.transplant-share");
                    Character next = Nearest(__instance, dealer, range);
                    if (next != null && left > 0f)
                    {
                        Give(next, AilmentGauges.Kind.Bleed, left, dealer);
                        WaveFx.Play(WaveFx.Cue.BleedPool, next.GetCenterPoint(), Vector3.up, 0.6f);
                    }
                }
            }
            catch (Exception e) { Guard.Report("смерть: перенос недуга", e); }
        }
    }

    /// <summary>An alternate attack on a burning foe takes a share of the fire it has left and deals it
    /// at once, as fire.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Flash
    {
        /// <summary>
        /// Runs after the owner has resolved the hit, and only for unavoided Alternate hits from a
        /// player with the second ignite mastery.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || IncomingHit.Avoided || __instance.IsDead()
                || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            if ((HitFlags.Of(hit) & HitFlags.Alternate) == 0) return;
            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || ElementalBonuses.Read(attacker, Stat.MasteryIgnite2) <= 0f) return;
            SE_Burning burning = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
            if (burning == null) return;
            // 10 fire left at a flash share of 0.3 yields 3 instant fire damage.
            float portion = Ailments.FireLeft(burning) * Tunables.Of("ignite.flash-share");
            if (portion <= 0f) return;
            // The portion is consumed before it is dealt, so the same fire is not both left to
            // burn and dealt now.
            Ailments.Consume(burning, portion);
            // The new hit has no flags set, so it never reads as Alternate itself.
            HitData flash = new() { m_point = __instance.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            flash.m_damage.m_fire = portion;
            flash.SetAttacker(attacker);
            DamageNumbers.Note(flash, __instance);
            __instance.ApplyDamage(flash, true, false);
            WaveFx.Play(WaveFx.Cue.EmberTrail, __instance.GetCenterPoint(), Vector3.up, 1.1f);
        }
    }

    /// <summary>The embers: while the player runs burning, fire pools are left on the ground a tick apart,
    /// taken from the fire the player has left — or, when always burning, from the player's own burn.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    private static class Ground
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player leaves embers.
            if (__instance != Player.m_localPlayer) return;
            StatSet s = AilmentOps.S;
            // Needs the first fire mastery, running on the ground, and the interval to have
            // passed.
            if (s == null || !s.Has(Stat.MasteryFire1) || !__instance.IsRunning() || !__instance.IsOnGround()
                || Time.time < trailNext) return;
            SE_Burning burning = __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
            bool perpetual = s.Has(Stat.AlwaysBurning);
            // && binds tighter than ||, so this returns when there is no burning effect, or when
            // no fire is left and the player is not always burning.
            if (burning == null || Ailments.FireLeft(burning) <= 0f && !perpetual) return;
            trailNext = Time.time + Tunables.Of("ember.interval");
            float leftover;
            if (Ailments.FireLeft(burning) > 0f)
            {
                // 10 fire left at an ember share of 0.2 moves 2 from the burn into the pool.
                leftover = Ailments.FireLeft(burning) * Tunables.Of("ember.share");
                Ailments.Consume(burning, leftover);
            }
            else
            {
                // The player's own burn per second, over the effect's remaining span, at the ember share.
                leftover = Keystones.OwnBurnPerSecond(__instance, s)
                         * Mathf.Max(1f, burning.m_ttl) * Tunables.Of("ember.share");
            }
            float span = EffectDuration.Area(Tunables.Of("ground.seconds"));
            // The pool's fire per second is the leftover times ember power, spread over the span.
            Pool(__instance.transform.position, leftover * Tunables.Of("ember.power") / Mathf.Max(0.5f, span),
                 0f, span, GroundSource.EmberTrail);
        }
    }

    /// <summary>What this machine hung upon itself, and how shortened: the same effect can pass twice;
    /// the shortening runs once.</summary>
    private sealed class Scaled { public float Ttl; }
    /// <summary>
    /// Keyed by effect instance, holding the lifetime it was shortened to; entries go away with
    /// their effects.
    /// </summary>
    private static readonly ConditionalWeakTable<StatusEffect, Scaled> scaled = new();

    /// <summary>Elemental effects on the player hold shorter by how far the player's resistance goes past
    /// its cap.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool),
        typeof(int), typeof(float), typeof(short) })]
    private static class Residual
    {
        private static void Postfix(SEMan __instance, StatusEffect __result)
        {
            // Only effects added to the local player's SEMan are considered.
            if (__result == null || __instance.m_character != Player.m_localPlayer) return;
            // An effect already shortened to its current length is not shortened again.
            if (scaled.TryGetValue(__result, out Scaled done) && Mathf.Approximately(done.Ttl, __result.m_ttl)) return;
            int hash = __result.NameHash();
            StatSet s = AilmentOps.S;
            // Shortening requires the first resist mastery.
            if (s == null || !s.Has(Stat.MasteryResists1)) return;
            Subject kind; float raw;
            // Only burning, poison, frost and lightning are shortened; any other effect returns.
            if (hash == SEMan.s_statusEffectBurning) { kind = Subject.Fire; raw = s.Get(Stat.FireResistPct); }
            else if (hash == SEMan.s_statusEffectPoison) { kind = Subject.Poison; raw = s.Get(Stat.PoisonResistPct); }
            else if (hash == SEMan.s_statusEffectFrost) { kind = Subject.Frost; raw = s.Get(Stat.FrostResistPct); }
            else if (hash == SEMan.s_statusEffectLightning) { kind = Subject.Lightning; raw = s.Get(Stat.LightningResistPct); }
            else return;
            // The share above the cap.
            float beyond = Resistances.Over(s, kind, raw + VanillaResists.Read(Player.m_localPlayer).Of(kind));
            // Nothing above the cap means no shortening.
            if (beyond <= 0f) return;
            // 20 points above the cap at 0.01 per point gives 0.8, so 10 seconds become 8; 80
            // above would give 0.2, held up at the floor.
            float factor = Mathf.Max(Tunables.Of("residual.floor"), 1f - beyond * Tunables.Of("residual.per-point"));
            __result.m_ttl *= factor;
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            scaled.Remove(__result);
            scaled.Add(__result, new Scaled { Ttl = __result.m_ttl });

            // Respread follows the lifetime change to the shortened effect.
            Ailments.Respread(__result);
        }
    }
}
