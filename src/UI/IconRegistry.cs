/*
 * Turns a "family:key" name into a Sprite by splitting at the first colon and sending the part
 * after it to the loader for that family. The Known manifest maps each registered key to "" or to
 * a reason, and Has, StatusOf, Keys and Check read only from it. Get returns null on any miss. A
 * key that is not in the manifest is logged once, through Unknown and the shared warned set. Check
 * calls Get on every registered key, so those calls never warn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree.UI
{
    // THE ICON REGISTRY.
    //
    //   Icon.Get("craft:woodcutter")        -> the craft's avatar
    //   Icon.Get("map:notice")              -> a map building icon
    //   Icon.Get("attribute:intelligence")  -> one of the attribute pictures
    //   Icon.Get("profbadge:7b0682")        -> that profession's badge
    //   Icon.Get("tree:12")                 -> a field cell
    //
    // ONE rule: `family:key`.  Everything returns null on a miss so each call
    // site keeps its own fallback; an unknown key logs ONCE.
    public static partial class IconRegistry
    {

        public static bool Has(string key)
        {
            // The null check comes first because Dictionary.ContainsKey throws on a null key.
            return key != null && Known.ContainsKey(key);
        }
        // The verdict for a key, for the TEST RUNNER: "" = art is there now,
        // anything else a reason; null = never heard of it (Has is the ask).
        public static string StatusOf(string key)
        {
            string reason;
            // A null key gives null, the same as a key that was never registered, so "" is the
            // only answer that means the art exists.
            return key == null || !Known.TryGetValue(key, out reason) ? null : reason;
        }
        public static IEnumerable<string> Keys { get { return Known.Keys; } }

        public static Sprite Get(string key)
        {
            // A null or empty key returns null without a warning.
            if (string.IsNullOrEmpty(key)) return null;
            int colon = key.IndexOf(':');
            // This catches both a missing colon (-1) and a leading colon (0), so ":x" is warned
            // about as unknown.
            if (colon <= 0) return Unknown(key);
            string family = key.Substring(0, colon);
            // The name keeps everything after the first colon, so "tree:12" gives family "tree"
            // and name "12", and any later colons stay in the name.
            string name = key.Substring(colon + 1);

            Sprite sprite;
            switch (family)
            {
                case "tree":
                    int tile;
                    // The name is a group looked up in IconMap.ByGroup, and a group that is not
                    // there gives null.
                    sprite = IconMap.ByGroup.TryGetValue(name, out tile) ? UiKit.Tile(tile) : null;
                    break;
                case "craft": sprite = CraftNodeArt.Get(name); break;
                case "travel": sprite = CraftNodeArt.TravelOf(name); break;
                case "craftmastery": sprite = CraftNodeArt.Get(name); break;
                // "craftart:x" asks CraftNodeArt.Get for "art:x", while craft and craftmastery
                // pass the name unchanged.
                case "craftart": sprite = CraftNodeArt.Get("art:" + name); break;
                // Load builds a resource name from a fixed prefix, so "mastery:fire" asks for
                // "PassiveTree.mastery.fire.png".
                case "mastery": sprite = Load("PassiveTree.mastery." + name + ".png"); break;
                case "map": sprite = MapIconRegistry.Icon(name); break;
                case "source": sprite = RefinedUI.Art(name, null, 100f); break;
                case "tip": sprite = UiKit.TipIcon(name); break;
                case "badge": sprite = UiKit.Badge(name); break;
                case "rolebadge": sprite = Badges.Icon(name); break;
                case "craftbadge": sprite = Load("PassiveTree.craftbadge." + name + ".png"); break;
                case "profbadge": sprite = UiKit.ProfBadge(name); break;
                case "frame": sprite = Load("PassiveTree.paintedframe." + name + ".png"); break;
                case "attribute": sprite = Load("PassiveTree.polish3.attribute-" + name + ".png"); break;
                case "theme": sprite = UiKit.ThemeIcon(name); break;
                case "item": sprite = Load("PassiveTree.item." + name + ".png"); break;
                case "hmap": sprite = Load("PassiveTree.hmap." + name + ".png"); break;
                case "enemymod": sprite = Load("PassiveTree.enemymod." + name + ".png"); break;
                case "enemymod2": sprite = Load("PassiveTree.enemymod2." + name + ".png"); break;
                case "hud": sprite = Load("PassiveTree.hud." + name + ".png"); break;
                case "stat": sprite = Load("PassiveTree.stat." + name + ".png"); break;
                case "gemhex": sprite = Load("PassiveTree.gemhex." + name + ".png"); break;
                case "v2": sprite = UiKit.V2Art("icon", name); break;
                case "v2m": sprite = UiKit.V2Art("mastery", name); break;
                case "v2halo": sprite = UiKit.V2Art("halo", name); break;
                // An unrecognised family warns and returns null without trying any source.
                default: return Unknown(key);
            }
            // A known family with an unregistered key still returns whatever loaded, but it warns
            // once. A registered key whose art fails to load returns null silently.
            if (!Has(key)) Unknown(key);
            return sprite;
        }

        static Sprite Load(string path) { return UiKit.LoadSprite(path, 100f, null); }

        public static Sprite Maybe(string key)
        {
            // The manifest is checked first, so an unregistered key returns null with no warning
            // and no load attempt.
            return Has(key) ? Get(key) : null;
        }

        static Sprite Unknown(string key)
        {
            // HashSet.Add returns false for a key already present, so only the first call logs.
            if (warned.Add(key))
                Plugin.Log.LogWarning("icon registry: unknown key '" + key
                    + "' - add the picture and run tools/icon_registry.py");
            return null;
        }

        public static string Check(string family = null)
        {
            int notes = 0, notesTaken = 0;
            List<string> missing = new List<string>();
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
            foreach (KeyValuePair<string, string> e in Known)
            {
                // Every manifest key must contain a colon, or IndexOf gives -1 and Substring
                // throws.
                string fam = e.Key.Substring(0, e.Key.IndexOf(':'));
                if (family == null || fam == family)
                {
                    int count;
                    // The per-family tally counts every key, including reserved and missing ones.
                    counts[fam] = (counts.TryGetValue(fam, out count) ? count : 0) + 1;
                    // Reserved and missing entries are left out of the load total, so they never
                    // count as failures.
                    if (e.Value == "reserved" || e.Value == "missing") continue;
                    notes++;
                    if (Get(e.Key) != null) { notesTaken++; continue; }
                    missing.Add(e.Key);
                }
            }
            StringBuilder sb;
            sb = new StringBuilder();
            // The output reads like "icons: 38/40 load · map 12 · tree 30", with families in
            // sorted order.
            sb.Append("icons: ").Append(notesTaken).Append('/').Append(notes).Append(" load");
            foreach (KeyValuePair<string, int> c in counts) sb.Append(" · ").Append(c.Key).Append(' ').Append(c.Value);
            // Only the first 40 failing keys found are listed.
            if (missing.Count > 0) sb.Append("\nnot loading: ")
                .Append(string.Join(", ", missing.Count > 40 ? missing.GetRange(0, 40) : missing));
            return sb.ToString();
        }
    }
}
