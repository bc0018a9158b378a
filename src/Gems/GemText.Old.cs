/*
 * Builds the text shown for gems, uncut blanks and chisels: the item type word, the use hint,
 * tooltip rows, property pairs and glossary entries. Most entry points branch through GemItems on
 * chisel, uncut blank or cut gem, and all strings go through L.Id with English fallbacks. CellOf
 * finds where a gem is placed by matching its "pt.gem.iid" custom data against the cells in
 * GemPlayer.State. For a placed gem, Rows adds board rows taken from that cell's node in
 * GemPlayer.Scheme. EnsureTerms fills the glossary once, on the first Rows call. The InventoryGui
 * Awake patch hooks UseHint and Properties into ItemTooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.FX;
using PassiveTree.Support;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gems
{
	// What the gems say: the tooltip's kind, use hint, rows and properties, and the glossary terms.
	public static class GemText
	{
		/// <summary>
		/// Glossary keys passed to Wiki.Ensure when the terms are made and to Wiki.Wrap when a role
		/// is linked.
		/// </summary>
		public const string TermBoard = "gem:board";
		public const string TermCapacity = "gem:capacity";
		public const string TermReserve = "gem:reserve";
		public const string TermTrigger = "gem:trigger";
		public const string TermEffect = "gem:effect";
		public const string TermSupport = "gem:support";
		public const string TermAura = "gem:aura";
		public const string TermCurse = "gem:curse";

		/// <summary>
		/// Set on the first EnsureTerms call before anything is registered, so later calls return
		/// at once, even after a registration that threw.
		/// </summary>
		private static bool terms;

		// Empty for everything that is not a piece of the board's skill.
		public static string TypeWord(ItemDrop.ItemData it)
		{
			// Checks the chisel first, then the uncut blank, then a cut gem; the first match
			// decides the word.
			if (GemItems.IsChisel(it))
			{
				return L.Id("ui.item.type.gem-chisel", "Skill board consumable");
			}
			if (GemItems.IsUncut(it))
			{
				return L.Id("ui.item.type.gem-uncut", "Uncut skill gem");
			}
			GemDef d = GemItems.DefOf(it);
			return d != null ? string.Format(L.Id("ui.item.type.gem", "Skill gem - {0}"), GemCatalog.RoleLabel(d)) : "";
		}

		// The line the hover shows in the use-hint slot; null where there is nothing to use it for.
		public static string UseHint(ItemDrop.ItemData item)
		{
			if (item == null)
			{
				return null;
			}
			if (GemItems.IsChisel(item))
			{
				return L.Id("gem.chisel.how", "Right-click, then left-click a locked cell of the skill board: the cell opens. Escape cancels; nothing is spent until a cell opens.");
			}
			if (GemItems.IsUncut(item))
			{
				// The role comes from the blank's drop prefab name. Support and trigger blanks get
				// their own text, and any other role gets the effect text.
				switch (GemItems.RoleOfUncut(item.m_dropPrefab.name))
				{
					case Role.Support: return L.Id("gem.uncut.support", "Right-click to cut it into a support of its rank.");
					case Role.Trigger: return L.Id("gem.uncut.trigger", "Right-click to cut it into a trigger of its rank.");
					default: return L.Id("gem.uncut.effect", "Right-click to cut it into an effect, a curse or an aura of its rank.");
				}
			}
			// A cut gem gets the placing hint only while it is off the board. A placed gem gets
			// null here, and Rows shows its click hints instead.
			return GemItems.IsGem(item) && CellOf(item) == null ? L.Id("gem.use", "Right-click to put it into the first free open cell of the skill board") : null;
		}

		// The gem's description, and its board rows once it sits in a cell; rank and notes for blanks
		// and chisels.
		public static List<string> Rows(ItemDrop.ItemData item)
		{
			List<string> rows = new List<string>();
			if (item == null)
			{
				return rows;
			}
			// The glossary is registered before any description is built.
			EnsureTerms();
			int rank = GemItems.RankOf(item);
			GemDef def = GemItems.DefOf(item);
			if (def != null)
			{
				rows.Add(GemCatalog.Describe(def, rank, true));
				// Board rows appear only for a gem whose instance ID matches a cell.
				string cell = CellOf(item);
				if (cell != null)
				{
					BoardRows(rows, cell);
				}
				return rows;
			}
			if (GemItems.IsUncut(item))
			{
				GemItems.RoleOfUncut(item.m_dropPrefab.name);
				// A blank shows only its rank and a note, both in grey.
				rows.Add("<color=#9A9A9A>" + string.Format(L.Id("gem.rank", "Rank {0}"), rank) + "</color>");
				rows.Add("<color=#9A9A9A>" + L.Id("gem.uncut.rank", "A blank can also raise a cut gem of its kind by one rank, up to the blank's own rank.") + "</color>");
				return rows;
			}
			if (GemItems.IsChisel(item))
			{
				rows.Add("<color=#9A9A9A>" + L.Id("gem.chisel.capacity", "An open cell adds no capacity.") + "</color>");
			}
			return rows;
		}

		// Wiki links of a role, for a gem's description in the UI.
		public static string RoleLink(GemDef d)
		{
			// A curse is checked before the role, so a curse gem links to the curse term whatever
			// its Role. After that the checks go trigger, support, aura, and any other role falls
			// to the effect term.
			return Wiki.Wrap(d.IsCurse ? TermCurse : d.Role == Role.Trigger ? TermTrigger : d.Role == Role.Support ? TermSupport : d.Role == Role.Aura ? TermAura : TermEffect, GemCatalog.RoleLabel(d));
		}

		// Property label to value pairs of a gem, for the item window.
		public static IEnumerable<KeyValuePair<string, string>> Properties(ItemDrop.ItemData item)
		{
			GemDef d = GemItems.DefOf(item);
			if (d == null)
			{
				yield break;
			}
			if (d.Role == Role.Support)
			{
				// The "aura-self" support lists the buff-aura tag words and the aura role name
				// instead of its own accepted tags.
				yield return new KeyValuePair<string, string>(L.Id("gem.supports-tags", "Supports gems with"), d.Id == "aura-self" ? GemCatalog.TagWords(Tag.BuffAura) + " (" + GemCatalog.RoleName(Role.Aura) + ")" : GemCatalog.TagWords(d.Accepts));
			}
			else
			{
				yield return new KeyValuePair<string, string>(L.Id("gem.tags", "Tags"), GemCatalog.TagWords(d.Tags));
			}
			yield return new KeyValuePair<string, string>(L.Id("gem.prop.capacity", "Capacity"), CapacityWord(d));
			if (d.Role == Role.Trigger)
			{
				// Block and parry triggers are billed on block stamina and every other event on
				// attack stamina. A cost of 0.15 shows as "+15% per effect".
				bool defend = d.Event == TriggerEvent.Block || d.Event == TriggerEvent.Parry;
				yield return new KeyValuePair<string, string>(defend ? L.Id("gem.prop.block-cost", "Block stamina cost") : L.Id("gem.prop.attack-cost", "Attack stamina cost"), string.Format(L.Id("gem.prop.per-effect", "+{0}% per effect"), Mathf.RoundToInt(d.P("cost") * 100f)));
			}
			if (d.IsAura)
			{
				// The reserve share is shown as a whole percent, so 0.2 reads "20%".
				yield return new KeyValuePair<string, string>(L.Id("gem.prop.reserve", "Eitr reserve"), Mathf.RoundToInt(d.P("reserve-share") * 100f).ToString() + "%");
			}
		}

		// The board cell holding this very gem, found by its instance ID; null when it is not placed.
		public static string CellOf(ItemDrop.ItemData item)
		{
			string iid;
			// Requires custom data with a non-empty "pt.gem.iid". It then scans every cell and
			// returns the first one holding that instance ID.
			if (item?.m_customData == null || !item.m_customData.TryGetValue("pt.gem.iid", out iid) || string.IsNullOrEmpty(iid))
			{
				return null;
			}
			foreach (KeyValuePair<string, GemInstance> pair in GemPlayer.State.Cells)
			{
				if (pair.Value.Iid == iid)
				{
					return pair.Key;
				}
			}
			return null;
		}

		// The piece's state first, then one row per connection role with the connected gems' names,
		// then the click hints.
		private static void BoardRows(List<string> rows, string cell)
		{
			// An empty node list adds no row, so connections a gem lacks leave no line.
			void Row(string label, IEnumerable<Node> nodes)
			{
				string[] names = nodes.Select(x => GemCatalog.Name(x.Def)).ToArray();
				if (names.Length != 0)
				{
					rows.Add("<color=#9A9A9A>" + label + ":</color> " + string.Join(", ", names));
				}
			}

			Scheme scheme = GemPlayer.Scheme;
			BoardState st = GemPlayer.State;
			Node me;
			// A cell missing from the scheme gets no board rows at all, not even the click hints.
			if (!scheme.Nodes.TryGetValue(cell, out me))
			{
				return;
			}
			// Green when the gem works, beige when switched off, and orange-red for any other
			// state.
			string color = me.Works ? "#8fe08f" : me.State == NodeState.Off ? "#c8c0b0" : "#ff8a6a";
			// The state word is followed by the node's reasons, joined with "; ".
			rows.Add("<color=" + color + ">" + StateWord(me.State) + "</color>" + (me.Why.Count > 0 ? " - " + string.Join("; ", me.Why.ToArray()) : ""));
			string live = GemCast.Live(me);
			if (live.Length > 0)
			{
				rows.Add(live);
			}
			if (me.Input != null)
			{
				Row(L.Id("gem.ui.fed-by", "Started by"), new Node[] { me.Input });
			}
			Row(L.Id("gem.ui.starts", "Starts"), me.Effects);
			Row(L.Id("gem.ui.keeps", "Keeps"), me.Curses);
			Row(L.Id("gem.ui.supported", "Supported by"), me.Supports);
			Row(L.Id("gem.ui.supports", "Supports"), me.Supporting);
			// Only one of the first two left-click hints is shown. An aura shows on or off
			// depending on whether its cell is in State.On. An effect with more than one possible
			// trigger shows the next-trigger hint. The right-click hint is always added.
			if (me.Def.IsAura)
			{
				rows.Add("<color=#c9dca8>" + (st.On.Contains(cell) ? L.Id("gem.click.off", "Left-click: switch off") : L.Id("gem.click.on", "Left-click: switch on")) + "</color>");
			}
			else if (me.Def.Role == Role.Effect && GemPlayer.InputOptions(cell) > 1)
			{
				rows.Add("<color=#c9dca8>" + L.Id("gem.click.next-input", "Left-click: next trigger") + "</color>");
			}
			rows.Add("<color=#c9dca8>" + L.Id("gem.click.lift", "Right-click: take it on the cursor") + "</color>");
		}

		// Capacity of a gem as placed: a support takes it for each gem it supports.
		public static string CapacityWord(GemDef d)
		{
			float c = d.P("capacity");
			// A support shows its raw value per supported gem, for example "1.5 per supported
			// gem". Other gems show the value rounded with the "0" format, so 2.4 shows "2".
			return d.Role == Role.Support ? string.Format(L.Id("gem.capacity-per-link", "{0} per supported gem"), c) : c.ToString("0");
		}

		// The extra stamina a trigger's effects add to the attack or block that pays for them.
		public static string TriggerCost(GemDef d)
		{
			// Uses the same block and parry split as the trigger's property row.
			bool block = d.Event == TriggerEvent.Block || d.Event == TriggerEvent.Parry;
			return block
				? string.Format(L.Id("gem.cost.block", "Each effect it starts: +{0}% block stamina cost, paid on every block"), Mathf.RoundToInt(d.P("cost") * 100f))
				: string.Format(L.Id("gem.cost.attack", "Each effect it starts: +{0}% attack stamina cost, paid on every attack, hit or miss"), Mathf.RoundToInt(d.P("cost") * 100f));
		}

		// Word of a boss gem's boss.
		public static string BossWord(GemDef d)
		{
			// The BossKey string is used, with BossName as the fallback, or an empty string when
			// BossName is null.
			return L.Id("gem.boss." + d.BossKey, d.BossName ?? "");
		}

		// The words a placed gem's state is shown with.
		public static string StateWord(NodeState s)
		{
			switch (s)
			{
				case NodeState.Working: return L.Id("gem.state.working", "Working");
				case NodeState.Idle: return L.Id("gem.state.idle", "Not connected");
				case NodeState.Off: return L.Id("gem.state.off", "Switched off");
				case NodeState.Suspended: return L.Id("gem.state.suspended", "Waiting for eitr");
				case NodeState.Incompatible: return L.Id("gem.state.incompatible", "Incompatible");
				// Any state not listed above, over capacity included, shows the capacity word.
				default: return L.Id("gem.state.capacity", "Over capacity");
			}
		}

		// The glossary terms of the board, once; plus one term per curse the staves cast.
		public static void EnsureTerms()
		{
			if (terms)
			{
				return;
			}
			terms = true;
			Wiki.Ensure(TermBoard, L.Id("gem.term.board.name", "Skill board"), L.Id("gem.term.board.text", "A hexagonal board of skill gems in the equipment window, tab Skills. Four cells are open from the start; a Awakening Chisel opens one more. Gems work through the cells they share a side with."));
			Wiki.Ensure(TermCapacity, L.Id("gem.term.capacity.name", "Capacity"), L.Id("gem.term.capacity.text", "The limit of the skill board. Every gem on the board takes its share, connected or not; a support takes it for each gem it supports. Capacity grows with spent passive points, opening a cell does not add any."));
			Wiki.Ensure(TermReserve, L.Id("gem.term.reserve.name", "Reserved eitr"), L.Id("gem.term.reserve.text", "A switched-on aura keeps part of maximum eitr for itself while it works; each support of the aura reserves more. If maximum eitr falls, the last auras in board order wait until it fits again."));
			Wiki.Ensure(TermTrigger, L.Id("gem.term.trigger.name", "Trigger"), L.Id("gem.term.trigger.text", "A gem that reacts to an event - a hit, a critical hit, a block, a parry, a kill - and starts every compatible effect next to it at once. Its effects make the attack or block that pays for them cost more stamina, whether the event happens or not."));
			Wiki.Ensure(TermEffect, L.Id("gem.term.effect.name", "Effect"), L.Id("gem.term.effect.text", "A gem that does something when a trigger next to it starts it: a bolt, a wave, a heal, a curse. With two triggers beside it, it takes one of them; the board window switches which."));
			Wiki.Ensure(TermSupport, L.Id("gem.term.support.name", "Support"), L.Id("gem.term.support.text", "A gem that changes the effects and auras next to it, with its drawback. It never changes triggers or other supports, and it reaches nothing beyond its neighbours."));
			Wiki.Ensure(TermAura, L.Id("gem.term.aura.name", "Aura"), L.Id("gem.term.aura.text", "A gem that works by itself while switched on and reserves eitr. Supports next to it change it; the Circle of Gifts grants the aura forms of its supports, the Circle of Malice keeps its curses on enemies inside."));
			Wiki.Ensure(TermCurse, L.Id("gem.term.curse.name", "Curse"), L.Id("gem.term.curse.text", "A debuff on an enemy: lower resistance, weaker blows, slower actions or more build-up taken. One player keeps one curse on each enemy; a repeated curse refreshes itself, a new one replaces the oldest."));
			// Adds one extra term per staff curse kind whose id the catalog knows, keyed "gem:"
			// plus the id; ids the catalog lacks are skipped. The text is the rank-1 description
			// plus the staff's range and eitr from Tunables.
			foreach ((Subject, string) kind in StaffCurse.Kinds)
			{
				string id = kind.Item2;
				GemDef d = GemCatalog.Find(id);
				if (d != null)
				{
					Wiki.Ensure("gem:" + id, GemCatalog.Name(d), GemCatalog.Describe(d, 1, false) + " " + string.Format(L.Id("gem.staff.term", "Cast by your staves' alternative attack at the enemy under the aim, up to {0} m away, for {1} eitr. With no enemy in sight nothing is cast and nothing is spent."), Tunables.Of("gem.staff.range"), Tunables.Of("gem.staff.eitr")));
				}
			}
		}

		// Hooks the use hint and the property rows into the item tooltip, once each.
		[HarmonyPatch(typeof(InventoryGui), "Awake")]
		private static class RegisterUseHint
		{
			private static void Postfix()
			{
				// Delegates to the same static method compare equal, so the Contains checks stop a
				// repeated Awake from adding the hooks twice.
				Func<ItemDrop.ItemData, string> hint = UseHint;
				if (!ItemTooltip.UseHints.Contains(hint))
				{
					ItemTooltip.UseHints.Add(hint);
				}
				Func<ItemDrop.ItemData, IEnumerable<KeyValuePair<string, string>>> properties = Properties;
				if (!ItemTooltip.PropertyRows.Contains(properties))
				{
					ItemTooltip.PropertyRows.Add(properties);
				}
			}
		}
	}
}
