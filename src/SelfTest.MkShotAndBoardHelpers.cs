/*
 * Helper routines for the in-game self-test. They turn hall-map modifiers into description lines
 * and per-kind totals, and they pose the player and the game camera for screenshots. They also
 * hold bow draws and secondary attacks, pin skill rolls through Harmony patches, swap gem boards
 * to compare stat values, and stage merchant sales. Both camera routines turn off the game camera,
 * force midday debug time and clear weather, and hide the HUD for the shot, then put back the HUD,
 * debug time and camera state. The skill pin stays in place from PinSkillRoll until
 * UnpinSkillRoll. MkAltCtl acts only while MkAltPress holds the shared mkAlt flag. Shop helpers
 * clear monsters and move the player to a stand point before a sale is sent and awaited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace PassiveTree {
  public static partial class SelfTest {
    /// <summary>
    /// Builds one line of the form "Name (Tn): bonus; danger". An id with no definition comes back
    /// as the bare id. Known ids fill localized templates. Any other id uses def.Text, or def.Id
    /// when Text is null, as the format string, with the bonus at {0} and the danger at {1}.
    /// </summary>
    static string OldLine(MapAffix a) {
      MapAffixDef def = MapAffixes.Get(a.Id);
      if (def == null) return a.Id;
      var (bonus, danger) = OldValues(a);
      string good, bad;
      switch (def.Id) {
        case "racks-elites":
          good = string.Format(L.Id("enc.hmap.affix.racks-elites.bonus", "+{0} item racks in the rooms"), OldN(bonus));
          bad = string.Format(L.Id("enc.hmap.affix.racks-elites.danger", "+{0} elite guards"), OldN(danger));
          break;
        case "extra-undead":
          good = string.Format(L.Id("enc.hmap.affix.extra-undead.bonus", "{0}% chance of extra equipment from fitting kills"), OldN(bonus));
          bad = string.Format(L.Id("enc.hmap.affix.extra-undead.danger", "undead groups {0}% stronger"), OldN(danger));
          break;
        case "extra-bosses":
          good = string.Format(L.Id("enc.hmap.affix.extra-bosses.bonus", "+{0} bosses in every boss room"), OldN(bonus));
          bad = "";
          break;
        case "chests-health":
          good = string.Format(L.Id("enc.hmap.affix.chests-health.bonus", "{0}% more items from chests"), OldN(bonus));
          bad = string.Format(L.Id("enc.hmap.affix.chests-health.danger", "enemies have {0}% more health"), OldN(danger));
          break;
        case "rarity-damage":
          good = string.Format(L.Id("enc.hmap.affix.rarity-damage.bonus", "{0}% increased rarity of items found"), OldN(bonus));
          bad = string.Format(L.Id("enc.hmap.affix.rarity-damage.danger", "enemies deal {0}% more damage"), OldN(danger));
          break;
        case "gold-mines":
          good = string.Format(L.Id("enc.hmap.affix.gold-mines.bonus", "{0}% more gold"), OldN(bonus));
          bad = string.Format(L.Id("enc.hmap.affix.gold-mines.danger", "{0} rune mines in every fight room"), OldN(danger));
          break;
        case "boss-stars":
          good = string.Format(L.Id("enc.hmap.affix.boss-stars.bonus", "+{0} stars to the final boss"), OldN(bonus));
          bad = "";
          break;
        case "stars-all":
          good = string.Format(L.Id("enc.hmap.affix.stars-all.bonus", "+{0} stars to every enemy, bosses too (more loot from each)"), OldN(bonus));
          bad = "";
          break;
        case "kill-loot":
          // This modifier has no drawback, so its second value is shown as a second gain instead
          // of a danger clause.
          good = string.Format(L.Id("enc.hmap.affix.kill-loot.bonus", "{0}% more items and {1}% more rarity from kills"), OldN(bonus), OldN(danger));
          bad = "";
          break;
        case "veins-rockfall":
          good = string.Format(L.Id("enc.hmap.affix.veins-rockfall.bonus", "+{0} ore veins in the ore halls"), OldN(bonus));
          bad = L.Id("enc.hmap.affix.veins-rockfall.danger", "rockfalls in the fight rooms");
          break;
        case "unique-sure":
          good = L.Id("enc.hmap.affix.unique-sure.bonus", "Every boss and unique enemy drops a unique item");
          bad = "";
          break;
        default:
          good = string.Format(def.Text ?? def.Id, OldN(bonus), OldN(danger));
          // A null or empty DangerText leaves bad empty, so the line ends after the bonus text.
          bad = string.IsNullOrEmpty(def.DangerText) ? "" : string.Format(def.DangerText, OldN(danger));
          break;
      }
      // The tier is clamped to 1..5, so a tier of 7 prints as "T5" and a tier of 0 as "T1". The ";
      // danger" part is appended only when bad is non-empty.
      string tier = "T" + Mathf.Clamp(a.Tier, 1, 5);
      return OldName(def) + " (" + tier + "): " + good + (bad.Length > 0 ? "; " + bad : "");
    }

    /// <summary>
    /// Each physics step it re-aims from the eye point to the target's center, or along fwd when
    /// there is no target, and keeps the attack hold flag set. Once the draw reaches full it waits
    /// `extra` more seconds, then releases. It gives up after 10 seconds and then waits `settle`.
    /// Stamina is topped up first so the draw does not stop early.
    /// </summary>
    static IEnumerator MkShoot(Player p, Vector3 fwd, Character at, float extra = 0f, float settle = 1.2f) {
      p.AddStamina(999f);
      float t0 = Time.time, full = -1f;
      while (Time.time - t0 < 10f) {
        Vector3 dir = at != null ? (at.GetCenterPoint() - p.GetEyePoint()).normalized : fwd;
        Vector3 flat = new Vector3(dir.x, 0, dir.z);
        // Yaw is only set when the horizontal part is not near zero, because a look straight up or
        // down gives LookRotation no usable direction.
        if (flat.sqrMagnitude > 1e-4f) {
          p.transform.rotation = Quaternion.LookRotation(flat);
          Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.LookRotation(flat));
        }
        // Pitch is the negative arcsine of the vertical part, in degrees: a direction with y = 0.5
        // gives -30.
        Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
        p.SetLookDir(dir);
        mkHold.SetValue(p, true); f18Hold = true;
        if (p.GetAttackDrawPercentage() >= 0.999f && full < 0f) full = Time.time;
        if (full >= 0f && Time.time - full >= extra) break;
        yield return new WaitForFixedUpdate();
      }
      // The hold is cleared on both the full-draw path and the 10-second timeout.
      mkHold.SetValue(p, false); f18Hold = false;
      yield return W(settle);
    }

    /// <summary>
    /// With no game camera it only takes the shot. Otherwise it aims at a point 45% of the way from
    /// the player's chest height to the focus. It places the camera to the side by 1.8 + 0.4d, 0.5
    /// up, and back by 1.4 + 0.2d against the player's facing, where d is the distance clamped to
    /// 1.5..14. For example, d = 10 gives 5.8 to the side and 3.4 back. A negative side puts the
    /// camera on the player's left.
    /// </summary>
    static IEnumerator MkCam(Player p, Vector3 focus, string name,
                             float delay = 0f, float side = 1f) {
      GameCamera gc = GameCamera.instance;
      if (gc == null) { yield return Shot(name, delay); yield break; }
      GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
      bool hudWas = hud != null && hud.activeSelf;
      bool was = gc.enabled; gc.enabled = false;
      EnvMan env = EnvMan.instance;
      // The previous debug time-of-day settings are kept here so they can be restored after the
      // shot.
      bool tod = env != null && env.m_debugTimeOfDay;
      float time = env != null ? env.m_debugTime : 0.5f;
      if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f;
        env.SetForceEnvironment("Clear"); }
      Vector3 away = p.transform.forward, side2 = p.transform.right * side;
      Vector3 aim = Vector3.Lerp(p.transform.position + Vector3.up * 1.3f, focus, 0.45f);
      float d = Mathf.Clamp(Vector3.Distance(p.transform.position, focus), 1.5f, 14f);
      Vector3 want = aim + side2 * (1.8f + d * 0.4f) + Vector3.up * 0.5f
                   - away * (1.4f + d * 0.2f);
      // The camera is kept at least 2 above solid ground and 1.5 above water level.
      if (ZoneSystem.instance != null &&
          ZoneSystem.instance.GetSolidHeight(want, out float gh, 1000) && want.y < gh + 2f)
        want.y = gh + 2f;
      if (ZoneSystem.instance != null && want.y < ZoneSystem.instance.m_waterLevel + 1.5f)
        want.y = ZoneSystem.instance.m_waterLevel + 1.5f;
      Vector3 d2 = want - aim;
      // If geometry lies between the aim point and the camera, the camera is moved back from the
      // hit point toward the aim point and raised, so the view is not blocked.
      if (Physics.Raycast(aim, d2.normalized, out RaycastHit bump, d2.magnitude,
            LayerMask.GetMask("Default", "static_solid", "terrain", "piece"),
            QueryTriggerInteraction.Ignore))
        want = bump.point - d2.normalized * ArenaBumpsMax + Vector3.up * ArenaBumpsMax;
      gc.transform.position = want;
      gc.transform.LookAt(aim);
      if (hud != null) hud.SetActive(false);
      // The shot waits at least 0.15 seconds, even when delay is zero.
      yield return Shot(name, Mathf.Max(0.15f, delay));
      if (hud != null) hud.SetActive(hudWas);
      if (env != null) { env.m_debugTimeOfDay = tod; env.m_debugTime = time; }
      gc.enabled = was;
    }

    /// <summary>
    /// Gives and equips four armor pieces, skipping any that yield no item.
    /// </summary>
    static void MkDress(Player p) {
      foreach (string id in new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest",
                                    "ArmorTrollLeatherLegs", "CapeTrollHide" }) {
        ItemDrop.ItemData it = Kit(Give(p, id));
        if (it != null) p.EquipItem(it, false);
      }
    }

    internal static void UnpinSkillRoll() {
      skillPin?.UnpatchSelf();
      skillPin = null;
    }

    /// <summary>
    /// Uses invariant culture with up to three decimals, for example 0.12345 becomes "0.123" and 2
    /// becomes "2".
    /// </summary>
    static string F3(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    static float Range0(float knob) => knob * ArenaFlat;

    /// <summary>
    /// Waits frame by frame until done() is true or the time runs out. If done() is already true,
    /// it returns without waiting a frame.
    /// </summary>
    static IEnumerator MeleeBUntil(Func<bool> done, float seconds) {
      float t0 = Time.time;
      while (!done() && Time.time - t0 < seconds) yield return null;
    }

    /// <summary>
    /// A fresh board with every cell unlocked and one gem of the given rank in the cell at (0,0).
    /// </summary>
    static BoardState MbBoard(string gem, int rank) {
      BoardState b = BoardState.Fresh();
      foreach (Cell c in GemBoard.Cells) b.Unlocked.Add(c.Id);
      b.Cells[GbAt(0, 0).Id] = new GemInstance { Def = GemCatalog.Find(gem),
        Iid = GemInstance.NewIid(), Rank = rank };
      return b;
    }

    /// <summary>
    /// Pushes the board, then invalidates cached gem state and refreshes the scheme and alternate
    /// attacks, so later stat reads reflect the new board. The 0.4 second wait lets this take
    /// effect.
    /// </summary>
    static IEnumerator MbSet(BoardState b) {
      GemPlayer.TestSet(b);
      GemPlayer.Invalidate();
      GemRuntime.SchemeChanged();
      AltAttacks.Refresh();
      yield return W(0.4f);
    }

    static Subjects Sc(params Subject[] xs) { Subjects s = Subjects.Of(xs); return s; }

    /// <summary>
    /// Takes baselines on an empty board: the own stat for the chips set and for the other set,
    /// each widened by `over`. With a rank-15 gem it then checks two things. The damage multiplier
    /// over its chips must be 1.7 within the LumClipMax tolerance. The own stat must rise for the
    /// chips set but stay unchanged for the other set. At the end it leaves a rank-1 board, not an
    /// empty one.
    /// </summary>
    static IEnumerator MbLevelAndOwn(string gem, Subject[] chips, Subject[] other,
                                     Stat own, params Subject[] over) {
      Subjects mine = Sc(chips), theirs = Sc(other);
      foreach (Subject s in over) { mine.Add(s); theirs.Add(s); }
      yield return MbSet(BoardState.Fresh());
      var st = Progress.Current.Stats;
      float baseMine = st.Get(own, mine), baseTheirs = st.Get(own, theirs);

      yield return MbSet(MbBoard(gem, 15));
      // The stats are read again after the swap instead of reusing the earlier reference.
      st = Progress.Current.Stats;
      float grow = st.MulOf(Stat.DamagePct, Sc(chips));
      float mineGain = st.Get(own, mine) - baseMine;
      float theirGain = st.Get(own, theirs) - baseTheirs;
      Ac(Mathf.Abs(grow - 1.7f) < LumClipMax,
        $"{gem} at level 15: ×{grow:0.00} more damage over its chips (×1.7 wanted)");
      Ac(mineGain > 0.001f && Mathf.Abs(theirGain) < 0.001f,
        $"{gem} own row {own}: +{mineGain:0.##} over the skill, " +
        $"+{theirGain:0.##} over another slot of the weapon");

      yield return MbSet(MbBoard(gem, 1));
    }

    /// <summary>
    /// A copy of the inventory, so items added later do not show up in the snapshot.
    /// </summary>
    static List<ItemDrop.ItemData> Bag(Player p) =>
      new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());

    /// <summary>
    /// Adds a stack of the item at quality 1 and checks that it arrived. A rarity is applied only
    /// when one is given.
    /// </summary>
    static ItemDrop.ItemData SellItemOf(Player p, string id, int stack = 1, ItemRarity? r = null) {
      ItemDrop.ItemData it = p.GetInventory().AddItem(id, stack, 1, 0, 0, "", false, false);
      Ac(it != null, "got test item " + id);
      if (it != null && r.HasValue) Rarity.Set(it, r.Value);
      return it;
    }
  }
}
