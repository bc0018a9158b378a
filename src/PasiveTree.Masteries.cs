/*
 * Groups the mastery nodes of a passive tree into categories and keeps each pick unique among
 * allocated nodes. Category maps a node to a key, Effect and Recipe turn an option into a
 * canonical string, and Selected, FirstUnused, Taken and Completed compare allocated picks through
 * those strings. FinalizeMainTree trims convenience and removed rows and then calls Normalize.
 * Normalize runs MergeSplitCategories, which rebuilds the static splitAlias that Category reads,
 * and then gives every member of a category one shared menu order. MasteryPieces answers
 * build-piece "known" checks from registered predicates through two Harmony patches on Player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  public static class Masteries {
    /// <summary>
    /// Each mod becomes its stat's integer, "=", and its value; when AnyOver holds it adds "@" and
    /// its subject integers, sorted ordinally and joined by "&amp;". Mods are sorted by stat and
    /// then by value and joined by ";", so mods {5=2.5} and {3=1} always give "3=1;5=2.5". The
    /// invariant culture and the "R" format keep the text the same across locales.
    /// </summary>
    public static string Effect(NodeOption option) {
      return string.Join(";", option.Mods.OrderBy(m => m.Key).ThenBy(m => m.Value).Select(m =>
          ((int)m.Key).ToString(CultureInfo.InvariantCulture) + "=" + m.Value.ToString("R", CultureInfo.InvariantCulture)
        + (m.AnyOver ? "@" + string.Join("&", m.Overs.Select(o => ((int)o).ToString(CultureInfo.InvariantCulture)).OrderBy(x => x, StringComparer.Ordinal)) : "")));
    }

    /// <summary>
    /// This is a finer key than Effect. It also records the form, From, Source, Per, the sorted
    /// subjects after "@" and the gate tuples after "?". Null Overs or Gates count as empty.
    /// Per-mod strings are sorted ordinally before joining, so the order of mods inside an option
    /// does not change the key.
    /// </summary>
    public static string Recipe(NodeOption option) => string.Join(";", option.Mods.Select(m => {
      var (stat, form) = Attrs.Normalize(m.Key, m.Form);
      // A Native form is swapped for the stat's own native form, so both spellings of the same mod
      // give one recipe.
      var effective = form == Form.Native ? Attrs.NativeForm(stat) : form;
      var overs = string.Join(",", (m.Overs ?? Array.Empty<Subject>()).Select(o => (int)o).OrderBy(o => o));
      var gates = string.Join(",", (m.Gates ?? Array.Empty<Gate>()).Select(g => ((int)g.When) + ":" + ((int)g.After) + ":" + ((int)g.Over) + ":" + g.Threshold.ToString("R", CultureInfo.InvariantCulture)).OrderBy(g => g, StringComparer.Ordinal));
      return ((int)stat) + "=" + m.Value.ToString("R", CultureInfo.InvariantCulture)
           + "/" + ((int)effective) + "/" + ((int)m.From) + "/" + ((int)m.Source) + "/"
           + m.Per.ToString("R", CultureInfo.InvariantCulture) + "@" + overs + "?" + gates;
    }).OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// Reserved options are keyed by name, so two reserved rows with identical slot mods stay
    /// separate in a merged menu.
    /// </summary>
    private static string MenuKey(NodeOption option) => IsReserved(option) ? "reserve:" + option.Name : Recipe(option);

    // Two options converting equipment defence in opposite directions between
    // armour and rune shield cannot both be taken.
    public static bool Conflicts(NodeOption a, NodeOption b) {
      // Direction holds when one of o's canonical mods is the equipment defence conversion stat
      // and its Overs contains both subjects.
      bool Direction(NodeOption o, Subject from, Subject to) =>
          o.Mods.Any(m => Attrs.Canon(m.Key) == Stat.EquipmentDefenceConversionPct
              && m.Overs != null && Array.IndexOf(m.Overs, from) >= 0 && Array.IndexOf(m.Overs, to) >= 0);
      // Because && binds tighter than ||, this reads as (a forward and b backward) or (b forward
      // and a backward).
      return Direction(a, Subject.FromItemArmour, Subject.ToItemRuneShield)
          && Direction(b, Subject.FromItemRuneShield, Subject.ToItemArmour)
          || Direction(b, Subject.FromItemArmour, Subject.ToItemRuneShield)
          && Direction(a, Subject.FromItemRuneShield, Subject.ToItemArmour);
    }

    // Masteries offering the same menu under different MasteryIds are one mastery.
    static readonly Dictionary<string, string> splitAlias = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds merge messages that have already been logged, so repeated Normalize runs log each
    /// merge only once.
    /// </summary>
    static readonly HashSet<string> saidSplit = new HashSet<string>();

    public static string Category(Node node) {
      // Non-mastery and travel-sized nodes have no category, and callers skip them on null.
      if (!node.IsMastery || node.Size == NodeSize.Travel) return null;

      // An untagged mastery is grouped by the options it offers.
      if (string.IsNullOrEmpty(node.MasteryId)) return "menu:" + string.Join("|", node.Options.Select(Effect).OrderBy(s => s, StringComparer.Ordinal));

      // A merged id resolves to its root in one lookup, because MergeSplitCategories flattens the
      // alias chains.
      return splitAlias.TryGetValue(node.MasteryId, out var root) ? root : node.MasteryId;
    }

    /// <summary>
    /// Returns true when some allocated node other than except has picked the same recipe or a
    /// conflicting option. That node may be in any category, as long as it has one.
    /// </summary>
    public static bool Selected(Node node, int index, IEnumerable<string> allocated, IDictionary<string, int> choices, string except = null) {
      if (Category(node) == null || index < 0 || index >= node.Options.Count) return false;
      // Repeatable convenience options can be taken any number of times, so they never count as
      // selected.
      if (RepeatableConvenience(node, node.Options[index])) return false;
      var recipe = Recipe(node.Options[index]);
      foreach (var id in allocated) {
        if (id == except) continue;
        if (!Tree.Nodes.TryGetValue(id, out var other) || Category(other) == null) continue;
        // The pick is the stored choice if there is one. Otherwise a two-step node counts as not
        // yet picked (-1), and any other node falls back to its DefaultChoice.
        var otherIndex = choices.TryGetValue(id, out var stored) ? stored : Progress.TwoStep(other) ? -1 : other.DefaultChoice;
        if (otherIndex < 0 || otherIndex >= other.Options.Count) continue;
        if (Recipe(other.Options[otherIndex]) == recipe || Conflicts(node.Options[index], other.Options[otherIndex])) return true;
      }
      return false;
    }

    /// <summary>
    /// A null option or an empty mod list gives false.
    /// </summary>
    public static bool IsReserved(NodeOption o) => o?.Mods != null && o.Mods.Count > 0 && o.Mods.TrueForAll(m => m.Key == Stat.MasterySlot);

    /// <summary>
    /// Scans cyclically from start: with 4 options and start 2 it tries 2, 3, 0, 1. Closed or
    /// already selected options are skipped. The result is -1 when none is free or the node has no
    /// options.
    /// </summary>
    public static int FirstUnused(Node node, IEnumerable<string> allocated, IDictionary<string, int> choices, string except = null, int start = 0) {
      for (int t = 0; t < node.Options.Count; t++) {
        var index = (start + t) % node.Options.Count;
        if (!node.Options[index].Closed && !Selected(node, index, allocated, choices, except)) return index;
      }
      return -1;
    }

    /// <summary>
    /// Maps each category to the set of recipes that allocated nodes picked, resolving picks the
    /// same way Selected does. Categories with no valid pick are absent.
    /// </summary>
    public static Dictionary<string, HashSet<string>> Taken(IEnumerable<string> allocated, IDictionary<string, int> choices) {
      var taken = new Dictionary<string, HashSet<string>>();
      foreach (var id in allocated) {
        if (!Tree.Nodes.TryGetValue(id, out var node)) continue;
        var category = Category(node);
        if (category == null) continue;
        var index = choices.TryGetValue(id, out var stored) ? stored : Progress.TwoStep(node) ? -1 : node.DefaultChoice;
        if (index < 0 || index >= node.Options.Count || RepeatableConvenience(node, node.Options[index])) continue;
        if (!taken.TryGetValue(category, out var set)) taken[category] = set = new HashSet<string>();
        set.Add(Recipe(node.Options[index]));
      }
      return taken;
    }

    /// <summary>
    /// For each node id, holds the merged-menu index of each of its original options, or -1 if not
    /// found. Normalize fills this only the first time it sees a node.
    /// </summary>
    public static readonly Dictionary<string, int[]> LegacyChoices = new Dictionary<string, int[]>();

    /// <summary>
    /// When false, FinalizeMainTree cuts convenience nodes down to their all-attribute rows.
    /// </summary>
    public static bool ConvenienceOn = true;

    public static bool IsConvenience(Node n) => n != null && n.IsMastery && n.Size != NodeSize.Travel && n.Options != null
                                               && n.Options.Any(AllThreeAttributes);

    static bool AllThreeAttributes(NodeOption option) {
      // Needs exactly three mods whose distinct stats are exactly might, finesse and spirit.
      if (option?.Mods == null || option.Mods.Count != 3) return false;
      var streams = option.Mods.Select(m => m.Key).Distinct().ToArray();
      return streams.Length == 3 && streams.Contains(Stat.AttrMight) && streams.Contains(Stat.AttrFinesse) && streams.Contains(Stat.AttrSpirit);
    }
    public static bool RepeatableConvenience(Node node, NodeOption option) => IsConvenience(node) && AllThreeAttributes(option);

    /// <summary>
    /// Returns the index of the first all-three-attributes option, or -1.
    /// </summary>
    public static int AttributesChoice(Node node) {
      if (node?.Options == null) return -1;
      for (int i = 0; i < node.Options.Count; i++) if (AllThreeAttributes(node.Options[i])) return i;
      return -1;
    }

    /// <summary>
    /// Maps a pick saved against an older convenience menu layout onto the current menu. It only
    /// applies when every current option has exactly one mod. Each sheet is a candidate older row
    /// order, and the first sheet whose recomputed signature matches the saved one decides the
    /// result.
    /// </summary>
    public static bool RetiredPortalChoice(Node n, int signature, int oldIndex, out int index) {
      index = -1;
      if (!IsConvenience(n) || oldIndex < 0) return false;
      var offered = n.Options.Select(o => o.Mods.Count == 1 ? o.Mods[0].Key : (Stat)(-1)).ToArray();
      if (offered.Any(s => (int)s < 0)) return false;

      var pre = new List<Stat[]> {
        new[] { Stat.PushDoors, Stat.AutoRefuel, Stat.CraftFromChests, Stat.SleepByFire, Stat.DeathPin, Stat.PortalMetal },
        new[] { Stat.PushDoors, Stat.AutoRefuel, Stat.CraftFromChests, Stat.CraftNoRoof, Stat.SleepByFire, Stat.DeathPin },
        new[] { Stat.PushDoors, Stat.AutoRefuel, Stat.CraftFromChests, Stat.SleepByFire, Stat.DeathPin },
        new[] { Stat.PushDoors, Stat.AutoRefuel, Stat.CraftFromChests, Stat.PortalMetal, Stat.SleepByFire, Stat.DeathPin },
      };
      foreach (var sheet in pre) {
        // A sheet shorter than the old index cannot be the layout the pick came from.
        if (oldIndex >= sheet.Length) continue;

        // Signature chain: start at 17, and for each piece set sig = sig*31 + hash, with unchecked
        // wraparound. The pieces are the name, the size, the node's mods sorted by stat name, and
        // then each row's label and stat.
        var sig = 17;
        sig = unchecked(sig * 31 + (n.Name ?? "").GetStableHashCode());
        sig = unchecked(sig * 31 + (int)n.Size);
        foreach (var m in n.Mods.OrderBy(x => x.Key.ToString())) sig = unchecked(sig * 31 + (int)m.Key);
        foreach (var stat in sheet) {
          var name = stat == Stat.AutoRefuel ? "Самозаправка"
                   : stat == Stat.PushDoors ? "Двери от плеча"
                   : stat == Stat.CraftNoRoof ? "Под открытым небом"
                   : stat == Stat.CraftFromChests ? "Из ближних ящиков"
                   : stat == Stat.DeathPin ? "Метка могилы"
                   : stat == Stat.SleepByFire ? "Сон у костра"
                   : "Через портал";
          sig = unchecked(sig * 31 + name.GetStableHashCode());
          sig = unchecked(sig * 31 + (int)stat);
        }
        if (signature != sig) continue;

        var chose = sheet[oldIndex];
        // The layout is recognised, but these two picks come back with index still -1.
        if (chose == Stat.AutoRefuel || chose == Stat.PortalMetal) return true;
        // Otherwise the pick maps to that stat's position among the current options, or -1 if it
        // is no longer offered.
        index = Array.IndexOf(offered, chose);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Normalize runs last because it builds merged menus and LegacyChoices from the option lists
    /// as trimmed here.
    /// </summary>
    public static void FinalizeMainTree() {
      if (!ConvenienceOn) foreach (var n in Tree.Nodes.Values) {
        if (IsConvenience(n) && n.Options != null) {
          n.Options.RemoveAll(o => !RepeatableConvenience(n, o));
          n.DefaultChoice = 0;
        }
      }
      // Disabled talents leave the tree the same way convenience toggles do: the
      // rows are cut and the default pick is re-aimed.
      if (DisabledTalents.Any) foreach (var n in Tree.Nodes.Values) {
        if (IsConvenience(n) && n.Options != null) {
          // The chosen option object is remembered so it can be found again after rows are
          // removed.
          var chosen = n.DefaultChoice >= 0 && n.DefaultChoice < n.Options.Count ? n.Options[n.DefaultChoice] : null;
          n.Options.RemoveAll(o => !RepeatableConvenience(n, o) && o.Mods.Any(m => DisabledTalents.Convenience(m.Key)));
          // If the old default was removed, the pick falls back to 0. If a row before it was
          // removed, it shifts down: default 3 with row 1 removed becomes 2.
          n.DefaultChoice = chosen != null && n.Options.Contains(chosen) ? n.Options.IndexOf(chosen) : 0;
        }
      }
      foreach (var node in Tree.Nodes.Values) {
        // AutoRefuel and ThornsPct leave every node's own mods. Options carrying AutoRefuel are
        // dropped, and ThornsPct is stripped from the options that remain, which can leave an
        // option with fewer mods.
        node.Mods.RemoveAll(m => m.Key == Stat.ThornsPct || m.Key == Stat.AutoRefuel);
        if (node.Options == null) continue;
        var chosen = node.DefaultChoice >= 0 && node.DefaultChoice < node.Options.Count ? node.Options[node.DefaultChoice] : null;
        node.Options.RemoveAll(o => o.Mods.Any(m => m.Key == Stat.AutoRefuel));
        node.DefaultChoice = chosen != null && node.Options.Contains(chosen) ? node.Options.IndexOf(chosen) : 0;
        foreach (var option in node.Options) option.Mods.RemoveAll(m => m.Key == Stat.ThornsPct);
      }
      Normalize();
    }

    /// <summary>
    /// Runs a union-find over mastery ids whose menus have the same Effect text. size counts nodes
    /// per id. Nodes whose options give empty text are counted but not grouped. label keeps the
    /// last category name seen, for logging.
    /// </summary>
    public static void MergeSplitCategories() {
      splitAlias.Clear();

      var byEffect = new Dictionary<string, HashSet<string>>();
      var label = new Dictionary<string, string>();
      var size = new Dictionary<string, int>(StringComparer.Ordinal);
      foreach (var n in Tree.Nodes.Values) {
        if (!n.IsMastery || n.Size == NodeSize.Travel || string.IsNullOrEmpty(n.MasteryId) || n.Options == null) continue;
        size[n.MasteryId] = size.TryGetValue(n.MasteryId, out var count) ? count + 1 : 1;
        var effect = string.Join("|", n.Options.Select(Effect).OrderBy(x => x, StringComparer.Ordinal).ToArray());
        if (effect.Length == 0) continue;
        if (!byEffect.TryGetValue(effect, out var ids)) byEffect[effect] = ids = new HashSet<string>();
        ids.Add(n.MasteryId);
        label[effect] = n.Category ?? n.MasteryId;
      }

      var parent = new Dictionary<string, string>(StringComparer.Ordinal);
      // Walks parent links up to an id that has no parent.
      string Root(string x) { while (parent.TryGetValue(x, out var q) && q != x) x = q; return x; }
      // Bigger mastery wins; id order breaks the tie so the pick is the same every run.
      bool Better(string a, string s) {
        var ca = size.TryGetValue(a, out var va) ? va : 0;
        var cs = size.TryGetValue(s, out var vs) ? vs : 0;
        // With sizes A=3 and B=5, B wins. With equal sizes, the ordinally smaller id wins.
        return ca == cs ? string.CompareOrdinal(a, s) < 0 : ca > cs;
      }

      foreach (var kv in byEffect) {
        if (kv.Value.Count < 2) continue;
        // The ids are sorted so that unions happen in the same order on every run.
        var ids = kv.Value.OrderBy(x => x, StringComparer.Ordinal).ToList();
        for (int i = 1; i < ids.Count; i++) {
          var a = Root(ids[0]); var b = Root(ids[i]);
          if (a == b) continue;
          if (Better(a, b)) parent[b] = a; else parent[a] = b;
        }
        var said = label[kv.Key] + ": " + string.Join(", ", ids.ToArray()) + " -> " + Root(ids[0]);
        if (saidSplit.Add(said)) Plugin.Log?.LogInfo("[Дерево] одна категория под несколькими именами - сведена в одно мастерство: " + said);
      }

      // Every non-root id is mapped straight to its root.
      foreach (var id in parent.Keys.ToList()) { var r = Root(id); if (r != id) splitAlias[id] = r; }
    }

    /// <summary>
    /// For each category, the merged menu takes member nodes in ordinal id order and keeps the
    /// first option per MenuKey.
    /// </summary>
    public static void Normalize() {
      MergeSplitCategories();
      foreach (var members in Tree.Nodes.Values.Where(n => n.IsMastery && n.Size != NodeSize.Travel).GroupBy(Category).ToList()) {
        var options = new List<NodeOption>();
        var seen = new HashSet<string>();
        foreach (var n in members.OrderBy(n => n.Id, StringComparer.Ordinal))
          foreach (var option in n.Options)
            if (seen.Add(MenuKey(option))) options.Add(option);
        foreach (var node in members) {
          if (!LegacyChoices.ContainsKey(node.Id))
            LegacyChoices[node.Id] = node.Options.Select(o => options.FindIndex(v => MenuKey(v) == MenuKey(o))).ToArray();
          // The default is re-aimed to its old option's index in the merged menu. An out-of-range
          // default becomes 0.
          node.DefaultChoice = node.DefaultChoice >= 0 && node.DefaultChoice < node.Options.Count
            ? options.FindIndex(v => MenuKey(v) == MenuKey(node.Options[node.DefaultChoice])) : 0;
          var local = node.Options;
          // Each node keeps its own option objects where a MenuKey matches and borrows the rest,
          // so every member shows the same order.
          node.Options = options.Select(option => local.FirstOrDefault(o => MenuKey(o) == MenuKey(option)) ?? option).ToList();
        }
      }
    }

    /// <summary>
    /// Counts the categories whose every open, non-repeatable recipe, offered by any node of that
    /// category, is in the taken set.
    /// </summary>
    public static int Completed(IEnumerable<string> allocated, IDictionary<string, int> choices) => Taken(allocated, choices).Count(kv =>
      Tree.Nodes.Values.Where(n => Category(n) == kv.Key).SelectMany(n => n.Options.Where(o => !o.Closed && !RepeatableConvenience(n, o)).Select(Recipe)).Distinct().All(kv.Value.Contains));
  }

  public static class MasteryPieces {
    /// <summary>
    /// Maps a prefab name to a predicate that says whether the local player knows that piece.
    /// </summary>
    static readonly Dictionary<string, Func<bool>> pieces = new Dictionary<string, Func<bool>>();

    public static void Register(string prefabName, Func<bool> has) {
      // Empty names or null predicates are ignored. Registering a name again replaces its
      // predicate.
      if (!string.IsNullOrEmpty(prefabName) && has != null) pieces[prefabName] = has;
    }

    public static bool Granted(Piece piece) =>
        piece != null && pieces.TryGetValue(Utils.GetPrefabName(piece.gameObject), out var f) && Safe(f);
    public static bool Registered(Piece piece) => piece != null && pieces.ContainsKey(Utils.GetPrefabName(piece.gameObject));
    static bool Safe(Func<bool> f) {
      // A predicate that throws counts as false.
      try { return f(); } catch { return false; }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
    static class Known {
      [HarmonyPriority(Priority.High)]
      static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result) {
        // Only IsKnown checks for the local player on registered pieces are answered here.
        // Returning false skips the original method, so __result stands. All other calls fall
        // through.
        if (mode != Player.RequirementMode.IsKnown || __instance != Player.m_localPlayer || !Registered(piece)) return true;
        __result = Granted(piece);
        return false;
      }
    }

    /// <summary>
    /// last holds each predicate's previous result, and next is the time of the next poll.
    /// </summary>
    static readonly Dictionary<string, bool> last = new Dictionary<string, bool>();
    static float next;

    internal static void Update(Player p) {
      if (p == null) return;
      // Rebuilds the player's available-piece list through reflection, and any failure is
      // swallowed.
      try { AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(p, null); } catch { }
    }

    internal static bool InHammer(Player p, string prefabName) {
      // Uses the player's current build table. Without one, it falls back to the hammer's table,
      // refreshed against the player's known recipes.
      var table = p != null ? Traverse.Create(p).Field("m_buildPieces").GetValue<PieceTable>() : null;
      if (table == null) {
        var hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
        if (hammer == null || p == null) return false;
        hammer.UpdateAvailable(p.m_knownRecipes, p, false, false);
        table = hammer;
      }
      foreach (var piece in table.m_availablePieces)
        if (piece != null && Utils.GetPrefabName(piece.gameObject) == prefabName) return true;
      return false;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class Refresh {
      static void Postfix(Player __instance) {
        // Polls at most every 0.5 seconds, and only for the local player.
        if (__instance != Player.m_localPlayer || Time.time < next || pieces.Count == 0) return;
        next = Time.time + 0.5f;
        var changed = false;
        foreach (var kv in pieces) {
          var has = Safe(kv.Value);
          // Every entry is checked without breaking early, so last stays complete. Any first-seen
          // or changed result triggers one list rebuild.
          if (!last.TryGetValue(kv.Key, out var was) || was != has) { last[kv.Key] = has; changed = true; }
        }
        if (changed) Update(__instance);
      }
    }
  }
}
