using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
  /// Abilities that make elemental casting a technique of its own.
  ///
  /// RESONANCE. Each element has a charge. Landing a manual spell hit of that element gives
  /// its charge for a limited time. With all three, the next cast releases them: Concord
  /// makes that cast's hits add a share of their damage again as fire, cold and lightning,
  /// and Pattern Shift makes the next cast of a different element faster. Resonant Mantle
  /// turns held charges and attunement into resistance.
  ///
  /// ATTUNEMENT. Casting one element in succession raises its attunement, which raises the
  /// build-up of that element's ailment. A cast of another element resets it.
  ///
  /// FLAME MEMORY. Fire that lands on a chilled target turns the chill that is left into a
  /// burning surge and thaws it.
  ///
  /// QUIET STORM. Cold that lands on a shocked target prolongs its chill.
  public static class ElementWeaver
  {
    /// <summary>
    /// Fire, cold and lightning sit at indices 0, 1 and 2. AilmentOf, Icon, Word, chargeUntil and
    /// the result of Dominant all use this same order.
    /// </summary>
    public static readonly Subject[] Elements = { Subject.Fire, Subject.Frost, Subject.Lightning };
    static readonly Subject[] AilmentOf =
    {
      Subject.Burning, Subject.Chill, Subject.Shock
    };
    static readonly string[] Icon = { "v2:fire", "v2:cold", "v2:shock" };
    static readonly string[] Word = { "fire", "cold", "lightning" };

    // The three charges, as the time each one runs out. Not saved.
    static readonly float[] chargeUntil = { -1f, -1f, -1f };
    /// <summary>
    /// -1 means no element is attuned. Attuned also reads -1 once attuneUntil has passed, even
    /// before Tick clears this field.
    /// </summary>
    static int attuned = -1;
    static int stacks;
    static float attuneUntil = -1f;
    static bool shiftReady;
    static int shiftFrom = -1;
    static float shiftUntil = -1f;

    public static string Last = "";

    // OVERLAY CACHE: the stat rows this applies, kept per stat set, so that a change only
    // applies its delta. Past the budget of deltas it recomputes the stats in full.
    static readonly ConditionalWeakTable<StatSet, Held> held = new ConditionalWeakTable<StatSet, Held>();
    /// <summary>
    /// Shared scratch dictionary that Changed refills on every call. Nothing should hold on to its
    /// contents between calls.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<Key, float> want =
      new System.Collections.Generic.Dictionary<Key, float>();
    public static int FullRecomputes;
    public static int DeltaUpdates;
    const int OverlayBudget = 32;
    /// <summary>
    /// One overlay row: a stat, its form and the subject it applies over. Subject.None means the
    /// row has no subject.
    /// </summary>
    struct Key
    {
      public Stat Stat;
      public Form Form;
      public Subject Over;
    }
    sealed class Held
    {
      public int Deltas;
      public readonly System.Collections.Generic.Dictionary<Key, float> Applied =
        new System.Collections.Generic.Dictionary<Key, float>();
    }

    public static int ChargesGained;
    public static int Released;
    public static int ConcordHits;
    public static int FlameSurges;
    public static int StormProlonged;
    public static int Shifts;

    const int FlameMemoryFlag = 512;
    const int StormProlongFlag = 1024;
    const int NotManualTags = 672138210;

    static StatSet S { get { return Progress.Current?.Stats; } }
    static bool Flag(Stat st) { return S?.Has(st) ?? false; }
    static float T(string id) { return Tunables.Of(id); }

    /// <summary>
    /// Returns the index of the largest elemental part, or -1 when fire, frost and lightning are
    /// all zero.
    /// </summary>
    public static int Dominant(HitData.DamageTypes d)
    {
      float best = 0f;
      int index = -1;
      float[] v = { d.m_fire, d.m_frost, d.m_lightning };
      for (int i = 0; i < 3; i++)
        if (v[i] > best + 0.0001f) { best = v[i]; index = i; }
      return index;
    }

    /// <summary>
    /// Out-of-range indices, including -1, read as holding no charge. Callers can pass Dominant's
    /// result straight in.
    /// </summary>
    public static bool HasCharge(int e) { return e >= 0 && e < 3 && chargeUntil[e] > Time.time; }
    public static int Charges
    {
      get
      {
        int n = 0;
        for (int i = 0; i < 3; i++) if (HasCharge(i)) n++;
        return n;
      }
    }
    public static int Attuned { get { return attuneUntil > Time.time ? attuned : -1; } }
    /// <summary>
    /// Stacks drop to 0 as soon as attunement expires, whatever the stacks field still holds.
    /// </summary>
    public static int Stacks { get { return Attuned < 0 ? 0 : stacks; } }
    public static bool ShiftReady { get { return shiftReady && shiftUntil > Time.time; } }
    public static bool Hastening(Player p)
    {
      // Haste lasts only while the player's current attack is the hastened one and it has not
      // finished.
      return hastened != null && p != null && p.m_currentAttack == hastened && !hastened.IsDone();
    }

    // Adds the whole overlay to a stat set that is being built from nothing.
    public static void AddStats(StatSet target, Player who)
    {
      if (target == null || who == null || who != Player.m_localPlayer) return;
      // The table is weak-keyed, so the record for a discarded stat set goes with it. Each new set
      // starts with an empty record.
      var h = held.GetValue(target, _ => new Held());
      Overlay(target, h.Applied);
      // A set built from nothing has no deltas stacked on it, so its delta budget starts again.
      h.Deltas = 0;
      if (h.Applied.Count > 0)
      {
        var rows = new System.Collections.Generic.List<Mod>();
        foreach (var kv in h.Applied) rows.Add(Row(kv.Key, kv.Value));
        target.AddAll(rows);
      }
    }

    // The whole overlay, recomputed from nothing.
    static void Overlay(StatSet flags, System.Collections.Generic.Dictionary<Key, float> into)
    {
      into.Clear();
      int e = Attuned;
      int s = Stacks;
      // Example: 3 stacks times a weaver.attune-buildup of 0.05 gives +0.15 build-up for that
      // element's ailment.
      if (e >= 0 && s > 0 && flags.Has(Stat.ElementAttunement))
        into[new Key { Stat = Stat.AilmentBuildPct, Form = Form.Inc, Over = AilmentOf[e] }]
          = s * T("weaver.attune-buildup");
      if (flags.Has(Stat.ResonantMantle))
        for (int i = 0; i < 3; i++)
        {
          float r = MantleOf(i);
          if (r > 0f) into[new Key { Stat = Stat.ResistancePct, Form = Form.Native, Over = Elements[i] }] = r;
        }
      // The cast-speed row exists only while an attack is hastened. Begin and the end of the haste
      // add and remove it through Changed.
      if (hastened != null && flags.Has(Stat.PatternShift))
        into[new Key { Stat = Stat.CastSpeedPct, Form = Form.Inc, Over = Subject.None }]
          = T("weaver.shift-speed");
    }

    public static float MantleOf(int e)
    {
      float charge = HasCharge(e) ? T("weaver.mantle-charge") : 0f;
      // At least 1, so a zero or negative setting never divides by zero.
      float saturate = Mathf.Max(1f, T("weaver.attune-max"));
      // Example: mantle-attune 0.3, attune-max 5 and 2 stacks give 0.3 × 0.4 = 0.12. A charge
      // worth 0.2 would win instead, because the larger value is used, not the sum.
      float attune = Attuned == e
        ? T("weaver.mantle-attune") * Mathf.Clamp01(Stacks / saturate)
        : 0f;
      // Never negative, so a negative setting adds no resistance.
      return Mathf.Max(0f, Mathf.Max(charge, attune));
    }

    static Mod Row(Key k, float v)
    {
      return new Mod(k.Stat, v, false)
      {
        Form = k.Form,
        Overs = k.Over == Subject.None ? null : new[] { k.Over }
      };
    }

    //================================================================ STATE CHANGES

    // Applies only the difference between the overlay now and what was applied before.
    static void Changed(bool now = false)
    {
      Show();
      var target = S;
      if (target == null) return;
      var h = held.GetValue(target, _ => new Held());
      // Uses the stat set itself to decide which abilities are taken.
      Overlay(target, want);
      var rows = new System.Collections.Generic.List<Mod>();
      foreach (var kv in want)
      {
        float had;
        h.Applied.TryGetValue(kv.Key, out had);
        // Changes of 1e-6 or less are treated as no change, so float noise adds no rows.
        if (Mathf.Abs(kv.Value - had) <= 1e-6f) continue;
        rows.Add(Row(kv.Key, kv.Value - had));
      }
      // A row that left the overlay is undone with its negated value.
      foreach (var kv in h.Applied)
        if (!want.ContainsKey(kv.Key) && Mathf.Abs(kv.Value) > 1e-6f) rows.Add(Row(kv.Key, -kv.Value));
      if (rows.Count == 0) return;
      // Too many deltas on one stat set: rebuild it in full instead.
      if (h.Deltas + rows.Count > OverlayBudget) { Recompute(); return; }
      target.AddAll(rows);
      h.Deltas += rows.Count;
      DeltaUpdates++;
      // Applied is updated only after the rows are in, so the next diff is taken against what the
      // set now holds.
      h.Applied.Clear();
      foreach (var kv in want) h.Applied[kv.Key] = kv.Value;
    }

    static void Recompute()
    {
      FullRecomputes++;
      Progress.Current?.RecomputeStats();
    }

    public static void MeasureForTest(int n, out float fullMs, out float deltaMs)
    {
      var sw = Stopwatch.StartNew();
      for (int i = 0; i < n; i++) Progress.Current?.RecomputeStats();
      fullMs = (float)sw.Elapsed.TotalMilliseconds / Mathf.Max(1, n);
      // The charges are saved and restored, so the measurement leaves the same state behind. The
      // closing Changed puts the overlay back to match it.
      var start = (float[])chargeUntil.Clone();
      sw.Restart();
      for (int i = 0; i < n; i++)
      {
        chargeUntil[i % 3] = i % 2 == 0 ? Time.time + 5f : -1f;
        Changed();
      }
      deltaMs = (float)sw.Elapsed.TotalMilliseconds / Mathf.Max(1, n);
      for (int i = 0; i < 3; i++) chargeUntil[i] = start[i];
      Changed();
    }

    public static float Seconds(string knob)
    {
      // Any duration is at least half a second before the local buff factor scales it.
      return Mathf.Max(0.5f, T(knob)) * Effects.LocalBuffFactor();
    }

    //================================================================ RESONANCE

    public static void Hit(int e)
    {
      if (e < 0 || e > 2 || !Flag(Stat.ResonanceCharges)) return;
      // A charge already held only gets its timer renewed. Counters and effects are skipped and
      // only the display refreshes, because the overlay value does not change.
      bool fresh = !HasCharge(e);
      chargeUntil[e] = Time.time + Seconds("weaver.charge-seconds");
      if (!fresh) { Show(); return; }
      ChargesGained++;
      Link.Count("asc.weaver.charge", 1);
      Last = "charge " + Word[e];
      var p = Player.m_localPlayer;
      if (p != null)
      {
        // Charges is counted after the new timer is set, so 3 here means this hit completed the
        // set.
        WeaverFx.Play(Charges == 3 ? WeaverFx.Cue.ResonanceComplete : WeaverFx.Cue.ResonanceGain,
          e, WeaverFx.Hand(p), Vector3.up, Charges == 3 ? 1.2f : 1f);
        if (Flag(Stat.ResonantMantle))
          WeaverFx.Play(WeaverFx.Cue.Mantle, e, p.GetCenterPoint(), p.transform.forward, 1.2f);
      }
      Changed();
    }

    // A cast with three charges releases them, when Concord or Pattern Shift is taken.
    // Attunement follows the element actually cast.
    public static void Cast(Attack a, int e)
    {
      if (e < 0) return;
      var f = S;
      if (f == null) return;
      // Without Concord or Pattern Shift, three charges are never spent and simply run out.
      bool released = Charges == 3 && (f.Has(Stat.ResonanceConcord) || f.Has(Stat.PatternShift));
      if (released)
      {
        // The charges are cleared before the attunement step, so the Changed at the end sees them
        // gone.
        for (int i = 0; i < 3; i++) chargeUntil[i] = -1f;
        Released++;
        Link.Count("asc.weaver.release", 1);
        if (f.Has(Stat.ResonanceConcord)) concord = a;
        if (f.Has(Stat.PatternShift))
        {
          shiftReady = true;
          shiftFrom = e;
          shiftUntil = Time.time + Seconds("weaver.shift-seconds");
        }
        Last = "released on a " + Word[e] + " cast";
        var rp = Player.m_localPlayer;
        if (rp != null)
        {
          WeaverFx.Play(WeaverFx.Cue.Release, e, WeaverFx.Hand(rp), rp.GetLookDir(), 1.2f);
          if (shiftReady)
            WeaverFx.Play(WeaverFx.Cue.ShiftReady, e, rp.transform.position + Vector3.up * 0.3f, Vector3.up, 1.3f);
        }
      }
      if (f.Has(Stat.ElementAttunement))
      {
        // Switching element starts again at 0 stacks. The first cast of the new element adds none,
        // and the second adds the first.
        if (Attuned != e) { attuned = e; stacks = 0; }
        // A cast that releases resonance adds no stack.
        else if (!released)
        {
          // The cap is weaver.attune-max rounded to a whole number, and at least 1.
          int cap = Mathf.Max(1, Mathf.RoundToInt(T("weaver.attune-max")));
          int before = stacks;
          stacks = Mathf.Min(cap, stacks + 1);
          var p = Player.m_localPlayer;
          if (p != null && stacks > before)
            WeaverFx.Play(stacks == cap ? WeaverFx.Cue.AttuneMaximum : WeaverFx.Cue.AttuneGain,
              e, WeaverFx.Hand(p), Vector3.up, stacks == cap ? 1.2f : 0.8f);
        }
        // Every cast of the attuned element renews the timer, including one that releases
        // resonance.
        attuneUntil = Time.time + Seconds("weaver.attune-seconds");
      }
      // The now argument is not read by Changed. Every call applies the delta at once.
      Changed(now: true);
    }

    //================================================================ CADENCE

    static Attack hastened;

    // The next cast of anything but the element that released resonance. The attack that
    // starts it is the one that gets swifter.
    public static bool Begin(Attack a, int e)
    {
      // A cast of the element that released resonance, or of no element, leaves the shift waiting.
      if (!ShiftReady || e < 0 || e == shiftFrom || !Flag(Stat.PatternShift)) return false;
      shiftReady = false;
      hastened = a;
      Shifts++;
      Link.Count("asc.weaver.shift", 1);
      Last = "shift into " + Word[e];
      var p = Player.m_localPlayer;
      if (p != null) WeaverFx.Play(WeaverFx.Cue.ShiftCast, e, WeaverFx.Hand(p), p.GetLookDir(), 1f);
      Changed(now: true);
      return true;
    }

    //================================================================ WEAVER'S CONCORD

    static Attack concord;

    // The hit's damage spread over three: a share of it is added again as fire, cold and
    // lightning each.
    public static float ConcordExtra(ref HitData.DamageTypes d)
    {
      // Every damage type counts, physical ones included. Example: 100 total with a share of 0.3
      // adds 10 each to fire, frost and lightning, 30 in all.
      float spent = d.m_blunt + d.m_slash + d.m_pierce + d.m_damage
        + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
      // The share is clamped to 0 to 3, so each element gains at most the full damage spent.
      float per = Mathf.Max(0f, spent) * Mathf.Clamp(T("weaver.concord-share"), 0f, 3f) / 3f;
      if (per <= 0f) return 0f;
      d.m_fire += per;
      d.m_frost += per;
      d.m_lightning += per;
      return per * 3f;
    }

    // A spell attack whose weapon deals damage.
    static bool SpellAttack(Attack a)
    {
      return a != null && a.m_weapon != null
        && WeaponAffixes.For(a).Combat == CombatCategory.Spell
        && !Effects.Harmless(a.m_weapon.GetDamage());
    }

    static int ElementOf(Attack a)
    {
      if (a == null || a.m_weapon == null) return -1;
      return Dominant(a.m_weapon.GetDamage());
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object> cast =
      new System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object>();
    static void CastOnce(Attack a, int e)
    {
      // Each attack counts as a cast once, even though bursts, area hits and smites can each
      // report it.
      if (a == null || cast.TryGetValue(a, out _)) return;
      cast.Add(a, null);
      Cast(a, e);
    }

    // A cast as the game itself would launch one, for the harness.
    static Attack testCast;
    public static void TestCast(int e)
    {
      testCast = testCast ?? new Attack();
      // The reused harness attack is forgotten first, so every call counts as a new cast.
      cast.Remove(testCast);
      CastOnce(testCast, e);
    }

    // Expire one charge the way time would: through the same state change everything else
    // uses, so what stands after it is what a player would see after a timer runs out.
    public static void TestExpire(int e)
    {
      if (e >= 0 && e < 3) { chargeUntil[e] = -1f; Changed(); }
    }

    // A hit through the same path a landed spell takes, for the harness.
    public static void TestHit(Character target, HitData hit)
    {
      if (target == null || hit == null) return;
      testCast = testCast ?? new Attack();
      var prev = area;
      // Setting area makes Outgoing treat the hit as part of a cast. The finally block restores it
      // even if Damage throws.
      area = testCast;
      try { target.Damage(hit); }
      finally { area = prev; }
    }

    // The hits a cast's own damage makes, and not those of echoes, phantoms, thorns,
    // transfers, returns, splashes, pushes or damage over time.
    static bool Manual(HitData hit)
    {
      if (!HitKinds.IsDirect(hit)) return false;
      if (Combat.BleedTick) return false;
      if (Phantoms.Is(hit) || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit)) return false;
      if (AllyLinks.IsTransferred(hit) || ThrownWeapons.IsReturnDamage(hit)
        || ChargedAttacks.IsSplash(hit) || Knockback.IsPush(hit)) return false;
      // Any bit shared between the hit's tags, the current context and the mask excludes the hit.
      return (((int)CriticalHits.TagsOf(hit) | (int)HitContext.Current) & NotManualTags) == 0;
    }

    //================================================================ FLAME MEMORY

    /// Turns the chill left on a target into a burning surge, and thaws the target.
    public static float FlameRelease(Character target, Player from, float chillLeft)
    {
      if (target == null || from == null || chillLeft <= 0f) return 0f;
      // Example: 4 chill left with a share of 0.5 asks for 2, unless weather.flame-max is lower.
      float asked = Mathf.Min(Mathf.Max(0f, T("weaver.flame-max")),
        chillLeft * Mathf.Clamp01(T("weaver.flame-share")));
      float taken = DamagingAilments.Surge(target, Subject.Burning, from.GetPlayerID(),
        asked * Mathf.Max(0f, T("weaver.flame-power")));
      // The target thaws only when the surge actually took hold.
      if (taken > 0f)
      {
        AilmentGauges.Thaw(target);
        FlameSurges++;
        if (from == Player.m_localPlayer) Link.Count("asc.weaver.surge", 1);
        LastSurge = taken;
        WeaverFx.Play(WeaverFx.Cue.FlameSurge, 0, target.GetCenterPoint(), Vector3.up, 1f);
      }
      return taken;
    }

    // A cold hit landing on a shocked target prolongs its chill.
    public static float StormProlong(Character target, Player from)
    {
      if (target == null || target.IsDead()
        || !DamageNet.Has(target, SEMan.s_statusEffectLightning)) return 0f;
      float f = EffectDuration.Factor(from,
        ElementalBonuses.Read(from, Stat.AilmentDurationPct)
        + ElementalBonuses.Read(from, Stat.AilmentDurationPct, Subject.Chill));
      float deadline = AilmentGauges.Prolong(target, AilmentGauges.Kind.Chill,
        Mathf.Max(0f, T("weaver.storm-extend")) * f,
        Mathf.Max(0f, T("weaver.storm-max")) * f);
      if (deadline > 0f)
      {
        StormProlonged++;
        if (from == Player.m_localPlayer) Link.Count("asc.weaver.prolong", 1);
        LastProlong = deadline;
        WeaverFx.Play(WeaverFx.Cue.StormExtend, 1, target.GetCenterPoint(), Vector3.up, 1f);
      }
      return deadline;
    }

    public static float LastConcordAdded;
    public static float LastSurge;
    public static float LastProlong;

    //================================================================ DISPLAY

    static readonly bool[] shownCharge = new bool[3];
    static int shownAttune = -1;

    static void Show()
    {
      for (int e = 0; e < 3; e++)
      {
        string key = "WeaverResonance." + Word[e];
        if (HasCharge(e))
        {
          TimedStatus.Show(key, "Resonance: " + Word[e],
            "A resonance charge of " + Word[e] + ". With all three, your next manual cast releases them.",
            Icon[e], chargeUntil[e] - Time.time, false, Charges.ToString());
          shownCharge[e] = true;
        }
        else if (shownCharge[e])
        {
          TimedStatus.Hide(key);
          shownCharge[e] = false;
        }
      }
      int a = Attuned;
      // If attunement moved or ended, the old element's icon is hidden before the new one is
      // shown.
      if (shownAttune >= 0 && shownAttune != a)
      {
        TimedStatus.Hide("WeaverAttunement." + Word[shownAttune]);
        shownAttune = -1;
      }
      if (a >= 0 && Stacks > 0)
      {
        TimedStatus.Show("WeaverAttunement." + Word[a], "Attunement: " + Word[a],
          "Repeated casts of " + Word[a] + " raise the build-up of its ailment. A cast of another element resets it.",
          Icon[a], attuneUntil - Time.time, false, Stacks.ToString());
        shownAttune = a;
      }
      else if (shownAttune >= 0)
      {
        TimedStatus.Hide("WeaverAttunement." + Word[shownAttune]);
        shownAttune = -1;
      }
      // Both sets of resistance under one bar, the larger of the two for each element
      // rather than their sum.
      float mantle = Mathf.Max(MantleOf(0), Mathf.Max(MantleOf(1), MantleOf(2)));
      if (mantle > 0f && Flag(Stat.ResonantMantle))
      {
        // The longest time left among the elements that currently hold the mantle up.
        float left = 0f;
        for (int i = 0; i < 3; i++)
          if (MantleOf(i) > 0f)
            left = Mathf.Max(left, i == Attuned
              ? Mathf.Max(attuneUntil, chargeUntil[i]) - Time.time
              : chargeUntil[i] - Time.time);
        TimedStatus.Show("WeaverMantle", "Elemental Mantle",
          "Your resonance and attunement shield you: resistance to their elements, the larger of the two for each element.",
          "v2:fire-defence", left, false, Mathf.RoundToInt(mantle * 100f) + "%");
        shownMantle = true;
      }
      else if (shownMantle) { TimedStatus.Hide("WeaverMantle"); shownMantle = false; }
      if (ShiftReady)
      {
        TimedStatus.Show("WeaverShift", "Pattern Shift",
          "Your next manual cast of an element other than the one that released resonance is cast faster.",
          "v2:spell", shiftUntil - Time.time);
        shownShift = true;
      }
      else if (shownShift) { TimedStatus.Hide("WeaverShift"); shownShift = false; }
    }

    static bool shownShift, shownMantle;

    public static void Reset()
    {
      for (int e = 0; e < 3; e++) chargeUntil[e] = -1f;
      attuned = -1;
      stacks = 0;
      attuneUntil = -1f;
      shiftReady = false;
      shiftFrom = -1;
      hastened = null;
      concord = null;
      burst = null;
      current = null;
      area = null;
      depth = 0;
      // The stat rebuild is only requested while a local player exists.
      if (Player.m_localPlayer != null) { Show(); Recompute(); }
    }

    //================================================================ HOOKS

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class Start
    {
      static bool Prepare() => true;
      [HarmonyPriority(Priority.Low)]
      static void Postfix(Humanoid __instance, bool __result)
      {
        // Only successful attack starts by the local player are handled.
        if (!__result || __instance != Player.m_localPlayer) return;
        try
        {
          var a = __instance.m_currentAttack;
          // Starting any other attack ends the haste of the earlier one and removes its speed row.
          if (hastened != null && hastened != a) { hastened = null; Changed(now: true); }
          if (a == null) return;
          // For a sceptre, the element comes from the elemental part of its damage only.
          int e = SpellAttack(a) ? ElementOf(a)
            : Sceptres.Is(a.m_weapon) ? Dominant(Sceptres.ElementalOf(a.m_weapon.GetDamage()))
            : -1;
          Begin(a, e);
        }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
    }

    // A projectile cast counts as a cast on its first burst, and its projectiles carry
    // whether the Concord applies to them.
    static Attack burst;
    [HarmonyLib.HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    static class Burst
    {
      static bool Prepare() => true;
      [HarmonyPriority(Priority.Low)]
      static void Prefix(Attack __instance)
      {
        // Cleared on every entry, so an early return never leaves a stale burst for Setup to tag
        // projectiles with.
        burst = null;
        var p = Player.m_localPlayer;
        if (__instance == null || p == null || __instance.m_character != p
          || SpellEcho.Echoing) return;
        // A shot fired from any other attack is not the player's cast resolving.
        if (p.m_currentAttack != __instance || !SpellAttack(__instance)) return;
        burst = __instance;
        try
        {
          // Only the first burst counts as the cast.
          if (__instance.m_projectileBurstsFired == 0) CastOnce(__instance, ElementOf(__instance));
        }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
      static void Finalizer(Attack __instance)
      {
        // A looping attack gives up Concord after the burst that carried it. Otherwise Concord
        // stays for later bursts of the same attack.
        if (burst != null && concord == __instance && __instance.m_loopingAttack)
          concord = null;
        burst = null;
      }
    }

    sealed class Shot
    {
      public Attack Attack;
      public bool Concord;
    }
    static readonly ConditionalWeakTable<Projectile, Shot> shots =
      new ConditionalWeakTable<Projectile, Shot>();

    [HarmonyLib.HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class Made
    {
      static bool Prepare() => true;
      static void Postfix(Projectile __instance, Character owner)
      {
        // Continuation projectiles get no record of their own.
        if (burst == null || __instance == null || owner != Player.m_localPlayer
          || ProjMods.IsContinuation(__instance)) return;
        // ConditionalWeakTable.Add throws on a key that already exists, so any old record is
        // removed first.
        shots.Remove(__instance);
        shots.Add(__instance, new Shot { Attack = burst, Concord = concord != null && concord == burst });
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    static class Lands
    {
      static bool Prepare() => true;
      /// <summary>
      /// current holds only for the length of OnHit. The Finalizer clears it on every exit,
      /// including when an exception is thrown.
      /// </summary>
      static void Prefix(Projectile __instance) =>
        current = __instance != null && shots.TryGetValue(__instance, out var s) ? s : null;
      static void Finalizer() => current = null;
    }
    static Shot current;

    // An area cast counts as a cast, and its hits are the cast's own while it runs.
    static Attack area;
    [HarmonyLib.HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    static class AreaCast
    {
      static bool Prepare() => true;
      /// <summary>
      /// __state records whether this call set area, so the Finalizer clears only what it set.
      /// </summary>
      static void Prefix(Attack __instance, out bool __state)
      {
        __state = false;
        var p = Player.m_localPlayer;
        if (__instance == null || p == null || __instance.m_character != p
          || p.m_currentAttack != __instance || !SpellAttack(__instance)) return;
        try
        {
          CastOnce(__instance, ElementOf(__instance));
          area = __instance;
          __state = true;
        }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
      static void Finalizer(Attack __instance, bool __state)
      {
        if (!__state) return;
        area = null;
        if (concord == __instance) concord = null;
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Smite), nameof(Smite.Cast), new[]
    { typeof(Player), typeof(ItemDrop.ItemData), typeof(HitData.DamageTypes), typeof(System.Collections.Generic.List<Character>) })]
    static class SmiteCast
    {
      static bool Prepare() => true;
      static void Prefix(Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage)
      {
        // Cleared first, so a rejected smite never keeps an area left over from before.
        area = null;
        if (p == null || p != Player.m_localPlayer || p.m_currentAttack == null
          || p.m_currentAttack.m_weapon != weapon) return;
        try
        {
          CastOnce(p.m_currentAttack, Dominant(damage));
          area = p.m_currentAttack;
        }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
      static void Finalizer()
      {
        // On every exit the attack set here is cleared, so a concordance never crosses
        // into the next attack.
        if (area != null && concord == area) concord = null;
        area = null;
      }
    }
    [HarmonyLib.HarmonyPatch(typeof(Smite), "Burst")]
    static class SmiteBurst
    {
      static bool Prepare() => true;
      static void Finalizer()
      {
        if (area != null && concord == area) concord = null;
        area = null;
      }
    }

    //================================================================ OUTGOING

    // The local player's outgoing hits, outermost only: charges, the Concord's share and
    // the flags that Flame Memory and Quiet Storm act on.
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Outgoing
    {
      static bool Prepare() => true;
      [HarmonyPriority(Priority.Low)]
      static void Prefix(Character __instance, ref HitData hit)
      {
        // Counted before any early return, so the decrement in the Finalizer always matches it.
        // Depth 1 is the outermost Damage call.
        depth++;
        try
        {
          var p = Player.m_localPlayer;
          if (depth != 1 || p == null || __instance == null || __instance == p
            || hit == null || hit.GetAttacker() != p) return;
          // A hit with no cast attached to it is not the weaver's to account for.
          if ((current != null ? current.Attack : area) == null) return;
          if (!Manual(hit)) return;
          var f = S;
          if (f == null) return;
          // The element is read before Concord adds its share, so the added damage never changes
          // which charge the hit gives.
          int e = Dominant(hit.m_damage);
          // A projectile hit uses the flag it was created with. Any other hit needs Concord to be
          // the area attack that is running.
          if (current != null ? current.Concord : concord != null && concord == area)
          {
            LastConcordAdded = ConcordExtra(ref hit.m_damage);
            ConcordHits++;
            Link.Count("asc.weaver.concord", 1);
            WeaverFx.Play(WeaverFx.Cue.ConcordHit, -1, hit.m_point, -hit.m_dir, 1f);
          }
          if (e < 0) return;
          // Element 2 is lightning.
          if (e == 2 && DamageNet.Has(__instance, SEMan.s_statusEffectBurning)
            && f.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.Shock, Subject.VsBurning).Slotted()) > 0f)
            WeaverFx.Play(WeaverFx.Cue.ThunderEmbers, 2, __instance.GetCenterPoint(), Vector3.up, 1f);
          Hit(e);
          int memory = 0;
          if (e == 0 && f.Has(Stat.FlameMemory)) memory |= FlameMemoryFlag;
          if (e == 1 && f.Has(Stat.QuietStorm)) memory |= StormProlongFlag;
          // The Flame and Storm prefixes read these flags back from the hit.
          if (memory != 0) HitFlags.Set(hit, HitFlags.Of(hit) | memory);
        }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
      /// <summary>
      /// Never drops below 0, even if the Finalizer runs more times than the Prefix.
      /// </summary>
      static void Finalizer() => depth = Mathf.Max(0, depth - 1);
    }
    static int depth;

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.AddFireDamage))]
    static class Flame
    {
      static bool Prepare() => true;
      // The chill left is measured before the fire is applied.
      [HarmonyPriority(Priority.First)]
      static void Prefix(Character __instance, out float __state)
      {
        __state = 0f;
        if (__instance == null || Ailments.Target != __instance || Ailments.Source == null)
          return;
        if ((HitFlags.Of(Ailments.Hit) & FlameMemoryFlag) == 0) return;
        if (__instance.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectFrost) == null) return;
        // A zero result means the Postfix does nothing.
        __state = AilmentGauges.LifeLeft(__instance, AilmentGauges.Kind.Chill);
      }
      static void Postfix(Character __instance, float __state)
      {
        if (__state <= 0f) return;
        try { FlameRelease(__instance, Ailments.Source, __state); }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.AddFrostDamage))]
    static class Storm
    {
      static bool Prepare() => true;
      [HarmonyPriority(Priority.First)]
      static void Prefix(Character __instance, out bool __state)
      {
        __state = __instance != null && Ailments.Target == __instance
          && (HitFlags.Of(Ailments.Hit) & StormProlongFlag) != 0
          && AilmentGauges.LifeLeft(__instance, AilmentGauges.Kind.Chill) > 0f;
      }
      static void Postfix(Character __instance, bool __state)
      {
        if (!__state) return;
        try { StormProlong(__instance, Ailments.Source); }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
    }

    // Expires charges, attunement and Pattern Shift, and drops what a switched-off setting
    // stood for - on a tenth of a second.
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Tick
    {
      static float next;
      static bool Prepare() => true;
      static void Postfix(Player __instance)
      {
        // Runs at most once every 0.1 seconds, and only for the local player.
        if (__instance != Player.m_localPlayer || Time.time < next) return;
        next = Time.time + 0.1f;
        try
        {
          bool changed = false;
          for (int e = 0; e < 3; e++)
          {
            // The check for greater than 0 skips charges that are already cleared at -1.
            if (chargeUntil[e] > 0f && chargeUntil[e] <= Time.time)
            {
              chargeUntil[e] = -1f;
              changed = true;
            }
          }
          if (attuned >= 0 && attuneUntil <= Time.time)
          {
            attuned = -1;
            stacks = 0;
            changed = true;
          }
          if (shiftReady && shiftUntil <= Time.time) { shiftReady = false; changed = true; }
          if (hastened != null && !Hastening(__instance)) { hastened = null; changed = true; }
          // Concord is kept while its attack is still the current one, even after it is done.
          if (concord != null && concord.IsDone() && concord != __instance.m_currentAttack)
            concord = null;
          // A setting that was switched off: what it stood for stops being owed.
          if (Charges > 0 && !Flag(Stat.ResonanceCharges))
          { for (int e = 0; e < 3; e++) chargeUntil[e] = -1f; changed = true; }
          if (attuned >= 0 && !Flag(Stat.ElementAttunement)) { attuned = -1; stacks = 0; changed = true; }
          if ((shiftReady || hastened != null)
            && !Flag(Stat.PatternShift))
          { shiftReady = false; hastened = null; changed = true; }
          // A single Changed covers every expiry found in this tick.
          if (changed) Changed();
        }
        catch (Exception ex) { Guard.Report("ткач стихий", ex); }
      }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Spawn
    {
      static bool Prepare() => true;
      static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Reset(); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    static class Death
    {
      static bool Prepare() => true;
      /// <summary>
      /// A Prefix, so the state is cleared before the game handles the death.
      /// </summary>
      static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) Reset(); }
    }
    [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class Exit
    {
      static bool Prepare() => true;
      /// <summary>
      /// Clears fields only. There is no Show or stat rebuild here.
      /// </summary>
      static void Prefix()
      {
        // The tracking ends with the session.
        for (int e = 0; e < 3; e++) chargeUntil[e] = -1f;
        attuned = -1;
        stacks = 0;
        shiftReady = false;
        hastened = null;
        concord = null;
      }
    }
  }
}
