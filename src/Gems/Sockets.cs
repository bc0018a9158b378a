/*
 * Defines board cells by axial hex coordinates and the gems placed in them, each with a
 * "~"-separated text record. GemInstance.Parse resolves the type through GemCatalog, fills a
 * missing instance id and clamps the rank. It then settles an older record once: a record stored
 * under another type id is re-ranked by GemCatalog.MergedRank, and any other record below Rev 3
 * goes through GemItems.Migrate. Both paths leave Rev at 3, so later reads keep the rank as
 * written.
 */
using System;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// <summary>
    /// One hex cell of the board, in axial coordinates.
    /// </summary>
    public sealed class Cell
    {
        /// <summary>The cell's immutable identity.</summary>
        public readonly string Id;
        public readonly int Q, R;
        /// <summary>Already open on a fresh board.</summary>
        public readonly bool StartOpen;
        /// <summary>Sealed for good; a sealed cell never starts open.</summary>
        public readonly bool Sealed;

        public Cell(string id, int q, int r, bool open, bool sealedForGood = false)
        {
            Id = id; Q = q; R = r;
            // Sealing wins over the open flag, so a cell built both open and sealed starts closed.
            StartOpen = open && !sealedForGood;
            Sealed = sealedForGood;
        }

        /// <summary>
        /// Hex distance from the origin, half the summed cube-coordinate magnitudes: (2, -1) gives
        /// (2 + 1 + 1) / 2 = 2, and (0, 0) gives 0.
        /// </summary>
        public int Ring => (Math.Abs(Q) + Math.Abs(R) + Math.Abs(-Q - R)) / 2;
    }

    /// <summary>
    /// A single gem: its type, its instance id, its acquired rank and the record revision it was read at.
    /// </summary>
    public sealed class GemInstance
    {
        public GemDef Def;
        public string Iid;
        public int Rank = 1;
        /// <summary>
        /// Instances built in code start at Rev 3 and are never migrated, while Parse starts at 1,
        /// so a record with no revision field counts as the oldest form.
        /// </summary>
        public int Rev = 3;

        /// <summary>
        /// A gem's own record: "Id~Iid~Rank~Rev". Rev is what lets an older record's rank be mapped
        /// once when it is read in (GemItems.Migrate).
        /// </summary>
        public string Raw
        {
            get
            {
                // Invariant digits match the invariant int.TryParse calls in Parse.
                return Def.Id + "~" + Iid + "~"
                    + Rank.ToString(CultureInfo.InvariantCulture) + "~"
                    + Rev.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// How many records were read in under a different type id than the one they were stored with.
        /// </summary>
        public static int Merges;

        public static GemInstance Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var parts = raw.Split('~');
            var def = GemCatalog.Find(parts[0]);
            if (def == null) return null;
            // Find can resolve a stored id to a type with another id, and that mismatch marks the
            // record as merged.
            var merged = def.Id != parts[0];
            // An absent or empty instance id gets a fresh one, so that record yields a different
            // id on every read.
            var inst = new GemInstance { Def = def, Rev = 1,
                Iid = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : NewIid() };
            // An unreadable rank keeps the default 1, and a readable one is clamped, so 0 becomes
            // 1 and 99 becomes the type's TopRank.
            if (parts.Length > 2 && int.TryParse(parts[2],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank))
                inst.Rank = Mathf.Clamp(rank,
                    1, inst.Def != null ? inst.Def.TopRank : 15);
            if (parts.Length > 3 && int.TryParse(parts[3],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var rev))
                inst.Rev = rev;

            // The merge path rereads the stored rank unclamped and runs after Rev is parsed, so
            // MergedRank sees the stored revision. Setting Rev to 3 keeps the migration below from
            // also applying.
            if (merged && parts.Length > 2
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var earned))
            {
                inst.Rank = GemCatalog.MergedRank(parts[0], def, earned, inst.Rev);
                inst.Rev = 3;
                Merges++;
            }

            // Records below Rev 3 have their stored rank mapped once, when the record is first seen;
            // a Rev 3 record is settled and is never mapped again.
            if (inst.Rev < 3)
            {
                inst.Rank = GemItems.Migrate(def, inst.Rank, inst.Rev);
                inst.Rev = 3;
            }
            return inst;
        }

        /// <summary>
        /// Sixteen of the 32 hex digits of a new GUID.
        /// </summary>
        public static string NewIid() => Guid.NewGuid().ToString("N").Substring(0, 16);
    }
}
