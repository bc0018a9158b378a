/*
 * Registers a console command that lets the admin or host spawn a sealed burial ship a few metres
 * ahead of the player. Optional cargo, hazard and wave words can come in any order. Run does every
 * check and returns a message for each failure or for success; the Harmony postfix only strips the
 * command word and passes the rest to Run. The ship is turned to face back toward the player.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>Host command for testing a burial ship: «pt_ship [cargo] [hazard] [waves]», in front of the player.</summary>
    public static class BurialShipCommand
    {
        /// <summary>
        /// Lists an enum's names, lowercased and comma separated, for the error message shown on an
        /// unknown argument.
        /// </summary>
        private static string Names<T>() where T : struct
        {
            return string.Join(", ", Enum.GetNames(typeof(T)).Select(n => n.ToLowerInvariant()).ToArray());
        }

        /// <summary>The command's result.</summary>
        internal static string Run(Player p, string[] args)
        {
            if (p == null || ZNet.instance == null) return "no character";
            if (!ZNet.instance.LocalPlayerIsAdminOrHost())
                return "only the server's admin or host can place a burial ship";
            // A height above 3000 is taken as being inside a dungeon, as the message says, and the
            // command refuses there.
            if (p.transform.position.y > 3000f)
                return "you are in a dungeon: go outside and try again";

            // With no cargo word given, the cargo is an index drawn below the count of cargo names
            // and cast to the enum, seeded from the tick count so each call can differ.
            BurialShip.Cargo cargo = (BurialShip.Cargo)
                new System.Random(Environment.TickCount).Next(0, Enum.GetNames(typeof(BurialShip.Cargo)).Length);
            BurialShip.Hazard hazard = BurialShip.Hazard.None;
            int waves = 3;
            // Numbers are tried first, so a digit never reaches the enum parsers; then cargo
            // names, then hazard names, case-insensitive. Later words overwrite earlier ones, so
            // "2 12" gives 8 waves after the clamp. The first unrecognised word aborts the whole
            // command.
            foreach (string arg in args)
                if (int.TryParse(arg, out int n)) waves = Mathf.Clamp(n, 1, 8);
                else if (Enum.TryParse(arg, true, out BurialShip.Cargo c)) cargo = c;
                else if (Enum.TryParse(arg, true, out BurialShip.Hazard hz)) hazard = hz;
                else return "unknown «" + arg + "»; cargo: " + Names<BurialShip.Cargo>() + "; hazard: " + Names<BurialShip.Hazard>();

            Vector3 forward = p.transform.forward;
            forward.y = 0f;
            // Looking straight up or down leaves almost no flat direction, so world forward is
            // used instead of normalising a near-zero vector.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            Vector3? spot = KitTools.GroundAhead(p, 5f);
            if (!spot.HasValue) return "only water in front - look at land and try again";

            // The yaw of the reversed flat direction turns the ship to face the player.
            BurialShip ship = BurialShip.SpawnAt(spot.Value, Quaternion.LookRotation(-forward).eulerAngles.y, cargo, hazard, waves, false);
            if (ship == null) return "the burial ship prefab is not ready";

            return $"burial ship: {cargo.ToString().ToLowerInvariant()}, hazard {hazard.ToString().ToLowerInvariant()}, {waves} waves, "
                 + $"{Mathf.RoundToInt(Vector3.Distance(p.transform.position, spot.Value))} m in front; use its seal to wake it";
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                // InitTerminal can run again, and this guard stops the command from being
                // registered twice.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_ship")) return;
                new Terminal.ConsoleCommand("pt_ship",
                    "[cargo] [hazard] [waves] - a sealed burial ship in front of you, the bag is not cleared",
                    a => { string[] rest = new string[Mathf.Max(0, a.Length - 1)];
                           for (int i = 1; i < a.Length; i++) rest[i - 1] = a[i];
                           a.Context?.AddString(Run(Player.m_localPlayer, rest)); });
            }
        }
    }
}
