/*
 * Holds the predicates and per-probe state objects that the self-test coroutines pass to LINQ
 * queries, wait loops and callbacks. The class ih collects stateless checks and selectors, and
 * each small sealed class carries the locals that one probe shares with its lambdas. In the equip
 * probe, ii owns the player, spawned targets and equipped kit. Its methods are used in sequence:
 * reset class data, equip a kit, spawn a frozen target, swing, then capture a showcase screenshot.
 * The other carriers expose run, door, room and status checks that probes poll, and string or flag
 * fields that callbacks fill for the probe to log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using HallMaps = PassiveTree.Encounters.HallMaps;
using Halls = PassiveTree.Encounters.Halls;

namespace PassiveTree
{
public static partial class SelfTest
{
        // Closure state of the local checks below, as the decompiler split them out.
        private struct iq { public Player p; }
    private sealed partial class ih
    {
        /// <summary>
        /// True only for socket-sized nodes linked to at least one node that JewelReveal counts as
        /// a jewel slot; links with no entry in Tree.Nodes are skipped by TryGetValue instead of
        /// throwing.
        /// </summary>
        internal bool xbi(PassiveTree.Node n)
            { return n.Size == NodeSize.Socket && n.Links.Any((string l) => Tree.Nodes.TryGetValue(l, out var a) && JewelReveal.IsJewelSlot(a)); }
        internal string xbk(PassiveTree.Node n)
            { return n.Id; }

        internal bool xbl(LootAffixes.Rolled r)
            { return r.Id == LootAffixes.JewelRiftTo.Id; }

        /// <summary>
        /// A null object, or one without ItemDrop, gives a null item type through the
        /// null-conditional chain, and null never equals Trinket, so the result is false.
        /// </summary>
        internal bool xcl(UnityEngine.GameObject g)
            { return g != null && g.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket; }
        /// <summary>
        /// Only panels active in the hierarchy whose name exactly matches one of three names,
        /// case-sensitive, pass.
        /// </summary>
        internal bool xcm(UnityEngine.RectTransform r)
            { return r.gameObject.activeInHierarchy && (r.name == "Selnotix equipment" || r.name == "PT_TrinketSeats" || r.name == "Equipment and crafting frame"); }
        internal string xcn(UnityEngine.RectTransform r)
            { return r.name; }
        /// <summary>
        /// A null item prints "-" in place of its grid position.
        /// </summary>
        internal string xco(ItemDrop.ItemData it)
            { return it?.m_gridPos.ToString() ?? "-"; }

        /// <summary>
        /// A missing Definition yields null, and null == true is false, so such affixes are
        /// filtered out.
        /// </summary>
        internal bool xdh(PassiveTree.Loot.GearEnvelope.Affix a)
            { return a.Definition?.TrinketPulse == true; }
        internal bool xdi(GearEnvelope.Affix a)
            { return a.Place == LootCatalog.Place.Prefix; }
        internal bool xdj(GearEnvelope.Affix a)
            { return a.Place == LootCatalog.Place.Suffix; }

        internal bool xdk(PassiveTree.Loot.LootCatalog.AffixDef d)
            { return d.Id == "trinket.effect-limit-fire"; }
        internal bool xdl(PassiveTree.Loot.GearEnvelope.Affix a)
            { return a.Definition?.TrinketPulse == true; }

        internal IEnumerable<GearEnvelope.RawMod> xdm(GearEnvelope.Affix a)
            { return a.Mods; }

        internal IEnumerable<GearEnvelope.RawMod> xdn(GearEnvelope.Affix a)
            { return a.Mods; }

        internal float xdo(GearEnvelope.RawMod m)
            { return m.Value; }

        internal IEnumerable<GearEnvelope.RawMod> xdp(GearEnvelope.Affix a)
            { return a.Mods; }

        internal float xdq(GearEnvelope.RawMod m)
            { return m.Value; }

        /// <summary>
        /// Passes when id and tier are unchanged and the value exactly doubled within float
        /// tolerance; for example 12 to 24 passes, while 12 to 25 or a tier change fails.
        /// </summary>
        internal bool xdr(Selnotix.Api.AffixInfo before, Selnotix.Api.AffixInfo after)
            { return before.Id == after.Id && before.Tier == after.Tier
                     && Mathf.Approximately(before.Value * 2f, after.Value); }

        /// <summary>
        /// Identity predicate, so a list of check results can be tested with All or Count.
        /// </summary>
        internal bool xds(bool ok)
            { return ok; }
    /// <summary>
    /// A gem cell counts as free only when it is open and nothing sits in it.
    /// </summary>
    internal bool xeb(PassiveTree.Gems.Cell x)
            { return GemPlayer.State.IsOpen(x.Id) && GemPlayer.State.At(x.Id) == null; }
    internal bool xec(StaffSpells.Spell x)
            { return x.Id == "spell-blood-ward"; }
    internal bool xed(PassiveTree.Gems.StaffSpells.Spell x)
            { return x.Id == "spell-swarm-call"; }
    
    /// <summary>
    /// Pairs each recipe row's item with the hue CraftSalvage reports for that row's interface
    /// element.
    /// </summary>
    internal (ItemDrop.ItemData, Color) xee(InventoryGui.RecipeDataPair e)
            { return (e.ItemData, CraftSalvage.TestRowHue(e.InterfaceElement)); }

    /// <summary>
    /// True when the title holds any character in U+0400 to U+04FF, the Cyrillic block; a null node
    /// or title gives false.
    /// </summary>
    internal bool xef(PassiveTree.Node n)
            { return n?.Title != null && n.Title.Any(c => c >= '\u0400' && c <= '\u04FF'); }
    internal string xeh(PassiveTree.Node n)
            { return n.Id + " " + n.Title; }
    
    /// <summary>
    /// Passes only if the text jsy returns for the line contains this exact phrase, including the
    /// plus sign and percent.
    /// </summary>
    internal bool xei(string l)
            { return Plain(l).Contains("+22% draw and reload speed"); }
    
    internal float xet((string, Rect) b)
            { return b.Item2.height; }
    /// <summary>
    /// Zero heights are accepted; only negative heights fail.
    /// </summary>
    internal bool xeu(float x)
            { return x >= 0f; }
    internal float xev((string, UnityEngine.Rect) b)
            { return b.Item2.yMax; }
    internal float xew(float x, float y)
            { return Mathf.Abs(x - y); }
    /// <summary>
    /// Two edges count as aligned when they differ by under half a unit; 120.3 against 120.6 gives
    /// 0.3 and passes.
    /// </summary>
    internal bool xex(float d)
            { return d < 0.5f; }

    /// <summary>
    /// Keeps at most one decimal and drops a trailing zero: 2.0 prints "2" and 3.14 prints "3.1".
    /// </summary>
    internal string xez(float x)
            { return x.ToString("0.#"); }
    
    internal bool xff(LootCatalog.TableDef t)
            { return t.Chests.Length != 0; }
    /// <summary>
    /// A table "t1" with chests a and b and five entries prints "t1[a,b]:5".
    /// </summary>
    internal string xfg(LootCatalog.TableDef t)
            { return t.Id + "[" + string.Join(",", t.Chests) + "]:" + t.Entries.Count; }
    /// <summary>
    /// A reward counts as unique only when it has a prefab whose name UniqueGear.Find resolves.
    /// </summary>
    internal bool xfh(LootDrops.Reward r)
            { return r.Prefab != null && UniqueGear.Find(r.Prefab.name) != null; }
    internal bool xfi(LootCatalog.EntryDef e)
            { return e.Id == "PT_Unique_CurseHood"; }
    internal bool xfj(PassiveTree.Loot.LootCatalog.EntryDef e)
            { return e.Id == "PT_Unique_CurseHood"; }
    /// <summary>
    /// Non-lightning pairs always pass; only lightning pairs are checked by WetInversionMultOk.
    /// </summary>
    internal bool xfk(HitData.DamageModPair m)
            { return m.m_type != HitData.DamageType.Lightning || WetInversionMultOk(m); }
    internal string xfl(HitData.DamageModPair m)
            { return m.m_type + " " + m.m_modifier; }
    internal bool xfm(Mod r)
            { return r.Key == Stat.Conversion; }
    internal bool xfn(PassiveTree.Gems.GemDef g)
            { return g.Curse != null; }

    /// <summary>
    /// Entries with no source list count as not corrupted, as do lists without the "corrupted" tag.
    /// </summary>
    internal bool xfo(PassiveTree.Loot.LootCatalog.EntryDef e)
            { return e.Sources == null || Array.IndexOf(e.Sources, "corrupted") < 0; }

    internal bool xgc(ItemDrop.ItemData i)
            { return i.m_shared.m_ammoType == "$ammo_bolts"; }
    /// <summary>
    /// Builds the expected text from VanillaResists, so the match follows whatever label that code
    /// produces for pierce blocking.
    /// </summary>
    internal bool xgv(string r)
            { return r.Contains(VanillaResists.Blocking(VanillaResists.Label(HitData.DamageType.Pierce))); }

    internal bool xgw(string r)
            { return r.Contains("Frost") && r.Contains("+"); }
    internal bool xgx(string r)
            { return r.Contains("Frost") && r.Contains("+"); }

    /// <summary>
    /// The match needs the multiplication sign "×", not the letter x.
    /// </summary>
    internal bool xgy(string r)
            { return r.Contains("Fire") && r.Contains("×2"); }

    
    /// <summary>
    /// Unity's implicit bool makes a destroyed or null character return 0, and a character with no
    /// entry in HitsOn also returns 0.
    /// </summary>
    internal int xhw(Character f)
            { return f && BladeWaves.HitsOn.TryGetValue(f, out int c) ? c : 0; }
    internal bool xhx(int c)
            { return c == 3; }
    /// <summary>
    /// Bleeding counts if either Combat reports it or the bleed gauge is above zero.
    /// </summary>
    internal bool xhy(Character f)
            { return f && (Combat.Bleeding(f) || AilmentGauges.Level(f, AilmentGauges.Kind.Bleed) > 0f); }
    internal bool xit(UnityEngine.UI.Button b)
            { return b.name == "PovWiki"; }
    internal int xjm(ItemDrop.ItemData i)
            { return i.m_stack; }
    
    internal int xjn(ItemDrop.ItemData i)
            { return i.m_stack; }
    /// <summary>
    /// Items with no custom data dictionary fail instead of throwing.
    /// </summary>
    internal bool xjo(ItemDrop.ItemData i)
            { return i.m_customData != null && i.m_customData.ContainsKey("pt.pack.gate"); }

    internal bool xka(int n)
            { return n == 2 || n == 3; }
    internal int xkb(int n) { return n; }
    
    internal bool xkc(Player.MinorActionData q)
            { return q.m_type == Player.MinorActionData.ActionType.Reload; }
    /// <summary>
    /// Destroyed targets fail through Unity's implicit bool before their Kind is checked.
    /// </summary>
    internal bool xkk(CreatedTarget x)
            { return x && CreatedTargets.Solid(x.Kind); }

    internal bool xkl(Character f)
            { return f != null && !f.IsDead(); }
    internal float xkm(Character f)
            { return f.GetHealth(); }
    internal bool xkn(Character f)
        { return f && !f.IsDead(); }
    internal bool xko(Character f)
        { return f && !f.IsDead(); }
    /// <summary>
    /// Missing or dead targets report zero health, so totals over a list never touch a destroyed
    /// object.
    /// </summary>
    internal float xkp(Character f)
        { return !f || f.IsDead() ? 0f : f.GetHealth(); }
    internal bool xkq(Character c)
        { return c != null && c.IsTamed() && !c.IsPlayer(); }
    internal bool xkr(Character f)
        { return !f || f.IsDead(); }
    }

    #region probe Equip

    /// <summary>
    /// Shared state for the equip probe: the player, facing, spawned targets, equipped items and
    /// the failure count.
    /// </summary>
    sealed class ii
    {
        /// <summary>
        /// Number of failed checks; only xlv increments it.
        /// </summary>
        public int bad;
        public Player p;

        /// <summary>
        /// Prepended to every row set by xlx, so each test keeps these rows active.
        /// </summary>
        public Mod[] rageRows;

        public Vector3 fwd;

        public List<Character> mobs;

        public Character front;

        /// <summary>
        /// Set by xma; axeB stays null unless the twin setup ran.
        /// </summary>
        public ItemDrop.ItemData trinket, axeA, axeB;

        public EnvMan em;

        /// <summary>
        /// Logs each check indented, marks failures, and counts them in bad.
        /// </summary>
        internal void xlv(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal void xlw()
        {
            // ToList takes a snapshot of the keys, because removing from the dictionary while
            // enumerating Keys directly would throw InvalidOperationException.
            foreach (string k in p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
                p.m_customData.Remove(k);

            p.m_customData.Remove("pt.sub.active");
            // Stats are recomputed after removal so the cleared class data no longer affects them;
            // the call is skipped when there is no current progress.
            Progress.Current?.RecomputeStats();
        }

        internal Mod[] xlx(params Mod[] m)
            { return rageRows.Concat(m).ToArray(); }
        /// <summary>
        /// Spawns a target dist units ahead along fwd and disables its AI so it stays put; a failed
        /// spawn returns null and leaves front unchanged.
        /// </summary>
        internal Character xly(float dist, float hp = 50000f, string prefab = "Greyling")
        {
            Character m = Mob(p, prefab, p.transform.position + fwd * dist);
            if (m == null) return null;

            if (m.GetComponent<MonsterAI>() is { } ai) ai.enabled = false;

            // Max health is set before current health so the new value is not clamped by the old
            // maximum.
            m.SetMaxHealth(hp);
            m.SetHealth(hp);

            mobs.Add(m);

            return front = m;
        }

        /// <summary>
        /// Swings once at front. It waits for any earlier attack to end, moves a live front 1.4
        /// units ahead, retries StartAttack for up to one second, then waits up to three seconds
        /// for this swing to finish.
        /// </summary>
        internal IEnumerator xlz()
        {
            p.AddStamina(999f);
            // The two-second bound counts nominal 0.05 steps, not measured time.
            for (float t = 0f; t < 2f && (p.InAttack() || (p.m_currentAttack != null && !p.m_currentAttack.IsDone())); t += 0.05f)
                yield return W(0.05f);
            if (front != null && !front.IsDead()) { PutAt(front, p.transform.position + fwd * 1.4f); yield return null; }

            RcLook(p, fwd);

            float ts = Time.time;
            bool go = p.StartAttack(null, false);
            // Before each retry the coroutine refills stamina and re-aims along fwd, then tries
            // again on the next frame.
            while (!go && Time.time - ts < 1f) { yield return null; p.AddStamina(999f); RcLook(p, fwd); go = p.StartAttack(null, false); }
            if (!go) Line("  (swing refused by the game for 1 s)");

            // Captures the swing so the wait also ends if the player starts a different attack.
            Attack sw = p.m_currentAttack;
            float t0 = Time.time;
            while (Time.time - t0 < 3f && sw != null && !sw.IsDone() && p.m_currentAttack == sw) yield return null;
            yield return W(0.15f);
        }

        /// <summary>
        /// Clears the player, equips armour and a trinket, then wields one axe, or two when twin is
        /// set; items Kit returns as null are skipped.
        /// </summary>
        internal IEnumerator xma(bool twin)
            {
                Clear(p);

                foreach (string c in new[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs", "CapeWolf" })
                {
                    ItemDrop.ItemData d = Kit(GiveRaw(p, c));
                    if (d != null) p.EquipItem(d, true);
                }

                trinket = Kit(GiveRaw(p, "TrinketBronzeHealth"));

                if (trinket != null)
                    p.EquipItem(trinket, true);

                axeA = Kit(GiveRaw(p, "AxeBronze"));
                yield return Wield(p, axeA, 4f);
                if (twin)
                {
                    axeB = Kit(GiveRaw(p, "AxeIron"));
                    yield return Wield(p, axeB, 4f);
                }

                // Waits ArenaBumpsMax after equipping before any test runs.
                yield return W(ArenaBumpsMax);
            }
        internal void xmb(string notable, params BerserkerFx.Cue[] cues)
        {
            // Passes only when every cue has non-empty idk text; the log pairs each cue's expected
            // parts with what was seen, or AgNone when nothing was seen.
            xlv(
                cues.All(c => SeenOf(c).Length > 0),
                notable + " fx: expected " + string.Join(" | ", cues.Select(c => c + ": " + string.Join("+", BerserkerFx.Expected(c)))) + "; seen " + string.Join(" | ", cues.Select(c => c + ": " + (SeenOf(c).Length > 0 ? SeenOf(c) : AgNone))));
        }

        /// <summary>
        /// Picks a focus: the argument, else a live front, else the nearest live non-player within
        /// 7 units. It then forces midday clear weather, hides the HUD, turns the showcase on,
        /// captures a screenshot and restores the HUD flag.
        /// </summary>
        internal IEnumerator xmc(string notable, Character focus = null)
            {
                if (focus == null)
                    focus = front != null && !front.IsDead() ? front : null;

                if (focus == null)
                {
                    // Squared distance, so only characters closer than 7 units are considered.
                    float best = 49f;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c == p || c.IsDead() || c.IsPlayer()) continue;
                        float d = (c.transform.position - p.transform.position).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            focus = c;
                        }
                    }
                }

                    if (em != null)
                    {
                        em.m_debugTimeOfDay = true;
                        em.m_debugTime = 0.5f;
                        em.SetForceEnvironment("Clear");
                    }

                // Records the user's HUD choice so it can be restored after the capture.
                bool hud = Hud.instance != null && Hud.instance.m_userHidden;
                if (Hud.instance != null) Hud.instance.m_userHidden = true;

                BerserkerShowcase.Player = p;
                BerserkerShowcase.Focus = focus;
                BerserkerShowcase.Forward = fwd;
                BerserkerShowcase.On = true;
                // Two frames let the showcase settle; CaptureScreenshot writes at the end of a
                // frame, so one more frame passes before the showcase is turned off.
                yield return null;
                yield return null;
                ScreenCapture.CaptureScreenshot(ntBase + "-berserker-" + notable + ".png");
                yield return null;
                BerserkerShowcase.On = false;

                if (Hud.instance != null) Hud.instance.m_userHidden = hud;
                yield return W(0.05f);
            }

        /// <summary>
        /// Sets health to a share of maximum, never below 1, so a share of 0 does not kill; 200 max
        /// with share 0.3 gives 60.
        /// </summary>
        internal void xmd(float share)
            { p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * share)); }
    }

    /// <summary>
    /// Runs one row set against a fresh target through ii and stores the outcome in static fields.
    /// </summary>
    sealed class ij
    {
        public Mod noCrit;

        public ii xme;

        /// <summary>
        /// Applies rows plus noCrit, waits, spawns a target 1.4 units ahead with hp, swings, then
        /// records Corrosion on the target, the target, and Berserker.LastRendBase.
        /// </summary>
        internal IEnumerator xmf(float hp, float share, params Mod[] rows)
            {
                Rows(rows.Concat(new[] { noCrit }).ToArray());
                yield return W(ArenaBumpsMax);

                Character mob = xme.xly(1.4f, hp);
                yield return W(0.4f);
                yield return xme.xlz();
                // A failed spawn records -1 so the caller can tell it apart from a zero reading.
                lastShare = mob != null ? Corrosion.On(mob) : -1f;
                lastMob = mob;
                lastBase = Berserker.LastRendBase;
            }
    }
    #endregion

    #region probe Encounter_Equip

    sealed partial class iv
    {
        public int idx;

        public ir xnl;

        /// <summary>
        /// True once the cell at idx is in the Entered state in xnl's run.
        /// </summary>
        internal bool xnm()
            { return xnl.run.CellState(idx) == HallMaps.HallMapRun.CFighting; }
    }

    sealed class ja
    {
        public string how;

        internal void xnn(bool ok, string s)
            { how = (ok ? "ok " : "fail ") + s; }
    }

    sealed class jc
    {
        public string got;
        public bool done;

        /// <summary>
        /// Sets done together with the message, so a wait on xnp ends only after the reply is
        /// written.
        /// </summary>
        internal void xno(bool ok, string why)
            { got = (ok ? "yes " : "no ") + why; done = true; }

        internal bool xnp()
            { return done; }
    }

    sealed class jd
    {
        public string got;

        internal void xnq(string s) { got = s; }
    }
    #endregion

    #region probe Gems

    sealed class je
    {
        public UnityEngine.GameObject coded;

        public int presses;

        public ObjectDB db;

        public Sprite icon;

        public Player p;

        public List<GemDef> wandGems, scytheGems, custom;

        public GameObject shelf;

        /// <summary>
        /// Counts only technique uses whose item drop prefab name matches coded; other uses return
        /// false and are not counted.
        /// </summary>
        internal bool xnr(Selnotix.Api.TechniqueUse use)
        {
            if (use.Item?.m_dropPrefab?.name != coded.name) return false;
            presses++;
            return true;
        }

        internal IEnumerable<(Implicits.Def, int, int, int, bool)> xns(string id)
            { return Implicits.Rows(db.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData); }

        /// <summary>
        /// Reference comparison: only gems using this exact sprite match.
        /// </summary>
        internal bool xnt(GemDef g) { return g.HexIcon == icon; }

        internal bool xnu()
            { return !p.InAttack(); }
        internal bool xnv()
            { return !p.InAttack(); }
        internal bool xnw()
            { return !p.InAttack(); }
        internal bool xnx()
            { return !p.InAttack(); }
        internal bool xny(PassiveTree.Gems.Node n)
            { return n.Def == custom[0]; }

        /// <summary>
        /// Clones the template under shelf and makes the clone its own drop prefab. It then
        /// registers the clone in ObjectDB so name lookups find it.
        /// </summary>
        internal GameObject xnz(string name, GameObject template, Attack main, Attack alt = null)
            {
                GameObject g = UnityEngine.Object.Instantiate(template, shelf.transform);
                g.name = name;
                ItemDrop.ItemData d = g.GetComponent<ItemDrop>().m_itemData;

                d.m_dropPrefab = g;
                d.m_shared.m_name = name;

                // Attacks are cloned so edits to the new item do not alter the source attack; with
                // no alt, the secondary gets a fresh Attack.
                if (main != null) d.m_shared.m_attack = main.Clone();
                d.m_shared.m_secondaryAttack = alt?.Clone() ?? new Attack();

                db.m_items.Add(g);
                // Refreshes the lookup tables after adding the item.
                db.UpdateRegisters();

                return g;
            }
    }
    #endregion

    #region probe Gems_v2

    sealed class jf
    {
        public ItemDrop.ItemData it;

        public GemDef d;

        public ItemDrop.ItemData w;

        public GemDef secondary;

        public SelfTest.je xoa;

        /// <summary>
        /// A null MadeBy result gives a null GemId, which never equals the gem id, so the check
        /// fails.
        /// </summary>
        internal bool xob()
            { return AltAttacks.MadeBy(it.m_shared.m_attack)?.GemId == d.Id; }

        internal bool xoc()
            { return StaffMelee.Is(it.m_shared.m_attack); }

        internal bool xod()
            { return AltAttacks.MadeBy(w.m_shared.m_secondaryAttack)?.GemId == secondary.Id; }

        internal bool xoe()
            { return AltAttacks.MadeBy(w.m_shared.m_attack)?.GemId == xoa.wandGems[0].Id; }
    }

    
    sealed class jg
    {
        public ItemDrop.ItemData it;

        public SelfTest.je xof;

        internal bool xog()
            { return AltAttacks.MadeBy(it.m_shared.m_secondaryAttack)?.GemId == xof.scytheGems[0].Id; }
    }
    #endregion

    #region probe Halls

    /// <summary>
    /// State shared by the halls probe: the map, taken cells, theme and room-type lists, the run,
    /// the fought rooms and the arena results.
    /// </summary>
    sealed class ir
    {
        public bool walked;

        public string how;
        public HallMaps.HallMap b;

        public HashSet<(int, int)> taken;

        public Halls.Theme[] biomes;

        public HallMaps.RoomType[] types;

        public HallMaps.HallMapRun run;

        public HashSet<int> fought;

        public List<HallMaps.PlacedCell> fightCells;

        public bool inArena;

        public string arenaHow;

        public Func<int, (int, int)> xmo;

        public Func<(int, int), bool> xmp;

        public Func<int, Halls.Theme> xmq;

        public Func<HallMaps.PlacedCell, bool> xmr;

        public Action<bool, string> xms;

        internal void xmt(bool ok, string s0)
        {
            walked = ok;
            how = s0;
        }

        /// <summary>
        /// Accepts open cells in inner rows only, so r must be above 0 and below H - 1, and the
        /// cell must not already be taken.
        /// </summary>
        internal bool xmu(int c, int r)
            { return b.Open(c, r) && r > 0 && r < b.H - 1 && !taken.Contains((c, r)) && !(r == 0 && c == b.EntryC); }

        /// <summary>
        /// Cycles themes by k; with three biomes, k = 4 picks biomes[1]. Room types are tried in
        /// order, and the first room prefab the player holds is returned, or null if none.
        /// </summary>
        internal string xmv(int k, ref iq a)
        {
            Halls.Theme biome = biomes[k % biomes.Length];
            foreach (HallMaps.RoomType t in types)
            {
                string p = "PT_HallRoom_" + t + "_" + biome;
                if (Have(a.p, p) > 0) return p;
            }
            return null;
        }

        /// <summary>
        /// Maps a column to the map's last row.
        /// </summary>
        internal (int, int) xmw(int c)
            { return (c, b.H - 1); }
        internal bool xmx((int XC, int YC) x)
            { return x.XC != b.BossC;
            }
        internal  bool xmy()
            { return run.HasRun; }

        internal bool xmz()
            { return run.Door == 1; }

        internal bool xna()
            { return run.Door == 2; }

        internal bool xnb(int i)
            { return i != run.Plan.BossIndex; }

        internal HallMaps.PlacedCell xnc(int i)
            { return run.Plan.Cell(i); }

        /// <summary>
        /// Picks an unfought fight cell at position 2 or later in fightCells whose biome no fought
        /// cell shares; a cell absent from the list gives IndexOf -1 and fails.
        /// </summary>
        internal bool xnd(HallMaps.PlacedCell c)
            { return !fought.Contains(c.Index) && fightCells.IndexOf(c) >= 2 && !fought.Select(i => run.Plan.Cell(i).Biome).Contains(c.Biome); }

        internal Halls.Theme xne(int i)
            { return run.Plan.Cell(i).Biome; }

        internal bool xnf(HallMaps.PlacedCell c)
            { return c.Fight && !fought.Contains(c.Index); }

        internal void xng(bool ok, string s0)
            { walked = ok; how = s0; }

        internal void xnh(bool ok, string s0)
            {  inArena = ok;  arenaHow = s0; }

        /// <summary>
        /// True while the boss cell still lists any mobs.
        /// </summary>
        internal bool xni()
            { return run.Mobs(run.Plan.BossIndex).Any(); }

        internal bool xnj()
            { return run.Status == HallMaps.HallMapRun.SWon; }
    }

    /// <summary>
    /// Holds the run and room under test plus the reply strings; every setter named for sB
    /// overwrites it, so only the latest message survives.
    /// </summary>
    sealed class jh
    {
        public string sB;

        internal void xoi(string s)
            { sB = s; }
        internal bool xoj()
            { return run.HasRun; }
        internal bool xok()
            { return run.HasRun
; }
    internal bool xol()
            { return run.Door == 2; }

    internal void xom(string s)
            { sB = s; }

    internal bool xon()
            { return run.Door == 0; }

    internal HallMaps.PlacedCell xoo(int i)
            { return run.Plan.Cell(i); }

    
    internal void xop(string s)
            { sB = s; }
    /// <summary>
    /// Requires room to be set before this is polled.
    /// </summary>
    internal bool xoq()
            { return run.CellState(room.Index) == HallMaps.HallMapRun.CFighting; }

    internal void xor(string s)
            { sB = s; }
        internal void xos(string s)
            { sB = s; }

    internal void xot(string s)
            { sB = s; }

    /// <summary>
    /// Fight cells that are not yet Beaten; cells in other states still count.
    /// </summary>
    internal bool xou(HallMaps.PlacedCell c)
            { return  c.Fight  && run.CellState( c.Index) != HallMaps.HallMapRun.CCleared; }

        internal void xov(string s)
            { sB = s; }

        internal bool xow()
            { return run.Mobs(run.Plan.BossIndex).Any(); }

        public PassiveTree.Encounters.HallMaps.HallMapRun run;
        public HallMaps.PlacedCell room;

        public string a1;
        public bool d1;

        

        public string a2;

        public string b1;

        public string b2;

        
        public Func<HallMaps.PlacedCell, bool> xoh;

        /// <summary>
        /// Both reply setters set d1, so xoy and xpa turn true after either one runs.
        /// </summary>
        internal void xox(bool ok, string why)
            { a1 = (ok ? "yes " : "no ") + why; d1 = true;}

        internal bool xoy()
            { return d1; }

        internal void xoz(bool ok, string why)
            { a2 = (ok ? "yes " : "no ") + why; d1 = true; }

        internal bool xpa()
            { return d1; }

        internal void xpb(string s)
            { b1 = s;}

        internal void xpc(string s)
            { b2 = s; }

    internal void xpd(string s)
            { sB = s; }

    }

    sealed class ji
    {
        public int k0;

        public Func<ItemDrop.ItemData, bool> xpe;

        /// <summary>
        /// Even k0 wants a Treasury room and odd k0 an Armory room; with k0 = 3, a prefab named
        /// "PT_HallRoom_Armory_X" matches.
        /// </summary>
        internal bool xpf(ItemDrop.ItemData x)
            { return x.m_dropPrefab != null && x.m_dropPrefab.name.StartsWith("PT_HallRoom_")
                     && (k0 % 2 == 0 ? x.m_dropPrefab.name.Contains("Treasury") : x.m_dropPrefab.name.Contains("Armory")); }
    }
    #endregion

    #region probe Implicits

    sealed class jj
    {
        public bool aOk;

        public bool asked;

        /// <summary>
        /// Setting asked with the result lets a wait on xph stop once the answer has arrived.
        /// </summary>
        internal void xpg(bool ok, string why)
            { aOk = ok; asked = true;}

        internal bool xph()
            { return asked; }
    }
    #endregion

    #region probe Mind

    sealed class jr
    {
        public HallMaps.HallMapRun r1;

        internal bool xpx()
            { return r1.Door == 2; }

        /// <summary>
        /// True once the run's status reports Escaped.
        /// </summary>
        internal bool xpy()
            { return r1.Status == HallMaps.HallMapRun.SActive; }

        internal bool xpz()
            { return r1.Door == 0; }

        internal bool xqa()
            { return r1.Door == 2; }
    }
    #endregion

    #region probe Orders

    sealed class js
    {
        public HallMaps.HallMapRun run;

        internal bool xqb()
            { return run.Door == 2; }
    }

    sealed class jt
    {
        public Halls.HallsGate gate;

        /// <summary>
        /// Scans every HallsGate unsorted and keeps the first with a Zdo whose key equals rsSite.
        /// The match is stored in gate as a side effect, and the result is true once one is found.
        /// </summary>
        internal bool xqc()
            { return (gate = UnityEngine.Object.FindObjectsByType<Halls.HallsGate>(FindObjectsSortMode.None).FirstOrDefault(g => g.Zdo != null && Halls.HallsGate.KeyOf(g.Zdo) == SelfTest.rsSite)) != null; }
    }
    #endregion
}
}
