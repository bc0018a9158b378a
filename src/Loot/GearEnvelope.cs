/*
 * Stores all of this mod's data on a piece of gear as one base64 binary record under pt.gear in
 * the item's custom data. The record holds a format number, identity text, item level, affixes
 * with their raw mods, extension strings, and opaque fields kept for other formats. Encode and
 * Decode mirror each other field for field. Every count and text length is capped, so a damaged
 * record is refused rather than misread. Of caches the decoded record per item instance and parses
 * again only when the stored text changes; Write encodes anew and replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// Everything we keep on gear, under one key, one format, one revision.
    /// </summary>
    public sealed class GearEnvelope
    {
        public const string Key = "pt.gear";

        /// <summary>
        /// Decode refuses any record whose leading int differs, and returns null for it.
        /// </summary>
        private const int Format = 2;

        /// <summary>
        /// These caps bound both what Encode writes and what Decode accepts. A count over its cap
        /// fails the whole record.
        /// </summary>
        private const int MaxAffixes = 64;
        private const int MaxMods = 8;
        private const int MaxOvers = 8;
        private const int MaxText = 128;
        private const int MaxBlob = 4096;

        public string Guid = "";

        public string Origin = "";

        public readonly List<Affix> Affixes = new List<Affix>();

        /// <summary>
        /// Slot 0 names the tier naming that the affixes' Tier values follow, and slot 1 is carried
        /// as it is. A null slot is written as an empty string and read back as null.
        /// </summary>
        public readonly string[] Extensions = { "tiers9", null };

        public int ItemLevel;

        /// <summary>
        /// Fields this edition does not read, kept and written back,
        /// so a shared item does not lose what a later edition wrote into it.
        /// </summary>
        private readonly List<KeyValuePair<int, byte[]>> opaque = new List<KeyValuePair<int, byte[]>>();

        /// <summary>One mod, as it is stored.</summary>
        public sealed class RawMod
        {
            public int Stat;
            public int Form;
            public float Value;
            public float Rolled;
            public int[] Overs = new int[0];

            /// <summary>
            /// False where the stat, the form or any over is not one this code knows, so such a mod
            /// can be told apart before it becomes a Mod.
            /// </summary>
            public bool Known => CustomStats.Known(Stat)
                && Enum.IsDefined(typeof(Form), Form)
                && Array.TrueForAll(Overs, o => Enum.IsDefined(typeof(Subject), o));

            public Mod ToMod()
            {
                // The casts are not checked; Known does the checking. Overs are set only where
                // some are stored; otherwise the Mod keeps its own.
                var m = new Mod((Stat)Stat, Value, false) { Form = (Form)Form };
                if (Overs.Length > 0)
                {
                    var over = new Subject[Overs.Length];
                    for (int i = 0; i < over.Length; i++)
                    {
                        over[i] = (Subject)Overs[i];
                    }
                    m.Overs = over;
                }
                return m;
            }
        }

        /// <summary>One affix, as it was written.</summary>
        public sealed class Affix
        {
            public string Def;

            public string Tier;

            /// <summary>The revision of the def the mods were rolled against.</summary>
            public int Rev;

            public LootCatalog.Place Place;

            public LootCatalog.Target Target;

            public List<RawMod> Mods = new List<RawMod>();

            /// <summary>
            /// Looks the def up at the revision the mods were rolled against, and gives null where
            /// the catalog has none.
            /// </summary>
            public LootCatalog.AffixDef Definition => LootCatalog.Find(Def, Rev);

            /// <summary>
            /// The stored mod, with the shape its def authors for it applied.
            /// </summary>
            public Mod ModAt(int i)
            {
                // i must be a valid index into Mods. The def's mods are matched by the same index.
                var m = Mods[i].ToMod();
                var def = Definition;
                if (def != null && i < def.Mods.Count && def.Mods[i].HasShape)
                {
                    var shape = def.Mods[i].Shape;
                    m.Gates = shape.Gates;
                    m.From = shape.From;
                    m.Source = shape.Source;
                    m.Per = shape.Per;
                    m.Count = shape.Count;
                    m.Cooldown = shape.Cooldown;
                    m.Cap = shape.Cap;
                    // The shape's overs fill an empty list, or follow a lone stored Item.
                    if (shape.Overs != null && shape.Overs.Length > 0)
                    {
                        if (m.Overs == null || m.Overs.Length == 0)
                        {
                            m.Overs = shape.Overs;
                        }
                        else if (m.Overs.Length == 1 && m.Overs[0] == Subject.Item)
                        {
                            // For example, a stored [Item] with shape overs [A, B] gives [Item, A,
                            // B]. A stored [Item, A] or [B] is left as it is.
                            var overs = new Subject[shape.Overs.Length + 1];
                            overs[0] = Subject.Item;
                            Array.Copy(shape.Overs, 0, overs, 1, shape.Overs.Length);
                            m.Overs = overs;
                        }
                    }
                }
                return m;
            }
        }

        /// <summary>
        /// How many of the item's affixes sit in the place.
        /// </summary>
        public int Count(LootCatalog.Place p)
        {
            int n = 0;
            foreach (var a in Affixes)
            {
                if (a.Place == p) { n++; }
            }
            return n;
        }

        public static bool Has(ItemDrop.ItemData item)
        {
            // True whenever the key is present, even where its value does not decode; Of tells
            // those cases apart.
            return item?.m_customData != null && item.m_customData.ContainsKey(Key);
        }

        private sealed class Cached
        {
            public string Raw;
            public GearEnvelope Env;
        }

        /// <summary>
        /// Keyed by item instance. Each entry remembers the raw text it was decoded from.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cached> cache
            = new ConditionalWeakTable<ItemDrop.ItemData, Cached>();

        /// <summary>
        /// Null where nothing parses: a format another edition writes, or a corrupt record.
        ///
        /// Parses once per distinct value, not at every read. The table keys the instance,
        /// so a dropped item is freed with its last reference.
        /// </summary>
        public static GearEnvelope Of(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out var raw) || string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // The first read creates an empty entry, and its null Raw forces a decode below.
            var c = cache.GetOrCreateValue(item);
            // A changed value is decoded again. An undecodable value is cached as null, so it is
            // not parsed again until the text changes. Every caller gets the same instance, so
            // changes made to it are seen by other readers before Write.
            if (c.Raw != raw)
            {
                c.Raw = raw;
                c.Env = Decode(raw);
            }
            return c.Env;
        }

        public void Write(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }
            // Replaces the whole record and leaves other custom data untouched.
            item.m_customData[Key] = Encode();
        }

        /// <summary>
        /// Truncate text field to MaxText so a long custom value never kills the export.
        /// </summary>
        private static string Clip(string s)
        {
            // Cuts to MaxText chars and turns null into empty, which matches the limit Text
            // enforces on read.
            return s == null ? "" : (s.Length <= MaxText ? s : s.Substring(0, MaxText));
        }

        public string Encode()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Fields are written in order: format, guid, origin, item level, affix count, then
                // each affix with its mods, then the extension strings, then the opaque pairs.
                // Each string gets a length prefix.
                w.Write(Format);
                w.Write(Clip(Guid));
                w.Write(Clip(Origin));
                w.Write(ItemLevel);
                // The count written matches what the loop writes: 70 affixes write a count of 64
                // and the first 64 affixes.
                w.Write(Math.Min(Affixes.Count, MaxAffixes));
                for (int a = 0; a < Affixes.Count && a < MaxAffixes; a++)
                {
                    var f = Affixes[a];
                    w.Write(Clip(f.Def));
                    w.Write(f.Rev);
                    w.Write(Clip(f.Tier));
                    w.Write((byte)f.Place);
                    w.Write((byte)f.Target);
                    w.Write(Math.Min(f.Mods.Count, MaxOvers));
                    for (int i = 0; i < f.Mods.Count && i < MaxMods; i++)
                    {
                        var m = f.Mods[i];
                        w.Write(m.Stat);
                        w.Write(m.Form);
                        w.Write(m.Value);
                        w.Write(m.Rolled);
                        // Ten overs write a count of 8 and the first eight values.
                        w.Write(Math.Min(m.Overs.Length, MaxOvers));
                        for (int o = 0; o < m.Overs.Length && o < MaxOvers; o++)
                        {
                            w.Write(m.Overs[o]);
                        }
                    }
                }
                foreach (string x in Extensions)
                {
                    w.Write(Clip(x));
                }
                // Opaque pairs read at load are written back as key, length and bytes.
                w.Write(opaque.Count);
                foreach (var pair in opaque)
                {
                    w.Write(pair.Key);
                    w.Write(pair.Value.Length);
                    w.Write(pair.Value);
                }
                w.Flush();
                // Base64 lets the binary record sit in a text value.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static GearEnvelope Decode(string raw)
        {
            try
            {
                // Text longer than 32768 chars is refused before it is decoded.
                if (raw.Length > 32 * 1024)
                {
                    throw new InvalidDataException();
                }
                using (var ms = new MemoryStream(Convert.FromBase64String(raw)))
                using (var r = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (r.ReadInt32() != Format)
                    {
                        throw new InvalidDataException();
                    }
                    var env = new GearEnvelope { Guid = Text(r), Origin = Text(r), ItemLevel = r.ReadInt32() };
                    int n = Count(r, MaxAffixes);
                    for (int a = 0; a < n; a++)
                    {
                        // Place and target bytes above 2 are clamped to 2, so a stored 5 reads as
                        // 2.
                        var f = new Affix { Def = Text(r), Rev = r.ReadInt32(), Tier = Text(r), Place = (LootCatalog.Place)Math.Min((int)r.ReadByte(), 2), Target = (LootCatalog.Target)Math.Min((int)r.ReadByte(), 2) };
                        int m = Count(r, MaxMods);
                        for (int i = 0; i < m; i++)
                        {
                            // A NaN or infinite value fails the whole record.
                            var mod = new RawMod { Stat = r.ReadInt32(), Form = r.ReadInt32(), Value = Finite(r.ReadSingle()), Rolled = Finite(r.ReadSingle()) };
                            int o = Count(r, MaxOvers);
                            mod.Overs = new int[o];
                            for (int j = 0; j < o; j++)
                            {
                                mod.Overs[j] = r.ReadInt32();
                            }
                            f.Mods.Add(mod);
                        }
                        // Every affix is read in full, retired or not, so the reader stays aligned
                        // with the fields that follow.
                        env.Affixes.Add(f);
                    }
                    // Affixes whose def is retired are dropped at read.
                    env.Affixes.RemoveAll(a => LootCatalog.Retired(a.Def));

                    for (int i = 0; i < env.Extensions.Length; i++)
                    {
                        string v = Text(r);
                        // An empty string stands for an unset slot.
                        env.Extensions[i] = v.Length == 0 ? null : v;
                    }

                    // Tiers written under another naming are renamed at read.
                    if (env.Extensions[0] != "tiers9")
                    {
                        foreach (var fold in env.Affixes)
                        {
                            // Each Tier is passed through TierNames with the old tag. The tag then
                            // becomes tiers9, so the next Encode writes the current naming.
                            fold.Tier = TierNames.FromEnvelope(fold.Tier, env.Extensions[0]);
                        }
                        env.Extensions[0] = "tiers9";
                    }

                    // At most 16 opaque fields, each at most MaxBlob bytes.
                    int count = Count(r, 16);
                    for (int i = 0; i < count; i++)
                    {
                        int key = r.ReadInt32();
                        int len = Count(r, MaxBlob);
                        // ReadBytes returns fewer bytes at the end of the stream rather than
                        // throwing, so a short final blob is kept short.
                        env.opaque.Add(new KeyValuePair<int, byte[]>(key, r.ReadBytes(len)));
                    }
                    return env;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException || ex is InvalidDataException)
            {
                // A future edition's bytes, or a damaged item. Read as "no envelope",
                // which is the truth.
                LogOnce.Say("[Loot]", "item property envelope not parsed: " + ex.GetType().Name, true);
                // EndOfStreamException is an IOException, so a truncated record also ends here.
                return null;
            }
        }

        private static string Text(BinaryReader r)
        {
            // Reads the length-prefixed UTF-8 string that Encode writes.
            string s = r.ReadString();
            if (s.Length > MaxText)
            {
                throw new InvalidDataException();
            }
            return s;
        }

        private static int Count(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            // A negative or oversized count means the record is damaged or in a form this code
            // does not read.
            if (n < 0 || n > max)
            {
                throw new InvalidDataException();
            }
            return n;
        }

        private static float Finite(float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f))
            {
                throw new InvalidDataException();
            }
            return f;
        }
    }
}
