using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static float BallistaLifetime(Player p, ItemDrop.ItemData xbow) => Ballista.Take(p, xbow, null).Lifetime;

        private static float BallistaDurability(Player p, ItemDrop.ItemData xbow) => Ballista.Take(p, xbow, null).Durability;

        /// <summary>Place one piece four metres in front of the player and find its script by where it landed.</summary>
        private static BallistaPiece PlaceBallista(Player p, Piece piece)
        {
            Vector3 at = Ground(p.transform.position + p.transform.forward * 4f);
            p.PlacePiece(piece, at, Quaternion.LookRotation(p.transform.forward), false, false);
            return BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 2f);
        }
    }
}
