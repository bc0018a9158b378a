/*
 * Refuses piece placement inside the halls, the hall maps and on the far side of the Mirror Room.
 * A Harmony prefix on Player.TryPlacePiece asks Why, which walks the zone table in order and
 * returns the message of the first zone that holds the player. When there is a message, it is
 * shown centre screen, counted in Refused and kept in Last, and the placement is reported as
 * failed. A null message lets the game place the piece as usual.
 */
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Building is refused in the halls, in the hall maps and on the far side
    // of the Mirror Room. Each place gets a line here, one placement gate
    // checks them all, and the player is told why.
    public static class NoBuild
    {
        /// <summary>
        /// One refusing place. Holds tests the player, and Says builds the message only when a
        /// refusal happens. Constructs marks zones where pieces that Construct accepts are still
        /// let through.
        /// </summary>
        private sealed class Zone
        {
            public readonly string Name;
            public readonly System.Func<Player, bool> Holds;
            public readonly System.Func<string> Says;
            public readonly bool Constructs;

            public Zone(string name, System.Func<Player, bool> holds, System.Func<string> says, bool constructs)
            {
                Name = name;
                Holds = holds;
                Says = says;
                Constructs = constructs;
            }
        }

        // What these places still let be built: a ballista, or a piece the
        // hall map allows.
        public static bool Construct(Piece piece)
        {
            if (Ballista.Is(piece))
            {
                return true;
            }
            return HallMapConstructs.MayPlace(piece);
        }

        /// <summary>
        /// Every zone here has Constructs set, so no zone ever refuses a ballista or a piece the
        /// hall map allows.
        /// </summary>
        private static readonly Zone[] zones = new[]
        {
            new Zone(
                "halls"
                , p => HallsRun.At(p.transform.position) != null
                , () => L.Id("enc.halls.no-build", "The halls do not let you build here")
                , true),
            new Zone(
                "hall maps"
                , p => HallMapRun.At(p.transform.position) != null
                , () => L.Id("enc.halls.no-build", "The halls do not let you build here")
                , true),
            new Zone(
                "far side"
                , p => p == Player.m_localPlayer && MirrorRoom.Flipped
                , () => L.Id("enc.mirror.no-build", "Nothing can be built on the far side")
                , true),
        };

        /// <summary>
        /// Refused counts the placements the prefix has turned down, and Last holds the most recent
        /// message shown.
        /// </summary>
        public static int Refused;
        public static string Last;

        public static string Why(Player p, Piece piece)
        {
            if (p == null)
            {
                return null;
            }
            // The piece check runs once, before the loop, and not once per zone.
            bool c = Construct(piece);
            foreach (var z in zones)
            {
                if (c && z.Constructs)
                {
                    continue;
                }
                bool holds;
                // A Holds that throws is logged through Forbid and treated as not holding, so the
                // next zone is still tested.
                try { holds = z.Holds(p); }
                catch (System.Exception e) { Forbid(z.Name, e.Message); continue; }
                if (holds)
                {
                    return z.Says();
                }
            }
            return null;
        }

        private static void Forbid(string where, string what)
        {
            LogOnce.Say("[No build]", where + ": " + what, true);
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Place
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                string why = Why(__instance, piece);
                if (why == null)
                {
                    return true;
                }
                __instance.Message(MessageHud.MessageType.Center, why);
                Refused++;
                Last = why;
                // Returning false skips the game's own TryPlacePiece, so the caller sees the
                // __result set here.
                __result = false;
                return false;
            }
        }
    }
}
