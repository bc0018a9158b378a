/*
 * Runs the forge-master path: it decides which items count as the player's own, derives
 * durability, damage and armour bonuses from the tree's stats, and applies them through Harmony
 * patches on item and combat methods. The GetMaxDurability postfix keeps current durability at the
 * same share when the maximum moves, GetDamage gains quench damage and GetArmor the masterwork
 * bonus. Character.Damage prefixes scale or record the player's own blows and hand other hits to
 * ForgeHost, while a Player.Update postfix drives mending, the temper cue and ForgeHost's tick.
 * Static caches and counters are shared by all these paths and serve the local player only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {

public static class ForgeMaster {
  public const string Key = "asc-forge-master";
  public const string KeeperKey = "pt_fg_keeper";
  /// <summary>
  /// Custom-data key holding the last maximum durability seen, written in round-trip format.
  /// </summary>
  private const string MaxKey = "pt_fg_mx";
  //Hit tags that mark a blow as not the player's own.
  private const int NotOwnTags = 672138210;

  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  /// <summary>
  /// Cache of the inventory's items kept by RefreshOwned; ownedAt and ownedCount at -1 force the
  /// next read.
  /// </summary>
  private static readonly HashSet<ItemDrop.ItemData> owned = new HashSet<ItemDrop.ItemData>();
  private static Inventory ownedInv;
  private static float ownedAt = -1f;
  private static int ownedCount = -1;
  /// <summary>
  /// The player ID as an invariant string, compared with an item's keeper entry.
  /// </summary>
  private static string myId = "";

  public static int Rescaled;
  public static float Mended;
  public static int MendedItems;
  private static float mendNext;
  private static float mendFxAt;
  public static int TemperShown;
  /// <summary>
  /// NaN until TemperTick's first reading, so that first reading never plays the cue.
  /// </summary>
  private static float temperWas = float.NaN;
  public static int SelfReduced;
  public static float LastOwnDamage;
  public static Character LastOwnTarget;

  /// <summary>
  /// Null when no progress is loaded; Has then reports every stat as absent.
  /// </summary>
  internal static StatSet S { get { return Progress.Current?.Stats; } }
  internal static bool Has(Stat st) { return S?.Has(st) ?? false; }
  internal static float T(string id) { return Tunables.Of(id); }

  //The player's own items, re-read at most every quarter second unless the inventory changed.
  private static void RefreshOwned(Player p) {
    var inv = p.GetInventory();
    if (inv == null) { owned.Clear(); return; }
    var all = inv.GetAllItems();
    // The cache is reused only for the same inventory object, the same item count and under a
    // quarter second, so swapping an item without changing the count waits for the timer.
    if (inv == ownedInv && all.Count == ownedCount && Time.time - ownedAt < 0.25f) return;
    ownedInv = inv;
    ownedCount = all.Count;
    ownedAt = Time.time;
    owned.Clear();
    foreach (var it in all) if (it != null) owned.Add(it);
    myId = p.GetPlayerID().ToString(Inv);
  }

  public static bool Owned(ItemDrop.ItemData it) {
    var p = Player.m_localPlayer;
    if (it == null || p == null) return false;
    RefreshOwned(p);
    string keeper;
    // A keeper entry decides ownership outright and matches only the local player's ID; items
    // without one count as owned while they are in the inventory.
    if (it.m_customData != null && it.m_customData.TryGetValue(KeeperKey, out keeper)) return keeper == myId;
    return owned.Contains(it);
  }

  /// <summary>
  /// Makes the next Owned call re-read the inventory.
  /// </summary>
  internal static void ForgetOwned() {
    ownedAt = -1f;
    ownedCount = -1;
  }

  public static bool IsWeapon(ItemDrop.ItemData it) {
    var t = it?.m_shared?.m_itemType ?? ItemDrop.ItemData.ItemType.None;
    return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.Bow
        || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
  }

  /// <summary>
  /// Weapons use the ItemWeapon subject; helmet, body, legs, shoulder and shield use their slot's
  /// subjects; anything else gets none.
  /// </summary>
  internal static Subjects ChipsOf(ItemDrop.ItemData it) {
    if (IsWeapon(it)) return Subjects.Of(new[] { Subject.ItemWeapon });
    var slot = EquipmentDefences.SlotOf(it);
    if (slot != EquipSlot.Helmet && slot != EquipSlot.Body && slot != EquipSlot.Legs && slot != EquipSlot.Shoulder && slot != EquipSlot.Shield)
      return Subjects.None;
    return EquipmentDefences.ChipsOf(slot);
  }

  /// <summary>
  /// Only owned durable items for which Resurrection.Is is false gain; rows from equipped items are
  /// filtered out, and the result never drops below -0.9.
  /// </summary>
  public static float OwnedDurability(ItemDrop.ItemData it) {
    if (it?.m_shared == null || !it.m_shared.m_useDurability || Resurrection.Is(it)) return 0f;
    var s = S;
    if (s == null || !Owned(it)) return 0f;
    return Mathf.Max(-0.9f, s.Get(Stat.ItemDurabilityPct, ChipsOf(it).Where(WithoutEquipped)));
  }

  /// <summary>
  /// The scope is left in finally so that a throw cannot leave it entered.
  /// </summary>
  public static float ConstructDurability(ItemDrop.ItemData it) {
    int scope = Gems.GemScope.EnterRow(Stat.ForgeHost, null);
    try {
      return ConstructDurabilityNow(it);
    } finally {
      Gems.GemScope.Leave(scope);
    }
  }

  private static float ConstructDurabilityNow(ItemDrop.ItemData it) {
    if (!LivingWeapon(it)) return 0f;
    var p = Player.m_localPlayer;
    // Minion health arrives as a factor, so 1 is subtracted to add it beside the percentages: a
    // factor of 1.2 adds 0.2.
    return Constructs.Rows(p, Stat.CraftDurabilityPct, Subject.None) + Constructs.Rows(p, Stat.MaxHealthPct, Subject.None)
        + (CreatureBonuses.MinionHealthFactor(S) - 1f);
  }

  private static bool WithoutEquipped(Subject[] overs) {
    return overs == null || Array.IndexOf(overs, Subject.FromEquipped) < 0;
  }

  public static bool LivingWeapon(ItemDrop.ItemData it) {
    if (it?.m_shared == null) return false;
    var p = Player.m_localPlayer;
    if (p == null) return false;
    string keeper;
    if (it.m_customData != null && it.m_customData.TryGetValue(KeeperKey, out keeper))
      return keeper == p.GetPlayerID().ToString(Inv);
    // Without a keeper entry an item qualifies when ForgeHost has a slot for it and accepts its
    // kind.
    return ForgeHost.SlotOf(it) != null && ForgeHost.EligibleKind(it);
  }

  public static float QuenchAdd(ItemDrop.ItemData it, int quality = -1) {
    if (!IsWeapon(it) || !it.m_shared.m_useDurability || !Has(Stat.ForgeQuench) || !Owned(it)) return 0f;
    // Flat damage from current durability: 200 durability with a tunable of 5 adds 10.
    return Mathf.Max(0f, it.m_durability) * Mathf.Max(0f, T("forge.quench-per-100")) * 0.01f;
  }

  public static float MarkIncrease(ItemDrop.ItemData it) {
    if (!EquipmentDefences.Wear(it) || !it.m_shared.m_useDurability || !Has(Stat.ForgeMasterwork)) return 0f;
    var p = Player.m_localPlayer;
    if (p == null || !p.IsItemEquiped(it)) return 0f;
    // Only equipped wear items of the local player qualify; the bonus scales with maximum
    // durability and is capped, so a tunable of 0.05 on 400 durability gives 0.2, cut to 0.15 if
    // that is the cap.
    return Mathf.Clamp(T("forge.masterwork-per-100") * Mathf.Max(0f, it.GetMaxDurability()) / 100f, 0f, Mathf.Max(0f, T("forge.masterwork-cap")));
  }

  public static float MendRate(StatSet s) {
    if (s == null || !s.Has(Stat.ForgeMend)) return 0f;
    // Repair work speed multiplies the base rate; a total of -100% or lower stops mending.
    return Mathf.Max(0f, T("forge.mend-rate")) * Mathf.Max(0f, 1f + s.Get(Stat.WorkSpeedPct, Subjects.Of(new[] { Subject.Repair }).Slotted()));
  }

  //Twice a second: equipped items and living weapons regain durability.
  private static void MendTick(Player p) {
    if (Time.time < mendNext) return;
    mendNext = Time.time + 0.5f;
    float rate = MendRate(S);
    if (rate <= 0f) return;
    float put = 0f;
    int n = 0;
    bool full = false;
    Vector3 at = p.GetCenterPoint();
    void Mend(ItemDrop.ItemData it, Vector3 where) {
      if (it?.m_shared == null || !it.m_shared.m_useDurability || Resurrection.Is(it)) return;
      float max = it.GetMaxDurability();
      if (max <= 0f || it.m_durability >= max) return;
      // The rate is a share of maximum per second, halved for each half-second tick: at 0.02 on a
      // maximum of 200 an item gains 2 per tick, never past its maximum.
      float add = Mathf.Min(max - it.m_durability, max * rate * 0.5f);
      it.m_durability += add;
      put += add;
      n++;
      // The effect plays where the last mended item is.
      at = where;
      if (it.m_durability >= max - 0.001f) full = true;
    }
    foreach (var it in p.GetInventory().GetEquippedItems()) Mend(it, p.GetCenterPoint());
    // Slotted living weapons are mended here only when not equipped, since the first loop already
    // covered equipped items, so none is mended twice.
    foreach (var slot in ForgeHost.Slots)
      if (slot.Item != null && !p.IsItemEquiped(slot.Item))
        Mend(slot.Item, slot.Blade != null ? slot.Blade.GetCenterPoint() : p.GetCenterPoint());
    MendedItems = n;
    Mended += put;
    // With nothing mended the status hides and no effect plays.
    if (n == 0) { TimedStatus.Hide("Forge.Mend"); return; }
    TimedStatus.Show("Forge.Mend", "Eternal Forge", "Your equipped items and living weapons are mending their durability.", "v2:block", 1.2f, false,
        "+" + (rate * 100f).ToString("0.#", Inv) + "%", false, false, StatusIcons.Stats(new[] { Stat.ForgeMend }), null);
    // Effects are limited to one every three seconds, except that an item reaching full plays at
    // once.
    if (full || Time.time >= mendFxAt) {
      mendFxAt = Time.time + 3f;
      ForgeMasterFx.Play(full ? ForgeMasterFx.Cue.MendFull : ForgeMasterFx.Cue.Mend, at, Vector3.up, 1f);
    }
  }

  //Plays the temper cue whenever total durability bonus rises.
  private static void TemperTick() {
    var s = S;
    if (s == null) return;
    // Sums the general, weapon and armour durability bonuses; only a rise above 0.001 plays the
    // cue, never a drop.
    float now = s.Get(Stat.DurabilityPct)
        + s.Get(Stat.DurabilityPct, Subjects.Of(new[] { Subject.ItemWeapon }).Slotted())
        + s.Get(Stat.DurabilityPct, Subjects.Of(new[] { Subject.ItemArmour }).Slotted());
    if (!float.IsNaN(temperWas) && now > temperWas + 0.001f) {
      var p = Player.m_localPlayer;
      if (p != null) ForgeMasterFx.Play(ForgeMasterFx.Cue.Temper, p.GetCenterPoint(), Vector3.up, 1f);
      TemperShown++;
    }
    temperWas = now;
  }

  //A direct attack or spell hit of the player's own, not an echo, phantom, thorns or transfer.
  private static bool OwnBlow(HitData hit) {
    if (!HitKinds.IsDirect(hit)) return false;
    var src = CriticalHits.SourceOf(hit);
    if (src != HitSource.Attack && src != HitSource.Spell) return false;
    // The hit's tags and the current hit context are both checked against NotOwnTags; any shared
    // bit rules the blow out.
    if ((((int)CriticalHits.TagsOf(hit) | (int)HitContext.Current) & NotOwnTags) != 0) return false;
    return !Phantoms.Is(hit) && !Combat.Echo.Is(hit) && !Combat.Thorns.IsHit(hit) && !AllyLinks.IsTransferred(hit);
  }

  //Keeps current durability proportional when the maximum changes.
  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new Type[] { typeof(int) })]
  private static class KeepShare {
    // Priority 200 runs after normal-priority postfixes, so __result is the maximum they finally
    // produced.
    [HarmonyPriority(200)]
    private static void Postfix(ItemDrop.ItemData __instance, int quality, float __result) {
      try {
        var it = __instance;
        if (it?.m_shared == null || it.m_customData == null || !it.m_shared.m_useDurability || Resurrection.Is(it) || __result <= 0f) return;
        // Only the item's current quality including bonus quality is tracked; queries for other
        // qualities pass through.
        if (quality != it.m_quality + Loot.ItemQuality.Bonus(it)) return;
        string stored;
        bool known = it.m_customData.TryGetValue(MaxKey, out stored);
        float part = 0f;
        // With no stored maximum, an item whose character share is zero is left alone and gets no
        // record.
        if (!known) {
          part = DurabilityAffixes.CharacterPart(it);
          if (Mathf.Approximately(part, 0f)) return;
        }
        float was;
        if (known) {
          if (!float.TryParse(stored, NumberStyles.Float, Inv, out was) || was <= 0f) was = __result;
        } else {
          // The earlier maximum is estimated by removing the character's share: a result of 150
          // with inc 0 and part 0.5 gives 150 × 1 / 1.5 = 100, each factor floored at 0.1.
          float inc = DurabilityAffixes.Increased(it) - part + Crafting.MakersDurability(it);
          was = __result * Mathf.Max(0.1f, 1f + inc) / Mathf.Max(0.1f, 1f + inc + part);
        }
        // A change above 0.2% rescales current durability by the same ratio, so 50 of 100 becomes
        // 75 of 150, clamped to the new maximum, which is then stored; a small change on first
        // sight only stores it.
        if (Mathf.Abs(__result - was) > 0.002f * was) {
          it.m_durability = Mathf.Clamp(it.m_durability * __result / was, 0f, __result);
          it.m_customData[MaxKey] = __result.ToString("R", Inv);
          Rescaled++;
        } else if (!known) {
          it.m_customData[MaxKey] = __result.ToString("R", Inv);
        }
      } catch (Exception e) {
        // The error is logged once and swallowed, so the game's own call still returns.
        LogOnce.Say("[Forge]", "durability share: " + e.Message, true);
      }
    }
  }

  //Adds quench damage, spread over the weapon's damage types in proportion.
  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
  private static class Quench {
    private static bool Prepare() { return true; }
    [HarmonyPriority(600)]
    private static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result) {
      try {
        if (!IsWeapon(__instance)) return;
        float add = QuenchAdd(__instance, Mathf.Max(1, quality - Loot.ItemQuality.Bonus(__instance)));
        if (add <= 0f) return;
        float total = __result.m_damage + __result.m_blunt + __result.m_slash + __result.m_pierce + __result.m_fire
            + __result.m_frost + __result.m_lightning + __result.m_poison + __result.m_spirit;
        // Without base damage there is nothing to spread the bonus over.
        if (total <= 0f) return;
        // Every type grows by the same fraction, so the total rises by exactly add: 30 slash and
        // 10 fire with add 8 give f 0.2, then 36 slash and 12 fire.
        float f = add / total;
        __result.m_damage += __result.m_damage * f;
        __result.m_blunt += __result.m_blunt * f;
        __result.m_slash += __result.m_slash * f;
        __result.m_pierce += __result.m_pierce * f;
        __result.m_fire += __result.m_fire * f;
        __result.m_frost += __result.m_frost * f;
        __result.m_lightning += __result.m_lightning * f;
        __result.m_poison += __result.m_poison * f;
        __result.m_spirit += __result.m_spirit * f;
      } catch (Exception e) {
        LogOnce.Say("[Forge]", "edge of ages: " + e.Message, true);
      }
    }
  }

  [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
  private static class Mark {
    private static bool Prepare() { return true; }
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result) {
      if (__result <= 0f) return;
      float inc = MarkIncrease(__instance);
      // Only positive armour is scaled, by one plus the masterwork increase.
      if (inc > 0f) __result = __result * (1f + inc);
    }
  }

  [HarmonyPatch(typeof(Humanoid), "EquipItem")]
  private static class MarkOnEquip {
    private static bool Prepare() { return true; }
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result) {
      // Only a successful equip by the local player of a wear item that earns a masterwork
      // increase plays the cue and drops the cached defences.
      if (!__result || __instance != Player.m_localPlayer || !EquipmentDefences.Wear(item) || MarkIncrease(item) <= 0f) return;
      ForgeMasterFx.Play(ForgeMasterFx.Cue.Mark, __instance.GetCenterPoint() + Vector3.up * 0.3f, Vector3.up, 1f);
      EquipmentDefences.Invalidate();
    }
  }

  [HarmonyPatch(typeof(Character), "Damage")]
  private static class Outgoing {
    private static bool Prepare() { return true; }
    [HarmonyPriority(200)]
    private static void Prefix(Character __instance, HitData hit) {
      try {
        var p = Player.m_localPlayer;
        if (p == null || hit == null || __instance == null || __instance == p) return;
        var attacker = hit.GetAttacker();
        // Hits by anyone but the player go to ForgeHost.OnBladeHit and go no further here.
        if (attacker != p) { ForgeHost.OnBladeHit(__instance, hit, attacker); return; }
        if (ForgeHost.IsLivingSteel(hit)) return;
        if (Has(Stat.ForgeInherit) && OwnBlow(hit)) {
          // With ForgeInherit, the player's own blows are scaled by the self-damage tunable before
          // Damage runs.
          hit.m_damage.Modify(Mathf.Max(0f, T("forge.self-damage")));
          SelfReduced++;
        }
        // The quench effect and OnManualHit follow only attack hits on enemies, and the effect
        // skips ranged hits.
        if (!HitKinds.IsAttackHit(hit) || !BaseAI.IsEnemy(p, __instance)) return;
        var weapon = p.GetCurrentWeapon();
        if (weapon != null && QuenchAdd(weapon, -1) > 0f && !hit.m_ranged)
          ForgeMasterFx.Play(ForgeMasterFx.Cue.Quench, hit.m_point, -hit.m_dir, 1f);
        ForgeHost.OnManualHit(p, __instance);
      } catch (Exception e) {
        LogOnce.Say("[Forge]", "hit: " + e.Message, true);
      }
    }
  }

  [HarmonyPatch(typeof(Character), "Damage")]
  private static class OwnLast {
    private static bool Prepare() { return true; }
    /// <summary>
    /// Priority 0 runs this prefix last, so the recorded damage includes changes made by earlier
    /// prefixes such as Outgoing.
    /// </summary>
    [HarmonyPriority(0)]
    private static void Prefix(Character __instance, HitData hit) {
      if (hit == null || hit.GetAttacker() != Player.m_localPlayer || ForgeHost.IsLivingSteel(hit) || !OwnBlow(hit)) return;
      LastOwnDamage = hit.GetTotalDamage();
      LastOwnTarget = __instance;
    }
  }

  [HarmonyPatch(typeof(Player), "Update")]
  private static class Ticker {
    private static bool Prepare() { return true; }
    /// <summary>
    /// Runs each frame for the local player only; errors are reported instead of breaking Update.
    /// </summary>
    private static void Postfix(Player __instance) {
      if (__instance != Player.m_localPlayer) return;
      try {
        MendTick(__instance);
        TemperTick();
        ForgeHost.Tick(__instance);
      } catch (Exception e) {
        Guard.Report("living steel smith", e);
      }
    }
  }
}

}
