/*
 * Shared helpers for the in-game self tests: they set up probe objects, read back game state, and
 * record verdicts. Spawn helpers add each creature they create to a list on the per-run state
 * struct passed by ref (a.mobs, a.made), so the matching despawn helper can remove exactly those
 * objects later. The Mark helpers log one indented line per check and increment the bad counter on
 * that same struct, which the caller reads to decide the overall result. The IEnumerator helpers
 * are coroutines that trigger an action and then yield until the game settles, so they must be
 * driven by a coroutine runner. Pure helpers do tolerance comparisons, pixel compositing and
 * diffs, and counts of scene transforms and world records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Splatform;

namespace PassiveTree {
  public static partial class SelfTest {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct bzx { public int bad; }
        private struct iw { public int bad; }
        private struct bzs { public Player p; public List<Character> mobs; }
        private struct cac { public int bad; public Player p; public WeaponProfile staff; public int impact; }
        private struct ccw { public int ok; public int bad; }
        private struct cdi { public Player p; }
        private struct cdj { public ItemDrop.ItemData shield; }
        private struct cdk { public float max; public float bp; }
        private struct cej { public int bad; public Vector3 fwd; public List<GameObject> made; }
        private struct sydavan { public int W; public int Hh; public Color[] px; }
    /// <summary>Rank multiplier of the slotted instance of a gem; 1 for a rankless gem.</summary>
    internal static float GemOwnRank(PassiveTree.Gems.GemDef g) { return g.Rankless ? 1f : PassiveTree.Gems.GemCatalog.Rank(g, 1f, PassiveTree.Gems.GemLevels.Working(PassiveTree.Gems.GemPlayer.State.Cells.Values.First(x => x.Def == g))); }
    /// <summary>Relative tolerance check (5 % by default), floored at 0.001.</summary>
    internal static bool NearlyEqual(float v, float want, float tol = .05f) { return Mathf.Abs(v - want) <= Mathf.Max(.001f, Mathf.Abs(want) * tol); }
    /// <summary>
    /// A null def, like a rankless one, yields 1 rather than throwing.
    /// </summary>
    internal static float GrantedRank(PassiveTree.Gems.GemDef g) { return g != null && !g.Rankless ? PassiveTree.Gems.GemCatalog.Rank(g, 1f, PassiveTree.Gems.GemLevels.GrantedNow(g)) : 1; }
    internal static string GemHome(PassiveTree.Gems.GemDef g) { return PassiveTree.Gems.GemBoard.HomeOf(g); }
    /// <summary>
    /// True only when the cell at the gem's home holds this exact def. An empty home cell gives
    /// null, which never equals g.
    /// </summary>
    internal static bool GemAtHome(PassiveTree.Gems.GemDef g) { return PassiveTree.Gems.GemPlayer.State.At(GemHome(g))?.Def == g; }
    /// <summary>Poll a condition until true or <paramref name="patience"/> elapses (yield-pump).</summary>
    internal static IEnumerator PollUntil(Func<bool> ok, float patience) { float t0 = Time.time; while (!ok() && Time.time - t0 < patience) yield return null; }
    /// <summary>One flat +1 row of a stat.</summary>
    internal static Mod FlatRow(Stat st) => new Mod(st, 1f, false) { Form = Form.Flat };
    /// <summary>A flat −1 EquipmentSlots row scoped to the cape.</summary>
    internal static Mod CapeSlotSentinel() => new Mod(Stat.EquipmentSlots, -1f, false) { Form = Form.Flat, Overs = new[] { Subject.ItemCape } };
    /// <summary>Current value of a registered tunable.</summary>
    internal static float TunableValue(string id) { return Tunables.Of(id); }
    /// <summary>The first inventory item of a prefab, or a freshly given one when the inventory holds none.</summary>
    private static ItemDrop.ItemData LoadoutItem(string prefab, ref bzs a) {
      // Searches the existing inventory first, so repeated calls reuse an item instead of stacking
      // new copies. GiveRaw runs only when nothing matches.
      return ((Humanoid)a.p).GetInventory().GetAllItems().FirstOrDefault(x => MeadJarl.PrefabOf(x) == prefab)
          ?? GiveRaw(a.p, prefab);
    }

    /// <summary>Strip mead and mead-aura statuses from a character.</summary>
    internal static void DropMeadAuras(Character c) {
      var man = c?.GetSEMan(); if (man == null) return;
      // The effect list is copied with ToList before removal, so removing entries does not disturb
      // the loop. Null entries are skipped before their name is read.
      foreach (var e in man.GetStatusEffects().ToList())
        if (e != null && (MeadJarl.IsDrunkMead(e) || e.name.StartsWith("PT_MeadAura.") || e.name.StartsWith("PT_MeadBarrel.")))
          man.RemoveStatusEffect(e.NameHash(), true);
    }
    /// <summary>Forge a rank-1 gem item of the given id and add it to the player's inventory.</summary>
    private static ItemDrop.ItemData ForgeGem(string id, ref bzs a) {
      // Each forged instance gets a new Iid, so two calls never produce the same gem instance.
      var ins = PassiveTree.Gems.GemItems.ItemOf(new PassiveTree.Gems.GemInstance { Def = PassiveTree.Gems.GemCatalog.Find(id), Iid = PassiveTree.Gems.GemInstance.NewIid(), Rank = 1, Rev = 3 });
      ((Humanoid)a.p).GetInventory().AddItem(ins); return ins;
    }
    /// <summary>Insert a fresh gem into the central-left socket and report what took.</summary>
    private static string InsertFreshGem(string id, ref bzs a) => PassiveTree.Gems.GemPlayer.Insert(ForgeGem(id, ref a), "c01");
    /// <summary>Return the socket to empty and drop every gem item from the inventory.</summary>
    private static void ClearGemSocket(ref bzs a) {
      // Removal is attempted only when the socket is occupied. Afterwards gem items are filtered
      // from a ToList snapshot, so removing them mid-loop is fine.
      if (PassiveTree.Gems.GemPlayer.State.At("c01") != null) PassiveTree.Gems.GemPlayer.Remove("c01");
      foreach (var it in ((Humanoid)a.p).GetInventory().GetAllItems().Where(PassiveTree.Gems.GemItems.IsGem).ToList()) ((Humanoid)a.p).GetInventory().RemoveItem(it);
    }
    /// <summary>Spawn one probe mob with its MonsterAI disabled: tamed, or else given a large health
    /// pool; optionally wet.</summary>
    private static Character SpawnProbeMob(string prefab, Vector3 at, bool tame, bool wet, ref bzs a) {
      // A null result from the spawn returns early, so no null ever enters a.mobs.
      var c = Mob(a.p, prefab, at);
      if (c == null) return null;
      var ai = c.GetComponent<MonsterAI>();
      // With MonsterAI disabled the probe does not move or attack, so positions and damage
      // readings stay where the test put them.
      if (ai != null) ai.enabled = false;
      // Tame probes keep their own health. Others get 50000 max and current health so they outlast
      // the test's hits.
      if (tame) c.SetTamed(true); else { c.SetMaxHealth(50000f); c.SetHealth(50000f); }
      if (wet) c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
      // Registering the mob here is what lets DespawnProbeMobs clean it up.
      a.mobs.Add(c); return c;
    }
    /// <summary>Remove every mob this run spawned.</summary>
    private static void DespawnProbeMobs(ref bzs a) {
      // Entries already destroyed or with an invalid net view are skipped. The list is cleared
      // either way, so the next run starts empty.
      foreach (var c in a.mobs)
        if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
      a.mobs.Clear();
    }
    /// <summary>Horizontal distance, ignoring height.</summary>
    internal static float GroundDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }
    /// <summary>
    /// A passing check logs the bare text. A failing one appends a FAIL marker and increments
    /// a.bad.
    /// </summary>
    private static void MarkLine(bool ok, string s, ref bzx a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }
    private static void MarkGroundLine(bool ok, string s, ref cac a) {
      if (!ok) a.bad++;
      Line("  " + s + (ok ? "" : "  ! FAIL"));
    }
    /// <summary><paramref name="fwd"/> metres out, <paramref name="side"/> across, 0.4 m up.</summary>
    private static Vector3 PointAhead(float fwd, float side, ref cac a) =>
      a.p.transform.position + Fwd(a.p) * fwd + Right(a.p) * side + Vector3.up * 0.4f;
    /// <summary>
    /// The unset damage types stay 0, so only fire and frost carry damage.
    /// </summary>
    internal static HitData.DamageTypes FireFrost(float fire, float frost = 0f) => new HitData.DamageTypes { m_fire = fire, m_frost = frost };
    /// <summary>End every live ground patch.</summary>
    internal static void ClearGroundPatches() { foreach (var g in GroundEffects.All.ToArray()) if (g != null) GroundEffects.Remove(g); }
    /// <summary>
    /// A null patch counts as not live. Otherwise liveness is judged at GroundEffects.Now.
    /// </summary>
    internal static bool PatchLive(GroundPatch g) { return g != null && g.Live(GroundEffects.Now); }
    /// <summary>One patch through the spell door, the impact counter advancing.</summary>
    private static GroundPatch CastPatch(Vector3 at, HitData.DamageTypes d, ref cac a) => GroundEffects.FromSpell(a.p, at, d, null, a.staff, a.impact, a.impact++, true);
    /// <summary>Total damage owed over five seconds when paid out every <paramref name="tick"/>.</summary>
    internal static float DamageOverTick(float tick) { float d = 0f; for (double t = 0; t < 5; t += tick) d += GroundEffects.Owed(10f, t, t + tick, .05, 4.05); return d; }
    /// <summary>One flat +1 CreateGround row scoped to spells of the given element.</summary>
    internal static Mod GroundRouteMod(Subject el) => new Mod(Stat.CreateGround, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Spell, el } };
    /// <summary>
    /// Every element defaults to 0, so callers name only the ones they want.
    /// </summary>
    internal static HitData.DamageTypes ElementDamage(float fire = 0, float frost = 0, float light = 0, float poison = 0) =>
      new HitData.DamageTypes { m_fire = fire, m_frost = frost, m_lightning = light, m_poison = poison };
    internal static void EndGroundPatches() { foreach (var g in GroundEffects.All.ToArray()) if (g != null) GroundEffects.Remove(g); }
    internal static Encounters.Halls.HallsGate SpawnTestGate(Vector3 at, string site) {
      // When the solid-height query succeeds the gate sits on the ground. Otherwise the given y is
      // kept.
      if (ZoneSystem.instance.GetSolidHeight(at, out var h, 1000)) at.y = h;
      var gate = Encounters.Halls.HallsGate.SpawnAt(at, 0f);
      // The level is written to the gate's ZDO before Setup runs.
      gate.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", 220);
      gate.Setup(Encounters.Halls.Theme.Forest, 0, site);
      return gate;
    }
    internal static Encounters.Halls.HallsGate SpawnSiteGate(Vector3 at, string site) {
      if (ZoneSystem.instance.GetSolidHeight(at, out var h, 1000)) at.y = h;
      var gate = Encounters.Halls.HallsGate.SpawnAt(at, 0f);
      gate.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", 220);
      gate.Setup(Encounters.Halls.Theme.Forest, 0, site);
      return gate;
    }
    /// <summary>
    /// Parses the quit field. A missing key is read as an empty string.
    /// </summary>
    internal static List<long> QuitIds(ZDO z) => Encounters.HallMaps.HallMapRun.Ids(z.GetString("hm.quit", ""));
    internal static Vector3 PlayerPos() => Player.m_localPlayer.transform.position;
    /// <summary>
    /// Falls back to the WearNTear default health when the ZDO has no stored value.
    /// </summary>
    internal static float PieceHealth(GameObject g) => g.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, g.GetComponent<WearNTear>().m_health);
    /// <summary>
    /// Only keys with the PT_HallRoomU_ prefix count, each weighted by its value.
    /// </summary>
    internal static int UniqueRoomCount(Dictionary<string, int> g) => g.Where(kv => kv.Key.StartsWith("PT_HallRoomU_")).Sum(kv => kv.Value);
    /// <summary>Drop any cached session for the restart gate, reopen the window on it and wait until
    /// its session is loaded.</summary>
    internal static IEnumerator OpenFreshSession() {
      // Removing the cached session first means the window cannot reuse stale data and must load
      // it again.
      Encounters.HallMaps.HallMapClient.Sessions.Remove(RsGate);
      Encounters.HallMaps.HallMapWindow.Open(RsGate);
      // Waits only for a session belonging to RsGate, since a session for another gate would not
      // match.
      yield return Until(() => Encounters.HallMaps.HallMapWindow.Session != null && Encounters.HallMaps.HallMapWindow.Session.Gate == RsGate, 8);
      yield return W(1.0f);
    }
    /// <summary>The sign layer alpha-composited over the tablet layer, both at native 64 px.</summary>
    internal static Color[] CompositeSign(string tablet, string sign) {
      var c = Encounters.HallMaps.HallMapItems.Native(Encounters.HallMaps.HallMapItems.Layer(tablet), 64);
      var s = Encounters.HallMaps.HallMapItems.Native(Encounters.HallMaps.HallMapItems.Layer(sign), 64);
      for (int i = 0; i < c.Length; i++) {
        // Standard over-compositing: sign alpha sa plus the tablet's alpha scaled by what the sign
        // leaves. Example: sa 0.5 over an opaque tablet gives 0.5 + 1 × 0.5 = 1.
        float sa = s[i].a, a = sa + c[i].a * (1 - sa);
        // Colours are alpha-weighted and divided by the result alpha. A fully transparent result
        // becomes Color.clear, which avoids dividing by zero.
        c[i] = a <= 0 ? Color.clear : new Color((s[i].r * sa + c[i].r * c[i].a * (1 - sa)) / a, (s[i].g * sa + c[i].g * c[i].a * (1 - sa)) / a, (s[i].b * sa + c[i].b * c[i].a * (1 - sa)) / a, a);
      }
      return c;
    }
    /// <summary>Mean per-component difference. 0 is pixel-identical; an empty image gives 1.</summary>
    internal static float MeanColorDiff(Color[] a, Color[] b) { double d = 0; for (int i = 0; i < a.Length; i++) d += Mathf.Abs(a[i].r - b[i].r) + Mathf.Abs(a[i].g - b[i].g) + Mathf.Abs(a[i].b - b[i].b) + Mathf.Abs(a[i].a - b[i].a); return a.Length == 0 ? 1 : (float)(d / a.Length / 4); }
    /// <summary>
    /// Null-conditional steps yield null when the prefab or its ItemDrop is missing.
    /// </summary>
    internal static Sprite ItemIcon(string id) => ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

    /// <summary>
    /// The prefix also matches PT_HallRoomU_ keys, so this total includes the unique rooms.
    /// </summary>
    internal static int RoomCount(Dictionary<string, int> g) => g.Where(kv => kv.Key.StartsWith("PT_HallRoom")).Sum(kv => kv.Value);

    /// <summary>Count and log one verdict; a failure also bumps the console-wide failure counter.</summary>
    private static void MarkConsoleLine(string what, bool good, string why, ref ccw a) {
      // Passes increment a.ok. Failures increment both a.bad and the shared acBad.
      if (good) a.ok++; else { a.bad++; acBad++; }
      // An empty why drops the dash suffix. why must not be null.
      Line("  " + what + ": " + (good ? "OK" : "FAIL") + (why.Length > 0 ? " - " + why : ""));
    }

    /// <summary>Block one ram hit at full shield durability and return the durability it cost.</summary>
    private static float ShieldRamLoss(Character from, ref cdi a, ref cdj b, ref cdk c) {
      // Durability is reset to c.max first so the returned loss is measured from a known start.
      b.shield.m_durability = c.max;
      a.p.m_blocking = true;
      // m_blockTimer is set through Traverse because it is not reachable directly.
      Traverse.Create(a.p).Field("m_blockTimer").SetValue(1f);
      a.p.AddStamina(999f);
      ShieldOps.TestRamHit(a.p, from, c.bp * LumShare);
      // Example: with max 200 and 185 left after the hit, the loss is 15.
      return c.max - b.shield.m_durability;
    }
    /// <summary>
    /// An empty argument selects every boss. Otherwise the argument is split on '+', so "a+b"
    /// selects exactly a and b.
    /// </summary>
    internal static bool BossSelected(string k) => string.IsNullOrEmpty(hmBossArg) || hmBossArg.Split('+').Contains(k);
    /// <summary>
    /// Sums stack sizes, not item entries. Items with no drop prefab are skipped.
    /// </summary>
    internal static int GateRuneCount() => ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems()
      .Where(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == "PT_RuneOpenGate").Sum(i => i.m_stack);
    /// <summary>Leave the run and wait until the player is back below 3000 m and done teleporting.</summary>
    internal static IEnumerator LeaveRun(Encounters.Halls.HallsRun run) {
      Encounters.Halls.HallsUse.Leave(run, Player.m_localPlayer);
      // Both conditions must hold: the player is below 3000 m and not teleporting. The 60 bounds
      // how long the wait may take.
      yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60f);
      yield return W(1.0f);
    }
    /// <summary>Enter the gate, optionally as a fresh opening, and wait until the hop has finished.</summary>
    internal static IEnumerator EnterGate(Encounters.Halls.HallsGate g, bool fresh = true) {
      // lastSaid is cleared before entering, so any value found afterwards was set after this
      // call.
      Encounters.Halls.HallsUI.lastSaid = null;
      Encounters.Halls.HallsGate.Enter(g, Player.m_localPlayer, fresh);
      // A fixed delay runs first, before the teleport check, then a further settle after
      // teleporting ends.
      yield return W(4.0f);
      yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30f);
      yield return W(1.5f);
    }
    /// <summary>
    /// Unlike the other Mark helpers, the verdict goes before the text as a PASS or FAIL prefix.
    /// </summary>
    private static void MarkPassLine(bool ok, string s, ref cej a) { if (!ok) a.bad++; Line("  " + (ok ? "PASS " : "FAIL ") + s); }
    private static Character SpawnReflectMob(string prefab, Vector3 at, ref cej a) {
      // The creature is spawned facing opposite a.fwd. A null spawn returns before anything is
      // recorded.
      var c = RcSpawn(prefab, at, -a.fwd);
      if (c == null) return null;
      a.made.Add(c.gameObject);
      // Level, rarity and rarity mods are pinned to fixed values so every spawn starts from the
      // same baseline.
      c.SetLevel(1);
      CreatureRarity.Set(c, ItemRarity.Common);
      RarityMods.Set(c, RarityMods.Mod.None);
      return c;
    }
    /// <summary>The creature's own base damage times its difficulty damage factor.</summary>
    internal static float ReflectBase(Character c) => CreatureLevels.OwnBase(c, false) * EnemyDifficulty.DamageFactor(c);
    /// <summary>Within 0.5 absolute or <see cref="LumClipMax"/> relative.</summary>
    internal static bool ReflectClose(float a, float b) => Mathf.Abs(a - b) <= Mathf.Max(.5f, LumClipMax * Mathf.Abs(b));
    /// <summary>
    /// The weights sum to 1, so white gives 1 and black gives 0.
    /// </summary>
    internal static float Luminance(Color c) => .2126f * c.r + .7152f * c.g + .0722f * c.b;
    /// <summary>Mean luminance of every second pixel in the box: outside the inner hole when
    /// <paramref name="ring"/> is set, inside it otherwise.</summary>
    private static float RingLuminance(float x0, float x1, float y0, float y1, bool ring, float ix0, float ix1, float iy0, float iy1, ref sydavan a) {
      double s = 0; int n = 0;
      // Fractional bounds are scaled to pixels and clamped into the image. Both loops step by 2,
      // sampling a quarter of the box.
      for (int y = Mathf.Clamp((int)(y0 * a.Hh), 0, a.Hh - 1); y < Mathf.Clamp((int)(y1 * a.Hh), 1, a.Hh); y += 2)
        for (int x = Mathf.Clamp((int)(x0 * a.W), 0, a.W - 1); x < Mathf.Clamp((int)(x1 * a.W), 1, a.W); x += 2) {
          float fx = (float)x / a.W, fy = (float)y / a.Hh;
          bool hole = fx >= ix0 && fx <= ix1 && fy >= iy0 && fy <= iy1;
          // When ring is set, hole pixels are skipped; when it is clear, only hole pixels are
          // kept.
          if (ring == hole) continue;
          s += Luminance(a.px[y * a.W + x]); n++;
        }
      // An empty sample gives 0 rather than dividing by zero.
      return n > 0 ? (float)(s / n) : 0;
    }
    /// <summary>
    /// p95 is the element at index floor(count × 0.95) of the sorted list. Example: 100 samples
    /// gives index 95, and 20 samples gives index 19, the maximum.
    /// </summary>
    internal static string FrameStats(List<float> l) => $"avg {l.Average():0.0} ms, p95 {l.OrderBy(x => x).ElementAt((int)(l.Count * .95f)):0.0} ms";
    internal static string LodReport(GameObject g) {
      var lg = g.GetComponentInChildren<LODGroup>(true); if (lg == null) return "no LOD group";
      var ls = lg.GetLODs();
      // Each LOD is printed as L<index>@<transition height>, followed by "drawn" if any of its
      // renderers is visible and "-" otherwise.
      return $"size {lg.size:0.0}, lods {ls.Length}: " + string.Join(" ", ls.Select((l, i) => $"L{i}@{l.screenRelativeTransitionHeight:0.000}:{(l.renderers.Any(r => r != null && r.isVisible) ? "drawn" : "-")}"));
    }
    /// <summary>Turn the local player's look direction at 60°/s for <paramref name="secs"/> seconds.</summary>
    internal static IEnumerator SpinPlayer(float secs) {
      // The start direction f0 is captured once, and each frame rotates that fixed vector by the
      // accumulated yaw. After 1.5 s it has turned 90°.
      var me0 = Player.m_localPlayer; var f0 = Fw(me0); float y0 = 0;
      for (float t = 0; t < secs; t += Time.deltaTime) { y0 += Time.deltaTime * 60f;
        me0.SetLookDir(Quaternion.Euler(0, y0, 0) * f0);
        yield return null; } }
    private static void MarkTrailingLine(bool ok, string what, ref iw a) { Line("  " + what + (ok ? "" : "  ! FAIL")); if (!ok) a.bad++; }
    /// <summary>Max health after the difficulty scaling has been applied.</summary>
    internal static float BakedMaxHealth(Character c) { EnemyDifficulty.Ensure(c); return c.GetMaxHealth(); }
    /// <summary>
    /// Example: zone (3,-2) gives "3_-2".
    /// </summary>
    internal static string ZoneKey(Vector2s z) => z.x + "_" + z.y;
    /// <summary>
    /// The iterative query is repeated until it returns true, adding to l each pass, so the count
    /// covers every matching record.
    /// </summary>
    internal static int RunZdoCount() { var l=new List<ZDO>(); int c=0; do{} while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallsRun",l,ref c)); return l.Count; }
    internal static int GateZdoCount() { var l=new List<ZDO>(); int c=0; do{} while(!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallsGate",l,ref c)); return l.Count; }
    internal static int TransformCount() => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Length;
    internal static Dictionary<string,int> TransformsByRoot() {
      var by = new Dictionary<string,int>();
      foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)) {
        var r = t.root; if (r == null) continue;
        by.TryGetValue(r.name, out var n); by[r.name] = n + 1; }
      return by;
    }
    /// <summary>Park every configured Halls pin at the origin.</summary>
    internal static void ParkHallsPins() { foreach (var key in Encounters.Pins.Ids(Encounters.Pins.Kind.Halls)) Encounters.Pins.Note(Encounters.Pins.Kind.Halls, key, Vector3.zero, 0f, "", false); }
    /// <summary>Distance from a registered pin to a point, or -1 if the pin is gone.</summary>
    internal static float PinDistance(string key, Vector3 want) => Encounters.Pins.Where(key, out var w) ? Utils.DistanceXZ(w, want) : -1;
    internal static string PrefabNameOf(Component x) {
      // "?" is returned when no valid net view is found on this object or its parents, and also
      // when the prefab lookup fails.
      var z = x.GetComponentInParent<ZNetView>(); if (z == null || !z.IsValid()) return "?";
      var p = ZNetScene.instance.GetPrefab(z.GetZDO().GetPrefab()); return p == null ? "?" : p.name; }
    /// <summary>
    /// A missing role key reads as 0.
    /// </summary>
    internal static int MapRole(ZDO z) => z.GetInt("pt.hmap.role", 0);
    internal static string BossReport(Character c) => $"{Utils.GetPrefabName(c.gameObject)} lv {CreatureLevels.Of(c)} (native {Encounters.Halls.HallsBosses.NativeOf(Utils.GetPrefabName(c.gameObject))}) ★{BossStars.Of(c)} hp {c.GetMaxHealth():0} boss {c.IsBoss()} event «{c.m_bossEvent}» key «{c.m_defeatSetGlobalKey}»";
    /// <summary>
    /// A missing slot key reads as -1, so it is not mistaken for slot 0.
    /// </summary>
    internal static int MapSlot(ZDO z) => z.GetInt("pt.hmap.slot", -1);
    /// <summary>Clear the local player's status effects and heal to full.</summary>
    internal static void HealPlayer() { var me = Player.m_localPlayer; me.GetSEMan().RemoveAllStatusEffects(false); me.SetHealth(me.GetMaxHealth()); }
    /// <summary>Give the local player one key of the given tier.</summary>
    internal static void GiveKey(int tier) => ((Humanoid)Player.m_localPlayer).GetInventory().AddItem(Encounters.Halls.HallsKeys.Ids[tier - 1], 1, 1, 0, 0, "", false, false);
  }
}
