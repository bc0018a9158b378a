/*
 * Keeps each prefab's loot group, per-group and master volumes, and the drop-block and filter-off
 * switches, stored as a tab-separated text file. Every public accessor first calls Load, which
 * parses the file once into the static fields. Setters then call Save, which rewrites the whole
 * file from that state. On, NoDrop and Set also raise Changed. Of gives rarity priority over the
 * prefab choice, and MapIcon and SoundOf map a group to its pin icon and sound id. Built-in runes
 * get a default group once, tracked by the defaulted set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    // ЛУТФИЛЬТР: для каждого предмета (по префабу) выбирается группа:
    //   игнор / обычный / редкий / убер-редкий.
    // Уникальные и легендарные определяются редкостью предмета и не редактируются.
    // Группы, кроме игнора и обычной, получают метку на миникарте и звук при выпадении.
    // Громкость звука: базовое усиление × громкость группы × общая громкость.
    //
    // Файл в BepInEx/config (см. FilePath): строки «префаб<TAB>группа»
    // (1 игнор / 3 редкий / 4 убер-редкий), а также служебные «@master<TAB>громкость»,
    // «@volume<TAB>группа<TAB>громкость», «@nodrop<TAB>1», «@off<TAB>1» (весь фильтр выключен),
    // «@default<TAB>префаб» (группа по умолчанию уже выставлена) и «@scale<TAB>3».
    public static class LootFilter
    {
        /// <summary>
        /// The file stores values 1 to 4 as integers, so renumbering would change what saved lines
        /// mean. Unique and Legendary come only from item rarity.
        /// </summary>
        public enum Group { Ignore = 1, Normal = 2, Rare = 3, UberRare = 4, Unique = 5, Legendary = 6 }

        /// <summary>
        /// Raised by On, NoDrop and Set; Master and SetVolume save without raising it.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Holds only choices other than Normal. Normal is the absence of a key, so Set removes the
        /// key and Load skips group 2.
        /// </summary>
        private static readonly Dictionary<string, Group> byPrefab = new Dictionary<string, Group>();
        public const float MaxVolume = 3f;
        public const float BaseGain = 3f;
        private static readonly Dictionary<Group, float> volume = new Dictionary<Group, float>();
        private static float master = 1f;
        /// <summary>
        /// Set on the first Load and never reset, so the file is read at most once; later edits to
        /// the file on disk are overwritten by the next Save.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Set when reading throws; Save then does nothing for the rest of the session, so the
        /// unread file is not replaced.
        /// </summary>
        private static bool readFailed;
        private static readonly HashSet<string> defaulted = new HashSet<string>();
        private static bool on = true;
        private static bool noDrop;

        public static bool Editable(Group g) { return g >= Group.Ignore && g <= Group.UberRare; }

        public static bool On { get { Load(); return on; } set { Load(); on = value; Save(); if (Changed != null) Changed(); } }
        public static bool NoDrop { get { Load(); return noDrop; } set { Load(); noDrop = value; Save(); if (Changed != null) Changed(); } }

        /// <summary>
        /// Example: base 3 × group volume 0.5 × master 2 = 3. Both factors are clamped to 0..3, so
        /// the result lies between 0 and 27.
        /// </summary>
        public static float GainOf(Group g) { return BaseGain * VolumeOf(g) * Master; }
        public static float Master { get { Load(); return master; } set { Load(); master = Mathf.Clamp(value, 0f, MaxVolume); Save(); } }
        public static float VolumeOf(Group g)
        {
            Load();
            float value;
            return volume.TryGetValue(g, out value) ? value : 1f;
        }
        /// <summary>
        /// Any Group value is accepted, including Unique and Legendary, whose gain GainOf also
        /// reads from here.
        /// </summary>
        public static void SetVolume(Group g, float v) { Load(); volume[g] = Mathf.Clamp(v, 0f, MaxVolume); Save(); }

        // Встроенные руны получают группу по умолчанию один раз; дальше действует выбор игрока.
        private static bool Defaults()
        {
            bool changed = false;
            foreach (Runes.Kind k in Runes.All)
            {
                // Add returns false for an id already seeded, so each rune is handled once across
                // sessions.
                if (!defaulted.Add(k.Id)) continue;
                // Counts as a change even when the prefab already has a choice, because the new
                // @default marker must be saved.
                changed = true;
                if (byPrefab.ContainsKey(k.Id)) continue;
                // RareResource is checked first, so a rune with both flags becomes UberRare. Runes
                // with neither flag stay Normal by having no entry.
                if (k.RareResource) byPrefab[k.Id] = Group.UberRare;
                else if (k.Rare) byPrefab[k.Id] = Group.Rare;
            }
            return changed;
        }

        // Группа предмета: легендарные и уникальные — по редкости, прочие — по выбору для префаба.
        public static Group Of(ItemDrop.ItemData it)
        {
            if (it == null || it.m_dropPrefab == null) return Group.Normal;
            ItemRarity r = Rarity.Of(it);
            // Rarity beats any prefab choice, so a legendary item of an ignored prefab is still
            // Legendary, even with the filter off, since only OfPrefab checks on.
            if (r >= ItemRarity.Legendary) return Group.Legendary;
            if (r >= ItemRarity.Unique) return Group.Unique;
            return OfPrefab(it.m_dropPrefab.name);
        }
        public static Group OfPrefab(string prefab)
        {
            Load();
            // With the filter off every prefab reads as Normal, which also stops Ignored and
            // Blocked from matching.
            if (!on) return Group.Normal;
            Group g;
            return prefab != null && byPrefab.TryGetValue(prefab, out g) ? g : Group.Normal;
        }
        public static bool Ignored(ItemDrop.ItemData it) { return Of(it) == Group.Ignore; }
        /// <summary>
        /// Needs both NoDrop and an Ignore choice; null or empty names are never blocked.
        /// </summary>
        public static bool Blocked(string prefab) { return NoDrop && !string.IsNullOrEmpty(prefab) && OfPrefab(prefab) == Group.Ignore; }

        public static void Set(string prefab, Group g)
        {
            // Empty names, Unique, Legendary and out-of-range groups are dropped silently.
            if (string.IsNullOrEmpty(prefab) || !Editable(g)) return;
            Load();
            if (g == Group.Normal) byPrefab.Remove(prefab);
            else byPrefab[prefab] = g;
            Save();
            if (Changed != null) Changed();
        }

        /// <summary>Префабы, заданные группе (например Ignore), по алфавиту.</summary>
        public static List<string> In(Group g)
        {
            Load();
            List<string> r = new List<string>();
            foreach (KeyValuePair<string, Group> kv in byPrefab)
                if (kv.Value == g) r.Add(kv.Key);
            // Ordinal order puts capitals before lowercase, e.g. "Wood" before "amber".
            r.Sort(StringComparer.Ordinal);
            return r;
        }

        // Значок на карте; null — метки нет.
        public static Sprite MapIcon(Group g)
        {
            // Ignore and Normal fall to default, so no pin is placed for them.
            switch (g)
            {
                case Group.Legendary: return MapSight.Icon("loot-legendary", null);
                case Group.Unique: return MapSight.Icon("loot-unique", null);
                case Group.UberRare: return MapSight.Icon("loot-rare-material", null);
                case Group.Rare: return MapSight.Icon("loot-rare", null);
                default: return null;
            }
        }

        // id звука выпадения: встроенный ресурс PassiveTree.<id>.pcm.
        public static string SoundOf(Group g)
        {
            switch (g)
            {
                // Unique and Legendary share one sound; their loudness still differs through
                // GainOf.
                case Group.Legendary: case Group.Unique: return "drop-unique";
                case Group.UberRare: return "drop-uber";
                case Group.Rare: return "drop-rare";
                default: return null;
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "prirazo.pathofselnotix.lootfilter.txt"); }
        }

        private static void Load()
        {
            if (loaded) return;
            // Set before parsing, so a failed read is not retried on every access.
            loaded = true;
            byPrefab.Clear();
            volume.Clear();
            defaulted.Clear();
            master = 1f;
            noDrop = false;
            on = true;
            try
            {
                if (!File.Exists(FilePath))
                {
                    // Файла нет: только группы рун по умолчанию.
                    Defaults();
                    return;
                }
                // Stays true unless some @default line is seen; see the seeding after the loop.
                bool freshFile = true;
                bool scale3 = false;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] cols = line.Split('\t');
                    // Matches the trimmed whole line, so a trailing CR still matches, but extra
                    // columns do not.
                    if (line.Trim() == "@scale\t3") { scale3 = true; continue; }
                    NumberStyles style = NumberStyles.Float;
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    if (cols[0] == "@default" && cols.Length >= 2) { defaulted.Add(cols[1].Trim()); freshFile = false; continue; }
                    if (cols[0] == "@nodrop" && cols.Length >= 2) { noDrop = cols[1].Trim() == "1"; continue; }
                    // Only the exact value 1 turns the filter off.
                    if (cols[0] == "@off" && cols.Length >= 2) { on = cols[1].Trim() != "1"; continue; }
                    float gain;
                    // Invariant culture keeps the decimal point independent of locale, matching
                    // what Save writes.
                    if (cols[0] == "@master" && cols.Length >= 2 && float.TryParse(cols[1], style, inv, out gain)) { master = Mathf.Clamp(gain, 0f, MaxVolume); continue; }
                    int gi;
                    float gv;
                    if (cols[0] == "@volume" && cols.Length >= 3 && int.TryParse(cols[1], out gi) && float.TryParse(cols[2], style, inv, out gv))
                    {
                        // The group number is cast without a range check, and Save writes it back.
                        volume[(Group)gi] = Mathf.Clamp(gv, 0f, MaxVolume);
                        continue;
                    }
                    // Comments, unknown or malformed @ lines, and lines without a tab end here.
                    if (cols.Length < 2 || cols[0].StartsWith("#") || cols[0].StartsWith("@")) continue;
                    int n;
                    if (!int.TryParse(cols[1], out n)) continue;
                    Group g = (Group)n;
                    if (!Editable(g) || g == Group.Normal) continue;
                    // Only the name is trimmed; a later line for the same prefab wins.
                    byPrefab[cols[0].Trim()] = g;
                }
                // A file with no @default lines gets these three ids marked as already defaulted,
                // so Defaults leaves them ungrouped while other runes are still seeded.
                if (freshFile) foreach (string id in new string[] { "PT_RuneOfCorruption", "PT_RuneOfInsight", "PT_SpentRuneFragment" }) defaulted.Add(id);
                if (!scale3)
                {
                    // Keys are copied to avoid changing the dictionary during enumeration.
                    // Example: a stored 1.5 becomes 0.5. Master is not rescaled.
                    foreach (Group g in new List<Group>(volume.Keys))
                        volume[g] = Mathf.Clamp(volume[g] / 3f, 0f, MaxVolume);
                    // The saved file carries @scale 3, so the division happens only once.
                    Save();
                }
                if (Defaults()) Save();
            }
            catch (Exception e) { readFailed = true; if (Plugin.Log != null) Plugin.Log.LogWarning("[Лутфильтр] файл не прочитан: " + e.Message); Defaults(); }
        }

        private static void Save()
        {
            // After a failed read the file on disk is left as it was.
            if (readFailed) return;
            try
            {
                List<string> lines = new List<string>();
                lines.Add("# Path of Selnotix loot filter: prefab<TAB>group (1 ignore, 3 rare, 4 uber rare)");
                CultureInfo inv = CultureInfo.InvariantCulture;
                lines.Add("@scale\t3");
                // "0.##" keeps at most two decimals, e.g. 1.256 is saved as 1.26.
                lines.Add("@master\t" + master.ToString("0.##", inv));
                if (noDrop) lines.Add("@nodrop\t1");
                if (!on) lines.Add("@off\t1");
                // Set order is not defined, so line order may change between saves; Load does not
                // depend on it.
                foreach (string id in defaulted) lines.Add("@default\t" + id);
                foreach (KeyValuePair<Group, float> kv in volume)
                    lines.Add("@volume\t" + ((int)kv.Key).ToString() + "\t" + kv.Value.ToString("0.##", inv));
                foreach (KeyValuePair<string, Group> kv in byPrefab)
                    lines.Add(kv.Key + "\t" + ((int)kv.Value).ToString());
                // The whole file is rewritten on every change, unless it could not be read.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("[Лутфильтр] файл не записан: " + e.Message); }
        }
    }
}
