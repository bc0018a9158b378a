/*
 * Maps each hall theme to a roster of hostile prefab names and picks either the common or the
 * undead pack and elite by room type, using the Forest roster for any theme without an entry.
 * AllPrefabs gathers into one deduplicated set every name that the rosters, the numbered and named
 * hall bosses, and each boss room's chosen bosses can spawn. Undead tests a fixed name list.
 * NativeOf maps a prefab name to a game biome by prefix or exact match to derive its level, and
 * passes unmatched names to HallsDefs.
 */
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;

namespace PassiveTree.Encounters.HallMaps {
  /// <summary>
  /// Per-biome hostile rosters for random hall rooms. Prefab names only; a
  /// biome without a roster borrows the forest pack. A burial room reads
  /// wholly undead.
  /// </summary>
  public static class HallMapSpawns {
    /// <summary>
    /// Pack arrays may repeat a name, as Plains does with "Goblin" and Mountain with
    /// "Skeleton_DeepNorth"; AllPrefabs collapses such repeats.
    /// </summary>
    public sealed class Roster {
      public string[] Common;
      public string[] Undead;
      public string Elite;
      public string UndeadElite;
    }

    /// <summary>
    /// Eight themes have entries; any other Theme value reaches the Forest roster through Of.
    /// </summary>
    static readonly Dictionary<Theme, Roster> Rosters = new Dictionary<Theme, Roster> {
      { Theme.Forest, new Roster { Common = new[] { "Greyling", "Greydwarf", "Neck", "Skeleton_NoArcher" },
        Undead = new[] { "Skeleton_NoArcher", "Skeleton", "Ghost" }, Elite = "Greydwarf", UndeadElite = "Skeleton" } },
      { Theme.North, new Roster { Common = new[] { "Greydwarf", "Greydwarf_Shaman", "Skeleton",
        "Skeleton_NoArcher", "Ghost" }, Undead = new[] { "Skeleton", "Skeleton_NoArcher", "Ghost" },
        Elite = "Greydwarf_Elite", UndeadElite = "Skeleton" } },
      { Theme.Meadows, new Roster { Common = new[] { "Draugr", "Draugr_Ranged", "Skeleton_Poison",
        "Blob", "Wraith" }, Undead = new[] { "Draugr", "Draugr_Ranged", "Skeleton_Poison", "Wraith" },
        Elite = "Draugr_Elite", UndeadElite = "Draugr_Elite" } },
      { Theme.Swamp, new Roster { Common = new[] { "Fenring_Cultist", "Ulv", "Bat", "Draugr" },
        Undead = new[] { "Draugr", "Draugr_Ranged", "Ghost", "Wraith" }, Elite = "Fenring",
        UndeadElite = "Draugr_Elite" } },
      { Theme.Plains, new Roster { Common = new[] { "Goblin", "GoblinArcher", "GoblinShaman",
        "Deathsquito", "Goblin" }, Undead = new[] { "Draugr", "Draugr_Ranged", "Wraith", "Skeleton_Poison" },
        Elite = "GoblinBrute", UndeadElite = "Draugr_Elite" } },
      { Theme.Mist, new Roster { Common = new[] { "Seeker", "SeekerBrood", "Tick", "Seeker" },
        Undead = new[] { "Ghost", "Wraith", "Draugr_Ranged", "Draugr_Elite" }, Elite = "SeekerBrute",
        UndeadElite = "Draugr_Elite" } },
      { Theme.Ash, new Roster { Common = new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage",
        "Charred_Twitcher", "Asksvin" }, Undead = new[] { "Charred_Melee", "Charred_Archer",
        "Charred_Mage", "Charred_Twitcher" }, Elite = "Morgen", UndeadElite = "Charred_Melee" } },
      { Theme.Mountain, new Roster { Common = new[] { "Skeleton_DeepNorth", "Frysling", "Elaking",
        "JotunWitch", "Skeleton_DeepNorth" }, Undead = new[] { "Skeleton_DeepNorth", "Ghost", "Wraith",
        "Draugr_Elite" }, Elite = "JotunWarrior", UndeadElite = "Draugr_Elite" } }
    };

    public static Roster Of(Theme b) {
      // The fallback indexes Forest directly, so that entry must stay in the table or unlisted
      // themes throw KeyNotFoundException.
      return Rosters.TryGetValue(b, out var r) ? r : Rosters[Theme.Forest];
    }

    /// <summary>The pack for a biome room, by room type: burial rooms are all
    /// undead.</summary>
    public static string[] For(Theme b, RoomType t) {
      // Returns the roster's own array rather than a copy, so a caller that writes into it changes
      // the pack for every later call.
      return t == RoomType.Burial ? Of(b).Undead : Of(b).Common;
    }

    public static string EliteFor(Theme b, RoomType t) {
      // Every room type other than Burial gets the regular elite, e.g. Swamp gives "Fenring" for a
      // normal room and "Draugr_Elite" for a burial room.
      return t == RoomType.Burial ? Of(b).UndeadElite : Of(b).Elite;
    }

    // Prefab sets for startup validation. Boss ids chosen per room
    // (HallsBosses.RoomBosses) are included as well.
    static readonly HashSet<string> UndeadSet = new HashSet<string> {
      "Skeleton", "Skeleton_NoArcher", "Skeleton_Poison", "Ghost", "Draugr",
      "Draugr_Ranged", "Draugr_Elite", "Wraith", "Charred_Melee", "Charred_Archer",
      "Charred_Mage", "Charred_Twitcher", "Skeleton_DeepNorth"
    };

    public static IEnumerable<string> AllPrefabs() {
      var s = new HashSet<string>();
      foreach (var r in Rosters.Values) {
        foreach (var p in r.Common) s.Add(p);
        foreach (var p in r.Undead) s.Add(p);
        s.Add(r.Elite);
        s.Add(r.UndeadElite);
      }
      // Adds PoV_HallsBoss1 through PoV_HallsBoss8.
      for (int i = 1; i <= 8; i++) s.Add("PoV_HallsBoss" + i);
      foreach (var n in new[] { "Brenna", "Geirrhafa", "Thungr", "Zil", "Reto" })
        s.Add("PoV_HallsBoss_" + n);
      // Only boss rooms contribute here, and null or empty ids returned for a room are skipped.
      foreach (var r in HallMapDefs.Rooms.Where(r => r.Type == RoomType.BossRoom))
        foreach (var id in HallsBosses.RoomBosses(r.Id, r.Biome))
          if (!string.IsNullOrEmpty(id)) s.Add(id);
      s.Add("Draugr_Elite");
      return s;
    }

    /// <summary>
    /// Exact, case-sensitive lookup, so roster names outside the list such as "Blob" or "Greydwarf"
    /// return false.
    /// </summary>
    public static bool Undead(string id) {
      return UndeadSet.Contains(id);
    }

    /// <summary>The level of a spawned creature, taken from the biome it is
    /// native to (at least 1). Unknown prefabs fall back to the hall's native
    /// level.</summary>
    public static int NativeOf(string id, Theme room) {
      Heightmap.Biome b;
      // Checks run in order and the first match wins; prefix tests mean "Greydwarf_Shaman" lands
      // in BlackForest. Because && binds tighter than ||, "Leech" matches Swamp on its own, while
      // "BlobLava" is kept out of Swamp and ends at the HallsDefs fallback.
      if (id.StartsWith("Greyling") || id == "Neck") b = Heightmap.Biome.Meadows;
      else if (id.StartsWith("Greydwarf") || id == "Troll") b = Heightmap.Biome.BlackForest;
      else if (id.StartsWith("Blob") && id != "BlobLava" || id == "Leech") b = Heightmap.Biome.Swamp;
      else if (id.StartsWith("Fenring") || id == "Ulv" || id == "Bat" || id == "Hatchling") b = Heightmap.Biome.Mountain;
      else if (id.StartsWith("Goblin") || id == "Deathsquito") b = Heightmap.Biome.Plains;
      else if (id.StartsWith("Seeker") || id == "Tick") b = Heightmap.Biome.Mistlands;
      else if (id.StartsWith("Charred") || id == "Morgen" || id == "Asksvin" || id == "Volture") b = Heightmap.Biome.AshLands;
      else if (id == "Frysling" || id == "Elaking" || id.StartsWith("Jotun") || id == "Skeleton_DeepNorth") b = Heightmap.Biome.DeepNorth;
      else return HallsDefs.NativeLevel(id, room);
      // Only biome-derived levels are clamped, e.g. a BiomeLevels result of 0 becomes 1; the
      // HallsDefs path returns its value unclamped.
      return UnityEngine.Mathf.Max(1, BiomeLevels.Of(b));
    }
  }
}
