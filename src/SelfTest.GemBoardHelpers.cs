/*
 * Helpers for in-game self-test runs. They swap test gem boards in and push the change to the gem
 * runtime, read live stat multipliers and crit chances, and stage casts and player hits on spawned
 * test foes. They build item stacks and count items in live inventories and in containers' saved
 * blobs, roll loot thousands of times with fixed seeds, and print assertion lines. Board helpers
 * always call TestSet first, then Invalidate, then SchemeChanged, and only then wait, so every
 * consumer rebuilds from the new board. Per-test state arrives through ref parameters, whose bad
 * field counts failures for the run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree {
  public static partial class SelfTest {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct asb { public int bad; }
        private struct atw { public int bad; }
        private struct aty { public int bad; }
        private struct awh { public int bad; }
        private struct awi { public int bad; }
        private struct avn { public int bad; }
        private struct asj { public Player p; }
        private struct asl { public PassiveTree.Gems.Node n; public Character foe; }
        private struct SpellHitScene { public Player p; public Character foe; }
        private struct asp { public Player p; public System.Collections.Generic.List<Character> foes; }
        private struct ath { public System.Text.StringBuilder sb; }
        private struct atr { public System.Collections.Generic.Dictionary<string, string> cd; }
        private struct ats { public string[] path; public ClassTrees.ClassNode rot; }
        private struct awd { public Player p; public System.Collections.Generic.List<(string, LootFilter.Group)> restore; }
        private partial struct awe { public CharacterDrop cd; }
        private struct awm { public string part; }
    // Put one gem (or nothing) into a cell of a copy of the live board and make that the test board.
    internal static System.Collections.IEnumerator SetCell(string cell, PassiveTree.Gems.GemDef d) {
      var b = PassiveTree.Gems.GemPlayer.State.Copy();
      // A null def empties the cell. Otherwise each call mints a new instance id, so repeating it
      // with the same def still puts a fresh instance in the cell.
      if (d == null) b.Cells.Remove(cell);
      else b.Cells[cell] = new PassiveTree.Gems.GemInstance { Def = d, Iid = PassiveTree.Gems.GemInstance.NewIid(), Rank = 1, Rev = 3 };
      PassiveTree.Gems.GemPlayer.TestSet(b);
      // Caches are invalidated only after the board is swapped, so values are rebuilt from the new
      // cells and not the old ones.
      PassiveTree.Gems.GemPlayer.Invalidate(); PassiveTree.Gems.GemRuntime.SchemeChanged();
      yield return W(0.4f);
    }
    // Gem-spell damage multiplier as the live stats see it right now, or -1 without a character.
    internal static float SpellGemDamageMul() { return Progress.Current?.Stats?.MulOf(Stat.DamagePct, Subjects.Of(Subject.SpellGem)) ?? -1f; }
    // Smite-bolt damage multiplier on the same scale.
    internal static float SmiteBoltDamageMul() { return Progress.Current?.Stats?.MulOf(Stat.DamagePct, Subjects.Of(Subject.SmiteBolt)) ?? -1f; }

    // Near-equality: within 0.01 or 0.5% of the expected value, whichever is larger.
    internal static bool Near(float value, float expected) => Mathf.Abs(value - expected) <= Mathf.Max(0.01f, 0.005f * Mathf.Abs(expected));

    // Assertion line: counts a failure and prints it.
    static void Check(bool ok, string s, ref asb run) { if (!ok) run.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    // Crit chance this weapon's own roll produces: its base roll (or the affix base when it has none)
    // plus its flat crit rating, times the crit basis.
    internal static float WeaponCritChance(ItemDrop.ItemData w) {
      // CritChance gives a negative value when the weapon has no base roll, and the affix base is
      // used instead. Example: base 0.05, flat 0.02, basis 2 gives (0.05 + 0.02) × 2 = 0.14.
      var b = PassiveTree.Loot.ItemBaseRolls.CritChance(w);
      return ((b >= 0 ? b : CritBase.Of(WeaponAffixes.For(w))) + PassiveTree.Loot.GearEvaluator.CritFlatOf(w)) * PassiveTree.Loot.GearEvaluator.CritBasisOf(w);
    }

    // Fire cast on the test foe; returns the crit chance actually rolled (read from CriticalHits.LastChance; -1 if the hit never got that far).
    static float RolledCritChance(ItemDrop.ItemData weapon, ref asj run, ref asl scene) {
      // With no node or no foe there is nothing to cast, so the same -1 as an unreached crit roll
      // comes back.
      if (scene.n == null || scene.foe == null) return -1f;
      // Health is raised to 2000 so the foe outlasts both the trigger run and the cast hit.
      scene.foe.SetHealth(2000f);
      // With no weapon, HasHit is false and the hit damage stays all zeros.
      var e = new PassiveTree.Gems.GemEvent { Kind = PassiveTree.Gems.TriggerEvent.Hit, Target = scene.foe, Pos = scene.foe.GetCenterPoint(), Weapon = weapon, HasHit = weapon != null, HitDamage = weapon == null ? default(HitData.DamageTypes) : weapon.GetDamage() };
      // Gem triggers for this hit run first, with run.p as the caster, before the measured cast is
      // built.
      PassiveTree.Gems.SpellGems.Run(scene.n, e, run.p, true);
      // The measured cast is a flat 20 fire, aimed from the player's center to the foe's center.
      var h = PassiveTree.Gems.GemCast.Build(scene.n, run.p, scene.foe, new HitData.DamageTypes { m_fire = 20 }, scene.foe.GetCenterPoint(),
        scene.foe.GetCenterPoint() - run.p.GetCenterPoint(), 0, false, false);
      // LastChance is reset just before delivery so a value left by an earlier hit can't be read
      // back as this one's.
      CriticalHits.LastChance = -1; HitBuilder.Deliver(scene.foe, h, PassiveTree.Gems.GemCast.Tags(scene.n, false));
      return CriticalHits.LastChance;
    }
    // A player hit on the test foe with blunt, fire and spirit damage and a skill raise.
    static HitData PlayerHitOn(float blunt, float fire, float spirit, Skills.SkillType skill, float raise, ref SpellHitScene scene) {
      // The hit lands at the foe's center but points along the player's facing, not along the line
      // to the foe.
      var h = new HitData { m_point = scene.foe.GetCenterPoint(), m_dir = scene.p.transform.forward, m_hitType = HitData.HitType.PlayerHit, m_skill = skill, m_skillRaiseAmount = raise };
      h.m_damage.m_blunt = blunt; h.m_damage.m_fire = fire; h.m_damage.m_spirit = spirit;
      // The player is set as the attacker, so the hit counts as the player's own.
      h.SetAttacker(scene.p);
      return h;
    }
    // Spawns a test foe and records it so it can be cleaned up.
    static Character SpawnFoe(float ahead, float side, ref asp scene) {
      // A failed spawn is not recorded, so cleanup never meets a null, though the caller still
      // gets null.
      var f = GbFoe(scene.p, ahead, side);
      if (f != null) scene.foes.Add(f);
      return f;
    }
    /// <summary>
    /// Every recorded foe is killed, then the list is emptied so a later cleanup doesn't revisit
    /// them.
    /// </summary>
    static void KillFoes(ref asp scene) { foreach (var f in scene.foes) GbKill(f); scene.foes.Clear(); }
    static void ClearFoes(ref asp scene) { foreach (var f in scene.foes) GbKill(f); scene.foes.Clear(); }

    // Rebuild the test gem board and let every consumer catch up, in one step.
    internal static System.Collections.IEnumerator PutGems(params (string c, string d)[] put) {
      // The board is built from the given (cell, def) pairs. AltAttacks.Refresh is added after the
      // usual invalidation so alternate attacks follow the new gems.
      PassiveTree.Gems.GemPlayer.TestSet(GbBoard(put));
      PassiveTree.Gems.GemPlayer.Invalidate(); PassiveTree.Gems.GemRuntime.SchemeChanged(); AltAttacks.Refresh();
      yield return W(0.3f);
    }

    // The slot key a gem home on this staff carries.
    internal static string HomeKey(ItemDrop.ItemData staff, string gem) => "home:" + gem + "@" + PassiveTree.Gems.ItemGrants.UidOf(staff);
    /// <summary>
    /// Runs the same board-swap and refresh sequence as PutGems.
    /// </summary>
    internal static System.Collections.IEnumerator SetGems(params (string c, string d)[] put) {
      PassiveTree.Gems.GemPlayer.TestSet(GbBoard(put));
      PassiveTree.Gems.GemPlayer.Invalidate(); PassiveTree.Gems.GemRuntime.SchemeChanged(); AltAttacks.Refresh();
      yield return W(0.3f);
    }

    // Stamina cost of the weapon's primary swing as it would be used.
    internal static float PrimaryStamina(ItemDrop.ItemData w) {
      // OwnPrimary may give null, and then the shared attack is used. Swing may also give null,
      // and then that chosen attack's own stamina is read.
      var basic = w.m_shared.m_attack; var main = AltAttacks.OwnPrimary(w.m_shared) ?? basic;
      return (StaffMelee.Swing(w, main) ?? main).m_attackStamina;
    }
    internal static System.Collections.IEnumerator LoadGems(params (string c, string d)[] put) {
      PassiveTree.Gems.GemPlayer.TestSet(GbBoard(put));
      PassiveTree.Gems.GemPlayer.Invalidate(); PassiveTree.Gems.GemRuntime.SchemeChanged(); AltAttacks.Refresh();
      yield return W(0.3f);
    }

    // Give a spawned creature a chosen set of rarity mods (or a fusion) directly, marked as set by hand.
    internal static void MakeRare(Character c, RarityMods.Mod mods, RarityFusion.Fuse fuse) {
      // Counts the mods that will be applied: a fusion's parts when a fusion is given, else the
      // mod flags. Example: two mods give n = 2.
      int n = 0; foreach (var _ in RarityMods.Each((int)fuse != 0 ? RarityFusion.Of(fuse).Parts : mods)) n++;
      // The manual marker goes into the ZDO before level and rarity change.
      c.m_nview.GetZDO().Set("pt.crar.manual", true);
      // Level is one above the mod count, so two mods give level 3.
      c.SetLevel(n + 1);
      CreatureRarity.Set(c, ItemRarity.Rare);
      RarityMods.Set(c, RarityMods.Mod.None);  // clear whatever the spawn rolled
      // A fusion takes precedence over any mods passed with it.
      if ((int)fuse != 0) RarityFusion.Give(c, fuse); else RarityMods.Set(c, mods);
      // Refresh runs only after the final mods are in place.
      RarityMods.Refresh(c);
    }

    /// <summary>
    /// Each line goes both into the run's log buffer and out through Say.
    /// </summary>
    static void Echo(string s, ref ath log) { log.sb.AppendLine(s); Say(s); }

    // A fresh stack of a prefab at a grid position.
    internal static ItemDrop.ItemData MakeStack(string prefab, int n, Vector2i at) {
      // The prefab lookup is used unchecked here, unlike CloneItem and StackAt, which return null
      // for an unknown prefab.
      var go = ObjectDB.instance.GetItemPrefab(prefab);
      var d = go.GetComponent<ItemDrop>().m_itemData.Clone();
      // The clone gets the requested stack and grid position; the prefab's template item is not
      // edited.
      d.m_dropPrefab = go; d.m_stack = n; d.m_gridPos = at;
      // callers expect a live custom-data dictionary
      if (d.m_customData == null) d.m_customData = new System.Collections.Generic.Dictionary<string, string>();
      return d;
    }
    /// <summary>
    /// Appends straight to the item list, so the item keeps whatever grid position and stack it
    /// already has. Changed() then tells listeners the inventory was edited.
    /// </summary>
    internal static void AddRaw(Inventory to, ItemDrop.ItemData it) { to.m_inventory.Add(it); to.Changed(); }
    /// <summary>
    /// Names only the kinds above zero, in a fixed order. Example: blunt 10 and fire 5 give
    /// "blunt+fire"; all zeros give an empty string.
    /// </summary>
    internal static string DamageKinds(HitData.DamageTypes d) { return string.Join("+", new[] { ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce),
      ("fire", d.m_fire), ("frost", d.m_frost), ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit) }
      .Where(x => x.Item2 > 0).Select(x => x.Item1)); }

    // Store the soulkeeper path (optionally with the rotation node) and recompute stats.
    static void SetSoulkeeperPath(bool withRot, ref atr run, ref ats scene) {
      // The path is stored comma-joined under the tree's save key, with the rotation node's Local
      // appended last when asked. Stats are recomputed only when a character exists.
      run.cd[ClassTrees.SaveKey("asc-soulkeeper")] = string.Join(",", withRot ? scene.path.Concat(new[] { scene.rot.Local }) : scene.path);
      Progress.Current?.RecomputeStats();
    }

    /// <summary>
    /// A stat set holding this one mod alone, so its effect can be read without anything else.
    /// </summary>
    internal static StatSet StatsOf(Mod m) { var s = new StatSet(); s.AddAll(new[] { m }); return s; }

    // the spirit damage the tooltip shows on a weapon, with any +/- bonus applied
    internal static float TooltipSpirit(ItemDrop.ItemData it) {
      // Matches "spirit N" with an optional signed bonus. The sign may be '+' or the Unicode minus
      // '−'.
      var m = System.Text.RegularExpressions.Regex.Match(PassiveTree.UI.ItemTooltip.DamageProbe(it), @"spirit (\d+)(?: ([+−])(\d+))?");
      // A tooltip with no spirit entry counts as 0.
      if (!m.Success) return 0;
      float v = float.Parse(m.Groups[1].Value);
      // Example: "spirit 30 +5" gives 35 and "spirit 30 −5" gives 25. Any sign other than '+'
      // subtracts.
      if (m.Groups[3].Success) v += (m.Groups[2].Value == "+" ? 1 : -1) * float.Parse(m.Groups[3].Value);
      return v;
    }


    // Assertion line with an OK/FAIL suffix.
    static void Expect(bool ok, string text, ref atw run) { if (!ok) run.bad++; Line("  " + text + (ok ? " OK" : " ! FAIL")); }

    // Pass/fail line for the item-identity checks.
    static void ExpectId(string what, bool ok, string got, ref aty run) { if (!ok) run.bad++; Line("  t1131 " + what + ": " + got + (ok ? "" : "  ! FAIL")); }

    // iron swords in a container's live inventory
    internal static int IronSwords(Container c) {
      // A missing container or inventory counts as zero swords.
      if (c == null || c.GetInventory() == null) return 0;
      // Counts item entries, not stack sizes.
      return c.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
    }
    // item count from a container's saved blob
    internal static int SavedItemCount(Container c) {
      // Reads the saved blob, not the live inventory, so the result is what was last saved.
      var b = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
      if (b == null) return 0;
      // A throwaway probe inventory is loaded from the blob and its entries are counted, not their
      // stacks.
      var probe = new Inventory("z", null, 8, 8); probe.Load(new ZPackage(b));
      return probe.NrOfItems();
    }
    // a clone of an item prefab at a given quality, or null if the prefab is unknown
    internal static ItemDrop.ItemData CloneItem(string id, int q = 1) {
      var go = ObjectDB.instance.GetItemPrefab(id);
      // A missing prefab and a prefab with no ItemDrop both end in null.
      var d = go != null ? go.GetComponent<ItemDrop>() : null;
      if (d == null) return null;
      var it = d.m_itemData.Clone(); it.m_dropPrefab = go; it.m_quality = q;
      return it;
    }

    /// <summary>
    /// Alive needs a network view that is still valid as well as a character that is not dead.
    /// </summary>
    internal static bool Alive(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid() && !c.IsDead();
    /// <summary>
    /// Only living characters add their reserve amount.
    /// </summary>
    internal static float ReserveOf(List<Character> list) => list.Where(Alive).Sum(c => MinionReserve.AmountOf(c.GetZDOID()));
    /// <summary>
    /// Gem bats are recognised by object name prefix, and only living ones are kept.
    /// </summary>
    internal static List<Character> GemBats() => Character.GetAllCharacters()
      .Where(c => c != null && c.gameObject.name.StartsWith("PT_GemBat") && Alive(c)).ToList();

    // the live node at a grid cell right now, or null in a game with no gem scheme bound
    internal static PassiveTree.Gems.Node NodeAt(string cell) { var s = PassiveTree.Gems.GemPlayer.Scheme; return cell != null && s != null && s.Nodes.TryGetValue(cell, out var n) ? n : null; }

    /// <summary>
    /// Counts as a reaction only if it fired and left some trace. Eitr and stamina must move by
    /// more than 1, so small changes are ignored.
    /// </summary>
    static bool Reacted(SaObs o) => o.Fired && (o.Blows > 0 || o.Shots > 0 || o.Born > 0 || o.SeSelf > 0 || o.Eitr > 1 || o.Stamina > 1);
    /// <summary>
    /// The window is looked up under L.Id(key, en); a missing entry gives null, not a default
    /// range.
    /// </summary>
    static (float lo, float hi)? WindowOf(SaObs o, string key, string en) => o.Win.TryGetValue(L.Id(key, en), out var r) ? r : (((float, float)?)null);

    /// <summary>
    /// The verdict word leads the line, and a failure also raises the run's bad count.
    /// </summary>
    static void Verdict(bool ok, string s, ref avn run) { if (!ok) run.bad++; Line("  " + (ok ? "PASS " : "FAIL ") + s); }

    internal static bool IsTick(GameObject g) => g != null && RunicBiomeKin.Species(g) == "Tick";
    /// <summary>
    /// Samples 3000 kin picks and returns the fraction that are ticks; example: 150 ticks give
    /// 0.05. Unity's shared Random is not seeded here, so the rate varies a little between runs.
    /// </summary>
    internal static float TickRate(RunicBiomeKin.Slot slot, bool mist) {
      int t = 0;
      for (int i = 0; i < 3000; i++)
        if (IsTick(mist ? BlightMist.MistKin(slot, UnityEngine.Random.value) : RunicBiomeKin.For(Heightmap.Biome.Mistlands, slot, (uint)UnityEngine.Random.Range(0, 997))))
          t++;
      return t / 3000f;
    }
    // a comma list without one key and without empty entries
    internal static string WithoutKey(string raw, string key) =>
      string.Join(",", (raw ?? "").Split(',').Where(x => x.Length > 0 && x != key).ToArray());
    /// <summary>
    /// KeySet trims entries, but WithoutKey does not. Example: WithoutKey("a,,b,a", "a") gives "b".
    /// </summary>
    internal static System.Collections.Generic.HashSet<string> KeySet(string v) =>
      new System.Collections.Generic.HashSet<string>((v ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
    // the entries whose comma sets differ between two tables, with what was removed and added
    internal static string TableDiff(System.Collections.Generic.Dictionary<string, string> before, System.Collections.Generic.Dictionary<string, string> after) {
      var d = new System.Collections.Generic.List<string>();
      // Takes the union of keys, so a key missing on one side counts as an empty set. Example:
      // "a,b" before and "b,c" after give "k: -[a] +[c]".
      foreach (var k in before.Keys.Union(after.Keys)) {
        var x = KeySet(before.TryGetValue(k, out var va) ? va : null); var y = KeySet(after.TryGetValue(k, out var vb) ? vb : null);
        if (!x.SetEquals(y)) d.Add(k + ": -[" + string.Join(",", x.Except(y).ToArray()) + "] +[" + string.Join(",", y.Except(x).ToArray()) + "]"); }
      return string.Join("; ", d.ToArray());
    }
    // Set a prefab's loot filter to Ignore, remembering its old group so it can be restored.
    static void IgnoreForRun(string prefab, ref awd run) {
      // The old group is recorded before it is overwritten, so the restore list keeps the
      // original.
      run.restore.Add((prefab, LootFilter.OfPrefab(prefab)));
      LootFilter.Set(prefab, LootFilter.Group.Ignore);
    }

    // item counts as one line, most frequent first
    internal static string CountLine(System.Collections.Generic.Dictionary<string, int> d) =>
      string.Join(", ", System.Linq.Enumerable.ToArray(d.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key + " " + kv.Value.ToString())));
    /// <summary>
    /// Seeds Unity's Random, rolls run.cd's drop list 3000 times and sums amounts per prefab, so
    /// the same seed gives the same counts.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, int> RollDrops(ref awe run) {
      var counts = new System.Collections.Generic.Dictionary<string, int>();
      UnityEngine.Random.InitState(1148);
      for (int i = 0; i < 3000; i++)
        foreach (var kv in run.cd.GenerateDropList()) {
          // Entries with no prefab are skipped.
          if (kv.Key == null) continue;
          counts.TryGetValue(kv.Key.name, out var prev);
          counts[kv.Key.name] = prev + kv.Value;
        }
      return counts;
    }
    // Roll and materialize 3000 creature drops with a fixed seed. Counts are per prefab, before and
    // after the Unfiltered pass, plus the number of rolled rewards.
    static (System.Collections.Generic.Dictionary<string, int> plain, System.Collections.Generic.Dictionary<string, int> extra, int rows) RollCreatureLoot(ref awd run) {
      var plain = new System.Collections.Generic.Dictionary<string, int>();
      var extra = new System.Collections.Generic.Dictionary<string, int>();
      int rows = 0;
      // Both the System.Random handed to the loot code and Unity's Random are seeded, so either
      // source repeats.
      var random = new System.Random(1148);
      UnityEngine.Random.InitState(1148);
      for (int iter = 0; iter < 3000; iter++) {
        // Each iteration gets its own event id.
        var ctx = new PassiveTree.Loot.LootDrops.Context {
          Source = "creature", EventId = "t1148-" + iter, Creature = "Greyling",
          Biome = "BlackForest", Level = 60, Gate = run.p, Pos = run.p.transform.position };
        var drops = PassiveTree.Loot.LootDrops.Roll(ctx, random);
        // Rows count rolled rewards before they become items, so this number can differ from the
        // item counts.
        rows += drops.Count;
        var items = PassiveTree.Loot.LootDrops.Materialize(ctx, drops, random);
        foreach (var it in items) {
          if (it == null || it.m_dropPrefab == null) continue;
          plain.TryGetValue(it.m_dropPrefab.name, out var prev);
          plain[it.m_dropPrefab.name] = prev + 1;
        }
        // The second tally reads whatever the list holds after Unfiltered has run on it.
        PassiveTree.Loot.LootDrops.Unfiltered(items);
        foreach (var it in items) {
          if (it == null || it.m_dropPrefab == null) continue;
          extra.TryGetValue(it.m_dropPrefab.name, out var prev);
          extra[it.m_dropPrefab.name] = prev + 1;
        }
      }
      return (plain, extra, rows);
    }

    /// <summary>
    /// Same failure counting as the other expectations, with a fixed prefix.
    /// </summary>
    static void ExpectLoot(string what, bool ok, string detail, ref awh run) { if (!ok) run.bad++; Line("  t1149 " + what + ": " + detail + (ok ? "" : "  ! FAIL")); }

    // strip rich-text tags
    internal static string StripTags(string x) => System.Text.RegularExpressions.Regex.Replace(x ?? "", "<[^>]+>", "");

    /// <summary>
    /// Same failure counting as the other expectations, with a fixed prefix.
    /// </summary>
    static void ExpectOutcome(string what, bool ok, string got, ref awi run) { if (!ok) run.bad++; Line("  t1157 " + what + ": " + got + (ok ? "" : "  ! FAIL")); }

    /// <summary>
    /// Sums stack sizes of items whose drop prefab has this name.
    /// </summary>
    internal static int CountIn(Inventory inv, string name) =>
      inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
    internal static int SavedCount(Container c, string name) {
      var b = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
      if (b == null) return 0;
      // Same saved-blob probe as SavedItemCount, but this counts stacks of one name.
      var probe = new Inventory("probe", null, 8, 4);
      probe.Load(new ZPackage(b));
      return CountIn(probe, name);
    }
    internal static ItemDrop.ItemData StackAt(string prefab, int stack, int world) {
      var go = ObjectDB.instance.GetItemPrefab(prefab);
      if (go == null) return null;
      var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
      // The world level is cast to byte, so values must stay within 0–255.
      it.m_dropPrefab = go; it.m_stack = stack; it.m_worldLevel = (byte)world;
      return it;
    }

    // Stack totals per item name across two inventories; the count that conservation is judged on.
    internal static Dictionary<string, int> TallyStacks(Inventory carried, Inventory held) {
      var d = new Dictionary<string, int>();
      foreach (var inv in new[] { carried, held }) foreach (var it in inv.GetAllItems()) {
        // An item with no drop prefab is keyed by its shared name.
        var k = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
        // Carried and held items are summed into one total, so moving items between the two leaves
        // the totals unchanged.
        d.TryGetValue(k, out var p); d[k] = p + it.m_stack; }
      return d;
    }
    // The diffs of two Tally(...) snapshots as one line, for the failure message.
    internal static string TallyDiff(Dictionary<string, int> x, Dictionary<string, int> y) {
      var d = new List<string>();
      // A key missing on one side reads as 0. Example: 10 wood before and 7 after give "Wood
      // 10->7".
      foreach (var k in x.Keys.Union(y.Keys)) { x.TryGetValue(k, out var was); y.TryGetValue(k, out var now); if (was != now) d.Add(k + " " + was + "->" + now); }
      // No differences at all gives the word "conserved".
      return d.Count == 0 ? "conserved" : string.Join(", ", d.ToArray());
    }

    // total stack count in a container's saved blob
    internal static int SavedStacks(Container c) {
      var b = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
      if (b == null) return 0;
      var probe = new Inventory("probe", null, 8, 8);
      probe.Load(new ZPackage(b));
      // Sums stack sizes, not entries.
      return probe.GetAllItems().Sum(i => i.m_stack);
    }

    // damage percent for one element subject, straight from the live stats
    internal static float ElementDamage(Subject el)
      => Progress.Current.Stats.Get(Stat.DamagePct, Subjects.Of(el).Slotted());

    // the item's frost damage for the frost part, its fire damage otherwise
    static float PartDamage(ItemDrop.ItemData it, ref awm run) {
      var dmg = it.GetDamage();
      // Any part other than "frost" reads fire damage.
      return run.part == "frost" ? dmg.m_frost : dmg.m_fire;
    }
    internal static List<Plant> PlantsNear(Vector3 c, float step) {
      var near = new List<Plant>();
      // Reach is 1.6 steps; for example, a step of 2 gives a reach of 3.2.
      float reach = step * 1.6f;
      foreach (var pl in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)) {
        if (pl == null) continue;
        // Height is zeroed, so only horizontal distance counts.
        var d = pl.transform.position - c; d.y = 0;
        if (d.magnitude <= reach) near.Add(pl);
      }
      return near;
    }
  }
}
