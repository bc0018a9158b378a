/*
 * Puts up one yes/no popup to confirm leaving an unfinished hall-map run, either at a gate or at
 * the lobby portal inside the run. Ask stores the yes and no actions in static fields and pushes
 * the popup, and Close clears them and pops it again. The Asking flag blocks a second question
 * while one is open. Answer lets other code trigger the stored actions as if a button were
 * pressed.
 */
using System;
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps
{
    // Confirming a leave: a player at a gate with a run unfinished, or inside the run at the
    // lobby's portal, is asked with a yes/no popup.
    public static class HallMapLeave
    {
        private static bool asking;                               // a question is up
        private static Action yes, no;

        internal static bool Asking { get { return asking; } }

        // The popup's answer.
        internal static void Answer(bool y) { var a = y ? yes : no; a?.Invoke(); }

        private static void Ask(string text, Action onYes)
        {
            if (asking || UnifiedPopup.instance == null) return;
            asking = true;
            // Close runs before onYes, so the popup is down and a new question can be asked from
            // inside the continuation.
            yes = () => { Close(); onYes(); };
            no = Close;
            // The buttons call through lambdas, so they invoke whatever yes and no hold at the
            // moment of the click.
            UnifiedPopup.Push(new YesNoPopup(L.Id("enc.hmap.leave.title", "Leave the run?"), text, () => yes(), () => no(), false, false));
        }

        // Take the question down, the actions dropped.
        private static void Close()
        {
            if (!asking) return;
            asking = false; no = null; yes = null;
            if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
        }

        // payload is "mapId|biome|level" of the run being left, enterLeaving continues
        // the transfer.
        internal static void AtGate(string payload, Action<string> enterLeaving)
        {
            // A null payload becomes "", giving an empty id. For "abc|3|7" the id is "abc", the
            // biome is (Theme)3 and the level is 7. A missing or unparsable biome falls back to 0
            // and a missing level to 1.
            string[] parts = (payload ?? "").Split('|');
            string ids = parts[0];
            int left = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b) ? b : 0;
            int leftLevel = parts.Length > 2 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int l) ? l : 1;
            Ask(string.Format(L.Id("enc.hmap.leave.gate", "You have an unfinished run in other halls ({0}, level {1}). Enter here and leave that run? It will be lost to you."), HallMapItems.BiomeName((Theme)left), leftLevel), delegate { enterLeaving(ids); });
        }

        // Leaving from inside the run, at the lobby.
        internal static void FromLobby(HallMapRun run, Player p)
        {
            Ask(L.Id("enc.hmap.leave.lobby", "Leave this run for good? It will be lost to you: you cannot come back into it. With nobody of the party left in it, the run fails."), delegate
            {
                run.AskLeave(delegate (bool ok)
                {
                    // The local player is read again when the reply arrives, since the reply can
                    // come later than the question.
                    Player q = Player.m_localPlayer; if (q == null) return;
                    if (!ok) { HallMapUI.Say("closed"); return; }
                    HallMapUI.Say("you-left");
                    HallMapUse.Leave(run, q);
                });
            });
        }
    }
}
