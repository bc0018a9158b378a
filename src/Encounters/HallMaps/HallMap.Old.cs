/*
 * Holds a hall map: a W×H grid whose open cells are the bits of Mask at index r*W+c, the rooms
 * placed on it, the entry column in row 0, the boss column in the top row, and the rolled affixes.
 * Open, RoomAt and Filled feed Connected, which decides whether two neighbouring cells link, with
 * the boss cell reachable only from directly below. Encode writes the fields as a "k=v;..." string
 * and Decode reads one back. A string with no version key is treated as v1, which changes how
 * HasBoss finds the boss.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PassiveTree.Encounters.HallMaps {

	/// <summary>
	/// A hall map: a grid of rooms laid from an entry cell to a boss cell in the top row,
	/// plus its affixes, kept as a "k=v;..." string.
	/// </summary>
	public sealed class HallMap {
		public const int Schema = 2;

		public Halls.Theme Biome;

		public int Seed, W = 8, H = 8;
		public ulong Mask;
		public int EntryC;
		public int BossC;
		public string Boss = "";              // v1 decode only; v2 reads the top cell above
		public readonly List<MapCell> Cells = new List<MapCell>();
		public readonly List<MapAffix> Affixes = new List<MapAffix>();

		// a biome name that, when set, stands for the boss room's biome
		public string ArenaLook = "";

		public int State;

		/// <summary>
		/// Maps built in code get the current schema here; Decode starts this at 1 and lets a "v"
		/// key raise it.
		/// </summary>
		public int SchemaRead = HallMap.Schema;
		public string Id = "";
		public string Gate = "";
		public int Level = 1;

		public bool Open(int c, int r) {
			// Bounds are checked first, then bit r*W+c of Mask: with W=8, cell (2,1) is bit 10, so
			// it is open only when Mask has 0x400 set.
			return c >= 0 && r >= 0 && c < this.W && r < this.H && (((long)this.Mask & (long)(1UL << ((r * this.W) + c))) != 0);
		}

		public string RoomAt(int c, int r) {
			// This is a linear scan, so if the list holds duplicates the first cell listed at
			// (c,r) wins; null means no room there.
			foreach (MapCell x in this.Cells) {
				if (x.C == c && x.R == r) {
					return x.Room;
				}
			}
			return null;
		}

		public bool IsEntry(int c, int r) { return r == 0 && c == this.EntryC; }
		public bool IsBoss(int c, int r) { return r == this.H - 1 && c == this.BossC; }
		/// <summary>
		/// The entry cell counts as filled even with no room in it, and the boss cell counts only
		/// while HasBoss holds.
		/// </summary>
		public bool Filled(int c, int r) { return this.IsEntry(c, r) || (this.IsBoss(c, r) && this.HasBoss) || this.RoomAt(c, r) != null; }

		public string TopRoom { get { return this.RoomAt(this.BossC, this.H - 1); } }

		// In v2 the boss is whatever room sits in the boss cell; v1 kept it in Boss.
		public bool HasBoss { get { return this.SchemaRead >= 2 ? this.TopRoom != null : !string.IsNullOrEmpty(this.Boss); } }

		// The arena look's biome when it names one, else the top room's biome, else the map's.
		public Halls.Theme BossBiome {
			get {
				if (this.ArenaLook.Length > 0 && Enum.TryParse<Halls.Theme>(this.ArenaLook, true, out var a)) {
					return a;
				}

				RoomDef r = HallMapDefs.Get(this.TopRoom);
				return r == null ? this.Biome : r.Biome;
			}
		}

		public bool Connected(int c, int r, Side s) {
			if (!this.Filled(c, r)) {
				return false;
			}

			(int dc, int dr) = HallMap.Delta(s);
			int nc = c + dc;
			int nr = r + dr;
			if (!this.Filled(nc, nr)) {
				return false;
			}

			// the boss cell opens only to the south, and is entered only from below
			if (this.IsBoss(c, r)) {
				return s == Side.S;
			}

			// From any other cell, a step into the boss cell is allowed only northward, that is,
			// from the cell just below it.
			return !this.IsBoss(nc, nr) || s == Side.N;
		}

		/// <summary>
		/// Rows grow northward: S lowers r and N raises it, and any side other than S, E or N steps
		/// west.
		/// </summary>
		public static (int dc, int dr) Delta(Side s) {
			switch (s) {
				case Side.S: return (0, -1);
				case Side.E: return (1, 0);
				case Side.N: return (0, 1);
				default: return (-1, 0);
			}
		}

		// codec: "k=v;..." with cells "c,r,room|..."
		static string F(float f) {
			// This writes up to four decimals in the invariant culture with no trailing zeros: 3f
			// gives "3" and 2.5f gives "2.5".
			return f.ToString("0.####", CultureInfo.InvariantCulture);
		}

		public string Encode() {
			var s = new StringBuilder();
			// The current schema is always stamped, so a decoded v1 map is written back as v2 and
			// from then on takes its boss from the top cell rather than from Boss.
			s.Append("v=").Append(HallMap.Schema)
				.Append(";id=").Append(this.Id)
				.Append(";gate=").Append(this.Gate)
				.Append(";biome=").Append((int)this.Biome)
				.Append(";lvl=").Append(this.Level)
				.Append(";seed=").Append(this.Seed)
				.Append(";w=").Append(this.W)
				.Append(";h=").Append(this.H)
				.Append(";mask=").Append(this.Mask.ToString("x", CultureInfo.InvariantCulture))
				.Append(";entry=").Append(this.EntryC)
				.Append(";bossc=").Append(this.BossC)
				.Append(";boss=").Append(this.Boss)
				.Append(";state=").Append(this.State)
				.Append(";arena=").Append(this.ArenaLook);
			s.Append(";cells=").Append(string.Join("|", this.Cells.Select(x => x.C + "," + x.R + "," + x.Room)));
			s.Append(";aff=").Append(string.Join("|", this.Affixes.Select(a => a.Id + "," + a.Tier + "," + HallMap.F(a.Roll))));
			return s.ToString();
		}

		public static HallMap Decode(string s) {
			if (string.IsNullOrEmpty(s)) {
				return null;
			}

			// SchemaRead starts at 1, so a string with no "v" key is read as a v1 map.
			var m = new HallMap { SchemaRead = 1 };
			try {
				foreach (var part in s.Split(';')) {
					int eq = part.IndexOf('=');
					// Parts with no '=' or an empty key are skipped, and unknown keys fall through
					// the switch, so extra fields are ignored.
					if (eq <= 0) {
						continue;
					}

					string k = part.Substring(0, eq), v = part.Substring(eq + 1);
					switch (k) {
						case "v": m.SchemaRead = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "id": m.Id = v; break;
						case "gate": m.Gate = v; break;
						case "biome": m.Biome = (Halls.Theme)int.Parse(v, CultureInfo.InvariantCulture); break;
						case "lvl": m.Level = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "seed": m.Seed = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "w": m.W = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "h": m.H = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "mask": m.Mask = ulong.Parse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture); break;
						case "entry": m.EntryC = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "bossc": m.BossC = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "boss": m.Boss = v; break;
						case "arena": m.ArenaLook = v; break;
						case "state": m.State = int.Parse(v, CultureInfo.InvariantCulture); break;
						case "cells":
							// Empty entries are dropped, so "cells=" yields no cells; an entry
							// with fewer than three comma fields is skipped, and fields past the
							// third are ignored.
							foreach (var cell in v.Split(new[] {'|'}, StringSplitOptions.RemoveEmptyEntries)) {
								string[] t = cell.Split(',');
								if (t.Length >= 3) {
									m.Cells.Add(new MapCell { C = int.Parse(t[0], CultureInfo.InvariantCulture), R = int.Parse(t[1], CultureInfo.InvariantCulture), Room = t[2] });
								}
							}

							break;
						case "aff":
							foreach (var a in v.Split(new[] {'|'}, StringSplitOptions.RemoveEmptyEntries)) {
								string[] t = a.Split(',');
								if (t.Length >= 3) {
									m.Affixes.Add(new MapAffix {
										Id = t[0],
										Tier = int.Parse(t[1], CultureInfo.InvariantCulture),
										Roll = float.Parse(t[2], CultureInfo.InvariantCulture)
									});
								}
							}

							break;
					}
				}
			} catch (Exception e) {
				// Any parse failure anywhere discards the whole map: a warning is logged and null
				// is returned, as for null or empty input.
				Plugin.Log?.LogWarning("[Чертоги/карты] карта не читается: " + e.Message);
				return null;
			}

			return m;
		}
	}
}
