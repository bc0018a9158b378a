/*
 * Adds three cheat console commands that place Ragn's stall, Sigrid's visit or the wanderer in
 * front of the local player. Each command goes through At, which checks the player and the host
 * role, rejects positions high above the ground, finds a ground point ahead and works out a yaw.
 * It then calls the command's placement delegate, and the resulting message is printed to the
 * console.
 */
using HarmonyLib;
using PathOfSelnotix;
using UnityEngine;



namespace PassiveTree.Encounters
{
    /// <summary>
    ///     Консольные команды разработчика: торговцы и гости встреч ставятся на суше перед
    ///     игроком, отказы возвращаются в консоль.
    /// </summary>
    public static class MerchantCommands
    {
        // общее: игрок в мире, вы хозяин сервера, перед игроком суша — иначе отказ
        private static string At(Player p, Place place)
        {
            // The checks run in order and the first one that fails gives the message returned.
            if (p == null || ZNet.instance == null) return "no character";
            if (!ZNet.instance.IsServer()) return "only the host can place a merchant";
            // Any position above y 3000 is refused with the dungeon message.
            if (p.transform.position.y > 3000f) return "you are in a dungeon: go outside and try again";
            // A null from GroundAhead is reported as water in front.
            Vector3? at = KitTools.GroundAhead(p, 4f);
            if (at == null) return "only water in front - look at land and try again";
            // d points from the spot to the player, so LookRotation(d) turns the placed object
            // toward the player. For a player at (0,0,0) and a spot at (0,0,4), d is (0,0,-4) and
            // the yaw is 180. A flat distance under 0.1 uses yaw 0, which avoids looking along a
            // zero vector.
            Vector3 d = p.transform.position - at.Value;
            d.y = 0;
            return place(at.Value, d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d).eulerAngles.y : 0);
        }

        internal static string Ragn(Player p)
        {
            return At(p, (at, yaw) =>
            {
                RagnStall ragn = RagnStall.SpawnAt(at, yaw);
                return ragn != null ? string.Format("Ragn's stall in front, level {0}", ragn.Level) : "Ragn's prefab is not ready";
            });
        }

        internal static string Sigrid(Player p)
        {
            return At(p, (at, yaw) =>
            {
                ZDO act = SigridDirector.ArriveHere(at, yaw);
                // The level is read from the ZDO key "pt.enc.lvl", with 0 when it is not set.
                return act != null ? string.Format("Sigrid is here for her day, level {0}", act.GetInt("pt.enc.lvl", 0)) : "Sigrid did not come";
            });
        }

        // странник перед игроком с шестью подарками
        internal static string Wanderer(Player p)
        {
            return At(p, (at, yaw) =>
            {
                ZDO act = WandererDirector.ArriveHere(at, yaw);
                return act != null ? string.Format("the wanderer is here with his six gifts, level {0}", act.GetInt("pt.enc.lvl", 0)) : "fewer than six uniques at every level: no wanderer";
            });
        }

        /// <summary>
        /// Places something at a ground point with the given yaw and returns the message for the
        /// console.
        /// </summary>
        private delegate string Place(Vector3 at, float yaw);

        // команды консоли — только для разработчика
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                // Skips registering when the commands already exist, so a second InitTerminal call
                // adds nothing. Only "pt_ragn" is checked.
                if (Terminal.commands == null || Terminal.commands.ContainsKey("pt_ragn")) return;
                // With isCheat set, these commands need cheats enabled. Output goes to the calling
                // terminal context when there is one.
                new Terminal.ConsoleCommand("pt_ragn", "- Ragn's stall in front of you, the bag is not cleared", (args) => args.Context?.AddString(Ragn(Player.m_localPlayer)), isCheat: true);
                new Terminal.ConsoleCommand("pt_wanderer", "- the wanderer with six gifts in front of you, the bag is not cleared; the one in the world goes", (args) => args.Context?.AddString(Wanderer(Player.m_localPlayer)), isCheat: true);
                new Terminal.ConsoleCommand("pt_sigrid", "- Sigrid's visit in front of you, the bag is not cleared; a visit under way ends", (args) => args.Context?.AddString(Sigrid(Player.m_localPlayer)), isCheat: true);
            }
        }
    }
}
