/*
 * Lets a buried treasure-map chest settle onto the terrain, describe itself on hover, and open for
 * the player who holds or is owed its map. It also provides a small table of treasure kinds.
 * Ground writes a synced flag so the snap is not repeated once it has run. Hover text and Interact
 * apply the same checks in the same order (already taken, not exposed, not the bearer), so the
 * prompt matches what pressing use does. Opening is handed to TreasureMaps.Open, and its callback
 * plays the sound and fulfils the map only on success.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    public partial class TreasureMapCache : MonoBehaviour, Hoverable, Interactable
    {
        public const string GroundedKey = "pt.tmap.grounded";

        private void Ground()
        {
            ZDO z = nview.GetZDO();
            // The flag is set even when the height check rejects the move, but not when no ground
            // is found, so a failed lookup is tried again on a later call.
            if (z.GetBool(GroundedKey, false)) return;
            float ground;
            if (!GroundAt(LidTop, out ground)) return;
            float depth = Tunables.Of("tmap.depth");
            float lid = LidTop.y + depth;
            // For example, with depth 0.5 and lid y 10, the target is 10.5 and ground between 10.2
            // and 12 is accepted. Ground at 11 puts the chest at y 10.5. The ZDO position is
            // written as well as the transform so the move is shared.
            if (ground > lid - 0.3f && ground < lid + 1.5f)
            {
                Vector3 p = new Vector3(LidTop.x, ground - depth, LidTop.z);
                transform.position = p;
                z.SetPosition(p);
            }
            z.Set(GroundedKey, true);
        }

        private bool OwedTo(Player p)
        {
            TreasureMaps.Record rec = TreasureMaps.Get(MapId);
            // A player counts as owed only when the record has state 2 and names that player's ID.
            // A null player or a missing record gives false.
            return p != null && rec != null && rec.State == 2 && rec.By == p.GetPlayerID();
        }

        public string GetHoverText()
        {
            // Returns an empty string while the network view is missing or invalid, so no prompt
            // is shown.
            if (nview == null || !nview.IsValid()) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(GetHoverName()).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
            if (StateNow >= Taken) sb.Append("<color=#9A9A9A>").Append(L.Id("enc.tmap.opened", "Opened")).Append("</color>");
            else if (!Exposed()) sb.Append("<color=#9A9A9A>").Append(L.Id("enc.tmap.dig", "Dig away the earth over the lid")).Append("</color>");
            else if (MapIn(Player.m_localPlayer, MapId) != null || OwedTo(Player.m_localPlayer)) sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.tmap.open", "Open"));
            else sb.Append("<color=#e0a060>").Append(L.Id("enc.tmap.bearer-only", "Only the bearer of its map can open it")).Append("</color>");
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player is handled, so the cast below always sees the local
            // Player.
            if (hold || user != Player.m_localPlayer) return false;
            Player p = (Player)user;

            if (StateNow >= Taken) { p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.already", "This chest has already been opened")); return false; }
            if (!Exposed()) { p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.dig", "Dig away the earth over the lid")); return false; }
            if (MapIn(p, MapId) == null && !OwedTo(p))
            {
                p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.bearer-only", "Only the bearer of its map can open it"));
                return false;
            }

            // The result arrives through the callback, so returning true means the request was
            // made, not that the chest opened.
            TreasureMaps.Open(MapId, delegate(bool ok)
            {
                if (!ok) { p.Message(MessageHud.MessageType.Center, L.Id("enc.tmap.already", "This chest has already been opened")); return; }
                Fx("sfx_chest_open", LidTop);
                TreasureMaps.Fulfil(p);
            });
            return true;
        }

    }

    public static class TreasureMapKinds
    {
        public static string[] Ids { get { return LootDrops.TreasureKinds; } }
        public static bool Known(string id) { return id != null && Array.IndexOf(Ids, id) >= 0; }

        /// <summary>
        /// When LootDrops returns null, this falls back to a uniform pick over all ids.
        /// </summary>
        public static string Roll(System.Random rng, int level = int.MaxValue) { return LootDrops.RollTreasureKind(rng, level) ?? Ids[rng.Next(Ids.Length)]; }

        public static string Name(string id) { return LootDrops.TreasureMapName(id); }

        /// <summary>
        /// Unknown or null ids give an empty string.
        /// </summary>
        public static string Holds(string id)
        {
            switch (id)
            {
                case "weapons": return L.Id("enc.tmap.holds.weapons", "weapons");
                case "armour": return L.Id("enc.tmap.holds.armour", "armour and shields");
                case "currency": return L.Id("enc.tmap.holds.currency", "currency of every kind");
                case "alloys": return L.Id("enc.tmap.holds.alloys", "alloys and glyphs");
                case "runes": return L.Id("enc.tmap.holds.runes", "runes, great runes among them");
                case "jewellery": return L.Id("enc.tmap.holds.jewellery", "rings, belts and trinkets");
                case "jewels": return L.Id("enc.tmap.holds.jewels", "tree jewels");
                case "gems": return L.Id("enc.tmap.holds.gems", "skill gems");
                case "rooms": return L.Id("enc.tmap.holds.rooms", "rooms of the Halls of Oaths");
                case "unique": return L.Id("enc.tmap.holds.unique", "one unique item");
                default: return "";
            }
        }
    }
}
