/*
 * Runs a tailwind roll for the helmsman on the ship owner's side, and bends the wind for every
 * client while it holds. TailwindClock.Tick is a pure function of the current time, the helm and
 * the stored clock. SmallTailwind.Tick, called by the owner from the ship's CustomFixedUpdate
 * prefix, feeds it the ZDO state, the helmsman's published chance and a roll, then writes the
 * outcome back. Each local player publishes their chance on their own ZDO. While a ship updates it
 * is kept in the static context, and when Active holds, the GetWindDir postfix points the wind
 * along the ship and GetWindAngle reads zero.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Small Tailwind is a stat of the player at a ship's helm: a chance that 15 seconds of
// tailwind take hold while they steer. The clock below is a pure decision.
public static partial class TailwindClock
{
    public const double Interval = 10;   // between rolls
    public const double Duration = 15;   // how long a blow holds

    public partial struct Decision
    {
        public long Helm;        // who steers now (0 when nobody can)
        public double Next;      // when that one's next roll comes
        public double Until;     // until when the tailwind holds
        /// <summary>
        /// Rolled marks that a roll was due and used; Procced marks that the roll succeeded.
        /// </summary>
        public bool Rolled, Procced;
    }

    public static Decision Tick(double now, long helm, long oldHelm, double next, double until, float chance, float roll)
    {
        Decision d = new Decision { Helm = helm, Next = next, Until = until };
        // No helm or no chance clears the clock, so the next helmsman starts fresh.
        if (helm == 0 || chance <= 0f) { d.Next = 0; d.Until = 0; return d; }
        // A new helmsman, or an unset clock, waits one full interval before the first roll and
        // cancels any running blow. At now 100, the first roll comes at 110.
        if (oldHelm != helm || next <= 0) { d.Next = now + Interval; d.Until = 0; return d; }
        if (now < next) return d;
        d.Rolled = true;
        d.Next = now + Interval;
        // A chance above 1 is capped. With chance 0.25, a roll of 0.3 misses and leaves Until as
        // it was, while 0.2 hits and holds until now + 15. That outlasts the next roll at now +
        // 10, which may extend the blow again.
        if (roll < Math.Min(1f, chance)) { d.Procced = true; d.Until = now + Duration; }
        return d;
    }
}

// Players publish their chance on their own ZDO; the ship's owner rolls for whoever steers
// and stores the outcome on the ship's ZDO, where every client reads it.
public static class SmallTailwind
{
    const string Chance = "PT_SmallTailwindChance";   // the published chance, 0..1
    const string Helm = "PT_SmallTailwindHelm";       // who the clock was last timed for
    const string Next = "PT_SmallTailwindNext";       // the next roll, in milliseconds
    const string Until = "PT_SmallTailwindUntil";     // until when the tailwind blows, in milliseconds

    /// <summary>
    /// Uses network time when a ZNet instance exists and Time.time otherwise.
    /// </summary>
    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Times are stored as whole milliseconds in a long, and 0 reads as unset.
    /// </summary>
    static double ReadTime(ZDO z, string key) => z.GetLong(key, 0L) / 1000.0;

    // the chance the player published, 0 without a player
    static float PublishedChance(Player p) => p?.m_nview?.GetZDO()?.GetFloat(Chance, 0f) ?? 0f;

    // the ship's owner runs the clock for the player at the helm
    static void Tick(Ship ship)
    {
        if (ship?.m_nview == null || !ship.m_nview.IsValid() || !ship.m_nview.IsOwner()) return;
        ZDO z = ship.m_nview.GetZDO();
        if (z == null) return;
        // the helm counts only while its user is a living player aboard
        long helm = ship.m_shipControlls?.GetUser() ?? 0L;
        Player p = null;
        foreach (Player c in ship.m_players)
            if (c != null && c.GetPlayerID() == helm && !c.IsDead()) { p = c; break; }
        // A helm user not found among the ship's living players counts as nobody steering, which
        // clears the clock.
        if (p == null) helm = 0L;
        double now = Now, next = ReadTime(z, Next), until = ReadTime(z, Until);
        long oldHelm = z.GetLong(Helm, 0L);
        float c2 = Mathf.Clamp01(PublishedChance(p));
        // a roll is drawn only when one is due
        float roll = helm != 0L && helm == oldHelm && next > 0 && now >= next && c2 > 0f ? UnityEngine.Random.value : 1f;
        TailwindClock.Decision d = TailwindClock.Tick(now, helm, oldHelm, next, until, c2, roll);
        // Each key is written only when its value differs from what is stored. The times are
        // rounded to milliseconds, as ReadTime reads them.
        if (z.GetLong(Helm, 0L) != d.Helm) z.Set(Helm, d.Helm);
        if (ReadTime(z, Next) != d.Next) z.Set(Next, (long)Math.Round(d.Next * 1000));
        if (ReadTime(z, Until) != d.Until) z.Set(Until, (long)Math.Round(d.Until * 1000));
    }

    public static bool Active(Ship ship)
    {
        ZDO z = ship?.m_nview?.GetZDO();
        if (z == null || ReadTime(z, Until) <= Now) return false;
        long helm = ship.m_shipControlls?.GetUser() ?? 0L;
        // Besides an unexpired Until, the current helm user must be the one the clock was timed
        // for, so a new helmsman never inherits a running blow.
        return helm != 0L && helm == z.GetLong(Helm, 0L) && ship.m_shipControlls.HaveValidUser();
    }

    // the local player publishes its chance, so the ship's owner can read it
    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    static class Publish
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            ZDO z = __instance.m_nview.GetZDO();
            if (z == null) return;
            // a dead player publishes no chance
            float c = __instance.IsDead() ? 0f : Progress.Current?.Stats?.Get(Stat.SmallTailwindChance) ?? 0f;
            c = Mathf.Clamp01(c);
            // The value is rewritten only on a real change, not on every physics step.
            if (!Mathf.Approximately(z.GetFloat(Chance, 0f), c)) z.Set(Chance, c);
        }
    }

    // while a ship updates it is the context the wind patch reads; its owner also ticks the clock
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    static class Ship_Scope
    {
        static void Prefix(Ship __instance, out Ship __state)
        {
            // The outer context is saved in __state and restored by the Finalizer even when the
            // update throws.
            __state = context;
            Tick(__instance);
            context = __instance;
        }

        static Exception Finalizer(Exception __exception, Ship __state)
        {
            context = __state;
            // The exception is returned unchanged, so it still propagates after the context is
            // restored.
            return __exception;
        }
    }

    // while the tailwind blows, the wind points along the ship
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetWindDir))]
    static class Ship_Wind
    {
        static void Postfix(ref Vector3 __result)
        {
            // context is set only during a ship's CustomFixedUpdate, and Active(null) returns
            // false, so wind queries outside a ship update are left alone.
            if (Active(context)) __result = context.transform.forward;
        }
    }

    // and the ship's wind angle reads as a straight tailwind
    [HarmonyPatch(typeof(Ship), nameof(Ship.GetWindAngle))]
    static class Ship_Hud
    {
        static void Postfix(Ship __instance, ref float __result)
        {
            // This checks the queried ship itself rather than the context.
            if (Active(__instance)) __result = 0f;
        }
    }

    /// <summary>
    /// This is null outside any ship update.
    /// </summary>
    internal static Ship context;
}
