using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Affix rows stored on an item, written as Base64 binary.
    public static class ItemAffixCodec
    {
        public sealed class Row { public string Source; public Mod Mod; public Row(string source, Mod mod) { Source = source; Mod = mod; } }

        // Members keep their enum VALUES, not declaration positions — a saved year-old stone must read back even if
        // a new Trigger or Subject lands before its members.
        public static string Encode(IList<Row> rows)
        {
            // 64 is the same row cap that Decode's Count enforces, so anything written here can
            // always be read back.
            if (rows.Count > 64) throw new InvalidDataException("Too many item affixes");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Decode rejects any version other than 1, so changing the layout means bumping
                // this and reading both versions.
                w.Write(1); // format version
                w.Write(rows.Count);
                foreach (var r in rows)
                {
                    var m = r.Mod;
                    w.Write(r.Source);
                    // The field order here must match the read order in Decode exactly; a new
                    // field must be added in the same place on both sides.
                    w.Write((int)m.Key); w.Write(m.Value); w.Write((int)m.Form); w.Write((int)m.Source); w.Write(m.Per); w.Write((int)m.From);
                    w.Write(m.Overs != null ? m.Overs.Length : 0);
                    if (m.Overs != null) foreach (var s in m.Overs) w.Write((int)s);
                    w.Write(m.Gates != null ? m.Gates.Length : 0);
                    if (m.Gates != null) foreach (var g in m.Gates) { w.Write((int)g.When); w.Write(g.Threshold); w.Write((int)g.After); w.Write((int)g.Over); }
                }
                w.Flush();
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        static int Count(BinaryReader r)
        {
            int n = r.ReadInt32();
            // Rejecting negative or large counts stops corrupt data from allocating huge arrays
            // before the stream runs out.
            if (n < 0 || n > 64) throw new InvalidDataException();
            return n;
        }
        // An enum member unknown to this build DROPS the one affix that carries it.
        // Stats registered through CustomStats are not enum members but still count as known.
        static T EnumValue<T>(int n, ref bool known) where T : struct
        {
            // A custom stat id is accepted before the IsDefined check, because it lies outside the
            // Stat enum.
            if (typeof(T) == typeof(Stat) && CustomStats.Has(n)) return (T)(object)(Stat)n;
            if (!Enum.IsDefined(typeof(T), n)) { known = false; return default(T); }
            return (T)Enum.ToObject(typeof(T), n);
        }
        static float Number(BinaryReader r)
        {
            // a non-finite number survives Base64 and would permanently multiply the host's total by NaN
            float f = r.ReadSingle();
            if (float.IsNaN(f) || float.IsInfinity(f)) throw new InvalidDataException();
            return f;
        }

        // FormatException from Convert.FromBase64String must not escape this decoder.
        public static List<Row> Decode(string raw)
        {
            var rows = new List<Row>();
            if (string.IsNullOrEmpty(raw)) return rows;
            try
            {
                // Oversized input is rejected before decoding.
                if (raw.Length > 32768) throw new InvalidDataException();
                using (var ms = new MemoryStream(Convert.FromBase64String(raw)))
                using (var r = new BinaryReader(ms, Encoding.UTF8))
                {
                    // A wrong version rejects the whole payload, and the catch turns that into an
                    // empty row list.
                    if (r.ReadInt32() != 1) throw new InvalidDataException();
                    int n = Count(r);
                    var sources = new HashSet<string>();
                    for (int i = 0; i < n; i++)
                    {
                        string id = r.ReadString();
                        // Source ids must be unique and at most 128 characters; a duplicate makes
                        // the whole payload invalid, not just that row.
                        if (id.Length > 128 || !sources.Add(id)) throw new InvalidDataException();
                        bool known = true;
                        // The reads happen in argument order, which matches the write order in
                        // Encode.
                        var m = new Mod(EnumValue<Stat>(r.ReadInt32(), ref known), Number(r), false) { Form = EnumValue<Form>(r.ReadInt32(), ref known), Source = EnumValue<Stat>(r.ReadInt32(), ref known), Per = Number(r), From = EnumValue<AffixSource>(r.ReadInt32(), ref known) };
                        int o = Count(r); if (o > 0) { m.Overs = new Subject[o]; for (int j = 0; j < o; j++) m.Overs[j] = EnumValue<Subject>(r.ReadInt32(), ref known); }
                        o = Count(r); if (o > 0) { m.Gates = new Gate[o]; for (int j = 0; j < o; j++) m.Gates[j] = new Gate { When = EnumValue<Condition>(r.ReadInt32(), ref known), Threshold = Number(r), After = EnumValue<Trigger>(r.ReadInt32(), ref known), Over = EnumValue<Subject>(r.ReadInt32(), ref known) }; }
                        if (known) rows.Add(new Row(id, m)); // one future member must not cost the working lines that came before it
                    }
                    // Trailing bytes mean the payload is malformed, so all rows are discarded.
                    if (ms.Position != ms.Length) throw new InvalidDataException();
                }
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException || e is InvalidDataException || e is OverflowException)
            { rows.Clear(); }
            return rows;
        }

        public static bool RollImprove(List<Row> rows, string source, Mod mod, float chance, float roll)
        {
            // A chance of zero or less never succeeds; the chance is capped at 1.
            if (float.IsNaN(chance) || roll < 0f || roll >= Mathf.Max(0f, Mathf.Min(1f, chance))) return false;
            Improve(rows, source, mod);
            return true;
        }
        // Stronger value wins — regenerating a stone can never weaken what it carries and
        // can never grow a second line from one source.
        public static void Improve(List<Row> rows, string source, Mod mod)
        {
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Source == source)
                { if (Mathf.Abs(mod.Value) > Mathf.Abs(rows[i].Mod.Value)) rows[i] = new Row(source, mod); return; }
            // Once 64 rows exist, a new source is silently dropped, which keeps the list within
            // the limit Encode accepts.
            if (rows.Count < 64) rows.Add(new Row(source, mod));
        }
    }
}
