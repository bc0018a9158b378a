using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Small Pathfinder strokes:
//
//   Field portals and ship removal - a portal or a ship piece is placed, removed and priced
//   as if no workbench were needed, while its stat is in the tree.
//   Bound gear - on death, weapons and tools resting on the hotbar row stay with the player,
//   and worn backpacks are taken off before the tombstone is made.
//   Weather sense - the minimap's small header shows the weather of the next environment
//   period and the time until it starts.
public static class CraftPathfinder
{
    private static StatSet S => Progress.Current?.Stats;
    private static bool Has(Stat s) => S?.Has(s) ?? false;

    // evening: the sun is still up but past the tunable fraction of its day.
    public static bool Evening =>
        EnvMan.instance is not null && !Effects.IsNightNow() &&
        Effects.SunFraction(EnvMan.instance) >= (double)Tunables.Of("evening.from") &&
        Has(Stat.NightWalker);

    // open passes that want the world's "no workbench" and "keep equipment on death" rules
    private static int noWorkbench;
    private static int keepEquip;

    // a portal (Field Portal) or a ship (Ship Remove Anywhere) the workbench need is lifted from
    internal static bool Portal(Piece p)
    {
        var w = Has(Stat.FieldPortal) && p != null && p.GetComponent<TeleportWorld>() != null;
        // A ship counts whether the Ship component sits on the piece itself or on any child,
        // inactive ones included.
        return w || (Has(Stat.ShipRemoveAnywhere) && p != null &&
                     (p.GetComponent<Ship>() != null || p.GetComponentInChildren<Ship>(true) != null));
    }

    // an item that is a backpack: Adventure Backpacks says so, or "backpack" appears in its
    // drop prefab's name, its shared name or one of its custom data keys.
    internal static bool Backpack(ItemDrop.ItemData it)
    {
        bool Says(string s) => !string.IsNullOrEmpty(s) &&
                               s.IndexOf("backpack", System.StringComparison.OrdinalIgnoreCase) >= 0;
        if (it?.m_shared == null) return false;
        // Compared with true so a null answer from the compat layer falls through to the name
        // checks.
        if (PassiveTree.Compat.AdventureBackpacks.IsBackpack(it) == true) return true;
        if (Says(it.m_dropPrefab ? it.m_dropPrefab.name : null)) return true;
        if (Says(it.m_shared.m_name)) return true;
        if (it.m_customData != null)
            foreach (var k in it.m_customData.Keys)
                if (Says(k)) return true;
        return false;
    }

    // the gear class that is kept off the tombstone: shield, tool, torch, bow and the
    // one- and two-handed weapons.
    private static bool Gear(ItemDrop.ItemData it) =>
        it?.m_shared != null && it.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Shield => true,
            ItemDrop.ItemData.ItemType.Tool => true,
            ItemDrop.ItemData.ItemType.Torch => true,
            ItemDrop.ItemData.ItemType.OneHandedWeapon => true,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon => true,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => true,
            ItemDrop.ItemData.ItemType.Bow => true,
            _ => false
        };

    // the items in ExtraSlots' food or quick slots, read through its public API when the mod
    // is loaded.
    private static System.Reflection.MethodInfo esFood, esQuick;
    private static bool esLooked;
    internal static IEnumerable<ItemDrop.ItemData> ExtraSlotsItems(string method)
    {
        // The reflection lookup runs once; if ExtraSlots is absent both methods stay null and
        // every later call yields nothing.
        if (!esLooked)
        {
            esLooked = true;
            var t = AccessTools.TypeByName("ExtraSlots.API");
            if (t != null)
            {
                esFood = AccessTools.Method(t, "GetFoodSlotsItems");
                esQuick = AccessTools.Method(t, "GetQuickSlotsItems");
            }
        }
        // Any name other than the food method falls through to the quick-slot method.
        var m = method == "GetFoodSlotsItems" ? esFood : esQuick;
        if (m == null) yield break;
        object list = null;
        // A failing call into the other mod is swallowed and treated as an empty result.
        try { list = m.Invoke(null, null); } catch { }
        // Anything other than an enumerable of item data, including null, yields no items.
        if (list is not System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items) yield break;
        foreach (var it in items)
            if (it != null) yield return it;
    }

    // one readable title for an environment name
    private static string Pretty(string env)
    {
        if (string.IsNullOrEmpty(env)) return null;
        // Order matters below: "snowstorm" must be tested before "snow", "lightrain" before
        // "rain", and mist with "land" before plain mist or fog.
        var e = env.ToLowerInvariant();
        if (e.Contains("thunder")) return L.Id("ui.weather.thunder", "Thunderstorm");
        if (e.Contains("snowstorm")) return L.Id("ui.weather.snowstorm", "Snowstorm");
        if (e.Contains("snow")) return L.Id("ui.weather.snow", "Snow");
        if (e.Contains("ash")) return L.Id("ui.weather.ashrain", "Ash rain");
        if (e.Contains("lightrain")) return L.Id("ui.weather.lightrain", "Light rain");
        if (e.Contains("rain")) return L.Id("ui.weather.rain", "Rain");
        if (e.Contains("mist") && e.Contains("land")) return L.Id("ui.weather.mistlands", "Mistlands mist");
        if (e.Contains("mist") || e.Contains("fog")) return L.Id("ui.weather.fog", "Fog");
        // Any name that matches none of the words above, including unknown ones, reads as clear.
        return L.Id("ui.weather.clear", "Clear");
    }

    // the environment of the next period and the seconds until it begins: the game seeds its
    // weighted pick with the period index, so the same seed gives the same pick ahead of time.
    // The global random state is put back afterwards.
    private static string NextWeather(out long seconds)
    {
        seconds = 0L;
        var env = EnvMan.instance;
        if (env == null || ZNet.instance == null || env.m_environmentPeriod < 0L) return null;
        var now = (long)ZNet.instance.GetTimeSeconds();
        // Integer division gives the current period index; adding one targets the next period.
        // With a duration of 666 and now at 1000, period is 2 and seconds is 332.
        var period = now / env.m_environmentDuration + 1L;
        seconds = period * env.m_environmentDuration - now;
        var state = Random.state;
        try
        {
            // Seeding with the period index mirrors the game's own pick, so the choice made here
            // matches the one the period will really get. The int cast keeps only the low bits of
            // the period.
            Random.InitState((int)period);
            var list = env.GetAvailableEnvironments(env.m_currentBiome);
            if (list == null || list.Count == 0) return null;
            return env.SelectWeightedEnvironment(list)?.m_name;
        }
        finally
        {
            // Restored in finally so neither an early return nor an exception leaves the shared
            // Unity random sequence reseeded for other callers.
            Random.state = state;
        }
    }

    // while a pass is open, the world reads as if its matching rule were set
    [HarmonyPatch(typeof(ZoneSystem), "GetGlobalKey", new[] { typeof(GlobalKeys) })]
    private static class Keys
    {
        private static void Postfix(GlobalKeys key, ref bool __result)
        {
            // A rule the world already sets is left alone; the postfix only turns false into true
            // while a pass is open.
            if (__result) return;
            if ((key == GlobalKeys.NoWorkbench && noWorkbench > 0) ||
                (key == GlobalKeys.DeathKeepEquip && keepEquip > 0))
                __result = true;
        }
    }

    // Piece info: a packed ship crate shows no costs, and a crate or a portal/ship piece shows
    // no station; both are put back right after.
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    private static class Hud_PieceInfo
    {
        private static void Prefix(Piece piece, out (Piece.Requirement[] req, CraftingStation sta, bool did) __state)
        {
            __state = (null, null, false);
            var p = Player.m_localPlayer;
            if (piece == null || p == null) return;
            var packed = ShipCrate.Packed(p, piece);
            if (!packed && !Portal(piece)) return;
            // did marks that the prefix changed the piece; req is kept only when costs were
            // emptied, so the finalizer leaves resources alone for a plain portal or ship piece.
            __state = (packed ? piece.m_resources : null, piece.m_craftingStation, true);
            if (packed) piece.m_resources = System.Array.Empty<Piece.Requirement>();
            piece.m_craftingStation = null;
        }

        // restore what the prefix took off
        [HarmonyPriority(Priority.First)]
        private static void Finalizer(Piece piece, (Piece.Requirement[] req, CraftingStation sta, bool did) __state)
        {
            if (!__state.did || piece == null) return;
            if (__state.req != null) piece.m_resources = __state.req;
            piece.m_craftingStation = __state.sta;
        }
    }

    // removing a portal or ship piece, and checking its requirements, runs without the
    // workbench rule for the local player.
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    private static class Player_Remove
    {
        private static void Prefix(Player __instance, Piece piece, out bool __state)
        {
            __state = __instance == Player.m_localPlayer && Portal(piece);
            // A counter instead of a flag, so nested or overlapping checks each undo only their
            // own increment in the finalizer.
            if (__state) noWorkbench++;
        }

        private static void Finalizer(bool __state) { if (__state) noWorkbench--; }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    private static class Player_Have
    {
        private static void Prefix(Player __instance, Piece piece, out bool __state)
        {
            __state = __instance == Player.m_localPlayer && Portal(piece);
            if (__state) noWorkbench++;
        }

        private static void Finalizer(bool __state) { if (__state) noWorkbench--; }
    }

    // Bound gear: while the tombstone is made, equipped items stay (keep-equipment rule),
    // unequipped gear on the hotbar row is lifted out of the inventory, and worn backpacks are
    // taken off. The lifted gear is put back afterwards.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class Player_Tomb
    {
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance == Player.m_localPlayer && Has(Stat.BoundGear);
            if (!__state) return;
            // keepEquip makes the tombstone code keep equipped items; the unequipped hotbar gear
            // is handled by lifting it out below.
            keepEquip++;
            // kept is shared static state; clearing here drops anything left from an earlier pass
            // before this death fills it.
            kept.Clear();
            var inv = __instance.GetInventory();
            if (inv == null) return;
            foreach (var it in inv.m_inventory)
                if (it is { m_equipped: false, m_gridPos: { y: 0 } } && Gear(it)) kept.Add(it);
            // Removal happens in a second loop so the inventory list is not changed while it is
            // being enumerated.
            foreach (var it in kept) inv.m_inventory.Remove(it);
            // A copy is iterated because unequipping can change the inventory list.
            foreach (var it in new List<ItemDrop.ItemData>(inv.m_inventory))
                if (it?.m_equipped == true && Backpack(it)) __instance.UnequipItem(it, false);
        }

        private static void Finalizer(Player __instance, bool __state)
        {
            if (!__state) return;
            keepEquip--;
            var inv = __instance.GetInventory();
            if (inv != null && kept.Count > 0)
            {
                foreach (var it in kept)
                    if (!inv.m_inventory.Contains(it)) inv.m_inventory.Add(it);
                // Tells listeners the inventory changed, since the items went straight into
                // m_inventory and not through the normal add path.
                inv.Changed(false, false);
            }
            kept.Clear();
        }
    }

    private static readonly List<ItemDrop.ItemData> kept = new();

    // ---- the small header shows the weather to come ----
    private static TMPro.TextMeshProUGUI label;
    private static float nextLabel;

    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class Minimap_Weather
    {
        private static void Postfix(Minimap __instance)
        {
            // The label is refreshed at most once a second, not every frame.
            if (Time.time < nextLabel) return;
            nextLabel = Time.time + 1f;
            var on = Has(Stat.WeatherSense);
            var next = on ? NextWeather(out _) : null;
            // The label is made lazily, only once the stat is held and a forecast exists, and is
            // then reused and hidden or shown.
            if (label == null && on && next != null && __instance.m_smallRoot != null)
            {
                label = PassiveTree.UI.UiKit.Text(__instance.m_smallRoot.transform, "PT_WeatherSense",
                    "", 16f, new Color(0.86f, 0.9f, 0.96f, 1f), TMPro.TextAlignmentOptions.Top);
                label.raycastTarget = false;
            }
            if (label == null) return;
            // The label is shown only when a forecast exists and it could be placed on the
            // minimap.
            on &= next != null && PassiveTree.UI.MinimapLine.Place(label, __instance, 6f, 24f);
            label.gameObject.SetActive(on);
            if (on)
            {
                long secs;
                NextWeather(out secs);
                // Seconds are shown as minutes and two-digit seconds, so 332 becomes 5:32.
                label.text = string.Format(L.Id("ui.weather.next", "Next: {0} in {1}"), Pretty(next), string.Format("{0}:{1:00}", secs / 60L, secs % 60L));
            }
        }
    }

}
