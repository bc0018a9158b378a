using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Conveniences
    {
        /// <summary>
        /// Ore through portals (the craft tree's choice): metal the game keeps out of portals passes
        /// once the boss of its biome is down, and the portal keeps its toll of what it carried.
        /// </summary>
        public static class PortalOre
        {
            private static ConfigEntry<float> toll;

            /// <summary>The share of the carried metal the portal keeps.</summary>
            public static float Fee => toll != null ? Mathf.Clamp01(toll.Value) : 0.25f;

            // Each metal, ore to bar, and the world key of the boss that frees it.
            private static readonly Dictionary<string, string> boss = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "CopperOre", "defeated_gdking" }, { "Copper", "defeated_gdking" }, { "CopperScrap", "defeated_gdking" },
                { "TinOre", "defeated_gdking" }, { "Tin", "defeated_gdking" }, { "Bronze", "defeated_gdking" },
                { "IronOre", "defeated_bonemass" }, { "IronScrap", "defeated_bonemass" }, { "Iron", "defeated_bonemass" },
                { "SilverOre", "defeated_dragon" }, { "Silver", "defeated_dragon" },
                { "BlackMetalScrap", "defeated_goblinking" }, { "BlackMetal", "defeated_goblinking" },
                { "FlametalOre", "defeated_fader" }, { "Flametal", "defeated_fader" },
                { "FlametalOreNew", "defeated_fader" }, { "FlametalNew", "defeated_fader" },
            };

            public static void Bind(ConfigFile config)
            {
                toll = RuntimeSettings.Bind(config, "1. Balance", "Ore through portals: toll", 0.25f,
                    new ConfigDescription("Share of the metal a portal keeps when it carries what the game refuses (ore-through-portals choice).",
                        new AcceptableValueRange<float>(0f, 1f)));
            }

            private static bool Taken => Progress.Current?.Stats?.Has(Stat.PortalMetal) ?? false;

            /// <summary>Whether the item goes through a portal now.</summary>
            public static bool Passes(ItemDrop.ItemData item)
            {
                if (item?.m_shared == null) return false;
                if (item.m_shared.m_teleportable) return true;
                if (!Taken) return false;
                if (Plugin.PortalAnything?.Value == true) return true;
                if (item.m_dropPrefab == null || !boss.TryGetValue(item.m_dropPrefab.name, out string key)) return false;
                return Plugin.PortalOreAnyTime?.Value == true || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
            }

            /// <summary>
            /// The local player steps through the portal: the game's own rule first, then the tree's.
            /// Runs go and answers true when the player went; the toll is taken from what only the
            /// tree let through.
            /// </summary>
            public static bool Through(TeleportWorld source, Action go)
            {
                var p = Player.m_localPlayer;
                if (p == null) return false;
                if (p.IsTeleportable(source != null && source.m_allowAllItems)) { go(); return true; }
                var carried = p.GetInventory().GetAllItems().Where(i => i?.m_shared != null && !i.m_shared.m_teleportable).ToList();
                if (!carried.All(Passes))
                {
                    p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                    return false;
                }
                int kept = 0;
                foreach (var item in carried)
                {
                    int take = Mathf.FloorToInt(item.m_stack * Fee);
                    if (take <= 0) continue;
                    p.GetInventory().RemoveItem(item, take);
                    kept += take;
                }
                go();
                if (kept > 0)
                    p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("ui.portal-ore.toll", "The portal kept {0} as its toll"), kept));
                return true;
            }
        }
    }
}
