/*
 * Keeps one Death map pin at the spot where the local player last died beside a tombstone, while
 * the player has the DeathPin or BoundGear stat. The death patch stores that position in the
 * player's custom data under a per-world key and places the pin. Tick, running at most once a
 * second, re-adds the pin while the position is remembered, and drops both once the player stands
 * near it with no tombstone left. Emptying a tombstone removes its pin, and forgets the position
 * only when the two match.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Death Pin и Bound Gear: при смерти запоминается точка гробницы в этом мире, и на карте держится
    // ровно один пин смерти, пока гробница не опустеет.
    public static class Grave
    {
        /// <summary>
        /// Key without a world suffix; Recall deletes it from custom data on every call.
        /// </summary>
        private const string Key = "pt.grave";
        private const float Near = 14f;
        /// <summary>
        /// Radius used for tombstone lookups around a point, both at death and in Tick.
        /// </summary>
        private const float AtGrave = 6f;
        private static float tick;

        private static string WorldKey()
        {
            // Without a network instance the suffix is "0", so all such sessions share one slot.
            return "pt.grave.w" + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0");
        }

        private static bool Has()
        {
            return Progress.Current?.Stats?.Has(Stat.DeathPin) == true
                   || Progress.Current?.Stats?.Has(Stat.BoundGear) == true;
        }

        internal static string EncodePosition(Vector3 at)
        {
            // Round-trip "R" format with invariant culture keeps the floats exact, and stops a
            // locale's decimal comma from adding fields to the comma split.
            return string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}", at.x, at.y, at.z);
        }

        internal static bool TryDecodePosition(string value, out Vector3 at)
        {
            at = Vector3.zero;
            string[] p = value?.Split(',');
            // Accepts exactly three invariant-culture floats; null, two or four fields, or any
            // unparsable part give false, and on failure at may already hold the leading parsed
            // parts.
            return p != null && p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out at.x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out at.y) && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out at.z);
        }

        // Точка хранится у героя отдельно для каждого мира; старый ключ без мира удаляется при чтении.
        private static void Remember(Player p, Vector3 at)
        {
            if (p != null) p.m_customData[WorldKey()] = EncodePosition(at);
        }

        private static bool Recall(Player p, out Vector3 at)
        {
            at = Vector3.zero;
            if (p == null) return false;
            p.m_customData.Remove(Key);
            string text;
            return p.m_customData.TryGetValue(WorldKey(), out text) && TryDecodePosition(text, out at);
        }

        private static void Forget(Player p)
        {
            if (p != null) p.m_customData.Remove(WorldKey());
        }

        internal static Minimap.PinData FindMarker(IEnumerable<Minimap.PinData> pins, Vector3 at, long ownerId)
        {
            Minimap.PinData best = null;
            // Only pins within 2 m (4 squared) on the XZ plane qualify, and height is ignored.
            // Example: with pins 1 m and 1.5 m away, the 1 m pin wins; a pin 3 m away (9) is
            // skipped.
            float bestSq = 4f;
            if (pins == null) return null;
            foreach (Minimap.PinData pin in pins)
            {
                if (pin == null || pin.m_type != Minimap.PinType.Death || !pin.m_save || (pin.m_ownerID != 0 && pin.m_ownerID != ownerId)) continue;
                float dx = pin.m_pos.x - at.x, dz = pin.m_pos.z - at.z; float sq = dx * dx + dz * dz;
                // An equal distance replaces the current best, so on a tie the later pin wins.
                if (sq > bestSq) continue; bestSq = sq; best = pin;
            }
            return best;
        }
        internal static Minimap.PinData EnsureMarker(IEnumerable<Minimap.PinData> pins, Vector3 at, long ownerId, System.Func<Minimap.PinData> create)
        {
            // create runs only when no matching pin exists, which keeps the map at a single marker
            // per point.
            return FindMarker(pins, at, ownerId) ?? create();
        }

        private static void EnsureMarker(Vector3 at)
        {
            Minimap map = Minimap.instance; Player self = Player.m_localPlayer;
            if (map == null || self == null || map.m_pins == null) return;
            EnsureMarker(map.m_pins, at, self.GetPlayerID(),
                () => map.AddPin(at, Minimap.PinType.Death, L.Id("ui.grave.grave-marker", "Grave Marker"), true, false, 0L, default(Splatform.PlatformUserID)));
        }

        // Раз в секунду: пока точка известна, пин держится на карте; если герой в 14 м от точки,
        // а гробницы в 6 м от неё уже нет, пин снимается и точка забывается.
        public static void Tick(Player p)
        {
            if (p == null || p.IsDead() || Time.time < tick) return;
            tick = Time.time + 1f;
            if (!Has() || !Recall(p, out Vector3 at)) return;
            // The pin is restored every second wherever the player is, before the distance test.
            EnsureMarker(at);
            if ((p.transform.position - at).sqrMagnitude > Near * Near) return;
            // Any non-null tombstone found near the point means the grave is still there, so
            // nothing is cleared.
            foreach (TombStone tomb in Registry.Near(Registry.Graves, graveBuf, at, AtGrave))
                if (tomb != null) return;
            // The point is forgotten only when Clear reached the map, so it survives while the map
            // or local player is missing.
            if (Clear(at)) Forget(p);
        }

        private static bool Clear(Vector3 at)
        {
            Minimap map = Minimap.instance; Player self = Player.m_localPlayer;
            if (map == null || self == null || map.m_pins == null) return false;
            Minimap.PinData pin = FindMarker(map.m_pins, at, self.GetPlayerID());
            if (pin != null) map.RemovePin(pin);
            // True even when no pin was found; false only when the map or player is unavailable.
            return true;
        }

        private static readonly List<TombStone> graveBuf = new List<TombStone > ();

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Player_OnDeath_Grave
        {
            private static void Prefix(Player __instance, out bool __state)
            {
                // Decided before the original OnDeath runs; only the local player holding either
                // stat passes.
                __state = __instance != null && __instance == Player.m_localPlayer && Grave.Has();
            }

            private static void Postfix(Player __instance, bool __state)
            {
                if (!__state || __instance == null || !__instance.IsDead()) return;
                Vector3 at = __instance.transform.position;
                bool made = false;
                foreach (TombStone tomb in Registry.Near(Registry.Graves, graveBuf, at, AtGrave))
                    if (tomb != null) { made = true; break; }
                // A death with no tombstone within 6 m leaves any earlier remembered point
                // untouched.
                if (!made) return;
                Remember(__instance, at);
                EnsureMarker(at);
            }
        }

        // Забор всего из гробницы снимает её пин; точка забывается, только если она лежит у этой гробницы.
        [HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
        private static class TombStone_OnTakeAllSuccess
        {
            private static void Postfix(TombStone __instance)
            {
                if (!Has() || __instance == null) return;
                Vector3 at = __instance.transform.position;
                if (Clear(at) && Recall(Player.m_localPlayer, out Vector3 target))
                {
                    float dx = target.x - at.x, dz = target.z - at.z;
                    // Forget only if the remembered point lies within 2 m on XZ of this tombstone,
                    // so emptying some other tombstone keeps the remembered one.
                    if (dx * dx + dz * dz <= 4f) Forget(Player.m_localPlayer);
                }
            }
        }
    }
}
