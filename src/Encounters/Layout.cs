/*
 * Reads scenery layouts from text. Prefab rows become Parts, and "@label" rows add anchor points
 * whose tags, rotations and sizes are kept in lists with the same index. "#!key value" header
 * lines fill Meta. Get caches each layout by name: it looks for a file in the BepInEx config
 * folder first and then for an assembly resource. Build creates the Parts through Decor.Local,
 * filtered by tag. Anchor rows are read through Anchor, AnchorsOf, AnchorsWhere and the per-index
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using PathOfSelnotix;
using UnityEngine;



namespace PassiveTree.Encounters
{
    /// <summary>
    ///     Раскладка декора встречи: строки «префаб, позиция, поворот, размер» и якоря
    ///     «@метка». Читается из конфига или из ресурса сборки.
    /// </summary>
    public sealed class Layout
    {
        /// <summary>
        /// Stores null for names that were not found, so a missing layout is warned about once
        /// until Forget is called.
        /// </summary>
        private static readonly Dictionary<string, Layout> cache = new Dictionary<string, Layout>();

        /// <summary>
        /// Empties the cache so the next Get reads the config file or resource again, for example
        /// after the file has been edited.
        /// </summary>
        public static void Forget()
        {
            cache.Clear();
        }

        public static Layout Get(string name)
        {
            // A cached null is returned here without another warning.
            if (cache.TryGetValue(name, out Layout hit)) return hit;
            Layout l = null;

            // 1) из конфига: config/pov-layouts/<имя>.txt правится без перекомпиляции плагина
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "pov-layouts", name + ".txt");
            if (File.Exists(path))
            {
                // Parse skips rows it cannot read. A config file wins over the embedded resource
                // even when every row in it fails.
                l = Parse(File.ReadAllText(path));
                cache[name] = l;
                Plugin.Log?.LogInfo("[Встречи] раскладка из конфига: " + name);
                return l;
            }

            // 2) зашитая в сборку
            using (Stream s = typeof(Layout).Assembly.GetManifestResourceStream("PassiveTree.encounter.layout." + name + ".txt"))
            {
                // The resource name is "PassiveTree.encounter.layout." + name + ".txt". If there
                // is no such resource, l stays null.
                if (s != null) using (StreamReader r = new StreamReader(s)) l = Parse(r.ReadToEnd());
            }
            // раскладки нет нигде — отказ слышен в логе
            if (l == null) Plugin.Log?.LogWarning("[Встречи] нет раскладки " + name);
            cache[name] = l;
            return l;
        }

        public readonly List<Part> Parts = new List<Part>();

        // Якоря раскладки: метка → позиции. Несколько якорей с одной меткой копятся по порядку.
        public readonly Dictionary<string, List<Vector3>>  Anchors    = new Dictionary<string, List<Vector3>>();
        /// <summary>
        /// Holds only the last rotation given for each label. A row without a rotation leaves the
        /// earlier value as it was.
        /// </summary>
        public readonly Dictionary<string, Vector3>        AnchorRot  = new Dictionary<string, Vector3>();

        // размеры якорей по порядку точек; 0 — не задано
        public readonly Dictionary<string, List<Vector3>>  AnchorSize = new Dictionary<string, List<Vector3>>();

        // «#!ключ значение» в шапке раскладки
        public readonly Dictionary<string, string>         Meta = new Dictionary<string, string>();

        // теги якорей по порядку точек
        public readonly Dictionary<string, List<string>>   AnchorTags = new Dictionary<string, List<string>>();

        // повороты якорей по порядку точек
        public readonly Dictionary<string, List<Vector3>>  AnchorRots = new Dictionary<string, List<Vector3>>();

        /// <summary>
        /// Parses with invariant culture, so "1.5" reads the same under any locale. A bad number
        /// throws, and Parse catches it for that row.
        /// </summary>
        private static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // поворот i-й точки метки, ноль — не задан
        public Vector3 RotOf(string key, int i = 0)
        {
            // An index out of range gives zero, the same as a point with no rotation.
            return AnchorRots.TryGetValue(key, out List<Vector3> v) && i >= 0 && i < v.Count ? v[i] : Vector3.zero;
        }

        public Vector3 SizeOf(string key, int i = 0)
        {
            return AnchorSize.TryGetValue(key, out List<Vector3> v) && i >= 0 && i < v.Count ? v[i] : Vector3.zero;
        }

        /// <summary>
        /// Gives the first point of the label, or fallback when the label has none.
        /// </summary>
        public Vector3 Anchor(string key, Vector3 fallback = default)
        {
            return Anchors.TryGetValue(key, out List<Vector3> v) && v.Count > 0 ? v[0] : fallback;
        }

        public List<Vector3> AnchorsOf(string key)
        {
            // Returns the stored list itself, so changing it changes the layout. An unknown label
            // gets a new empty list.
            return Anchors.TryGetValue(key, out List<Vector3> v) ? v : new List<Vector3>();
        }

        // точка метки с поворотом, размером и тегами
        public struct AnchorRow
        {
            /// <summary>
            /// The point's position in the label's lists, for use with TagsOf, TagNum or HasTag.
            /// </summary>
            public int Index;

            public Vector3 Pos, Rot, Size;

            /// <summary>
            /// The raw anchor tag string, with its leading '#' kept, or "" when the point has no
            /// tag.
            /// </summary>
            public string Tags;
        }

        // теги i-й точки метки, «» — нет
        public string TagsOf(string key, int i = 0)
        {
            // Anchor tags keep their leading '#', for example "#w2#big".
            return AnchorTags.TryGetValue(key, out List<string> v) && i >= 0 && i < v.Count ? v[i] : "";
        }

        /// <summary>
        /// Splits the tags on '#' and returns the number after the first segment that starts with
        /// letter. For "#w3#big" and 'w' it gives 3. A lone "#w" is skipped, and -1 means there is
        /// no match.
        /// </summary>
        public int TagNum(string key, int i, char letter)
        {
            string t = TagsOf(key, i);
            if (t.Length == 0) return -1;
            foreach (string tag in t.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries))
                if (tag.Length > 1 && tag[0] == letter && int.TryParse(tag.Substring(1), out int n)) return n;
            return -1;
        }

        public bool HasTag(string key, int i, string tag)
        {
            // Putting '#' around both strings forces whole-tag matches. Stored "#a#b" becomes
            // "##a#b#", so "a" and "b" match but "ab" does not.
            return ("#" + TagsOf(key, i) + "#").Contains("#" + tag + "#");
        }

        // строки раскладки: «префаб#тег x y z ex ey ez» (+ sx sy sz),
        // «@метка#теги x y z [ex ey ez [sx sy sz]]» — якорь
        public static Layout Parse(string text)
        {
            Layout L = new Layout();
            foreach (string raw in text.Split('\n'))
            {
                string ln = raw.Trim();
                // «#!ключ значение» в шапке — метаданные раскладки
                if (ln.StartsWith("#!"))
                {
                    // The key is the text between "#!" and the first space. The value is the rest,
                    // trimmed. For example, "#!title Old camp" gives Meta["title"] = "Old camp". A
                    // line with no space, or with an empty key (sp == 2), is ignored.
                    int sp = ln.IndexOf(' ');
                    if (sp > 2) L.Meta[ln.Substring(2, sp - 2)] = ln.Substring(sp + 1).Trim();
                    continue;
                }
                // Other lines starting with '#' are comments.
                if (ln.Length == 0 || ln[0] == '#') continue;
                // Splits on any run of whitespace, so f[0] is never empty.
                string[] f = ln.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // A row with too few fields or a bad number throws, and the catch logs it and
                // skips the row.
                try
                {
                    if (f[0][0] == '@')
                    {
                        string key = f[0].Substring(1);
                        // Fields 1 to 3 are the anchor position.
                        Vector3 at = new Vector3(F(f[1]), F(f[2]), F(f[3]));
                        string atag = "";
                        // "@gate#w2 ..." gives key "gate" and atag "#w2", with the '#' kept.
                        int hh = key.IndexOf('#');
                        if (hh >= 0)
                        {
                            atag = key.Substring(hh);
                            key = key.Substring(0, hh);
                        }
                        if (!L.AnchorTags.TryGetValue(key, out List<string> ats)) L.AnchorTags[key] = ats = new List<string>();
                        ats.Add(atag);
                        if (!L.Anchors.TryGetValue(key, out List<Vector3> list)) L.Anchors[key] = list = new List<Vector3>();
                        list.Add(at);
                        // A rotation needs 7 fields and a size needs 10. If they are missing, zero
                        // is stored, which means unset. Part scale, by contrast, defaults to one.
                        if (f.Length >= 7) L.AnchorRot[key] = new Vector3(F(f[4]), F(f[5]), F(f[6]));
                        if (!L.AnchorRots.TryGetValue(key, out List<Vector3> rl)) L.AnchorRots[key] = rl = new List<Vector3>();
                        rl.Add(f.Length >= 7 ? new Vector3(F(f[4]), F(f[5]), F(f[6])) : Vector3.zero);
                        if (!L.AnchorSize.TryGetValue(key, out List<Vector3> sl)) L.AnchorSize[key] = sl = new List<Vector3>();
                        sl.Add(f.Length >= 10 ? new Vector3(F(f[7]), F(f[8]), F(f[9])) : Vector3.zero);
                        continue;
                    }
                    // "torch#night ..." gives prefab "torch" and Tag "night". Unlike anchor tags,
                    // part tags drop the '#'.
                    string prefab = f[0], tag = null;
                    int i = prefab.IndexOf('#');
                    if (i >= 0)
                    {
                        tag = prefab.Substring(i + 1);
                        prefab = prefab.Substring(0, i);
                    }
                    // A part row needs at least 7 fields. Without fields 7 to 9, scale is
                    // Vector3.one.
                    L.Parts.Add(new Part
                    {
                        Prefab = prefab, Tag = tag,
                        Pos = new Vector3(F(f[1]), F(f[2]), F(f[3])),
                        Rot = new Vector3(F(f[4]), F(f[5]), F(f[6])),
                        Scale = f.Length >= 10 ? new Vector3(F(f[7]), F(f[8]), F(f[9])) : Vector3.one,
                    });
                }
                catch { Plugin.Log?.LogWarning("[Встречи] строка раскладки не читается: " + ln); }
            }
            return L;
        }

        /// <summary>
        /// Parts with no tag are always built. A tagged part is built only when its tag equals tag,
        /// so a null tag builds only the untagged parts. Parts whose prefab fails to resolve are
        /// left out, so the list can be shorter than Parts.
        /// </summary>
        public List<GameObject> Build(Transform root, string tag = null)
        {
            List<GameObject> made = new List<GameObject>();
            foreach (Part p in Parts)
            {
                if (p.Tag != null && p.Tag != tag) continue;
                GameObject go = Decor.Local(p.Prefab, root, p.Pos, Quaternion.Euler(p.Rot), p.Scale);
                if (go != null) made.Add(go);
            }
            return made;
        }

        // выбор строк раскладки по тегу: keep решает по тегу целиком
        public List<GameObject> Build(Transform root, Func<string, bool> keep)
        {
            List<GameObject> made = new List<GameObject>();
            foreach (Part p in Parts)
            {
                // keep is given the part tag without '#'. With a null keep, only untagged parts
                // are built.
                if (p.Tag != null && (keep == null || !keep(p.Tag))) continue;
                GameObject go = Decor.Local(p.Prefab, root, p.Pos, Quaternion.Euler(p.Rot), p.Scale);
                if (go != null) made.Add(go);
            }
            return made;
        }

        // Все точки метки с их тегами, отобранные keep.
        public List<AnchorRow> AnchorsWhere(string key, Func<string, bool> keep = null)
        {
            // keep is given the anchor tag string with its '#', or "" for an untagged point. With
            // a null keep, every point of the label is returned.
            List<AnchorRow> rows = new List<AnchorRow>();
            if (!Anchors.TryGetValue(key, out List<Vector3> l)) return rows;
            for (int i = 0; i < l.Count; i++)
            {
                string t = TagsOf(key, i);
                if (keep == null || keep(t))
                    rows.Add(new AnchorRow { Index = i, Pos = l[i], Rot = RotOf(key, i), Size = SizeOf(key, i), Tags = t });
            }
            return rows;
        }

        /// <summary>
        /// Rot holds Euler angles in degrees. Build turns them into a rotation with
        /// Quaternion.Euler.
        /// </summary>
        public struct Part
        {
            public string Prefab, Tag;

            public Vector3 Pos, Rot, Scale;
        }

    }
}
