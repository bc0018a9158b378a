/*
 * Removes the allowed player-built constructs (ballistas) from hall areas on the server and gives
 * their recoverable build materials back to whoever built them. TakeDown clears one hall slot and
 * FoldTick clears cleared, empty rooms of a run, and both go through Fold. Fold gathers matching
 * objects, adds up each builder's materials, destroys the objects and broadcasts one refund packet
 * per builder. On each client, OnRefund accepts only packets from the server and pays out only to
 * the player whose id matches. The refund handler must be registered once per routed-RPC instance,
 * which happens at Game.Start.
 */
namespace PassiveTree.Encounters.HallMaps
{
    using System.Collections.Generic;
    using HarmonyLib;
    using PassiveTree.Encounters.Halls;
    using UnityEngine;

    public static class HallMapConstructs
    {
        /// <summary>
        /// Prefab names of the constructs this code handles, used both for the placement check and
        /// as the list of prefabs Fold scans.
        /// </summary>
        public static readonly HashSet<string> Allowed = new HashSet<string> { "PT_Ballista" };

        /// <summary>
        /// Running total of objects destroyed by Fold in this process; Refunds counts refund
        /// packets the local player has received and applied.
        /// </summary>
        public static int TakenDown;
        public static int Refunds;

        private const string RefundRpc = "PoV_HMapRefund";
        /// <summary>
        /// The RPC instance the handler was last registered on, so a repeat Game.Start on the same
        /// instance does not register twice, while a new instance gets registered again.
        /// </summary>
        private static ZRoutedRpc registered;

        private static bool Construct(Piece p)
        {
            return p != null && Allowed.Contains(Utils.GetPrefabName(p.gameObject));
        }

        /// <summary>
        /// True only for a non-null piece whose prefab name is in Allowed.
        /// </summary>
        public static bool MayPlace(Piece piece)
        {
            return Construct(piece);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame
        {
            private static void Postfix() { Register(); }
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;

            ZRoutedRpc.instance.Register<ZPackage>(RefundRpc, OnRefund);
        }

        /// <summary>
        /// Only the server removes constructs; clients get 0. The pick keeps objects inside the
        /// slot's box (see InSlot) and sends no "say" flag, so the client shows the take-down
        /// message.
        /// </summary>
        internal static int TakeDown(Vector3 slot, string why)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return 0;

            return Fold(delegate (ZDO z) { return InSlot(slot, z.GetPosition()); }, why, false);
        }

        /// <summary>
        /// Destroys every allowed construct that pick accepts, refunds builders and returns how
        /// many were destroyed. The say flag only selects which message the client shows.
        /// </summary>
        internal static int Fold(System.Func<ZDO, bool> pick, string why, bool say)
        {
            // With any manager missing, nothing is scanned and the counters stay unchanged.
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZRoutedRpc.instance == null) return 0;

            int n = 0;
            Dictionary<long, Dictionary<string, int>> refunds = new Dictionary<long, Dictionary<string, int>>();
            foreach (string prefab in Allowed)
            {
                GameObject go = ZNetScene.instance.GetPrefab(prefab);
                // The prefab's Piece supplies the requirement list for refunds; if the prefab
                // cannot be found, matching objects are still destroyed but nobody is refunded.
                Piece piece = go != null ? go.GetComponent<Piece>() : null;

                List<ZDO> found = new List<ZDO>();
                int cursor = 0;
                // The iterative lookup returns false until it has gathered every object of this
                // prefab, so the empty loop drains it fully into found.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor)) { }
                foreach (ZDO z in found)
                {
                    if (z == null || !pick(z)) continue;

                    // A creator id of 0 means no recorded builder: the object is destroyed without
                    // a refund.
                    long creator = z.GetLong(ZDOVars.s_creator, 0L);
                    if (creator != 0L && piece != null)
                    {
                        // Totals are kept per builder and per item, e.g. two ballistas by one
                        // player with a recoverable Wood cost of 10 give that player a single Wood
                        // entry of 20.
                        if (!refunds.TryGetValue(creator, out Dictionary<string, int> back)) refunds[creator] = back = new Dictionary<string, int>();
                        foreach (Piece.Requirement r in piece.m_resources)
                        {
                            // Only recoverable requirements with a positive amount are refunded.
                            if (r == null || r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
                            string item = r.m_resItem.gameObject.name;
                            back[item] = (back.TryGetValue(item, out int c) ? c : 0) + r.m_amount;
                        }
                    }

                    // This session takes ownership before destroying, so the destroy is issued by
                    // the object's current owner.
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                    n++;
                }
            }

            // One packet per builder, laid out as builder id, say flag, entry count, then
            // name/amount pairs. OnRefund reads them in exactly this order.
            foreach (KeyValuePair<long, Dictionary<string, int>> p in refunds)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(p.Key);
                pkg.Write(say);
                pkg.Write(p.Value.Count);
                foreach (KeyValuePair<string, int> kv in p.Value) { pkg.Write(kv.Key); pkg.Write(kv.Value); }

                // Target 0 routes the packet to every peer; each client decides from the builder
                // id whether it is meant for it.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RefundRpc, pkg);
            }

            // The counter and the log change only when something was actually removed.
            if (n > 0)
            {
                TakenDown += n;
                Plugin.Log?.LogInfo($"[Halls/maps] constructs taken down ({why}): {n}");
            }

            return n;
        }

        /// <summary>
        /// Runs only while the "hmap.ballista-fold" tunable is at least 0.5 and the run has a plan.
        /// It removes constructs in cells whose state is 2 when no living player is standing in
        /// that cell.
        /// </summary>
        internal static void FoldTick(HallMapRun run, List<Player> living)
        {
            if (Tunables.Of("hmap.ballista-fold") < 0.5f || run?.Plan == null) return;

            // Occupied cells are collected first, so a construct in a state-2 room survives while
            // any listed player is still inside it.
            HashSet<int> occupied = new HashSet<int>();
            foreach (Player p in living)
            {
                PlacedCell c = run.CellAt(p.transform.position);
                if (c != null) occupied.Add(c.Index);
            }

            Fold(
                delegate (ZDO z)
                {
                    Vector3 p = z.GetPosition();
                    // Positions outside the run are rejected before the cell lookup.
                    if (!run.Inside(p)) return false;

                    PlacedCell cell = run.CellAt(p);
                    return cell != null && run.CellState(cell.Index) == 2 && !occupied.Contains(cell.Index);
                },
                "room cleared", true);
        }

        /// <summary>
        /// Box test relative to the slot: the height must be at least 3000 and within 60 of the
        /// slot, x within ±320, and z between -130 and 360. E.g. slot (0,3500,0) and point
        /// (100,3520,300) are inside, while z 400 or y 3580 are outside.
        /// </summary>
        private static bool InSlot(Vector3 slot, Vector3 p)
        {
            if (p.y < 3000f || Mathf.Abs(p.y - slot.y) > 60f) return false;

            Vector3 d = p - slot;
            return Mathf.Abs(d.x) < 320f && d.z > -130f && d.z < 360f;
        }

        private static void OnRefund(long sender, ZPackage pkg)
        {
            // Packets not sent by the server peer are ignored.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;

            long owner = pkg.ReadLong();
            bool say = pkg.ReadBool();
            int n = pkg.ReadInt();

            Player local = Player.m_localPlayer;
            List<(string Prefab, int Amount)> due = new List<(string Prefab, int Amount)>();
            // Entries are read in the order Fold wrote them: a name, then an amount.
            for (int i = 0; i < n; i++)
            {
                string prefab = pkg.ReadString();
                int amount = pkg.ReadInt();
                due.Add((prefab, amount));
            }

            // Every client gets the broadcast; only the local player whose id equals the builder
            // id is paid.
            if (local == null || local.GetPlayerID() != owner || ObjectDB.instance == null) return;

            foreach ((string Prefab, int Amount) give in due)
            {
                string prefab = give.Item1;
                int amount = give.Item2;
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                if (item == null) continue;

                // A non-null result means the items went into the inventory. Otherwise they are
                // dropped at the player instead.
                if (local.GetInventory().AddItem(prefab, amount, 1, 0, 0L, "", false, false) != null) continue;

                // Drops are split into stacks of the item's max stack size, e.g. 25 items with a
                // max of 10 give drops of 10, 10 and 5. The Max(1, …) stops a stack size of 0 from
                // leaving the loop unable to advance.
                int stack = Mathf.Max(1, item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_maxStackSize ?? 1);
                for (int left = amount; left > 0; left -= stack)
                {
                    GameObject drop = Object.Instantiate(item, local.transform.position + Vector3.up, Quaternion.identity);
                    drop.GetComponent<ItemDrop>()?.SetStack(Mathf.Min(stack, left));
                }
            }

            // Counts packets, not items.
            Refunds++;
            Ballista.Refresh(true);
            // say is true on the room-cleared path (FoldTick) and false for a slot take-down.
            local.Message(MessageHud.MessageType.Center,
                say
                    ? L.Id("enc.hmap.constructs-fold", "Your ballistas left behind are taken down")
                    : L.Id("enc.hmap.constructs-back", "The halls take your constructs down"), 0, null);
        }
    }
}
