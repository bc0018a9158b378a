/*
 * Helpers for the strike-and-break traits. They read a creature's fuse bits from its ZDO and test
 * them against the mask of the fuses this class handles. The cue constants 100 to 119 keep these
 * cues apart from other classes' cue numbers.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
	public static partial class RarityMods4
	{
		public static partial class Strikes
		{
			private static long mine;
			internal static int Clangs;
			internal static int Rebounds;
			internal static int Executions;
			internal static int Gulps;
			internal static int Breaks;
			internal static int Streams;
			private static float nextClang;

			private const string Rpc = "PT_ModStrikes_v1";

			private const int FrenzyUp = 1;
			private const int FrenzyOff = 2;

			/// <summary>Where this class's cue numbers begin.</summary>
			public const int FirstCue = 100;

			public const int CueClang = 100;
			public const int CueRebound = 101;
			public const int CueBreak = 102;
			public const int CueGulp = 103;
			public const int LastCue = 119;

			private static ZRoutedRpc rpcOn;
			private static bool broke;

			private static long Mine
			{
				get
				{
					// The mask is built on the first read by OR-ing the bit of each fuse in
					// BuiltHere, and is reused after that.
					if (mine == 0)
					{
						foreach (RarityFusion.Fuse f in BuiltHere)
						{
							mine |= RarityFusion.Of(f).Bit;
						}
					}
					return mine;
				}
			}

			private static long Worn(Character c)
			{
				ZNetView nv = c != null ? c.m_nview : null;
				if (nv == null || !nv.IsValid())
				{
					return 0;
				}
				// Masking leaves only this class's fuses, so a creature with no valid view, or
				// with only other fuses, yields 0 and Wears is false for everything.
				return nv.GetZDO().GetLong(FuseKey, 0L) & Mine;
			}

			private static bool Wears(long word, RarityFusion.Fuse id)
			{
				return (word & RarityFusion.Of(id).Bit) != 0;
			}
		}
	}
}
