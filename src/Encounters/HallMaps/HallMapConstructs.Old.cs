/*
 * Limits which pieces may be placed to the prefab names in Allowed, and on the host removes placed
 * constructs of those prefabs that a predicate picks. Fold adds up each creator's recoverable
 * build materials and broadcasts one refund package per creator over a routed RPC. On receipt,
 * OnRefund gives the items only to the addressed local player, dropping what does not fit.
 * TakeDown picks constructs by a fixed box around a slot; FoldTick picks those standing in cleared
 * rooms of a run that no living player occupies. Refunds arrive only after Register has run, which
 * a Game.Start postfix triggers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
// Player constructs on the map instance: only whitelisted pieces may be
// placed, and they are taken down when their activity folds.
public static class HallMapConstructs
{
    /// <summary>
    /// Serves as both the placement whitelist (MayPlace) and the set of prefabs Fold searches, so
    /// adding a name affects both.
    /// </summary>
    public static readonly HashSet<string> Allowed = new HashSet<string> { "PT_Ballista" };
    /// <summary>
    /// TakenDown grows on the peer that removes constructs; Refunds grows on the peer that applies
    /// a package addressed to it.
    /// </summary>
    public static int TakenDown, Refunds;

    // When an activity folds, the host removes the constructs and sends their
    // recoverable materials back to each creator.
    private const string RefundRpc = "PoV_HMapRefund";
    /// <summary>
    /// The instance last registered with; when ZRoutedRpc.instance becomes a new object, Register
    /// runs again instead of returning early.
    /// </summary>
    private static ZRoutedRpc registered;

    private static bool Construct(Piece p) =>
        p != null && Allowed.Contains(Utils.GetPrefabName(p.gameObject));

    public static bool MayPlace(Piece piece) => Construct(piece);

    // Registers the refund handler once per routed-RPC instance.
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
        {
            return;
        }

        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<ZPackage>(RefundRpc, OnRefund);
    }

    /// <summary>
    /// Only the server removes anything; elsewhere this returns 0 without touching any ZDO.
    /// </summary>
    internal static int TakeDown(Vector3 slot, string why)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return 0;
        }
        // say is false here, so the receiving client shows the "constructs-back" message rather
        // than the cleared-room one.
        return Fold(z => InSlot(slot, z.GetPosition()), why, false);
    }

    /// <summary>
    /// Returns how many ZDOs were destroyed. Each construct's whole recoverable cost is credited to
    /// its creator before removal, and packages go out only after every prefab has been scanned.
    /// </summary>
    internal static int Fold(Func<ZDO, bool> pick, string why, bool say)
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null
            || ZRoutedRpc.instance == null)
        {
            return 0;
        }

        // Target 0 goes to every peer; each receiver keeps the package only if its own player id
        // matches the one written first.
        const long NetBroadcast = 0;
        int count = 0;
        // Creator id, then item name, then total amount; for example two ballistas by one creator,
        // each with 10 recoverable wood, become a single "wood: 20" entry.
        Dictionary<long, Dictionary<string, int>> refund =
            new Dictionary<long, Dictionary<string, int>>();

        foreach (string prefab in Allowed)
        {
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            List<ZDO> found = new List<ZDO>();
            int idx = 0;
            // Calls repeat until the iterative search returns true, with idx carrying its position
            // between calls so found ends up holding every match.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref idx)) { }

            foreach (ZDO z in found)
            {
                if (z == null || !pick(z))
                {
                    continue;
                }
                long creator = z.GetLong(ZDOVars.s_creator, 0L);
                // A construct with no creator, or a prefab that lacks a Piece component, is still
                // removed but yields no refund.
                if (creator != 0L && piece != null)
                {
                    if (!refund.TryGetValue(creator, out Dictionary<string, int> stack))
                    {
                        refund[creator] = stack = new Dictionary<string, int>();
                    }
                    foreach (Piece.Requirement r in piece.m_resources)
                    {
                        // Skips requirements with no item, with recovery disabled, or with a
                        // non-positive amount.
                        if (r?.m_resItem == null || !r.m_recover || r.m_amount <= 0)
                        {
                            continue;
                        }
                        string name = r.m_resItem.gameObject.name;
                        stack[name] = (stack.TryGetValue(name, out int have) ? have : 0) + r.m_amount;
                    }
                }
                // Take ownership before removing the construct.
                if (!z.IsOwner())
                {
                    z.SetOwner(ZDOMan.GetSessionID());
                }
                ZDOMan.instance.DestroyZDO(z);
                count++;
            }
        }

        foreach (KeyValuePair<long, Dictionary<string, int>> pilot in refund)
        {
            // Layout is player id, say flag, entry count, then name/amount pairs; OnRefund reads
            // in exactly this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(pilot.Key);
            pkg.Write(say);
            pkg.Write(pilot.Value.Count);
            foreach (KeyValuePair<string, int> item in pilot.Value)
            {
                pkg.Write(item.Key);
                pkg.Write(item.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(NetBroadcast, RefundRpc, new object[] { pkg });
        }

        if (count > 0)
        {
            TakenDown += count;
            Plugin.Log?.LogInfo($"[Чертоги/карты] конструкты сняты ({why}): {count}");
        }
        return count;
    }

    /// <summary>
    /// Removes constructs from cleared rooms once nobody is in them; living players' cells are
    /// collected first so a room with a player inside keeps its constructs.
    /// </summary>
    internal static void FoldTick(HallMapRun run, List<Player> living)
    {
        // The tunable works as a switch: any value below 0.5 turns this off.
        if (Tunables.Of("hmap.ballista-fold") < 0.5f || run?.Plan == null)
        {
            return;
        }
        HashSet<int> occupied = new HashSet<int>();
        foreach (Player p in living)
        {
            PlacedCell c = run.CellAt(p.transform.position);
            if (c != null)
            {
                occupied.Add(c.Index);
            }
        }
        Fold(z =>
        {
            Vector3 pos = z.GetPosition();
            if (!run.Inside(pos))
            {
                return false;
            }
            PlacedCell cell = run.CellAt(pos);
            return cell != null
                && run.CellState(cell.Index) == HallMapState.Cleared
                && !occupied.Contains(cell.Index);
        }, "комната зачищена", true);
    }

    /// <summary>
    /// A point counts as in the slot only if its height is at least 3000 and within 60 of the
    /// slot's height, x is within ±320, and z lies between -130 and 360 relative to the slot. With
    /// slot (0, 3100, 0), the point (100, 3120, 350) is inside; (100, 3120, -150) is not.
    /// </summary>
    private static bool InSlot(Vector3 slot, Vector3 p)
    {
        if (p.y < 3000f || Mathf.Abs(p.y - slot.y) > 60f)
        {
            return false;
        }
        Vector3 l = p - slot;
        return Mathf.Abs(l.x) < 320f && l.z > -130f && l.z < 360f;
    }

    // The package is always read fully; only a package from the host counts,
    // only the addressed player takes the items, and whatever does not fit is
    // dropped at their feet.
    private static void OnRefund(long sender, ZPackage pkg)
    {
        long pilot = pkg.ReadLong();
        bool say = pkg.ReadBool();
        int n = pkg.ReadInt();
        Player me = Player.m_localPlayer;
        List<(string, int)> cargo = new List<(string, int)>();
        for (int i = 0; i < n; i++)
        {
            cargo.Add((pkg.ReadString(), pkg.ReadInt()));
        }
        // ObjectDB is required because item names are turned back into prefabs below.
        if (!FromHost(sender) || me == null || me.GetPlayerID() != pilot
            || ObjectDB.instance == null)
        {
            return;
        }
        foreach ((string item, int amount) in cargo)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            // Names with no item prefab on this client are skipped.
            if (prefab == null)
            {
                continue;
            }
            // AddItem returns null when the items cannot be added. The amount is then spawned
            // above the player in stacks of the item's maximum size; for example 120 with a
            // maximum of 50 drops 50, 50 and 20.
            if (me.GetInventory().AddItem(item, amount, 1, 0, 0L, "", false, false) == null)
            {
                // No room in the inventory: drop the cargo in full stacks.
                int max = Mathf.Max(1,
                    prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_maxStackSize ?? 1);
                for (int left = amount; left > 0; left -= max)
                {
                    UnityEngine.Object.Instantiate(prefab, me.transform.position + Vector3.up,
                        Quaternion.identity)
                        .GetComponent<ItemDrop>()?.SetStack(Mathf.Min(max, left));
                }
            }
        }
        // Counted once per accepted package, even if every item in it was skipped.
        Refunds++;

        Ballista.Refresh(true);
        me.Message(MessageHud.MessageType.Center,
            say ? L.Id("enc.hmap.constructs-fold", "Your ballistas left behind are taken down")
                : L.Id("enc.hmap.constructs-back", "The halls take your constructs down"));
    }

    // The host is the only peer that folds constructs and sends refunds.
    private static bool FromHost(long sender)
    {
        if (ZNet.instance == null)
        {
            return false;
        }
        if (ZNet.instance.IsServer())
        {
            // On the host itself, a valid package comes from its own session id.
            return sender == ZDOMan.GetSessionID();
        }
        ZNetPeer host = ZNet.instance.GetServerPeer();
        return host != null && sender == host.m_uid;
    }

    // Registers the refund handler when the game starts; repeats are no-ops.
    [HarmonyPatch(typeof(Game), "Start")]
    private static class OnGame
    {
        private static void Postfix() => Register();
    }
}
}
