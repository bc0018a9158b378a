using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Immobilize: an ailment that roots an enemy in place for a while. An enemy that
// dies rooted can burst, damaging the enemies around it.
public static class Immobilize
{
    /// <summary>
    /// Routed RPC name; every client registers it, so the apply reaches whoever owns the target's
    /// ZDO.
    /// </summary>
    const string Rpc = "PT_Immobilize";

    // The status effect applied to the target.
    public static readonly int Hash = StringExtensionMethods.GetStableHashCode("ImmobilizedAshlands");

    /// <summary>
    /// Registered on game start and again on spawn; Register skips repeat calls while the same RPC
    /// instance lives.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class Boot { static void Postfix() => Register(); }
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Spawned { static void Postfix() { Register(); ChainLightning.EnsureTerm(); } }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class OnHit
    {
        static void Postfix(Character __instance, HitData hit)
        {
            // Damage dealt by our own bursts, chain lightning, sigils or gem hits must not roll
            // another freeze, or one hit could chain roots forever.
            if (Ours || ChainLightning.Ours || BossSigilPowers.Ours || Gems.GemHits.Ours || hit == null) return;
            var me = Player.m_localPlayer;
            // Only the local player's own hits roll here, so each client rolls for itself and a
            // hit is never rolled twice.
            if (me == null || hit.GetAttacker() != me || !Enemy(__instance, me)) return;

            var s = Progress.Current?.Stats;
            float chance = ChanceFor(me.GetCurrentWeapon(), CriticalHits.IsAlternative(hit), s, HitContext.Of(hit));
            if (__instance.IsBoss()) chance *= BossChanceFactor;  // bosses shrug off freezes

            // A roll of exactly the chance fails, so a chance of 1 always lands and 0 never does.
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;

            Apply(__instance, me, Duration(s));
        }
    }

    // The weapon's proc chance plus any tree node, scaled by ailment build.
    public static float ChanceFor(ItemDrop.ItemData weapon, bool secondary, StatSet s, Subjects scope)
    {
        // Flat chance from the weapon and the tree are summed before the ailment-build scaling;
        // for example 10 plus 5 at +100% build gives 30, clamped to 0..1.
        float buildPct = WeaponProcs.Immobilize(weapon, secondary)
            + (s?.Get(Stat.ImmobilizeChance, scope) ?? 0f);
        scope.Add(Subject.Immobilize);
        return Mathf.Clamp01(s?.Apply(Stat.AilmentBuildPct, buildPct,
            scope.Require(Subject.Immobilize, Subject.None)) ?? buildPct);
    }

    // Data-driven ailment length (the knob is base seconds, scaled by duration%).
    public static float Duration(StatSet s)
    {
        float pct = s == null ? 0f : s.Get(Stat.AilmentDurationPct,
            Subjects.Of(Subject.Immobilize).Require(Subject.Immobilize, Subject.None));
        // The base is floored at 0.1 seconds before scaling, so a zero or negative tunable still
        // yields a short root.
        return Mathf.Max(0.1f, Tunables.Of("immobilize.duration")) * EffectDuration.Local(pct);
    }

    // A living, untamed, non-player enemy of the local player.
    static bool Enemy(Character c, Player me)
        => c != null && c != me && !c.IsDead() && !c.IsPlayer() && !c.IsTamed()
           && BaseAI.IsEnemy(me, c);

    // The chance of a boss freeze is scaled down by a tunable resistance.
    public static float BossChanceFactor
        => Mathf.Clamp01(1f - Tunables.Of("immobilize.boss-resist"));

    // Shared boss immunity, kept on the target's ZDO so every source that could
    // freeze it again honours the same cooldown.
    const string ImmuneKey = "pt_immob_immune";
    public static double ImmuneUntil(Character c)
    {
        if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return 0;
        // Stored as whole milliseconds in a long and read back as seconds; an invalid view reads
        // as 0, which is never immune.
        return c.m_nview.GetZDO().GetLong(ImmuneKey, 0L) / 1000.0;
    }
    /// <summary>
    /// Falls back to local Unity time when there is no network, so immunity still works offline,
    /// though on another clock.
    /// </summary>
    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public static bool BossImmune(Character c)
        => c != null && c.IsBoss() && Now < ImmuneUntil(c);

    public static void Apply(Character target, Player me, float seconds)
    {
        Register();
        if (target == null || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc,
            target.GetZDOID(), seconds, me != null ? me.GetPlayerID() : 0L);
    }

    /// <summary>
    /// Runs on every client; only the owner of the target's ZDO goes on, so the status and the ZDO
    /// writes happen once.
    /// </summary>
    static void OnApply(long sender, ZDOID id, float seconds, long by)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var target = go != null ? go.GetComponent<Character>() : null;
        if (target == null || target.m_nview == null || !target.m_nview.IsValid()
            || !target.m_nview.IsOwner() || target.IsDead()) return;

        var se = target.GetSEMan();
        if (se == null) return;

        if (target.IsBoss())
        {
            // Does not stack, does not refresh, and nobody else can land one on it
            // for a while.
            if (se.HaveStatusEffect(Hash) || BossImmune(target)) return;

            // Immune for the freeze itself plus a tunable cooldown.
            target.m_nview.GetZDO().Set(ImmuneKey,
                (long)((Now + seconds + Mathf.Max(0f, Tunables.Of("immobilize.boss-immunity")))
                       * 1000.0));
        }

        // Reuses an existing effect so non-boss targets refresh rather than stack; a null result
        // leaves Applied uncounted.
        var status = se.GetStatusEffect(Hash) ?? se.AddStatusEffect(Hash, true);
        if (status == null) return;
        status.m_ttl = seconds;
        status.ResetTime();            // re-apply from zero rather than keep the older timer

        // Remember who landed it, so the death burst can be credited back to them.
        if (by != 0) target.m_nview.GetZDO().Set(ByKey, by);
        Applied++;
    }

    // Counted so the effect can be checked in game rather than assumed.
    public static int Applied, Bursts;

    const string ByKey = "pt_immob_by";
    const string BurstRpc = "PT_Rootburst";

    static void OnBurst(long sender, Vector3 at, float maxHealth, long by, ZDOID dead)
    {
        // The burst goes to everyone; only the player who applied the freeze answers.
        var me = Player.m_localPlayer;
        // Player ids compared here are the ones written to the ZDO on apply, so only the applier's
        // client deals the damage.
        if (me == null || me.GetPlayerID() != by || me.IsDead()) return;

        var s = Progress.Current?.Stats;
        if (s == null || !s.Has(Stat.ImmobilizeDeathBurst)) return;

        // Burst damage is a tunable fraction of the dead creature's max health, passed in the RPC
        // because the body may already be gone.
        float raw = maxHealth * Mathf.Max(0f, Tunables.Of("immobilize.burst"));
        if (raw <= 0f) return;

        float radius = Mathf.Max(0.5f, Tunables.Of("immobilize.burst.radius"));

        WaveFx.Area(WaveFx.Cue.SporeBurst, at, Vector3.up, radius);

        Bursts++;

        // Poison damage to every other enemy in range, never the dead creature itself.
        near.Clear();
        AreaReach.InRange(at, radius, near);
        foreach (var other in near)
        {
            if (!Enemy(other, me) || other.GetZDOID() == dead) continue;

            var hit = new HitData();
            hit.m_damage.m_poison = raw;
            hit.m_point = other.GetCenterPoint();
            hit.m_dir = (other.transform.position - at).normalized;
            hit.SetAttacker(me);
            // The flag tells OnHit to skip rolling a freeze from this damage; finally clears it
            // even if Damage throws.
            ours = true;
            try { other.Damage(hit); }
            finally { ours = false; }
        }
    }

    static readonly List<Character> near = new List<Character>();

    public static bool Ours => ours;
    [System.ThreadStatic] static bool ours;

    static ZRoutedRpc registered;

    static void Register()
    {
        // Re-registers when the RPC instance changes, such as after a new session, and never twice
        // on the same one.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<ZDOID, float, long>(Rpc, OnApply);
        ZRoutedRpc.instance.Register<Vector3, float, long, ZDOID>(BurstRpc, OnBurst);
    }

    // A creature that dies while frozen announces the burst to whoever froze it.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class OnDeath
    {
        /// <summary>
        /// Prefix so the status effect and ZDO are still readable before death clears them.
        /// </summary>
        static void Prefix(Character __instance)
        {
            try
            {
                if (__instance == null || __instance.IsPlayer()
                    || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                var se = __instance.GetSEMan();
                if (se == null || !se.HaveStatusEffect(Hash)) return;

                // Without a recorded source there is nobody to credit, so no burst is sent.
                long by = __instance.m_nview.GetZDO().GetLong(ByKey, 0L);
                if (by == 0) return;

                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(0, BurstRpc,
                    __instance.GetCenterPoint(), __instance.GetMaxHealth(), by, __instance.GetZDOID());
            }
            catch (Exception ex) { Guard.Report("смерть: Immobilize", ex); }
        }
    }
}
