/*
 * Console commands that clear the player's bag and then fill it with a "family" of items or run a
 * "mechanic kit" that another file registered. Families select item prefabs from ObjectDB, mostly
 * by a regular expression on the prefab name. Run parses the command, checks the key, clears the
 * bag, then either runs the mechanic kit with the remaining arguments or calls Give for each
 * chosen family. Give clones each prefab's item data, fills the stack and durability, and rolls
 * uniques. Put adds each item to the bag or drops it in front of the player. The Kits list and the
 * static dropped counter are shared by all these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

/// Terminal conveniences to fill the bag with every item of a kind. Every kit wipes the
/// bag first, so "give me the belt kit" means the belt kit and not a soup of everything
/// handed out so far.
///
///   pt_kit alloys        every alloy, a stack each
///   pt_kit gems|gemcut|glyphs|sigils|ores|maps|consumables|belts|rings|quivers
///   pt_gems / pt_gemcut / pt_ballista / pt_maps ...
///
/// Overflow drops a couple of paces out in a ring, none stacked on another: spawning on
/// top of each other launches the whole fan the way an explosion does.
public static class DevKits
{
    /// <summary>
    /// Items is a query run again on each call, so counts and gifts reflect ObjectDB as it is at
    /// that moment.
    /// </summary>
    private sealed class Family
    {
        public string Key;
        public string Help;
        /// Null for maps, which are not catalogue items at all.
        public Func<IEnumerable<GameObject>> Items;
    }

    /// <summary>
    /// The list's order is the order used for pt_kit's listing and for "all".
    /// </summary>
    private static readonly List<Family> Families = new()
    {
        new Family { Key = "alloys", Help = "every alloy", Items = () => Named("^PT_Alloy") },
        new Family { Key = "glyphs", Help = "every glyph", Items = () => Named("^PT_Glyph") },
        new Family { Key = "uniques", Help = "every unique (gear, belts, jewels), rolled and identified",
            Items = () => Db().Where(Unique).OrderBy(g => g.name, StringComparer.Ordinal) },
        new Family { Key = "gems", Help = "every skill gem and the uncut ones",
            Items = () => Named("^PT_Gem") },
        new Family { Key = "maps", Help = "[count] treasure maps (5 by default) of this place's level" },
        new Family { Key = "consumables",
            Help = "essences, the Lord's Brands, azurite, chisels and punches, enchant scrolls, halls keys, the gate rune, memories and visages",
            Items = () => Named("^PT_(Essence|Brand|Azurite|AzuriteDust|Corrupted|Divine|EnchantScroll|HallsKey|RuneOpenGate|EmberOfMemory|FirstWardenVisage|\\w*Chisel|\\w*Punch)").Where(g => !Unique(g)) },
        new Family { Key = "runes", Help = "every currency rune",
            Items = () => Named("^PT_(Great)?RuneOf|^PT_BlankRunestone|^PT_SpentRuneFragment") },
        new Family { Key = "sigils", Help = "every boss sigil", Items = () => Named("^PT_Sigil") },
        new Family { Key = "belts", Help = "every belt (not the uniques)",
            Items = () => Named("^PT_Belt").Where(g => !Unique(g)) },
        new Family { Key = "rings", Help = "every ring (not the uniques)",
            Items = () => Named("^PT_Ring_").Where(g => !Unique(g)) },
        new Family { Key = "quivers", Help = "every quiver", Items = () => Named("^PoV_Quiver") },
        new Family { Key = "jewels", Help = "every tree jewel",
            Items = () => Jewels.All.Select(k => ObjectDB.instance?.GetItemPrefab(k.Id))
                .Where(g => g != null) },
        new Family { Key = "keys", Help = "the three halls keys", Items = () => Named("^PT_HallsKey") },
        new Family { Key = "ores", Help = "every runic ore", Items = () => Named("^PT_Ore") },
    };

    /// <summary>
    /// Yields only entries that have an ItemDrop, which lets Give read the component without a null
    /// check. The result is empty while ObjectDB is missing.
    /// </summary>
    private static IEnumerable<GameObject> Db()
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null) yield break;
        foreach (GameObject g in db.m_items)
            if (g != null && g.GetComponent<ItemDrop>() != null) yield return g;
    }

    /// <summary>
    /// The pattern must match the prefab name, and results are sorted by ordinal name so the output
    /// order is stable. For example, "^PT_Ring_" matches "PT_Ring_Fire".
    /// </summary>
    private static IEnumerable<GameObject> Named(string pattern)
    {
        var rx = new Regex(pattern);
        return Db().Where(g => rx.IsMatch(g.name)).OrderBy(g => g.name, StringComparer.Ordinal);
    }

    private static bool Unique(GameObject g)
        => UniqueNoCraft.IsUnique(g.GetComponent<ItemDrop>());

    /// The mechanic kits from the other files, cleared before theirs for the same reason:
    /// a kit of the occupation says lockpicks and traps, not everything handed out so far.
    private sealed class MechanicKit
    {
        public string Key;
        public string Help;
        public Func<Player, string[], string> Run;
    }

    private static readonly List<MechanicKit> Kits = new();

    /// Another file registers its mechanic here, from its own InitTerminal patch.
    public static void Register(string key, string help, Func<Player, string[], string> run)
    {
        // Keys are stored in lower case, and registering a key again replaces the earlier kit
        // instead of adding a second one.
        if (string.IsNullOrEmpty(key) || run == null) return;
        key = key.ToLowerInvariant();
        Kits.RemoveAll(k => k.Key == key);
        Kits.Add(new MechanicKit { Key = key, Help = help ?? "", Run = run });
    }

    public static void Register(string key, string help, Action<Player> run)
    {
        // Wraps an action that returns nothing so it reports "done".
        if (run != null) Register(key, help, (p, _) => { run(p); return "done"; });
    }

    internal static IEnumerable<string> KitKeys => Kits.Select(k => k.Key);

    /// <summary>
    /// Returns null when no kit matches. The key is compared exactly against the stored lower-case
    /// keys, so callers must pass it in lower case.
    /// </summary>
    internal static string RunKit(Player p, string key, params string[] args)
    {
        var kit = Kits.Find(k => k.Key == key);
        if (kit == null) return null;
        ClearBag(p);
        return "inventory cleared\n" + kit.Run(p, args ?? Array.Empty<string>());
    }

    /// <summary>
    /// Iterates over copies made with ToArray because unequipping and removing items change the
    /// inventory. Quivers known to EquipmentApi are unequipped through their own callback,
    /// unconditionally when they have no IsEquipped test. Everything else goes through the player's
    /// own unequip. UnequipAllItems then catches anything left before every item is removed.
    /// </summary>
    internal static void ClearBag(Player p)
    {
        if (p == null) return;
        Inventory inv = p.GetInventory();
        foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray())
        {
            if (it == null) continue;
            string prefabName = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (Gear.EquipmentApi.Quivers.TryGetValue(prefabName, out Gear.EquipmentApi.Quiver q))
            {
                if (q.IsEquipped == null || q.IsEquipped(p, it)) q.Unequip?.Invoke(p, it);
            }
            else if (p.IsItemEquiped(it)) p.UnequipItem(it, false);
        }
        p.UnequipAllItems();
        foreach (ItemDrop.ItemData it in inv.GetAllItems().ToArray()) inv.RemoveItem(it);
        inv.Changed(false, false);
        // Stats are recomputed only after the bag is empty, so bonuses from the removed gear are
        // dropped.
        Progress.Current?.RecomputeStats();
    }

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class RegisterCommands
    {
        private static void Postfix()
        {
            if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_kit")) return;
            new Terminal.ConsoleCommand("pt_kit",
                "<family|kit> [count|args] - all items of a family into the bag, or a mechanic kit (pt_kit alone: the list)",
                a => DevKits.Run(a, a.Length > 1 ? a[1] : null, 2), true);
            // Keys that are not families, such as ballista or enchant, work only if a mechanic kit
            // with that key is registered. Otherwise Run reports an unknown family.
            foreach (string fam in new[]
                     { "alloys", "glyphs", "uniques", "gems", "maps", "consumables", "ores",
                       "sigils", "belts", "quivers", "keys", "ballista", "gemcut",
                       "halls-entrance", "enchant" })
            {
                string key = fam;
                // "halls-entrance" becomes the command pt_halls_entrance, but Run still receives
                // the hyphenated key.
                new Terminal.ConsoleCommand("pt_" + fam.Replace('-', '_'),
                    "[count] - same as pt_kit " + key,
                    a => DevKits.Run(a, key, 1), true);
            }
        }
    }

    private const string Cleared = "inventory cleared";
    /// <summary>
    /// Counts items dropped by Put since Give last reset it. Put uses it to pick each drop spot.
    /// </summary>
    private static int dropped;

    private static void Run(Terminal.ConsoleEventArgs a, string fam, int countArg)
    {
        Player p = Player.m_localPlayer;
        Terminal t = a.Context;
        if (p == null || ObjectDB.instance == null) { t?.AddString("no character"); return; }
        // The count is clamped to 1 to 999. A missing or non-numeric count gives 0, which Give
        // reads as its default: 10 per stack, or 5 maps.
        int amount = a.Length > countArg && int.TryParse(a[countArg], out int n)
            ? Mathf.Clamp(n, 1, 999) : 0;

        // The listing hides any family whose key also belongs to a mechanic kit. It runs each
        // family's query to show how many items it has.
        if (string.IsNullOrEmpty(fam))
        {
            foreach (Family f in Families.Where(f => !Kits.Exists(k => k.Key == f.Key)))
                t?.AddString("pt_kit " + f.Key + " - " + f.Help +
                    (f.Items != null ? $" ({f.Items().Count()})" : ""));
            t?.AddString("pt_kit all - every family above at once");
            foreach (MechanicKit k in Kits.OrderBy(k => k.Key, StringComparer.Ordinal))
                t?.AddString("pt_kit " + k.Key + " - " + k.Help);
            return;
        }
        fam = fam.ToLowerInvariant();

        /// A mechanic kit clears the bag first, same as a family kit, then puts its kit in.
        MechanicKit mech = Kits.Find(k => k.Key == fam);
        // The key is checked before the bag is cleared, so a mistyped key leaves the inventory
        // alone. A mechanic kit takes priority over a family with the same key.
        if (mech == null && fam != "all" && !Families.Exists(f => f.Key == fam))
        { t?.AddString("unknown family «" + fam + "»; pt_kit lists them"); return; }
        ClearBag(p);
        t?.AddString(Cleared);
        if (mech != null)
        {
            var rest = new List<string>();
            // Every argument from the count position onward goes to the mechanic kit: from a[2]
            // for pt_kit, from a[1] for a shortcut.
            for (int i = countArg; i < a.Length; i++) rest.Add(a[i]);
            string r;
            try { r = mech.Run(p, rest.ToArray()); }
            catch (Exception e) { r = "failed: " + e.Message; Guard.Report("pt_kit " + fam, e); }
            foreach (string line in (r ?? "").Split('\n')) t?.AddString(line);
            return;
        }
        // "all" gives every family, maps included, so a player who is not admin or host gets the
        // maps refusal as one of the lines.
        List<Family> sel = fam == "all" ? Families
            : Families.Where(f => f.Key == fam).ToList();
        if (sel.Count == 0) { t?.AddString("unknown family «" + fam + "»; pt_kit lists them"); return; }
        foreach (Family f in sel) t?.AddString(f.Key + ": " + Give(p, f, amount));
    }

    /// For the dev GUI: clear the bag and hand over a whole family, same as the command.
    public static string GiveFamily(Player p, string key, int count = 0)
    {
        // The key must match exactly. An unknown key returns a "no family" message, and a count of
        // 0 means each family's default.
        Family f = Families.Find(x => x.Key == key);
        return f != null ? Give(p, f, count) : "no family " + key;
    }

    private static string Give(Player p, Family f, int count)
    {
        int kinds = 0, left = 0;
        // Resetting dropped means each family's overflow starts again at the first spot in front
        // of the player.
        dropped = 0;
        if (f.Items == null)
        {
            // Maps are refused unless the local player is the server's admin or host. When Make
            // returns null, that map is neither counted nor given.
            if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
                return "only the server's admin or host can make maps";
            int n = count > 0 ? count : 5;
            int level = Encounters.Encounter.LevelAt(p.transform.position);
            var rng = new System.Random(Environment.TickCount);
            for (int i = 0; i < n; i++)
                if (Encounters.TreasureMaps.Make(level, p.transform.position, rng) is { } map)
                { kinds++; if (!Put(p, map)) left++; }
            return $"{kinds} map(s) of level {level}" + (left > 0 ? $", {left} on the ground" : "");
        }
        foreach (GameObject g in f.Items().ToList())
        {
            ItemDrop.ItemData src = g.GetComponent<ItemDrop>().m_itemData;
            int max = Mathf.Max(1, src.m_shared.m_maxStackSize);
            // The stack size is 1 for items that do not stack. Otherwise it is the count capped at
            // the item's stack size: with a stack size of 50, count 0 gives 10 and count 200 gives
            // 50.
            int stack = max <= 1 ? 1 : Mathf.Min(max, count > 0 ? count : 10);
            ItemDrop.ItemData it = src.Clone();
            it.m_dropPrefab = g;
            it.m_stack = stack;
            it.m_durability = it.GetMaxDurability();
            // Custom data starts empty before rarity, rolling and Birth write into it.
            it.m_customData = new Dictionary<string, string>();
            if (Unique(g))
            {
                /// Identified or not, a unique is still a unique: roll its bonus the
                /// moment it exists, or the name slot shows the generic family noun.
                Rarity.Set(it, ItemRarity.Unique);
                // The rarity is set to Unique before EnsureRolled is called.
                LootAffixes.EnsureRolled(it, false);
            }
            Identify.Birth(it);
            // Whatever Birth wrote, no pt.unid entry remains, so every item is handed over
            // identified.
            it.m_customData.Remove("pt.unid");
            kinds++;
            if (!Put(p, it)) left++;
        }
        return $"{kinds} kind(s)" + (left > 0
            ? $", {left} on the ground in front (the bag is full)" : "");
    }

    /// <summary>
    /// Returns true when the item went into the bag. Otherwise it drops the item and returns false,
    /// and the callers count that as left on the ground.
    /// </summary>
    internal static bool Put(Player p, ItemDrop.ItemData it)
    {
        Inventory inv = p.GetInventory();
        if (inv.CanAddItem(it) && inv.AddItem(it)) { inv.Changed(false, false); return true; }

        /// A ring out around the feet, and never two stacks on the same spot: spawning a
        /// batch on top of itself is what makes the whole pile fly apart.
        int k = dropped++;
        Vector3 fwd = p.transform.forward;
        fwd.y = 0f;
        // Forward is flattened onto the ground. When the player looks almost straight up or down,
        // world forward is used instead.
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
        Vector3 side = Vector3.Cross(Vector3.up, fwd);
        // Drops are laid out in rows of eight across the player's facing, 0.6 apart, with each new
        // row 0.8 further out. For example, k=0 lands 2 ahead and 2.1 to the left, k=7 lands 2.1
        // to the right, and k=8 starts a second row 2.8 ahead. Every drop is half a unit above the
        // feet.
        Vector3 spot = p.transform.position + fwd * (2f + k / 8 * 0.8f)
                     + side * ((k % 8) - 3.5f) * 0.6f + Vector3.up * 0.5f;
        // Each drop gets a random turn around the vertical axis, and the whole stack is dropped at
        // once.
        ItemDrop.DropItem(it, it.m_stack, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        return false;
    }
}
