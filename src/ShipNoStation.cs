using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Ship pieces without their crafting station: during the game's own Repair
// and RemovePiece, CheckCanRemovePiece lets the local player through for a
// ship piece when the ShipRepairAnywhere or ShipRemoveAnywhere talent is
// learned. A boarded ship and a hold that is not empty still refuse, and the
// refusal is shown on screen rather than left as silence.
internal static class ShipNoStation
{
    // Set for the duration of the game's own Repair / RemovePiece only: the
    // exemption never sees another caller, so nothing else in the game changes.
    private static bool repairing, removing;
    /// <summary>
    /// Holds the last refusal found during one RemovePiece, cleared on entry and exit.
    /// </summary>
    private static string refused;

    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    private static class Repair
    {
        private static void Prefix() => repairing = true;
        /// <summary>
        /// A finalizer runs even when Repair throws, so the flag cannot stay set.
        /// </summary>
        private static void Finalizer() => repairing = false;
    }

    // The reason found while removing is shown once, in the centre of the
    // screen, when RemovePiece returns.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    private static class Remove
    {
        private static void Prefix() { removing = true; refused = null; }

        private static void Finalizer()
        {
            removing = false;
            // Shown after the game's own call, so our message follows anything the game printed.
            if (refused != null)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refused);
            refused = null;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    private static class Why
    {
        private static void Postfix(Piece __instance, bool __result)
        {
            // Only a refusal met during removal is explained; removable pieces and other callers
            // are ignored.
            if (__result || !removing || __instance == null) return;
            Ship ship = __instance.GetComponent<Ship>()
                ?? __instance.GetComponentInParent<Ship>()
                ?? __instance.GetComponentInChildren<Ship>(true);
            if (ship == null) return;

            // People aboard are reported before the hold, so only one reason is shown.
            if (ship.m_players != null && ship.m_players.Count > 0)
                refused = L.Id("ui.ship.aboard", "The ship cannot be taken apart while someone is standing on it");
            else
            {
                var cargo = __instance.GetComponent<Container>()
                    ?? __instance.GetComponentInChildren<Container>(true);
                if (cargo != null && !cargo.CanBeRemoved())
                    refused = L.Id("ui.ship.cargo", "The hold has to be empty before the ship can be taken apart");
            }
        }
    }

    // Console command: for the first ship piece along the camera's aim, it
    // lists whether the piece can be removed at all, the station it needs,
    // the two talents, the people aboard, the hold and the game's answer now.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Commands
    {
        private static bool listed;

        private static void Postfix()
        {
            const string command = "pt_ship_why";
            // InitTerminal can run more than once; the command is registered only the first time.
            if (listed) return;
            listed = true;

            new Terminal.ConsoleCommand(command,
                "- почему корабль под прицелом не чинится и не разбирается", Explain, false);
        }

        private static void Explain(Terminal.ConsoleEventArgs args)
        {
            Camera camera = Utils.GetMainCamera();
            Player player = Player.m_localPlayer;
            if (camera == null || player == null)
            {
                args.Context?.AddString("игрока нет");
                return;
            }

            Piece piece = null;
            // All hits within 60 units are checked, so a piece in front of the ship does not hide
            // it; hits are sorted by distance, so the nearest ship piece is used.
            RaycastHit[] hits = Physics.RaycastAll(camera.transform.position, camera.transform.forward, 60f);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Piece candidate = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
                if (candidate == null) continue;
                if (candidate.GetComponent<Ship>() != null
                    || candidate.GetComponentInParent<Ship>() != null
                    || candidate.GetComponentInChildren<Ship>(true) != null)
                {
                    piece = candidate;
                    break;
                }
            }
            if (piece == null)
            {
                args.Context?.AddString("под прицелом корабля нет");
                return;
            }

            Ship ship = piece.GetComponent<Ship>()
                ?? piece.GetComponentInParent<Ship>()
                ?? piece.GetComponentInChildren<Ship>(true);
            StatSet stats = Progress.Current?.Stats;
            var cargo = piece.GetComponent<Container>()
                ?? piece.GetComponentInChildren<Container>(true);

            args.Context?.AddString(piece.name + ":");
            args.Context?.AddString("  разбирается вообще: " + (piece.m_canBeRemoved ? "да" : "НЕТ"));
            args.Context?.AddString("  нужен верстак: " + (piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "нет"));
            args.Context?.AddString("  талант починки: " + (stats != null && stats.Has(Stat.ShipRepairAnywhere) ? "есть" : "нет")
                + ", талант разбора: " + (stats != null && stats.Has(Stat.ShipRemoveAnywhere) ? "есть" : "нет"));
            int aboard = ship != null && ship.m_players != null ? ship.m_players.Count : 0;
            args.Context?.AddString("  на борту: " + aboard);
            args.Context?.AddString("  трюм: " + (cargo == null ? "нет" : cargo.CanBeRemoved() ? "пуст" : "НЕ ПУСТ"));
            args.Context?.AddString("  игра сейчас разрешает разбор: " + (piece.CanBeRemoved() ? "да" : "нет"));
        }
    }

    // The station check itself: skipped for a ship piece of the local player
    // while repairing with ShipRepairAnywhere or removing with ShipRemoveAnywhere.
    [HarmonyPatch(typeof(Player), nameof(Player.CheckCanRemovePiece))]
    private static class Check
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            bool isShip = piece != null
                && (piece.GetComponent<Ship>() != null
                    || piece.GetComponentInParent<Ship>() != null
                    || piece.GetComponentInChildren<Ship>(true) != null);
            // Other players, and anything that is not a ship, keep the game's own check.
            if (__instance != Player.m_localPlayer || !isShip) return true;

            StatSet stats = Progress.Current?.Stats;
            if (stats == null) return true;
            // Each talent only works for its own action: ShipRepairAnywhere does nothing during
            // removal.
            if (!(repairing && stats.Has(Stat.ShipRepairAnywhere) || removing && stats.Has(Stat.ShipRemoveAnywhere)))
                return true;

            // Skipping the original makes the station check pass; the aboard and cargo checks
            // elsewhere still apply.
            __result = true;
            return false;
        }
    }
}
