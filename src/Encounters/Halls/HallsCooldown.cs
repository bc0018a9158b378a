using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.Halls;

/// <summary>The runestone of opening: it reopens a resting Halls gate.
/// Redeeming it asks the server to wake the gate; the rune is taken only
/// once the server says yes.
/// The rest timer lives on the gate's zdo (h.cd, world time in
/// milliseconds). Days are measured in EnvMan day-lengths.</summary>
public static class HallsCooldown
{
    public const string RuneId = "PT_RuneOpenGate";
    internal const string GateKey = "h.cd";
    /// <summary>
    /// Set once the run has sealed its gate, so finishing the same run again does not restart the
    /// rest.
    /// </summary>
    private const string Given = "h.cdgiven";        /// run finalized once
    private const string ResetRpc = "PoV_HallsCdReset";
    private const string ResetOkRpc = "PoV_HallsCdResetOk";
    private static Action<bool> pending;
    private static ZRoutedRpc registered;

    private static double Now =>
        ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;

    /// <summary>
    /// Falls back to 1200 seconds when there is no environment or its day length is not positive.
    /// </summary>
    private static double DayLength =>
        EnvMan.instance is { m_dayLengthSec: > 0 } env ? env.m_dayLengthSec : 1200;

    /// Seconds until the gate rests again; 0 if awake.
    public static double Left(ZDO gate) =>
        gate == null ? 0 : Math.Max(0, gate.GetLong(GateKey, 0) / 1000.0 - Now);
    /// <summary>
    /// Rest applies only while the configured days are positive; under half a second left counts as
    /// awake.
    /// </summary>
    public static bool Resting(ZDO gate) =>
        HallsDefs.K("halls.cooldown-days") > 0 && Left(gate) > 0.5;
    public static bool Resting(HallsGate g) => g != null && Resting(g.Zdo);

    /// "4 h 05 min" in the world's day length.
    public static string Text(double seconds)
    {
        // Seconds become in-game minutes by the world's day length: with a 1200 s day, 300 s is
        // 360 min, shown as "6 h 00 min".
        int min = Mathf.CeilToInt((float)(seconds / DayLength * 24d * 60));
        return min < 60 ? min + " min"
            : min / 60 + " h " + (min % 60).ToString("00") + " min";
    }

    /// A fresh stack of one rune of opening.
    public static ItemDrop.ItemData RuneItem()
    {
        GameObject prefab = LootDrops.ItemPrefab(RuneId);
        ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (id == null) return null;
        // The item data is cloned so the prefab's own data is never changed by the stack below.
        ItemDrop.ItemData d = id.m_itemData.Clone();
        d.m_dropPrefab = prefab;
        d.m_stack = 1;
        return d;
    }

    private static ZDO GateOf(ZDO run)
    {
        string site = run.GetString("h.gateid", "");
        // A run without a gate id has no gate; otherwise the first gate whose key matches is used.
        return site.Length == 0 ? null
            : ZdoRegistry.Of("PoV_HallsGate").FirstOrDefault(
                g => HallsGate.KeyOf(g) == site);
    }

    /// Starts the gate's rest, taking over its zdo if need be.
    internal static void Seal(ZDO gate)
    {
        float days = HallsDefs.K("halls.cooldown-days");
        if (gate == null || days <= 0) return;
        // The session takes ownership before writing, so the timer change is not lost to another
        // owner.
        if (!gate.IsOwner()) gate.SetOwner(ZDOMan.GetSessionID());
        // Stored in milliseconds of world time: 2 days at 1200 s make a deadline 2400 s ahead.
        gate.Set(GateKey, (long)((Now + days * DayLength) * 1000));
        Plugin.Log?.LogInfo($"[Чертоги] чертоги входа {HallsGate.KeyOf(gate)} отдыхают {days} дн.");
    }

    internal static void Wake(ZDO gate)
    {
        if (gate == null) return;
        if (!gate.IsOwner()) gate.SetOwner(ZDOMan.GetSessionID());
        gate.Set(GateKey, 0L);
    }

    /// Seals the run's gate once, if the run was entered.
    internal static void FromRun(ZDO rz)
    {
        if (rz.GetBool(Given, false)) return;
        int status = rz.GetInt("h.status", 0);
        // A run counts as entered when in status 1 it has reached a node, or in status 2 or 3 it
        // had a party.
        bool entered = (status == 1 && rz.GetInt("h.node", -1) >= 0)
            || ((status == 2 || status == 3) && HallsRun.Ids(rz.GetString("h.party", "")).Count > 0);
        if (!entered) return;
        Seal(GateOf(rz));
        if (!rz.IsOwner()) rz.SetOwner(ZDOMan.GetSessionID());
        rz.Set(Given, true);
    }

    /// Ask the server to wake the gate and wait for its yes/no.
    /// done(redeemed).
    public static void AskReset(Player p, HallsGate gate, Action<bool> done)
    {
        Register();
        if (p == null || gate == null || gate.Zdo == null || ZRoutedRpc.instance == null)
        { done?.Invoke(false); return; }
        // Only one callback is held; a second request before the answer replaces the first.
        pending = done;
        ZPackage pkg = new();
        pkg.Write(gate.Zdo.m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ResetRpc, pkg);
    }

    private static void Register()
    {
        // Registration is tied to the route instance, so a new world's route registers again while
        // the same route never does twice.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<ZPackage>(ResetRpc, (sender, pkg) =>
        {
            ZDO gate = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            // The server grants the reset only while the gate still rests, so two racing runes
            // cannot both succeed.
            bool ok = gate != null && Left(gate) > .5;
            if (ok) Wake(gate);
            ZPackage reply = new();
            reply.Write(ok);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResetOkRpc, reply);
        });
        ZRoutedRpc.instance.Register<ZPackage>(ResetOkRpc, (_, pkg) =>
        {
            bool ok = pkg.ReadBool();
            // The callback is cleared before it runs so one reply completes at most one request.
            Action<bool> done = pending; pending = null;
            done?.Invoke(ok);
        });
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static class OnGame { private static void Postfix() => Register(); }

    private static ItemDrop.ItemData RuneIn(Player p) =>
        p == null ? null : p.GetInventory()?.GetAllItems().FirstOrDefault(
            i => i?.m_dropPrefab != null && i.m_dropPrefab.name == RuneId);

    /// Whether the player carries a rune of opening.
    public static bool HasRune(Player p) => RuneIn(p) != null;

    public static bool UseAtGate(Player p, HallsGate gate)
    {
        // The rune is taken only in the callback, after the server confirms, so a refused or lost
        // request keeps it.
        if (p == null || !Resting(gate) || RuneIn(p) == null) return false;
        AskReset(p, gate, ok =>
        {
            if (!ok) return;
            ItemDrop.ItemData held = RuneIn(p);
            if (held != null) p.GetInventory().RemoveItem(held, 1);
            HallsUI.Say(null, "gate-reopened", true);
            HallsRun.Fx("sfx_runestone_activate", p.transform.position);
        });
        return true;
    }

    /// Redeem from the bag: only within 8 m of a resting Halls gate.
    public static bool UseFromBag(Player p, out string why)
    {
        why = null;
        // Only the nearest gate is considered, and it must lie within 8 m.
        HallsGate gate = UnityEngine.Object.FindObjectsByType<HallsGate>(
                FindObjectsSortMode.None)
            .OrderBy(g => Vector3.Distance(g.transform.position,
                p.transform.position)).FirstOrDefault();
        if (gate == null || Vector3.Distance(gate.transform.position,
            p.transform.position) > 8f)
        { why = L.Id("rune.why.no-halls-gate", "Stand at a gate of the Halls of Oaths"); return false; }
        if (!Resting(gate)) { why = L.Id("rune.why.halls-awake", "These halls are not resting"); return false; }
        AskReset(p, gate, ok =>
        {
            if (ok) { HallsUI.Say(null, "gate-reopened", true);
                HallsRun.Fx("sfx_runestone_activate", p.transform.position); }
        });
        return true;
    }

}
