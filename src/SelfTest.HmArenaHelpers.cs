using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // While set, T1223AoePost records each explosion's centre and radius in t1223Blasts.
        static bool t1223On;
        // Failed checks of the equipment-logic steps, counted by ElCheck.
        static int elBad;
        // The nethmap helper's loop ends once the host says done; a reconnect is remembered across the logout.
        static bool hmNetDone, hmReconnected;
        // The tunable (and affix) key of the base ballista limit.
        const string AgLimKey = "ballista.limit";

        /// <summary>The way back out of the run's arena: the exit prop of its boss cell, or null while none stands.</summary>
        static HallMapProp HmWayBack(HallMapRun run) =>
            run == null ? null : HallMapProp.Live.FirstOrDefault(x => x != null && x.Run == run && x.ArenaExit);

        /// <summary>
        /// Moves the local player to the spot and waits it out: the teleport is retried for up to
        /// 10 s, then the arrival is awaited for up to 40 s; a timeout ends it quietly.
        /// </summary>
        static IEnumerator ArenaAt(Vector3 at, Quaternion rot, bool distant)
        {
            Player p = Player.m_localPlayer;
            for (int i = 0; i < 40 && !p.TeleportTo(at, rot, distant); i++)
                yield return W(0.25f);
            for (int i = 0; i < 80 && p.IsTeleporting(); i++)
                yield return W(0.5f);
        }

        /// <summary>Removes the test's foes from the scene and empties the list.</summary>
        static void Clean0(List<Character> foes)
        {
            foreach (Character c in foes) Despawn(c);
            foes.Clear();
        }

        /// <summary>The canvas that draws this element, the nearest one above it, or null.</summary>
        static Canvas CanvasOf(Component c) => c != null ? c.GetComponentInParent<Canvas>() : null;
    }
}
