/*
 * Keeps a ship's cargo afloat as a marked salvage chest when a salvage-fitted ship is wrecked, and
 * tracks those chests and sunk boxes on the minimap. Wreck moves a dying chest's items into a
 * spawned loot chest, while MarkSunk marks an existing box. Both tag the chest's ZDO with the
 * flag, size and a place key, attach Hold, and set that key as a world key. Load restores the size
 * and Hold when the chest is loaded again; Broken, Emptied and Burst remove the key; Map turns the
 * keys into pins once a second. SaveListGuard separately drops oddly named "_main." files from the
 * save list before the game trims it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    public static class SalvageFloat
    {
        /// <summary>
        /// Pins this code added to the minimap, keyed by lowercased world key; Map adds and removes
        /// them and Exit empties the map.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Minimap.PinData> pins
            = new System.Collections.Generic.Dictionary<string, Minimap.PinData>();

        /// <summary>
        /// Returns null when the object has no ZNetView or the view is not valid, so callers only
        /// need one null check.
        /// </summary>
        private static ZDO ZdoOf(Component c)
        {
            var v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }

        /// <summary>
        /// Needs a valid ZDO and silently does nothing otherwise. Unlike Wreck, it keeps the box
        /// itself and also stores its width, so Load restores the exact grid rather than the
        /// prefab's width.
        /// </summary>
        internal static void MarkSunk(Container box, Vector3 at)
        {
            var z = box.m_nview != null && box.m_nview.IsValid() ? box.m_nview.GetZDO() : null;
            if (z == null) return;
            // Rounded place key with the sunk prefix; for example, a box at x 12.6, z -3.4 gives
            // "pov_sunk_13_-3".
            var key = KeyAt(at, Sunk);
            z.Set(Flag, true);
            z.Set(HKey, box.m_height);
            z.Set(WKey, box.m_width);
            z.Set(KKey, key);
            // Auto-destroy is turned off so an emptied box is not removed by the game. Burst
            // removes it instead, after the key is gone.
            box.m_autoDestroyEmpty = false;
            if (box.GetComponent<Hold>() == null) box.gameObject.AddComponent<Hold>();
            WorldKeys.Set(key);
        }

        // Keyed by place, rounded to whole metres.
        private static string KeyAt(Vector3 at, string prefix = Prefix) =>
            prefix + Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture)
            + "_" + Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture);

        internal static IEnumerable<Minimap.PinData> Pins => pins.Values;

        /// <summary>
        /// Yields each pin with the id "c:" plus its key, which is the same id Map checks with
        /// MapForget.Hidden. It is handed to MapForget.Source only once.
        /// </summary>
        private static IEnumerable<System.Collections.Generic.KeyValuePair<Minimap.PinData, string>> Keyed()
        {
            foreach (var p in pins) yield return new System.Collections.Generic.KeyValuePair<Minimap.PinData, string>(p.Value, "c:" + p.Key);
        }

        /// <summary>
        /// Set once Keyed has been registered, so Map never registers it twice.
        /// </summary>
        private static bool sourced = false;
        private const string Prefix = "pov_salvage_";
        private const string Sunk = "pov_sunk_";
        private const string Flag = "pt.salvage";
        private const string HKey = "pt.salvage.h";
        private const string WKey = "pt.salvage.w";
        private const string KKey = "pt.salvage.k";
        /// <summary>
        /// Time.time at which Map may next rebuild the pins; this limits the work to once per
        /// second.
        /// </summary>
        private static float next;

        /// <summary>
        /// Keeps a floating chest from drifting sideways. Only the owner freezes X and Z position,
        /// and the vertical axis stays free.
        /// </summary>
        private class Hold : MonoBehaviour
        {
            private Rigidbody body;
            private ZNetView view;

            private void Awake()
            {
                body = GetComponent<Rigidbody>();
                view = GetComponent<ZNetView>();
            }

            private void FixedUpdate()
            {
                if (body == null || view == null || !view.IsValid()) return;
                // For a non-owner, want equals the current constraints, so nothing changes on that
                // client.
                var want = view.IsOwner()
                    ? body.constraints | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ
                    : body.constraints;
                // True only on the first owned step after constraints differ. After that, want
                // already matches, and the velocity is cleared just once.
                if (want != body.constraints)
                {
                    body.constraints = want;
                    var v = body.linearVelocity; v.x = 0f; v.z = 0f; body.linearVelocity = v;
                }
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
        private static class Wreck
        {
            /// <summary>
            /// Every check that fails returns true and leaves the game's normal destruction alone.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                var box = __instance;
                if (box.m_nview == null || !box.m_nview.IsValid() || !box.m_nview.IsOwner()) return true;
                if (box.m_destroyedLootPrefab == null) return true;
                var ship = box.GetComponentInParent<Ship>();
                // Applies only to chests inside a Ship for which Built.Has reports "salvage", and
                // only when the chest still holds items.
                if (ship == null || !Built.Has(ship.m_nview, "salvage")) return true;
                if (box.GetInventory().NrOfItems() == 0) return true;
                var part = ship.GetComponent<WearNTear>();
                // Skipped while the ship's synced health, falling back to m_health, is still above
                // zero. So it applies only when the ship itself has been wrecked.
                if (part != null && part.m_nview != null && part.m_nview.IsValid()
                    && part.m_nview.GetZDO().GetFloat(ZDOVars.s_health, part.m_health) > 0f) return true;
                try
                {
                    // The loot chest spawns half a metre above the old chest, and its key is taken
                    // from this raised point.
                    var at = box.transform.position + Vector3.up * 0.5f;
                    var loot = UnityEngine.Object.Instantiate(box.m_destroyedLootPrefab, at, Quaternion.identity);
                    var c = loot.GetComponent<Container>();
                    if (c == null) return true;
                    var n = box.GetInventory().NrOfItems();
                    // Width is at least 1 so the division cannot be by zero. The height grows so
                    // every item fits: 10 items in a width of 4 need ceil(2.5) = 3 rows, which
                    // beats a prefab height of 2.
                    var w = Mathf.Max(1, c.m_width);
                    var h = Mathf.Max(c.m_height, Mathf.CeilToInt(n / (float)w));
                    c.m_height = h;
                    // The inventory's own height is raised as well, because the inventory has
                    // already been built from the old size by now.
                    c.GetInventory().m_height = h;
                    c.GetInventory().MoveAll(box.GetInventory());
                    var key = KeyAt(at);
                    var z = c.m_nview.GetZDO();
                    z.Set(Flag, true);
                    // No width is stored here, so Load keeps the prefab width and only raises the
                    // height.
                    z.Set(HKey, h);
                    z.Set(KKey, key);
                    c.m_autoDestroyEmpty = false;
                    if (loot.GetComponent<Hold>() == null) loot.AddComponent<Hold>();
                    WorldKeys.Set(key);
                    // Skips Container.OnDestroyed for this chest, because its items have already
                    // moved to the loot chest.
                    return false;
                }
                catch (Exception e) { Plugin.Log?.LogWarning("salvage: " + e.Message); return true; }
            }
        }

        // The inventory is read at Awake, so the saved size goes on beforehand.
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Load
        {
            /// <summary>
            /// Runs ahead of other Awake prefixes so the size is in place before anything reads it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Container __instance)
            {
                var z = ZdoOf(__instance);
                if (z == null || !z.GetBool(Flag, false)) return;
                __instance.m_autoDestroyEmpty = false;
                var w = z.GetInt(WKey, 0);
                // A stored width comes only from MarkSunk, so both dimensions are restored
                // exactly, with the height at least 1.
                if (w > 0)
                {
                    __instance.m_width = w;
                    __instance.m_height = Mathf.Max(1, z.GetInt(HKey, 1));
                    return;
                }
                // Wreck chests keep the prefab width, and their height never drops below the
                // prefab's own height.
                __instance.m_height = Mathf.Max(__instance.m_height, z.GetInt(HKey, __instance.m_height));
            }

            /// <summary>
            /// Gives every flagged chest its Hold again after it reloads, because the component
            /// itself is not saved.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                var z = ZdoOf(__instance);
                if (z != null && z.GetBool(Flag, false) && __instance.GetComponent<Hold>() == null)
                    __instance.gameObject.AddComponent<Hold>();
            }
        }

        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        private static class Broken
        {
            /// <summary>
            /// Drops the chest's world key when any flagged container is destroyed, so Map removes
            /// its pin on its next pass.
            /// </summary>
            private static void Prefix(Container __instance)
            {
                var c = __instance;
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
                var z = c.m_nview.GetZDO();
                if (z == null || !z.GetBool(Flag, false)) return;
                var key = z.GetString(KKey, "");
                if (key.Length > 0 && ZoneSystem.instance != null && WorldKeys.Has(key)) WorldKeys.Remove(key);
            }
        }

        [HarmonyPatch(typeof(Container), "CheckForChanges")]
        private static class Emptied
        {
            /// <summary>
            /// Acts only on flagged containers that still auto-destroy when empty and are not open.
            /// It removes the key before the game's own empty check runs for that box.
            /// </summary>
            private static void Prefix(Container __instance)
            {
                var box = __instance;
                if (!box.m_autoDestroyEmpty || box.m_nview == null || !box.m_nview.IsValid()
                    || !box.m_nview.IsOwner() || box.IsInUse()) return;
                var z = box.m_nview.GetZDO();
                if (!z.GetBool(Flag, false) || box.GetInventory().NrOfItems() > 0) return;
                var key = z.GetString(KKey, "");
                if (key.Length > 0 && ZoneSystem.instance != null && WorldKeys.Has(key)) WorldKeys.Remove(key);
            }
        }

        [HarmonyPatch(typeof(Container), "OnContainerChanged")]
        private static class Looted
        {
            /// <summary>
            /// After any inventory change, the owner of an emptied flagged chest gets one Burst
            /// component. The GetComponent check keeps it to one.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                var box = __instance;
                if (box.m_nview == null || !box.m_nview.IsValid() || !box.m_nview.IsOwner()
                    || box.GetInventory().NrOfItems() > 0) return;
                if (!box.m_nview.GetZDO().GetBool(Flag, false) || box.GetComponent<Burst>() != null) return;
                box.gameObject.AddComponent<Burst>();
            }
        }

        // Waits for the drag or the held modifier to end, shuts the
        // inventory, then breaks the emptied chest a couple of frames later.
        private class Burst : MonoBehaviour
        {
            /// <summary>
            /// 0 means waiting for input to be released. After that it counts frames up to 3.
            /// </summary>
            private int frame;

            private void Update()
            {
                var box = GetComponent<Container>();
                // If items came back, ownership moved or the view died, the pending break is
                // cancelled.
                if (box == null || box.m_nview == null || !box.m_nview.IsValid() || !box.m_nview.IsOwner()
                    || box.GetInventory().NrOfItems() > 0)
                {
                    Destroy(this);
                    return;
                }
                if (frame == 0)
                {
                    // Holding Ctrl, Shift or either mouse button keeps it waiting, so a drag or a
                    // quick move still in progress is not cut off.
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                        || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                        || Input.GetMouseButton(0) || Input.GetMouseButton(1)) return;
                    frame = 1;
                    var gui = InventoryGui.instance;
                    if (gui != null && gui.m_currentContainer == box) gui.Hide();
                    return;
                }
                // frame goes 1 → 2 (returns) → 3 (proceeds), so the chest breaks two Update calls
                // after the inventory is hidden.
                if (++frame < 3) return;
                enabled = false;
                var key = box.m_nview.GetZDO().GetString(KKey, "");
                if (key.Length > 0 && ZoneSystem.instance != null && WorldKeys.Has(key)) WorldKeys.Remove(key);
                // A Destructible child is broken through its own Destroy. Otherwise the object is
                // removed through ZNetScene.
                var part = box.GetComponentInChildren<Destructible>();
                if (part != null)
                {
                    part.Destroy(null);
                    return;
                }
                ZNetScene.instance?.Destroy(gameObject);
            }
        }

        // Once a second, the pins follow the world keys: one for each
        // salvage or sunk key, and none left for a key that went.
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Map
        {
            private static void Postfix(Minimap __instance)
            {
                // Does nothing until the one-second timer has passed, or while no ZoneSystem
                // exists.
                if (Time.time < next || ZoneSystem.instance == null) return;
                next = Time.time + 1f;
                if (!sourced)
                {
                    sourced = true;
                    MapForget.Source(Keyed);
                }
                var live = new HashSet<string>();
                foreach (var line in WorldKeys.Lines())
                {
                    if (line == null) continue;
                    var salvage = line.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
                    if (!salvage && !line.StartsWith(Sunk, StringComparison.OrdinalIgnoreCase)) continue;
                    // Takes only the first space-separated token, lowercased, so it matches the
                    // lowercase prefixes and the keys in pins.
                    var key = line.Split(' ')[0].ToLowerInvariant();
                    // For "pov_salvage_-12_340", the parts are "-12" and "340". A minus sign is
                    // not an underscore, so negative coordinates still parse.
                    var parts = key.Substring((salvage ? Prefix : Sunk).Length).Split('_');
                    int x, z;
                    if (parts.Length != 2
                        || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                        || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)
                        || MapForget.Hidden("c:" + key)) continue;
                    live.Add(key);
                    // An existing pin is kept as it is. Only new keys get a pin, which is placed
                    // at the key's whole-metre x and z.
                    if (pins.ContainsKey(key)) continue;
                    var icon = salvage
                        ? MapSight.Icon("ship-salvage", () => ZNetScene.instance?.GetPrefab("piece_chest_wood")?.GetComponent<Piece>()?.m_icon)
                        : PassiveTree.UI.MapIconRegistry.Icon("cargo-crate") ?? PassiveTree.UI.MapIconRegistry.Icon("chest-sight");
                    var pin = new Minimap.PinData
                    {
                        m_name = salvage ? L.Id("ui.salvage.pin", "Wreck cargo") : L.Id("ui.salvage.sunk-pin", "Sunken item"),
                        m_type = Minimap.PinType.None,
                        m_icon = icon,
                        m_pos = new Vector3(x, 0f, z),
                        m_save = false
                    };
                    pin.m_NamePinData = new Minimap.PinNameData(pin);
                    __instance.m_pins.Add(pin);
                    pins[key] = pin;
                    __instance.m_pinUpdateRequired = true;
                }
                // Collected first and removed afterwards, because pins cannot change while it is
                // being enumerated.
                List<string> stale = null;
                foreach (var p in pins)
                {
                    if (live.Contains(p.Key)) continue;
                    if (stale == null) stale = new List<string>();
                    stale.Add(p.Key);
                }
                if (stale == null) return;
                foreach (var key in stale)
                {
                    var pin = pins[key];
                    __instance.DestroyPinMarker(pin);
                    __instance.m_pins.Remove(pin);
                    pins.Remove(key);
                }
                __instance.m_pinUpdateRequired = true;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            /// <summary>
            /// Clears the cache when the scene closes. The pin objects belonged to the minimap, so
            /// stale entries would never match the next world.
            /// </summary>
            private static void Prefix()
            {
                pins.Clear();
            }
        }
    }
}
namespace PassiveTree {
    [HarmonyLib.HarmonyPatch(typeof(SaveCollection), "KeepOnlyNewest")]
    internal static class SaveListGuard {
        /// <summary>
        /// Returns true only for names starting with "_main." whose middle extension is not an
        /// integer. "_main.7.db" passes as normal, while "_main.db" and "_main.bak.db" are stray.
        /// </summary>
        internal static bool Stray(string path) {
            var name = System.IO.Path.GetFileName(path);
            if (name == null || !name.StartsWith("_main.")) return false;
            // The outer extension is stripped first, so for "_main.7.db" this yields ".7".
            var ext = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(path));
            int n;
            // A length under 2 covers an empty or bare "." extension. Otherwise the text after the
            // dot must parse as an int.
            return ext.Length < 2 || !int.TryParse(ext.Substring(1), out n);
        }

        /// <summary>
        /// A null list gives an empty result, so Prefix simply returns.
        /// </summary>
        internal static System.Collections.Generic.List<string> Strays(System.Collections.Generic.List<string> files) {
            var r = new System.Collections.Generic.List<string>();
            if (files != null) foreach (var f in files) if (Stray(f)) r.Add(f);
            return r;
        }

        /// <summary>
        /// Removes the strays from the list the game is about to trim, and logs one warning per
        /// file. Errors are logged and the list is passed on as it is at that point.
        /// </summary>
        private static void Prefix(ref System.Collections.Generic.List<string> allFiles) {
            try {
                var strays = Strays(allFiles);
                if (strays.Count == 0) return;
                foreach (var f in strays) {
                    allFiles.Remove(f);
                    Plugin.Log?.LogWarning("[Saves] a stray file in a world save folder is left out of the list (the game would hide the whole world): " + f);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Saves] " + e.Message); }
        }
    }
}
