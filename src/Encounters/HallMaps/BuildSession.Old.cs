using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PassiveTree.Encounters.HallMaps
{
    public sealed class BuildSession
    {
        /// <summary>
        /// Written out as the "v" field; Decode has no case for that key, so it is skipped on read.
        /// </summary>
        public const int Schema = 1;
        /// <summary>
        /// Cap on Log entries; Remember drops the oldest entries beyond this count.
        /// </summary>
        private const int LogKeep = 256;

        public string Gate = "";
        public long Owner;
        public string OwnerName = "";
        public MapPhase Phase;
        public int Version = 1;
        public bool Fallback;
        public HallMap Board = new HallMap();
        public HallMap Map;
        public readonly List<Owed> Owing = new List<Owed>();
        public readonly List<string> Log = new List<string>();
        public string RunId = "";
        public long LaunchMs;

        /// <summary>
        /// While editing, the board is shown; in any other phase the launched map is shown, or the
        /// board if no map exists.
        /// </summary>
        public HallMap Shown => Phase == MapPhase.Editing ? Board : Map ?? Board;

        public string Logged(string txn)
        {
            if (string.IsNullOrEmpty(txn)) { return null; }
            // Scans in log order, so if one id was remembered twice the oldest entry wins. The
            // prefix includes the colon, so "t7" does not match "t70:1". For "t7:0:full" the
            // result is "0:full"; for "t7:1" it is "1".
            foreach (var line in Log)
                if (line.StartsWith(txn + ":", StringComparison.Ordinal)) { return line.Substring(txn.Length + 1); }
            return null;
        }

        public void Remember(string txn, bool ok, string why)
        {
            if (string.IsNullOrEmpty(txn)) { return; }
            Log.Add(txn + ":" + (ok ? "1" : "0:" + Clean(why ?? "")));
            // Removes from the front, so the oldest outcomes are forgotten first.
            while (Log.Count > LogKeep) { Log.RemoveAt(0); }
        }

        private static string Clean(string s) =>
            s.Replace("\n", " ").Replace("\r", " ").Replace("\u0001", " ").Replace("\u0002", " ");

        public string Encode()
        {
            var sb = new StringBuilder();
            void F(string k, string v) => sb.Append(k).Append('=').Append(v ?? "").Append('\u0001');
            F("v", Schema.ToString(CultureInfo.InvariantCulture));
            F("gate", Gate);
            F("owner", Owner.ToString(CultureInfo.InvariantCulture));
            F("oname", Clean(OwnerName));
            F("phase", ((int)Phase).ToString(CultureInfo.InvariantCulture));
            F("ver", Version.ToString(CultureInfo.InvariantCulture));
            F("fb", Fallback ? "1" : "0");
            F("board", Board.Encode());
            F("map", Map != null ? Map.Encode() : "");
            F("owed", string.Join("\u0002", Owing.Select(o => o.Id + "," + o.Room + "," + o.Count.ToString(CultureInfo.InvariantCulture))));
            F("log", string.Join("\u0002", Log));
            F("run", RunId);
            F("launch", LaunchMs.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static BuildSession Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) { return null; }
            var r = new BuildSession();
            try
            {
                // Fields that are absent from the string keep the defaults of the new instance,
                // for example Version 1 and an empty board.
                foreach (var part in s.Split(new[] { '\u0001' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    // Skips parts with no '=' or with an empty key.
                    if (eq <= 0) { continue; }
                    // Only the first '=' splits the part, so values such as encoded maps may
                    // contain '='.
                    string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                    switch (k)
                    {
                        case "gate": r.Gate = v; break;
                        case "owner": r.Owner = long.Parse(v, CultureInfo.InvariantCulture); break;
                        case "oname": r.OwnerName = v; break;
                        case "phase": r.Phase = (MapPhase)int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "ver": r.Version = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "fb": r.Fallback = v == "1"; break;
                        // If the board does not decode, an empty board takes its place, so Board
                        // is not left null.
                        case "board": r.Board = HallMap.Decode(v) ?? new HallMap(); break;
                        case "map": r.Map = string.IsNullOrEmpty(v) ? null : HallMap.Decode(v); break;
                        case "owed":
                            foreach (var o in v.Split(new[] { '\u0002' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var f = o.Split(',');
                                // Entries with fewer than three comma fields are dropped, and any
                                // fields after the third are ignored.
                                if (f.Length >= 3)
                                    r.Owing.Add(new Owed { Id = f[0], Room = f[1], Count = int.Parse(f[2], CultureInfo.InvariantCulture) });
                            }
                            break;
                        case "log": r.Log.AddRange(v.Split(new[] { '\u0002' }, StringSplitOptions.RemoveEmptyEntries)); break;
                        case "run": r.RunId = v; break;
                        case "launch": r.LaunchMs = long.Parse(v, CultureInfo.InvariantCulture); break;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Чертоги/карты] сессия не читается: " + e.Message);
                return null;
            }
            return r;
        }
    }
}
