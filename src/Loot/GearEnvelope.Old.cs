/*
 * Stores an item's generated affixes as a binary record, Base64-encoded into the item's
 * custom-data dictionary under Key. Encode writes a header, the affixes and their raw mods, the
 * extension strings and the opaque id/blob pairs. Decode reads the same sequence in the same
 * order, checks every count, string length and float, and returns null on malformed input. Of
 * caches the decoded envelope per item object and decodes again only when the stored string
 * changes. Affix.ModAt merges a stored raw mod with its catalog definition's shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace PassiveTree.Loot
{
    public sealed class GearEnvelope
    {
        public const string Key = "pt.gear";

        /// <summary>
        /// Written first; Decode rejects any record that starts with another value.
        /// </summary>
        const int Format = 2;
        const int MaxAffixes = 16;
        const int MaxMods = 8;
        const int MaxOvers = 8;
        /// <summary>
        /// Encode trims longer strings through Clip, while Decode's Text throws on them, so a
        /// record written here always passes that check.
        /// </summary>
        const int MaxText = 128;
        const int MaxBlob = 4096;

        public string Guid = "";
        public string Origin = "";
        public int ItemLevel;
        public readonly List<Affix> Affixes = new List<Affix>();

        /// <summary>
        /// Slot 0 carries the tier-format marker that Decode checks. The array length is fixed, so
        /// writer and reader agree on how many strings follow the affixes.
        /// </summary>
        public readonly string[] Extensions = { "tiers8", null };
        /// <summary>
        /// Filled only by Decode and written back unchanged by Encode, so these entries survive a
        /// decode-edit-write cycle.
        /// </summary>
        readonly List<KeyValuePair<int, byte[]>> opaque = new List<KeyValuePair<int, byte[]>>();

        /// <summary>
        /// Decode masks Place to its low bit, so decoded affixes only ever hold place values 0 or
        /// 1.
        /// </summary>
        public int Count(LootCatalog.Place p)
        {
            int n = 0;
            foreach (var a in Affixes) if (a.Place == p) n++;
            return n;
        }

        /// <summary>
        /// Checks only that the key exists; Of can still return null when the value is empty or
        /// fails to decode.
        /// </summary>
        public static bool Has(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.ContainsKey(Key);

        public static GearEnvelope Of(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out var raw) || string.IsNullOrEmpty(raw)) return null;
            // The entry lives only as long as the item instance. A failed decode caches null for
            // that exact string, so it is not retried until the string changes. Every caller gets
            // the same envelope object, so edits to it are shared until Write stores them.
            var c = cache.GetOrCreateValue(item);
            if (c.Raw != raw) { c.Raw = raw; c.Env = Decode(raw); }
            return c.Env;
        }

        public void Write(ItemDrop.ItemData item)
        {
            if (item == null) return;
            item.m_customData ??= new Dictionary<string, string>();
            // Overwrites the previous record; the next Of sees a different string and decodes it
            // again.
            item.m_customData[Key] = Encode();
        }

        public string Encode()
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // The field order here must match Decode step for step, or every later field is
                // misread.
                w.Write(Format);
                w.Write(Clip(Guid));
                w.Write(Clip(Origin));
                w.Write(ItemLevel);

                // Counts are cut to the limits Decode enforces. For example, 20 affixes write as
                // 16, and the last four are lost.
                var n = Math.Min(Affixes.Count, MaxAffixes);
                w.Write(n);
                for (int i = 0; i < n; i++)
                {
                    var a = Affixes[i];
                    w.Write(Clip(a.Def));
                    w.Write(a.Rev);
                    w.Write(Clip(a.Tier));
                    // Decode masks Place with 1 and caps Target at 2, so a Target of 5 comes back
                    // as 2.
                    w.Write((byte)a.Place);
                    w.Write((byte)a.Target);
                    var m = Math.Min(a.Mods.Count, MaxMods);
                    w.Write(m);
                    for (int j = 0; j < m; j++)
                    {
                        var md = a.Mods[j];
                        w.Write(md.Stat);
                        w.Write(md.Form);
                        w.Write(md.Value);
                        w.Write(md.Rolled);
                        var k = Math.Min(md.Overs.Length, MaxOvers);
                        w.Write(k);
                        for (int o = 0; o < k; o++) w.Write(md.Overs[o]);
                    }
                }

                // Композиция полей: версия формата не растёт, ридер декодирует и трактует по своей версии.
                foreach (var ext in Extensions) w.Write(ext ?? "");

                w.Write(opaque.Count);
                foreach (var kv in opaque) { w.Write(kv.Key); w.Write(kv.Value.Length); w.Write(kv.Value); }
                w.Flush();
                // Base64 lets the binary record sit in the string-valued dictionary.
                return Convert.ToBase64String(ms.ToArray());
            }

            // Границы запекаются: конверт бежит по всем клиентам, и текст длиннее MaxText ридер не примет вовсе.
            static string Clip(string s) => s == null ? "" : s.Length <= MaxText ? s : s.Substring(0, MaxText);
        }

        public static GearEnvelope Decode(string raw)
        {
            try
            {
                // Oversized input is refused before Base64 decoding allocates a buffer for it.
                if (raw.Length > 32768) throw new InvalidDataException();
                using var ms = new MemoryStream(Convert.FromBase64String(raw));
                using var r = new BinaryReader(ms);
                if (r.ReadInt32() != Format) throw new InvalidDataException();

                var e = new GearEnvelope { Guid = Text(r), Origin = Text(r), ItemLevel = r.ReadInt32() };
                int na = Count(r, MaxAffixes);
                for (int i = 0; i < na; i++)
                {
                    // Bytes outside the enum ranges are forced into range here instead of failing
                    // the decode.
                    var a = new Affix
                    {
                        Def = Text(r),
                        Rev = r.ReadInt32(),
                        Tier = Text(r),
                        Place = (LootCatalog.Place)(r.ReadByte() & 1),
                        Target = (LootCatalog.Target)Math.Min(r.ReadByte(), 2)
                    };
                    int nm = Count(r, MaxMods);
                    for (int j = 0; j < nm; j++)
                    {
                        var md = new RawMod
                        {
                            Stat = r.ReadInt32(),
                            Form = r.ReadInt32(),
                            Value = Finite(r.ReadSingle()),
                            Rolled = Finite(r.ReadSingle())
                        };
                        int k = Count(r, MaxOvers);
                        md.Overs = new int[k];
                        for (int o = 0; o < k; o++) md.Overs[o] = r.ReadInt32();
                        a.Mods.Add(md);
                    }
                    e.Affixes.Add(a);
                }

                for (int i = 0; i < e.Extensions.Length; i++)
                {
                    string s = Text(r);
                    // An empty string read back becomes null, matching the way Encode writes null
                    // slots.
                    e.Extensions[i] = s.Length > 0 ? s : null;
                }

                // Конверт без метки tiers8 носит тиры в прежней записи: они переводятся один раз,
                // после чего конверт помечается и старые коды больше не трогаются.
                if (e.Extensions[0] != "tiers8")
                {
                    // Runs at most once per stored record: after the marker is set and the
                    // envelope is written again, old tier codes are never converted a second time.
                    foreach (var a in e.Affixes) a.Tier = TierNames.FromOld(a.Tier);
                    e.Extensions[0] = "tiers8";
                }

                // The number of opaque entries is capped at MaxAffixes, and each blob at MaxBlob
                // bytes.
                int no = Count(r, MaxAffixes);
                for (int i = 0; i < no; i++)
                {
                    int id = r.ReadInt32();
                    int n = Count(r, MaxBlob);
                    e.opaque.Add(new KeyValuePair<int, byte[]>(id, r.ReadBytes(n)));
                }
                return e;
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException || ex is InvalidDataException)
            {
                // Truncated data raises EndOfStreamException, an IOException, and bad Base64
                // raises FormatException. Both end up here as a single log line and a null result.
                LogOnce.Say("[Лут]", "конверт свойств предмета не разобран: " + ex.GetType().Name, true);
                return null;
            }
        }

        /// <summary>
        /// Each helper throws InvalidDataException, so its rejections go through the same catch in
        /// Decode.
        /// </summary>
        static string Text(BinaryReader r) { var s = r.ReadString(); if (s.Length > MaxText) throw new InvalidDataException(); return s; }
        static int Count(BinaryReader r, int max) { int n = r.ReadInt32(); if (n < 0 || n > max) throw new InvalidDataException(); return n; }
        static float Finite(float f) { if (float.IsNaN(f) || float.IsInfinity(f)) throw new InvalidDataException(); return f; }

        static readonly ConditionalWeakTable<ItemDrop.ItemData, Cached> cache = new ConditionalWeakTable<ItemDrop.ItemData, Cached>();
        sealed class Cached { public string Raw; public GearEnvelope Env; }

        /// <summary>Затронутый модификатор в сыром виде: сырые параметры без каталога в игре не исполняются.</summary>
        public sealed class RawMod
        {
            public int Stat;
            public int Form;
            public float Value;
            public float Rolled;
            /// <summary>
            /// Starts as an empty array, so ToMod and Known never see null on a new instance.
            /// </summary>
            public int[] Overs = Array.Empty<int>();

            /// <summary>Стат, форма и каждый субъект существуют в этом билде: чужой код не подменить выбором.</summary>
            public bool Known =>
                CustomStats.Known(Stat) &&
                System.Enum.IsDefined(typeof(Form), Form) &&
                Array.TrueForAll(Overs, o => System.Enum.IsDefined(typeof(Subject), o));

            public Mod ToMod()
            {
                // The casts are unchecked; Known reports whether Stat, Form and every entry in
                // Overs map to defined values.
                var m = new Mod((Stat)Stat, Value) { Form = (Form)Form };
                // With no stored subjects, the Mod keeps its own default Overs.
                if (Overs.Length != 0)
                {
                    var o = new Subject[Overs.Length];
                    for (int i = 0; i < o.Length; i++) o[i] = (Subject)Overs[i];
                    m.Overs = o;
                }
                return m;
            }
        }

        public sealed class Affix
        {
            public string Def;
            public int Rev;
            public string Tier;
            public LootCatalog.Place Place;
            public LootCatalog.Target Target;
            public List<RawMod> Mods = new List<RawMod>();

            /// <summary>
            /// Looked up again on every access; ModAt reads it once into a local.
            /// </summary>
            public LootCatalog.AffixDef Definition => LootCatalog.Find(Def, Rev);

            /// <summary>Мод с областью: то, что предмет действительно даёт. Форма и субъекты только свои по контракту конверта.</summary>
            public Mod ModAt(int i)
            {
                var m = Mods[i].ToMod();
                var def = Definition;
                // The bare stored mod is returned when the catalog has no definition, when the
                // index is past the definition's mods, or when that mod has no shape.
                if (def == null || i >= def.Mods.Count || !def.Mods[i].HasShape) return m;
                var s = def.Mods[i].Shape;
                m.Gates = s.Gates;
                m.From = s.From;
                m.Source = s.Source;
                m.Per = s.Per;
                m.Count = s.Count;
                m.Cooldown = s.Cooldown;
                m.Cap = s.Cap;
                // If the stored mod has no subjects, the shape's subjects are used. If it holds
                // exactly Item, Item goes first and the shape's subjects follow, so [Item] with
                // shape [A, B] gives [Item, A, B]. Any other stored list is kept as it is.
                if (s.Overs != null && s.Overs.Length != 0)
                {
                    if (m.Overs == null || m.Overs.Length == 0) m.Overs = s.Overs;
                    else if (m.Overs.Length == 1 && m.Overs[0] == Subject.Item)
                    {
                        var o = new Subject[s.Overs.Length + 1];
                        o[0] = Subject.Item;
                        Array.Copy(s.Overs, 0, o, 1, s.Overs.Length);
                        m.Overs = o;
                    }
                }
                return m;
            }
        }
    }
}
