/*
 * Helpers for the self-test checks. They total and compare item stacks, spawn and probe game
 * objects, reach non-public members by reflection, and parse text from translation lines and
 * counter probes. Each check keeps its state in a small struct passed by ref, so helpers that take
 * `ref run` change the caller's own copy: a failure bumps `run.bad`, and the caller reads it
 * afterwards. Results are printed through `Line`, and a failed check ends with "! FAIL".
 * `StackTotals` is meant to be taken before and after an action and handed to `StackDiff`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Selnotix.Api;
using TMPro;
using PassiveTree;
using PassiveTree.UI;

namespace PassiveTree
{
  public static partial class SelfTest
  {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct vk { public int bad; }
        /// <summary>
        /// `bad` is the failure counter that the matching `Report` or `Expect` overload increments.
        /// </summary>
        private struct vl { public int bad; }
        /// <summary>
        /// Holds the attacker, the target and the direction that `QueueHit` uses to build each hit.
        /// </summary>
        private struct vq { public int bad; public Attack a; public Character g; public UnityEngine.Vector3 fwd; }
        private struct vu { public int bad; }
        private struct vv { public int bad; }
        private struct wf { public int bad; }
        private struct wh { public int bad; }
        private struct wi { public int bad; }
        private struct xc { public int bad; }
        private struct xd { public int bad; }
        private struct xe { public int bad; }
        /// <summary>
        /// `st` is passed as the argument array to `SetCraftingStation` in `StandAtStation`, and
        /// null means there is no station.
        /// </summary>
        private struct xg { public object[] st; public System.Type p; }
        private struct xh { public int bad; }
        private struct xi { public int bad; }
        private struct xj { public int bad; }
        private struct xn { public int bad; }
        private struct xt { public int bad; }
        /// <summary>
        /// `KeyCount` calls a static `Get` on this type by reflection.
        /// </summary>
        private struct xu { public System.Type keyType; }
        private struct xv { public int bad; }
        private struct yf { public int bad; }
        private struct yj { public int bad; }
        private struct yk { public int bad; }
        /// <summary>
        /// `p` is the player that `MakeBow` gives the bow to.
        /// </summary>
        private struct yl { public int bad; public Player p; }
        private struct ym { public int bad; }
        /// <summary>
        /// `p` is the player whose equipment rows `SlotPrefab` reads.
        /// </summary>
        private struct yn { public int bad; public Player p; }
        private struct yu { public int bad; }
    // Stack totals over both inventories, keyed by the drop prefab's name
    // (or the shared name when there is none).
    internal static Dictionary<string, int> StackTotals(Inventory first, Inventory second)
    {
      // Stacks under the same key are added together across both inventories, so two stacks of 20
      // under one key give 40.
      var d = new Dictionary<string, int>();
      foreach (var inv in new[] { first, second })
        foreach (var it in inv.GetAllItems())
        {
          string k = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
          // `TryGetValue` leaves `s` at 0 for a new key, so the first stack starts the sum.
          d.TryGetValue(k, out int s); d[k] = s + it.m_stack;
        }
      return d;
    }

    internal static string StackDiff(Dictionary<string, int> x, Dictionary<string, int> y)
    {
      var lines = new List<string>();
      // The union covers keys present on only one side, and those count as 0 there. For example, x
      // {Wood:40} and y {Wood:35, Stone:5} give "Wood 40->35" and "Stone 0->5".
      foreach (var k in x.Keys.Union(y.Keys))
      {
        x.TryGetValue(k, out int p); y.TryGetValue(k, out int q);
        if (p != q) lines.Add(k + " " + p + "->" + q);
      }
      // "conserved" means every key has the same total on both sides.
      return lines.Count == 0 ? "conserved" : string.Join(AgComma, lines.ToArray());
    }

    internal static int StoredCount(Container c)
    {
      // Reads the stored items byte array from the container's network object. No array means
      // nothing is stored.
      var b = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
      if (b == null) return 0;
      // The items are loaded into a throwaway inventory only so their stacks can be summed.
      var inv = new Inventory("probe", null, 8, 8);
      inv.Load(new ZPackage(b));
      return inv.GetAllItems().Sum(i => i.m_stack);
    }

    /// <summary>
    /// Damage increase that the current progress stats give to the subjects of this element.
    /// </summary>
    internal static float ElementDamagePct(Subject el)
      => Progress.Current.Stats.Get(
           Stat.DamagePct, Subjects.Of(el).Slotted());

    static float PartDamage(ItemDrop.ItemData it, ref uz run)
    {
      var d = it.GetDamage();
      // Any part other than "frost" is read as fire damage.
      return run.part == "frost" ? d.m_frost : d.m_fire;
    }

    // Every plant within 1.6 steps of c, measured horizontally.
    internal static List<Plant> PlantsNear(Vector3 c, float step)
    {
      var list = new List<Plant>();
      // Example: a step of 2 gives a probe radius of 3.2, so a plant 3 units away sideways and 10
      // units higher is included.
      float probe = step * 1.6f;
      var plants = UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None);
      foreach (var pl in plants)
        if (pl != null)
        {
          var d = pl.transform.position - c; d.y = 0f;
          if (d.magnitude <= probe) list.Add(pl);
        }
      return list;
    }

    // Distinct owner ids of the prefixes, postfixes, transpilers and
    // finalizers on a method.
    internal static string PatchOwners(MethodBase m)
    {
      // Harmony returns no patch info for a method that was never patched, and that case reports
      // as none.
      var i = m != null ? Harmony.GetPatchInfo(m) : null;
      if (i == null) return AgNone;
      var owners = i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers)
        .Select(x => x.owner).Distinct().ToArray();
      return owners.Length == 0 ? AgNone : string.Join(AgComma, owners);
    }

    static GameObject PlaceOwned(string id, Vector3 at, ref vj run)
    {
      // The prefab is placed at `at` with no rotation.
      var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(id), at, Quaternion.identity);
      var piece = go.GetComponent<Piece>();
      // Only pieces get a creator. Other objects are returned unowned.
      if (piece != null) piece.SetCreator(run.p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
      return go;
    }

    static void Report(string what, bool ok, string got, ref vk run)
    {
      if (!ok) run.bad++;
      Line("  t1195 " + what + ": " + got + (ok ? "" : "  ! FAIL"));
    }

    static void CheckMarks(string what, ItemDrop.ItemData it, int expect, ref vl run)
    {
      var lines = ItemTooltip.MarkProbe(it);
      // Passes only if there are at least `expect` lines and every line contains both the empty
      // second-line marker and the colour code. An empty list passes when `expect` is 0.
      bool ok = lines.Count >= expect;
      foreach (var l in lines)
        if (!l.Contains("second line ''") || !l.Contains("#D8C3A0"))
          ok = false;
      if (!ok) run.bad++;
      Line($"  t1214 {what}: {lines.Count} mark line(s) [{string.Join(" || ", lines.ToArray())}] (expected at least {expect}, each one line, colour #D8C3A0){(ok ? "" : "  ! FAIL")}");
    }

    static void Report(string what, bool ok, string detail, ref vm run)
    {
      if (!ok) run.bad++;
      Line("  t1219 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
    }

    // The row holding the label whose text is the translated setting name.
    static RectTransform SettingRow(string key, string en, ref vm run)
    {
      // The label text is compared against the translated name, so the search follows the current
      // language.
      string want = L.Id("settings." + key + ".name", en);
      // `true` includes inactive children, so rows that are hidden still count.
      foreach (var t in run.sw.GetComponentsInChildren<TextMeshProUGUI>(true))
        if (t.name == "Label" && t.text == want)
          return t.transform.parent as RectTransform;
      return null;
    }

    static void Report(string what, bool ok, string detail, ref vq run)
    {
      if (!ok) run.bad++;
      Line("  t1224 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
    }

    static HitData QueueHit(HitTag tags, ref vq run)
      => HitBuilder.Make(run.a, run.g, run.g.GetCenterPoint(), run.fwd, 1f, tags);

    static void Report(string what, bool ok, string detail, ref vr run)
    {
      if (!ok) run.bad++;
      Line("  t1226 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
    }

    internal static void ResetBooms()
    {
      // Clears the state recorded by the earlier t27 run so the next run starts empty.
      t27Booms.Clear(); t27All.Clear(); t27Impacts.Clear(); t27Hits.Clear();
      t27BombSeen = false;
    }

    static void Report(string what, bool ok, string detail, ref vu run)
    {
      if (!ok) run.bad++;
      Line("  t1232 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
    }

    static void Report(string what, bool ok, string detail, ref vv run)
    {
      if (!ok) run.bad++;
      Line("  t1234 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref wd run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static ItemDrop.ItemData FindItem(string prefab, string cell, ref wd run)
    {
      // With no cell, the inventory is searched by item name. With a cell, whatever the player has
      // equipped there is returned.
      return cell == null
        ? run.inv.GetAllItems().FirstOrDefault(i => ItemName1279(i) == prefab)
        : Equipment.ItemIn(run.p, cell);
    }

    static void Expect(bool ok, string s, ref wf run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref wh run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref wi run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string text, ref wj run)
    {
      if (!ok) run.bad++;
      Line("  " + text + (ok ? "" : "  ! FAIL"));
    }

    static bool FireAtGround(ItemDrop.ItemData item, int bounce, ref wj run, ref wl shot)
    {
      // The ray starts 4 units above a point `ArenaFlat` back along `dir` from the foe and reaches
      // 10 units down. It ignores triggers, so only solid ground on the `ground` layers is found.
      if (!Physics.Raycast(shot.foe.transform.position - shot.dir * ArenaFlat + Vector3.up * 4f,
        Vector3.down, out var floor, 10f, shot.ground, QueryTriggerInteraction.Ignore))
      {
        Line("  ! no ground under the point"); return false;
      }
      // The projectile is spawned 0.3 units above the floor, facing back toward the foe and tilted
      // down.
      var go = UnityEngine.Object.Instantiate(shot.pf, floor.point + Vector3.up * 0.3f,
        Quaternion.LookRotation(-shot.dir + Vector3.down * 0.35f));
      // Recorded in `run.made`, which keeps every object this check spawns.
      run.made.Add(go);
      var proj = go.GetComponent<Projectile>();
      var hit = new HitData(); hit.m_damage.m_pierce = 1f; hit.SetAttacker(run.p);
      // Velocity is 20 along the same downward-tilted direction, with a base pierce damage of 1
      // and the player as attacker.
      proj.Setup(run.p, (-shot.dir + Vector3.down * 0.35f).normalized * 20f, -1f, hit, item, null);
      // These flags stop the shot from spawning or respawning an item on hit or when its lifetime
      // ends.
      proj.m_spawnItem = null; proj.m_respawnItemOnHit = false; proj.m_spawnOnTtl = false;
      (go.GetComponent<ProjMods>() ?? go.AddComponent<ProjMods>()).Bounce = bounce;
      Line($"  {item.m_shared.m_name}: gravity {proj.m_gravity:0.#}, ttl {proj.m_ttl:0.#}, weapon damage {item.GetDamage().GetTotalDamage():0.#}, skill factor now {run.p.GetRandomSkillFactor(item.m_shared.m_skillType):0.00} (0.25-0.55 at skill 0)");
      // The floor hit is triggered at once instead of waiting for the projectile to fly there.
      proj.OnHit(floor.collider, floor.point, false, floor.normal);
      return true;
    }

    static void KnowOnly(string[] ids, ref wn run)
    {
      // Everything known before is cleared, so afterwards the player knows only the listed
      // materials.
      run.p.m_knownMaterial.Clear();
      foreach (string id in ids)
      {
        var pf = ObjectDB.instance.GetItemPrefab(id);
        // Stores the shared item name, not the prefab id. Ids with no prefab are skipped.
        if (pf != null) run.p.m_knownMaterial.Add(pf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
      }
    }

    // t1282: fills the pack wave by wave, marks those that are not alive
    // as down, then returns what the rule has earned.
    static int RunWaves(int waves, Func<int, int> per, Func<int, int, bool> alive, ref wt run)
    {
      run.pack.Clear(); run.ids.Clear(); run.down.Clear(); run.dead.Clear(); run.from.Clear();
      // Sets the planned wave count through reflection before the waves are built.
      run.planned.SetValue(null, waves);
      for (int w = 1; w <= waves; w++)
      {
        // `from` holds the pack index where each wave starts. Waves of 3 and 2 give [0, 3].
        run.from.Add(run.pack.Count);
        // `per(w)` is called again on each pass of the loop, so it must return the same value for
        // a given wave.
        for (int k = 0; k < per(w); k++)
        {
          run.pack.Add(null);
          // Ids are synthetic and numbered from the pack count plus 1000, so the first entry gets
          // 1001.
          var id = new ZDOID(1017L, (uint)(run.pack.Count + 1000)); run.ids.Add(id);
          if (!alive(w, k)) run.down.Add(id);
        }
      }
      // The earned value comes from a static method invoked through reflection.
      return (int)run.earned.Invoke(null, null);
    }

    // t1290: true only for comfort mods tied to a fire.
    internal static bool IsFireComfort(Mod m)
      => (Attrs.Canon(m.Key) == Stat.ComfortFlat || m.Key == Stat.FireComfortFlat)
        && (m.Key == Stat.FireComfortFlat
          || (m.Overs != null && Array.IndexOf(m.Overs, Subject.AtFire) >= 0));

    internal static string DescribeMod(Mod m)
      => StatText.DescribeHead(m, x => x) + StatText.DescribeTail(m);

    static string[] ShippedLines(string lang, ref wx run)
    {
      // Any exception from the invoked method becomes null.
      try { return (string[])run.shipped.Invoke(null, new object[] { lang, null }); }
      catch { return null; }
    }

    internal static string ValueHalf(string line)
    {
      int i = line.IndexOf('\t');
      // Only the first tab splits the line, so "a.b\tHi" gives "Hi". A line with no tab has an
      // empty value.
      return i < 0 ? "" : line.Substring(i + 1);
    }

    // The key half of a tab-separated translation line.
    internal static string KeyHalf(string line)
    {
      int i = line.IndexOf('\t');
      // A line with no tab is all key.
      return i < 0 ? line : line.Substring(0, i);
    }

    /// <summary>
    /// Longer strings are cut to 110 characters and get an ellipsis, giving 111 characters in all.
    /// </summary>
    internal static string ClipLine(string s) => s.Length <= 110 ? s : s.Substring(0, 110) + "…";

    static void Expect(bool ok, string s, ref xc run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref xd run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref xe run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    // Damage increase for a swing with lightning added, charged or not.
    static float SwingDamagePct(bool charged, ref xf run)
    {
      Subjects tc; tc = new();
      // Only a charged swing adds the ChargedAttack subject, and that subject feeds both the
      // context and the damage layers.
      if (charged) tc.Add(Subject.ChargedAttack);
      var ctx = HitContext.Of(run.profile, HitSource.Attack, false, false, charged, HitTag.None);
      ctx.AddAll(tc);
      var pd = XpSources.DamageLayers(run.profile, tc);
      // Lightning is added to `full` before the query, so typed damage is counted as lightning.
      var full = ctx; HitContext.AddType(ref full, DmgType.Lightning);
      return run.s.Get(Stat.DamagePct, HitContext.ExceptTyped(full, true, pd));
    }

    internal static ItemDrop.ItemData SharedItem(string prefab)
      => ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;

    static void Expect(bool ok, string what, ref xh run)
    {
      if (!ok) run.bad++;
      Line("  " + what + (ok ? "" : "  ! FAIL"));
    }

    // Puts the player at the crafting station, when there is one.
    static void StandAtStation(ref xg run)
    {
      if (run.st != null)
        Traverse.Create(run.p).Method("SetCraftingStation", run.st).GetValue();
    }

    internal static Mod RefundMod(params Subject[] overs)
      => new Mod(Stat.RefundChance, 0.08f, false) { Form = Form.Flat, Overs = overs };

    static void Expect(bool ok, string what, ref xi run)
    {
      if (!ok) run.bad++;
      Line("  " + what + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string what, ref xj run)
    {
      if (!ok) run.bad++;
      Line("  " + what + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string text, ref xn run)
    {
      if (!ok) run.bad++;
      Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    static void Expect(bool ok, string text, ref xt run)
    {
      if (!ok) run.bad++;
      Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    static int KeyCount(object k, ref xu run)
    {
      return (int)AccessTools.Method(run.keyType, "Get").Invoke(null, new object[] { k });
    }

    static void Expect(bool ok, string text, ref xv run)
    {
      if (!ok) run.bad++;
      Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    static bool AllAllocated(ref xy run)
    {
      // True only when the gate, the target and the node beyond are all allocated.
      return run.pr.Allocated.Contains(run.gate) && run.pr.Allocated.Contains(run.target) && run.pr.Allocated.Contains(run.beyond);
    }

    static string DescribeAllocation(ref xy run)
    {
      // Also reports the socket, which `AllAllocated` does not require.
      return $"socket {run.pr.Allocated.Contains(run.socketId)}, portal {run.gate} {run.pr.Allocated.Contains(run.gate)}, {run.target} {run.pr.Allocated.Contains(run.target)}, beyond {run.beyond} {run.pr.Allocated.Contains(run.beyond)}";
    }

    /// <summary>
    /// Counts by shared name token in the local player's inventory.
    /// </summary>
    internal static int IronOreCount() => Player.m_localPlayer.GetInventory().CountItems("$item_ironore");

    static HitData ThornsHit(ref yd run)
    {
      var thorns = new HitData();
      // The amount is at least 5, so a zero thorns stat still gives a hit with damage.
      Combat.Thorns.Fill(thorns, Mathf.Max(5f, Combat.Thorns.Amount(run.s)), run.s);
      thorns.m_point = run.boar.GetCenterPoint();
      thorns.m_dir = run.fwd;
      thorns.SetAttacker(run.p);
      return thorns;
    }

    static void Expect(bool ok, string s, ref yf run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    internal static string RectText(Rect r) => $"[{r.xMin:0}..{r.xMax:0} x {r.yMin:0}..{r.yMax:0}]";

    static void Expect(bool ok, string s, ref yj run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref yk run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref yl run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    // Reads "total N" or "| word N", each with an optional signed grant.
    internal static (int mine, int grant) ReadCounters(string probe)
    {
      // The "total N" form is anchored at the start and is tried first. For example, "total 12 +3"
      // gives (12, 3).
      var m = System.Text.RegularExpressions.Regex.Match(probe ?? "",
        @"^total (\d+)(?: ([+−])(\d+))?");
      if (!m.Success)
        m = System.Text.RegularExpressions.Regex.Match(probe ?? "",
          @"\| \w+ (\d+)(?: ([+−])(\d+))?");
      // -1 means neither form matched.
      if (!m.Success) return (-1, 0);
      int grant = m.Groups[3].Success
        ? int.Parse(m.Groups[3].Value) * (m.Groups[2].Value == "+" ? 1 : -1)
        : 0;
      return (int.Parse(m.Groups[1].Value), grant);
    }

    static ItemDrop.ItemData MakeBow(
      float globalInc, float localInc, ItemRarity rarity, ref yl run)
    {
      // A bow carrying the given global and local damage affixes.
      var wpn = GiveRaw(run.p, "BowFineWood") ?? GiveRaw(run.p, "Bow");
      if (wpn == null) return null;
      var env = new PassiveTree.Loot.GearEnvelope
      { Guid = System.Guid.NewGuid().ToString("N"), Origin = "selftest",
        ItemLevel = 60 };
      if (globalInc > 0f)
      {
        var aff = new PassiveTree.Loot.GearEnvelope.Affix
        { Def = "tree.damagepct.w", Tier = "T4",
          Place = PassiveTree.Loot.LootCatalog.Place.Prefix,
          Target = PassiveTree.Loot.LootCatalog.Target.Character };
        aff.Mods.Add(new PassiveTree.Loot.GearEnvelope.RawMod
        { Stat = (int)Stat.DamagePct, Form = (int)Form.Increased,
          Value = globalInc, Rolled = globalInc * 100f });
        env.Affixes.Add(aff);
      }
      if (localInc > 0f)
      {
        var aff = new PassiveTree.Loot.GearEnvelope.Affix
        { Def = "weapon.local-damage", Tier = "T5",
          Place = PassiveTree.Loot.LootCatalog.Place.Suffix,
          Target = PassiveTree.Loot.LootCatalog.Target.Local };
        aff.Mods.Add(new PassiveTree.Loot.GearEnvelope.RawMod
        { Stat = (int)Stat.DamagePct, Form = (int)Form.Increased,
          Value = localInc, Rolled = localInc * 100f,
          Overs = new[] { (int)Subject.PrimaryUse } });
        env.Affixes.Add(aff);
      }
      env.Write(wpn);
      Rarity.Set(wpn, rarity);
      // Runs after the envelope and rarity are written, so it sees the final state of the bow.
      ItemAffixes.Invalidate(wpn);
      return wpn;
    }

    static void Expect(bool ok, string s, ref ym run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static void Expect(bool ok, string s, ref yn run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    static string SlotPrefab(PassiveTree.Gear.Slot s, ref yn run)
      => PassiveTree.Gear.State.Prefab(
        PassiveTree.Gear.EquipRows.At(run.p, s));

    static void Expect(bool ok, string s, ref yu run)
    {
      if (!ok) run.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    internal static string RectSpan(Rect r) => $"[{r.xMin:0}..{r.xMax:0} x {r.yMin:0}..{r.yMax:0}]";

    // The weapon's damage after the status effects have modified the attack.
    static float ModifiedDamage(ref zu run)
    {
      // The probe copies the weapon's skill type, ranged flag and base damage.
      var probe = new HitData { m_skill = run.w.m_shared.m_skillType, m_ranged = run.ranged, m_damage = run.w.GetDamage() };
      probe.SetAttacker(run.p);
      // The player's status effects change the probe in place before it is totalled.
      run.p.GetSEMan().ModifyAttack(probe.m_skill, ref probe);
      return probe.GetTotalDamage();
    }

    static float PreviewDamage(ref zu run)
    {
      // Damage preview from the current progress stats, for comparison with `ModifiedDamage`.
      return Preview.Typed(run.w, Progress.Current.Stats).GetTotalDamage();
    }

    /// <summary>
    /// The tolerance is 1% of |y| or `LumClipMax`, whichever is larger. For y = 200, the 1% share
    /// is 2.
    /// </summary>
    internal static bool RoughlyEqual(float x, float y) => Mathf.Abs(x - y) <= Mathf.Max(LumClipMax, 0.01f * Mathf.Abs(y));
  }
}
