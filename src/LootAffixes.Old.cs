/*
 * Defines the affixes that jewels and unique items can carry, keeps them in a registry keyed by
 * id, and rolls, stores, reads and rerolls their values. Each Def registers itself through Add
 * while the static fields initialize. The static constructor then maps unique prefab names to
 * UniqueDef entries, most of which build their rows in code. EnsureRolled picks rows from
 * Loot.UniqueItems or from that map, puts prefixes before suffixes, encodes them under Key in the
 * item's custom data and stamps the item. Two Harmony postfixes call it, one when an ItemDrop
 * wakes and one when Inventory.AddItem creates an item; Of and Decode read the rows back, and
 * RerollValues rewrites them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;

/// <summary>
/// Jewel and unique item affixes. Rolled values travel in the item as a plain
/// "id=value@ref" string list under one custom-data key, no serializer.
/// </summary>
public static class LootAffixes
{
	/// <summary>
	/// Rows are sorted by the integer value of this enum, so Prefix (0) always comes before Suffix
	/// (1); reordering the members would flip every rolled item's row order.
	/// </summary>
	public enum Slot
	{
		Prefix,
		Suffix
	}

	/// <summary>
	/// One value band of a Def. RollValue picks a band by Weight and then a value inside it; a
	/// negative Weight counts as 0.
	/// </summary>
	public sealed class Tier
	{
		public float Min;
		public float Max;
		public int Weight = 100;
	}

	/// <summary>
	/// One affix kind. Text is a format template whose {0} receives either the number or, for the
	/// ref flags below, a name built from Rolled.Ref.
	/// </summary>
	public sealed class Def
	{
		public string Id;
		public Slot Place;

		/// <summary>The one line that names the roll, "{0}" the value.</summary>
		public string Text;

		/// <summary>
		/// When true, Num prints the value rounded to an integer and RollValue returns whole
		/// numbers only.
		/// </summary>
		public bool Whole = true;
		public int Weight = 100;
		public Tier[] Tiers;

		/// <summary>
		/// Formats with the invariant culture, so tooltips read the same under any locale: Whole
		/// turns 24.6 into "25", otherwise 0.5 prints as "0.5".
		/// </summary>
		private string Num(float v)
		{
			if (!Whole) return v.ToString("0.##", CultureInfo.InvariantCulture);
			return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>The tooltip's "(lo-hi)" for the tier the value lies in; "" when there is no band to print.</summary>
		private string Range(float v)
		{
			// The tiers are checked in order with a 0.001 tolerance on both ends, and the first
			// match wins. A one-point tier such as JewelRadius's 2–2 prints nothing.
			if (Tiers == null) return "";
			foreach (var t in Tiers)
			{
				if (v >= t.Min - 0.001f && v <= t.Max + 0.001f)
				{
					if (Mathf.Approximately(t.Min, t.Max)) return "";
					return "<color=#FFFFFF>(" + Num(t.Min) + "-" + Num(t.Max) + ")</color>";
				}
			}
			return "";
		}

		/// <summary>
		/// Returns its argument unchanged; both Shown values and theme titles pass through it.
		/// </summary>
		private static string Rolls(string word) => word;

		/// <summary>
		/// Shown, when set, replaces both the number and the range, so a Def with Shown never
		/// prints "(lo-hi)". Example: JewelSmallEffect at 60 with ranges set puts "60" followed by
		/// the white "(25-100)" into {0}.
		/// </summary>
		public string Line(float v, bool ranges = false)
		{
			return string.Format(Wiki.Live(L.Id("affix." + Id, Text)), Shown != null ? Rolls(Shown(v)) : Num(v) + (ranges ? Range(v) : ""));
		}

		/// <summary>A rolled line: a path by name, a stat by its text, a node by its title,
		/// a theme by its category's name, everything else the number.</summary>
		public string Line(Rolled r, bool ranges = false)
		{
			// The flags are tested in this order and only the first one that is set is used; these
			// four branches ignore ranges and skip Wiki.Live. A null r falls through to the number
			// 0.
			if (PathRef) return string.Format(L.Id("affix." + Id, Text), PathName(r?.Ref));
			if (ModRef) return string.Format(L.Id("affix." + Id, Text), StatText.DescribeMod(ModOf(r)));
			if (NodeRef) return string.Format(L.Id("affix." + Id, Text), NodeLink(r));
			if (ThemeRef) return string.Format(L.Id("affix." + Id, Text), Rolls(ThemeTitle(r?.Ref)));
			return Line(r?.Value ?? 0, ranges);
		}

		/// <summary>
		/// Optional formatter for the value; RadiusShown is plugged in here so that a radius index
		/// shows as a size name.
		/// </summary>
		public Func<float, string> Shown;

		/// <summary>
		/// The flags decide what Rolled.Ref holds. NodeRef means a tree node id, ThemeRef a
		/// category, ModRef a "Stat|Form|subjects" string and PathRef a path key or node id.
		/// SmallNodes makes Pick leave out refs that JewelStrongMods counts as strong.
		/// </summary>
		public bool NodeRef; public bool ThemeRef; public bool ModRef; public bool PathRef; public bool SmallNodes;
	}

	/// <summary>
	/// One stored roll. Def is looked up through Find on every access and is null for an id that is
	/// not registered.
	/// </summary>
	public sealed class Rolled
	{
		public string Id;
		public float Value;
		public string Ref;
		public Def Def => Find(Id);
	}

	/// <summary>
	/// A unique's array: ordered groups, each "roll N distinct affixes from this subset, weighted".
	/// A group may ask for more than its subset holds and simply stops there.
	/// </summary>
	public sealed class UniqueDef
	{
		/// <summary>A unique whose rows are produced by code; null where only the groups apply.</summary>
		public Func<List<Rolled>> Custom;

		/// <summary>
		/// EnsureRolled walks the groups in order with one shared taken set, so an affix drawn in
		/// one group cannot be drawn again in a later group.
		/// </summary>
		public readonly List<(Def[] Pool, int Count)> Groups = new();
	}

	/// <summary>
	/// This field must stay above every Add(...) field initializer. Static initializers run in
	/// textual order, so declaring it lower would leave it null when the first Add runs.
	/// </summary>
	static readonly Dictionary<string, Def> defs = new();

	/// <summary>
	/// A later Def with the same Id replaces the earlier one in the registry. Returning d lets each
	/// field be declared and registered in one expression.
	/// </summary>
	static Def Add(Def d)
	{
		defs[d.Id] = d;
		return d;
	}

	/// <summary>
	/// A null or unknown id gives null instead of throwing.
	/// </summary>
	public static Def Find(string id) => id != null && defs.TryGetValue(id, out var d) ? d : null;

	/// <summary>
	/// Parses the ref that Ref(...) builds. Example: "DamagePct|Inc|" gives Stat.DamagePct with
	/// Form.Inc, and since the third field is empty Overs is left alone. A null ref gives a zero
	/// MaxHealthFlat mod, and a stat name that does not parse falls back to default(Stat).
	/// </summary>
	public static Mod ModOf(Rolled r)
	{
		if (r?.Ref == null) return new Mod(Stat.MaxHealthFlat, 0, false);
		var p = r.Ref.Split('|');
		var s = p.Length > 0 && Enum.TryParse(p[0], out Stat x) ? x : default;
		var mod = new Mod(s, r.Value, false);
		// A form or subject name that fails to parse is skipped. Overs is set only when at least
		// one subject parsed.
		if (p.Length > 1 && Enum.TryParse(p[1], out Form f)) mod.Form = f;
		if (p.Length > 2 && p[2].Length > 0)
		{
			var subs = new List<Subject>();
			foreach (var q in p[2].Split(','))
				if (Enum.TryParse(q, out Subject z)) subs.Add(z);
			if (subs.Count > 0) mod.Overs = subs.ToArray();
		}
		return mod;
	}

	/// <summary>A path by its key, or by a node id resolved through the node's branch.</summary>
	public static TreePaths.Def PathOf(string r)
	{
		// A null key returns whatever TreePaths.Find gave, without consulting the node table.
		// Otherwise a node id is mapped to the first path whose Sector equals that node's Branch,
		// or null.
		var d = TreePaths.Find(r);
		if (d != null || r == null) return d;
		if (!Tree.Nodes.TryGetValue(r, out var n)) return null;
		return TreePaths.All.Find(x => x.Sector == n.Branch);
	}

	/// <summary>A path's name in its own colour; the raw ref when it names nothing.</summary>
	static string PathName(string r)
	{
		// An unresolved ref is shown raw, and a null one as "?".
		var p = PathOf(r);
		return p != null ? "<color=#" + p.Hex + ">" + p.Shown + "</color>" : r ?? "?";
	}

	/// <summary>
	/// Builds the string ModOf parses. With no subjects the third field is empty:
	/// Ref(Stat.MaxHealthFlat) is "MaxHealthFlat|Native|". Enum names round-trip through
	/// Enum.TryParse. Encode joins rows with ';', so a ref must never contain ';'.
	/// </summary>
	static string Ref(Stat s, Form f = Form.Native, params Subject[] subs)
		=> s + "|" + f + "|" + string.Join(",", Array.ConvertAll(subs, x => x.ToString()));

	/// <summary>A node's title out of the tree data; the id itself when the node is not there.</summary>
	static string NodeTitle(string id) => id != null && Tree.Nodes.TryGetValue(id, out var n) ? JewelReveal.SourceTitle(n) : id ?? "?";

	/// <summary>A node's title as a hover link whose text is what the node gives.</summary>
	static string NodeLink(Rolled r)
	{
		// For an id that is not in the tree, the plain title (the id itself) comes back without a
		// link.
		string t = NodeTitle(r?.Ref);
		if (r?.Ref == null || !Tree.Nodes.ContainsKey(r.Ref)) return t;
		// The wiki entry is keyed "node:"+id. Its body is what the node gives, or the title when
		// NodeGives returns nothing.
		string ct = "node:" + r.Ref, give = NodeGives(r);
		Wiki.Ensure(ct, t, string.IsNullOrEmpty(give) ? t : give);
		return Wiki.Wrap(ct, t);
	}

	/// <summary>A node rolled into a jewel, expanded: the node's own text, then each of its options
	/// on its own line. Empty when the node is not there.</summary>
	public static string NodeGives(Rolled r)
	{
		// Only rows whose Def has NodeRef and whose ref names an existing node are expanded.
		if (r?.Def == null || !r.Def.NodeRef || r.Ref == null || !Tree.Nodes.TryGetValue(r.Ref, out var n)) return "";
		// The node's Description is used only when the node has Mods; otherwise the text starts
		// empty.
		var sb = new StringBuilder(n.Mods != null ? n.Description : "");
		if (n.Options != null)
			foreach (var o in n.Options)
			{
				if (sb.Length > 0) sb.Append('\n');
				// Line breaks inside an option's mod text become "; ", so each option stays on one
				// line.
				string s = StatText.DescribeAll(o.Mods).Replace("\n", "; ");
				sb.Append(o.Title).Append(string.IsNullOrEmpty(s) ? "" : ": " + s); // one line per option, its text after its title
			}
		return sb.ToString();
	}

	/// <summary>The value is a radius index, shown by name.</summary>
	public static string RadiusShown(float v)
	{
		// The index is clamped into the RadiusNames range: 2 gives "Large", 5 clamps to 3 ("Very
		// Large") and -1 to 0 ("Small").
		int i = Mathf.Clamp(Mathf.RoundToInt(v), 0, RadiusNames.Length - 1);
		return L.Id("affix.radius." + i, RadiusNames[i]);
	}

	/// <summary>
	/// An empty or null category shows as "?".
	/// </summary>
	static string ThemeTitle(string cat) => !string.IsNullOrEmpty(cat) ? L.Id("cat." + cat, cat) : "?";

	/// <summary>
	/// Draws one pool entry uniformly and a value inside its bounds. The pool must hold at least
	/// one entry.
	/// </summary>
	static Rolled Pick(Def d, (string Ref, float Min, float Max)[] pool)
	{
		if (d.SmallNodes)
		{
			// The filtered pool is used only when it is not empty, so a pool made entirely of
			// strong refs still rolls.
			var light = Array.FindAll(pool, x => !JewelStrongMods.IsStrongRef(x.Ref));
			if (light.Length > 0) pool = light;
		}
		var e = pool[UnityEngine.Random.Range(0, pool.Length)];
		float v = UnityEngine.Random.Range(e.Min, e.Max);
		// Rounding follows the entry's Max. A Max of 1.5 or more gives an integer (ShieldFlat 2–4
		// gives 2, 3 or 4). Below 0.1 it keeps three decimals (DamagePct 0.02–0.04 can give
		// 0.031), and otherwise two (AttrMight 0.2–0.3 can give 0.27).
		float scale = e.Max < 0.1f ? 1000f : 100f;
		v = e.Max >= 1.5f ? Mathf.Round(v) : Mathf.Round(v * scale) / scale;
		return new Rolled { Id = d.Id, Value = v, Ref = e.Ref };
	}

	/// <summary>
	/// Unlike HasUniqueRows, this also counts Loot.UniqueGear prefabs and treats a null prefab as
	/// false.
	/// </summary>
	public static bool HasUnique(string prefab)
		=> prefab != null && (uniques.ContainsKey(prefab) || Loot.UniqueItems.Find(prefab) != null || Loot.UniqueGear.Find(prefab) != null);

	/// <summary>
	/// Registers a unique that has groups and no Custom, replacing any entry already stored for
	/// that prefab.
	/// </summary>
	public static void Unique(string prefab, params (Def[] Pool, int Count)[] groups)
	{
		var u = new UniqueDef();
		u.Groups.AddRange(groups);
		uniques[prefab] = u;
	}

	/// <summary>
	/// Both arrays hold four entries, so an index clamped for RadiusNames is also in range for
	/// RadiusUnits.
	/// </summary>
	public static readonly string[] RadiusNames = { "Small", "Medium", "Large", "Very Large" };
	public static readonly float[] RadiusUnits = { 400, 500, 600, 750 };

	/// <summary>
	/// The only tier is 2–2, so the value is always 2, shown as "Large", and no range is printed.
	/// </summary>
	public static readonly Def JewelRadius = Add(new Def
	{
		Id = "jewel.radius", Place = Slot.Prefix, Text = "Affects Passives in {0} Radius",
		Tiers = new[] { new Tier { Min = 2, Max = 2 } },
		Shown = RadiusShown,
	});
	public static readonly Def JewelSmallEffect = Add(new Def
	{
		Id = "jewel.small-effect", Place = Slot.Suffix, Text = "{0}% increased Effect of Small Passives in Radius",
		Tiers = new[] { new Tier { Min = 25, Max = 100 } },
	});
	public static readonly Def JewelNotableEffect = Add(new Def
	{
		Id = "jewel.notable-effect", Place = Slot.Suffix, Text = "{0}% increased Effect of Notable Passives in Radius",
		Tiers = new[] { new Tier { Min = 25, Max = 100 } },
	});
	/// <summary>
	/// For this and the other 0–0 defs the value carries nothing; the roll lives in Rolled.Ref.
	/// </summary>
	public static readonly Def JewelAddsNode = Add(new Def
	{
		Id = "jewel.adds-node", Place = Slot.Suffix, Text = "Adds {0}", NodeRef = true,
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def JewelRiftTo = Add(new Def
	{
		Id = "jewel.rift-to",
		Place = Slot.Suffix,
		Text = "Gazes through the worlds to {0}, and the way opens",
		NodeRef = true,
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def JewelTheme = Add(new Def
	{
		Id = "jewel.theme", Place = Slot.Suffix, Text = "Passives in Radius can become {0} Passives", ThemeRef = true,
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def JewelFreeAround = Add(new Def
	{
		Id = "jewel.free-around", Place = Slot.Suffix, NodeRef = true,
		Text = "Passives in Radius of {0} can be Allocated without being connected to your tree",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def AllocatesNode = Add(new Def
	{
		Id = "allocates-node", Place = Slot.Suffix, Text = "Allocates {0}", NodeRef = true,
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def PathStat = Add(new Def
	{
		Id = "jewel.path-stat", Place = Slot.Suffix, ModRef = true,
		Text = "{0} per allocated passive on the path from this socket to your start",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def ChoirSmall = Add(new Def
	{
		Id = "jewel.choir-small", Place = Slot.Prefix,
		Text = "Small Passives in Radius grant their effects without being allocated",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def ChoirNotable = Add(new Def
	{
		Id = "jewel.choir-notable", Place = Slot.Suffix,
		Text = "Notable Passives, Mastery Notables and Masteries in Radius are switched off",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def HuginGain = Add(new Def
	{
		Id = "jewel.hugin-gain", Place = Slot.Prefix,
		Text = "If no Notable Passives are Allocated in Radius, when you kill a Rare or Unique monster, you gain one of its Modifiers for 20 seconds",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def HearthKept = Add(new Def
	{
		Id = "jewel.hearth-kept", Place = Slot.Prefix,
		Text = "If no Notable Passives are Allocated in Radius, burning, getting wet, cold and damage do not switch off your Comfort",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def FlameSpirit = Add(new Def
	{
		Id = "jewel.flame-spirit", Place = Slot.Prefix,
		Text = "If no Notable Passives are Allocated in Radius, your Ignites deal Spirit damage instead of Fire damage",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def WinterDebt = Add(new Def
	{
		Id = "jewel.winter-debt", Place = Slot.Prefix,
		Text = "If no Notable Passives are Allocated in Radius, {winter-debt.share} of Damage from Enemy Hits against you is dealt to you evenly over {winter-debt.seconds} seconds instead",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def ThroneLone = Add(new Def
	{
		Id = "jewel.throne-lone",
		Place = Slot.Prefix,
		Text = "If no Notable Passives are Allocated in Radius, you can have only {empty-throne.limit} summoned Skeleton. It deals ×{=1 + empty-throne.damage-more} Damage, has ×{=1 + empty-throne.health-more} Health and counts as your Companion",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def OathWear = Add(new Def
	{
		Id = "jewel.oath-wear",
		Place = Slot.Prefix,
		Text = "If no Notable Passives are Allocated in Radius, your Endurance also reduces the durability your Equipment loses from incoming damage",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def SkeletonArchers = Add(new Def
	{
		Id = "jewel.skeleton-archers",
		Place = Slot.Prefix,
		Text = "All your summoned Skeletons become Skeleton Archers",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def SkeletonMages = Add(new Def
	{
		Id = "jewel.skeleton-mages",
		Place = Slot.Prefix,
		Text = "All your summoned Skeletons become Skeleton Mages that cast Fireballs",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def HelTribute = Add(new Def
	{
		Id = "unique.hel-tribute", Place = Slot.Prefix,
		Text = "When you kill a Rare monster, you gain its Modifiers for 60 seconds",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	/// <summary>
	/// The 1–3 tier matches the static constructor's Random.Range(1, 4), whose integer form
	/// excludes its upper bound.
	/// </summary>
	public static readonly Def MeadSlots = Add(new Def
	{
		Id = "unique.mead-slots", Place = Slot.Prefix,
		Text = "+{0} mead slots whose meads are drunk automatically",
		Tiers = new[] { new Tier { Min = 1, Max = 3 } },
	});
	/// <summary>
	/// Duration and potency are fixed at 25. CompleteKvasir adds either one back when a belt lacks
	/// it.
	/// </summary>
	public static readonly Def KvasirMeadDuration = Add(new Def
	{
		Id = "unique.kvasir-duration", Place = Slot.Prefix,
		Text = "{0}% increased duration of meads in belt slots",
		Tiers = new[] { new Tier { Min = 25, Max = 25 } },
	});
	public static readonly Def KvasirMeadPotency = Add(new Def
	{
		Id = "unique.kvasir-potency", Place = Slot.Suffix,
		Text = "{0}% increased potency of meads in belt slots",
		Tiers = new[] { new Tier { Min = 25, Max = 25 } },
	});
	/// <summary>
	/// The number is printed after a literal "-" in Text, so the stored value stays positive: 30 to
	/// 50 from Random.Range(30, 51).
	/// </summary>
	public static readonly Def AllResistMinus = Add(new Def
	{
		Id = "unique.all-resist", Place = Slot.Suffix,
		Text = "-{0}% to all Resistances",
		Tiers = new[] { new Tier { Min = 30, Max = 50 } },
	});
	/// <summary>
	/// Ref holds a path key, chosen in the static constructor from the paths other than
	/// TreePaths.Chosen.
	/// </summary>
	public static readonly Def ExtraStart = Add(new Def
	{
		Id = "jewel.extra-start", Place = Slot.Suffix, PathRef = true,
		Text = "You can allocate passives from the starting point of the {0} path",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	/// <summary>
	/// The value is drawn in the static constructor between 0.03 and 0.05 and rounded to three
	/// decimals; Ref is the stat string from CrownStat.
	/// </summary>
	public static readonly Def CrownShare = Add(new Def
	{
		Id = "jewel.crown-share", Place = Slot.Prefix, ModRef = true,
		Text = "{0} per Dead Crown Shard set into the tree, this one included",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	/// <summary>
	/// The value is a radius index drawn from 1 to 3, so it shows as Medium, Large or Very Large
	/// and never Small.
	/// </summary>
	public static readonly Def RingRadius = Add(new Def
	{
		Id = "jewel.ring", Place = Slot.Prefix,
		Text = "Passives in a {0} Ring around this socket can be Allocated without being connected to your tree",
		Shown = RadiusShown,
		Tiers = new[] { new Tier { Min = 1, Max = 3 } },
	});
	public static readonly Def RingResist = Add(new Def
	{
		Id = "jewel.ring-resist", Place = Slot.Suffix,
		Text = "-{0}% to Fire, Cold and Lightning Resistance",
		Tiers = new[] { new Tier { Min = 5, Max = 15 } },
	});
	/// <summary>
	/// SmallNodes makes Pick prefer entries of TearSmallPool that are not strong refs.
	/// </summary>
	public static readonly Def TearSmall = Add(new Def
	{
		Id = "jewel.tear-small", Place = Slot.Prefix, ModRef = true, SmallNodes = true,
		Text = "Allocated Small Passives in Radius also grant {0}",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	public static readonly Def TearNotable = Add(new Def
	{
		Id = "jewel.tear-notable", Place = Slot.Suffix, ModRef = true,
		Text = "Allocated Notable Passives in Radius also grant {0}",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});
	/// <summary>
	/// Values 0 to 100 come from Random.Range(0, 101).
	/// </summary>
	public static readonly Def CorruptMagicEffect = Add(new Def
	{
		Id = "jewel.corrupt-magic-effect", Place = Slot.Suffix,
		Text = "{0}% increased Effect of Jewel Socket Passive Skills containing Corrupted Magic Jewels",
		Tiers = new[] { new Tier { Min = 0, Max = 100 } },
	});
	/// <summary>
	/// The whole line is the mod's own description, since Text is only "{0}".
	/// </summary>
	public static readonly Def UniqueStat = Add(new Def
	{
		Id = "unique.stat", Place = Slot.Suffix, ModRef = true,
		Text = "{0}",
		Tiers = new[] { new Tier { Min = 0, Max = 0 } },
	});

	/// <summary>
	/// Pick draws from this pool for the TrailOfTheFirstAntler row. Most Max values fall below 1.5
	/// and keep two decimals; the entries with Max 2 round to 1 or 2.
	/// </summary>
	static readonly (string Ref, float Min, float Max)[] PathPool =
	{
		(Ref(Stat.AttrMight), 0.2f, 0.3f),
		(Ref(Stat.AttrFinesse), 0.2f, 0.3f),
		(Ref(Stat.AttrSpirit), 0.2f, 0.3f),
		(Ref(Stat.MaxHealthFlat), 1f, 2f),
		(Ref(Stat.MaxStaminaFlat), 0.25f, 0.4f),
		(Ref(Stat.MaxEitrFlat), 1f, 2f),
		(Ref(Stat.ShieldFlat), 1f, 2f),
		(Ref(Stat.ArmorFlat), 0.15f, 0.25f),
		(Ref(Stat.EvasionRating), 0.225f, 0.375f),
		(Ref(Stat.SteadfastThresholdFlat), 1f, 2f),
	};

	/// <summary>
	/// The flat entries have Max of 1.5 or more and roll whole numbers. The percentage entries sit
	/// below 0.1 and keep three decimals.
	/// </summary>
	static readonly (string Ref, float Min, float Max)[] TearSmallPool =
	{
		(Ref(Stat.MaxHealthFlat), 3f, 5f),
		(Ref(Stat.MaxStaminaFlat), 3f, 5f),
		(Ref(Stat.MaxEitrFlat), 3f, 5f),
		(Ref(Stat.ShieldFlat), 2f, 4f),
		(Ref(Stat.ArmorFlat), 2f, 4f),
		(Ref(Stat.DamagePct, Form.Inc), 0.02f, 0.04f),
		(Ref(Stat.AttackSpeedPct, Form.Inc), 0.01f, 0.015f),
		(Ref(Stat.CritChance, Form.Inc), 0.04f, 0.06f),
	};

	static readonly (string Ref, float Min, float Max)[] TearNotablePool =
	{
		(Ref(Stat.GainAsExtra, Form.Native, Subject.Poison), 0.03f, 0.05f),
		(Ref(Stat.GainAsExtra, Form.Native, Subject.Fire), 0.03f, 0.05f),
		(Ref(Stat.GainAsExtra, Form.Native, Subject.Frost), 0.03f, 0.05f),
		(Ref(Stat.GainAsExtra, Form.Native, Subject.Lightning), 0.03f, 0.05f),
		(Ref(Stat.DamagePct, Form.Inc), 0.06f, 0.1f),
		(Ref(Stat.CritDamagePct), 0.06f, 0.1f),
		(Ref(Stat.MaxHealthPct, Form.Inc), 0.02f, 0.03f),
		(Ref(Stat.AilmentBuildPct, Form.Inc, Subject.Ailment), 0.1f, 0.15f),
	};

	/// <summary>
	/// Maps each crown shard prefab to the stat ref its single CrownShare row carries; the static
	/// constructor builds one UniqueDef per entry.
	/// </summary>
	static readonly Dictionary<string, string> CrownStat = new()
	{
		["PT_Jewel_DeadCrownFlesh"] = Ref(Stat.MaxHealthPct, Form.Inc),
		["PT_Jewel_DeadCrownBreath"] = Ref(Stat.MaxStaminaPct, Form.Inc),
		["PT_Jewel_DeadCrownSpirit"] = Ref(Stat.MaxEitrPct, Form.Inc),
		["PT_Jewel_DeadCrownVeil"] = Ref(Stat.ShieldPct, Form.Inc),
	};

	/// <summary>
	/// Maps prefab name to UniqueDef. It is filled by the static constructor, which runs only after
	/// every field initializer above, including all the Add calls.
	/// </summary>
	static readonly Dictionary<string, UniqueDef> uniques = new();

	/// <summary>
	/// Each entry registers in defs like the single fields above, with a 10–20 whole-number tier.
	/// </summary>
	public static readonly Def[] WombPenalties =
	{
		Add(new Def
		{
			Id = "jewel.womb-damage", Place = Slot.Suffix, Text = "{0}% less Damage",
			Tiers = new[] { new Tier { Min = 10, Max = 20 } },
		}),
		Add(new Def
		{
			Id = "jewel.womb-defences", Place = Slot.Suffix, Text = "{0}% less Armour, Evasion Rating and Rune Shield",
			Tiers = new[] { new Tier { Min = 10, Max = 20 } },
		}),
		Add(new Def
		{
			Id = "jewel.womb-health", Place = Slot.Suffix, Text = "{0}% less Maximum Health",
			Tiers = new[] { new Tier { Min = 10, Max = 20 } },
		}),
		Add(new Def
		{
			Id = "jewel.womb-eitr", Place = Slot.Suffix, Text = "{0}% less Maximum Eitr",
			Tiers = new[] { new Tier { Min = 10, Max = 20 } },
		}),
		Add(new Def
		{
			Id = "jewel.womb-speed", Place = Slot.Suffix, Text = "{0}% less Movement Speed",
			Tiers = new[] { new Tier { Min = 10, Max = 20 } },
		}),
		Add(new Def
		{
			Id = "jewel.womb-stamina", Place = Slot.Suffix, Text = "{0}% less Maximum Stamina",
			Tiers = new[] { new Tier { Min = 10, Max = 20 } },
		}),
	};

	/// <summary>
	/// The custom-data key for the encoded rows. Its mere presence, even with an empty string,
	/// marks the item as rolled for Rolled_.
	/// </summary>
	public const string Key = "pt.loot";

	/// <summary>
	/// Kept apart from UnityEngine.Random and seeded from a fresh Guid hash. RandomKeystone locks
	/// it around Next because System.Random is not thread-safe.
	/// </summary>
	static readonly System.Random keystoneRng = new System.Random(Guid.NewGuid().GetHashCode());

	/// <summary>
	/// When a Custom delegate returns null, EnsureRolled stops before writing Key. The item stays
	/// unmarked, so a later EnsureRolled call can try again.
	/// </summary>
	static LootAffixes()
	{
		uniques["PT_Jewel_WombOfCorruption"] = new UniqueDef { Custom = WombOfCorruption.Roll };
		uniques["PT_Jewel_BarrowVolley"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = SkeletonArchers.Id } } };
		uniques["PT_Jewel_SeidrOfTheSilent"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = SkeletonMages.Id } } };
		uniques["PT_Jewel_WhisperOfNiflheim"] = new UniqueDef
		{
			Custom = () =>
			{
				// No eligible keystone means no row at all, so the item is left unrolled.
				string keystone = RandomKeystone();
				if (keystone == null) return null;
				return new List<Rolled> { new Rolled { Id = JewelFreeAround.Id, Value = 0, Ref = keystone } };
			}
		};
		uniques["PT_Jewel_HeartOfFallenRunes"] = new UniqueDef
		{
			Custom = () =>
			{
				var themes = FallenRunes.Themes();
				if (themes.Count == 0) return null;
				var rows = new List<Rolled>();
				// The three themes are drawn with replacement, so the same category can appear
				// more than once.
				for (int i = 0; i < 3; i++)
					rows.Add(new Rolled { Id = JewelTheme.Id, Value = 0, Ref = themes[UnityEngine.Random.Range(0, themes.Count)] });
				return rows;
			}
		};
		uniques["PT_Jewel_TrailOfTheFirstAntler"] = new UniqueDef { Custom = () => new List<Rolled> { Pick(PathStat, PathPool) } };
		uniques["PT_Jewel_ChoirOfTheUnburied"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = ChoirSmall.Id }, new Rolled { Id = ChoirNotable.Id } } };
		uniques["PT_Jewel_HuginsMemory"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = HuginGain.Id } } };
		uniques["PT_Jewel_WanderingHearth"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = HearthKept.Id } } };
		uniques["PT_Jewel_FlameWithoutABurial"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = FlameSpirit.Id } } };
		uniques["PT_Jewel_WintersDebt"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = WinterDebt.Id } } };
		uniques["PT_Jewel_EmptyThrone"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = ThroneLone.Id } } };
		uniques["PT_Jewel_OathOfIron"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = OathWear.Id } } };
		uniques["PT_BeltHelsTribute"] = new UniqueDef { Custom = () => new List<Rolled> { new Rolled { Id = HelTribute.Id } } };
		uniques["PT_BeltKvasirsBlood"] = new UniqueDef
		{
			Custom = () => new List<Rolled>
			{
				new Rolled { Id = MeadSlots.Id, Value = UnityEngine.Random.Range(1, 4) },
				new Rolled { Id = KvasirMeadDuration.Id, Value = 25 },
				new Rolled { Id = KvasirMeadPotency.Id, Value = 25 },
				new Rolled { Id = AllResistMinus.Id, Value = UnityEngine.Random.Range(30, 51) },
			}
		};
		uniques["PT_Jewel_HeartOfTheMountainMother"] = new UniqueDef
		{
			Custom = () =>
			{
				// The player's chosen path is left out unless it is the only one, in which case
				// every path is eligible.
				var paths = TreePaths.All.FindAll(d => !ReferenceEquals(d, TreePaths.Chosen));
				if (paths.Count == 0) paths = TreePaths.All;
				return new List<Rolled> { new Rolled { Id = ExtraStart.Id, Ref = paths[UnityEngine.Random.Range(0, paths.Count)].Key } };
			}
		};
		foreach (var e in CrownStat)
		{
			// Each closure keeps its own entry's stat ref.
			string stat = e.Value;
			uniques[e.Key] = new UniqueDef
			{
				Custom = () => new List<Rolled>
				{
					new Rolled { Id = CrownShare.Id, Ref = stat, Value = Mathf.Round(UnityEngine.Random.Range(0.03f, 0.05f) * 1000f) / 1000f }
				}
			};
		}
		uniques["PT_Jewel_CircletOfEmeraldFlame"] = new UniqueDef
		{
			Custom = () => new List<Rolled>
			{
				new Rolled { Id = RingRadius.Id, Value = UnityEngine.Random.Range(1, 4) },
				new Rolled { Id = RingResist.Id, Value = UnityEngine.Random.Range(5, 16) },
			}
		};
		uniques["PT_Jewel_TearOfTheMistMother"] = new UniqueDef
		{
			Custom = () => new List<Rolled> { new Rolled { Id = CorruptMagicEffect.Id, Value = UnityEngine.Random.Range(0, 101) } }
		};
		uniques["PT_Jewel_AmberOfTheFirstRoot"] = new UniqueDef
		{
			Custom = () => new List<Rolled> { Pick(TearSmall, TearSmallPool), Pick(TearNotable, TearNotablePool) }
		};
		// The weights are both 100, so each effect is a 50/50 pick, and RollValue gives a whole
		// number from 25 to 100.
		Unique("PT_Jewel_HeartOfElderRunes", (new[] { JewelSmallEffect, JewelNotableEffect }, 1));
		uniques["PT_Jewel_EyeBetweenWorlds"] = new UniqueDef
		{
			Custom = () =>
			{
				var targets = Rifts.Targets();
				if (targets.Count == 0) return null;
				return new List<Rolled> { new Rolled { Id = JewelRiftTo.Id, Value = 0, Ref = targets[UnityEngine.Random.Range(0, targets.Count)] } };
			}
		};
		uniques["PT_Jewel_ThreeFacesOfDelusion"] = new UniqueDef
		{
			Custom = () =>
			{
				var ids = new List<string>();
				// Only notables that are not broken, have values through JewelReveal and are not
				// reveal nodes can be chosen.
				foreach (var n in Tree.Nodes.Values)
					if (n.Size == NodeSize.Notable && !n.Broken && JewelReveal.ValuesOf(n).Count > 0 && !JewelReveal.IsRevealNode(n))
						ids.Add(n.Id);
				if (ids.Count == 0) return null;
				var rows = new List<Rolled>();
				// Draws without replacement by removing each picked id, so the rows are distinct;
				// fewer than three come back when fewer ids qualify.
				for (int i = 0; i < 3 && ids.Count > 0; i++)
				{
					int k = UnityEngine.Random.Range(0, ids.Count);
					rows.Add(new Rolled { Id = JewelAddsNode.Id, Value = 0, Ref = ids[k] });
					ids.RemoveAt(k);
				}
				return rows;
			}
		};
	}

	public static List<Rolled> Decode(string raw)
	{
		var rows = new List<Rolled>();
		if (string.IsNullOrEmpty(raw)) return rows;
		foreach (var part in raw.Split(';'))
		{
			int eq = part.IndexOf('=');
			// A part with no '=' or with '=' first is skipped.
			if (eq <= 0) continue;
			string val = part.Substring(eq + 1), reference = null;
			// The split is at the first '@', so everything after it, including any further '@',
			// becomes the ref.
			int at = val.IndexOf('@');
			if (at >= 0)
			{
				reference = val.Substring(at + 1);
				val = val.Substring(0, at);
			}
			// Values that fail to parse, as well as NaN and infinities, are dropped, and so are
			// ids no Def is registered under. Only well-formed rows reach callers.
			if (!float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v) || float.IsInfinity(v)) continue;
			string id = part.Substring(0, eq);
			if (Find(id) != null) rows.Add(new Rolled { Id = id, Value = v, Ref = reference });
		}
		return rows;
	}

	public static string Encode(List<Rolled> rows)
	{
		var sb = new StringBuilder();
		foreach (var r in rows)
		{
			if (sb.Length > 0) sb.Append(';');
			// The "R" format lets Decode read back exactly the same float. An empty ref is left
			// out, so it comes back from Decode as null. An empty list encodes as "".
			sb.Append(r.Id).Append('=').Append(r.Value.ToString("R", CultureInfo.InvariantCulture));
			if (!string.IsNullOrEmpty(r.Ref)) sb.Append('@').Append(r.Ref);
		}
		return sb.ToString();
	}

	public static List<Rolled> Of(ItemDrop.ItemData item)
	{
		string raw = null;
		// A null item or a missing key leaves raw null, which Decode turns into an empty list.
		if (item != null) item.m_customData?.TryGetValue(Key, out raw);
		return Decode(raw);
	}

	public static bool Rolled_(ItemDrop.ItemData item) => item?.m_customData != null && item.m_customData.ContainsKey(Key);

	/// <summary>
	/// Keystones that are broken, empty, partial through TreeRemote or reveal nodes are left out.
	/// </summary>
	public static List<string> WorkingKeystones()
	{
		var ids = new List<string>();
		foreach (var n in Tree.Nodes.Values)
			if (n.Size == NodeSize.Keystone && !n.Broken && !n.Empty && !TreeRemote.Partial(n.Id) && !JewelReveal.IsRevealNode(n))
				ids.Add(n.Id);
		// An ordinal sort makes the list order depend only on which ids qualify, not on the
		// dictionary's enumeration order.
		ids.Sort(StringComparer.Ordinal);
		return ids;
	}

	public static string RandomKeystone()
	{
		var ids = WorkingKeystones();
		if (ids.Count == 0) return null;
		lock (keystoneRng)
			return ids[keystoneRng.Next(ids.Count)];
	}

	/// <summary>
	/// Tiers must hold at least one entry, since Tiers[0] is the fallback. Example with weights 100
	/// and 50: the total is 150, and a pick of 120 becomes 20 after the first tier and -30 after
	/// the second, so the second tier is chosen. With all weights 0 the pick is 0, nothing goes
	/// below 0, and Tiers[0] is kept.
	/// </summary>
	public static float RollValue(Def d)
	{
		int total = 0;
		foreach (var t in d.Tiers) total += Mathf.Max(0, t.Weight);
		int pick = UnityEngine.Random.Range(0, Mathf.Max(1, total));
		var tier = d.Tiers[0];
		foreach (var t in d.Tiers)
		{
			pick -= Mathf.Max(0, t.Weight);
			if (pick < 0)
			{
				tier = t;
				break;
			}
		}
		float v = UnityEngine.Random.Range(tier.Min, tier.Max);
		if (!d.Whole) return v;
		// The draw covers [Min, Max+0.999] and is shifted down by 0.4999 before rounding. For
		// 25–100 that gives [24.5001, 100.4991], which rounds to every integer from 25 to 100 with
		// nearly equal width.
		return Mathf.Round(UnityEngine.Random.Range(tier.Min, tier.Max + 0.999f) - 0.4999f);
	}

	/// <summary>
	/// Affixes already in taken get no weight. When nothing with a positive weight is left the
	/// method returns null, which ends the current group early.
	/// </summary>
	static Def PickWeighted(Def[] pool, HashSet<string> taken)
	{
		int total = 0;
		foreach (var d in pool)
			if (!taken.Contains(d.Id)) total += Mathf.Max(0, d.Weight);
		if (total <= 0) return null;
		int pick = UnityEngine.Random.Range(0, total);
		foreach (var d in pool)
		{
			if (taken.Contains(d.Id)) continue;
			pick -= Mathf.Max(0, d.Weight);
			if (pick < 0) return d;
		}
		return null;
	}

	/// <summary>
	/// Unlike HasUnique, this ignores Loot.UniqueGear and rejects empty names.
	/// </summary>
	public static bool HasUniqueRows(string prefab)
		=> !string.IsNullOrEmpty(prefab) && (Loot.UniqueItems.Find(prefab) != null || uniques.ContainsKey(prefab));

	/// <summary>
	/// Returns true only when it wrote Key on this call. Unique gear goes through its own roller,
	/// and an item already carrying Key is left alone.
	/// </summary>
	public static bool EnsureRolled(ItemDrop.ItemData item, bool historical = false)
	{
		if (item?.m_dropPrefab == null) return false;
		if (Loot.UniqueGear.Is(item)) return Loot.UniqueGear.EnsureRolled(item, null);
		if (Rolled_(item)) return false;
		// With historical set, the unique is resolved from the item itself instead of its prefab
		// name.
		var unique = historical ? Loot.UniqueItems.FindFor(item) : Loot.UniqueItems.Find(item.m_dropPrefab.name);
		UniqueDef def = null;
		// A unique known to Loot.UniqueItems takes priority. Because of the short-circuit, the
		// local map is not read and def stays null, so no groups are added.
		if (unique == null && !uniques.TryGetValue(item.m_dropPrefab.name, out def)) return false;
		var rows = new List<Rolled>();
		var taken = new HashSet<string>();
		if (unique != null)
		{
			rows = Loot.UniqueItems.Roll(unique);
			if (rows == null) return false;
		}
		else if (def.Custom != null)
		{
			rows = def.Custom();
			if (rows == null) return false;
		}
		if (def != null)
			foreach (var (pool, count) in def.Groups)
				for (int i = 0; i < count; i++)
				{
					var d = PickWeighted(pool, taken);
					if (d == null) break;
					taken.Add(d.Id);
					rows.Add(new Rolled { Id = d.Id, Value = RollValue(d) });
				}
		// Sorting by Place puts prefixes first. List.Sort is not stable, so rows that share a slot
		// may change order.
		rows.Sort((a, b) => ((int)a.Def.Place).CompareTo((int)b.Def.Place));
		if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
		item.m_customData[Key] = Encode(rows);
		// A historical roll skips UniqueItems.Stamp; StampNewRules runs either way.
		Jewels.StampNewRules(item);
		if (!historical) Loot.UniqueItems.Stamp(item);
		return true;
	}

	/// <summary>
	/// Adds any missing fixed 25 duration or potency row to an already-rolled Kvasir belt and
	/// re-sorts. It returns false when both are present, and it writes Key without stamping.
	/// </summary>
	public static bool CompleteKvasir(ItemDrop.ItemData item)
	{
		if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "PT_BeltKvasirsBlood" || !Rolled_(item)) return false;
		var rows = Of(item);
		bool hasDuration = rows.Exists(r => r.Id == KvasirMeadDuration.Id);
		bool hasPotency = rows.Exists(r => r.Id == KvasirMeadPotency.Id);
		if (hasDuration && hasPotency) return false;
		if (!hasDuration) rows.Add(new Rolled { Id = KvasirMeadDuration.Id, Value = 25 });
		if (!hasPotency) rows.Add(new Rolled { Id = KvasirMeadPotency.Id, Value = 25 });
		rows.Sort((a, b) => ((int)a.Def.Place).CompareTo((int)b.Def.Place));
		item.m_customData[Key] = Encode(rows);
		return true;
	}

	public static bool Outdated(ItemDrop.ItemData item)
	{
		// The static constructor gives this prefab a single CorruptMagicEffect row, so any
		// TearSmall or TearNotable row on it makes this return true.
		if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "PT_Jewel_TearOfTheMistMother" || !Rolled_(item)) return false;
		foreach (var r in Of(item))
			if (r.Id == TearSmall.Id || r.Id == TearNotable.Id) return true;
		return false;
	}

	/// <summary>
	/// Uses a new System.Random for every call.
	/// </summary>
	public static bool Reroll(ItemDrop.ItemData item) => RerollValues(item, new System.Random());

	/// <summary>
	/// An item is legacy when its gear envelope holds a stale affix or when its unique rows fail
	/// any check below. Items without a Loot.UniqueItems entry or without rows stop before those
	/// checks.
	/// </summary>
	public static bool Legacy(ItemDrop.ItemData item)
	{
		var envelope = Loot.GearEnvelope.Of(item);
		if (envelope != null && envelope.Affixes.Exists(a => Loot.LootRoller.Stale(a))) return true;
		string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
		var rows = Of(item);
		var unique = Loot.UniqueItems.Find(prefab);
		if (unique == null || rows.Count == 0) return false;
		var kind = Jewels.Find(prefab);
		// Trail and dead-crown jewels that lack the "pt.jewel.balance532" marker count as legacy.
		if (kind != null && (prefab == "PT_Jewel_TrailOfTheFirstAntler" || kind.Family == "dead-crown")
			&& (item.m_customData == null || !item.m_customData.ContainsKey("pt.jewel.balance532")))
			return true;
		if (Loot.UniqueItems.OldRevision(item) || Loot.UniqueItems.Stale(unique, rows)) return true;
		// A row outside its range by more than 0.001 also counts as legacy.
		foreach (var r in rows)
			if (Loot.UniqueItems.TryRange(unique, r, out float lo, out float hi) && (r.Value < lo - 0.001f || r.Value > hi + 0.001f))
				return true;
		return false;
	}

	public static string Describe(ItemDrop.ItemData item, Rolled r, bool details)
	{
		string line = r.Def.Line(r);
		// Ranges are added only when details are asked for and the row is numeric. Node, theme and
		// path rows come back as their plain line.
		if (!details || r.Def.NodeRef || r.Def.ThemeRef || r.Def.PathRef) return line;
		// Without a range from UniqueItems, the Def's own tier range is used; for ModRef rows Line
		// ignores ranges entirely.
		if (!Loot.UniqueItems.TryRange(Loot.UniqueItems.FindFor(item), r, out float lo, out float hi)) return r.Def.Line(r, details);
		if (item.m_dropPrefab.name == "PT_Jewel_TrailOfTheFirstAntler" && !item.m_customData.ContainsKey("pt.jewel.balance532"))
		{
			// A Trail jewel without the marker shows doubled bounds: 0.2–0.3 appears as 0.4–0.6.
			lo *= 2f;
			hi *= 2f;
		}
		if (Mathf.Approximately(lo, hi)) return line;
		bool percent = false;
		if (r.Def.ModRef)
		{
			var mod = ModOf(r);
			var form = Attrs.Normalize(mod.Key, mod.Form).Item2;
			if (form == default) form = Attrs.NativeForm(mod.Key);
			// Bounds are printed as percentages only when the normalized form, or the stat's
			// native form when that is default, is Inc or More.
			percent = form == Form.Inc || form == Form.More;
		}
		string Fmt(float n) => StatText.Num(Mathf.Abs(n), percent);
		// Each bound is printed as its absolute value, with "−" in front when it is negative.
		return line + " <color=#FFFFFF>(" + (lo < 0f ? "−" : "") + Fmt(lo) + "–" + (hi < 0f ? "−" : "") + Fmt(hi) + ")</color>";
	}

	/// <summary>
	/// Legacy uniques get a fresh roll of every row. Other uniques keep their rows and have their
	/// values rerolled by UniqueItems. Non-unique rows are rerolled one by one.
	/// </summary>
	public static bool RerollValues(ItemDrop.ItemData item, System.Random rng)
	{
		if (item?.m_dropPrefab == null || !Rolled_(item)) return false;
		var rows = Of(item);
		if (rows.Count == 0) return false;
		bool changed;
		var unique = Loot.UniqueItems.Find(item.m_dropPrefab.name);
		bool legacy = Legacy(item);
		if (unique != null && legacy)
		{
			var fresh = Loot.UniqueItems.Roll(unique);
			if (fresh == null || fresh.Count == 0) return false;
			rows = fresh;
			changed = true;
		}
		else if (unique != null)
		{
			changed = Loot.UniqueItems.RerollValues(unique, rows, rng);
		}
		else
		{
			changed = false;
			foreach (var r in rows)
			{
				var d = r.Def;
				// Node, theme and mod rows keep their values; any other row with tiers gets a new
				// RollValue.
				if (d?.Tiers != null && d.Tiers.Length != 0 && !d.NodeRef && !d.ThemeRef && !d.ModRef)
				{
					r.Value = RollValue(d);
					changed = true;
				}
			}
		}
		// Nothing is written or stamped unless some value changed. ItemAffixes.Invalidate runs
		// last, after the new encoding is stored.
		if (!changed) return false;
		item.m_customData[Key] = Encode(rows);
		if (legacy) Jewels.StampNewRules(item);
		Loot.UniqueItems.Stamp(item);
		ItemAffixes.Invalidate(item);
		return true;
	}

	[HarmonyPatch(typeof(ItemDrop), "Awake")]
	static class OnWorld
	{
		/// <summary>
		/// Runs after every ItemDrop.Awake.
		/// </summary>
		static void Postfix(ItemDrop __instance)
		{
			try
			{
				if (!EnsureRolled(__instance.m_itemData)) return;
				var view = __instance.GetComponent<ZNetView>();
				// The item is saved only when rows were just written and this peer owns a valid
				// ZNetView.
				if (view != null && view.IsValid() && view.IsOwner()) __instance.Save();
			}
			catch (Exception e)
			{
				// Failures go to LogOnce.Say instead of propagating out of Awake.
				LogOnce.Say("[Аффиксы]", "ролл на земле: " + e.Message, true);
			}
		}
	}

	[HarmonyPatch]
	static class OnCreate
	{
		/// <summary>
		/// Resolves the exact ten-parameter AddItem overload that returns ItemDrop.ItemData.
		/// </summary>
		static MethodBase Door => GameMethods.Exact(typeof(Inventory), "AddItem",
			new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) },
			typeof(ItemDrop.ItemData));

		/// <summary>
		/// When that overload is not found, Prepare returns false and Harmony skips this patch.
		/// </summary>
		static bool Prepare() => Door != null;

		static MethodBase TargetMethod() => Door;

		static void Postfix(ItemDrop.ItemData __result)
		{
			// Every item created through that overload is rolled at once; items already carrying
			// Key are left as they are.
			if (__result != null) EnsureRolled(__result);
		}
	}
}
