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
            // Snaps to the terrain once per chest, and only on the owner. The chest moves only if
            // the ground lies within -0.3 to +1.5 of the expected surface (lid + depth). The flag
            // is set even when the chest is not moved, so the check never repeats.
            if (z.GetBool(GroundedKey, false)) return;
            float ground;
            if (!GroundAt(LidTop, out ground)) return;
            float depth = Tunables.Of("tmap.depth");
            float lid = LidTop.y + depth;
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
            // Lets the player who already opened the map (record state 2) open the chest again
            // without the map item.
            return p != null && rec != null && rec.State == 2 && rec.By == p.GetPlayerID();
        }

    }

    public static class TreasureMapKinds
    {
        public static string[] Ids { get { return LootDrops.TreasureKinds; } }
        public static bool Known(string id) { return id != null && Array.IndexOf(Ids, id) >= 0; }

        /// <summary>
        /// Falls back to a uniformly random known kind when no level-based pick comes back.
        /// </summary>
        public static string Roll(System.Random rng, int level = int.MaxValue) { return LootDrops.RollTreasureKind(rng, level) ?? Ids[rng.Next(Ids.Length)]; }

        public static string Name(string id) { return LootDrops.TreasureMapName(id); }

        /// <summary>
        /// Returns an empty string for unknown kinds.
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
