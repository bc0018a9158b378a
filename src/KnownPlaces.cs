/*
 * Each instance pairs a supplier of placed sites with a custom-data key on the player. That key
 * holds semicolon-joined x_z tokens for the sites the player knows. Reveal and Forget edit the row
 * and mark the set dirty. A Minimap.UpdatePins prefix runs Update for every instance, which
 * rebuilds unsaved map pins for known sites when dirty and otherwise every five seconds. A
 * ZoneSystem.Start postfix drops the pin caches so a newly loaded world rebuilds them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    /// <summary>
    /// A fixed set of placed sites, plus a row in the player's custom data listing those
    /// of them the player knows. Known sites are pinned on the map.
    /// </summary>
    public sealed class KnownPlaces {
        /// <summary>
        /// Each constructor adds its instance here. The two static sets register when the class is
        /// first used.
        /// </summary>
        private static readonly List<KnownPlaces> all = new();

        /// <summary>
        /// The summon altars use a boss pin sprite when AltarPin gives none, and run Retro before
        /// each rebuild.
        /// </summary>
        public static readonly KnownPlaces SummonAltars = new(
            "pt_warden_altars", MonolithBoss.Altar.Placed,
            () => MonolithBoss.AltarPin() ?? BossRoster.Pin(BossRoster.Rungard),
            MonolithBoss.AltarLabel, MonolithBoss.Retro);
        public static readonly KnownPlaces PowerAltars = new(
            "pt_power_altars", PowerAltar.Placed, PowerAltar.PinSprite, PowerAltar.PinLabel);

        private readonly string key;
        private readonly string logKey;
        private readonly Func<List<Vector3>> placed;
        private readonly Func<Sprite> icon;
        private readonly Func<Vector3, string> label;
        private readonly Action refresh;
        /// <summary>
        /// The pins this set placed, keyed by site token, so they can be found and removed later.
        /// </summary>
        private readonly Dictionary<string, Minimap.PinData> pins = new();
        /// <summary>
        /// Starts true so the first pin pass builds the pins at once.
        /// </summary>
        private bool dirty = true;
        private float nextLook;

        public KnownPlaces(string key, Func<List<Vector3>> placed, Func<Sprite> icon,
            Func<Vector3, string> label, Action refresh = null) {
            this.key = key;
            this.logKey = "known-places-" + key;
            this.placed = placed;
            this.icon = icon;
            this.label = label;
            this.refresh = refresh;
            all.Add(this);
        }

        /// <summary>
        /// Only x and z matter: (12.6, 40, −3.4) becomes "13_-3". Sites that round to the same x
        /// and z share a token.
        /// </summary>
        public static string PlaceOf(Vector3 at) =>
            Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z);

        /// <summary>
        /// Returns a fresh set on each call. It is empty for a null player or a missing row, and
        /// empty tokens are skipped.
        /// </summary>
        public HashSet<string> Known(Player p) {
            var set = new HashSet<string>();
            if (p != null && p.m_customData.TryGetValue(key, out var list) && !string.IsNullOrEmpty(list)) {
                foreach (var token in list.Split(';')) {
                    if (token.Length > 0) {
                        set.Add(token);
                    }
                }
            }
            return set;
        }

        public bool Knows(Player p, Vector3 at) => Known(p).Contains(PlaceOf(at));

        /// <summary>
        /// True when any placed site in that biome is among the player's known tokens.
        /// </summary>
        public bool KnowsIn(Player p, Heightmap.Biome biome) {
            var world = WorldGenerator.instance;
            if (p == null || world == null) {
                return false;
            }
            var set = Known(p);
            if (set.Count == 0) {
                return false;
            }
            foreach (var site in placed()) {
                if (set.Contains(PlaceOf(site)) && world.GetBiome(site) == biome) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false for a null player or an already-known site. Otherwise it rewrites the
        /// whole row from the set and asks for a pin rebuild.
        /// </summary>
        public bool Reveal(Player p, Vector3 at) {
            if (p == null) {
                return false;
            }
            var set = Known(p);
            if (!set.Add(PlaceOf(at))) {
                return false;
            }
            p.m_customData[key] = string.Join(";", set);
            dirty = true;
            return true;
        }

        /// <summary>
        /// The rebuild is requested even for a null player.
        /// </summary>
        public void Forget(Player p) {
            if (p != null) {
                p.m_customData.Remove(key);
            }
            dirty = true;
        }

        /// <summary>
        /// The nearest site lying in the same biome as the given point.
        /// </summary>
        public bool NearestOfBiome(Vector3 from, out Vector3 best) {
            // The biome is taken from the starting point. When no site shares it the method
            // returns false and best stays at zero.
            best = Vector3.zero;
            var world = WorldGenerator.instance;
            if (world == null) {
                return false;
            }
            var biome = world.GetBiome(from);
            float bestSqr = float.MaxValue;
            foreach (var site in placed()) {
                if (world.GetBiome(site) != biome) {
                    continue;
                }
                float dist = (site - from).sqrMagnitude;
                if (dist < bestSqr) {
                    bestSqr = dist;
                    best = site;
                }
            }
            return bestSqr < float.MaxValue;
        }

        /// <summary>
        /// Works like NearestOfBiome, but the caller names the biome.
        /// </summary>
        public bool NearestIn(Heightmap.Biome biome, Vector3 from, out Vector3 best) {
            best = Vector3.zero;
            var world = WorldGenerator.instance;
            if (world == null) {
                return false;
            }
            float bestSqr = float.MaxValue;
            foreach (var site in placed()) {
                if (world.GetBiome(site) != biome) {
                    continue;
                }
                float dist = (site - from).sqrMagnitude;
                if (dist < bestSqr) {
                    bestSqr = dist;
                    best = site;
                }
            }
            return bestSqr < float.MaxValue;
        }

        /// <summary>
        /// Whether the pin this set placed for the site is still on the map.
        /// </summary>
        public bool Pinned(Vector3 at) =>
            pins.TryGetValue(PlaceOf(at), out var pin) &&
            Minimap.instance != null && Minimap.instance.m_pins.Contains(pin);

        /// <summary>
        /// Without dirty set, the rebuild runs at most once every five seconds of unscaled time.
        /// </summary>
        private void Update(Minimap map) {
            if (!dirty && Time.unscaledTime < nextLook) {
                return;
            }
            dirty = false;
            nextLook = Time.unscaledTime + 5f;
            refresh?.Invoke();

            var p = Player.m_localPlayer;
            var known = Known(p);
            var live = new Dictionary<string, Vector3>();
            if (p != null && known.Count > 0) {
                foreach (var site in placed()) {
                    var token = PlaceOf(site);
                    if (known.Contains(token)) {
                        live[token] = site;
                    }
                }
            }
            // The keys are copied first because pins is modified inside the loop.
            var drop = new List<string>(pins.Keys);
            foreach (var token in drop) {
                // Pins for sites no longer known, or pins the map has already lost, are removed so
                // the next step can place them again.
                if (!live.ContainsKey(token) || !map.m_pins.Contains(pins[token])) {
                    map.RemovePin(pins[token]);
                    pins.Remove(token);
                }
            }
            // Custom pins use PinType.None, and that type is made visible so the map draws them.
            const int customType = (int)Minimap.PinType.None;
            if (map.m_visibleIconTypes != null && customType < map.m_visibleIconTypes.Length) {
                map.m_visibleIconTypes[customType] = true;
            }
            foreach (var kv in live) {
                if (pins.ContainsKey(kv.Key)) {
                    continue;
                }
                // Pins are not saved with the map. They are rebuilt from the player's custom data
                // instead, and fall back to the Icon3 sprite when no icon is given.
                var pin = new Minimap.PinData {
                    m_name = label != null ? label(kv.Value) : "",
                    m_type = (Minimap.PinType)customType,
                    m_icon = icon?.Invoke() ?? map.GetSprite(Minimap.PinType.Icon3),
                    m_pos = kv.Value,
                    m_save = false,
                    m_checked = false,
                    m_doubleSize = false,
                    m_animate = false
                };
                map.m_pins.Add(pin);
                pins[kv.Key] = pin;
            }
            // Asks the minimap to redraw its pins.
            map.m_pinUpdateRequired = true;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class MapPin {
            private static void Prefix(Minimap __instance) {
                foreach (var kp in all) {
                    // Each set is updated separately, so one failure neither stops the others nor
                    // logs more than once under its key.
                    try {
                        kp.Update(__instance);
                    } catch (Exception e) {
                        LogOnce.Say(kp.logKey, "[KnownPlaces] " + kp.key + ": " + e.Message, warning: true);
                    }
                }
            }
        }

        /// <summary>A new save has new places, so the caches built against the old ones go.</summary>
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Start))]
        private static class NewWorld {
            /// <summary>
            /// Zeroing nextLook together with dirty makes the next pin pass rebuild every set.
            /// </summary>
            private static void Postfix() {
                foreach (var kp in all) {
                    kp.pins.Clear();
                    kp.dirty = true;
                    kp.nextLook = 0f;
                }
            }
        }
    }
}
