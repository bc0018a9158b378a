/*
 * Small helper objects for the self-test's coroutines. Each one holds the few values a check needs
 * as public fields, such as the player, a spot, a board state or an earlier list of hits. It
 * exposes predicates that callers hand to LINQ filters or waits, plus coroutine steps to yield.
 * SupportRun drives the support-gem sweep: Slot places a gem, Press and Release drive the skill
 * buttons through a control update, and Observe turns one skill use into an SaObs record. Tick and
 * Row then count and write the verdict. SummonRun, ForgeRun and SupportSite do the same setup work
 * for summon, forge and target checks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
    // Staff-spell checks: a newly cast spell must be the staff's own and show up as casts or volleys.
    private sealed partial class StaffProbe {
      public HashSet<Character> before;
      public ItemDrop.ItemData embers;
      public int casts0, volleys;

      /// <summary>The primary attack of the weapon the local player holds; null with nothing in hand.</summary>
      Attack HeldAttack() { return Player.m_localPlayer?.GetCurrentWeapon()?.m_shared?.m_attack; }

      /// <summary>
      /// Ready only when the held attack is a staff spell and AltAttacks does not report it as
      /// borrowed, so a borrowed attack never passes as the staff's own.
      /// </summary>
      internal bool SpellReady() { return Gems.StaffSpells.Is(HeldAttack()) && !AltAttacks.Borrowed(HeldAttack()); }

      internal bool AnyBorn() {
        // A character counts as born when it is missing from the before snapshot and is not a
        // player. Null entries are skipped.
        return Character.GetAllCharacters().Any(c => c != null && !before.Contains(c) && !c.IsPlayer());
      }

      internal bool IsNew(Character c) { return c != null && !before.Contains(c) && !c.IsPlayer(); }

      internal bool EmbersIsRime() { return Gems.StaffSpells.OfAttack(embers.m_shared.m_attack)?.Id == "spell-rime-volley"; }
      /// <summary>
      /// Compares against a counter taken before casting: with casts0 at 4, this turns true once
      /// Casts reaches 7.
      /// </summary>
      internal bool CastThrice() { return Gems.StaffSpells.Casts >= casts0 + 3; }
      /// <summary>
      /// Needs at least two foreign casts beyond the volleys baseline, for example 5 once volleys
      /// is 3.
      /// </summary>
      internal bool VolleysFired() { return Gems.StaffSpells.ForeignCasts >= volleys + 2; }
    }

    private sealed class Finder {
      public string want;
      public Vector3 spot;

      /// <summary>
      /// The prefab name must equal want exactly.
      /// </summary>
      internal bool IsWanted(Character c) { return c != null && Utils.GetPrefabName(c.gameObject) == want; }
      /// <summary>
      /// Squared distance is enough to rank candidates by nearness without a square root.
      /// </summary>
      internal float DistanceTo(Character c) { return (c.transform.position - spot).sqrMagnitude; }
    }

    private sealed class SlotScan {
      public Player p;

      /// <summary>
      /// Only row 0 of the inventory is checked, so x is a column of the top row.
      /// </summary>
      internal bool FreeSlot(int x) { return p.GetInventory().GetItemAt(x, 0) == null; }
    }

    private sealed class BuffMatch {
      public StatusEffect eff;

      /// <summary>
      /// Matches a buff-strip entry by its key alone; the other tuple fields are ignored.
      /// </summary>
      internal bool Shows((string, Sprite, string, bool, Vector2) x) { return x.Item1 == UI.BuffStrip.KeyOf(eff); }
    }

    private sealed class SeMatch {
      public StatusEffect se;

      internal bool Shows((string, Sprite, string, bool, Vector2) x) { return x.Item1 == UI.BuffStrip.KeyOf(se); }
    }

    private sealed class BuffRowMatch {
      public StatusEffect se;
      public (string, Sprite, string, string, bool) e;

      /// <summary>
      /// RowIsSe finds the row for se. IconIsRow then matches icons against the key of the stored
      /// row e, and IconIsSe matches icons straight against se.
      /// </summary>
      internal bool RowIsSe((string, Sprite, string, string, bool) x) { return x.Item1 == UI.BuffStrip.KeyOf(se); }
      internal bool IconIsRow((string, Sprite, string, bool, Vector2) x) { return x.Item1 == e.Item1; }
      internal bool IconIsSe((string, Sprite, string, bool, Vector2) x) { return x.Item1 == UI.BuffStrip.KeyOf(se); }
    }

    private sealed class SteelSkinSlot {
      public Gems.Cell c0;

      internal IEnumerator SetSteelSkin() {
        // The board holding only the steel-skin gem in cell c0 is set first, and the player's gem
        // data, runtime scheme and alternate attacks are refreshed after it.
        Gems.GemPlayer.TestSet(GbBoard(new[] { (c0.Id, "spell-steel-skin") }));
        Gems.GemPlayer.Invalidate();
        Gems.GemRuntime.SchemeChanged();
        AltAttacks.Refresh();
        yield return W(ArenaBumpsMax);
      }
    }

    // Forge checks: an iron sword carried, dropped nearby, or moved into a container.
    private sealed class ForgeRun {
      public Player p;
      public GameObject go;
      public InventoryGui gui;

      internal int SwordsHeld() {
        // Counts only carried items whose drop prefab is named SwordIron; items without a drop
        // prefab are skipped.
        return p.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
      }

      internal int SwordsNear() {
        int n = 0;
        // Scans every ItemDrop in the scene, unsorted. A drop counts only if its net view is valid
        // and it lies closer than GbClear to the player.
        foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) {
          if (d == null) continue;
          if (d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "SwordIron" &&
              d.m_nview != null && d.m_nview.IsValid() &&
              Vector3.Distance(d.transform.position, p.transform.position) < GbClear) n++;
        }
        return n;
      }

      internal IEnumerator PlaceAnvil() {
        // The anvil appears 2 units ahead of the player, turned to face back toward them.
        go = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2f,
                                            Quaternion.LookRotation(-p.transform.forward));
        yield return W(1.3f);
      }

      internal void StowSword(Container c) {
        Inventory inv = p.GetInventory();
        // Uses a carried iron sword, or the one Give returns when none is carried, and moves it
        // out of the player's inventory into the container.
        ItemDrop.ItemData sword = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == "SwordIron") ?? Give(p, "SwordIron");
        c.GetInventory().MoveItemToThis(inv, sword);
      }

      internal IEnumerator OpenChest(Container c) {
        gui.Show(c, 1);
        yield return W(0.5f);
      }
    }

    private sealed class SwingFilter {
      public bool vertical;

      /// <summary>
      /// A hit matches when whether it carries the Strike tag equals vertical; with vertical false,
      /// only hits without Strike pass.
      /// </summary>
      internal bool SameSwing(RaHit x) { return ((x.Tags & HitTag.Strike) != 0) == vertical; }
    }

    private sealed class HitFilter {
      public List<RaHit> orig;

      /// <summary>
      /// True when no hit in orig was dealt to c.
      /// </summary>
      internal bool Unhit(Character c) { return !orig.Any(x => x.C == c); }
    }

    private sealed partial class Tally {
      public int[] levels;

      internal void Check(bool ok, string s) {
        // A failure increments bad and marks the line: Check(false, "x") prints "  x  ! FAIL",
        // while a pass prints "  x" alone.
        if (!ok) bad++;
        Line("  " + s + (ok ? "" : "  ! FAIL"));
      }
    }

    private sealed class AffixFilter {
      public Loot.ItemTags tags;
      public Tally tally;

      /// <summary>
      /// An affix qualifies if it fits the tags at any listed level; an empty levels array lets
      /// nothing through.
      /// </summary>
      internal bool FitsAny(Loot.LootCatalog.AffixDef d) { return tally.levels.Any(l => d.Fits(tags, l)); }
    }

    private sealed class SummonRun {
      public Player p;
      public List<Character> born;

      internal void Press(bool b0, bool b1, bool b2) {
        // TestDown is set only around this one SetControls call. The finally clears it even if the
        // call throws, so later controls are not held down.
        Gems.SkillButtons.TestDown = new bool[] { b0, b1, b2 };
        try { p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); }
        finally { Gems.SkillButtons.TestDown = null; }
      }

      internal void Release() {
        // The same all-false update, sent with TestDown null, lets the held button go.
        p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
      }

      // Wields the staff, casts skill 1 once and collects whatever it summoned.
      internal IEnumerator CastSummon(ItemDrop.ItemData staff, List<Character> into) {
        yield return Wield(p, staff, 4f);
        yield return SpWait(() => Gems.StaffSpells.Is(staff.m_shared.m_attack), 2f);
        yield return W(ArenaBumpsMax);
        // Snapshot taken before the press, so only characters that appear afterwards are
        // collected.
        HashSet<Character> before = new HashSet<Character>(Character.GetAllCharacters());
        p.AddEitr(600f); p.AddStamina(500f);
        Press(true, false, false);
        yield return W(0.15f);
        Release();
        // Waits up to 4 s for a new non-player character, then up to 4 s for the attack to finish.
        yield return SpWait(() => Character.GetAllCharacters().Any(c => c != null && !before.Contains(c) && !c.IsPlayer()), 4f);
        yield return SpWait(() => !p.InAttack(), 4f);
        yield return W(1.5f);
        // Dead summons are left out. into gets this cast's summons, while born gathers them across
        // all calls.
        into.AddRange(Character.GetAllCharacters().Where(c => c != null && !before.Contains(c) && !c.IsPlayer() && !c.IsDead()));
        born.AddRange(into);
      }
    }

    private sealed class SwarmMatch {
      public string iidB;
      public ItemDrop.ItemData itemA;
      public Gems.GemDef swarm;

      /// <summary>
      /// Compares the "pt.summon-gem-instance" string stored on the summon's ZDO with iidB.
      /// </summary>
      internal bool FromGemB(Character c) { return c.m_nview.GetZDO().GetString("pt.summon-gem-instance", "") == iidB; }
      /// <summary>
      /// The expected id is rebuilt from itemA's uid and the swarm definition, then compared with
      /// the gem's Iid.
      /// </summary>
      internal bool IsSwarmOfA(Gems.GemInstance g) { return g.Iid == Gems.ItemGrants.Iid(Gems.ItemGrants.UidOf(itemA), swarm); }
    }

    private sealed class FreeCellsState {
      public Gems.BoardState st0;

      /// <summary>
      /// A cell is free when it is open in st0 and holds nothing.
      /// </summary>
      internal bool IsFree(Gems.Cell x) { return st0.IsOpen(x.Id) && st0.At(x.Id) == null; }
    }

    private sealed class WaveFilter {
      public HashSet<Character> had;
      public List<Character> wave1;

      internal bool IsNew(Character c) { return !had.Contains(c); }
      /// <summary>
      /// The second wave excludes both characters present before and those already in wave1.
      /// </summary>
      internal bool IsSecondWave(Character c) { return !had.Contains(c) && !wave1.Contains(c); }
    }

    // Support-gem sweep: slots a support next to a skill, fires it and records what happened.
    private sealed class SupportRun {
      public string onlySupport;
      public Player p;
      public Vector3 home;
      public Mod[] rows;
      public int bPass, bFail, bSkip;
      public string onlySkill;
      public List<string> tableB;

      internal bool IsWantedSupport(Gems.GemDef d) {
        // A null onlySupport keeps every support. Otherwise it is a '+'-separated id list: "a+b"
        // keeps a and b only.
        return d.Role == Gems.Role.Support && (onlySupport == null || onlySupport.Split('+').Contains(d.Id));
      }

      internal void Press(int k) {
        // k picks exactly one of the three buttons; a k outside 0 to 2 presses none.
        Gems.SkillButtons.TestDown = new bool[] { k == 0, k == 1, k == 2 };
        try { p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); }
        finally { Gems.SkillButtons.TestDown = null; }
      }

      internal void Release() {
        p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
      }

      // Puts the gem into a free open cell (next to "beside" if given): moves it there if it already
      // sits in a home cell, otherwise makes a fresh rank-1 gem item and inserts that.
      internal string Slot(Gems.GemDef d, string beside, out string why) {
        why = null;
        Gems.BoardState st = Gems.GemPlayer.State;
        // Open, empty cells are filtered lazily. With beside given, only cells adjacent to its
        // cell remain, and the first survivor is used.
        IEnumerable<Gems.Cell> free = Gems.GemBoard.Cells.Where(x => st.IsOpen(x.Id) && st.At(x.Id) == null);
        if (beside != null) {
          Gems.Cell bc = Gems.GemBoard.CellOf(beside);
          free = free.Where(x => Gems.GemBoard.Adjacent(x, bc));
        }
        Gems.Cell c = free.FirstOrDefault();
        if (c == null) { why = "no free cell"; return null; }
        // A copy already in a home cell is moved rather than a new item being created.
        string from = st.Cells.Where(kv => kv.Value?.Def == d && Gems.GemBoard.IsHome(kv.Key)).Select(kv => kv.Key).FirstOrDefault();
        if (from != null) {
          // A non-null why is an error text, and it makes Slot return null.
          why = Gems.GemPlayer.Move(from, c.Id);
          return why != null ? null : c.Id;
        }
        ItemDrop.ItemData item = Gems.GemItems.ItemOf(new Gems.GemInstance { Def = d, Iid = Gems.GemInstance.NewIid(), Rank = 1 });
        if (item == null || !p.GetInventory().AddItem(item)) { why = "no gem item"; return null; }
        why = Gems.GemPlayer.Insert(item, c.Id);
        return why != null ? null : c.Id;
      }

      // Holds skill k for half a second, then watches up to 3.2 s for blows, costs, summons and effects.
      internal IEnumerator Observe(int k, Character main, SaObs r, bool quick = false, bool charge = false) {
        // Clears the shared collectors and turns recording on; both flags go off again after the
        // watch loop.
        saBlows.Clear(); saShots = 0; saSelf = 0f; gaSaid.Clear();
        saOn = true; gaOn = true;
        // Zeroes all five ailment slots, so the maxima taken below reflect only this use.
        for (int i = 0; i < 5; i++) { AilmentGauges.LastFeed[i] = 0f; AilmentGauges.LastChance[i] = 0f; }
        HashSet<Character> before = new HashSet<Character>(Character.GetAllCharacters());
        // Effects already on the player are remembered by name, so only new ones count toward
        // SeSelf.
        HashSet<string> se0 = new HashSet<string>(p.GetSEMan().GetStatusEffects().Where(x => x != null).Select(x => x.name));
        p.AddEitr(3000f); p.AddStamina(3000f);
        // Health at 40% and half the eitr spent leave room to measure gains and costs: a max
        // health of 200 leaves 80.
        p.SetHealth(p.GetMaxHealth() * 0.4f);
        EnergyShield.Current = 0f;
        p.UseEitr(p.GetMaxEitr() * 0.5f);
        if (charge) { ChargedAttacks.GrantFrom(Trigger.Crit); r.Charged = ChargedAttacks.Ready; }
        // One frame passes before the baselines are read.
        yield return null;
        float e0 = p.GetEitr(), s0 = p.GetStamina(), h0 = p.GetHealth();
        float t0 = Time.time;
        // First phase: for 0.5 s the skill is pressed every frame while aiming at main, and the
        // peak ailment values are kept.
        while (Time.time - t0 < 0.5f) {
          if (main != null) SpAim(p, main);
          Press(k);
          if (p.InAttack()) r.Attack = true;
          for (int i = 0; i < 5; i++) {
            r.Feed[i] = Mathf.Max(r.Feed[i], AilmentGauges.LastFeed[i]);
            r.Chance[i] = Mathf.Max(r.Chance[i], AilmentGauges.LastChance[i]);
          }
          yield return null;
        }
        Release();
        float t1 = Time.time, last = -1f;
        int seen = 0;
        float minE = p.GetEitr(), minS = p.GetStamina();
        // Second phase, capped at 3.2 s. Once the player is out of attack and 2.2 s have passed
        // (0.2 s if quick), it stops if no blow has landed or the last blow is over 0.8 s old
        // (0.15 s). For example, with quick, a last blow at 0.30 s stops the loop at 0.46 s.
        while (Time.time - t1 < 3.2f) {
          if (saBlows.Count != seen) { seen = saBlows.Count; last = Time.time; }
          if (!p.InAttack() && Time.time - t1 > (quick ? 0.2f : 2.2f)) {
            if (last < 0f || Time.time - last > (quick ? 0.15f : 0.8f)) break;
          }
          if (p.InAttack()) r.Attack = true;
          r.Stacks = Mathf.Max(r.Stacks, Series.Stacks);
          for (int i = 0; i < 5; i++) {
            r.Feed[i] = Mathf.Max(r.Feed[i], AilmentGauges.LastFeed[i]);
            r.Chance[i] = Mathf.Max(r.Chance[i], AilmentGauges.LastChance[i]);
          }
          if (main != null) r.Corr = Mathf.Max(r.Corr, Corrosion.On(main));
          // Summons are new non-player characters that are tamed or of the Players faction; the
          // highest max health among them is kept.
          foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsPlayer() && !before.Contains(c) && (c.IsTamed() || c.m_faction == Character.Faction.Players))
              r.BornHp = Mathf.Max(r.BornHp, c.GetMaxHealth());
          if (main != null)
            foreach (StatusEffect se in main.GetSEMan().GetStatusEffects())
              if (se != null) r.SeFoe = Mathf.Max(r.SeFoe, se.m_ttl);
          foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            if (se != null && !se0.Contains(se.name)) r.SeSelf = Mathf.Max(r.SeSelf, se.m_ttl);
          minE = Mathf.Min(minE, p.GetEitr());
          minS = Mathf.Min(minS, p.GetStamina());
          yield return null;
        }
        saOn = false; gaOn = false;
        // Costs are the drop from the baseline to the lowest value seen, never below zero: e0 of
        // 1500 and a minimum of 1420 give 80. EitrEnd is the net change and can be negative.
        r.Eitr = Mathf.Max(0f, e0 - minE);
        r.Stamina = Mathf.Max(0f, s0 - minS);
        r.EitrEnd = p.GetEitr() - e0;
        r.Gain = p.GetHealth() - h0;
        r.Ward = EnergyShield.Current;
        r.Self = saSelf;
        r.Shots = saShots;
        List<Character> born = Character.GetAllCharacters()
          .Where(c => c != null && !before.Contains(c) && !c.IsPlayer() && (c.IsTamed() || c.m_faction == Character.Faction.Players)).ToList();
        r.Born = born.Count;
        List<SaBlow> onMain = saBlows.Where(x => x.Who != null && x.Who == main).ToList();
        r.MainBlows = onMain.Count;
        r.Max = onMain.Count > 0 ? onMain.Max(x => x.Dmg) : 0f;
        r.Sum = onMain.Sum(x => x.Dmg);
        // Foes are hit characters that are neither tamed nor of the Players faction.
        List<SaBlow> foes = saBlows.Where(x => x.Who != null && !x.Who.IsTamed() && x.Who.m_faction != Character.Faction.Players).ToList();
        r.Foreign = foes.Count(x => !x.Mine);
        r.NoAttack = foes.Count(x => x.Id == 0);
        r.NoGem = foes.Count(x => x.Gem < 512);
        r.Tags = string.Join(",", foes.Select(x => x.Tags).Distinct());
        r.Blows = foes.Count;
        r.SumAll = foes.Sum(x => x.Dmg);
        r.Foes = foes.Select(x => x.Who).Distinct().Count();
        r.Push = foes.Count > 0 ? foes.Max(x => x.Push) : 0f;
        foreach (SaBlow o in foes)
          for (int q = 0; q < 8; q++) r.Types[q] += SaType(o.D, q);
        r.Said = string.Join(" / ", gaSaid.Distinct());
        // Any sign counts as firing: an attack, a shot, a blow, a summon, more than 1 eitr spent
        // or a new self effect.
        r.Fired = r.Attack || r.Shots > 0 || r.Blows > 0 || r.Born > 0 || r.Eitr > 1f || r.SeSelf > 0f;
        // Summons are destroyed, and status effects are cleared and then reapplied through
        // EnsureStatusEffect, so the next observation starts from the same state.
        foreach (Character c in born)
          if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        yield return SpWait(() => !p.InAttack(), 3f);
        p.GetSEMan().RemoveAllStatusEffects(false);
        Effects.EnsureStatusEffect(p);
        yield return null;
      }

      internal bool Settled() { return !p.InMinorAction(); }

      internal void PressFirst() { Press(0); }

      internal void Tick(int v) {
        // A verdict of 0 counts as a pass, 1 as a fail, and anything else as a skip.
        if (v == 0) { bPass++; return; }
        if (v == 1) { bFail++; return; }
        bSkip++;
      }

      internal void Tick2(int v) {
        if (v == 0) { bPass++; return; }
        if (v == 1) { bFail++; return; }
        bSkip++;
      }

      internal void Row(string place, string verdict, string note) {
        tableB.Add("| " + place + " | " + verdict + " | " + note + " |");
        // Every row goes into tableB, but only rows that are not PASS are also printed.
        if (verdict != "PASS") Line("  " + verdict + " " + place + ": " + note);
      }

      internal void PressFirstAgain() { Press(0); }

      internal void TickFlagged(int v) {
        if (v == 0) { bPass++; return; }
        // A fail here also increments acBad, in addition to bFail.
        if (v == 1) { bFail++; acBad++; return; }
        bSkip++;
      }
    }

    private sealed partial class SupportSite {
      public Vector3 fwd;
      public Dictionary<Gems.GemDef, List<string>> grants;
      public Vector3 right;
      public SupportRun run;

      internal void Reset() {
        // Moves the player home, then points body rotation, look yaw and look direction along fwd
        // with zero pitch.
        Move(run.p, run.home);
        run.p.transform.rotation = Quaternion.LookRotation(fwd);
        run.p.m_lookYaw = Quaternion.LookRotation(fwd);
        run.p.m_lookPitch = 0f;
        run.p.SetLookDir(fwd, 0f);
      }

      // A tough, frozen Draugr facing the player: no AI, no movement, no resistances.
      internal Character Target(Vector3 at) {
        // The stats are applied only if the spawn returned a character; otherwise null is passed
        // back to the caller.
        Character c = RcSpawn("Draugr", at, -fwd);
        if (c != null) {
          c.SetMaxHealth(50000f); c.SetHealth(50000f);
          BaseAI ai = c.GetBaseAI();
          if (ai != null) ai.enabled = false;
          c.m_speed = 0f; c.m_runSpeed = 0f; c.m_walkSpeed = 0f;
          c.m_damageModifiers = default(HitData.DamageModifiers);
        }
        return c;
      }
    }

        /// <summary>A check line counted into a step's Tally: a failure adds one to bad and is marked "! FAIL".</summary>
        private static void Check(bool ok, string s, ref Tally a)
        {
            if (!ok)
                a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private sealed partial class Tally
        {
            public Player p;
            /// <summary>
            /// Failure count. The summary prints OK only when it is zero.
            /// </summary>
            public int bad;
        }
  }
}
