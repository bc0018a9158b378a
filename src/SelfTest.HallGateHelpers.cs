/*
 * Helpers for an in-game self test. They spawn a hall gate on the ground, read run and map state
 * from ZDO keys, and count items, rooms, transforms and drops. They also compare pixel arrays,
 * sample luma and drive coroutines that enter or leave a run and respawn. The Check, Pass, Note,
 * Expect and Implicits helpers write a result line and raise a failure counter on the state passed
 * by reference. Check also raises the shared acBad. The coroutines must be run by a caller that
 * steps through their yields. Several of them read the shared RsGate, hmBossArg and LetDie.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private class awb { public int bad; }
        /// <summary>
        /// Carries a failure count and the creature whose HUD StarsShown inspects through a.c; the
        /// Expect overload taking it raises bad.
        /// </summary>
        private class awn { public int bad; public Character c; }
  // the hall gate stands on the ground
  internal static PassiveTree.Encounters.Halls.HallsGate GateOnGround(Vector3 at, string site)
  { if (ZoneSystem.instance.GetSolidHeight(at, out var y, 1000)) at.y = y;

    // When GetSolidHeight finds no surface, the given y is kept unchanged; the level 220 is
    // written to the gate's ZDO before Setup is called.
    var g = PassiveTree.Encounters.Halls.HallsGate.SpawnAt(at, 0f);
    g.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", 220);
    g.Setup(PassiveTree.Encounters.Halls.Theme.Forest, 0, site);
    return g; }

  /// <summary>
  /// Does exactly the same as GateOnGround: snap to solid height, spawn, store level 220, set up a
  /// Forest gate.
  /// </summary>
  internal static PassiveTree.Encounters.Halls.HallsGate GateOnSurface(Vector3 at, string site)
  { if (ZoneSystem.instance.GetSolidHeight(at, out var y, 1000)) at.y = y;

    var g = PassiveTree.Encounters.Halls.HallsGate.SpawnAt(at, 0f);
    g.GetComponent<ZNetView>().GetZDO().Set("pt.enc.lvl", 220);
    g.Setup(PassiveTree.Encounters.Halls.Theme.Forest, 0, site);
    return g;
  }

  /// <summary>
  /// Joins status, party, dead, quit and closed with '|'; a ZDO holding none of these keys yields
  /// "0||||False".
  /// </summary>
  internal static string RunState(ZDO z) { return z.GetInt("hm.status", 0) + "|" + z.GetString("hm.party", "") + "|" + z.GetString("hm.dead", "") + "|" + z.GetString("hm.quit", "") + "|" + z.GetBool("hm.closed", false); }

  internal static List<long> QuitIds(ZDO z) { return PassiveTree.Encounters.HallMaps.HallMapRun.Ids(z.GetString("hm.quit", "")); }

  internal static Vector3 MyPos() { return Player.m_localPlayer.transform.position; }

  // the stored health of a piece, falling back to its prefab value
  internal static float StoredHealth(GameObject g) { var h = g.GetComponent<WearNTear>(); return g.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, h.m_health); }

  /// <summary>
  /// Gives -1 when no window session or no map exists, so a test can tell "nothing open" apart from
  /// zero affixes.
  /// </summary>
  internal static int AffixCount() { return PassiveTree.Encounters.HallMaps.HallMapWindow.Session?.Map?.Affixes.Count ?? -1; }

  /// <summary>
  /// Only keys starting with the unique-room prefix count, and their values are summed, so a name
  /// seen three times adds 3.
  /// </summary>
  internal static int UniqueRoomCount(Dictionary<string, int> g) { return g.Where(kv => kv.Key.StartsWith("PT_HallRoomU_")).Sum(kv => kv.Value); }

  // opens the window afresh and waits until it shows the gate
  internal static System.Collections.IEnumerator OpenRestartWindow()
  {  PassiveTree.Encounters.HallMaps.HallMapClient.Sessions.Remove(RsGate);
    // The cached session for RsGate is removed first so Open builds a new one; the wait then asks
    // for the window's session to be bound to RsGate.
    PassiveTree.Encounters.HallMaps.HallMapWindow.Open(RsGate);
    yield return Until(() => PassiveTree.Encounters.HallMaps.HallMapWindow.Session != null && PassiveTree.Encounters.HallMaps.HallMapWindow.Session.Gate == RsGate, 8);
    yield return W(1f);
  }

  // the native tile with the sign blended over it, the way the image composites them
  internal static Color[] BlendSign(string tablet, string sign)
  { var native = PassiveTree.Encounters.HallMaps.HallMapItems.Native(PassiveTree.Encounters.HallMaps.HallMapItems.Layer(tablet), 64);
    // Both layers are read at size 64, so the loop below walks two arrays of equal length.
    var ov     = PassiveTree.Encounters.HallMaps.HallMapItems.Native(PassiveTree.Encounters.HallMaps.HallMapItems.Layer(sign), 64);
    // Standard "over" compositing: the sign's alpha oa plus the tile's alpha ba scaled by what the
    // sign leaves. With oa 0.5 and ba 1, a is 1.
    for (int p = 0; p < native.Length; p++) { float oa = ov[p].a, ba = native[p].a, a = oa + ba * (1 - oa);
      // Colours are premultiplied, summed and divided back by a; a pixel with zero combined alpha
      // becomes clear instead of dividing by zero.
      native[p] = a <= 0f ? Color.clear : new Color((ov[p].r * oa + native[p].r * ba * (1 - oa)) / a, (ov[p].g * oa + native[p].g * ba * (1 - oa)) / a, (ov[p].b * oa + native[p].b * ba * (1 - oa)) / a, a); }
    return native; }

  /// <summary>
  /// Mean absolute difference per channel per pixel. One pixel differing only in red by 0.4 gives
  /// 0.4 / 1 / 4 = 0.1. An empty array returns 1.
  /// </summary>
  internal static float PixelDiff(Color[] a, Color[] b) { double s = 0; for (int p = 0; p < a.Length; p++) s += Mathf.Abs(a[p].r - b[p].r) + Mathf.Abs(a[p].g - b[p].g) + Mathf.Abs(a[p].b - b[p].b) + Mathf.Abs(a[p].a - b[p].a); return a.Length == 0 ? 1f : (float)(s / a.Length / 4.0); }

  internal static Sprite IconOf(string id)
  { var d = ObjectDB.instance.GetItemPrefab(id);
    // Gives null when the id has no prefab or the prefab has no ItemDrop.
    return d == null ? null : d.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
  }

  /// <summary>
  /// The prefix also matches the unique-room names, so this total includes what UniqueRoomCount
  /// counts.
  /// </summary>
  internal static int RoomCount(Dictionary<string, int> g) { return g.Where(kv => kv.Key.StartsWith("PT_HallRoom")).Sum(kv => kv.Value); }

  /// <summary>
  /// Each call raises either a.ok or a.bad; a failure also raises the shared acBad. The why text is
  /// appended only when it is non-empty.
  /// </summary>
  static void Check(string what, bool good, string why, ref @SelfTest.aqc a)
  { if (good) ++a.ok; else { ++a.bad; acBad++; }
    Line("  " + what + ": " + (good ? "OK" : "FAIL") + (why.Length > 0 ? " - " + why : ""));
  }

  // a blocked ram hit on the shield — returns the durability it cost
  static float RamCost(Character from, ref @SelfTest.aqp a, ref @SelfTest.aqq b, ref @SelfTest.aqr c)
  { b.shield.m_durability = c.max;
    a.p.m_blocking = true;
    // m_blockTimer is set through Harmony's Traverse, because the field is not reached directly
    // here.
    Traverse.Create(a.p).Field("m_blockTimer").SetValue(1f);
    a.p.AddStamina(999f);
    // The hit is delivered at 90 percent of c.bp while the player is blocking with stamina topped
    // up.
    ShieldOps.TestRamHit(a.p, from, c.bp * 0.9f);
    return c.max - b.shield.m_durability;
  }

  // an empty argument lets every key through
  internal static bool BossArgHas(string k) { return string.IsNullOrEmpty(@SelfTest.hmBossArg) || @SelfTest.hmBossArg.Split('+').Contains(k); }

  /// <summary>
  /// Sums stack sizes, so two stacks of 3 and 2 give 5; null items and items without a drop prefab
  /// are skipped.
  /// </summary>
  internal static int RuneCount() { return ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems().Where(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == "PT_RuneOpenGate").Sum(i => i.m_stack); }

  internal static System.Collections.IEnumerator LeaveRun(PassiveTree.Encounters.Halls.HallsRun run)
  {  PassiveTree.Encounters.Halls.HallsUse.Leave(run, Player.m_localPlayer);
    // Having left is read as being below height 3000 and no longer teleporting.
    yield return Until(() => Player.m_localPlayer.transform.position.y < 3000f && !Player.m_localPlayer.IsTeleporting(), 60);
    yield return W(1f);
   }

  internal static System.Collections.IEnumerator EnterGate(PassiveTree.Encounters.Halls.HallsGate g, bool fresh = true)
  { PassiveTree.Encounters.Halls.HallsUI.lastSaid = null;
    PassiveTree.Encounters.Halls.HallsGate.Enter(g, Player.m_localPlayer, fresh);
    // A fixed four-second wait comes before the teleport check, then another 1.5 seconds after it.
    yield return W(4f);
    yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30);
    yield return W(1.5f);
  }

  static void Pass(bool ok, string s, ref SelfTest.asd a)
  { if (!ok) ++a.bad;
    Line("  " + (ok ? "PASS " : "FAIL ") + s);
  }

  static Character SpawnPlain(string prefab, Vector3 at, ref SelfTest.asd a)
  { var c = RcSpawn(prefab, at, -a.fwd);
    if (c == null) return null;
    a.made.Add(c.gameObject);
    // It is forced to level 1, common rarity and no modifier, so its stats come from the prefab
    // alone.
    c.SetLevel(1);
    CreatureRarity.Set(c, ItemRarity.Common);
    RarityMods.Set(c, RarityMods.Mod.None);            // no modifier on it
    return c;
  }

  // the creature's own base damage with the difficulty factor
  internal static float ExpectedDamage(Character c) { return CreatureLevels.OwnBase(c) * EnemyDifficulty.DamageFactor(c); }

  /// <summary>
  /// Rec. 709 luma weights on the colour's channels.
  /// </summary>
  internal static float Luma(Color c) { return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; }

  /// <summary>
  /// Regions are fractions of the frame size. With ring true only points outside the inner box are
  /// counted; with ring false only points inside it. Every second pixel in each direction is
  /// sampled.
  /// </summary>
  static float MeanLuma(float x0, float x1, float y0, float y1, bool ring, float ix0, float ix1, float iy0, float iy1, ref SelfTest.asm a)
  { double sum = 0; int n = 0;
    // The upper bounds are clamped to at least 1, so a region that maps below one pixel still
    // samples row or column 0. With x0 0, x1 0.5 and W 100, x runs 0, 2 … 48.
    for (int y = Mathf.Clamp((int) (y0 * a.Hh), 0, a.Hh - 1); y < Mathf.Clamp((int) (y1 * a.Hh), 1, a.Hh); y += 2)
    for (int x = Mathf.Clamp((int) (x0 * a.W), 0, a.W - 1); x < Mathf.Clamp((int) (x1 * a.W), 1, a.W); x += 2)
    { float u = (float) x / a.W, v = (float) y / a.Hh;
      bool inner = u >= ix0 && u <= ix1 && v >= iy0 && v <= iy1;
      if (ring != inner) { sum += Luma(a.px[y * a.W + x]); ++n; }
    }
    // The pixel array is row-major, y * W + x; a region with no samples reports 0.
    return n == 0 ? 0f : (float) (sum / n);
  }

  // average and 95th percentile of the frame times in ms
  internal static string FrameStats(List<float> l) { return string.Format("avg {0:0.0} ms, p95 {1:0.0} ms", l.Average(), l.OrderBy(x => x).ElementAt((int) (l.Count * 0.95f))); }

  // the prefab's LOD setup and which levels are drawn
  internal static string LodInfo(GameObject g)
  { var lg = g.GetComponentInChildren<LODGroup>(true);
    // Inactive children are searched too, because true is passed to GetComponentInChildren.
    if (lg == null) return "no LOD group";
    var lods = lg.GetLODs();
    // Each level is listed with its transition height, and "drawn" means at least one of its
    // renderers is visible right now.
    return string.Format("size {0:0.0}, lods {1}: ", lg.size, lods.Length) + string.Join(" ", lods.Select((l, i) => string.Format("L{0}@{1:0.000}:{2}", i, l.screenRelativeTransitionHeight, l.renderers.Any(r => r != null && r.isVisible) ? "drawn" : "-")));
  }

  // turns the look direction steadily for the given seconds
  internal static System.Collections.IEnumerator TurnCamera(float secs)
  { var me0 = Player.m_localPlayer; var f0 = Fw(me0); float yaw0 = 0f;
    for (float t = 0f; t < secs; t += Time.deltaTime) { yaw0 += Time.deltaTime * 60f; me0.SetLookDir(Quaternion.Euler(0f, yaw0, 0f) * f0); yield return null; } }

  /// <summary>
  /// The line is always written; only a failure adds the FAIL mark and raises a.bad.
  /// </summary>
  static void Note(bool ok, string what, ref SelfTest.aty a)
  { Line("  " + what + (ok ? "" : "  ! FAIL")); if (!ok) ++a.bad; }

  // max health after the difficulty scaling
  internal static float ScaledHealth(Character c) { EnemyDifficulty.Ensure(c); return c.GetMaxHealth(); }

  /// <summary>
  /// FindObjectsByType without an include-inactive argument skips inactive objects.
  /// </summary>
  internal static int TransformCount() { return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Length; }

  internal static Dictionary<string, int> RootCounts()
  {  var r = new Dictionary<string, int>();
    // Counts transforms per root name, so separate hierarchies whose roots share a name add into
    // one entry.
    foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)) { var root = t.root;
      // TryGetValue leaves n at 0 for a new name, so the first transform stores 1.
      if (root == null) continue; r.TryGetValue(root.name, out var n); r[root.name] = n + 1; }
    return r;
  }

  /// <summary>
  /// A ZDO without the role key reads as 0.
  /// </summary>
  internal static int RoleOf(ZDO z) { return z.GetInt("pt.hmap.role", 0); }

  // level, native level, stars, health and the boss flags as one line
  internal static string Describe(Character c)
  { return string.Format("{0} lv {1} (native {2}) ★{3} hp {4:0} boss {5} event «{6}» key «{7}»", Utils.GetPrefabName(c.gameObject), CreatureLevels.Of(c), PassiveTree.Encounters.Halls.HallsBosses.NativeOf(Utils.GetPrefabName(c.gameObject)), BossStars.Of(c), c.GetMaxHealth(), c.IsBoss(), c.m_bossEvent, c.m_defeatSetGlobalKey);
  }

  /// <summary>
  /// A ZDO without the slot key reads as -1.
  /// </summary>
  internal static int SlotOf(ZDO z) { return z.GetInt("pt.hmap.slot", -1); }

  // clears all status effects and heals fully
  internal static void Refresh()
  { var me = Player.m_localPlayer;
    // Status effects are removed before healing, so the maximum read next is not raised or lowered
    // by them.
    me.GetSEMan().RemoveAllStatusEffects(false);
    me.SetHealth(me.GetMaxHealth());
  }
  /// <summary>
  /// Sums stack sizes of every item whose key tier equals the given tier.
  /// </summary>
  internal static int KeyCount(int tier) { return ((Humanoid)Player.m_localPlayer).GetInventory().GetAllItems().Where(i => PassiveTree.Encounters.Halls.HallsKeys.TierOf(i) == tier).Sum(i => i.m_stack); }

  // god mode off and a lethal hit on the local player
  internal static void DieNow()
  { LetDie = true;
    // LetDie is set before god mode is turned off and the 1e7 damage hit is applied at the
    // player's position.
    var me = Player.m_localPlayer; me.SetGodMode(false); me.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e7f }, m_point = me.transform.position }); }

  /// <summary>
  /// The Expect overloads differ only in the state type whose bad count they raise.
  /// </summary>
  static void Expect(bool ok, string s, ref SelfTest.avx a)
  { if (!ok) ++a.bad;
    Line("  " + s + (ok ? "" : "  ! FAIL"));
  }

  static void Expect(bool ok, string s, ref SelfTest.awb a)
  { if (!ok) ++a.bad;
    Line("  " + s + (ok ? "" : "  ! FAIL"));
  }

  // the open cells apart from the entry and the boss chamber
  internal static int FreeCells(PassiveTree.Encounters.HallMaps.HallMap m)
  { int n = 0;
    // Scans the whole W by H grid and counts open cells that are neither the entry nor the boss
    // chamber.
    for (int y = 0; y < m.H; y++)
      for (int x = 0; x < m.W; x++)
        if (m.Open(x, y) && !m.IsEntry(x, y) && !m.IsBoss(x, y)) n++;
    return n;
  }

  static void Expect(bool ok, string s, ref SelfTest.awd a)
  { if (!ok) ++a.bad;
    Line("  " + s + (ok ? "" : "  ! FAIL"));
  }

  static void Expect(bool ok, string s, ref SelfTest.awh a)
  { if (!ok) ++a.bad;
    Line("  " + s + (ok ? "" : "  ! FAIL"));
  }

  /// <summary>
  /// Writes the received implicits with the label and marks FAIL when ok is false.
  /// </summary>
  static void Implicits(string what, bool ok, string got, ref SelfTest.awi a)
  { if (!ok) ++a.bad;
    Line("  implicits " + what + ": " + got + (ok ? "" : "  ! FAIL"));
  }

  /// <summary>
  /// ["a", "b"] becomes "[a | b]"; an empty list gives "[]".
  /// </summary>
  internal static string Listed(List<string> l) { return "[" + string.Join(" | ", l.ToArray()) + "]"; }

  static void Expect(bool ok, string s, ref SelfTest.awn a)
  { if (!ok) ++a.bad;
    Line("  " + s + (ok ? "" : "  ! FAIL"));
  }

  // counts the star icons in our modifier row; vanilla tells whether the game's own star rows are shown
  static int StarsShown(out bool vanilla, ref @SelfTest.awn a)
  { vanilla = false;
    int stars = 0;
    // Returns -1 with vanilla false when there is no enemy HUD, no HUD entry for a.c, or no GUI
    // object.
    if (EnemyHud.instance == null || !EnemyHud.instance.m_huds.TryGetValue(a.c, out var d) || d.m_gui == null) return -1;

    vanilla = (d.m_level2 != null && d.m_level2.gameObject.activeInHierarchy) || (d.m_level3 != null && d.m_level3.gameObject.activeInHierarchy);

    // A direct child is tried first and FindDeep only when that finds nothing.
    var mine = d.m_gui.transform.Find("PT_RarityModifiers") ?? FindDeep(d.m_gui.transform, "PT_RarityModifiers");
    var lv2  = EnemyHud.instance.m_baseHud != null ? EnemyHud.instance.m_baseHud.transform.Find("level_2") : null;
    // The game's star sprite is taken from the first child of the base HUD's level_2 object; it
    // stays null when that object or child is missing.
    var star = lv2 != null && lv2.childCount > 0 ? lv2.GetChild(0).GetComponent<UnityEngine.UI.Image>() : null;
    var starSprite = star != null ? star.sprite : null;

    var icons = new List<string>();
    if (mine != null && mine.gameObject.activeInHierarchy)
      foreach (var img in mine.GetComponentsInChildren<UnityEngine.UI.Image>(false))
      { if (img == null || img.sprite == null || img.transform == mine) continue;
        icons.Add(img.sprite.name);
        // An icon counts as a star when it uses the game's star sprite or its sprite name contains
        // "star" in any case.
        if (img.sprite == starSprite || img.sprite.name.IndexOf("star", System.StringComparison.OrdinalIgnoreCase) >= 0) stars++;
      }

    Line(string.Format("    our row: {0}, icons [{1}], game's star sprite {2}, level {3}, modifier display {4}",
      mine == null ? "none" : mine.gameObject.activeInHierarchy ? "shown" : "hidden", string.Join(", ", icons),
      starSprite != null ? starSprite.name : "none", a.c.GetLevel(), RarityHud.Chosen));
    Line("    why: " + RarityHud.Why(d, a.c));
    return stars;
  }

  /// <summary>
  /// Sums stacks, so stacks of 20 and 5 give 25; a null inventory gives 0. HeldCount below is
  /// identical.
  /// </summary>
  internal static int StackCount(Inventory i, string prefab) { return i == null ? 0 : i.GetAllItems().Where(x => PassiveTree.Gear.State.Prefab(x) == prefab).Sum(x => x.m_stack); }

  // the first tombstone that was not there before
  internal static TombStone NewTomb(List<TombStone> olds) { return UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !olds.Contains(t)); }

  internal static Player Me() { return Player.m_localPlayer; }

  internal static int HeldCount(Inventory i, string prefab) { return i == null ? 0 : i.GetAllItems().Where(x => PassiveTree.Gear.State.Prefab(x) == prefab).Sum(x => x.m_stack); }

  /// <summary>
  /// Counts entries instead of stacks, so stacks of 20 and 5 give 2.
  /// </summary>
  internal static int EntryCount(Inventory i, string prefab) { return i == null ? 0 : i.GetAllItems().Count(x => PassiveTree.Gear.State.Prefab(x) == prefab); }

  // dropped items of that prefab lying near the player
  internal static int DropsNear(string prefab)
  { return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d =>
      d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == prefab && d.GetComponent<ZNetView>()?.IsValid() == true && Me() != null && Vector3.Distance(d.transform.position, Me().transform.position) < 15f); }

  /// <summary>
  /// Reads the item in the local player's row for that slot and returns its prefab.
  /// </summary>
  internal static string PrefabAt(PassiveTree.Gear.Slot s) { return PassiveTree.Gear.State.Prefab(PassiveTree.Gear.EquipRows.At(Me(), s)); }

  // the later slots count when filled, the others only when equipped
  internal static bool WornAt(PassiveTree.Gear.Slot s)
  { var it = PassiveTree.Gear.EquipRows.At(Me(), s); return it != null && ((int) s > 3 || Me().IsItemEquiped(it)); }

  // respawns and waits for the new character to arrive
  internal static System.Collections.IEnumerator Respawn(bool afterDeath)
  { var old = Me();
    // The respawn is requested with no delay; afterDeath is passed straight to the game.
    Game.instance.RequestRespawn(0f, afterDeath);
    float t = 0f;
    // Waits in 0.25-second steps, for up to 30 counted seconds, until a player object different
    // from the old one exists.
    while (t < 30f && (Me() == null || Me() == old)) { yield return W(0.25f); t += 0.25f; }
    // Then it waits up to 20 counted seconds for teleporting to end, and finally a further three
    // seconds.
    t = 0f; while (t < 20f && Me() != null && Me().IsTeleporting()) { yield return W(0.25f); t += 0.25f; }
    yield return W(3f);
    // god mode back on for the following stages
    if (Me() != null) Me().SetGodMode(true);
  }
}
}
