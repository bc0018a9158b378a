#if PT_TEST_HOOKS
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class ih
        {
            public static readonly ih lrs = new ih();
            public ih() { }

            internal string rom(string t)
            {
                return "{\"stat\":\"TreeDamageToElemental\",\"value\":1,\"form\":\"flat\",\"subject\":\"" + t + "\"}";
            }

            internal bool roo(Node n)
            {
                return !ClassTrees.IsClassNode(n) && !n.Broken && !n.IsMastery && n.Mods.Count == 1 && n.Mods[0].Key == Stat.DamagePct && n.Mods[0].Overs != null && n.Mods[0].Overs.Length == 1 && n.Mods[0].Overs[0] == Subject.Fire;
            }

            internal string rop(Subject s, string w)
            {
                return s == Subject.Elemental ? "<color=#8FD3FF>" + w + "</color>" : w;
            }

            internal bool roq(ForgeHost.Slot s)
            {
                return s.Alive;
            }

            internal bool ror(ForgeHost.Slot s)
            {
                return s.Alive;
            }

            internal float ros(ForgeHost.Slot s)
            {
                return ForgeHost.Holds(s);
            }

            internal bool rou(ForgeHost.Slot s)
            {
                return s.Alive;
            }

            internal float rov(ForgeHost.Slot s)
            {
                return s.Item.m_durability;
            }

            internal bool rox(ForgeHost.Slot s)
            {
                return s.Alive;
            }

            internal float roy(ForgeHost.Slot s)
            {
                return s.Item.m_durability;
            }

            internal bool roz(ForgeHost.Slot s)
            {
                return s.Alive;
            }

            internal float rpa(ForgeHost.Slot s)
            {
                return ForgeHost.Holds(s);
            }

            internal bool rpb(ForgeHost.Slot s)
            {
                return s.Alive;
            }

            internal float rpd(ForgeHost.Slot s)
            {
                return ForgeHost.Holds(s);
            }

            internal float rpe(ForgeHost.Slot s)
            {
                return ForgeHost.Holds(s) * (1f + SelfTest.idu(s.Item) + 0.5f) / Mathf.Max(0.1f, 1f + SelfTest.idu(s.Item));
            }

            internal float rpf(ForgeHost.Slot s)
            {
                return ForgeHost.Holds(s);
            }

            internal bool rph(float x)
            {
                return x > 0f;
            }

            internal bool rpi(float x)
            {
                return x > 0f;
            }

            internal bool rqi(string k)
            {
                return k.StartsWith("pt.class.");
            }

            internal int rqj(ClassTrees.ClassNode n)
            {
                return n.Node.Mods.Count;
            }

            internal float rra(float x)
            {
                return x;
            }

            internal string rrc(Subject x)
            {
                return x.ToString();
            }

            internal bool rrd(Character c)
            {
                return c.GetHealth() < 4999f;
            }

            internal string rro(Subject s, string w)
            {
                return TreeElemental.IsTarget(s) ? "<color=#8FD3FF>" + w + "</color>" : w;
            }

            internal bool rrp(Node n)
            {
                if (n.Icon == "v2:fire" && !n.IsDiamond)
                {
                    return n.Mods.Any(delegate(Mod m)
                    {
                        return m.Key == Stat.DamagePct && m.Overs != null && m.Overs.Length == 1 && m.Overs[0] == Subject.Fire;
                    });
                }

                return false;
            }

            internal bool rrr(Node n)
            {
                if (n.Icon == "v2:poison" && !n.IsDiamond)
                {
                    return n.Mods.Any(delegate(Mod m)
                    {
                        return m.Key == Stat.DamagePct && m.Overs != null && m.Overs.Contains<Subject>(Subject.Poison);
                    });
                }

                return false;
            }

            internal bool rrt(Mod m)
            {
                return m.Key == Stat.TreeDamageInstead && m.Overs != null && m.Overs.SequenceEqual(new Subject[]
                {
                    Subject.Fire,
                    Subject.Spirit
                }) && Mathf.Approximately(m.Value, 0.5f);
            }

            internal bool rru(Mod m)
            {
                return m.Key == Stat.GainAsExtra && m.Overs != null && m.Overs.Contains<Subject>(Subject.FromAllDamage) && m.Overs.Contains<Subject>(Subject.Spirit) && Mathf.Approximately(m.Value, 0.25f);
            }

            internal bool rrv(Mod m)
            {
                return m.Key == Stat.Conversion && m.Overs != null && m.Overs.Contains<Subject>(Subject.FromAllDamage) && m.Overs.Contains<Subject>(Subject.Item) && m.Overs.Contains<Subject>(Subject.Spirit);
            }

            internal bool rrw(Mod m)
            {
                return m.Key == Stat.CannotDeal;
            }

            internal bool rrx(ItemDrop.ItemData i)
            {
                return i.m_equipped && i.m_shared.m_armor > 0f;
            }

            internal bool rrz(Gems.GemDef d)
            {
                return d != null;
            }

            internal bool rsb()
            {
                return !Ravens.Carry.Active;
            }

            internal bool rsc(KeyValuePair<string, string> m)
            {
                return UI.ItemTooltip.StripTags(m.Key) == L.Id("gem.metric.weapon-damage-as-physical", "Weapon damage as physical");
            }

            internal bool rsd(Mod m)
            {
                return m.Overs != null && m.Overs.Contains(Subject.Spirit);
            }

            internal bool rse(Mod m)
            {
                return m.Key == Stat.EffectDurationPct;
            }

            internal bool rsn(Gems.GemDef g)
            {
                return g != null && g.IsSkill && !g.Rankless && (g.OwnTags & Gems.Tag.Projectile) != 0 && (g.OwnTags & Gems.Tag.Raven) == 0;
            }

            internal bool rth(Recipe r)
            {
                return r.m_item != null && r.m_item.name == "PT_MagicChisel";
            }

            internal float rtj(Collider c)
            {
                return c.bounds.max.y;
            }

            internal bool rtk(ItemDrop.ItemData x)
            {
                return x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_MagicChisel";
            }

            internal bool rtl(Collider c)
            {
                return c.enabled && c.gameObject.activeInHierarchy;
            }

            internal float rtm(Collider c)
            {
                return c.bounds.max.y;
            }

            internal bool rtv(Transform t)
            {
                return t.name == "PT_CraftCategory" && t.gameObject.activeSelf;
            }

            internal bool rtw(InventoryGui.RecipeDataPair x)
            {
                return x.InterfaceElement != null && x.InterfaceElement.activeSelf;
            }

            internal bool rtx(InventoryGui.RecipeDataPair x)
            {
                return x.Recipe != null && x.Recipe.m_item != null && x.Recipe.m_item.name == "Club";
            }

            internal bool rty(UnityEngine.UI.Button b)
            {
                return b.name == "PT_CraftSection";
            }

            internal string rtz(UnityEngine.UI.Button b)
            {
                return b.GetComponent<TMPro.TMP_Text>().text;
            }

            internal bool rua(UnityEngine.UI.ScrollRect x)
            {
                return x.name == "PT_CraftGrid";
            }

            internal bool rub(UnityEngine.UI.Button b)
            {
                return b.name == "PT_CraftSection";
            }

            internal bool ruj(Loot.LootCatalog.AffixDef d)
            {
                return d.Id == "tree.critchance-altattack.w";
            }

            internal bool rwv(Loot.LootDrops.Reward r)
            {
                return r.Prefab.name == "PT_Jewel_WombOfCorruption";
            }

            internal bool rxe(Loot.LootCatalog.TierDef t)
            {
                return t.Id == "T3";
            }

            internal string ryz(Preview.Line l)
            {
                return l.Name + (l.Note ? " (note)" : l.Rows != null ? " (mech)" : $" {l.HitNow:0.#}->{l.HitNext:0.#}");
            }

            internal bool rza(Preview.Line l)
            {
                return l.Note;
            }

            internal bool rzc(Preview.Line l)
            {
                return l.Note;
            }

            internal string rzd(Preview.Line l)
            {
                return l.Name;
            }

            internal bool rze(ItemDrop.ItemData i)
            {
                return ProjectileMods.AmmoKind(i) != Ammo.Kind.None;
            }

            internal bool rzf(Preview.Line l)
            {
                return l.Note;
            }

            internal string rzg(Preview.Line l)
            {
                return l.Name;
            }

            internal IEnumerable<Mod> scv(NodeOption o)
            {
                return o.Mods;
            }

            internal bool sdv(CreatureSpawner s)
            {
                ZNetView component = s.GetComponent<ZNetView>();

                if (component == null)
                {
                    return true;
                }

                ZDOExtraData.ConnectionType? connectionType = component.GetZDO()?.GetConnectionType();
                ZDOExtraData.ConnectionType connectionType2 = ZDOExtraData.ConnectionType.Spawned;
                return !(connectionType.GetValueOrDefault() == connectionType2 & connectionType != null);
            }

            internal bool sfe(ZDO s)
            {
                if (BlightShrines.Offer(s).Length == 2 && BlightShrines.Offer(s).All(delegate(string id)
                {
                    return BlightPacts.Get(id) != null;
                }))
                {
                    return BlightShrines.Offer(s).Distinct<string>().Count<string>() == 2;
                }

                return false;
            }

            internal string sfg(ZDO s)
            {
                return s.GetString(BlightShrines.OfferKey, "");
            }

            internal string sfh(BlightPacts.Pact x)
            {
                return x.Id;
            }

            internal bool sfi(ValueTuple<string, int> v)
            {
                return v.Item2 >= 5 && v.Item2 <= 7;
            }

            internal int sfj(ValueTuple<string, int> v)
            {
                return v.Item2;
            }

            internal string sfk(ValueTuple<string, int> v)
            {
                return v.Item1;
            }

            internal string sfl(ItemDrop.ItemData i)
            {
                return (i.m_dropPrefab != null) ? i.m_dropPrefab.name : i.m_shared.m_name;
            }

            internal bool sfz(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint" && !ThrownSlots.Locked(i);
            }

            internal bool sga(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint";
            }

            internal bool sgb(ItemDrop d)
            {
                string name;

                if (d.m_itemData != null && d.m_itemData.m_dropPrefab != null)
                {
                    name = d.m_itemData.m_dropPrefab.name;
                }
                else
                {
                    name = null;
                }

                return name == "AxeFlint";
            }

            internal bool sgc(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeFlint";
            }

            internal bool sgn(Gems.Cell c)
            {
                return c != null && !c.Sealed;
            }

            internal bool sgo(Gems.GemInstance g)
            {
                return g.Def != null && g.Def.Id == "spell-fireball";
            }

            internal float sgp(Gems.Node e)
            {
                return Gems.MetaEnergy.TriggerCost(e);
            }

            internal bool shp(LootAffixes.Rolled r)
            {
                return r.Id == LootAffixes.JewelRiftTo.Id;
            }

            internal bool shq(Node n)
            {
                if (n.Size == NodeSize.Socket)
                {
                    return n.Links.Any(delegate(string l)
                    {
                        Node node;
                        return Tree.Nodes.TryGetValue(l, out node) && JewelReveal.IsJewelSlot(node);
                    });
                }

                return false;
            }

            internal string shs(Node n)
            {
                return n.Id;
            }

            internal bool sht(Node n)
            {
                return JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal;
            }

            internal bool shu(string id)
            {
                return !JewelReveal.Concealed(Tree.Nodes[id]);
            }

            internal bool shv(string o)
            {
                return JewelReveal.Concealed(Tree.Nodes[o]);
            }

            internal bool shw(string o)
            {
                return JewelReveal.Concealed(Tree.Nodes[o]);
            }

            internal bool sid(string id)
            {
                EnemyDifficulty.Stage stage = EnemyDifficulty.Classify(id);
                return stage != EnemyDifficulty.Stage.None && stage > EnemyDifficulty.Stage.Easy;
            }

            internal bool sih(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone" && Gathering.Stamped(i) == 0f;
            }

            internal bool sii(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == "Stone" && Gathering.Stamped(i) > 0f;
            }

            internal bool sij(ItemDrop d)
            {
                return SelfTest.ilw(d) && Utils.GetPrefabName(d.gameObject) == "Stone" && Gathering.Stamped(d.m_itemData) == 0f;
            }

            internal int sim(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }

            internal bool sio(GameObject g)
            {
                return g != null && g.GetComponent<ItemDrop>() != null;
            }

            internal bool sip(Character c)
            {
                return Dummy.Is(c);
            }

            internal bool siq(Character c)
            {
                return c != null && !(c is Player) && !c.IsDead() && Encounters.Mirror.MirrorRules.OfMirror(c) && c.gameObject.activeSelf;
            }

            internal Mod skk(Stat x)
            {
                return new Mod(x, SelfTest.LumAbsFloor, false)
                {
                    Overs = new Subject[]
                    {
                        Subject.Minion
                    }
                };
            }

            internal bool skl(string id)
            {
                return id.StartsWith("auto:KnockbackPct");
            }

            internal bool skm(string id)
            {
                return id.StartsWith("auto:KnockbackPct");
            }

            internal bool skn(string id)
            {
                return !id.StartsWith("auto:");
            }

            internal Loot.LootCatalog.AffixDef slb(string id)
            {
                return Loot.LootCatalog.Find(id);
            }

            internal bool slc(Loot.LootCatalog.AffixDef d)
            {
                return d != null && d.AutoText && d.WorkTool && d.Weight > 0f && d.Tiers.Count == 8;
            }

            internal bool sld(string x)
            {
                return SelfTest.ChiselRows.Any(delegate(string id)
                {
                    return x.Contains(id);
                });
            }

            internal string sle(string id)
            {
                return id;
            }

            internal int slf(string id)
            {
                return 0;
            }

            internal bool slg(int n)
            {
                return n > 0;
            }

            internal string slh(KeyValuePair<string, int> kv)
            {
                return string.Concat(new string[]
                {
                    kv.Key,
                    " ",
                    kv.Value.ToString(),
                    "/400"
                });
            }

            internal bool slx(Character c)
            {
                return Dummy.Is(c);
            }

            internal string snc(Loot.GearEnvelope.Affix a)
            {
                return a.Def + ":" + a.Tier;
            }

            internal string snd(Loot.GearEnvelope.Affix a)
            {
                return a.Def + ":" + a.Tier;
            }

            internal int sne(KeyValuePair<ItemCorruption.Outcome, int> kv)
            {
                return kv.Value;
            }

            internal string snf(KeyValuePair<ItemCorruption.Outcome, int> kv)
            {
                return string.Concat(new string[]
                {
                    kv.Key.ToString(),
                    " ",
                    ((float)kv.Value * 100f / 4000f).ToString("0.#"),
                    "%"
                });
            }

            internal bool sng(Loot.UniqueItems.Line l)
            {
                return l.Affix == "jewel.path-stat";
            }

            internal bool snh(Loot.UniqueItems.PoolEntry x)
            {
                return x.Ref.StartsWith(Stat.SteadfastThresholdFlat.ToString() + "|");
            }

            internal bool sni(LootAffixes.Rolled x)
            {
                string @ref = x.Ref;
                bool result;

                if (@ref != null)
                {
                    result = @ref.StartsWith(Stat.SteadfastThresholdFlat.ToString() + "|");
                }
                else
                {
                    result = false;
                }

                return result;
            }

            internal void soq(string k)
            {
            }

            internal bool sor(ClassTrees.ClassNode n)
            {
                return !n.Start && n.Node.Mods.Count > 0;
            }

            internal bool sos(ClassTrees.ClassNode n)
            {
                return !n.Start;
            }

            internal string sot(MeshRenderer r)
            {
                return r.name;
            }

            internal bool sou(string n)
            {
                return n.ToLowerInvariant().Contains("open") || n.ToLowerInvariant().Contains("lod") && !n.ToLowerInvariant().Contains("lod0");
            }

            internal bool sov(ItemDrop.ItemData i)
            {
                string result;

                if (i.m_dropPrefab != null)
                {
                    result = i.m_dropPrefab.name;
                }
                else
                {
                    result = null;
                }

                return result == "Bread";
            }

            internal int sow(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }

            internal bool sox(ItemDrop.ItemData i)
            {
                return Mathf.Abs(Crafting.Stamped(i, "pt.food") - 0.66f) > 0.001f || Crafting.Stamped(i, "pt.foodfresh") <= 0f;
            }

            internal int soy(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }

            internal bool soz(Gems.GemDef g)
            {
                return g.IsCurse;
            }

            internal string spa(Gems.GemDef g)
            {
                return g.Id;
            }

            internal float spb(Character f)
            {
                return (f != null) ? f.GetHealth() : 0f;
            }

            internal bool spc(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == "AtgeirIron";
            }

            internal bool spd(Character c)
            {
                return Dummy.Is(c);
            }

            internal bool spt(Gems.GemDef g)
            {
                return g != null && g.IsSpell && g.CastWith.Length == 0 && g.P("cost") > 0f && g.TopRank == 15;
            }

            internal bool spu(Gems.GemDef g)
            {
                return g != null;
            }

            internal bool spv()
            {
                return Gems.DropSpells.OrbsAlive == 0;
            }

            internal bool spw(CreatedTarget x)
            {
                return x != null && x.Kind == CreatedKind.IceCrystal && x.transform.Find("wall") != null;
            }

            internal Vector3 spx(Vector3 s, CreatedTarget x)
            {
                return s + x.transform.position;
            }

            internal bool spy()
            {
                return !CreatedTargets.All.Any(delegate(CreatedTarget x)
                {
                    return x != null && x.Kind == CreatedKind.IceCrystal;
                });
            }

            internal bool sqa(CreatedTarget x)
            {
                return x != null && x.Kind == CreatedKind.IceCrystal;
            }

            internal bool sqb(KeyValuePair<string, string> kv)
            {
                return kv.Key == L.Id("gem.prop.limit", "Limit");
            }

            internal bool sqc(Gems.DropLooks.Look l)
            {
                return l != Gems.DropLooks.Look.Count;
            }

            internal string sqd(Gems.DropLooks.Look l)
            {
                return l.ToString() + " " + Gems.DropLooks.Shown[(int)l].ToString();
            }

            internal bool sra(Loot.LootCatalog.TierDef t)
            {
                return !t.Special && !Loot.TierNames.Reserved(t.Id);
            }

            internal float srb(Loot.LootCatalog.TierDef t)
            {
                return UnityEngine.Mathf.Abs(t.Max);
            }

            internal bool srx(RunicCraft.Enchants.Row r)
            {
                return r.Place == Loot.LootCatalog.Place.Prefix;
            }

            internal bool sry(RunicCraft.Enchants.Row r)
            {
                return r.Place == Loot.LootCatalog.Place.Suffix;
            }

            internal bool srz(RunicCraft.Enchants.Row r)
            {
                return r.Boss != null;
            }

            internal bool ssa(RunicCraft.Enchants.Row r)
            {
                return r.Tiers[5] != null;
            }

            internal string ssc(RunicCraft.Enchants.Row r)
            {
                return r.Id;
            }

            internal bool ssd(RunicCraft.Enchants.Row r)
            {
                return !r.Def.Mods.Exists(delegate(Loot.LootCatalog.ModTemplate m)
                {
                    return m.Stat == Stat.GemLevel;
                });
            }

            internal bool ssf(Loot.LootCatalog.AffixDef d)
            {
                return d.Mods.Exists(delegate(Loot.LootCatalog.ModTemplate m)
                {
                    return m.Stat == Stat.GemLevel;
                });
            }

            internal bool ssh(RunicCraft.Enchants.Row r)
            {
                return r.Boss != null || Enumerable.Range(0, 5).All(delegate(int i)
                {
                    return r.Tiers[i] != null;
                });
            }

            internal string ssi(RunicCraft.Enchants.Tab t)
            {
                return t.Id;
            }

            internal bool ssj(RunicCraft.Enchants.Row r)
            {
                return r != null;
            }

            internal bool ssk(string id)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(id);
                return ((itemPrefab != null) ? itemPrefab.GetComponent<ItemDrop>() : null)?.m_itemData.GetIcon()?.texture?.width == 64;
            }

            internal string ssl(string id)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(id);
                return id + " " + ((itemPrefab != null) ? itemPrefab.GetComponent<ItemDrop>() : null)?.m_itemData.GetIcon()?.name;
            }

            internal bool ssm(Loot.LootDrops.Reward x)
            {
                return x != null;
            }

            internal string ssn(Loot.LootDrops.Reward x)
            {
                return x.Data["pt.scroll"];
            }

            internal bool sso(string x)
            {
                return x.EndsWith(":1");
            }

            internal bool ssp(ItemDrop d)
            {
                return RunicCraft.EnchantLoot.IsScroll(Utils.GetPrefabName(d.gameObject));
            }

            internal bool ssq(ItemDrop.ItemData x)
            {
                GameObject dropPrefab = x.m_dropPrefab;
                string name;

                if (dropPrefab != null)
                {
                    name = dropPrefab.name;
                }
                else
                {
                    name = null;
                }

                return RunicCraft.EnchantLoot.IsScroll(name);
            }

            internal bool ssr(ItemDrop.ItemData x)
            {
                GameObject dropPrefab = x.m_dropPrefab;
                string name;

                if (dropPrefab != null)
                {
                    name = dropPrefab.name;
                }
                else
                {
                    name = null;
                }

                return RunicCraft.EnchantLoot.IsScroll(name);
            }

            internal bool sss(Loot.GearEnvelope.Affix a)
            {
                return a.Place == Loot.LootCatalog.Place.Prefix;
            }

            internal bool sst(RunicCraft.Enchants.Row r)
            {
                return r.Id == "weapon.local-damage";
            }

            internal bool ssu(bool x)
            {
                return x;
            }

            internal string ssv(Loot.LootCatalog.TierDef t)
            {
                if (t == null)
                {
                    return null;
                }

                return t.Id;
            }

            internal bool ssw(RunicCraft.Enchants.Row r)
            {
                return r.Id == "weapon.local-attack-speed";
            }

            internal bool ssx(Loot.GearEnvelope.Affix a)
            {
                return a.Place == Loot.LootCatalog.Place.Prefix && a.Def != "weapon.local-damage";
            }

            internal bool ssy(RunicCraft.Enchants.Row r)
            {
                return r.Boss != null;
            }

            internal bool ssz(RunicCraft.Enchants.Row r)
            {
                return r.Def.AutoText;
            }

            internal bool sta(RunicCraft.Enchants.Row r)
            {
                return Array.IndexOf<string>(r.Def.AllowAll, "quiver") >= 0;
            }

            internal bool stb(RunicCraft.Enchants.Row r)
            {
                return r.Def.AutoText;
            }

            internal bool stc(RunicCraft.Enchants.Row r)
            {
                return Enumerable.Range(0, 4).All(delegate(int i)
                {
                    return r.Tiers[i] != null;
                });
            }

            internal string std(RunicCraft.Enchants.Row r)
            {
                return RunicCraft.EnchantLoot.RowName(r) + " [" + string.Join(",", r.Def.AllowAll) + "]";
            }

            internal bool ste(RunicCraft.Enchants.Row r)
            {
                return !r.Def.Generation && r.Def.Weight <= 0f;
            }

            internal bool stf(Loot.GearEnvelope.Affix a)
            {
                return a.Place == Loot.LootCatalog.Place.Suffix;
            }

            internal bool svf(RectTransform t)
            {
                return t.name == "PT_ItemBody";
            }

            internal bool svm(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab?.name == "Wishbone";
            }

            internal bool svn(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab?.name == "Hammer";
            }

            internal int svo(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }

            internal bool svp(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab?.name == "Wood";
            }

            internal int svq(ItemDrop.ItemData i)
            {
                return i.m_stack;
            }

            internal bool svr(ItemDrop.ItemData i)
            {
                return i.m_dropPrefab?.name == "Wood";
            }

            internal bool svs(HotkeyBar b)
            {
                return b != null && b.m_elements != null && b.m_elements.Count > 0;
            }

            internal string sxn(Loot.LootCatalog.TierDef x)
            {
                return string.Concat(new string[]
                {
                    x.Id,
                    " ",
                    x.Min.ToString(),
                    "-",
                    x.Max.ToString(),
                    "@",
                    x.MinLevel.ToString()
                });
            }

            internal bool sxo(string id)
            {
                Node node;
                return Tree.Nodes.TryGetValue(id, out node) && node.Mods.Count > 0;
            }

            internal string syb(string id)
            {
                return id + " «" + Tree.Nodes[id].Title + "»";
            }

            internal bool syc(LootAffixes.Rolled r)
            {
                return r.Id == LootAffixes.JewelRiftTo.Id;
            }

            internal bool syd(Jewels.Kind k)
            {
                return k.Id == "PT_Jewel_EyeBetweenWorlds";
            }

            internal bool sye(Node n)
            {
                if (n.Size == NodeSize.Socket)
                {
                    return n.Links.Any(delegate(string l)
                    {
                        Node node;
                        return Tree.Nodes.TryGetValue(l, out node) && JewelReveal.IsJewelSlot(node);
                    });
                }

                return false;
            }

            internal string syg(Node n)
            {
                return n.Id;
            }

            internal bool syh(Node n)
            {
                return JewelReveal.IsJewelSlot(n) && n.Size == NodeSize.Portal;
            }

            internal bool syi(LootAffixes.Rolled r)
            {
                return r.Id == LootAffixes.JewelRiftTo.Id;
            }

            internal bool syj(string l)
            {
                Node node;
                return Tree.Nodes.TryGetValue(l, out node) && JewelReveal.IsJewelSlot(node);
            }

            internal bool syk(string o)
            {
                return JewelReveal.Concealed(Tree.Nodes[o]);
            }

            internal string syl(string o)
            {
                return o + " hidden " + JewelReveal.Concealed(Tree.Nodes[o]).ToString();
            }

            internal bool sym(string o)
            {
                return !TreeAreas.Visible(Tree.Nodes[o]);
            }

            internal bool syn(Loot.LootCatalog.EntryDef u)
            {
                return u.Id == "PT_Jewel_EyeBetweenWorlds";
            }

            internal bool syo(Loot.LootCatalog.EntryDef u)
            {
                return u.Id == "PT_Jewel_EyeBetweenWorlds";
            }

            internal bool syy(Gems.Node x)
            {
                return x.Def.Id == "tech-cyclone";
            }

            internal bool syz(Gems.Node s)
            {
                return s.Def.Id == "wide";
            }

            internal bool sza(Compat.CompatModes.Mod m)
            {
                return m.Guid == "ishid4.mods.betterarchery";
            }

            internal bool tca(GameObject x)
            {
                return x != null;
            }

            internal float tcb(ParticleSystem ps)
            {
                return ps.main.startDelay.constantMax;
            }

            internal string tcc(ZSFX z)
            {
                return z.m_minDelay.ToString("0.00");
            }

            internal int tcd(ParticleSystem ps)
            {
                return ps.particleCount;
            }

            internal int tce(ParticleSystem ps)
            {
                return ps.particleCount;
            }

            internal void teq(Selnotix.Api.GemUse u)
            {
            }

            internal void ter(Selnotix.Api.GemUse u)
            {
            }

            internal void tes(Selnotix.Api.GemUse u)
            {
            }

            internal void tet(Selnotix.Api.GemUse u)
            {
            }

            internal void teu(Selnotix.Api.GemUse u)
            {
            }
        }
    }
}
#endif
