using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    // A gate's live build, kept by the server: who owns it, its phase, board and walk, what is owed
    // and the txns already answered. Encode/Decode persist it.
    public sealed class BuildSession
    {
        /// <summary>
        /// Written as the "v" field; Decode has no case for "v", so the value is not checked on
        /// read.
        /// </summary>
        public const int Schema = 1;
        public long LaunchMs;
        // Builds made at this gate so far; part of the secret seed (HallMapSecrets.SeedOf).
        public int Made;

        public string Gate = "";        // local id of the gate this build belongs to
        public long Owner;
        public string OwnerName = "";
        public MapPhase Phase;
        public  int Version = 1;
        public string RunId = "";    // the run this board was booked into
        public bool Fallback;
        /// <summary>
        /// Starts as a new HallMap, and Decode puts a new one in place of an unreadable board, so
        /// Board is never left null.
        /// </summary>
        public HallMap Board = new HallMap();
        /// <summary>
        /// Null until a walk exists; it is encoded as an empty value and read back as null.
        /// </summary>
        public HallMap Map;
        public readonly List<Owed> Owing = new List<Owed>();
        public readonly List<string> Log = new List<string>();   // answered txns with their outcome, oldest first

        // Answered txns are remembered, bounded: a retried txn must not double-commit.
        const int LogKeep = 256;

        // The recorded outcome of an answered txn; null when it is not in the log.
        // Entries are "txn:1" or "txn:0:why".
        public string Logged(string txn)
        {
            // Matching on "txn:" rather than the bare txn keeps "t1" from matching "t12:1". The
            // oldest matching entry wins, and "t7:0:full" gives back "0:full".
            if (string.IsNullOrEmpty(txn)) return null;
            foreach (var entry in Log)
                if (entry.StartsWith(txn + ":", StringComparison.Ordinal)) return entry.Substring(txn.Length + 1);
            return null;
        }
        public void Remember(string txn, bool ok, string why)
        {
            // A null or empty txn is never recorded, and Logged never finds one either.
            if (string.IsNullOrEmpty(txn)) return;
            // why is cleaned so it cannot break a log entry or the wire. Past 256 entries the
            // oldest are dropped, and from then on a retry of a dropped txn is no longer found.
            Log.Add(txn + ":" + (ok ? "1" : "0:" + Clean(why ?? "")));
            while (Log.Count > LogKeep) Log.RemoveAt(0);
        }

        // The wire is \u0001-field / \u0002-list, so a text cannot carry either.
        static string Clean(string s) => s.Replace("\n", " ").Replace("\r", " ").Replace(S1.ToString(), " ").Replace(S2.ToString(), " ");

        // Fields are key=value, \u0001-terminated; list entries are \u0002-joined.
        const char S1 = '\u0001';
        const char S2 = '\u0002';

        public string Encode()
        {
            var sb = new StringBuilder();
            void F(string k, string v) => sb.Append(k).Append('=').Append(v ?? "").Append(S1);
            // Numbers are written in the invariant culture.
            F("v", Schema.ToString(CultureInfo.InvariantCulture));
            F("gate", Gate);
            F("owner", Owner.ToString(CultureInfo.InvariantCulture));
            // The owner's name, cleaned of the separators.
            F("oname", Clean(OwnerName));
            F("phase", ((int)Phase).ToString(CultureInfo.InvariantCulture));
            F("ver", Version.ToString(CultureInfo.InvariantCulture));
            F("fb", Fallback ? "1" : "0");
            F("board", Board.Encode());
            F("map", Map == null ? "" : Map.Encode());
            F("owed", string.Join(S2.ToString(), Owing.Select(o => o.Id + "," + o.Room + "," + o.Count.ToString(CultureInfo.InvariantCulture))));
            // Log entries were already cleaned when Remember added them.
            F("log", string.Join(S2.ToString(), Log));
            F("run", RunId);
            F("launch", LaunchMs.ToString(CultureInfo.InvariantCulture));
            F("made", Made.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static BuildSession Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var b = new BuildSession();
            try
            {
                foreach (var f in s.Split(new[] { S1 }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = f.IndexOf('=');
                    // A field without '=', or with an empty key, is skipped.
                    if (i <= 0) continue;
                    // The split is at the first '=' only, so a value may itself contain '='.
                    string k = f.Substring(0, i), v = f.Substring(i + 1);
                    switch (k)
                    {
                        case "gate": b.Gate = v; break;
                        // A malformed number throws into the catch, which discards the whole
                        // session rather than returning part of it.
                        case "owner": b.Owner = long.Parse(v, CultureInfo.InvariantCulture); break;
                        case "oname": b.OwnerName = v; break;
                        case "phase": b.Phase = (MapPhase)int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "ver": b.Version = int.Parse(v, CultureInfo.InvariantCulture); break;
                        case "fb": b.Fallback = v == "1"; break;
                        case "board": b.Board = HallMap.Decode(v) ?? new HallMap(); break;
                        case "map": b.Map = string.IsNullOrEmpty(v) ? null : HallMap.Decode(v); break;
                        case "owed":
                            foreach (var o in v.Split(new[] { S2 }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Entries with fewer than three parts are skipped, and parts
                                // beyond the third are ignored.
                                var p = o.Split(new[] { ',' });
                                if (p.Length < 3) continue;
                                b.Owing.Add(new Owed { Id = p[0], Room = p[1], Count = int.Parse(p[2], CultureInfo.InvariantCulture) });
                            }
                            break;
                        case "log": b.Log.AddRange(v.Split(new[] { S2 }, StringSplitOptions.RemoveEmptyEntries)); break;
                        case "run": b.RunId = v; break;
                        case "launch": b.LaunchMs = long.Parse(v, CultureInfo.InvariantCulture); break;
                        case "made": b.Made = int.Parse(v, CultureInfo.InvariantCulture); break;
                    }
                }
            }
            catch (Exception e)
            {
                // Plugin.Log may be null, in which case ?. skips the warning.
                Plugin.Log?.LogWarning("[Halls/maps] session cannot be read: " + e.Message);
                return null;
            }
            return b;
        }

        // The walk once it exists, the board before that.
        public HallMap Shown => Phase == MapPhase.Board ? Board : (Map ?? Board);
    }
}
