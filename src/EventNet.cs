using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class EventNet
{
    private const string Rpc = "PT_EventMark";
    private static bool registered;

    private static void Register()
    {
        if (registered || ZRoutedRpc.instance == null) return;
        // One packed int: the trigger in the low 16 bits, bit 16 set when gains are off, the origin
        // in bits 17 to 25 and the blow in bits 26 and 27.
        ZRoutedRpc.instance.Register<int>(Rpc, (sender, t) => Local((Trigger)(t & 0xFFFF), (t & 0x10000) == 0,
            (Subject)((t >> 17) & 511), (t >> 26) & 3));
        registered = true;
    }

    /// <summary>
    ///     An event for the local player: the mark, the mark with its origin, and, when gains are
    ///     on, the gains and the restore for the blow that caused it.
    /// </summary>
    public static void Local(Trigger t, bool gains = true, Subject origin = Subject.None, int blow = 0)
    {
        var p = Player.m_localPlayer;
        // A dead or absent local player receives no events, whether local or routed.
        if (p == null || p.IsDead()) return;
        Events.Mark(t);
        if (origin != Subject.None) Events.Mark(t, origin);
        var s = Progress.Current?.Stats;
        if (gains)
        {
            EventGains.Fire(t, s);
            if (blow != 0)
                NewResources.RestoreFrom(t, (blow & 2) != 0 ? Subject.CritOut : Subject.HitOut);
        }
        ChargedAttacks.Grant(t, Subjects.None);
    }

    /// <summary>
    ///     Report one event to whoever's attack it is: the local player's is handled here and then;
    ///     someone else's client is told and does the same for themselves.
    /// </summary>
    public static void Mark(Player owner, Trigger t, bool gains = true, Subject origin = Subject.None, int blow = 0)
    {
        if (owner == null || t == 0) return;
        if (owner == Player.m_localPlayer) { Local(t, gains, origin, blow); return; }
        // Registered before sending so this client can also answer the RPC.
        Register();
        // Routed to the client that owns the player's view.
        var nv = owner.m_nview;
        // Without a valid view there is no owner to route to, and the event is dropped.
        if (ZRoutedRpc.instance == null || nv == null || !nv.IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc,
            (int)t | (gains ? 0 : 0x10000) | (((int)origin & 511) << 17) | ((blow & 3) << 26));
    }

    // The routed RPC instance is replaced at every session boundary (ZNet.Awake), so the
    // registration has to be made again.
    [HarmonyPatch(typeof(Game), "Start")]
    private static class Start { private static void Postfix() { registered = false; Register(); } }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class Net { private static void Postfix() => registered = false; }

    /// <summary>
    ///     A stagger, run on the owner of the staggered character. The local player gets Was
    ///     Staggered; a staggered creature reports Stagger to the player who last hit it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    private static class Staggered
    {
        private static void Postfix(Character __instance)
        {
            // Only the owner of the staggered character reports, so one stagger produces one
            // event.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            if (__instance == Player.m_localPlayer) { Local(Trigger.WasStaggered); return; }
            // A staggered player other than the local one reports nothing.
            if (__instance.IsPlayer()) return;
            var hit = __instance.m_lastHit; int f = HitFlags.Of(hit);
            EventNet.Mark(hit?.GetAttacker() as Player, Trigger.Stagger, true,
                (f & 64) != 0 ? Subject.CritOut : Subject.None, (f & 32) != 0 ? 2 : (f & 16) != 0 ? 1 : 0);
        }
    }
    /// <summary>
    ///     Was Ignited: the burning status effect added to the local player while not already
    ///     burning. A refreshed burn does not count again.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect),
        typeof(bool), typeof(int), typeof(float), typeof(short))]
    private static class Ignited
    {
        private static void Prefix(SEMan __instance, StatusEffect statusEffect, out bool __state)
            => __state = statusEffect != null && __instance.m_character == Player.m_localPlayer
                         && statusEffect.NameHash() == SEMan.s_statusEffectBurning
                         && !__instance.HaveStatusEffect(SEMan.s_statusEffectBurning);

        private static void Postfix(bool __state, StatusEffect __result)
        {
            // A null result means no effect was added, so nothing counts.
            if (__state && __result != null) Local(Trigger.WasIgnited);
        }
    }
}
