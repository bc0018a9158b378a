/*
 * Holds the passive tree's live damage-type conversions and the Veil's shield-to-Veil stat rules,
 * rebuilt by Refresh or Read from the character's stats, and applies them wherever mods are shown
 * or used. Rechip rewrites a damage mod's types and scales its value, RewriteStat renames shield
 * stats, and VeilWords swaps shield words in text. IconKey and Headline reuse those calls to pick
 * a node's icon at display time. Both tables are static and shared by every caller, so results
 * follow the last Refresh or Read, and Version lets callers notice when the tables actually
 * changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree {

public static class TreeElemental {

  /// <summary>
  /// When not null, Refresh ignores the character and makes every listed type convert to Elemental
  /// at weight 1.
  /// </summary>
  public static Subject[] TestTypes;
  /// <summary>
  /// Forces the Veil rules on even when the RavensVeil stat is absent.
  /// </summary>
  public static bool TestVeil;
  public const string VeilIcon = "v2:asc-node-ravens-shadow-raven-shroud";

  /// <summary>
  /// The only origins Read accepts; a type outside this list never converts.
  /// </summary>
  private static readonly Subject[] Types = new Subject[] {
    Subject.Physical, Subject.Fire, Subject.Frost, Subject.Lightning,
    Subject.Poison, Subject.Spirit, Subject.Blunt, Subject.Slashing,
    Subject.Piercing
  };

  private static readonly Dictionary<Subject, (Subject to, float k)> active
      = new Dictionary<Subject, (Subject to, float k)>();
  //The tree's damage-type conversions: what each converted type turns into and how strong
  // it is. Empty (not null) until a character is loaded.
  public static bool Any { get { return active.Count > 0 || statRules.Count > 0; } }

  //The Veil's rules: shield stats rewritten into Veil stats, each with its own coefficient.
  private struct StatRule { public Stat To; public Form Form; public float K; }
  /// <summary>
  /// Keyed by source stat and form, so each pair has at most one rule; RewriteStat looks it up with
  /// the canonical stat.
  /// </summary>
  private static readonly Dictionary<(Stat, Form), StatRule> statRules
      = new Dictionary<(Stat, Form), StatRule>();
  //The tree's own sentences are rewritten so that "rune shield" reads as the Veil.
  private static readonly (string, string)[] WordsEn = new(string, string)[] {
    ("Rune shield", "Raven's Veil"), ("rune shield", "Raven's Veil")
  };
  //Russian inflects the same words.
  private static readonly (string, string)[] WordsRu = new(string, string)[] {
    ("Рунного щита", "Вороньего покрова"), ("рунного щита", "Вороньего покрова"),
    ("Рунному щиту", "Вороньему покрову"), ("рунному щиту", "Вороньему покрову"),
    ("Рунным щитом", "Вороньим покровом"), ("рунным щитом", "Вороньим покровом"),
    ("Рунном щите", "Вороньем покрове"), ("рунном щите", "Вороньем покрове"),
    ("Рунный щит", "Вороний покров"), ("рунный щит", "Вороний покров")
  };

  //Builds the shield -> Veil rules; only while the Veil is held (or forced for tests).
  private static void ReadStatRules(StatSet set) {
    bool By(Stat gate) { return true; }
    void R(Stat from, Form f, Stat to, Form tf, float k) {
      // A later rule for the same source stat and form replaces the earlier one.
      statRules[(from, f)] = new StatRule { To = to, Form = tf, K = k };
    }
    // Cleared first so that losing the Veil leaves no rules behind.
    statRules.Clear();
    if (!TestVeil && (set == null || !set.Has(Stat.RavensVeil))) return;
    if (By(Stat.VeilFromFlat) || By(Stat.VeilOnHit) || By(Stat.VeilWhenHit) || By(Stat.VeilOnBlock) || By(Stat.VeilOnParry) || By(Stat.VeilOnKill))
      R(Stat.ShieldPct, Form.Flat, Stat.VeilBase, Form.Flat, 1f);
    if (By(Stat.VeilFromIncrease))
      R(Stat.ShieldPct, Form.Inc, Stat.VeilRetention, Form.Inc, Tunables.Of("veil.retention-share"));
    if (By(Stat.VeilFromRegen)) {
      R(Stat.ShieldRegenPct, Form.Inc, Stat.VeilRegenPct, Form.Inc, 1f);
      R(Stat.ShieldRegenPct, Form.Flat, Stat.VeilRegenFlat, Form.Flat, Tunables.Of("veil.regen-flat"));
    }
    if (By(Stat.VeilFromRecharge)) {
      // Recharge delay lowers the threshold, hence the negative coefficient; the flat form is
      // divided by the configured shield delay, floored at 0.1, so a tunable of 2 with a delay of
      // 4 gives -0.5 per flat point.
      R(Stat.ShieldDelayPct, Form.Inc, Stat.VeilThreshold, Form.Flat, -Tunables.Of("veil.threshold"));
      R(Stat.ShieldDelayPct, Form.Flat, Stat.VeilThreshold, Form.Flat, -Tunables.Of("veil.threshold") / Mathf.Max(0.1f, Plugin.ShieldDelay.Value));
    }
    // The More multipliers carry over whenever the Veil is held.
    R(Stat.ShieldPct, Form.More, Stat.VeilRetention, Form.More, 1f);
    R(Stat.ShieldRegenPct, Form.More, Stat.VeilRegenPct, Form.More, 1f);
  }

  public static bool Veiled { get { return statRules.Count > 0; } }

  /// <summary>
  /// Replace is case-sensitive, so capitalised and lower-case forms are listed separately and
  /// applied in list order; without Veil rules the text comes back as given.
  /// </summary>
  public static string VeilWords(string text) {
    if (!Veiled || string.IsNullOrEmpty(text)) return text;
    var pairs = L.CurrentLanguage() == "russian" ? WordsRu : WordsEn;
    for (int i = 0; i < pairs.Length; i++) text = text.Replace(pairs[i].Item1, pairs[i].Item2);
    return text;
  }
  //Only a WORD change: true when the mod's headline text reads differently under the Veil.
  public static bool WordsChange(Mod m) {
    if (!Veiled) return false;
    var head = StatText.DescribeHeadPlain(m);
    return VeilWords(head) != head;
  }

  //Rewrites a shield stat into its Veil stat; false when no rule applies.
  public static bool RewriteStat(ref Mod m) {
    if (statRules.Count == 0) return false;
    (Stat canon, Form na) = Attrs.Normalize(m.Key, m.Form);
    if (na == Form.Native) na = Attrs.NativeForm(canon);
    if (!statRules.TryGetValue((Attrs.Canon(canon), na), out var r)) return false;
    m.Key = r.To; m.Form = r.Form;
    // A flat ShieldPct mod of 20 becomes a flat VeilBase mod of 20, since that rule's K is 1.
    m.Value *= r.K;
    return true;
  }

  public static bool IsStatTarget(Stat s) {
    foreach (var r in statRules.Values) if (r.To == s) return true;
    return false;
  }

  /// <summary>
  /// Rechip runs first and changes m, so RewriteStat and WordsChange see the converted mod; both
  /// are always evaluated, and stat reports only the Veil part.
  /// </summary>
  public static bool Show(ref Mod m, bool tree, out bool stat) {
    bool by_tree = tree && Rechip(ref m);
    stat = RewriteStat(ref m) || WordsChange(m);
    return by_tree | stat;
  }

  public static bool Rechips(Subject s) { return active.ContainsKey(s); }

  //Owner -> what it lands as; None if this owner does not change.
  public static Subject TargetOf(Subject s) {
    return active.TryGetValue(s, out var v) ? v.to : Subject.None;
  }

  public static bool IsTarget(Subject s) { foreach (var v in active.Values) if (v.to == s) return true; return false; }

  /// <summary>
  /// Clears both tables, then rebuilds from the test settings, the local player's tree stats, or
  /// nothing; Settle runs last in every case so Version reflects the outcome.
  /// </summary>
  public static void Refresh() {
    active.Clear();
    statRules.Clear();
    var p = Player.m_localPlayer;
    if (TestTypes != null) {
      foreach (var s in TestTypes) active[s] = (Subject.Elemental, 1f);
      ReadStatRules(null);
    }
    else if (p != null) {
      var set = new StatSet();
      ClassTrees.AddStats(set, p, null);
      Read(set);
    }
    else ReadStatRules(null); //no character to read - the rules stand down too
    Settle();
  }

  //Bumped only when the conversions or the Veil's rules actually change.
  public static int Version { get; private set; }
  /// <summary>
  /// Starts at the hash of empty tables, so a Refresh that finds nothing does not bump Version.
  /// </summary>
  private static int seen = 17;
  private static void Settle() {
    int hash = 17;
    // Folds every origin, target and weight, then every Veil rule, into one integer compared with
    // the last one seen.
    foreach (var kv in active) hash = ((hash * 31 + (int)kv.Key) * 31 + (int)kv.Value.to) * 31 + kv.Value.k.GetHashCode();
    foreach (var kv in statRules) hash = (((hash * 31 + (int)kv.Key.Item1) * 31 + (int)kv.Key.Item2) * 31 + (int)kv.Value.To) + kv.Value.K.GetHashCode();
    if (hash != seen) { seen = hash; Version++; }
  }

  /// <summary>
  /// Per-type TreeDamageToElemental grants convert to Elemental at weight 1; TreeDamageInstead
  /// rules applied after them replace any entry for the same origin, and among those the later rule
  /// wins.
  /// </summary>
  internal static void Read(StatSet set) {
    active.Clear();
    foreach (var ty in Types) {
      if (set.Get(Stat.TreeDamageToElemental,
                  Subjects.Of(new[] { ty }).Slotted()) > 0f)
        active[ty] = (Subject.Elemental, 1f);
    }
    //Every conversion on the tree: Overs[0] is what converts, Overs[1] what it converts to,
    // and the value is its weight. Unknown origins are skipped.
    foreach (var m in set.Rules) {
      if (m.Key != Stat.TreeDamageInstead || m.Overs == null || m.Overs.Length < 2) continue;
      if (m.Value <= 0f) continue;
      Subject origin = m.Overs[0];
      Subject to = m.Overs[1];
      // Self-conversions and origins outside Types are ignored.
      if (origin == to || Array.IndexOf(Types, origin) < 0) continue;
      active[origin] = (to, m.Value);
    }
    ReadStatRules(set);
    Settle();
  }

  //Conversion only ever lands on damage rows; scaling and resources stay native.
  private static readonly HashSet<Stat> DamageRows = new HashSet<Stat> { Stat.DamagePct, Stat.GainAsExtra };

  private static readonly Dictionary<Subject, string> TypeIcon = new Dictionary<Subject, string> {
    { Subject.Poison,    "v2:poison" },
    { Subject.Fire,      "v2:fire" },
    { Subject.Frost,     "v2:cold" },
    { Subject.Spirit,    "v2:spirit" },
    { Subject.Elemental, "v2:elemental" },
  };

  //The icon a passive node shows, asked at display time; null keeps the node's own.
  public static string IconKey(Node n) {
    // The Veil icon takes precedence over any type icon when the node's headline effect is
    // rewritten.
    if (n == null || string.IsNullOrEmpty(n.Icon)) return null;
    if (statRules.Count > 0 && Headline(n)) return VeilIcon;
    if (active.Count == 0) return null;
    //The node's own type icon must be a converted origin; it takes the icon of the type it becomes.
    foreach (var kv in active) {
      string from;
      // Matching is by icon key: a node showing a converted origin's icon is swapped only when the
      // target has an icon too and at least one of its mods or option mods would really be
      // rechipped.
      if (!TypeIcon.TryGetValue(kv.Key, out from) || from != n.Icon) continue;
      string to;
      if (!TypeIcon.TryGetValue(kv.Value.to, out to)) continue;
      if (Changes(n.Mods)) return to;
      if (n.Options != null)
        foreach (var o in n.Options)
          if (o != null && Changes(o.Mods)) return to;
    }
    return null;
  }

  //The node's headline: its first effect (or the first option's) is rewritten in number or words.
  private static bool Headline(Node n) {
    if (n.Mods != null && n.Mods.Count > 0) {
      // Only the first mod counts; for options, the first option whose first mod is rewritten
      // decides.
      var m0 = n.Mods[0]; return RewriteStat(ref m0) || WordsChange(m0);
    }
    if (n.Options != null)
      foreach (var o in n.Options)
        if (o != null && o.Mods != null && o.Mods.Count > 0) { var m0 = o.Mods[0]; if (RewriteStat(ref m0) || WordsChange(m0)) return true; }
    return false;
  }

  private static bool Changes(List<Mod> mods) {
    if (mods == null) return false;
    foreach (var m in mods) { var mm = m; if (Rechip(ref mm)) return true; }
    return false;
  }

  //No active conversions -> the same mods, untouched.
  public static IEnumerable<Mod> Rechipped(IEnumerable<Mod> mods) {
    // With nothing converting, the mods pass through as given; otherwise each goes through Rechip.
    if (active.Count == 0) { foreach (var m in mods) yield return m; yield break; }
    foreach (var raw in mods) { var m = raw; Rechip(ref m); yield return m; }
  }

  public static bool Rechip(ref Mod m) {
    // Only DamagePct and GainAsExtra rows that carry types are touched. Example: Overs [Fire,
    // Frost] with Fire to Lightning at 0.5 and Frost to Elemental at 1 gives [Lightning,
    // Elemental] and halves the value; two types landing on one target collapse into a single
    // entry.
    if (active.Count == 0 || m.Overs == null || m.Overs.Length == 0) return false;
    Stat key = Attrs.Canon(m.Key);
    if (!DamageRows.Contains(key)) return false; //damage only - scaling & resources stay native
    float scale = 1f; bool hit = false;
    foreach (var o in m.Overs) {
      (Subject to, float k) c;
      if (active.TryGetValue(o, out c) && FitsType(key, c.to)) { if (!hit) scale = c.k; hit = true; } //first converting Over sets the scale
    }
    if (!hit) return false;
    var outE = new List<Subject>(m.Overs.Length);
    foreach (var o in m.Overs) {
      (Subject to, float k) c;
      var conv = active.TryGetValue(o, out c) && FitsType(key, c.to) ? c.to : o;
      if (!outE.Contains(conv)) outE.Add(conv);
    }
    m.Overs = outE.ToArray();
    // A scale of 1 leaves the value untouched.
    if (!Mathf.Approximately(scale, 1f)) m.Value *= scale;
    return true;
  }

  //Gain As Extra never converts into Elemental.
  private static bool FitsType(Stat s, Subject to) {
    if (s == Stat.GainAsExtra && to == Subject.Elemental) return false;
    return true;
  }
}

}
