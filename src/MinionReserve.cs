/*
 * Keeps a ledger of holds, one per summoned thing's ZDO, and sums them into three pools: Eitr for
 * constructs and minions, Health for minions (scaled by the health rate) while InHealth, and
 * stamina for the pin variants. The GetTotalFoodValue postfix takes those sums off the local
 * player's food totals. Before that, it lets the oldest minion holds go if the pool can no longer
 * carry them, queuing their releases in letGo. Tick, driven by the Player.Update postfix, runs the
 * queued releases and forgets released ids whose ZDO is gone. Every quarter second it also expires
 * holds that timed out, died or stayed missing, and re-sums when anything changed; ZNetScene
 * teardown clears it all.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
  // Minions hold part of the player's pool for as long as they live: Eitr by
  // default, Health under a LifePath Essence, stamina for the pin variants.
  // The held amount comes off the food totals, so the bars show what is left,
  // and a pool that shrinks below what is held lets the oldest minions go.
  public static partial class MinionReserve {
    // How long a held one may be missing from the scene before it is let go
    const float MissingGrace = 3f;

    /// <summary>
    /// CanPay adds this back onto the already lowered max Eitr to get the whole pool before
    /// anything was set aside.
    /// </summary>
    public static float Total => total + Gems.GemPlayer.ReservedNow;
    public static float HealthHeld => health;
    public static float StaminaHeld => staminaHeld;
    public static bool InHealth {
      get {
        // A Soul Vessel keeps the hold in Eitr whatever the lifepath says.
        var st = Progress.Current?.Stats;
        if (st != null && st.Has(Stat.SoulVessel)) return false;
        // With no progress or no stats, the lifted comparison of null against zero is false, so
        // the hold stays in Eitr.
        return st?.Get(Stat.BloodReserve, Subjects.Of(Subject.Minion).Require(Subject.Minion, Subject.None)) > 0f;
      }
    }
    /// <summary>
    /// Turns a summon's cost into the health it holds; Sum and Room both multiply by it.
    /// </summary>
    static float HealthRate => Tunables.Of("summon.reserve-health-rate");
    // Cost in the pool the reserve sets aside (health when the player holds in health)
    public static float InPool(float cost) => InHealth ? cost * HealthRate : cost;

    // The one test for "can this summon pay?", in whichever pool it pays in.
    // A summon that shares its cost between minions passes `share`; `free` is
    // the caller's own reading of the free Eitr, the current Eitr when left out.
    internal static bool CanPay(Player p, float cost, float free = -1f, int share = 1) {
      // A free summon always passes, whichever pool is active.
      if (cost <= 0f) return true;
      // The health path ignores `free` and `share` and only asks whether the max health can carry
      // one more cost at the health rate.
      if (InHealth) return Reservation.FitsHealth(p.GetMaxHealth(), cost * HealthRate);
      // The free Eitr plus a 0.01 tolerance must cover the cost for every sharer: cost 20, share 3
      // and free 59.995 give 60.005 against 60, which passes. The whole pool must also still fit
      // the new cost.
      return ((free >= 0f ? free : p.GetEitr()) + 0.01f >= cost * Mathf.Max(1, share)
        && Reservation.Fits(p.GetMaxEitr() + Total, p.GetMaxEitr(), cost));
    }
    // The message and the flash for a summon that did not fit, matching the bar it spends.
    internal static void RefuseCall(Player p) {
      // Chooses by the same InHealth test as CanPay, so the bar that flashes is the one that
      // refused.
      if (InHealth) {
        Hud.instance?.FlashHealthBar();
        p.Message(MessageHud.MessageType.Center, L.Id("ui.summon.no-health", "Not enough free health to call a thrall"));
      } else {
        Hud.instance?.EitrBarEmptyFlash();
        p.Message(MessageHud.MessageType.Center, L.Id("ui.summon.no-eitr", "Not enough free eitr to call a thrall"));
      }
    }
    // How many of a cost fit, in whichever pool it pays in.
    internal static int Room(Player p, float cost) {
      // Free summons report unlimited room.
      if (cost <= 0f) return int.MaxValue;
      if (InHealth) {
        float c = cost * HealthRate, max = p.GetMaxHealth();
        if (c <= 0f) return int.MaxValue;
        if (!Reservation.HasRoom(max)) return 0;
        // One point of health stays out of the count: max 100, cost 10 and rate 2 give c = 20 and
        // floor(99.001 / 20) = 4.
        return Mathf.Max(0, Mathf.FloorToInt((max - 1f + 0.001f) / c));
      }
      // Counts against the current Eitr with the same 0.01 tolerance: Eitr 49.995 and cost 25 give
      // floor(50.005 / 25) = 2.
      return Mathf.Max(0, Mathf.FloorToInt((p.GetEitr() + 0.01f) / cost));
    }
    public static int Count => held.Count;

    // Holds `amount` for `life` seconds (endless below zero) against the thing
    // `id` names. A renewed hold keeps its place in the order and its release.
    public static void Hold(ZDOID id, float amount, float life, bool construct = false, System.Action release = null, bool stamina = false) {
      // Ids let go this session are refused, so a minion that re-asserts its hold after being
      // released cannot get back into the ledger.
      if (released.Contains(id)) return;
      Hold_ old;
      held.TryGetValue(id, out old);
      // Each hold replaces the record whole, so Since restarts and Missing resets to -1. Until
      // carries a one-second margin: life 10 at world time 100 gives 111.
      held[id] = new Hold_ {
        Amount = amount,
        Until = life < 0f ? double.MaxValue : Now() + life + 1d,
        Since = Time.time,
        Construct = construct,
        Stamina = stamina,
        Seq = old == null ? ++seq : old.Seq,
        Release = release ?? old?.Release,
      };
      // Re-sums and re-applies at once, so the bars move on the same frame.
      Refresh();
    }

    public static bool Released(ZDOID id) => released.Contains(id);

    /// <summary>
    /// Unlike a release, a drop does not mark the id, so a later Hold for it is accepted.
    /// </summary>
    public static void Drop(ZDOID id) {
      if (held.Remove(id)) Refresh();
    }

    public static float AmountOf(ZDOID id) {
      Hold_ h;
      return held.TryGetValue(id, out h) ? h.Amount : 0f;
    }

    public static bool Holds(ZDOID id) => held.ContainsKey(id);

    // World time in seconds, or Time.time outside a world
    static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Tick mutates Missing in place; every other field is set only when Hold writes the record.
    /// </summary>
    sealed class Hold_ {
      public float Amount;
      // Until this time (Now()), or double.MaxValue for an endless one.
      public double Until;
      public float Since;            // to give a fresh cast a moment before we check
      public bool Construct;
      // A stamina reservation (pin variants): in the stamina bar, never in
      // Eitr or Health.
      public bool Stamina;
      /// <summary>
      /// From the running `seq`: the smallest value is the oldest hold and the first one both
      /// overflow loops pick.
      /// </summary>
      public long Seq;
      // What to do to make it go away. Null is the summoned case: the minion
      // is dismissed.
      public System.Action Release;
      // When the object isn't there: Time.time since it went missing
      public float Missing = -1f;
    }

    // Keyed by the summoned thing's ZDO
    static readonly Dictionary<ZDOID, Hold_> held = ZdoSession.Forget(new Dictionary<ZDOID, Hold_>());
    // Let go of this session: a later hold for them is ignored until their ZDO is gone
    static readonly HashSet<ZDOID> released = ZdoSession.Forget(new HashSet<ZDOID>());
    // Pending releases, run on the next tick
    static readonly List<KeyValuePair<ZDOID, System.Action>> letGo = ZdoSession.Forget(new List<KeyValuePair<ZDOID, System.Action>>());
    // What the Eitr pool holds: constructs, and minions unless they hold in Health
    static float total;
    // What the Health pool holds: minions only, at the health rate
    static float health;
    // Held in the stamina bar, never in the Eitr or Health pools
    static float staminaHeld;
    // The staves' pending reservations at the last sum
    static float pendingSeen;
    // Order of the holds, oldest first
    static long seq;
    /// <summary>
    /// Time.time of Tick's next quarter-second scan of the ledger.
    /// </summary>
    static float next;
    // Which pool the last sum paid in. Changing paths puts the minions' cost on
    // the other bar without anything else changing.
    static bool paidHealth;
    /// <summary>
    /// Set when OverflowStamina let something go; LetGo uses it to pick its message, then clears
    /// it.
    /// </summary>
    static bool releasedStamina;
    // Released ids are forgotten once their ZDO is gone, every five seconds
    static float nextForget;

    // Health held past the pool lets go of the oldest minions until the rest fits.
    static void Overflow(float hp) {
      // Counts the minions let go, only for the log line.
      int n = 0;
      // Each pass removes the oldest hold that is neither a construct nor stamina, then re-sums
      // until the rest fits. With three minions of cost 10 at rate 2, 60 is held; if the pool
      // carries only 40, the oldest goes and 40 remains.
      while (health > 0f && !Reservation.FitsHealth(hp, health)) {
        ZDOID id = ZDOID.None; Hold_ pick = null;
        foreach (var e in held)
          if (!e.Value.Construct && !e.Value.Stamina && (pick == null || e.Value.Seq < pick.Seq)) { id = e.Key; pick = e.Value; }
        // Health still held with no minion left can only come from the pending reserve; clearing
        // it zeroes `health`, and the break ends what would otherwise loop forever.
        if (pick == null) {
          // None left to pick, yet the sum still held some: those pendings are spent
          StarterStaves.pending.Clear(); Sum();
          break;
        }
        // Marking the id lets the minion's own Keep see Released and expire it. The release is
        // queued, so it runs on the next Tick and not inside the food sum.
        held.Remove(id); released.Add(id);
        letGo.Add(new KeyValuePair<ZDOID, System.Action>(id, pick.Release));
        n++; Sum();
      }
      if (n > 0) Plugin.Log?.LogInfo($"[Summon] held health no longer fits the pool {hp:0}: {n} oldest minion(s) let go, {health:0} still held");
    }

    // The stamina twin: the oldest stamina holds go until the rest fits.
    static void OverflowStamina(float pool) {
      // Unlike Overflow, this does not clear the pending reserve; when no stamina hold is left it
      // simply stops.
      while (staminaHeld > 0f && !Reservation.Fits(pool, pool, staminaHeld)) {
        ZDOID id = ZDOID.None; Hold_ pick = null;
        foreach (var e in held)
          if (e.Value.Stamina && (pick == null || e.Value.Seq < pick.Seq)) { id = e.Key; pick = e.Value; }
        if (pick == null) return;
        held.Remove(id); released.Add(id);
        letGo.Add(new KeyValuePair<ZDOID, System.Action>(id, pick.Release));
        releasedStamina = true;
        Sum();
      }
    }

    // Runs the pending releases: a hold's own release, or dismissing the minion.
    static void LetGo(Player p) {
      // Runs a copy and clears the list first, so any release that queues more during the run adds
      // to a fresh list instead of the one being walked.
      var doing = letGo.ToArray();
      letGo.Clear();
      // A throwing release is logged and the rest still run. A null release dismisses the minion
      // through MinionLife.Dismiss if its instance is loaded; otherwise nothing happens for it.
      foreach (var e in doing)
        if (e.Value != null) { try { e.Value(); } catch (System.Exception ex) { Plugin.Log?.LogWarning("[Summon] release: " + ex.Message); } }
        else ZNetScene.instance?.FindInstance(e.Key)?.GetComponent<MinionLife>()?.Dismiss();
      // One message per batch, however many minions left.
      if (p != null && doing.Length > 0) {
        string what = releasedStamina
          ? L.Id("ui.summon.reserve-released", "Not enough free resources to hold your minions: the oldest left")   // a stamina pin let go for stamina the pool lost
          : L.Id("ui.summon.health-released", "Not enough free health to hold your minions: the oldest left");      // Health minions let go for Health the pool lost
        p.Message(MessageHud.MessageType.TopLeft, what);
      }
      // Cleared even with no player, so the next batch starts on the health message.
      releasedStamina = false;
    }

    /// <summary>
    /// Pending releases run first, before the scan can add more holds to the stale list.
    /// </summary>
    public static void Tick(Player p) {
      if (letGo.Count > 0) LetGo(p);
      // Every five seconds, released ids whose ZDO no longer exists are dropped, so the set only
      // keeps ids that could still try to hold.
      if (released.Count > 0 && Time.time >= nextForget) {
        nextForget = Time.time + 5f;
        released.RemoveWhere(id => ZDOMan.instance?.GetZDO(id) == null);
      }
      // Nothing to scan without holds or a pending reserve; otherwise the scan runs at most every
      // quarter second.
      if ((held.Count == 0 && pendingSeen <= 0f) || Time.time < next) return;
      next = Time.time + 0.25f;
      bool changed = false;
      double now = Now();
      // Stale ids are collected and removed after the loop, since the dictionary cannot change
      // while it is enumerated.
      var stale = new List<ZDOID>();
      foreach (var e in held) {
        if (now > e.Value.Until) { stale.Add(e.Key); continue; }
        // A hold renewed or taken within the last second is not judged yet.
        if (Time.time - e.Value.Since < 1f) continue;
        var go = ZNetScene.instance?.FindInstance(e.Key);
        if (go != null && e.Value.Construct) {
          // A construct is not a Character; being there is enough
          e.Value.Missing = -1f;
          continue;
        }
        // A construct without an instance has no Character, so it falls through to the ZDO checks
        // below.
        var ch = go != null ? go.GetComponent<Character>() : null;
        // A loaded Character clears its missing mark; a dead one ends its hold at once.
        if (ch != null) { e.Value.Missing = -1f; if (ch.IsDead()) stale.Add(e.Key); continue; }
        // No ZDO at all: it is gone. A ZDO without an instance may just be
        // out of range for a moment, so only a stretch of it missing counts.
        if (ZDOMan.instance?.GetZDO(e.Key) == null) stale.Add(e.Key);
        else if (e.Value.Missing < 0f) e.Value.Missing = Time.time;
        else if (Time.time - e.Value.Missing > MissingGrace) stale.Add(e.Key);
      }
      // Refresh also runs when the pool switched between Eitr and Health or the pending reserve
      // moved, even if no hold ended.
      foreach (var id in stale) { held.Remove(id); changed = true; }

      // Going in or out of health minions must always re-point which reserve the
      // pool sets aside, not only when a minion dies or a new one is added
      if (changed || paidHealth != InHealth || !Mathf.Approximately(pendingSeen, StarterStaves.PendingReserve())) Refresh();
    }

    // Sum the holds into `total` (eitr) and `health` (health minions), then apply.
    public static void Refresh() {
      // The sums are always kept current; applying them needs the local player.
      Sum();
      var p = Player.m_localPlayer;
      if (p == null) return;
      Apply(p);
    }

    /// <summary>
    /// Example: a construct holding 5, a minion 10 and a pending 4 at rate 2 give total 19 and
    /// health 0 in Eitr mode, or total 5 and health 28 in Health mode. Constructs always stay in
    /// Eitr.
    /// </summary>
    static void Sum() {
      float eitr = 0f, pool = 0f;
      // Rebuilt from scratch on every sum.
      staminaHeld = 0f;
      foreach (var e in held.Values) if (e.Stamina) staminaHeld += e.Amount; else if (e.Construct) eitr += e.Amount; else pool += e.Amount;
      // A pending reservation sets its portion aside now, not only once its
      // minion arrives.
      pendingSeen = StarterStaves.PendingReserve();
      pool += pendingSeen;
      // One pool: Eitr's, or Health's under a LifePath Essence.
      paidHealth = InHealth;
      // Recording the pool in `paidHealth` lets Tick notice a lifepath change and re-sum.
      total = paidHealth ? eitr : eitr + pool;
      health = paidHealth ? pool * HealthRate : 0f;
    }

    /// <summary>
    /// The food totals are recomputed first so the max values already reflect the new reserve
    /// before stamina and Eitr are clamped to them.
    /// </summary>
    internal static void Apply(Player p) {
      // The food bar shows the reserve
      Effects.RecomputeFood(p);
      // Stamina above the lowered max is cut back to it
      if (staminaHeld > 0f) p.m_stamina = Mathf.Min(p.GetStamina(), p.GetMaxStamina());
      // Eitr above the lowered max is spent down to it
      if (p.GetEitr() > p.GetMaxEitr())
        p.UseEitr(p.GetEitr() - p.GetMaxEitr());
    }

    // Nothing held carries over to a new world.
    public static void Clear() {
      // `seq` and the timers are kept; Overflow only compares Seq values, so a higher start does
      // not matter.
      held.Clear();
      released.Clear();
      letGo.Clear();
      // Pending reservations belong to the world being left as well.
      StarterStaves.pending.Clear();
      total = 0f; health = 0f; staminaHeld = 0f;
      paidHealth = false;
      releasedStamina = false;
      pendingSeen = 0f;
    }

    // The reserve rides the food totals, so every bar and max reads what is left
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    static partial class Reserve {
      /// <summary>
      /// Harmony runs this postfix after others of higher priority, so it subtracts from the totals
      /// they produced.
      /// </summary>
      [HarmonyPriority(Priority.Last)]
      static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr) {
        // The reserve belongs to the local player only; other players' totals pass through
        // untouched.
        if (__instance != Player.m_localPlayer) return;
        // Health held past the pool lets the oldest minions go before it is held back
        if (MinionReserve.health > 0f && !Reservation.FitsHealth(hp, MinionReserve.health))
          MinionReserve.Overflow(hp);
        // Overflow runs first, so the health held back here already fits the pool.
        hp = Reservation.HealthLeft(hp, MinionReserve.health);
        // the same for stamina
        if (MinionReserve.staminaHeld > 0f)
          MinionReserve.OverflowStamina(stamina);
        // The stamina overflow above has already trimmed the held stamina to what the pool
        // carries.
        stamina = Reservation.Left(stamina, MinionReserve.staminaHeld);
        // Minions' share leaves the Eitr pool first, then the gem's
        eitr = Gems.GemPlayer.HoldFrom(eitr, Reservation.Left(eitr, MinionReserve.total));
      }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    static class Ticker {
      /// <summary>
      /// The reserve ticks once per frame, and only for the local player.
      /// </summary>
      static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) MinionReserve.Tick(__instance); }
    }

    // leaving a world: nothing held from it, nothing holding from it
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    static class SceneEnd {
      /// <summary>
      /// The scene's end is the world's end, so every hold, release and pending reservation is
      /// dropped.
      /// </summary>
      static void Postfix() { MinionReserve.Clear(); }
    }
  }
}
