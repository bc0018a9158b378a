/*
 * Maps skill-board cells to world deeds, keeps the local player's progress in Player.m_customData,
 * and opens cells once their deeds are done. SawBoss, MonolithWon and MirrorBeaten record deeds:
 * boss prefabs and monolith ids as comma lists, and mirrors as a count. Each of them then calls
 * Check, which opens every finished cell through GemPlayer.OpenByTask, but only for the local
 * player. A Player.Update postfix repeats Check every three seconds and sweeps chisels out of the
 * inventory. Chisels also patches chest opening and dropped items. How builds the lock text from
 * the same progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Gems {
  /// <summary>
  /// What each skill-board cell costs: a world deed, and the cell opens when it is
  /// done. A cell is in this table or it stays open for free.
  ///
  /// Progress is saved to the player. A boss cell also counts the world's own
  /// defeated key, so a boss beaten before the cell existed still opens it.
  /// </summary>
  public static class CellTasks {
    public enum Kind { Boss, Monoliths, Mirrors }

    /// <summary>
    /// A cell's deed; a cell without an entry in All needs none.
    /// </summary>
    public sealed class Task {
      public string Cell;
      public string Lock;          // lock sprite: lock-<Lock>.png
      public Kind Kind;
      public string Boss;          // Kind.Boss: the boss's prefab
      public string Key;           // Kind.Boss: the world dictionary's key
      public bool AltarBoss;       // Kind.Boss: any boss beaten near, but only at Altar level
      /// <summary>
      /// Progress is compared with Need using &gt;=; boss progress is 0 or 1, so boss cells keep
      /// the default of 1.
      /// </summary>
      public int Need = 1;
      /// <summary>
      /// A function, so localisation and boss names are resolved each time the text is shown.
      /// </summary>
      public Func<string> Words;
    }

    /// The cells and their deeds, in board order; the reflection comes last.
    public static readonly Task[] All = {
      new Task{ Cell="c02", Lock="eikthyr", Kind=Kind.Boss, Boss="Eikthyr", Key="defeated_eikthyr", Words=Kill("Eikthyr","Eikthyr") },
      new Task{ Cell="c04", Lock="elder", Kind=Kind.Boss, Boss="gd_king", Key="defeated_gdking", Words=Kill("gd_king","The Elder") },
      new Task{ Cell="c06", Lock="monoliths", Kind=Kind.Monoliths, Need=5, Words=()=>L.Id("gem.cell.task.monoliths","Close rune monoliths: win their sieges") },
      new Task{ Cell="c08", Lock="bonemass", Kind=Kind.Boss, Boss="Bonemass", Key="defeated_bonemass", Words=Kill("Bonemass","Bonemass") },
      new Task{ Cell="c10", Lock="rungard", Kind=Kind.Boss, Boss="PT_Rungard", AltarBoss=true, Words=Kill("PT_Rungard","Rungard") },
      new Task{ Cell="c12", Lock="looking-glass", Kind=Kind.Mirrors, Need=25, Words=()=>L.Id("gem.cell.task.mirrors","Beat Looking-Glasses") },
      new Task{ Cell="c14", Lock="mist-mother", Kind=Kind.Boss, Boss="PT_MistMother", Key="defeated_mistmother", Words=Kill("PT_MistMother","The Mist Mother") },
      new Task{ Cell="c16", Lock="morgrim", Kind=Kind.Boss, Boss="PT_Morgrim", AltarBoss=true, Words=Kill("PT_Morgrim","Morgrim") },
      new Task{ Cell="c18", Lock="reflection", Kind=Kind.Boss, Boss="PoV_MirrorBoss", AltarBoss=true, Words=Kill("PoV_MirrorBoss","The Reflection") },
    };

    static Func<string> Kill(string prefab, string fallback) {
      return () => string.Format(L.Id("gem.cell.task.boss","Defeat {0}"), BossName(prefab, fallback));
    }
    /// <summary>
    /// Gives the localised m_name of the prefab's Character when the scene and localisation exist,
    /// and the fallback otherwise.
    /// </summary>
    static string BossName(string prefab, string fallback) {
      var prefab2 = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
      var character = prefab2 != null ? prefab2.GetComponent<Character>() : null;
      return character != null && Localization.instance != null ? Localization.instance.Localize(character.m_name) : fallback;
    }

    /// <summary>
    /// Null means the cell has no task.
    /// </summary>
    public static Task Of(string cell) { return All.FirstOrDefault(t => t.Cell == cell); }

    static readonly Dictionary<string, Sprite> locks = new Dictionary<string, Sprite>();
    /// <summary>
    /// Sprites are cached by lock name; a null load result is cached too, so a missing sprite is
    /// not loaded again.
    /// </summary>
    public static Sprite LockOf(string cell) {
      var t = Of(cell); if (t == null || t.Lock == null) return null;
      Sprite s;
      if (!locks.TryGetValue(t.Lock, out s))
        locks[t.Lock] = s = UI.UiKit.LoadSprite("PassiveTree.gemlock.lock-" + t.Lock + ".png");
      return s;
    }

    // Progress — on the player, which the save carries from then on
    const string BossesKey = "pt.cells.bosses", MonolithsKey = "pt.cells.monoliths", MirrorsKey = "pt.cells.mirrors";

    /// <summary>
    /// Parses the stored comma list into a fresh set; a missing or empty entry gives an empty set,
    /// and changes must be written back as Add does.
    /// </summary>
    static HashSet<string> Set(Player p, string key) {
      string csv;
      return p?.m_customData == null || !p.m_customData.TryGetValue(key, out csv) || string.IsNullOrEmpty(csv)
           ? new HashSet<string>() : new HashSet<string>(csv.Split(','));
    }
    static void Add(Player p, string key, string item) {
      if (p?.m_customData == null || string.IsNullOrEmpty(item)) return;
      var s = Set(p, key);
      // A duplicate returns here, so re-killing a recorded boss neither saves nor calls Check.
      if (!s.Add(item)) return;
      p.m_customData[key] = string.Join(",", s);
      Check(p);
    }

    /// Rungard, Morgrim and the reflection count as deeds only at Altar level.
    public static int AltarBossLevel { get { return BiomeLevels.Of(Heightmap.Biome.Mountain); } }

    internal static void SawBoss(Player p, string prefab, int level) {
      var t = All.FirstOrDefault(x => x.Kind == Kind.Boss && x.Boss == prefab);
      if (t == null) return;
      // Only a level below the altar level is refused. If AltarBossLevel is 4, a level-3 kill
      // shows the message and a level-4 kill is recorded.
      if (t.AltarBoss && level < AltarBossLevel) {
        // The message names the level, so the player can see where the line is.
        if (GemSystem.On && p != null)
          p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("gem.cell.task.too-low","{0} at level {1} does not open a skill board cell: from level {2}"),
                                                                 BossName(prefab, prefab), level, AltarBossLevel));
        return;
      }
      Add(p, BossesKey, prefab);
    }
    internal static void MonolithWon(Player p, string stone) { Add(p, MonolithsKey, stone); }
    /// The count, not a list of names — twenty-five times the same word is no use to anyone.
    internal static void MirrorBeaten(Player p) {
      if (p?.m_customData == null) return;
      // A missing or non-numeric value reads as 0, so the first mirror stores "1".
      p.m_customData[MirrorsKey] = (Progress(p, Kind.Mirrors) + 1).ToString();
      Check(p);
    }

    static int Progress(Player p, Kind k) {
      // Monoliths count distinct stone ids; every other kind reads the mirror count, and the
      // public overload never sends Boss here.
      if (k == Kind.Monoliths) return Set(p, MonolithsKey).Count;
      string csv; int n;
      return p?.m_customData != null && p.m_customData.TryGetValue(MirrorsKey, out csv) && int.TryParse(csv, out n) ? n : 0;
    }
    // A boss cell counts the boss itself or the world's dictionary — about the same man,
    // and a world that beat him before the cell existed must not make him be fought again.
    public static int Progress(Player p, Task t) {
      if (p == null || t == null) return 0;
      // Capped at Need, so 30 mirrors show as 25/25.
      if (t.Kind != Kind.Boss) return Mathf.Min(t.Need, Progress(p, t.Kind));
      // && binds tighter than ||: a recorded kill always counts, and the world's defeated key
      // counts only for bosses that are not altar bosses and have a Key.
      return Set(p, BossesKey).Contains(t.Boss) || !t.AltarBoss && t.Key != null && Dungeons.BossSlain(p, t.Key) ? 1 : 0;
    }

    public static bool Done(Player p, Task t) { return Progress(p, t) >= t.Need; }

    /// Open every cell whose task is now done, and say so for each.
    public static int Check(Player p) {
      // Only the local player opens cells, and only while the gem system is on.
      if (p == null || p != Player.m_localPlayer || !GemSystem.On) return 0;
      int n = 0;
      foreach (var t in All)
        if (Done(p, t) && GemPlayer.OpenByTask(t.Cell)) { n++; p.Message(MessageHud.MessageType.Center, string.Format(L.Id("gem.cell.opened","A skill board cell opens: {0}"), t.Words())); }
      if (n > 0) UI.JewelSfx.Ascend();
      return n;
    }

    /// The lock, said out: what the cell asks, and the player's own count.
    public static string How(string cell) {
      var t = Of(cell);
      if (t == null) return null;
      var p = Player.m_localPlayer;
      // The count shows only for multi-step deeds, such as "Close rune monoliths: win their sieges
      // 3/5".
      var head = t.Words() + (t.Need > 1 ? " " + Progress(p, t) + "/" + t.Need : "");
      var look = t.Kind == Kind.Boss ? (t.AltarBoss ? string.Format(L.Id("gem.cell.task.altar","Counts from level {0}.")+" ", AltarBossLevel) : "") + L.Id("gem.cell.task.near","You must be near when it falls.")
               : t.Kind == Kind.Monoliths ? L.Id("gem.cell.task.siege","You must take part in the siege.")
               : L.Id("gem.cell.task.inside","You must be inside when it is beaten.");
      return head + "\n" + look;
    }

    /// Every three seconds for the local player: open the cells whose task is done,
    /// and take chisels out of the inventory.
    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    static class Keep {
      /// <summary>
      /// Static, so it is one timer; only the local player gets past the first check.
      /// </summary>
      static float next;
      static void Postfix(Player __instance) {
        if (__instance != Player.m_localPlayer || Time.time < next) return;
        next = Time.time + 3f;
        // Failures are reported rather than thrown out of Player.Update.
        try {
          CellTasks.Check(__instance);
          Chisels.Sweep(__instance.GetInventory());
        } catch (Exception e) { Guard.Report("cell tasks", e); }
      }
    }

    // ================================================================
    // Chisels are out of the game: any found in the player's inventory,
    // in an opened chest or lying on the ground is taken away.
    // ================================================================
    public static class Chisels {
      public static int Sweep(Inventory inv) {
        if (inv == null) return 0;
        // Copied to a list first, so removing items does not change the collection being
        // enumerated; the return value counts entries, and the log sums their stacks.
        var chisels = inv.GetAllItems().Where(GemItems.IsChisel).ToList();
        if (chisels.Count == 0) return 0;

        foreach (var i in chisels) inv.RemoveItem(i);
        Plugin.Log?.LogInfo("[gems] chisels taken (out of the game): " + chisels.Sum(i => i.m_stack));
        return chisels.Count;
      }

      // The same for a chest when it is opened: a chest is an inventory too.
      [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Show")]
      static class Chest {
        static void Postfix(InventoryGui __instance) {
          try {
            var c = __instance.m_currentContainer;
            // Only the container's owner sweeps, and it saves only when something was removed.
            if (c != null && c.m_nview != null && c.m_nview.IsOwner() && Sweep(c.GetInventory()) > 0) c.Save();
          } catch (Exception e) { Guard.Report("chisels: chest", e); }
        }
      }

      // And a dropped one is removed as soon as it appears on the ground.
      [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Start")]
      static class Ground {
        static void Postfix(ItemDrop __instance) {
          try {
            // Matched by prefab name; only the owner of the network view destroys it.
            if (__instance != null && Utils.GetPrefabName(__instance.gameObject) == "PT_GemPatternChisel"
                && __instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner())
              __instance.m_nview.Destroy();
          } catch (Exception e) { Guard.Report("chisels: ground", e); }
        }
      }
    }
  }
}
