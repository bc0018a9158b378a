/*
 * Resolves "family:name" keys to sprites. Get splits a key at its first colon and passes the name
 * to the loader chosen by the family. Known is the registry that maps each key to its source, and
 * whether a key is in it decides if a lookup also logs a warning. Has, StatusOf, Keys and Maybe
 * only read that registry. Unknown and the warned set make sure each bad key is logged only once.
 * Check runs every registered key through Get and reports how many load, per family.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI;

public static partial class IconRegistry
{
    // key -> source
    static readonly Dictionary<string, string> Known;

    internal static readonly Dictionary<string, string> CraftArtNodes;
    internal static readonly Dictionary<string, string> CraftArtOptions;
    internal static readonly Dictionary<string, string> CraftArtNames;
    internal static readonly Dictionary<string, string> CraftArtTravel;
    internal static readonly Dictionary<string, string> CraftOptionArt;
    internal static readonly HashSet<string> CraftOwnArt;
    internal static readonly MapIconRegistry.Entry[] MapEntries;

    /// <summary>True when <paramref name="key"/> is a known picture.</summary>
    public static bool Has(string key) => key != null && Known.ContainsKey(key);

    /// <summary>The source of a key, or null.</summary>
    public static string StatusOf(string key) =>
        key != null && Known.TryGetValue(key, out string status) ? status : null;

    /// <summary>Every registered key.</summary>
    public static IEnumerable<string> Keys => Known.Keys;

    /// <summary>
    /// Resolves a "family:name" key to its picture. Returns null for an empty
    /// key, a key without a family, an unknown family, or a picture the
    /// family's source cannot provide. Keys not in the registry are warned
    /// about once.
    /// </summary>
    public static Sprite Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        int colon = key.IndexOf(':');
        // A missing colon or a leading colon (index 0) means there is no family, so the key is
        // treated as unknown.
        if (colon <= 0) return Unknown(key);

        // Only the first colon splits the key, so "a:b:c" gives family "a" and name "b:c".
        string family = key.Substring(0, colon);
        string name = key.Substring(colon + 1);

        Sprite s;
        switch (family)
        {
            case "tree":
                // The name is looked up in IconMap.ByGroup and the resulting number picks a tile.
                // A name that is not found gives null here without a warning of its own.
                s = IconMap.ByGroup.TryGetValue(name, out int n) ? UiKit.Tile(n) : null;
                break;
            case "craft":
                s = CraftNodeArt.Get(name);
                break;
            case "travel":
                s = CraftNodeArt.TravelOf(name);
                break;
            // This family resolves exactly like "craft", passing the bare name to
            // CraftNodeArt.Get.
            case "craftmastery":
                s = CraftNodeArt.Get(name);
                break;
            // The "art:" prefix is added here, so the key "craftart:x" asks CraftNodeArt.Get for
            // "art:x".
            case "craftart":
                s = CraftNodeArt.Get("art:" + name);
                break;
            case "mastery":
                // These cases build an embedded resource name from the key name. For example,
                // "mastery:fire" loads "PassiveTree.mastery.fire.png".
                s = UiKit.LoadSprite("PassiveTree.mastery." + name + ".png");
                break;
            case "map":
                s = MapIconRegistry.Icon(name);
                break;
            case "source":
                s = RefinedUI.Art(name);
                break;
            case "tip":
                s = UiKit.TipIcon(name);
                break;
            case "badge":
                s = UiKit.Badge(name);
                break;
            case "rolebadge":
                s = Badges.Icon(name);
                break;
            case "craftbadge":
                s = UiKit.LoadSprite("PassiveTree.craftbadge." + name + ".png");
                break;
            case "profbadge":
                s = UiKit.ProfBadge(name);
                break;
            case "frame":
                s = UiKit.LoadSprite("PassiveTree.paintedframe." + name + ".png");
                break;
            case "attribute":
                s = UiKit.LoadSprite("PassiveTree.polish3.attribute-" + name + ".png");
                break;
            case "theme":
                s = UiKit.ThemeIcon(name);
                break;
            case "item":
                s = UiKit.LoadSprite("PassiveTree.item." + name + ".png");
                break;
            case "hmap":
                s = UiKit.LoadSprite("PassiveTree.hmap." + name + ".png");
                break;
            case "enemymod":
                s = UiKit.LoadSprite("PassiveTree.enemymod." + name + ".png");
                break;
            case "stat":
                s = UiKit.LoadSprite("PassiveTree.stat." + name + ".png");
                break;
            case "gemhex":
                s = UiKit.LoadSprite("PassiveTree.gemhex." + name + ".png");
                break;
            case "v2":
                s = UiKit.V2Art("icon", name);
                break;
            case "v2m":
                s = UiKit.V2Art("mastery", name);
                break;
            case "v2halo":
                s = UiKit.V2Art("halo", name);
                break;
            // An unrecognised family returns null at once and never reaches the registry check
            // below.
            default:
                return Unknown(key);
        }
        // A key with a known family that is not in Known still returns whatever was loaded. It is
        // only warned about once.
        if (!Has(key)) Unknown(key);
        return s;
    }

    /// <summary>
    /// The picture for <paramref name="key"/> when the key is registered -
    /// else null, with no warning.
    /// </summary>
    public static Sprite Maybe(string key) => Has(key) ? Get(key) : null;

    /// <summary>
    /// Returns null so that callers can return its result directly. The warning is logged only the
    /// first time a key is seen.
    /// </summary>
    static Sprite Unknown(string key)
    {
        // HashSet.Add returns false for a key that is already present, which suppresses repeat
        // warnings for the life of the process.
        if (warned.Add(key))
            Plugin.Log.LogWarning($"icon registry: unknown key '{key}' - add the " +
                                  "picture and run tools/icon_registry.py");
        return null;
    }

    /// <summary>
    /// Holds every key that has already produced a warning. It is shared by Get, Maybe and Check.
    /// </summary>
    static readonly HashSet<string> warned;

    /// <summary>Counts how many registered keys (optionally of one family)
    /// load a picture, lists the keys per family and names up to 40 keys
    /// that do not load.</summary>
    public static string Check(string family = null)
    {
        // Here unknown counts the keys that were tried and known counts the ones that loaded, so
        // together they form the ratio in the report.
        int unknown = 0, known = 0;
        var orphans = new List<string>();
        var families = new SortedDictionary<string, int>();

        foreach (var kv in Known)
        {
            string fam = kv.Key.Substring(0, kv.Key.IndexOf(':'));
            if (family != null && fam != family) continue;

            // The family total is taken before the status filter, so reserved and missing keys
            // still count toward it.
            families.TryGetValue(fam, out int n);
            families[fam] = n + 1;

            // Keys whose status is reserved or missing are never loaded and are left out of the
            // load ratio.
            if (kv.Value == "reserved" || kv.Value == "missing") continue;

            unknown++;
            // Calling Get here can log a one-time warning for a key whose family is not
            // recognised.
            if (Get(kv.Key) != null) known++;
            else orphans.Add(kv.Key);
        }

        var sb = new System.Text.StringBuilder();
        // For example, a "tree" family with 7 keys, 2 of them reserved and 4 of the other 5
        // loading, gives "icons: 4/5 load · tree 7".
        sb.Append("icons: ").Append(known).Append('/').Append(unknown).Append(" load");
        foreach (var f in families) sb.Append(" · ").Append(f.Key).Append(' ').Append(f.Value);
        // Only the first 40 failing keys are named, so the report stays short.
        if (orphans.Count > 0)
            sb.Append("\nnot loading: ")
              .Append(string.Join(", ", orphans.Count > 40 ? orphans.GetRange(0, 40) : orphans));
        return sb.ToString();
    }
}
