/*
 * Keeps a second, in-memory copy of each whitelisted BepInEx setting, and fills it from layered
 * sources: difficulty rules from the host, other host values, the player's own file and cloud
 * values. Bind pairs each entry in the player's file with an "effective" entry, and callers get
 * the effective one back. Edits on either side, and every Set/Clear call, run Recompute. Recompute
 * resolves each binding, writes only the values that changed, refreshes the systems those keys
 * feed, and then raises Changed. ParseCfg and Valid check incoming values against the Spec saved
 * for each binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace PassiveTree
{
 public static class RuntimeSettings
 {
  /// <summary>
  /// Upper limit on the UTF-8 byte count of text that ParseCfg accepts.
  /// </summary>
  public const int MaxBytes = 65536;
  public static bool ApplyingBatch { get; private set; }
  public sealed class Spec
  {
   public ConfigDefinition Definition;
   public Type Type;
   public AcceptableValueBase Range;
   public bool Separators => Type == typeof(string) && SeparatedKeys.Contains(Key);
   public string Key => Definition.Section + "/" + Definition.Key;
   /// <summary>
   /// Bool, int and float are parsed with invariant culture, and float rejects NaN and infinity. A
   /// string may be at most 1024 characters, or 4096 for separated keys. Strings that are not
   /// separated keys also may not contain ';' or '='. Any other type fails, and a parsed value must
   /// still pass Range.
   /// </summary>
   public bool Parse(string raw, out object value)
   {
    value = null;
    if (Type == typeof(bool)) { if (!bool.TryParse(raw, out bool v)) return false; value = v; }
    else if (Type == typeof(int)) { if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return false; value = v; }
    else if (Type == typeof(float)) { if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v) || float.IsInfinity(v)) return false; value = v; }
    else if (Type == typeof(string)) { if (raw == null || raw.Length > (Separators ? 4096 : 1024) || !Separators && (raw.IndexOf(';') >= 0 || raw.IndexOf('=') >= 0)) return false; value = raw; }
    else return false;
    return Range == null || Range.IsValid(value);
   }
  }
  private sealed class Binding
  {
   public ConfigEntryBase Local, Effective;
   public Spec Spec;
  }
  private static readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>(StringComparer.Ordinal);
  /// <summary>
  /// Cloud never holds difficulty keys, and difficultyHost only holds difficulty keys; both rules
  /// are enforced by their setters.
  /// </summary>
  private static Dictionary<string, object> cloud = new Dictionary<string, object>(), host = new Dictionary<string, object>(), difficultyHost = new Dictionary<string, object>();
  /// <summary>
  /// Created lazily next to the first bound config file, with a random name. SaveOnConfigSet is off
  /// so that setting effective values does not write the file each time.
  /// </summary>
  private static ConfigFile memory;
  /// <summary>
  /// Relay blocks re-entry while an effective edit is copied to the local entry. EndWorld sets
  /// endWorld, and FinishWorldExit clears it.
  /// </summary>
  private static bool relay, endWorld;
  private static readonly HashSet<string> WebKeys = new HashSet<string>();
  private static readonly HashSet<string> SeparatedKeys = new HashSet<string>(StringComparer.Ordinal) { "2. Balance/Equipment defence base rules" };
  public static event Action Changed;

  public static bool Allowed(string section, string key, Type type)
  {
   // Only bool, int and float are allowed, plus string for the listed section/key pairs. The
   // two-argument overload passes an empty key, so for strings it only succeeds in "9. Profession
   // talents".
   if (type != typeof(bool) && type != typeof(int) && type != typeof(float) && (type != typeof(string) || section != "9. Profession talents" && !(section == "7. Enemy difficulty" && (key == "Modifiers turned off" || key == "Modifiers turned off on bosses") || section == "1. Balance" && (key == "Dungeon locations" || key == "Boss keys") || section == "2. Experience and levels" && (key == "Recommended player levels" || key == "Skill limits") || SeparatedKeys.Contains(section + "/" + key)))) return false;
   return section == "1. Balance" || section == "2. Balance" || section == "2. Experience and levels" || section == "4. Refunding points" || section == "7. Enemy difficulty" || section == "8. World creatures" || section == "9. Profession talents" || section == "11. Professions" || section == "12. Loot system" || section == "13. Compatibility";
  }
  public static bool Allowed(string section, Type type) { return Allowed(section, "", type); }
  public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, ConfigDescription description)
  {
   ConfigEntry<T> original = config.Bind(section, key, value, description);
   // Entries that are not allowed, and the console switch, are returned as-is and are not tracked.
   if (!Allowed(section, key, typeof(T)) || key == "Enable the game console") return original;
   if (memory == null) memory = new ConfigFile(Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), ".pt-runtime-" + Guid.NewGuid().ToString("N") + ".cfg"), false) { SaveOnConfigSet = false };
   // The effective entry starts from the player's current local value.
   ConfigEntry<T> effective = memory.Bind(section, key, value, description); effective.Value = original.Value;
   string id = section + "/" + key;
   Binding binding = new Binding { Local = original, Effective = effective, Spec = new Spec { Definition = original.Definition, Type = typeof(T), Range = description.AcceptableValues } };
   bindings.Add(id, binding);
   original.SettingChanged += delegate { if (!relay) Recompute(); };
   effective.SettingChanged += delegate
   {
    // ApplyingBatch is true while Recompute writes effective values, so those writes do not loop
    // back here. On a client the edit is not copied to the local file, and Recompute sets the
    // effective value back to whatever the layers resolve to.
    if (ApplyingBatch || relay) return;
    if (DifficultyAdmin.IsClient) { Recompute(); return; }
    relay = true;
    try { original.Value = effective.Value; } finally { relay = false; }
    Recompute();
   };
   return effective;
  }
  /// <summary>
  /// Checks by reference, so a same-named entry from some other ConfigFile is not counted.
  /// </summary>
  public static bool IsServerEntry(ConfigEntryBase entry) { return entry != null && bindings.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out Binding binding) && (ReferenceEquals(entry, binding.Local) || ReferenceEquals(entry, binding.Effective)); }
  public static bool TryEffective(ConfigEntryBase entry, out object value) { value = null; if (!IsServerEntry(entry)) return false; value = bindings[entry.Definition.Section + "/" + entry.Definition.Key].Effective.BoxedValue; return true; }
  public static Dictionary<string, Spec> Schema() { Dictionary<string, Spec> result = new Dictionary<string, Spec>(StringComparer.Ordinal); foreach (var b in bindings.Values) result[b.Spec.Key] = b.Spec; return result; }
  public static IEnumerable<ConfigEntryBase> EffectiveEntries() { foreach (var b in bindings.Values) yield return b.Effective; }
  /// <summary>
  /// Returns null for a key that was never bound.
  /// </summary>
  public static object FactoryDefault(string key) { return bindings.TryGetValue(key, out Binding b) ? b.Local.DefaultValue : null; }
  /// <summary>
  /// Host values always win. Next comes a local value that differs from a non-null default, then a
  /// web value, then the local value. Example: local 5, default 3, web 7 gives 5; local 3, default
  /// 3, web 7 gives 7; a host value of 9 gives 9 in both cases.
  /// </summary>
  public static object Resolve(string key, object localValue, object localDefault, IDictionary<string, object> web, IDictionary<string, object> server)
  {
   if (server != null && server.TryGetValue(key, out object value)) return value;
   if (localDefault != null && !Equals(localValue, localDefault)) return localValue;
   if (web != null && web.TryGetValue(key, out value)) return value;
   return localValue;
  }
  /// <summary>
  /// With no default, the local-changed check is skipped, so a web value overrides local whenever
  /// it is present.
  /// </summary>
  public static object Resolve(string key, object localValue, IDictionary<string, object> web, IDictionary<string, object> server) { return Resolve(key, localValue, null, web, server); }
  /// <summary>
  /// Reads INI-style text: blank lines and lines starting with '#' or ';' are skipped, and a
  /// "[name]" line starts a section. For example, "[1. Balance]" then "X = 5" yields "1. Balance/X"
  /// = 5 if the schema has an int entry for it. Keys not in the schema only raise ignored.
  /// </summary>
  public static bool ParseCfg(string text, IDictionary<string, Spec> schema, out Dictionary<string, object> values, out int ignored, out string error)
  {
   values = new Dictionary<string, object>(StringComparer.Ordinal); ignored = 0; error = null;
   if (text == null || Encoding.UTF8.GetByteCount(text) > MaxBytes) { error = "File is empty or too large"; return false; }
   string section = null; int line = 0;
   using (StringReader reader = new StringReader(text.TrimStart('\uFEFF')))
    for (string raw; (raw = reader.ReadLine()) != null;)
    {
     line++; string item = raw.Trim(); if (item.Length == 0 || item.StartsWith("#") || item.StartsWith(";")) continue;
     if (item.StartsWith("[") && item.EndsWith("]")) { section = item.Substring(1, item.Length - 2).Trim(); continue; }
     // Fails on a key line that comes before any section, or that has no '=' or starts with '='.
     int split = item.IndexOf('='); if (section == null || split <= 0) { error = "Invalid .cfg syntax at line " + line; return false; }
     string id = section + "/" + item.Substring(0, split).Trim();
     if (!schema.TryGetValue(id, out Spec spec)) { ignored++; continue; }
     // A repeated known key rejects the whole file rather than letting the later value replace the
     // earlier one.
     if (values.ContainsKey(id)) { error = "Duplicate gameplay setting: " + id; return false; }
     if (!spec.Parse(item.Substring(split + 1).Trim(), out object value)) { error = "Invalid gameplay setting: " + id; return false; }
     values.Add(id, value);
    }
   // A file holding only unknown keys counts as a failure.
   if (values.Count == 0) { error = "No supported gameplay settings"; return false; }
   return true;
  }
  private static bool Valid(IDictionary<string, object> values)
  {
   foreach (var pair in values)
    if (!bindings.TryGetValue(pair.Key, out Binding b) || pair.Value == null || pair.Value.GetType() != b.Spec.Type || pair.Value is float number && (float.IsNaN(number) || float.IsInfinity(number)) || b.Spec.Range != null && !b.Spec.Range.IsValid(pair.Value)) return false;
   return true;
  }
  public static bool SetCloud(IDictionary<string, object> values)
  {
   if (!Valid(values)) return false;
   cloud = new Dictionary<string, object>(StringComparer.Ordinal);
   // Difficulty keys are dropped here without failing the call.
   foreach (var pair in values) if (!DifficultyAdmin.IsDifficulty(pair.Key)) cloud[pair.Key] = pair.Value;
   Recompute();
   return true;
  }
  public static bool SetHost(IDictionary<string, object> values)
  {
   if (!Valid(values)) return false;
   host = new Dictionary<string, object>(values); Recompute(); return true;
  }
  public static bool SetDifficultyHost(IDictionary<string, object> values)
  {
   // Any key that is not a difficulty key rejects the whole batch.
   if (!Valid(values)) return false; foreach (string key in values.Keys) if (!DifficultyAdmin.IsDifficulty(key)) return false;
   difficultyHost = new Dictionary<string, object>(values); Recompute(); return true;
  }
  public static void ClearDifficultyHost() { difficultyHost.Clear(); Recompute(); }
  public static void EndWorld() { endWorld = true; }
  public static void FinishWorldExit()
  {
   // Does nothing until EndWorld has been called and the local player is gone; then host values
   // are cleared once.
   if (!endWorld || Player.m_localPlayer != null) return;
   endWorld = false; SetHost(new Dictionary<string, object>());
  }
  public static void BeginWorld() { endWorld = false; SetHost(new Dictionary<string, object>()); }
  private static void Recompute()
  {
   HashSet<string> changed = new HashSet<string>();
   try
   {
    ApplyingBatch = true;
    foreach (var pair in bindings)
    {
     // A difficulty rule from the host overrides every other layer for its key.
     Binding b = pair.Value; object value = difficultyHost.TryGetValue(pair.Key, out object rule) ? rule : Resolve(pair.Key, b.Local.BoxedValue, b.Local.DefaultValue, cloud, host);
     // Only values that actually differ are written and recorded, so dependent refreshes run only
     // for real changes.
     if (!Equals(value, b.Effective.BoxedValue)) { b.Effective.BoxedValue = value; changed.Add(pair.Key); }
    }
   }
   finally { ApplyingBatch = false; }
   if (changed.Count == 0) return;
   if (Plugin.TreePower != null && changed.Contains(Plugin.TreePower.Definition.Section + "/" + Plugin.TreePower.Definition.Key)) Plugin.RefreshNumbers();
   // The point budget is reapplied when either points per level or max level changed.
   if (Plugin.PointsPerLevel != null && Plugin.MaxLevel != null && (changed.Contains(Plugin.PointsPerLevel.Definition.Section + "/" + Plugin.PointsPerLevel.Definition.Key) || changed.Contains(Plugin.MaxLevel.Definition.Section + "/" + Plugin.MaxLevel.Definition.Key))) Progress.Current?.ApplyBudgetSettings();
   // A single profile refresh covers any number of changed difficulty keys.
   foreach (string key in changed) if (key.StartsWith("7. Enemy difficulty/", StringComparison.Ordinal)) { EnemyDifficulty.RefreshProfile(); break; }
   Changed?.Invoke();
  }
 }
}
