/*
 * Tracks timed move-speed and skill-speed buffs for the local player and for their minions, stored
 * as expiry times in two static dictionaries keyed by buff subject. OnEvent rolls each buff's
 * chance for a trigger and calls Gain or GrantMinions. Those extend the expiry, show the timed
 * status and recompute the build when a buff starts, and AddStats then supplies the running buffs'
 * rows. A Player.Update postfix sweeps out expired entries at most five times a second, while
 * spawning, death and leaving the world clear them. A Character.OnDeath prefix raises a
 * nearby-kill trigger once per slain marked foe.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// Haste and Furor, the skill tree's timed buffs: Haste raises move speed,
/// Furor raises skill speed. Each runs for the player or for the minions. The
/// duration is the tunable "term.duration", scaled by buff and status
/// duration. Refreshing takes the later expiry.
///
/// A minion's buff carries the same rows, scoped to minions.
public static class Buffs
{
  /// <summary>
  /// Chip is the key that Of searches for. Status names the owner's timed-status entry, and the
  /// same name prefixed with "Minion" names the minions' entry.
  /// </summary>
  public sealed class Def
  {
    public Subject Chip;
    public string Term;
    public string Icon;
    public string Status;
    public string StatusName;
    public string MinionStatusName;
    /// <summary>
    /// When this is not None, it is raised locally after each owner gain, and never after a minion
    /// grant.
    /// </summary>
    public Trigger Gained;
    /// <summary>
    /// Builds the buff's stat rows for a scope: AddStats passes null for the owner and MinionChip
    /// for minions.
    /// </summary>
    public Func<Subject[], Mod[]> Rows;
  }

  public static readonly Def[] All = new[]
  {
    new Def
    {
      Chip = Subject.Haste,
      Term = "haste",
      Icon = "v2:movement",
      Status = "Haste",
      StatusName = "Haste",
      MinionStatusName = "Minions: Haste",
      Gained = Trigger.HasteGained,
      Rows = o => new[] { Inc(Stat.MoveSpeedPct, "haste.move-speed", o) }
    },
    new Def
    {
      Chip = Subject.Furor,
      Term = "furor",
      Icon = "v2:skill-speed",
      Status = "Furor",
      StatusName = "Furor",
      MinionStatusName = "Minions: Furor",
      Gained = Trigger.None,
      Rows = o => new[] { Inc(Stat.SkillSpeedPct, "furor.skill-speed", o) }
    }
  };

  /// <summary>
  /// The amount is read from the tunable each time Rows runs, so a changed tunable shows in the
  /// next recompute.
  /// </summary>
  static Mod Inc(Stat s, string knob, Subject[] overs) =>
    new Mod(s, Tunables.Of(knob)) { Form = Form.Inc, Overs = overs };

  /// <summary>
  /// Linear search that returns null for a subject with no Def; Gain, GrantMinions and Duration
  /// then do nothing.
  /// </summary>
  public static Def Of(Subject chip)
  {
    foreach (var d in All)
    {
      if (d.Chip == chip) return d;
    }
    return null;
  }

  public static string Icon(Subject chip) => Of(chip)?.Icon ?? "v2:general-combat";

  /// The owner's buffs, and the minions', with their expiry times.
  static readonly Dictionary<Subject, float> mine = new();
  static readonly Dictionary<Subject, float> minions = new();
  static readonly Subject[] MinionChip = { Subject.Minion };
  static Player owner;
  /// <summary>
  /// A value of zero or more replaces the random roll, so a value of 0 makes every chance above
  /// zero succeed; negative values use UnityEngine.Random.value.
  /// </summary>
  internal static float ForcedRoll = -1f;
  static float Roll() => ForcedRoll >= 0f ? ForcedRoll : UnityEngine.Random.value;
  /// <summary>
  /// Holds the triggers being raised from Gain, so a handler that gains the same buff again cannot
  /// raise the trigger a second time.
  /// </summary>
  static readonly HashSet<Trigger> firing = new HashSet<Trigger>();

  static bool Ours(Player p) => p && p == owner && p == Player.m_localPlayer;

  static void Own(Player p)
  {
    // A different player wipes both dictionaries, so buffs never carry over from one character to
    // another.
    if (owner != p)
    {
      mine.Clear();
      minions.Clear();
      owner = p;
    }
  }

  /// <summary>
  /// Clamped at zero, and also zero while the local player is not the recorded owner.
  /// </summary>
  static float LeftIn(Dictionary<Subject, float> of, Subject chip) =>
    Ours(Player.m_localPlayer) && of.TryGetValue(chip, out var t) ? Mathf.Max(0f, t - Time.time) : 0f;

  public static float Left(Subject chip) => LeftIn(mine, chip);
  public static float MinionsLeft(Subject chip) => LeftIn(minions, chip);
  public static bool Has(Subject chip) => chip != Subject.None && Left(chip) > 0f;

  public static float Duration(Def d, StatSet s)
  {
    if (d == null) return 0f;
    var t = Tunables.Of(d.Term + ".duration");
    // Example: a tunable of 10 with BuffDurationPct 0.2 and StatusDurationPct 0.3 gives 10 × 1.5 =
    // 15 s. Bonuses summing below −1 clamp the factor to 0, so Gain returns early.
    var pct = Mathf.Max(0f,
      1 + (s?.Get(Stat.BuffDurationPct) ?? 0f) + (s?.Get(Stat.StatusDurationPct) ?? 0f));
    return Mathf.Max(0f, t) * pct;
  }

  internal static int Gains;
  internal static int MinionGains;

  /// One gain. A running buff renews to the later expiry; a buff that was not
  /// running recomputes the stats.
  public static void Gain(Subject chip)
  {
    var p = Player.m_localPlayer;
    var d = Of(chip);
    var build = Progress.Current?.Stats;
    if (!p || p.IsDead() || d == null) return;
    Own(p);
    var dur = Duration(d, build);
    if (dur <= 0f) return;
    // This is read before the expiry is written, because only a buff that was not running changes
    // the rows.
    var fresh = !Has(chip);
    // Example: with the stored expiry at 50, the time at 40 and a duration of 5, max(45, 50) keeps
    // 50, so a gain never shortens a buff.
    mine[chip] = Mathf.Max(Time.time + dur, mine.TryGetValue(chip, out var t) ? t : 0f);
    Gains++;
    TimedStatus.Show(d.Status, d.StatusName, "", d.Icon, Left(chip), false, null, false, false, null, d.Term);
    if (fresh) Recompute(p);
    if (Link.Collecting) Link.Count("buff.gain." + d.Term, 1L);
    // Add fails while the same trigger is already being raised higher up the stack. The finally
    // block releases it even if a handler throws.
    if (d.Gained != Trigger.None && firing.Add(d.Gained))
    {
      try { EventNet.Local(d.Gained); }
      finally { firing.Remove(d.Gained); }
    }
  }

  /// One grant to every minion — a running buff renews to the later expiry.
  public static void GrantMinions(Subject chip)
  {
    var p = Player.m_localPlayer;
    var d = Of(chip);
    var build = Progress.Current?.Stats;
    if (!p || p.IsDead() || d == null) return;
    Own(p);
    var dur = Duration(d, build);
    if (dur <= 0f) return;
    var fresh = MinionsLeft(chip) <= 0f;
    minions[chip] = Mathf.Max(Time.time + dur, minions.TryGetValue(chip, out var t) ? t : 0f);
    MinionGains++;
    // The expiry is stored either way; the status is shown only when MinionHud reports at least
    // one minion.
    if (PassiveTree.UI.MinionHud.Mine(p).Count > 0)
      TimedStatus.Show("Minion" + d.Status, d.MinionStatusName, "", d.Icon, MinionsLeft(chip), false, null, false, false, null, d.Term);
    if (fresh) Recompute(p);
    CreatureBonuses.PublishSoon();
  }

  /// One roll per buff for the owner and one for the minions; any success
  /// spends the chance.
  public static void OnEvent(Trigger t, StatSet s)
  {
    if (s == null || t == Trigger.None || !Player.m_localPlayer) return;
    var any = false;
    foreach (var d in All)
    {
      // Each buff rolls on its own, so one event can grant both buffs and both minion buffs.
      var own = Mathf.Clamp01(s.Get(Stat.BuffChance, Subjects.Of(d.Chip).Slotted().On(t)));
      if (own > 0f && Roll() < own)
      {
        Gain(d.Chip);
        any = true;
      }
      var min = Mathf.Clamp01(s.Get(Stat.BuffChance,
        Subjects.Of(Subject.Minion, d.Chip).Require(Subject.Minion).On(t)));
      if (min > 0f && Roll() < min)
      {
        GrantMinions(d.Chip);
        any = true;
      }
    }
    // Spend runs once however many of the rolls succeeded; when none succeeds, nothing is spent.
    if (any) s.Spend(Stat.BuffChance, t);
  }

  /// The rows of the running buffs, the minions' scoped to minions.
  public static void AddStats(StatSet target, Player who)
  {
    if (target == null || !who || !Ours(who)) return;
    var now = Time.time;
    foreach (var kv in mine)
    {
      // Entries that expired but have not yet been swept are skipped, so a recompute between
      // sweeps leaves them out.
      if (kv.Value <= now) continue;
      target.AddAll(Of(kv.Key).Rows(null));
    }
    foreach (var kv in minions)
    {
      if (kv.Value <= now) continue;
      target.AddAll(Of(kv.Key).Rows(MinionChip));
    }
  }

  static void Recompute(Player p)
  {
    Progress.Current?.RecomputeStats();
    Effects.Refresh(p);
  }

  /// Expiries tick so the effect can end without an Update of our own.
  [HarmonyPatch(typeof(Player), nameof(Player.Update))]
  static class Expire
  {
    static void Postfix(Player __instance)
    {
      // The && binds before the ||, so this returns when both dictionaries are empty, when the
      // player is not local, or before the next 0.2 s look.
      if (mine.Count == 0 && minions.Count == 0 || __instance != Player.m_localPlayer ||
          Time.time < nextLook) return;
      nextLook = Time.time + 0.2f;
      // A new local player wipes the old player's buffs and recomputes, without sweeping.
      if (owner != __instance)
      {
        mine.Clear();
        minions.Clear();
        owner = __instance;
        Recompute(__instance);
        return;
      }
      if (__instance.IsDead())
      {
        Clear();
        return;
      }
      // The non-short-circuit | sweeps both dictionaries even when the first one drops something.
      if (Drop(mine) | Drop(minions))
      {
        Recompute(__instance);
        CreatureBonuses.PublishSoon();
      }
    }

    /// <summary>
    /// Reused on every sweep; keys are collected first because a Dictionary cannot be changed while
    /// it is being enumerated.
    /// </summary>
    static readonly List<Subject> ended = new();

    static bool Drop(Dictionary<Subject, float> of)
    {
      ended.Clear();
      foreach (var kv in of)
      {
        if (kv.Value <= Time.time) ended.Add(kv.Key);
      }
      foreach (var c in ended) of.Remove(c);
      return ended.Count > 0;
    }
  }

  /// <summary>
  /// Game time before which Expire skips its sweep.
  /// </summary>
  static float nextLook;

  /// A new life starts without what ended with the old one.
  [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
  static class Fresh
  {
    static void Postfix(Player __instance)
    {
      if (__instance == Player.m_localPlayer) Clear();
    }
  }

  /// Leaving the world drops every buff and the owner.
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
  static class ExitWorld
  {
    /// <summary>
    /// Unlike Clear, this hides no statuses and recomputes nothing.
    /// </summary>
    static void Prefix()
    {
      mine.Clear();
      minions.Clear();
      owner = null;
    }
  }

  /// <summary>
  /// Player id of the killer credited in the last nearby kill, set together with LastNearby.
  /// </summary>
  internal static long LastNearbyFor;

  public static void Clear()
  {
    foreach (var d in All)
    {
      TimedStatus.Hide(d.Status);
      TimedStatus.Hide("Minion" + d.Status);
    }
    // The recompute runs only when something was actually removed.
    var was = mine.Count > 0 || minions.Count > 0;
    mine.Clear();
    minions.Clear();
    if (was && Player.m_localPlayer) Recompute(Player.m_localPlayer);
  }

  // ---- gaining their own triggers

  /// A marked foe, not player-made, whose kill is credited to a living player
  /// within the nearby radius. Each slain foe counts once.
  static readonly HashSet<ZDOID> counted = new();
  /// <summary>
  /// Holds the counted ids in first-in, first-out order. Past 256 entries the oldest ids leave the
  /// set, so memory stays bounded.
  /// </summary>
  static readonly Queue<ZDOID> countedOrder = new();
  internal static ZDOID LastNearby = ZDOID.None;

  [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
  static class NearbyKill
  {
    static void Prefix(Character __instance)
    {
      try
      {
        var dead = __instance;
        // Only the client that owns the dead character's network view judges the kill, so one
        // death is judged once.
        if (!dead || dead.IsPlayer() || !dead.m_nview || !dead.m_nview.IsValid() ||
            !dead.m_nview.IsOwner() || !CreatureTags.Has(dead, CreatureTags.Mark.Foe)) return;
        if (XpSources.PlayerMade(dead)) return;
        var me = KillCredit.OfKill(dead);
        if (!me || me.IsDead()) return;
        var radius = Mathf.Max(0f, Tunables.Of("kill.nearby-radius"));
        // Squared distances avoid a square root; a radius of 0 passes only at the exact same
        // position.
        if ((me.transform.position - dead.transform.position).sqrMagnitude > radius * radius) return;
        var id = dead.GetZDOID();
        // Add returns false for an id already counted, so a second death call for the same foe is
        // ignored.
        if (!counted.Add(id)) return;
        countedOrder.Enqueue(id);
        while (countedOrder.Count > 256) counted.Remove(countedOrder.Dequeue());
        LastNearby = id;
        LastNearbyFor = me.GetPlayerID();
        EventNet.Mark(me, Trigger.KillNearby);
      }
      catch (Exception ex) { Guard.Report("buffs: nearby kill", ex); }
    }
  }
}
