/*
 * Replaces the local player's weapon attacks with ones built by an ordered list of providers, and
 * puts the originals back when they no longer apply. Refresh walks the carried weapons and the
 * unarmed one; Put asks Pick for the first provider that applies to each slot, Get builds or
 * reuses a cached attack, and the original goes into a per-slot table before the field is
 * rewritten. Restore, RestoreAll and Forget undo this, and Harmony patches on database loads,
 * inventory changes, equips, spawns and shutdown call them. Around a swing, Start notes the
 * provider, weapon and slot in thread-static fields so Mark can tag the copy that Attack.Start
 * runs. A patch on GetAttackEitr lowers the eitr cost of spells made here.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree {
  // Attacks a build can put on a weapon in place of its own, in either the
  // primary or the secondary slot. Providers are asked in order which one
  // applies to an item under the current stats; the attack the first one
  // builds is installed in the item's shared data, and the original is held
  // so it can be put back when nothing applies any more.
  //
  // It reruns on the edges where what should be on the weapon changes: a
  // spawn, a database load or copy, an inventory change, an equip or unequip.
  // Restoring only over an attack made here leaves the last word to a mod
  // that swapped the slot itself.
  public static class AltAttacks {
    // Attacks that answer to another item than the weapon they are swung on.
    private static readonly ConditionalWeakTable<Attack, ItemDrop.ItemData> borrowed = new ConditionalWeakTable<Attack, ItemDrop.ItemData>();

    // --- providers ---

    private static readonly List<Provider> providers = new List<Provider>();

    // The attacks handed out, by identity, and who made each.
    private static readonly ConditionalWeakTable<Attack, Provider> made = new ConditionalWeakTable<Attack, Provider>();

    // What each secondary slot held before anything replaced it, keyed by the
    // shared data whose field was rewritten.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, Attack> originals = new Dictionary<ItemDrop.ItemData.SharedData, Attack>();

    // The same for the primary slot.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, Attack> originalsPrimary = new Dictionary<ItemDrop.ItemData.SharedData, Attack>();

    // Per weapon, per provider, the attack it was built from and the numbers it
    // was built with, so an attack is only rebuilt when one of those changed.
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, Dictionary<Provider, Made>> cache = new Dictionary<ItemDrop.ItemData.SharedData, Dictionary<Provider, Made>>();

    // The two slots: secondary, then primary.
    private static readonly bool[] Slots = { false, true };

    // The regular providers are asked first, the fallback ones after.
    private static readonly bool[] FallbackLast = { false, true };

    /// <summary>
    /// Shared data visited during the current Refresh, reused between calls; Prune and the restore
    /// pass read it after the walk.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData.SharedData> seen = new HashSet<ItemDrop.ItemData.SharedData>();
    /// <summary>
    /// Scratch list for keys to remove, filled before removing so no dictionary is changed while it
    /// is being enumerated.
    /// </summary>
    private static readonly List<ItemDrop.ItemData.SharedData> drop = new List<ItemDrop.ItemData.SharedData>();

    // The provider behind the swing being started. Start sets it and hands
    // back what it found when it is done.
    [ThreadStatic] private static Provider starting;

    // The weapon that swing is on and which slot it takes, so Mark can tag the
    // copy of the attack that Attack.Start runs.
    [ThreadStatic] private static ItemDrop.ItemData startingWeapon;
    /// <summary>
    /// True when the noted swing is a primary attack, false for secondary; it is only read while
    /// startingWeapon is set.
    /// </summary>
    [ThreadStatic] private static bool startingPrimary;

    // Whether an attack casts on its own terms: one not made here, or a spell
    // that is not borrowed.
    public static bool OwnCast(Attack a) {
      var p = MadeBy(a);
      return p == null || (p.Spell && !Borrowed(a));
    }

    // Ties an attack to the item it answers to.
    public static void Borrow(Attack a, ItemDrop.ItemData source) {
      // ConditionalWeakTable.Add throws on a key that is already present, so any earlier tie is
      // removed first and a second Borrow replaces the source.
      borrowed.Remove(a);
      borrowed.Add(a, source);
    }

    // The shared data a borrowed attack answers to, else the one held.
    internal static ItemDrop.ItemData.SharedData CastEffects(ItemDrop.ItemData.SharedData held, Attack a) =>
      borrowed.TryGetValue(a, out var b) ? b.m_shared : held;

    /// <summary>
    /// The item a borrowed attack answers to, else the weapon the attack itself points at.
    /// </summary>
    internal static ItemDrop.ItemData CastWeapon(Attack a) =>
      borrowed.TryGetValue(a, out var b) ? b : a.m_weapon;

    /// <summary>
    /// Null-safe: a null attack counts as not borrowed.
    /// </summary>
    public static bool Borrowed(Attack a) => a != null && borrowed.TryGetValue(a, out _);

    /// <summary>
    /// List order is priority: Pick returns the first provider that applies to a slot, so a
    /// provider added earlier here wins over a later one for the same weapon and slot.
    /// </summary>
    static AltAttacks() {
      providers.Add(JotunHeir.LeapProvider);
      providers.Add(GroundStrike.Provider);
      providers.Add(StaffCurse.Provider);
      providers.Add(Bells.Provider);
      providers.AddRange(SpellGems.Providers());
      providers.AddRange(StaffSpells.SceptreProviders);
      providers.Add(MinionSacrifice.Provider);
      providers.Add(MovementOps.HookProvider);
      providers.Add(GroundStrike.ClubProvider);
      providers.Add(RecallThrow.Provider);
      providers.Add(Cyclone.Provider);
      providers.AddRange(StaffSpells.Providers);
      providers.Add(StaffMelee.Provider);
    }

    /// <summary>
    /// Appends, so the new provider is asked last among those of its kind; a null or a duplicate is
    /// ignored and triggers no refresh.
    /// </summary>
    internal static void Add(Provider p, bool refresh = true) {
      if (p == null || providers.Contains(p)) return;
      providers.Add(p);
      if (refresh) Refresh();
    }

    /// <summary>
    /// Inserts at the front, so this provider is asked before every other one.
    /// </summary>
    internal static void AddFirst(Provider p, bool refresh = true) {
      if (p == null || providers.Contains(p)) return;
      providers.Insert(0, p);
      if (refresh) Refresh();
    }

    /// <summary>
    /// Refreshes only when the provider was in the list, so that removing it also uninstalls its
    /// attacks.
    /// </summary>
    internal static void Remove(Provider p) {
      if (p != null && providers.Remove(p)) Refresh();
    }

    /// <summary>
    /// Builds a harmless cast from a weapon: the secondary attack if it has an animation, else the
    /// primary, cloned so the shared data stays as it is, with its projectile, spawn, health costs,
    /// self damage, pushback and damage all cleared. Only the eitr cost is kept, clamped at zero,
    /// so passing -5 gives 0.
    /// </summary>
    public static Attack Cast(ItemDrop.ItemData.SharedData sh, float eitr) {
      var a = (sh.m_secondaryAttack != null && !string.IsNullOrEmpty(sh.m_secondaryAttack.m_attackAnimation)) ? sh.m_secondaryAttack : sh.m_attack;
      var c = a.Clone();
      // A looping attack is turned into a single summon cast.
      if (c.m_loopingAttack) { c.m_attackAnimation = "staff_summon"; c.m_loopingAttack = false; c.m_attackChainLevels = 0; c.m_attackRandomAnimations = 0; }
      c.m_attackType = Attack.AttackType.None;
      c.m_attackProjectile = null;
      c.m_spawnOnTrigger = null;
      c.m_attackEitr = Mathf.Max(0f, eitr);
      c.m_attackHealth = 0; c.m_attackHealthPercentage = 0; c.m_selfDamage = 0;
      c.m_recoilPushback = 0;
      c.m_damageMultiplier = 0;
      return c;
    }

    // The provider that made an attack, or null for one not made here.
    public static Provider MadeBy(Attack a) =>
      a != null && made.TryGetValue(a, out var p) ? p : null;

    // How fast a swing of this attack moves, as its provider reads it; 1 where
    // no provider says.
    public static float AnimSpeedOf(Attack a) {
      // One attack from no provider, and a provider with no AnimSpeed, both swing at normal pace.
      var p = MadeBy(a);
      if (p == null) return 1f;
      if (p.AnimSpeed == null) return 1f;
      // Clamped at 0.1 so a provider returning 0 or a negative value cannot stop the clip; a
      // throwing reader is reported and treated as 1.
      try { return Mathf.Max(0.1f, p.AnimSpeed(a)); }
      catch (Exception e) { Guard.Report("clip pace " + p.Id, e); return 1f; }
    }

    // Marks an attack built outside Get as made by a provider.
    internal static void MarkMade(Attack a, Provider p) {
      // Ignores nulls; otherwise it replaces any earlier tag, so the last provider marked wins.
      if (a == null || p == null) return;
      made.Remove(a);               // add only where absent, so it never throws
      made.Add(a, p);
    }

    // The name the provider behind an attack gives it; null where nothing was
    // made here.
    public static string NameOf(Attack a) => MadeBy(a)?.Name?.Invoke();

    /// <summary>
    /// Both slots share one code path: each helper maps the primary flag to that slot's table or
    /// field.
    /// </summary>
    private static Dictionary<ItemDrop.ItemData.SharedData, Attack> Originals(bool primary) => primary ? originalsPrimary : originals;
    private static Attack Field(ItemDrop.ItemData.SharedData sh, bool primary) => primary ? sh.m_attack : sh.m_secondaryAttack;
    private static void SetField(ItemDrop.ItemData.SharedData sh, bool primary, Attack a) { if (primary) sh.m_attack = a; else sh.m_secondaryAttack = a; }

    public static Attack Own(ItemDrop.ItemData.SharedData sh) => Own(sh, false);
    public static Attack OwnPrimary(ItemDrop.ItemData.SharedData sh) => Own(sh, true);

    /// <summary>
    /// True when the weapon's own attack for the slot exists and has an animation; a null item
    /// gives Own(null), which is null, so false.
    /// </summary>
    public static bool HasOwn(ItemDrop.ItemData it, bool primary) {
      var a = Own(it?.m_shared, primary);
      return a != null && !string.IsNullOrEmpty(a.m_attackAnimation);
    }

    // Whether the melee provider bound to a Gem takes the primary slot. Null
    // where no provider binds the Gem.
    public static bool? RidesOwn(string gemId) {
      // Only regular melee providers are looked at, and in list order, so the first one bound to
      // the Gem decides the answer.
      if (gemId == null) return null;
      foreach (var p in providers) if (p.Melee && !p.Fallback && p.GemId == gemId) return p.Primary;
      return null;
    }

    /// <summary>
    /// Returns the weapon's own attack for a slot: the held original while one of ours is still
    /// installed, else whatever the field holds now.
    /// </summary>
    private static Attack Own(ItemDrop.ItemData.SharedData sh, bool primary) {
      if (sh == null) return null;
      var held = Originals(primary);
      if (held.TryGetValue(sh, out var a)) {
        // While ours is still installed, the held attack is the original.
        // Otherwise something rebuilt the slot, and what it holds now is the
        // weapon's own again.
        if (MadeBy(Field(sh, primary)) != null) return a;
        // Stale entries are dropped here, so the table only keeps slots that still carry an attack
        // made here.
        held.Remove(sh);
      }
      var cur = Field(sh, primary);
      return cur;
    }

    // A provider applies where it says so, or where its Gem is listed for the
    // weapon, its techniques are on, the Gem brings no imported skill of its
    // own, and the weapon has an attack in the provider's slot.
    private static bool Applies(Provider p, ItemDrop.ItemData it, StatSet s) {
      // The provider's own test is tried first; the Gem route is only a second way in.
      if (p.Applies(it, s)) return true;
      if (p.GemId == null || GemCatalog.Find(p.GemId)?.ImportedSkill != null || !GemWeapons.Listed(it, p.GemId) || !GemTechniques.On(p.GemId)) return false;
      return Own(it.m_shared, p.Primary) != null;
    }

    /// <summary>
    /// Null item, shared data or stats gives null, which callers treat as nothing applying.
    /// </summary>
    private static Provider Pick(ItemDrop.ItemData it, StatSet s, bool primary) {
      if (it?.m_shared == null || s == null) return null;
      // Two passes over the same list: regular providers on the false pass, fallback ones on the
      // true pass, so a fallback can only win when no regular provider applies.
      foreach (var serveFallback in FallbackLast) {
        // The fallback providers are only asked while the gem system is on.
        if (serveFallback && !GemSystem.On) break;
        // A provider whose test throws is reported and skipped, and the search goes on with the
        // next one.
        foreach (var p in providers) if (p.Primary == primary && p.Fallback == serveFallback)
          try { if (Applies(p, it, s)) return p; }
          catch (Exception e) { Guard.Report("second attack " + p.Id, e); }
      }
      return null;
    }

    // --- built attacks ---

    // A cached attack is only handed back while it was built from the same
    // attack, with the same damage share and the same variant.
    private static Attack Get(ItemDrop.ItemData it, Provider p, Attack own) {
      // Cache entries are kept per shared data and then per provider, so each weapon kind holds
      // one built attack for each provider that served it.
      var sh = it.m_shared;
      // A primary melee Gem on a weapon that uses the staff swing builds from
      // that swing instead.
      if (p.Melee && p.Primary && !p.Fallback && StaffMelee.UsesSwing(it) && StaffMelee.Swing(it, own) is Attack sw) own = sw;
      if (!cache.TryGetValue(sh, out var byP)) cache[sh] = byP = new Dictionary<Provider, Made>();
      // The share scales the built attack's damage; for example, a made attack with multiplier 1.2
      // and a share of 0.5 ends at 0.6.
      var share = GemTechniques.WeaponDamage(p, it);
      string variant = null;
      if (p.Variant != null) { try { variant = p.Variant(it); } catch (Exception e) { Guard.Report("second attack " + p.Id, e); } }
      // A hit needs the very same source attack, the same share and variant, and a built attack; a
      // null result from Make is stored too, but never reused, so a failing provider is asked
      // again on each call.
      if (byP.TryGetValue(p, out var hit) && ReferenceEquals(hit.Own, own) && hit.Attack != null && hit.Share == share && hit.Variant == variant) return hit.Attack;
      Attack a = null;
      try { a = p.Make(it, own); }
      catch (Exception e) { Guard.Report("second attack " + p.Id, e); }
      if (a != null) a.m_damageMultiplier *= share;
      // Tagging the result lets MadeBy, Restore and the eitr patch recognise it later.
      if (a != null) { made.Remove(a); made.Add(a, p); }
      byP[p] = new Made { Own = own, Attack = a, Share = share, Variant = variant };
      return a;
    }

    /// <summary>
    /// Reports what the secondary slot should hold under these stats, without installing it; when
    /// no provider applies or Make fails, it is the weapon's own attack.
    /// </summary>
    public static Attack Effective(ItemDrop.ItemData it, StatSet s) {
      var sh = it?.m_shared;
      if (sh == null) return null;
      var own = Own(sh);
      var got = Pick(it, s, false) is var p && p != null ? (Get(it, p, own) ?? own) : own;
      // A weapon that is thrown ends the chosen attack in its throw shape.
      return !ThrownWeapons.Throws(it, s) ? got : (ThrownWeapons.ThrowShape(it, got) ?? got);
    }

    /// <summary>
    /// The primary counterpart of Effective, with no throw shape step.
    /// </summary>
    public static Attack EffectivePrimary(ItemDrop.ItemData it, StatSet s) {
      var sh = it?.m_shared;
      if (sh == null) return null;
      var own = OwnPrimary(sh);
      if (Pick(it, s, true) is var p && p != null) return Get(it, p, own) ?? own;
      return own;
    }

    // Whether a regular secondary-slot provider, other than those skipped,
    // applies to the item.
    public static bool Taken(ItemDrop.ItemData it, StatSet s, Func<Provider, bool> skip) {
      // Unlike Pick, it skips fallback and primary providers, and the caller's filter can leave
      // out more; a provider that throws is reported and counted as not applying.
      if (it?.m_shared == null || s == null) return false;
      foreach (var p in providers) if (!p.Primary && !p.Fallback && (skip == null || !skip(p)))
        try { if (Applies(p, it, s)) return true; }
        catch (Exception e) { Guard.Report("second attack " + p.Id, e); }
      return false;
    }

    /// <summary>
    /// Number of slots currently holding an installed attack, both slot kinds added together.
    /// </summary>
    public static int Applied => originals.Count + originalsPrimary.Count;

    // Installs what applies on every weapon the local player carries, and the
    // unarmed one, under the given stats, and puts back the originals of
    // everything no longer carried.
    public static void Refresh(StatSet s) {
      // With no stats or no local player everything goes back to its original; with no inventory
      // nothing changes.
      var me = Player.m_localPlayer;
      if (s == null || me == null) { RestoreAll(); return; }
      var inv = me.GetInventory();
      if (inv == null) return;
      seen.Clear();
      // The unarmed weapon is walked as well, and is let through even if it does not count as a
      // weapon.
      var hand = me.m_unarmedWeapon != null ? me.m_unarmedWeapon.m_itemData : null;
      foreach (var it in hand == null ? inv.GetAllItems() : inv.GetAllItems().Concat(new[] { hand })) {
        if (it?.m_shared == null) continue;
        if (!it.IsWeapon() && !ReferenceEquals(it, hand)) continue;
        // Items of one kind share their shared data, so each shared data is installed once per
        // pass.
        if (!seen.Add(it.m_shared)) continue;
        Put(it, s);
      }
      // Restore changes Originals, so each drop list is collected first.
      foreach (var primary in Slots) {
        // Any slot still holding an original whose weapon was not seen this pass is put back.
        drop.Clear();
        foreach (var sh in Originals(primary).Keys) if (!seen.Contains(sh)) drop.Add(sh);
        foreach (var sh in drop) Restore(sh, primary);
      }
      // Pruning runs last, after the restores have shrunk the originals tables.
      Prune();
    }

    /// <summary>
    /// For each slot, installs the picked provider's attack or, when none applies or Make returns
    /// null, restores the original.
    /// </summary>
    private static void Put(ItemDrop.ItemData it, StatSet s) {
      foreach (var primary in Slots) {
        var sh = it.m_shared;
        var own = Own(sh, primary);
        var p = Pick(it, s, primary);
        var a = p == null ? null : Get(it, p, own);
        if (a == null) { Restore(sh, primary); continue; }
        // The first original held for a slot is kept until it is restored.
        if (!ReferenceEquals(Field(sh, primary), a)) { var o = Originals(primary); if (!o.ContainsKey(sh)) o[sh] = own; SetField(sh, primary, a); }
      }
    }

    // Drops the cache of every weapon that was neither seen nor still holds an
    // installed attack, so the cache does not outlive the items it was built for.
    private static void Prune() {
      // A cache entry survives while its weapon was seen this pass or while an installed attack
      // still depends on it.
      drop.Clear();
      foreach (var sh in cache.Keys) if (!seen.Contains(sh) && !originals.ContainsKey(sh) && !originalsPrimary.ContainsKey(sh)) drop.Add(sh);
      foreach (var sh in drop) cache.Remove(sh);
    }

    /// <summary>
    /// Uses the local player's current stats; when they cannot be read, the null stats make Refresh
    /// restore everything.
    /// </summary>
    public static void Refresh() => Refresh(Progress.Peek(Player.m_localPlayer)?.Stats);

    /// <summary>
    /// The held entry is always removed, even when the slot is left as it is.
    /// </summary>
    private static void Restore(ItemDrop.ItemData.SharedData sh, bool primary) {
      var held = Originals(primary);
      if (!held.TryGetValue(sh, out var o)) return;
      held.Remove(sh);
      // Only if ours is still the one there: an attack someone else put in
      // the slot is left as it is.
      if (MadeBy(Field(sh, primary)) != null) SetField(sh, primary, o);
    }

    /// <summary>
    /// The keys are copied because Restore removes entries from the table being walked.
    /// </summary>
    public static void RestoreAll() {
      foreach (var primary in Slots) {
        var o = Originals(primary);
        if (o.Count == 0) continue;
        foreach (var sh in new List<ItemDrop.ItemData.SharedData>(o.Keys)) Restore(sh, primary);
      }
    }

    // Before the item database is replaced: put everything back and drop the
    // cache, so nothing here points at the old items.
    private static void Forget() {
      // Restoring comes first, while the old shared data is still what the tables point at.
      RestoreAll();
      cache.Clear();
    }

    /// <summary>
    /// A source of built attacks. Id names it in error reports, Applies and Make test and build,
    /// Primary picks the slot, Fallback puts it in the late pass, GemId binds it to a Gem, and
    /// Variant and AnimSpeed feed the cache key and the swing pace.
    /// </summary>
    public sealed class Provider {
      public string Id;
      public Func<ItemDrop.ItemData, StatSet, bool> Applies;
      public Func<ItemDrop.ItemData, Attack, Attack> Make;
      public Func<string> Name;
      public bool Primary;
      public Stat? Driver;
      public string GemId;
      public bool Melee;
      public bool Fallback;
      public bool Spell;
      public bool Channel;
      public Func<Attack, float> AnimSpeed;
      public Func<ItemDrop.ItemData, string> Variant;
    }

    // A spell made here costs its own eitr, lowered by the weapon's skill.
    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    private static class SpellOwnEitr {
      // Runs ahead of other prefixes so a spell made here is priced before anyone else adjusts the
      // cost.
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result) {
        // The attack in the weapon's primary field, and any call with missing parts, keep the
        // game's own pricing.
        if (__instance == null || character == null || weapon?.m_shared == null || ReferenceEquals(__instance, weapon.m_shared.m_attack)) return true;
        var p = MadeBy(__instance);
        if (p == null || !p.Spell) return true;
        var eitr = __instance.m_attackEitr;
        // The cost drops by up to a third with skill; for example, 30 eitr at a skill factor of
        // 0.5 gives 30 − 30·0.33·0.5 = 25.05, and a zero or negative cost gives 0. Returning false
        // skips the game's own calculation.
        __result = eitr <= 0f ? 0f : eitr - eitr * 0.33f * character.GetSkillFactor(weapon.m_shared.m_skillType);
        return false;
      }
    }

    /// <summary>
    /// One cache entry: the source attack, what was built from it, the variant and the share that
    /// were used; Share starts at 1.
    /// </summary>
    private sealed class Made {
      public Attack Own;
      public Attack Attack;
      public string Variant;
      public float Share = 1f;
    }

    // Before the local player swings: brings the weapon's attacks up to date
    // and notes which provider, weapon and slot the swing takes.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class Start {
      /// <summary>
      /// __state keeps the value starting had on entry, so a nested StartAttack leaves the outer
      /// swing's provider as it found it.
      /// </summary>
      [HarmonyPriority(Priority.First)]
      private static void Prefix(Humanoid __instance, bool secondaryAttack, out Provider __state) {
        __state = starting;
        starting = null;
        startingWeapon = null;
        // Other characters' swings are left alone, but only after the noted state has been
        // cleared.
        if (__instance == null || __instance != Player.m_localPlayer) return;
        var weapon = __instance.GetCurrentWeapon();
        // The slots are rebuilt just before the swing, so it uses the attacks that match the
        // current grants and stats.
        if (weapon?.m_shared != null && !GemGrants.RowsDirect) {
          try {
            ItemGrants.Sync((Player)__instance);
            var s = Progress.Peek((Player)__instance)?.Stats;
            if (s != null) Put(weapon, s);
          }
          catch (Exception e) { Guard.Report("second attack: the swing's own attack", e); }
        }
        // Notes the provider of whichever slot this swing will read; the weapon is only kept when
        // that slot holds an attack made here.
        starting = MadeBy(secondaryAttack ? weapon?.m_shared?.m_secondaryAttack : weapon?.m_shared?.m_attack);
        startingWeapon = starting != null ? weapon : null;
        startingPrimary = !secondaryAttack;
      }

      /// <summary>
      /// A finalizer runs even when StartAttack throws, so the outer value is always put back and
      /// the noted weapon cleared.
      /// </summary>
      private static void Finalizer(Provider __state) {
        starting = __state;
        startingWeapon = null;
      }
    }

    // The attack a swing runs is a copy of the one in the slot; it is tagged
    // with the same provider, and borrowed from the same item.
    [HarmonyPatch(typeof(Attack), "Start")]
    private static class Mark {
      /// <summary>
      /// Runs ahead of the Priority.First prefixes, so the copy is tagged before they look at it.
      /// </summary>
      [HarmonyPriority(Priority.First + 1)]
      private static void Prefix(Attack __instance, ItemDrop.ItemData weapon) {
        // Only a copy started on the weapon the noted swing uses is tagged.
        if (starting == null || weapon == null || !ReferenceEquals(weapon, startingWeapon)) return;
        var slot = startingPrimary ? weapon.m_shared?.m_attack : weapon.m_shared?.m_secondaryAttack;
        // The slot's own instance is already tagged; a copy whose animation differs from the
        // slot's is some other attack and is left alone.
        if (slot == null || ReferenceEquals(__instance, slot) || __instance.m_attackAnimation != slot.m_attackAnimation) return;
        made.Remove(__instance);
        made.Add(__instance, starting);
        // A copy of a borrowed attack answers to the same item as the slot's attack.
        if (borrowed.TryGetValue(slot, out var source)) Borrow(__instance, source);
      }
    }

    /// <summary>
    /// Database load: Forget runs first so no shared data from the old items is kept, and Refresh
    /// runs last so the other postfixes have set the items up first.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class DbAwake {
      [HarmonyPriority(Priority.First)]
      private static void Prefix() => Forget();

      [HarmonyPriority(Priority.Last)]
      private static void Postfix() => Refresh();
    }

    /// <summary>
    /// A copied database is handled the same way as a fresh load.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class DbCopy {
      [HarmonyPriority(Priority.First)]
      private static void Prefix() => Forget();

      [HarmonyPriority(Priority.Last)]
      private static void Postfix() => Refresh();
    }

    /// <summary>
    /// Only changes to the local player's own inventory trigger a refresh.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Changed")]
    private static class InventoryChanged {
      private static void Postfix(Inventory __instance) {
        var me = Player.m_localPlayer;
        if (me != null && ReferenceEquals(__instance, me.GetInventory())) Refresh();
      }
    }

    /// <summary>
    /// Only a successful equip of a weapon by the local player triggers a refresh.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    private static class Equipped {
      [HarmonyPriority(Priority.Last)]
      private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result) {
        if (__result && __instance == Player.m_localPlayer && item != null && item.IsWeapon()) Refresh();
      }
    }

    /// <summary>
    /// Unequipping needs no success check: any weapon leaving the local player's hands triggers a
    /// refresh.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    private static class Unequipped {
      [HarmonyPriority(Priority.Last)]
      private static void Postfix(Humanoid __instance, ItemDrop.ItemData item) {
        if (__instance == Player.m_localPlayer && item != null && item.IsWeapon()) Refresh();
      }
    }

    /// <summary>
    /// A freshly spawned local player gets its attacks installed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Spawned {
      private static void Postfix(Player __instance) {
        if (__instance == Player.m_localPlayer) Refresh();
      }
    }

    /// <summary>
    /// The originals go back before the local player is torn down, while the tables still match its
    /// gear.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Gone {
      private static void Prefix(Player __instance) {
        if (__instance == Player.m_localPlayer) RestoreAll();
      }
    }

    /// <summary>
    /// Leaving the world puts every slot back before anything else shuts down.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class ExitWorld {
      [HarmonyPriority(Priority.First)]
      private static void Prefix() => RestoreAll();
    }
  }
}
