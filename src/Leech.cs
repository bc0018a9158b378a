/*
 * Converts old lifesteal stats into the general resource-leech stat by adding default subjects,
 * and reads, compares and prints leech mods in that converted form. Live is the shared step: Same
 * passes both mods through it before comparing, and Line only accepts the converted key. Context
 * builds the subject set for one damage part, and Share adds a resource to that set before
 * querying the stat set. Words holds the default text for each key, which W reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree {
  public static class Leech {
    /// The resources a leech can drain into.
    public readonly static Subject[] Resources = { Subject.OfHealth, Subject.OfEitr, Subject.OfShield };
    /// Where the leech comes from.
    public readonly static Subject[] Deliveries = { Subject.Attack, Subject.Spell, Subject.Periodic };
    /// The damage types a leech can name, for the line's tone word.
    public readonly static Subject[] Parts = { Subject.Blunt, Subject.Slashing, Subject.Piercing, Subject.Physical, Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Spirit };
    public static bool IsOld(Stat s) { return s == Stat.LifestealPct || s == Stat.SpellLifestealPct; }
    // An empty array names nothing, as null does.
    private static bool Has(Subject[] all, Subject x) { return all != null && System.Array.IndexOf(all, x) >= 0; }
    /// The legacy association with defaults filled in: an old-ID mod plus the leech source
    /// and the drainable resource it implied, each added only when nothing of that kind is named.
    public static Mod Live(Mod m) {
      bool old = IsOld(m.Key);
      // Stats that are not leech stats are returned unchanged.
      if (!old && m.Key != Stat.ResourceLeechPct) return m;
      // A new-style mod that already names a resource needs no defaults.
      if (!old && System.Array.Exists(Resources, r => Has(m.Overs, r))) return m;
      var fill = new List<Subject>();
      // Health is added only when no resource is named. For example, LifestealPct with no overs
      // becomes [OfHealth, Physical, Attack].
      if (!System.Array.Exists(Resources, r => Has(m.Overs, r))) fill.Add(Subject.OfHealth);
      if (old) {
        // Spell lifesteal, or an old mod that already names Spell, gets Spell. Any other old mod
        // gets Physical and Attack.
        if (m.Key == Stat.SpellLifestealPct || Has(m.Overs, Subject.Spell)) fill.Add(Subject.Spell);
        else { fill.Add(Subject.Physical); fill.Add(Subject.Attack); }
      }
      // The original overs come after the defaults, with duplicates skipped, so the defaults
      // always lead the list.
      if (m.Overs != null) foreach (var o in m.Overs) if (!fill.Contains(o)) fill.Add(o);
      // The key and overs are rewritten on m itself before it is returned.
      m.Key = Stat.ResourceLeechPct;
      m.Overs = fill.ToArray();
      return m;
    }
    public static bool IsLeech(Stat s) {
      return IsOld(s) || s == Stat.ResourceLeechPct;
    }
    /// Whether a stored leech mod and a recipe's leech mod describe the same leech.
    public static bool Same(Stat stored, Subject[] storedOvers, Stat recipe, Subject[] recipeOvers, Subject[] recipeShape) {
      if (!IsLeech(stored) || !IsLeech(recipe)) return false;
      // A null or empty overs list falls back to recipeShape, so a stored mod with no subjects
      // takes the recipe's shape.
      var s = Live(new Mod(stored, 0f, false) { Overs = storedOvers != null && storedOvers.Length > 0 ? storedOvers : recipeShape });
      var r = Live(new Mod(recipe, 0f, false) { Overs = recipeOvers != null && recipeOvers.Length > 0 ? recipeOvers : recipeShape });
      var a = new HashSet<Subject>(s.Overs ?? new Subject[0]);
      var b = new HashSet<Subject>(r.Overs ?? new Subject[0]);
      // The overs are compared as sets, so order and repeats are ignored. An old LifestealPct
      // therefore matches ResourceLeechPct over [Attack, OfHealth, Physical].
      return s.Key == r.Key && a.SetEquals(b);
    }
    /// The context a leech is read in: the targets plus the part's damage type, its class,
    /// the delivery and, for damage over time, Periodic.
    public static Subjects Context(Part p, Subject delivery, Subjects targets) {
      var ctx = targets;
      ctx.Add(p.Type);
      // Physical and elemental types also add their class. Poison and Spirit add no class.
      if (p.Type == Subject.Blunt || p.Type == Subject.Slashing || p.Type == Subject.Piercing) ctx.Add(Subject.Physical);
      if (p.Type == Subject.Fire || p.Type == Subject.Frost || p.Type == Subject.Lightning) ctx.Add(Subject.Elemental);
      ctx.Add(delivery);
      if (p.Periodic) ctx.Add(Subject.Periodic);
      return ctx;
    }
    /// The leech share for one drained resource.
    public static float Share(StatSet s, Subjects ctx, Subject resource) {
      var all = ctx; all.Add(resource);
      // Only the arrays from Slotted() that contain the resource are passed to Get.
      return s.Get(Stat.ResourceLeechPct, all.Slotted().Where(o => System.Array.IndexOf(o, resource) >= 0));
    }
    /// <summary>
    /// A zero or negative LeechToShield value counts as off.
    /// </summary>
    public static bool ToShield(StatSet s, Subjects ctx) => s.Get(Stat.LeechToShield, ctx) > 0f;
    /// <summary>
    /// A key with no entry gives an empty default to L.Id.
    /// </summary>
    private static string W(string key) { string v; return L.Id(key, Words.TryGetValue(key, out v) ? v : ""); }
    public readonly static Dictionary<string, string> Words = new Dictionary<string, string> {
      { "leech.line", "{0} {1} leech with {2}" },
      { "leech.increased", "{0} increased {1} leech with {2}" },
      { "leech.reduced", "{0} reduced {1} leech with {2}" },
      { "leech.more", "{0} more {1} leech with {2}" },
      { "leech.less", "{0} less {1} leech with {2}" },
      { "leech.as.OfHealth", "health" }, { "leech.as.OfEitr", "eitr" }, { "leech.as.OfShield", "rune shield" },
      { "leech.damage.All", "any damage" }, { "leech.damage.Any", "{t} damage" },
      { "leech.damage.Attack", "{t} attack damage" }, { "leech.damage.Spell", "{t} spell damage" },
      { "leech.damage.Periodic", "{t} damage over time" },
      { "leech.type.Any", "" }, { "leech.type.Physical", "physical" }, { "leech.type.Blunt", "blunt" },
      { "leech.type.Slashing", "slashing" }, { "leech.type.Piercing", "piercing" }, { "leech.type.Fire", "fire" },
      { "leech.type.Frost", "frost" }, { "leech.type.Lightning", "lightning" }, { "leech.type.Elemental", "elemental" },
      { "leech.type.Poison", "poison" }, { "leech.type.Spirit", "spirit" },
    };
    /// Writes a leech mod's line. `paint` wraps the magnitude; the remaining overs that the
    /// line does not explain are left in `rest`. False for any other mod.
    public static bool Line(Mod m, Func<string, string> paint, out string head, out Mod rest) {
      head = null;
      rest = m;
      if (m.Key != Stat.ResourceLeechPct) return false;
      var overs = m.Overs ?? new Subject[0];
      var res = Subject.None;
      var typ = Subject.None;
      var del = Subject.None;
      foreach (var o in overs) {
        // The first resource found wins. A type is matched before a delivery, and each takes only
        // its first match.
        if (System.Array.IndexOf(Resources, o) >= 0) { if (res == Subject.None) res = o; }
        else if (typ == Subject.None && SubjectGroups.Of(o) == SubjectGroup.DamageType) typ = o;
        else if (del == Subject.None && System.Array.IndexOf(Deliveries, o) >= 0) del = o;
      }
      // With no resource named, the line reads as health.
      if (res == Subject.None) res = Subject.OfHealth;
      string type = W("leech.type." + (typ == Subject.None || !Words.ContainsKey("leech.type." + typ) ? "Any" : typ.ToString()));
      // A type with no word entry is named through SubjectText.Adjective instead.
      if (typ != Subject.None && !Words.ContainsKey("leech.type." + typ)) type = SubjectText.Adjective(typ);
      // With neither a type nor a delivery, the line reads "any damage". When the type text is
      // empty, Replace and Trim remove the leftover gap, so " attack damage" becomes "attack
      // damage".
      string what = (typ == Subject.None && del == Subject.None ? W("leech.damage.All") : W("leech.damage." + (del == Subject.None ? "Any" : del.ToString())))
          .Replace("{t}", type).Replace("  ", " ").Trim();
      string drainTo = W("leech.as." + res);
      float v = m.Value;
      var form = m.Form == Form.Flat ? Form.Flat : m.Form;
      // More and Inc choose their word by sign. Every other form uses the plain line.
      string word = form == Form.More ? (v >= 0 ? "leech.more" : "leech.less")
                  : form == Form.Inc ? (v >= 0 ? "leech.increased" : "leech.reduced")
                  : "leech.line";
      // Only flat values carry a sign. The absolute value is used so the word carries the
      // direction: Inc −10 prints "10" with "reduced".
      string mag = (form == Form.Flat && v < 0 ? "−" : form == Form.Flat ? "+" : "") + StatText.Num(System.Math.Abs(v), true);
      // For example, Flat 3 over [OfEitr] gives "+3 eitr leech with any damage", if Num writes 3.
      head = Wiki.Wrap("lifesteal", string.Format(W(word), paint != null ? paint(mag) : mag, drainTo, what));
      var extra = new List<Subject>();
      // Resources are all dropped, including any beyond the first. rest.Overs becomes null when
      // nothing is left.
      foreach (var o in overs) if (o != res && o != typ && o != del && System.Array.IndexOf(Resources, o) < 0) extra.Add(o);
      rest.Overs = extra.Count > 0 ? extra.ToArray() : null;
      return true;
    }
    /// <summary>
    /// Context reads Type and Periodic. Amount is not read in this class.
    /// </summary>
    public struct Part { public float Amount; public Subject Type; public bool Periodic; }
  }
}
