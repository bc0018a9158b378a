/*
 * Routes milestone credit to a player who may live on another client. The local player's credit
 * goes straight into Deeds. Any other player's credit is packed as trade, counter and amount and
 * sent as a routed RPC to the peer that owns that player's ZDO. Register must have run on the
 * current ZRoutedRpc instance before remote credit can be received. On the receiving side, OnDeed
 * reads the package and adds the credit only for a milestone Deeds already knows, clamping the
 * amount a second time.
 */
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Зачёты вех для игрока, который не обязательно локальный. Локальному зачёт идёт сразу, чужому — рейсом без ответа
    /// его владельцу. Принимающая сторона засчитывает только известную ей веху.
    /// </summary>
    public static class DeedCredit
    {
        private const string Rpc = "PT_Deed";
        private const int MaxAtOnce = 10; // страховка от вранья клиента

        /// <summary>
        /// Remembers which ZRoutedRpc instance already holds the handler, so repeated Register
        /// calls on that instance do nothing while a different instance gets registered.
        /// </summary>
        private static ZRoutedRpc registeredOn;

        public static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == registeredOn) return;
            rpc.Register<ZPackage>(Rpc, OnDeed);
            registeredOn = rpc;
        }

        /// <summary>Дать зачёт игроку actor: локальному сразу, чужому — владельцу его объекта.</summary>
        public static void Give(Character actor, string trade, string counter, int amount = 1)
        {
            if (actor == null || amount <= 0 || string.IsNullOrEmpty(trade) || string.IsNullOrEmpty(counter)) return;

            if (actor == Player.m_localPlayer)
            {
                Deeds.Add(trade, counter, amount);
                return;
            }
            long owner = Owner(actor as Player);
            // A zero owner means the player has no valid ZDO. An owner equal to this peer's own id
            // is not sent either, so nothing is routed back to this peer.
            if (owner == 0 || ZRoutedRpc.instance == null || owner == ZRoutedRpc.instance.m_id) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(trade);
            pkg.Write(counter);
            // The amount is clamped to 1..MaxAtOnce here and again in OnDeed, so amount 25 travels
            // as 10.
            pkg.Write(Mathf.Clamp(amount, 1, MaxAtOnce));
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, Rpc, pkg);
            DebugBus.Emit(DebugBus.Channel.Gather, () => "веха «" + trade + "/" + counter + "» отправлена игроку " + actor.GetHoverName());
        }

        /// <summary>Засчитать ближайшему живому игроку в пределах range от точки at.</summary>
        public static void GiveNearest(Vector3 at, float range, string trade, string counter, int amount = 1)
        {
            Player best = null;
            // Starting the bound at range squared admits only players within range, including one
            // exactly at range, since only a strictly greater distance is skipped. Each closer
            // player then tightens the bound. With range 96, a player 50 m away sets the bound to
            // 2500, and a player 60 m away is then skipped.
            float bestDistSq = range * range;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                float distSq = (player.transform.position - at).sqrMagnitude;
                if (distSq > bestDistSq) continue;
                best = player;
                bestDistSq = distSq;
            }
            if (best != null) Give(best, trade, counter, amount);
        }

        private static long Owner(Player p)
        {
            ZNetView nview = p != null ? p.m_nview : null;
            // Returns 0 when the player, its ZNetView or its ZDO is missing or invalid; Give
            // treats 0 as no owner.
            return (nview != null && nview.IsValid() && nview.GetZDO() != null) ? nview.GetZDO().GetOwner() : 0;
        }

        private static void OnDeed(long sender, ZPackage pkg)
        {
            if (pkg == null || Player.m_localPlayer == null) return;
            string trade; string counter; int amount;
            // A malformed package throws while being read; the exception is swallowed and nothing
            // is credited.
            try { trade = pkg.ReadString(); counter = pkg.ReadString(); amount = pkg.ReadInt(); }
            catch (System.Exception) { return; }
            // Trade and counter pairs this side does not know are dropped before any credit.
            if (!Deeds.Knows(trade, counter)) return;
            Deeds.Add(trade, counter, Mathf.Clamp(amount, 1, MaxAtOnce));
        }
    }
}
