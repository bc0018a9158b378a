/*
 * Holds two groups of helpers for the self-test code. The first, ei, is a set of small predicates,
 * key selectors and formatters over game objects, items, loot affixes, hits, tree nodes and UI
 * text, most taking one argument and returning a bool, string or number. The second, ej, holds the
 * shared state of one Berserker test run: the player, the facing direction, spawned mobs, the
 * current front target, equipped items and a failure counter. Its methods are used in a set order:
 * pil equips the kit, pij spawns targets, pik performs one swing at the front target, and pig and
 * pim log each check while bad counts failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {

	public static partial class SelfTest {
		sealed partial class ei {
			/// <summary>
			/// Returns the runtime type name, such as "Image", which nuq can then test against the
			/// two excluded names RectTransform and CanvasRenderer.
			/// </summary>
			internal string nup(Component c) {
				return c.GetType().Name;
			}

			internal bool nuq(string n) {
				return n != "RectTransform" && n != "CanvasRenderer";
			}

			internal bool nur(TMPro.TextMeshProUGUI x) {
				return x.name == "Plus";
			}

			/// <summary>
			/// There is no null-conditional here, unlike olq and ols, so an item whose m_dropPrefab
			/// is null raises NullReferenceException instead of returning false.
			/// </summary>
			internal bool nvk(ItemDrop.ItemData i) {
				return i.m_dropPrefab.name == "PT_Jewel_WhisperOfNiflheim";
			}

			/// <summary>
			/// Mods.Count is checked first, so ModAt(0) is only reached when at least one mod
			/// exists. A null Overs or Gates array counts the same as an empty one, and the first
			/// mod must not be of Form.More.
			/// </summary>
			internal bool nxb(PassiveTree.Loot.GearEnvelope.Affix a) {
				return a.Target == PassiveTree.Loot.LootCatalog.Target.Character && a.Mods.Count > 0
					&& (a.ModAt(0).Overs == null || a.ModAt(0).Overs.Length == 0)
					&& (a.ModAt(0).Gates == null || a.ModAt(0).Gates.Length == 0)
					&& a.ModAt(0).Form != Form.More;
			}

			internal string nxc(PassiveTree.Loot.GearEnvelope.Affix x) {
				return x.Tier;
			}

			/// <summary>
			/// nxd and nxe return the same Gear flag, and nxf gives the rarity of the same reward.
			/// </summary>
			internal bool nxd(PassiveTree.Loot.LootDrops.Reward r) {
				return r.Gear;
			}

			internal bool nxe(PassiveTree.Loot.LootDrops.Reward r) {
				return r.Gear;
			}

			internal ItemRarity nxf(PassiveTree.Loot.LootDrops.Reward r) {
				return r.Rarity;
			}

			/// <summary>
			/// Any missing link in the chain makes the left side null, and null never equals the
			/// prefab string, so recipes with no item, data or prefab give false.
			/// </summary>
			internal bool oad(Recipe r) {
				return r.m_item?.m_itemData?.m_dropPrefab?.name == "PT_StaffFrostboneCall";
			}

			/// <summary>
			/// The name is lowercased with the invariant culture before the test, so "Torch_LIGHT"
			/// and "PointLight" both match.
			/// </summary>
			internal bool oae(GameObject x) {
				return x.name.ToLowerInvariant().Contains("light");
			}

			internal string oaf(GameObject x) {
				return x.name;
			}

			internal string oag(KeyValuePair<string, string> k) {
				return k.Key + "=" + k.Value;
			}

			/// <summary>
			/// Both thresholds are strict: an item with Power exactly 0.46 or Keep exactly 0.35
			/// fails.
			/// </summary>
			internal bool oah(ItemDrop.ItemData i) {
				return Brewing.Power(i) > 0.46f && Brewing.Keep(i) > 0.35f;
			}

			internal bool oai(ItemDrop.ItemData i) {
				return Brewing.Power(i) > 0.46f;
			}

			internal bool oaj(ItemDrop d) {
				return Brewing.Keep(d.m_itemData) > 0.35f;
			}

			/// <summary>
			/// A status effect passes either with the exact translated name or with any name
			/// containing "crit" in any case, for example "CritBuff".
			/// </summary>
			internal bool oak(StatusEffect se) {
				return se.m_name == L.T("On crit recently") || se.m_name.ToLowerInvariant().Contains("crit");
			}

			internal bool oal(KeyValuePair<string, string> x) {
				return x.Value.Contains("fire") && x.Value.Contains("lightning");
			}

			internal bool ocn(Renderer r) {
				return !(r is ParticleSystemRenderer);
			}

			/// <summary>
			/// sharedMaterials can hold null slots, which ocp filters out.
			/// </summary>
			internal IEnumerable<Material> oco(Renderer r) {
				return r.sharedMaterials;
			}

			internal bool ocp(Material m) {
				return m != null;
			}

			internal bool ocq(string s) {
				return s.Length > 0;
			}

			internal bool ocr(GameObject g) {
				return g.activeSelf;
			}

			internal bool ocs(GameObject g) {
				return g.name.StartsWith("shipwreck_karve_bow");
			}

			internal bool oct(GameObject g) {
				return g.activeSelf && g.name.Contains("hooknchain");
			}

			/// <summary>
			/// Last() throws InvalidOperationException when Quivers.Kinds is empty. The null check
			/// on m_dropPrefab runs before the name comparison.
			/// </summary>
			internal bool odd(ItemDrop.ItemData x) {
				return x.m_dropPrefab != null && x.m_dropPrefab.name == Quivers.Kinds.Last().Id;
			}

			/// <summary>
			/// Keeps equipped items that are neither quivers nor ammo. odf and odg apply the same
			/// test.
			/// </summary>
			internal bool ode(ItemDrop.ItemData x) {
				return x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;
			}

			internal bool odf(ItemDrop.ItemData x) {
				return x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;
			}

			internal bool odg(ItemDrop.ItemData x) {
				return x.m_equipped && !Quivers.Is(x) && x.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo;
			}

			internal bool odh(MeshRenderer x) {
				return x.name.StartsWith("PT_Model_");
			}

			internal bool odl(Node n) {
				return n.Size == NodeSize.Socket;
			}

			internal bool odm(List<string> r) {
				return r.Count > 1;
			}

			internal int odn(List<string> r) {
				return r.Count;
			}

			internal string odo(LootAffixes.Rolled r) {
				// Falls back to the raw Id when Def is null and also when Line itself returns
				// null.
				return r.Def?.Line(r, false) ?? r.Id;
			}

			internal Projectile oen(ValueTuple<Projectile, Vector3> b) {
				return b.Item1;
			}

			internal string oeo(string k) {
				return L.Id(k, "");
			}

			internal bool oep(string t) {
				return t.Contains("40%");
			}

			internal bool oeq(string t) {
				return t.Contains("40%");
			}

			/// <summary>
			/// Keeps entries whose first flag is set and whose second is not.
			/// </summary>
			internal bool oer(ValueTuple<bool, bool, string> k) {
				return k.Item1 && !k.Item2;
			}

			/// <summary>
			/// Builds a label from the tuple: (true, true, "x") gives "x own continuation" and
			/// (false, false, "y") gives "y other".
			/// </summary>
			internal string oes(ValueTuple<bool, bool, string> k) {
				return k.Item3 + (k.Item1 ? " own" : " other") + (k.Item2 ? " continuation" : "");
			}

			internal ItemDrop oet(GameObject g) {
				return g.GetComponent<ItemDrop>();
			}

			/// <summary>
			/// The null check comes first, so an object without ItemDrop passes through oet and is
			/// rejected here. A trinket with m_maxAdrenaline of 0 also fails.
			/// </summary>
			internal bool oeu(ItemDrop d) {
				return d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && d.m_itemData.m_shared.m_maxAdrenaline > 0f;
			}

			internal string oev(ItemDrop d) {
				return d.gameObject.name;
			}

			/// <summary>
			/// Keeps only existing colliders that are solid, not triggers.
			/// </summary>
			internal bool ofi(Collider c) {
				return c != null && !c.isTrigger;
			}

			/// <summary>
			/// Matches patches whose method is declared in a type nested inside CraftPathfinder.
			/// For a top-level declaring type, DeclaringType is null and the comparison is false.
			/// </summary>
			internal bool ofl(HarmonyLib.Patch x) {
				return x.PatchMethod.DeclaringType?.DeclaringType == typeof(CraftPathfinder);
			}

			internal bool ofm(KeyValuePair<string, string> kv) {
				return kv.Key.StartsWith("pt.map.hidden.");
			}

			/// <summary>
			/// Same nested-type test as ofl, for MinionReach.
			/// </summary>
			internal bool ofo(HarmonyLib.Patch x) {
				return x.PatchMethod.DeclaringType?.DeclaringType == typeof(MinionReach);
			}

			internal bool ohc(StatusEffect x) {
				return x != null && x.name == "PT_AuraTest";
			}

			internal IEnumerable<string> okz(PassiveTree.RunicCraft.AlloyDef a) {
				return new string[] { a.Id, a.Ore };
			}

			internal string ola(PassiveTree.RunicCraft.GlyphDef g) {
				return g.Id;
			}

			internal bool olb(string t) {
				return !PassiveTree.Loot.UniqueGear.IsUniqueTier(t);
			}

			internal string olc(PassiveTree.Loot.UniqueGear.Def u) {
				return u.TierId;
			}

			internal bool ole(string t) {
				// && binds tighter than ||, so this reads as "T0", or a tier whose
				// TierNames.Number lies between 1 and 8 inclusive.
				return t == "T0" || PassiveTree.Loot.TierNames.Number(t) >= 1 && PassiveTree.Loot.TierNames.Number(t) <= 8;
			}

			internal string olf(string x) {
				return x;
			}

			internal string olg(GameObject x) {
				return x.name;
			}

			internal bool olh(string x) {
				return LootAffixes.HasUnique(x);
			}

			internal string olj(PassiveTree.Loot.GearEnvelope.Affix a) {
				return a.Def;
			}

			internal string olk(PassiveTree.Loot.GearEnvelope.Affix a) {
				return a.Tier;
			}

			internal string oll(PassiveTree.Loot.GearEnvelope.Affix a) {
				return a.Tier;
			}

			internal bool olm(PassiveTree.Loot.LootCatalog.AffixDef d) {
				return d.Id == "gear.potential";
			}

			internal bool olo(Jewels.Kind k) {
				return k.Base == null;
			}

			internal float olp(ValueTuple<string, float> x) {
				return x.Item2;
			}

			internal string olq(ItemDrop.ItemData x) {
				return x.m_dropPrefab?.name;
			}

			internal string olr(int i) {
				// The child is looked up twice by index. An inactive row gets the suffix "(off)",
				// so a hidden row named "Row" prints as "Row(off)".
				return InventoryGui.instance.m_crafting.GetChild(i).name + (InventoryGui.instance.m_crafting.GetChild(i).gameObject.activeSelf ? "" : "(off)");
			}

			internal bool ols(ItemDrop.ItemData x) {
				return x.m_dropPrefab?.name == "SwordIron";
			}

			internal string olt(KeyValuePair<string, long> kv) {
				return kv.Key + " " + kv.Value;
			}

			internal int olu(ItemDrop x) {
				return x.GetInstanceID();
			}

			internal string olv(KeyValuePair<string, int> kv) {
				return kv.Key + " " + kv.Value;
			}

			internal int olw(ItemDrop d) {
				return d.GetInstanceID();
			}

			/// <summary>
			/// Only buttons active in the hierarchy are checked. The first TextMeshProUGUI child
			/// must exist and show the localized reset label.
			/// </summary>
			internal bool onv(Button b) {
				if (b.gameObject.activeInHierarchy) {
					TMPro.TextMeshProUGUI x2 = b.GetComponentInChildren<TMPro.TextMeshProUGUI>();
					return x2 != null && x2.text == L.Id("ui.settings.reset", "Reset");
				}
				return false;
			}

			internal bool onw(TMPro.TextMeshProUGUI t) {
				return t.gameObject.activeInHierarchy && t.text == L.Id("settings.awards.online", "Everyone online");
			}

			/// <summary>
			/// Uses at most three decimals and drops trailing zeros, with invariant culture: 1.5
			/// gives "1.5", 0.12345 gives "0.123" and 2 gives "2".
			/// </summary>
			internal string onx(float x) {
				return x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
			}

			internal bool ony(SelfTest.LiveBlow b) {
				return b.Melee && b.Level == 0;
			}

			internal IEnumerable<string> ooy(string x) {
				// Captures the id inside each link tag that starts with pt.scale:sigil: and is
				// directly followed by a white color tag. For
				// <link="pt.scale:sigil:abc"><color=#FFFFFF> it yields pt.scale:sigil:abc.
				return from m in Regex.Matches(x, "<link=\"(pt\\.scale:sigil:[^\"]+)\"><color=#FFFFFF>").Cast<Match>() select m.Groups[1].Value;
			}

			internal string opa(KeyValuePair<string, string> f) {
				return f.Key + " " + f.Value;
			}

			internal bool ope(ZDO z) {
				return PassiveTree.Encounters.EncounterWorld.PlayerPiece(z) || PassiveTree.Encounters.EncounterWorld.Fire(z);
			}

			/// <summary>
			/// CanHave is checked before Of, so an item that cannot carry rarity is rejected
			/// without being asked its rarity.
			/// </summary>
			internal bool opf(ItemDrop.ItemData i) {
				return i != null && Rarity.CanHave(i) && Rarity.Of(i) >= ItemRarity.Magic;
			}

			/// <summary>
			/// A null slot prints as "-". Otherwise it prints the prefab name followed by the
			/// rarity value.
			/// </summary>
			internal string opg(ItemDrop.ItemData i) {
				if (i != null) {
					return i.m_dropPrefab.name + " " + Rarity.Of(i);
				}
				return "-";
			}

			internal bool oph(ItemDrop.ItemData i) {
				return i != null;
			}

			internal string opi(ItemDrop.ItemData i) {
				// Formats as the prefab name plus stack count, for example "Wood x5", and as "-"
				// for an empty slot. opk prints the same way.
				return i == null ? "-" : i.m_dropPrefab.name + " x" + i.m_stack;
			}

			internal bool opj(ItemDrop.ItemData i) {
				return i != null && i.m_stack > 1;
			}

			internal string opk(ItemDrop.ItemData i) {
				return i == null ? "-" : i.m_dropPrefab.name + " x" + i.m_stack;
			}

			internal bool opm(ItemDrop.ItemData i) {
				return i != null && !Rarity.CanHave(i);
			}

			internal bool opn(RectTransform t) {
				return t.name == "PT_CraftGrid";
			}

			internal bool oqi(Character c) {
				return c != null;
			}

			internal float oqj(Character c) {
				return c.GetHealth();
			}

			/// <summary>
			/// oqk and oql split hits on the StrikeCopy bit: the first keeps hits without it and
			/// the second keeps hits with it.
			/// </summary>
			internal bool oqk(SelfTest.RaHit x) {
				return (x.Tags & HitTag.StrikeCopy) == 0;
			}

			internal bool oql(SelfTest.RaHit x) {
				return (x.Tags & HitTag.StrikeCopy) != 0;
			}

			internal Character oqm(SelfTest.RaHit x) {
				return x.C;
			}

			internal Character oqn(SelfTest.RaHit x) {
				return x.C;
			}

			/// <summary>
			/// Formats with no decimals, so 12.6 prints as "13".
			/// </summary>
			internal string oqo(float x) {
				return x.ToString("0");
			}

			/// <summary>
			/// Passes hits that carry fire damage with blunt below 0.01. The second parameter plays
			/// no part in ots, ott, otu or otv.
			/// </summary>
			internal bool ots(HitData h, float raw) {
				return h.m_damage.m_fire > 0f && h.m_damage.m_blunt < 0.01f;
			}

			/// <summary>
			/// The tolerance is 5% of slash with a floor of 1 × 0.05. Slash 40 and blunt 38.5
			/// differ by 1.5, which is under 2.0, so the hit passes. With slash 0.5 the tolerance
			/// is 0.05.
			/// </summary>
			internal bool ott(HitData h, float raw) {
				return h.m_damage.m_slash > 0f && Mathf.Abs(h.m_damage.m_slash - h.m_damage.m_blunt) < 0.05f * Mathf.Max(1f, h.m_damage.m_slash);
			}

			internal bool otu(HitData h, float raw) {
				return h.m_damage.m_fire > 0f && h.m_damage.m_blunt > 0f;
			}

			internal bool otv(HitData h, float raw) {
				return h.m_damage.m_fire < 0.01f;
			}

			/// <summary>
			/// Needs both "27" and "resistance", the latter matched case-insensitively. owc repeats
			/// the same test.
			/// </summary>
			internal bool ovy(string l) {
				return l.Contains("27") && l.IndexOf("resistance", StringComparison.OrdinalIgnoreCase) >= 0;
			}

			internal bool ovz(string l) {
				return l.IndexOf("resistance", StringComparison.OrdinalIgnoreCase) >= 0;
			}

			internal bool owa(string l) {
				return l.StartsWith(L.Id("ui.tree.section.defence", "Defence"));
			}

			internal bool owb(string l) {
				return l.StartsWith(L.Id("ui.tree.skills-rules", "Skills & rules"));
			}

			internal bool owc(string l) {
				return l.Contains("27") && l.IndexOf("resistance", StringComparison.OrdinalIgnoreCase) >= 0;
			}

			internal bool owd(GameObject g) {
				if (g != null) {
					return PassiveTree.Gear.State.IsHarpoonOrHook(g.GetComponent<ItemDrop>()?.m_itemData);
				}
				return false;
			}

			internal bool owe(Mod m) {
				return m.Key == Stat.UninterruptedEvasion;
			}

			/// <summary>
			/// Matches a More-type evasion rating mod whose value is -0.3 within 0.001, so -0.3005
			/// passes and -0.31 does not.
			/// </summary>
			internal bool owf(Mod m) {
				return m.Key == Stat.EvasionRatingPct && m.More && Mathf.Abs(m.Value + 0.3f) < 0.001f;
			}

			/// <summary>
			/// Adds the "c:" prefix to the key before the hidden-map lookup.
			/// </summary>
			internal bool owg(string k) {
				return MapForget.Hidden("c:" + k);
			}

			internal string owm(LootAffixes.Rolled r) {
				return r.Id + "@" + r.Ref;
			}

			internal string owo(LootAffixes.Rolled r) {
				return r.Id + "@" + r.Ref;
			}

			/// <summary>
			/// Keeps enabled food recipes made at the cauldron that need station level 1 or lower.
			/// m_item.m_itemData itself is not null-checked.
			/// </summary>
			internal bool owp(Recipe r) {
				return r != null && r.m_enabled && r.m_item != null && r.m_item.m_itemData.m_shared.m_food > 0f
					&& r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_cauldron" && r.m_minStationLevel <= 1;
			}

			internal ItemDrop.ItemData owq(ItemDrop d) {
				return d.m_itemData;
			}

			internal int owr(ItemDrop.ItemData i) {
				return i.m_stack;
			}

			internal bool ows(ItemDrop.ItemData i) {
				return i.m_dropPrefab?.name == "CookedMeat";
			}

			internal ItemDrop.ItemData owt(ItemDrop d) {
				return d.m_itemData;
			}

			internal int owu(ItemDrop.ItemData i) {
				return i.m_stack;
			}

			internal int owv(ItemDrop.ItemData i) {
				return i.m_stack;
			}

			/// <summary>
			/// A node with null Options yields an empty sequence instead of null.
			/// </summary>
			internal IEnumerable<NodeOption> oyj(Node n) {
				return n.Options ?? new List<NodeOption>();
			}

			internal bool oyk(NodeOption o) {
				return o.Name == "Ember of the Maul";
			}

			internal bool oyl(Mod m) {
				return m.Key == Stat.GainAsExtra;
			}

			internal string oym(ItemDrop.ItemData i) {
				return i.m_shared.m_name;
			}

			internal string oyn(ItemDrop.ItemData i) {
				return i.m_shared.m_name;
			}

			internal bool oyq(Transform c) {
				return c.name == "PT_Compare";
			}

			internal bool oyr(Transform c) {
				return c.name == "TooltipBodySurface";
			}

			internal bool oys(Transform c) {
				return c.name == "PT_UseHint";
			}

			internal string oyt(Selnotix.Api.AffixRow r) {
				return r.Name;
			}

			/// <summary>
			/// Only locations whose prefab classifies as non-zero count. Unique locations also need
			/// to be placed, while non-unique ones count whether placed or not.
			/// </summary>
			internal bool oza(ZoneSystem.LocationInstance li) {
				if (li.m_location != null && PassiveTree.Encounters.TreasureMapMarks.Classify(li.m_location.m_prefabName) != 0) {
					if (li.m_location.m_unique) {
						return li.m_placed;
					}
					return true;
				}
				return false;
			}

			/// <summary>
			/// Squared horizontal distance from the world origin, ignoring height: a position of
			/// (3, y, 4) gives 25. It orders the same as the true distance without a square root.
			/// </summary>
			internal float ozb(ZoneSystem.LocationInstance li) {
				return new Vector2(li.m_position.x, li.m_position.z).sqrMagnitude;
			}

			internal string ozc(PassiveTree.Encounters.TreasureMapMarks.Drawn d) {
				return d.Kind.ToString();
			}

			/// <summary>
			/// Lifting a Drawn to Drawn? lets a missing result show up as null instead of a
			/// default-valued struct.
			/// </summary>
			internal PassiveTree.Encounters.TreasureMapMarks.Drawn? ozd(PassiveTree.Encounters.TreasureMapMarks.Drawn d) {
				return d;
			}

			/// <summary>
			/// Builds a line such as id «Title» at Pos from the node's title and position.
			/// </summary>
			internal string ozp(string id) {
				return id + " «" + Tree.Nodes[id].Title + "» at " + Tree.Nodes[id].Pos;
			}

			/// <summary>
			/// A socket node qualifies if at least one of its links names a known node that is a
			/// jewel slot. Link ids missing from Tree.Nodes are skipped by TryGetValue.
			/// </summary>
			internal bool ozq(Node n) {
				if (n.Size == NodeSize.Socket) {
					return n.Links.Any((string l) => Tree.Nodes.TryGetValue(l, out Node l2) && JewelReveal.IsJewelSlot(l2));
				}
				return false;
			}

			internal string ozs(Node n) {
				return n.Id;
			}

			internal bool ozt(LootAffixes.Rolled r) {
				return r.Id == LootAffixes.JewelRiftTo.Id;
			}

			internal bool pau(GameObject g) {
				if (g != null) {
					ItemDrop x = g.GetComponent<ItemDrop>();
					if (x != null) {
						return x.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
					}
					return false;
				}
				return false;
			}

			/// <summary>
			/// Matches active panels by one of three exact names. paw returns the name for listing.
			/// </summary>
			internal bool pav(RectTransform r) {
				return r.gameObject.activeInHierarchy && (r.name == "Selnotix equipment" || r.name == "PT_TrinketSeats" || r.name == "Equipment and crafting frame");
			}

			internal string paw(RectTransform r) {
				return r.name;
			}

			/// <summary>
			/// Prints the grid position, or "-" for a null item.
			/// </summary>
			internal string pax(ItemDrop.ItemData it) {
				return it?.m_gridPos.ToString() ?? "-";
			}

			internal ValueTuple<ItemDrop.ItemData, UnityEngine.Color> pbn(InventoryGui.RecipeDataPair e) {
				return new ValueTuple<ItemDrop.ItemData, UnityEngine.Color>(e.ItemData, CraftSalvage.TestRowHue(e.InterfaceElement));
			}

			/// <summary>
			/// True when the title has any character in the Cyrillic block U+0400–U+04FF. A null
			/// node or title gives false through the ?? fallback.
			/// </summary>
			internal bool pbo(Node n) {
				return n?.Title?.Any((char c) => c >= 'Ѐ' && c <= 'ӿ') ?? false;
			}

			internal string pbq(Node n) {
				return n.Id + " " + n.Title;
			}

			/// <summary>
			/// The line is passed through SelfTest.Plain before the substring test.
			/// </summary>
			internal bool pbr(string l) {
				return SelfTest.Plain(l).Contains("+22% draw and reload speed");
			}

			internal float pcc(ValueTuple<string, Rect> b) {
				return b.Item2.height;
			}

			/// <summary>
			/// pcd keeps non-negative values. pcf and pcg then measure a gap and accept it when it
			/// is under half a unit, for example yMax 120.3 against 120.6 gives 0.3, which passes.
			/// </summary>
			internal bool pcd(float x) {
				return x >= 0f;
			}

			internal float pce(ValueTuple<string, Rect> b) {
				return b.Item2.yMax;
			}

			internal float pcf(float x, float y) {
				return Mathf.Abs(x - y);
			}

			internal bool pcg(float d) {
				return d < 0.5f;
			}

			/// <summary>
			/// Formats with at most one decimal using the current culture, so 12.34 prints as
			/// "12.3".
			/// </summary>
			internal string pci(float x) {
				return x.ToString("0.#");
			}

			internal bool pco(PassiveTree.Loot.LootCatalog.TableDef t) {
				return t.Chests.Length != 0;
			}

			/// <summary>
			/// Formats a table as id[chest1,chest2]:entryCount, for example "t[a,b]:3". pco keeps
			/// only tables that list at least one chest.
			/// </summary>
			internal string pcp(PassiveTree.Loot.LootCatalog.TableDef t) {
				return t.Id + "[" + string.Join(",", t.Chests) + "]:" + t.Entries.Count;
			}

			/// <summary>
			/// A reward with no prefab is never counted as unique gear.
			/// </summary>
			internal bool pcq(PassiveTree.Loot.LootDrops.Reward r) {
				if (r.Prefab != null) {
					return PassiveTree.Loot.UniqueGear.Find(r.Prefab.name) != null;
				}
				return false;
			}

			internal bool pcr(PassiveTree.Loot.LootCatalog.EntryDef e) {
				return e.Id == "PT_Unique_CurseHood";
			}

			internal bool pcs(PassiveTree.Loot.LootCatalog.EntryDef e) {
				return e.Id == "PT_Unique_CurseHood";
			}

			/// <summary>
			/// Non-lightning pairs always pass. Lightning pairs are judged by WetInversionMultOk.
			/// </summary>
			internal bool pcu(HitData.DamageModPair m) {
				if (m.m_type != HitData.DamageType.Lightning) {
					return true;
				}
				return SelfTest.WetInversionMultOk(m);
			}

			internal string pcv(HitData.DamageModPair m) {
				return m.m_type + " " + m.m_modifier;
			}

			internal bool pcw(Mod r) {
				return r.Key == Stat.Conversion;
			}

			internal bool pcx(PassiveTree.Gems.GemDef g) {
				return g.Curse != null;
			}

			/// <summary>
			/// An entry with null Sources counts as not coming from "corrupted".
			/// </summary>
			internal bool pcy(PassiveTree.Loot.LootCatalog.EntryDef e) {
				return e.Sources == null || System.Array.IndexOf(e.Sources, "corrupted") < 0;
			}

			internal bool pdm(ItemDrop.ItemData i) {
				return i.m_shared.m_ammoType == "$ammo_bolts";
			}

			internal bool peh(string r) {
				return r.Contains(VanillaResists.Blocking(VanillaResists.Label(HitData.DamageType.Pierce)));
			}

			internal bool pei(string r) {
				return r.Contains("Frost") && r.Contains("+");
			}

			internal bool pej(string r) {
				return r.Contains("Frost") && r.Contains("+");
			}

			internal bool pek(string r) {
				// "×2" uses the multiplication sign, not the letter x.
				return r.Contains("Fire") && r.Contains("×2");
			}

			internal bool pfr(Button b) {
				return b.name == "PovWiki";
			}

			internal int pgk(ItemDrop.ItemData i) {
				return i.m_stack;
			}

			internal int pgl(ItemDrop.ItemData i) {
				return i.m_stack;
			}

			/// <summary>
			/// Items with no custom data give false instead of throwing.
			/// </summary>
			internal bool pgm(ItemDrop.ItemData i) {
				if (i.m_customData != null) {
					return i.m_customData.ContainsKey("pt.pack.gate");
				}
				return false;
			}

			/// <summary>
			/// Accepts only the counts 2 and 3. pgy returns its argument unchanged.
			/// </summary>
			internal bool pgx(int n) {
				return n == 2 || n == 3;
			}

			internal int pgy(int n) {
				return n;
			}

			/// <summary>
			/// Picks out queued minor actions of the Reload type.
			/// </summary>
			internal bool pgz(Player.MinorActionData q) {
				return q.m_type == Player.MinorActionData.ActionType.Reload;
			}
		}
		sealed partial class ej {
			/// <summary>
			/// Counts failed checks. pig is the only method here that increases it.
			/// </summary>
			public int bad;
			public Player p;
			/// <summary>
			/// rageRows is put in front of every mod list that pii builds.
			/// </summary>
			public Mod[] rageRows;
			public Vector3 fwd;
			public System.Collections.Generic.List<Character> mobs;
			public Character front;
			public ItemDrop.ItemData trinket, axeA, axeB;
			public EnvMan em;

			/// <summary>
			/// Every check is logged with two-space indent. A failing one also gets the suffix "  !
			/// FAIL" and raises bad.
			/// </summary>
			internal void pig(bool ok, string s) {
				if (!ok) {
					bad++;
				}
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}

			/// <summary>
			/// The keys are copied with ToList first, because removing from the dictionary while
			/// enumerating its Keys would throw InvalidOperationException. Stats are recomputed
			/// afterwards only when Progress.Current exists.
			/// </summary>
			internal void pih() {
				foreach (string k in (from k in p.m_customData.Keys
					where k.StartsWith("pt.class.")
					select k).ToList()) {
					p.m_customData.Remove(k);
				}
				p.m_customData.Remove("pt.sub.active");
				Progress.Current?.RecomputeStats();
			}

			/// <summary>
			/// The result keeps rageRows first and the extra mods after, in their given order.
			/// </summary>
			internal Mod[] pii(params Mod[] m) {
				return rageRows.Concat(m).ToArray();
			}

			/// <summary>
			/// Spawns the mob dist units ahead along fwd. When the spawn fails it returns null and
			/// leaves mobs and front untouched. Otherwise it disables MonsterAI, sets max and
			/// current health to hp (50000 by default), records the mob and makes it the new front
			/// target.
			/// </summary>
			internal Character pij(float dist, float hp = 50000, string prefab = "Greyling") {
				Character s = SelfTest.Mob(p, prefab, p.transform.position + fwd * dist);
				if (s == null) {
					return null;
				}
				MonsterAI a = s.GetComponent<MonsterAI>();
				if (a != null) {
					a.enabled = false;
				}
				s.SetMaxHealth(hp);
				s.SetHealth(hp);
				mobs.Add(s);
				front = s;
				return s;
			}

			/// <summary>
			/// Runs one swing at the front target. It refills stamina, waits for any earlier attack
			/// to end, moves a living front target 1.4 units ahead, faces fwd and retries
			/// StartAttack each frame for up to 1 s, then waits for that swing to finish.
			/// </summary>
			internal IEnumerator pik() {
				p.AddStamina(999);
				float t = 0f;
				// t grows by a fixed 0.05 per poll, not by real elapsed time, so the cap is about
				// 40 polls rather than an exact 2 s.
				while (t < 2f && (p.InAttack() || (p.m_currentAttack != null && !p.m_currentAttack.IsDone()))) {
					yield return SelfTest.W(0.05f);
					t += 0.05f;
				}
				if (front != null && !front.IsDead()) {
					SelfTest.PutAt(front, p.transform.position + fwd * 1.4f);
					yield return null;
				}
				SelfTest.RcLook(p, fwd);
				float seen = Time.time;
				bool started = p.StartAttack(null, false);
				while (!started && Time.time - seen < 1f) {
					yield return null;
					// Stamina is refilled and the facing reapplied before every retry, so neither
					// can cause a second refusal.
					p.AddStamina(999);
					SelfTest.RcLook(p, fwd);
					started = p.StartAttack(null, false);
				}
				if (!started) {
					Line("  (swing refused by the game for 1 s)");
				}
				Attack attack = p.m_currentAttack;
				float t2 = Time.time;
				// The wait ends when the attack finishes, after 3 s, or when a different attack
				// replaces it. If StartAttack was refused and attack is null, no waiting happens.
				while (Time.time - t2 < 3f && attack != null && !attack.IsDone() && p.m_currentAttack == attack) {
					yield return null;
				}
				yield return SelfTest.W(0.15f);
			}

			/// <summary>
			/// Clears the player and equips the hood, chest, legs and cape, skipping any piece that
			/// was not given. It then equips the bronze health trinket and wields the bronze axe,
			/// adding the iron axe when twin is true. trinket and the axe fields keep whatever Kit
			/// returned, null included.
			/// </summary>
			internal IEnumerator pil(bool twin) {
				SelfTest.Clear(p);
				string[] pieces = new string[4] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs", "CapeWolf" };
				foreach (string name in pieces) {
					ItemDrop.ItemData it = SelfTest.Kit(SelfTest.GiveRaw(p, name));
					if (it != null) {
						p.EquipItem(it);
					}
				}
				trinket = SelfTest.Kit(SelfTest.GiveRaw(p, "TrinketBronzeHealth"));
				if (trinket != null) {
					p.EquipItem(trinket);
				}
				axeA = SelfTest.Kit(SelfTest.GiveRaw(p, "AxeBronze"));
				yield return SelfTest.Wield(p, axeA, 4f);
				if (twin) {
					axeB = SelfTest.Kit(SelfTest.GiveRaw(p, "AxeIron"));
					yield return SelfTest.Wield(p, axeB, 4f);
				}
				yield return SelfTest.W(0.3f);
			}

			/// <summary>
			/// Passes only when fic returns text for every cue, and an empty cue list passes
			/// trivially. The log reads, for example, "X fx: expected A: a+b; seen A: &lt;fic
			/// text&gt;", using AgNone for cues with nothing seen.
			/// </summary>
			internal void pim(string notable, params BerserkerFx.Cue[] cues) {
				pig(cues.All((BerserkerFx.Cue c) => SelfTest.fic(c).Length > 0), notable + " fx: expected " + string.Join(" | ", cues.Select((BerserkerFx.Cue c) => c + ": " + string.Join("+", BerserkerFx.Expected(c)))) + "; seen " + string.Join(" | ", cues.Select((BerserkerFx.Cue c) => c + ": " + ((SelfTest.fic(c).Length > 0) ? SelfTest.fic(c) : SelfTest.AgNone))));
			}
		}
	}
}
