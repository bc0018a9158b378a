/*
 * Describes one gem and provides the chained setup calls that fill it in. Each setter records its
 * value and returns the same instance, so a whole definition can be written as one chain.
 * Parameters enter through Num. The wrappers Drawback, Benefit, Count and Span call Num and also
 * file the name into the set or map that decides how the card reads it. Effect rows are stored by
 * the Gives and Shares calls with a parameter name and a sign. RowsAt turns those rows into values
 * for a rank through GemCatalog.Value, while Role and Tags drive the derived flags such as
 * TopRank.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PassiveTree.Gems {

/// <summary>What a gem is.</summary>
public sealed class GemDef {
	public string Id;
	public string Name;
	public string Text;
	public string Glyph;
	/// <summary>The flavor line, set in italic under the rules on the card. Set by
	/// Lore.</summary>
	public string Flavor;
	public Role Role;
	/// <summary>The tags this gem carries. Read through Tags.</summary>
	public Tag OwnTags;
	public Ctx Needs, Provides, NeedsAny;
	public TriggerEvent Event;
	public KillCredit.KillKind Kill;
	public string CustomEvent;
	public PaidBy Paid;
	/// <summary>What this gem does when it's asked to, over and above the common
	/// work.</summary>
	public IGemExtension Ext;
	/// <summary>Which loadout owns a gem that's asked for by its path alone.</summary>
	public string Owner;
	public Sprite Icon, HexIcon;
	/// <summary>What this gem is until it has art of its own.</summary>
	public string ArtStandIn;
	public Color? Tint;
	/// <summary>What an aura's rings look like. Null for a gem with rings of its
	/// own.</summary>
	public string Look;
	public bool Hidden;
	public ActionSlot Replaces;
	/// <summary>Which weapon paths this gem's spells run on. Null or empty means
	/// common to all.</summary>
	public string Weapons;
	public bool CurseHost;
	public bool Leveled;
	public System.Func<Node, ItemDrop.ItemData, float> RadiusNow;
	public RadiusKind RadiusOf;
	public Stat? GrantedBy;
	internal ImportedWeaponSkills.Skill ImportedSkill;
	public bool? RowWithoutBoard;
	public Stat? Supersedes;
	public string NeedsGemId;
	/// <summary>Whether this cast's own hits carry the Ethereal flag.</summary>
	public bool EtherealVolley;
	public StaminaPrice Stamina;
	public System.Func<Player, ItemDrop.ItemData, bool> TechApplies;
	public ShieldOps.Beside? ShieldHands;
	public System.Func<Node, Player, ItemDrop.ItemData, bool> TechPress;
	public System.Action<Node, Player, ItemDrop.ItemData> TechHold;
	/// <summary>What a gem declares at all, in one piece, for the insert gate and
	/// the readers. The gate is the main consumer.</summary>
	public Tag Tags { get => GemTagRows.Of(OwnTags); set => OwnTags = value; }
	public Tag Accepts, Requires, Refuses;
	public string Curse;
	public bool Gifts;
	public bool Malice;
	public int Level;
	public string BossKey, BossName;
	public bool NotInDrops;
	public HitData.DamageType Takes;
	public string Clip;
	public bool Meta;
	public System.Func<Node, float> CostOf;
	public System.Func<Node, GemEvent, Player, bool> SpellCanRun;
	public System.Action<Node, GemEvent, Player> SpellRun;
	public bool ByRows;
	public bool IsGranted { get => GrantedBy != null || ImportedSkill != null; }

	/// <summary>Needs another gem to socket it first.</summary>
	public GemDef NeedsGem(string id) { NeedsGemId = id; return this; }

	/// <summary>An Ethereal Volley's own flags. See the field.</summary>
	public GemDef OwnEtherealVolley() { EtherealVolley = true; return this; }

	/// <summary>Pays in stamina when it goes off, on its own bill.</summary>
	public GemDef PaysOwn(string price, string per = null) {
		// Replaces any earlier Stamina setting, then hands the price name to PaidIn. A dotted
		// price lands in CostKnobs and a plain one in CostParams, and it stays there even if a
		// later PaysWeapon or PaysNone replaces Stamina.
		Stamina = new StaminaPrice { Own = price, Per = per };
		return PaidIn(price);
	}

	/// <summary>Pays a share of what the weapon does. `unscaled` takes the share of
	/// the bare step.</summary>
	public GemDef PaysWeapon(string share = null, string per = null, bool unscaled = false) {
		// Builds a fresh StaminaPrice, so of the Pays calls the last one in a chain decides the
		// stamina bill. Unlike PaysOwn, it registers nothing as a cost parameter.
		Stamina = new StaminaPrice { Share = share, Per = per, Unscaled = unscaled };
		return this;
	}

	/// <summary>No price on the weapon.</summary>
	public GemDef PaysNone() {
		Stamina = new StaminaPrice { None = true };
		return this;
	}

	/// <summary>A technique or gift gem with no damage and no levels of its own.</summary>
	public bool Rankless => !Leveled && (Role == Role.Technique || Role == Role.Gift)
		&& (Tags & Tag.Damage) == 0;
	/// <summary>A skill that takes a number: a knob, or a damage row to step.</summary>
	public bool IsSkill => Role == Role.Effect || Role == Role.Technique || Role == Role.Gift
		|| IsAuraSkill;
	/// <summary>The most levels this gem takes past its ordinary one: fifteen for a
	/// skill, five for a support, one for a rankless gem.</summary>
	public int TopRank => Rankless ? 1 : IsSkill ? 15 : 5;

	public GemDef Gives(Stat s, Form f, string param, float sign = 1f, params Subject[] over) {
		// Stores the value as 0 because RowsAt overwrites it with the parameter's value for the
		// rank times sign. An empty subject list is stored as null, not as an empty array.
		Rows.Add(new SupportRow { Row = new Mod(s, 0f, false) { Form = f, Overs = over.Length != 0 ? over : null }, Param = param, Sign = sign });
		return this;
	}
	public GemDef GivesFixed(Stat s, Form f, float value, params Subject[] over) {
		// Leaves Param null, so RowsAt yields this row with the given value unchanged at every
		// rank.
		Rows.Add(new SupportRow { Row = new Mod(s, value, false) { Form = f, Overs = over.Length != 0 ? over : null }, Sign = 1f });
		return this;
	}
	public GemDef GivesOn(Stat s, Form f, string param, Trigger on) {
		// The row is gated on the trigger through Gate.On with a zero value and Subject.None, and
		// it takes no subject list.
		Rows.Add(new SupportRow { Row = new Mod(s, 0f, false) { Form = f, Gates = new[] { Gate.On(on, 0f, Subject.None) } }, Param = param, Sign = 1f });
		return this;
	}
	public GemDef GivesPer(Stat s, Form f, string param, AffixSource from, float per, params Subject[] over) {
		// Like Gives, but the row also carries an affix source and a per amount. Its value still
		// comes from the parameter at each rank.
		Rows.Add(new SupportRow { Row = new Mod(s, 0f, false) { Form = f, From = from, Per = per, Overs = over.Length != 0 ? over : null }, Param = param, Sign = 1f });
		return this;
	}
	public GemDef Shares(Stat s, Form f, string param, params Subject[] over) {
		// Marks the row for receivers. RowsAt yields it only when receivers is true, and its
		// presence makes a support count as IsAuraSupport.
		Rows.Add(new SupportRow { Row = new Mod(s, 0f, false) { Form = f, Overs = over.Length != 0 ? over : null }, Param = param, Sign = 1f, Receivers = true });
		return this;
	}
	public GemDef SharesPer(Stat s, Form f, string param, AffixSource from, float per, params Subject[] over) {
		Rows.Add(new SupportRow { Row = new Mod(s, 0f, false) { Form = f, From = from, Per = per, Overs = over.Length != 0 ? over : null }, Param = param, Sign = 1f, Receivers = true });
		return this;
	}
	public GemDef Need(Tag all, Tag none = Tag.None) {
		// Both sets are combined with OR, so repeated calls add tags and never remove any.
		Requires |= all;
		Refuses |= none;
		return this;
	}

	/// <summary>The gem's rows at a rank, those for receivers or those for the
	/// holder.</summary>
	public IEnumerable<Mod> RowsAt(int rank, bool receivers) {
		foreach (var r in Rows) {
			// Holder rows and receiver rows are split by this flag, so each call sees only one
			// group, in the order the rows were added.
			if (r.Receivers != receivers) continue;
			var m = r.Row;
			// For example, a row added with Gives(s, f, "dmg", -1f) whose catalog value at rank 3
			// is 20 comes out at -20. The enumeration is lazy, so the values are computed again on
			// each pass.
			if (r.Param != null) m.Value = r.Sign * GemCatalog.Value(this, r.Param, rank);
			yield return m;
		}
	}

	/// <summary>
	/// A support with at least one Shares or SharesPer row counts as an aura support.
	/// </summary>
	public bool IsAuraSupport => Role == Role.Support && Rows.Exists(r => r.Receivers);
	/// <summary>
	/// Without Ext, only hyphens are replaced: "fire.ball-2" becomes "PT_Gem_fire.ball_2". With
	/// Ext, every character that is not a letter or digit is replaced: "PT_Gem_fire_ball_2".
	/// </summary>
	public string PrefabId => "PT_Gem_" + (Ext == null ? Id.Replace("-", "_") : Regex.Replace(Id, "[^A-Za-z0-9]", "_"));
	/// <summary>
	/// Looks up the tunable keyed by this gem's Id and the name, e.g. Id "ember" and "cost" read
	/// "gem.ember.cost".
	/// </summary>
	public float P(string name) => Tunables.Of("gem." + Id + "." + name);

	public bool IsCurse => Curse != null;
	/// <summary>
	/// Reads Tags, the value returned by GemTagRows.Of, so an aura is a skill only when that result
	/// holds Spell.
	/// </summary>
	public bool IsAuraSkill => IsAura && (Tags & Tag.Spell) != 0;
	public bool IsAura => Role == Role.Aura;
	public bool IsCastSpell => Role == Role.Effect && !IsCurse;
	public bool IsSpell => IsCastSpell || IsAuraSkill;
	/// <summary>
	/// &amp;&amp; binds tighter than ||, so every technique is on a button, and a spell is on one
	/// only when Replaces is not the default slot.
	/// </summary>
	public bool OnButton => Role == Role.Technique || IsSpell && Replaces != default(ActionSlot);

	public Mod[] Grants = new Mod[0];
	public Subject[] Chips = new Subject[0];
	public Mod[] Own = new Mod[0];
	/// <summary>The rows that belong to the node and change with the gem's number.</summary>
	public Mod[] LevelRows = new Mod[0];
	public Subject[] OnKinds = new Subject[0];
	public Subject[] CastWith = new Subject[0];
	public float WeaponDamage = 1f;
	/// <summary>
	/// Filled by both Keep and Span, and holds the parameter names kept out of the ordinary level
	/// growth.
	/// </summary>
	public readonly System.Collections.Generic.HashSet<string> Fixed
		= new System.Collections.Generic.HashSet<string>();
	/// <summary>The gem's effect rows: a Mod, the parameter whose level sets its
	/// value (when there is one), and a sign.</summary>
	public readonly System.Collections.Generic.List<SupportRow> Rows = new System.Collections.Generic.List<SupportRow>();
	public struct SupportRow { public Mod Row; public string Param; public float Sign; public bool Receivers; }
	/// <summary>
	/// A list rather than a map: it keeps the order of the Num calls, and the same name given twice
	/// appears twice. Only PctParam is overwritten by the later call.
	/// </summary>
	public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> Params
		= new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>>();
	/// <summary>Which of a gem's parameters are percentages — the card shows those
	/// with the sign.</summary>
	public readonly System.Collections.Generic.Dictionary<string, bool> PctParam
		= new System.Collections.Generic.Dictionary<string, bool>();
	/// <summary>Parameters that are the cost of casting — what reads against you,
	/// worst at the top of the card.</summary>
	public readonly System.Collections.Generic.HashSet<string> Drawbacks = new System.Collections.Generic.HashSet<string>();
	/// <summary>The parameters that make a cast touch more than one thing, and the
	/// chance each touch is made with.</summary>
	public readonly System.Collections.Generic.Dictionary<string, Stat> Counts
		= new System.Collections.Generic.Dictionary<string, Stat>();
	/// <summary>Parameters that are the cost of casting — what reads against you,
	/// worst at the top of the card.</summary>
	public readonly System.Collections.Generic.HashSet<string> CostParams = new System.Collections.Generic.HashSet<string> { "cost" };
	/// <summary>A cost paid out of a knob of the tree node rather than out of a gem
	/// parameter. A knob is reached by the name it has on the node, dotted source and
	/// all (`"math.Zone.taken"`), not by gem.{id}.{name}.</summary>
	public readonly System.Collections.Generic.HashSet<string> CostKnobs = new System.Collections.Generic.HashSet<string>();
	/// <summary>Parameters that are benefits of casting — what reads for you.</summary>
	public readonly System.Collections.Generic.HashSet<string> Grows = new System.Collections.Generic.HashSet<string>();
	/// <summary>A span's top — the row value at the top rank, which a band
	/// interpolates toward from rank one's value.</summary>
	public readonly System.Collections.Generic.Dictionary<string, float> Tops
		= new System.Collections.Generic.Dictionary<string, float>();
	/// <summary>A knob that grows when the gem socketed on this node steps a level
	/// past one's own.</summary>
	public readonly System.Collections.Generic.HashSet<string> GrowKnobs = new System.Collections.Generic.HashSet<string>();
	/// <summary>The stat rows of the gem's node that grow when the gem socketed on
	/// it steps past one's own.</summary>
	public readonly System.Collections.Generic.HashSet<Stat> GrowRows = new System.Collections.Generic.HashSet<Stat>();

	public GemDef Levels() { Leveled = true; return this; }
	/// <summary>
	/// Both this and GrowsRows set Leveled, which stops a technique or gift from counting as
	/// Rankless, so its TopRank moves from 1 to 15.
	/// </summary>
	public GemDef GrowsKnobs(params string[] knobs) { Leveled = true; foreach (var k in knobs) GrowKnobs.Add(k); return this; }
	public GemDef GrowsRows(params Stat[] rows) { Leveled = true; foreach (var r in rows) GrowRows.Add(r); return this; }
	public GemDef Keep(params string[] names) { foreach (var n in names) Fixed.Add(n); return this; }
	/// <summary>The gem's flavor line — what it's the lore of, set in italic under
	/// the rules on the card. The book line's `; flavor` tail.</summary>
	public GemDef Lore(string text) { Flavor = text; return this; }

	/// <summary>A parameter paid from a node of the tree rather than a gem — a
	/// dotted name (`math.Zone.taken`) goes to the node's knob.</summary>
	public GemDef PaidIn(params string[] names) {
		// A name containing a dot is treated as a node knob, and any other name as a gem
		// parameter. CostParams already holds "cost" from the start, so that name needs no PaidIn
		// call.
		foreach (var n in names) if (n.Contains(".")) CostKnobs.Add(n); else CostParams.Add(n);
		return this;
	}

	public GemDef Num(string name, float v, bool pct = false) {
		// Every parameter wrapper goes through this call, so each name added here gets a PctParam
		// entry.
		Params.Add(new KeyValuePair<string, float>(name, v));
		PctParam[name] = pct;
		return this;
	}
	/// <summary>A value that's the cost casting it pays — it reads against the
	/// caster on the sheet.</summary>
	public GemDef Drawback(string name, float v, bool pct = false) { Drawbacks.Add(name); return Num(name, v, pct); }
	/// <summary>A value the cast makes a roll for — one coin per extra touch, on
	/// its chance — named rather than read off a position, so a row can fall away
	/// without shifting what the next one means.</summary>
	public GemDef Count(string name, float v, Stat chance) { Counts[name] = chance; return Num(name, v, false); }

	/// <summary>A beneficial value.</summary>
	public GemDef Benefit(string name, float v, bool pct = false) { Grows.Add(name); return Num(name, v, pct); }
	/// <summary>A band: rank one's value, topping out at `top`. The parameter is
	/// kept out of the ordinary level growth.</summary>
	public GemDef Span(string name, float first, float top, bool pct = false) {
		// For example, Span("radius", 2, 6) stores 2 as rank one's value and 6 as its top. Adding
		// the name to Fixed keeps the ordinary level growth from stepping it.
		Tops[name] = top;
		Fixed.Add(name);
		return Num(name, first, pct);
	}
}
}
