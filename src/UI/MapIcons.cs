using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Gives the map pins we own their own art from <see cref="MapIconRegistry"/>: boss, bed, grave, other
    /// players, the trader and sacrificial-stone locations, the quick item pins and the player's own marker.
    /// With the setting off every one of them is handed back its vanilla icon.
    /// </summary>
    public static class MapIcons
    {
        /// <summary>Boss pin name to registry id. Anything left out keeps its vanilla icon unchanged.</summary>
        private static readonly Dictionary<string, string> ByPin = new Dictionary<string, string>
        {
            { "$enemy_eikthyr", "boss-eikthyr" }, { "$enemy_gdking", "boss-elder" }, { "$enemy_bonemass", "boss-bonemass" },
            { "$enemy_dragon", "boss-moder" }, { "$enemy_goblinking", "boss-yagluth" }, { "$enemy_seekerqueen", "boss-queen" },
            { "$enemy_fader_codename", "boss-fader" }, { "$hud_pin_dnboss", "boss-frozen-king" },
        };

        /// <summary>Location prefab to registry id, for the location pins.</summary>
        private static readonly Dictionary<string, string> ByLocation = new Dictionary<string, string>
        {
            { "StartTemple", "sacrificial-stones" }, { "Vendor_BlackForest", "trader-haldor" }, { "Hildir_camp", "trader-hildir" }, { "BogWitch_Camp", "trader-bog-witch" },
        };

        private static bool On => Plugin.CustomMapIcons?.Value ?? true;
        /// <summary>
        /// Reused by DressLocations on each call instead of allocating a new dictionary.
        /// </summary>
        private static readonly Dictionary<Vector3, string> locBuf = new Dictionary<Vector3, string>();

        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class Minimap_Start
        {
            private static void Postfix(Minimap __instance) => DressSelf(__instance);
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetLocationIcon))]
        private static class Minimap_LocationIcon
        {
            /// <summary>
            /// Runs for every location icon lookup; only the names in ByLocation are swapped.
            /// </summary>
            private static void Postfix(string name, ref Sprite __result)
            {
                // Only an icon vanilla already has is replaced.
                if (__result == null || !On || name == null || !ByLocation.TryGetValue(name, out var id)) return;
                // Keeps vanilla's icon when the registry has no sprite for the id.
                __result = MapIconRegistry.Icon(id) ?? __result;
            }
        }

        /// <summary>Our location art is drawn at normal size, not doubled.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateLocationPins))]
        private static class Minimap_LocationPins
        {
            private static void Postfix(Minimap __instance)
            {
                if (__instance?.m_locationPins == null) return;
                foreach (var pin in __instance.m_locationPins.Values)
                    if (pin != null && pin.m_doubleSize && MapIconRegistry.IsOurs(pin.m_icon)) pin.m_doubleSize = false;
            }
        }

        /// <summary>Every new pin is dressed as it is added.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
        private static class Minimap_AddPin
        {
            /// <summary>
            /// Dress ignores pins that are neither quick pins nor of a type handled here.
            /// </summary>
            private static void Postfix(Minimap __instance, Minimap.PinData __result) => Dress(__instance, __result);
        }

        private static Sprite vanillaSelf;
        private static bool Ours(Minimap.PinData pin) =>
            pin.m_type == Minimap.PinType.Boss
            || pin.m_type == Minimap.PinType.Bed
            || pin.m_type == Minimap.PinType.Player
            || (pin.m_type == Minimap.PinType.Death && pin.m_save); // saved death pins only

        private static Sprite Icon(Minimap.PinData pin)
        {
            switch (pin.m_type)
            {
                case Minimap.PinType.Boss:
                {
                    // A boss pin whose name is not in ByPin returns null, which hands it the
                    // vanilla sprite.
                    if (pin.m_name == null || !ByPin.TryGetValue(pin.m_name, out var id)) return null;
                    return MapIconRegistry.Icon(id);
                }
                case Minimap.PinType.Death:
                    return MapIconRegistry.Icon("death-grave");
                case Minimap.PinType.Bed:
                    return MapIconRegistry.Icon("spawn-bed");
                case Minimap.PinType.Player:
                    return MapIconRegistry.Icon("player-ally");
                default:
                    return null;
            }
        }

        /// <summary>The player's own marker. It is shown small or large depending on the zoom, so both are
        /// dressed; the vanilla sprite is kept to be handed back when the setting is off.</summary>
        private static void DressSelf(Minimap map)
        {
            foreach (var marker in new[] { map.m_smallMarker, map.m_largeMarker })
            {
                var img = marker != null ? marker.GetComponent<Image>() : null;
                if (img == null) continue;
                // Sprites of ours are named with "pt-", so the vanilla sprite is captured only
                // once and never overwritten with our own.
                if (vanillaSelf == null && img.sprite != null && !img.sprite.name.StartsWith("pt-")) vanillaSelf = img.sprite;
                // Asked again on every call; with the setting off it stays null and vanilla is
                // restored.
                var mine = On ? MapIconRegistry.Icon("player-self") : null;
                if (mine != null) mine.name = "pt-player-self";
                img.sprite = mine != null ? mine : vanillaSelf;
                // Our art may not match the marker's proportions; this keeps it from stretching.
                img.preserveAspect = true;
            }
        }

        /// <summary>Re-dresses every pin on the current map, the player's marker and the location pins, so a
        /// change of the setting shows at once.</summary>
        public static void Refresh()
        {
            var map = Minimap.instance;
            if (map == null) return;
            // Includes pins that were dressed before the setting changed, so they swap back as
            // well.
            foreach (var pin in map.m_pins) Dress(map, pin);
            DressSelf(map);
            DressLocations(map);
        }

        /// <summary>
        /// Looks up the vanilla icon by location name; null if the map lists none.
        /// </summary>
        private static Sprite Vanilla(Minimap map, string name)
        {
            foreach (var d in map.m_locationIcons) if (d.m_name == name) return d.m_icon;
            return null;
        }

        /// <summary>Dresses the location pins already on the map.</summary>
        private static void DressLocations(Minimap map)
        {
            if (ZoneSystem.instance == null || map.m_locationPins == null) return;
            locBuf.Clear();
            // Pins are keyed by position, so the position is needed to find each pin's prefab
            // name.
            ZoneSystem.instance.GetLocationIcons(locBuf); // position to prefab name, which GetLocationIcon is given
            foreach (var kv in map.m_locationPins)
            {
                // Skips pins whose position is not a known location, or whose location is not one
                // of ours.
                if (kv.Value == null || !locBuf.TryGetValue(kv.Key, out var loc) || !ByLocation.TryGetValue(loc, out var id)) continue;
                // Ours when on, otherwise the vanilla icon
                var want = (On ? MapIconRegistry.Icon(id) : null) ?? Vanilla(map, loc);
                if (want == null) continue;
                kv.Value.m_icon = want;
                if (kv.Value.m_iconElement != null) kv.Value.m_iconElement.sprite = want;
                // Our art is drawn at normal size, vanilla's doubled
                kv.Value.m_doubleSize = !MapIconRegistry.IsOurs(want);
            }
        }

        private static void Dress(Minimap map, Minimap.PinData pin)
        {
            if (pin == null) return;
            // A quick pin is dressed whatever its type.
            var quick = QuickMark.IconAt(pin);
            if (quick == null && !Ours(pin)) return;
            var art = !On ? null
                : quick != null ? MapIconRegistry.Icon(quick) ?? MapIconRegistry.Icon("marker-generic")
                : Icon(pin);
            // With the setting off or no art, the pin gets the stock sprite for its type.
            pin.m_icon = art != null ? art : map.GetSprite(pin.m_type);
            // The pin may already be drawn, so its on-screen image is updated as well.
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = pin.m_icon;
        }
    }
}
