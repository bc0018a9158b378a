/*
 * Runs a set of stat-gated combat mechanics for the local player, all held in static state that
 * Harmony patches share. A FixedUpdate postfix sets adrenaline from missing health and fires
 * trinket activation and sustain. The same tick also handles the endurance cue, the frenzy status
 * and temper expiry. On Character.Damage, a high-priority prefix judges twin-axe marks and a
 * low-priority prefix then applies the twin bonus, records sent damage and grants rage.
 * Attack-trigger, block and dodge patches start frenzy, spend unmet marks and feed rage, and
 * spawn, death and ZNet shutdown all call Reset.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class Berserker
{
    private const string BloodKey = "Bers.Blood";
    /// <summary>
    /// S is read fresh on every use, so stat changes apply at once; with no Progress.Current, Has
    /// yields false and every gated branch below is skipped.
    /// </summary>
    private static StatSet S => Progress.Current?.Stats;
    private static bool Has(Stat st) => S?.Has(st) ?? false;
    private static float T(string id) => Tunables.Of(id);

    // ---------- диагностика ----------
    public static int Activations, Holds;
    /// <summary>
    /// These counters only increase alongside Link.Count calls, and Reset leaves them alone, so
    /// they accumulate across spawns and deaths.
    /// </summary>
    public static int RageHits, Frenzies, Memories,
        Covenants, Rends, Breaches, Tempers;
    public static int TwinHits, TwinMarks, TwinMisses;
    public static float LastSent, LastBreachDamage, LastBreachFactor, LastCovenant, LastRendBase, LastRendBlunt,
        LastFrenzySeconds, LastTemperSeconds, LastTwinFactor, LastStrength;
    public static string LastTwin = "";
    public static readonly List<string> TwinLog = new List<string>();
    private static void Log(string s)
    {
        TwinLog.Add($"{Time.time:0.00} {s}");
        // Keeps TwinLog as a rolling buffer of at most 24 timestamped lines by dropping the oldest
        // after each append past that size.
        if (TwinLog.Count > 24) TwinLog.RemoveAt(0);
    }

    // ---------- кровь за страх ----------
    private static float fill = 0f;
    /// <summary>
    /// Last tick's full state, so activation fires only on the rising edge into full.
    /// </summary>
    private static bool wasFull;
    /// <summary>
    /// Earliest time another activation may fire; Reset pushes it one rearm period ahead, Rearm
    /// clears it.
    /// </summary>
    private static float rearmAt;
    /// <summary>
    /// Throttles: Sustain runs at most every 0.25 s and the status refreshes at most every 0.2 s.
    /// </summary>
    private static float nextHold, nextShow;
    /// <summary>
    /// Whether the Blood status is on screen, so leaving the mechanic hides it exactly once.
    /// </summary>
    private static bool shown;
    private static bool Local(Character c) =>
        c != null && c == Player.m_localPlayer;

    /// <summary>
    /// True only for the local player holding BloodForFear, whose m_adrenaline BloodTick overwrites
    /// every tick.
    /// </summary>
    public static bool OwnsAdrenaline(Player p) =>
        p != null && p == Player.m_localPlayer && Has(Stat.BloodForFear);

    /// <summary>
    /// Raw fill can pass 1 below the threshold; it is capped at 1 unless PastTheLastLine is held.
    /// </summary>
    public static float Fill => Has(Stat.PastTheLastLine) ? fill : Mathf.Min(1f, fill);

    /// <summary>
    /// Percent past full, for example a fill of 1.538 gives about 53.8; zero unless both stats are
    /// held.
    /// </summary>
    public static float OverflowPct =>
        (Has(Stat.BloodForFear) && Has(Stat.PastTheLastLine))
            ? Mathf.Max(0f, fill - 1f) * 100f
            : 0f;

    /// <summary>
    /// Maps missing health to a bar fraction with a fixed 0.35 threshold: fill = (1 - frac) / 0.65.
    /// At 50/100 health this gives 0.5 / 0.65 ≈ 0.77, at 35% it is exactly 1, and at 0 health about
    /// 1.54.
    /// </summary>
    public static float FillOf(float health, float max)
    {
        // Guards the division when max health is zero or negative.
        if (max <= 0f) return 0f;
        float frac = Mathf.Clamp01(health / max);
        float t = Mathf.Clamp(0.35f, 0.01f, 0.99f); // порог прибавки
        return Mathf.Max(0f, (1f - frac) / (1f - t));
    }

    private static float Strength(StatSet s) =>
        TrinketEffects.Strength(s, true, s != null && s.Has(Stat.TrinketAura));

    /// <summary>
    /// Each tick, recomputes fill, writes it into the adrenaline bar, syncs level effects, then
    /// handles activation, sustain, aura and status text.
    /// </summary>
    private static void BloodTick(Player p)
    {
        var s = S;
        // Leaving the mechanic (no stats, stat lost or dead) hides the status and clears the edge
        // state and fill.
        if (s == null || !s.Has(Stat.BloodForFear) || p.IsDead())
        {
            if (shown) { TimedStatus.Hide(BloodKey); shown = false; }
            wasFull = false;
            fill = 0f;
            return;
        }
        fill = FillOf(p.GetHealth(), p.GetMaxHealth());
        float filled = Fill;
        float cap = p.GetMaxAdrenaline();
        // The bar never exceeds its cap even when fill overflows; with a cap of zero it stays
        // empty.
        p.m_adrenaline = cap > 0f ? Mathf.Min(1f, filled) * cap : 0f;
        Levels(p);
        // The 0.9999 tolerance lets float rounding near exactly full still count as full.
        bool full = cap > 0f && filled >= 0.9999f;
        if (full && !wasFull && Time.time >= rearmAt)
        {
            bool on;
            // A throwing Activate counts as not activated, so rearmAt is not advanced, but wasFull
            // still updates and a retry waits for the next rising edge.
            try { on = TrinketEffects.Activate(p, s); }
            catch (System.Exception e) { on = false; Guard.Report("берсерк: тринкеты", e); }
            if (on)
            {
                // The rearm delay is at least 0.5 s whatever the tunable says.
                rearmAt = Time.time + Mathf.Max(0.5f, T("berserker.blood-rearm"));
                Activations++;
                Link.Count("asc.berserker.blood.on");
                BerserkerFx.Play(BerserkerFx.Cue.BloodFull, p.GetCenterPoint(), Vector3.up);
            }
        }
        // Sustain runs every 0.25 s while full, including on the tick that activated.
        if (full && Time.time >= nextHold)
        {
            nextHold = Time.time + 0.25f;
            float st = Strength(s);
            LastStrength = st;
            // Strength is computed per call and passed to Sustain; Holds counts only when Sustain
            // reports a nonzero count.
            int n = TrinketEffects.Sustain(p, T("berserker.blood-hold"), st);
            if (n > 0) { Holds++; Link.Count("asc.berserker.blood.hold"); }
        }
        wasFull = full;
        BerserkerFx.Aura(p, 1, full);
        if (Time.time >= nextShow)
        {
            nextShow = Time.time + 0.2f;
            string pct = Mathf.RoundToInt(filled * 100f) + "%";
            // Picks the text: no cap means no trinket; full with fill above 1.001 means overflow;
            // full otherwise means held; else the bar is still filling.
            string tip = cap <= 0f
                ? "Blood for Fear: adrenaline is your missing health, but no trinket is equipped."
                : (full
                    ? (filled > 1.001f
                        ? "Past the last line: your trinkets are held, stronger for every percent past full."
                        : "At low life: your trinkets' effects are held while the bar stays full.")
                    : "Adrenaline follows your missing health: full at low life.");
            TimedStatus.Show(BloodKey, "Blood for Fear", tip, "v2:adrenaline", 0f, false, pct, true, false,
                StatusIcons.Stats(Stat.BloodForFear, Stat.PastTheLastLine));
            shown = true;
        }
    }

    /// <summary>
    /// Scanning from the last level down, picks the first whose m_rate is at or below current
    /// adrenaline; with rates 10 and 20 and adrenaline 15, level 0 is chosen.
    /// </summary>
    private static void Levels(Player p)
    {
        if (p.m_adrenalineEffects == null || p.m_adrenalineEffects.Count == 0) return;
        StatusEffect wanted = null;
        for (int i = p.m_adrenalineEffects.Count - 1; i >= 0; i--)
            if (p.m_adrenaline >= p.m_adrenalineEffects[i].m_rate) { wanted = p.m_adrenalineEffects[i].m_se; break; }
        SEMan sem = p.GetSEMan();
        // Only the wanted effect's presence is checked, and the stray check looks only at level
        // 0's effect.
        bool have = wanted != null && sem.HaveStatusEffect(wanted.NameHash());
        bool stray = wanted == null && sem.HaveStatusEffect(p.m_adrenalineEffects[0].m_se.NameHash());
        // On a mismatch, every level effect is removed before the wanted one is added, so at most
        // one level stays active.
        if ((wanted != null && !have) || stray)
        {
            foreach (var lv in p.m_adrenalineEffects) sem.RemoveStatusEffect(lv.m_se.NameHash(), false);
            if (wanted != null) sem.AddStatusEffect(wanted.NameHash(), resetTime: true);
        }
    }

    // ---------- несломленная стойкость ----------
    public static float EnduranceThreshold(StatSet s, float own)
    {
        // Raises the threshold to 35% of the energy shield maximum, or of max health when the rune
        // stat is absent or the shield is zero. With max health 200 and own 50, the result is 70.
        if (s == null || !s.Has(Stat.UnbowedHead)) return own;
        var p = Player.m_localPlayer;
        if (p == null) return own;
        float shield = s.Has(Stat.SteadfastRuneThreshold) && EnergyShield.Max > 0f
            ? EnergyShield.Max : p.GetMaxHealth();
        return Mathf.Max(own, shield * 0.35f);
    }

    private const string TemperKey = "Bers.Temper";
    private static float temperUntil;
    /// <summary>
    /// True while the timer runs and the stat is still held.
    /// </summary>
    public static bool Tempered => temperUntil > Time.time && Has(Stat.TemperedOnFoe);

    /// <summary>
    /// While tempered, adds a More-form SteadfastReductionPct mod for the local player only.
    /// Callers must recompute stats whenever the tempered state flips, which Broke, Tick and Reset
    /// do.
    /// </summary>
    public static void AddStats(StatSet target, Player who)
    {
        if (target == null || who == null || who != Player.m_localPlayer
            || temperUntil <= Time.time || !target.Has(Stat.TemperedOnFoe)) return;
        target.AddAll(new[] { new Mod(Stat.SteadfastReductionPct,
            Mathf.Max(0f, T("berserker.temper-more")), false) { Form = Form.More } });
    }

    /// <summary>
    /// enduring tracks the previous tick for edge detection; nextUnbowed limits the cue to once
    /// every 3 s.
    /// </summary>
    private static bool enduring;
    private static float nextUnbowed;

    private static void EnduranceTick(Player p)
    {
        var s = S;
        bool now = s != null && !p.IsDead() && Endurance.Active(p, s);
        // The Unbowed cue plays only on entering endurance while UnbowedHead is held.
        if (now && !enduring && s.Has(Stat.UnbowedHead) && Time.time >= nextUnbowed)
        {
            nextUnbowed = Time.time + 3f;
            BerserkerFx.Play(BerserkerFx.Cue.Unbowed, p.GetCenterPoint(), Vector3.up);
        }
        enduring = now;
    }

    // ---------- ярость ----------
    private static bool frenzy;
    public static bool Frenzied => frenzy;
    /// <summary>
    /// Rage per second, chosen so a full bar empties in the frenzy length.
    /// </summary>
    private static float frenzyRate;
    private const string FrenzyKey = "Bers.Frenzy";
    private static float nextFrenzyShow;

    public static bool OwnsRageLook => Has(Stat.FirstTaste) || Has(Stat.FrenzyUnbound);

    /// <summary>
    /// Effect multiplier, for example 1.5 with a tunable of 0.5; 1 outside frenzy.
    /// </summary>
    public static float FrenzyMore => frenzy ? 1f + Mathf.Max(0f, T("berserker.frenzy-effect")) : 1f;

    /// <summary>
    /// Drains rage passed by ref and returns true while frenzy owns the value. Losing the stat or a
    /// zero max ends frenzy silently. Reaching 0.001 snaps rage to 0 and ends it with the cue. At
    /// max 100 over 10 s, the rate is 10/s, so a dt of 0.02 removes 0.2.
    /// </summary>
    public static bool FrenzyDrain(ref float current, float max, float dt)
    {
        if (!frenzy) return false;
        if (max <= 0f || !Has(Stat.FrenzyUnbound)) { EndFrenzy(false); return false; }
        current = Mathf.Max(0f, current - frenzyRate * dt);
        if (current <= 0.001f) { current = 0f; EndFrenzy(true); }
        return true;
    }

    private static void StartFrenzy(Player p)
    {
        float max = Rage.Max;
        if (max <= 0f) return;
        // Length is scaled by the local effect-duration factor and is never below 0.5 s.
        float len = Mathf.Max(0.5f, T("berserker.frenzy-seconds") * EffectDuration.Local());
        frenzy = true;
        frenzyRate = max / len;
        LastFrenzySeconds = len;
        Frenzies++;
        Link.Count("asc.berserker.frenzy");
        BerserkerFx.Play(BerserkerFx.Cue.FrenzyStart, p.GetCenterPoint(), p.transform.forward);
        BerserkerFx.Aura(p, 2, true);
    }

    private static void EndFrenzy(bool ranOut)
    {
        // Safe to call repeatedly; only the first call after a start hides the status and aura.
        if (!frenzy) return;
        frenzy = false;
        var p = Player.m_localPlayer;
        TimedStatus.Hide(FrenzyKey);
        if (p != null)
        {
            BerserkerFx.Aura(p, 2, false);
            if (ranOut && !p.IsDead()) BerserkerFx.Play(BerserkerFx.Cue.FrenzyEnd, p.GetCenterPoint(), Vector3.up);
        }
    }

    private static void FrenzyShow()
    {
        if (!frenzy || Time.time < nextFrenzyShow) return;
        nextFrenzyShow = Time.time + 0.2f;
        // Seconds remaining at the current rate: 40 rage at 10/s shows 4 s, and the status gets at
        // least 0.1 s.
        float left = frenzyRate > 0f ? Rage.Current / frenzyRate : 0f;
        TimedStatus.Show(FrenzyKey, "Frenzy",
            "Rage burns away on its own; its effect is greater, and nothing refills it until it runs out.",
            "v2:rage", Mathf.Max(0.1f, left), false, Mathf.FloorToInt(Rage.Current).ToString(), false, false,
            StatusIcons.Stats(Stat.FrenzyUnbound));
    }

    /// <summary>
    /// Starts frenzy when a non-spell attack triggers with rage within 0.01 of max, never while
    /// frenzy is already running.
    /// </summary>
    private static void AttackStarted(Attack a)
    {
        var p = Player.m_localPlayer;
        if (frenzy || a == null || a.m_character != p || !Has(Stat.FrenzyUnbound)) return;
        if (CombatCategories.For(a) == CombatCategory.Spell) return;
        float max = Rage.Max;
        if (max > 0f && Rage.Current >= max - 0.01f) StartFrenzy(p);
    }

    // ---------- кровавый завет ----------
    private static float nextCovenantFx;
    /// <summary>
    /// Returns 1 + rage × per-rage tunable while RedCovenant, rage and endurance are all present,
    /// for example rage 50 at 0.01 gives 1.5. Every qualifying call counts, and the cue plays at
    /// most every 0.8 s, scaled by more/1.5 clamped to 0.7–1.4.
    /// </summary>
    public static float LeechMore(Player p, StatSet s)
    {
        if (s == null || p == null || !s.Has(Stat.RedCovenant)
            || Rage.Current <= 0f || !Endurance.Active(p, s)) return 1f;
        float more = 1f + Rage.Current * Mathf.Max(0f, T("berserker.covenant-per-rage"));
        LastCovenant = more;
        Covenants++;
        Link.Count("asc.berserker.covenant");
        if (Time.time >= nextCovenantFx)
        {
            nextCovenantFx = Time.time + 0.8f;
            BerserkerFx.Play(BerserkerFx.Cue.Covenant, p.GetCenterPoint(), Vector3.up, Mathf.Clamp(more / 1.5f, 0.7f, 1.4f));
        }
        return more;
    }

    // ---------- наковальня ----------
    internal static void Held(Player p, string how)
    {
        // On a successful block or the first hit taken while dodging, calls Rage.Hurt if
        // UnfinishedFight is held and rage is above zero.
        if (!Has(Stat.UnfinishedFight) || Rage.Current <= 0f) return;
        Rage.Hurt();
        Memories++;
        Link.Count("asc.berserker.memory");
        BerserkerFx.Play(BerserkerFx.Cue.Memory, p.transform.position + Vector3.up * 0.1f, Vector3.up);
    }

    // ---------- разлом порядка ----------
    private static bool AttackHit(HitData hit) => hit != null && hit.GetAttacker() == Player.m_localPlayer
        && HitKinds.IsAttackHit(hit);

    private static float nextRendFx;

    /// <summary>
    /// Returns the larger of blunt and the sum of nine damage types, with chop and pickaxe left
    /// out. For blunt 20, slash 30 and fire 10, it returns 60. It counts and plays effects only
    /// when that sum beats blunt by more than 0.01.
    /// </summary>
    public static float RendBase(HitData hit, float blunt)
    {
        if (!Has(Stat.TearTheIron) || !AttackHit(hit)) return blunt;
        var d = hit.m_damage;
        float all = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        if (all > blunt + 0.01f)
        {
            Rends++;
            Link.Count("asc.berserker.rend");
            LastRendBase = all;
            LastRendBlunt = blunt;
            if (Time.time >= nextRendFx)
            {
                nextRendFx = Time.time + 0.35f;
                BerserkerFx.Play(BerserkerFx.Cue.Rend, hit.m_point, -hit.m_dir);
            }
        }
        return Mathf.Max(blunt, all);
    }

    /// <summary>
    /// Extra build for the local player's attack hit: rage scaled by the rend tunable, plus the
    /// twin bonus when the target was twin-judged this frame.
    /// </summary>
    public static float ExtraBuild(Character target, HitData hit)
    {
        if (!AttackHit(hit)) return 0f;
        float extra = 0f;
        if (Has(Stat.TearTheIron)) extra += Rage.Current * Mathf.Max(0f, T("berserker.rend-per-rage"));
        if (TwinNow(target)) extra += Mathf.Max(0f, T("berserker.twin-build"));
        return extra;
    }

    // ---------- доля нароста ----------
    private sealed class Share { public float Mine; public float Until; public int BrokeBy, SpentBy; }
    /// <summary>
    /// Per-target state keyed by ZDOID: Mine is the local player's share from 0 to 1, and BrokeBy
    /// and SpentBy are action ids. An entry lives 8 s after its last update.
    /// </summary>
    private static readonly Dictionary<ZDOID, Share> shares = new Dictionary<ZDOID, Share>();
    /// <summary>
    /// Scratch list, because entries cannot be removed while the dictionary is being enumerated.
    /// </summary>
    private static readonly List<ZDOID> stale = new List<ZDOID>();
    private static float sweepAt;

    /// <summary>
    /// Returns a live entry and treats expired ones as absent. With make set, it sweeps expired
    /// entries at most every 8 s and stores a fresh Share. The new Share has Until 0, so the caller
    /// must set Until or the entry reads as expired.
    /// </summary>
    private static Share ShareOf(Character c, bool make)
    {
        var id = c.GetZDOID();
        if (shares.TryGetValue(id, out var sh) && sh.Until > Time.time) return sh;
        if (!make) return null;
        if (Time.time >= sweepAt)
        {
            sweepAt = Time.time + 8f;
            stale.Clear();
            foreach (var e in shares) if (e.Value.Until <= Time.time) stale.Add(e.Key);
            foreach (var k in stale) shares.Remove(k);
        }
        // Replacing an expired entry drops its old Mine and action ids.
        return shares[id] = sh = new Share();
    }

    public static float Mine(Character c) => c == null ? 0f : ShareOf(c, false)?.Mine ?? 0f;

    public static void Built(Character target, HitData hit, float delta)
    {
        if (target == null || delta <= 0f || hit?.GetAttacker() != Player.m_localPlayer) return;
        var sh = ShareOf(target, true);
        // Clamped, so 0.7 plus 0.5 gives 1.
        sh.Mine = Mathf.Clamp01(sh.Mine + delta);
        sh.Until = Time.time + 8f;
    }

    public static void Broke(Character target, HitData hit)
    {
        if (target == null || hit?.GetAttacker() != Player.m_localPlayer) return;
        var sh = ShareOf(target, true);
        sh.BrokeBy = ActionOf(hit);
        sh.Until = Time.time + 8f;
        if (!Has(Stat.TemperedOnFoe)) return;
        float len = Mathf.Max(0.5f, T("berserker.temper-seconds") * EffectDuration.Local());
        // Captured before the timer moves, so stats are recomputed only when temper turns on; a
        // renewal just extends the timer.
        bool was = Tempered;
        temperUntil = Time.time + len;
        LastTemperSeconds = len;
        Tempers++;
        Link.Count("asc.berserker.temper");
        if (!was) Progress.Current?.RecomputeStats();
        var p = Player.m_localPlayer;
        BerserkerFx.Play(BerserkerFx.Cue.Temper, p.GetCenterPoint(), Vector3.up);
        TimedStatus.Show(TemperKey, "Tempered", "Your endurance has more effect. A new full armour break renews it.",
            "v2:steadfast", len, false, null, false, false, StatusIcons.Stats(Stat.TemperedOnFoe));
    }

    /// <summary>
    /// Ready when OpenWound is held, the target is alive with a positive share, and corrosion is
    /// essentially full (at least 0.999).
    /// </summary>
    internal static bool Ready(Character c)
    {
        if (c == null || c.IsDead() || !Has(Stat.OpenWound)) return false;
        var sh = ShareOf(c, false);
        return sh != null && sh.Mine > 0f && Corrosion.On(c) >= 0.999f;
    }

    /// <summary>
    /// Lazy enumeration over shares: callers must not create or sweep shares while iterating, or
    /// the dictionary enumerator throws.
    /// </summary>
    internal static IEnumerable<ZDOID> Marked
    {
        get
        {
            foreach (var e in shares)
                if (e.Value.Until > Time.time && e.Value.Mine > 0f) yield return e.Key;
        }
    }

    /// <summary>
    /// Spends the share for a bonus hit. It refuses the action that broke the armour or already
    /// spent it, but an action id of 0 skips that check.
    /// </summary>
    public static bool OpenWound(Character target, HitData hit)
    {
        if (!Has(Stat.OpenWound) || !AttackHit(hit)) return false;
        var sh = ShareOf(target, false);
        if (sh == null || sh.Mine <= 0f || Corrosion.On(target) < 0.999f) return false;
        int action = ActionOf(hit);
        if (action != 0 && (sh.BrokeBy == action || sh.SpentBy == action)) return false;
        Corrosion.BiteNow(target, hit);
        float more = 1f + Mathf.Max(0f, T("berserker.breach-more"));
        hit.m_damage.Modify(more);
        LastBreachFactor = more;
        // Recorded after the multiplier, without chop and pickaxe damage.
        LastBreachDamage = hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        Breaches++;
        Link.Count("asc.berserker.breach");
        // The share is zeroed before Corrosion.Spend gets the old amount. Until is refreshed so
        // SpentBy stays readable for SpentThisAction.
        float spend = sh.Mine;
        sh.Mine = 0f;    // доля спалена
        sh.SpentBy = action;
        sh.BrokeBy = 0;
        sh.Until = Time.time + 8f;
        Corrosion.Spend(target, spend);
        BerserkerFx.Play(BerserkerFx.Cue.Breach, hit.m_point, -hit.m_dir, Mathf.Clamp(target.GetRadius(), 0.6f, 1.6f));
        return true;
    }

    /// <summary>
    /// True when this hit's action already consumed the share; an action id of 0 never matches.
    /// </summary>
    public static bool SpentThisAction(Character target, HitData hit)
    {
        if (!Has(Stat.OpenWound) || !AttackHit(hit)) return false;
        var sh = ShareOf(target, false);
        int action = ActionOf(hit);
        return sh != null && action != 0 && sh.SpentBy == action;
    }

    /// <summary>
    /// Marks each target as judged once per action; both fields reset when a hit with a new action
    /// id reaches Judge.
    /// </summary>
    private static int judgedAction;
    private static readonly Dictionary<ZDOID, bool> judged = new Dictionary<ZDOID, bool>();

    /// <summary>
    /// Frame number of each target's twin hit. TwinNow is true only within that frame, which ties
    /// Judge to the later damage prefix and ExtraBuild. The map is cleared once it holds more than
    /// 32 entries.
    /// </summary>
    private static readonly Dictionary<Character, int> twinFor = new Dictionary<Character, int>();

    private static int rageAction;

    private static int ActionOf(HitData hit) => CriticalHits.ActionOf(hit);

    private static bool IsAxe(ItemDrop.ItemData it) =>
        it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
        && WeaponAffixes.For(it).Kind == WeaponKind.Axes;
    /// <summary>
    /// Needs two distinct item instances, both one-handed axes, and TwinFangs.
    /// </summary>
    public static bool AxePair(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != null && b != null && a != b && IsAxe(a) && IsAxe(b) && Has(Stat.TwinFangs);
    private static Attack leadAttack; private static bool leadLeft; private static float leadAt = -100f;

    /// <summary>
    /// Cached per attack. A new attack within the window flips the previous lead, and after a gap
    /// the right hand leads. With a window of 0.6 and attacks at t = 0, 0.4 and 0.9, the leads are
    /// R, L, R.
    /// </summary>
    private static bool LeadsLeft(Attack a)
    {
        if (a == null) return false;
        if (a == leadAttack) return leadLeft;
        leadLeft = (Time.time - leadAt) <= Mathf.Max(0.2f, T("berserker.twin-window")) && !leadLeft;
        leadAttack = a;
        leadAt = Time.time;
        return leadLeft;
    }

    private static bool Paired(Player p) =>
        p != null && Has(Stat.TwinFangs) && AxePair(p.m_rightItem, p.m_leftItem)
        && Grips.IsPairAttack(p.m_currentAttack);

    /// <summary>
    /// A blow counts as left-handed only when the affix override is the exact left item instance.
    /// </summary>
    private static bool FromLeft(Player p) => WeaponAffixes.Override != null && WeaponAffixes.Override == p.m_leftItem;
    // Метка: ZDOID цели, действие, та же пара и активный ритм сверяются в момент боя.
    private sealed class Mark
    {
        public bool Left;
        public ZDOID Target;
        public float Until;
        public int Action;
        public ItemDrop.ItemData R, L;
    }
    /// <summary>
    /// mark is the current expectation; before is the mark snapshot taken when a new action's first
    /// hit is judged.
    /// </summary>
    private static Mark mark;
    private static Mark before;

    /// <summary>
    /// Valid while unexpired and while the same two item instances are still equipped.
    /// </summary>
    private static bool MarkValid(Player p, Mark m) =>
        m != null && m.Until > Time.time && m.R == p.m_rightItem && m.L == p.m_leftItem;

    private static bool TwinNow(Character target) =>
        target != null && twinFor.TryGetValue(target, out var f) && f == Time.frameCount;
    private static bool remarked;

    /// <summary>
    /// Judges only paired attack hits whose striking hand matches the lead. A twin hit needs the
    /// snapshot to expect this hand on this target from an earlier action.
    /// </summary>
    private static void Judge(Player p, Character target, HitData hit)
    {
        if (!Paired(p) || target == null || !HitKinds.IsAttackHit(hit)) return;
        var a = p.m_currentAttack;
        bool lead = LeadsLeft(a);
        bool blow = FromLeft(p);               // чья рука бьёт этот замах
        int action = ActionOf(hit);
        Log($"step {a.m_currentAttackCainLevel} lead {(lead ? "L" : "R")} blow {(blow ? "L" : "R")} action {action} {target.m_name}; "
            + $"mark {(mark == null ? "-" : (mark.Left ? "L" : "R") + " a" + mark.Action + (MarkValid(p, mark) ? "" : " stale"))}");
        if (blow != lead) return;
        // The snapshot is taken before any remarking in this action, so a mark set now cannot
        // count for this same action.
        if (action != judgedAction) { judgedAction = action; before = MarkValid(p, mark) ? mark : null; remarked = false; judged.Clear(); }
        var id = target.GetZDOID();
        if (judged.ContainsKey(id)) return;
        bool hit2 = before != null && before.Left == blow && before.Target == id && before.Action != action;
        judged[id] = hit2;
        if (hit2)
        {
            // Cleared once it holds more than 32 entries.
            if (twinFor.Count > 32) twinFor.Clear();
            twinFor[target] = Time.frameCount;
            TwinHits++;
            Link.Count("asc.berserker.twin.hit");
        }
        // The non-short-circuit | still reads both sides; a new mark is set for the first judged
        // target of an action and for every twin hit.
        if (!remarked | hit2)
        {
            remarked = true;
            mark = new Mark
            {
                Left = !blow,
                Target = id,
                Until = Time.time + Mathf.Max(0.2f, T("berserker.twin-window")),
                Action = action,
                R = p.m_rightItem,
                L = p.m_leftItem,
            };
            TwinMarks++;
            Link.Count("asc.berserker.twin.mark");
            LastTwin = $"{(blow ? "off" : "main")} hand {(hit2 ? "empowered" : "marked")} {target.m_name}, next: {(mark.Left ? "off" : "main")} hand";
        }
    }

    /// <summary>
    /// After a trigger, a valid mark for this lead hand from a different attack is spent as a miss
    /// if its target is not among Blasts.Struck.
    /// </summary>
    private static void SwingDone(Player p, Attack a)
    {
        if (mark == null || !Paired(p) || a != p.m_currentAttack) return;
        if (!MarkValid(p, mark)) { mark = null; return; }
        if (LeadsLeft(a) != mark.Left || mark.Action == Series.CurrentAttack) return;
        // Counts the struck entries only for the log line.
        int ar = 0;
        foreach (var s in Blasts.Struck)
        {
            ar++;
            if (s != null && s.GetZDOID() == mark.Target) return;
        }
        Log($"miss: step {a.m_currentAttackCainLevel} lead {((LeadsLeft(a) ? "L" : "R"))}, struck {ar}, mark spent");
        mark = null;
        TwinMisses++;
        Link.Count("asc.berserker.twin.miss");
        LastTwin = "missed: the mark is spent";
    }

    internal static bool TwinReady(Player p, out bool left, out ZDOID target)
    {
        left = false; target = ZDOID.None;
        if (!Has(Stat.TwinFangs) || !MarkValid(p, mark)) return false;
        left = mark.Left; target = mark.Target; return true;
    }

    /// <summary>
    /// Clears mechanic state but not counters or TwinLog. The rearm delay is applied again so
    /// activation cannot fire right after spawning.
    /// </summary>
    public static void Reset()
    {
        fill = 0f; wasFull = false; rearmAt = Time.time + Mathf.Max(0.5f, T("berserker.blood-rearm")); nextHold = 0f;
        // Read before temperUntil is cleared, so stats are recomputed to drop the temper bonus.
        bool wasTempered = temperUntil > 0f;
        frenzy = false; frenzyRate = 0f;
        temperUntil = 0f;
        enduring = false;
        shares.Clear();
        mark = null; before = null; judged.Clear(); judgedAction = 0; twinFor.Clear();
        rageAction = 0; leadAttack = null; leadLeft = false; leadAt = -100f;
        // Status and aura are hidden only when a local player exists.
        if (Player.m_localPlayer != null) { TimedStatus.Hide(BloodKey); TimedStatus.Hide(FrenzyKey); TimedStatus.Hide(TemperKey); BerserkerFx.Aura(Player.m_localPlayer, 0, false); }
        shown = false;
        if (wasTempered) Progress.Current?.RecomputeStats();
    }

    /// <summary>
    /// Clearing wasFull makes an already-full bar count as a rising edge on the next tick.
    /// </summary>
    public static void Rearm() { rearmAt = 0f; wasFull = false; }

    /// <summary>
    /// High priority makes Judge run ahead of the low-priority prefix below, so TwinNow can see
    /// this frame's result there.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Outgoing
    {
        static bool Prepare() => true;
        [HarmonyPriority(Priority.High)]
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                var me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == null || __instance == me
                    || hit.GetAttacker() != me || !HitBuilder.Hostile(me, __instance)) return;
                Judge(me, __instance, hit);
            }
            catch (System.Exception e) { Guard.Report("берсерк: два клыка", e); }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class OutgoingLate
    {
        static bool Prepare() => true;
        [HarmonyPriority(Priority.Low)]
        static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                var me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == null || __instance == me || hit.GetAttacker() != me) return;
                // Removing the entry applies the twin bonus at most once per frame per target.
                if (TwinNow(__instance))
                {
                    twinFor.Remove(__instance);
                    float more = 1f + Mathf.Max(0f, T("berserker.twin-more"));
                    hit.m_damage.Modify(more);
                    LastTwinFactor = more;
                    BerserkerFx.Play(BerserkerFx.Cue.TwinBite, hit.m_point, -hit.m_dir);
                }
                if (HitBuilder.Hostile(me, __instance))
                {
                    // Snapshot of outgoing damage at this point, without chop and pickaxe.
                    LastSent = hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
                }
                if (Has(Stat.FirstTaste) && HitBuilder.Hostile(me, __instance) && HitKinds.IsAttackHit(hit))
                {
                    int action = ActionOf(hit);
                    // Rage is gained once per action; an action id of 0 is treated as new every
                    // time.
                    if (action == 0 || action != rageAction)
                    {
                        rageAction = action;
                        float was = Rage.Current;
                        Rage.Gain(Mathf.Max(0f, T("berserker.rage-per-hit")), fromHit: false);
                        // Counts and plays the cue only when rage actually rose.
                        if (Rage.Current > was)
                        {
                            RageHits++;
                            Link.Count("asc.berserker.rage.hit");
                            BerserkerFx.Play(BerserkerFx.Cue.Taste, hit.m_point, -hit.m_dir);
                        }
                    }
                }
            }
            catch (System.Exception e) { Guard.Report("берсерк: удар", e); }
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class Swing
    {
        static bool Prepare() => true;
        private static void Prefix(Attack __instance)
        {
            if (__instance?.m_character != Player.m_localPlayer) return;
            try
            {
                Berserker.AttackStarted(__instance);
            }
            catch (System.Exception e) { Guard.Report("берсерк: исступление", e); }
        }
        /// <summary>
        /// Runs after postfixes at Low priority.
        /// </summary>
        [HarmonyPriority(Priority.Low - 1)]
        private static void Postfix(Attack __instance)
        {
            if (__instance?.m_character != Player.m_localPlayer) return;
            try
            {
                Berserker.SwingDone((Player)__instance.m_character, __instance);
            }
            catch (System.Exception e) { Guard.Report("берсерк: два клыка, взмах", e); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class Block
    {
        static bool Prepare() => true;
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Only a successful block by the local player counts.
            if (!__result || !Berserker.Local(__instance)) return;
            try
            {
                Berserker.Held((Player)__instance, "block");
            }
            catch (System.Exception e) { Guard.Report("берсерк: блок", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RPC_HitWhileDodging))]
    private static class PerfectDodge
    {
        static bool Prepare() => true;

        private static void Prefix(Player __instance, out bool __state)
        {
            // Records whether the flag was still unset. The postfix acts only when this call set
            // it, which is the first hit while dodging.
            __state = Berserker.Local(__instance) && __instance.m_nview.IsOwner() && !__instance.m_beenHitWhileDodging;
        }
        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || !__instance.m_beenHitWhileDodging) return;
            try
            {
                Berserker.Held(__instance, "dodge");
            }
            catch (System.Exception e) { Guard.Report("берсерк: уклонение", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    private static class Tick
    {
        static bool Prepare() => true;

        [HarmonyPriority(Priority.Low)]
        static void Postfix(Player __instance)
        {
            // Order per tick: blood, endurance, frenzy status, frenzy end checks, temper expiry,
            // then local effects.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                Berserker.BloodTick(__instance);
                Berserker.EnduranceTick(__instance);
                Berserker.FrenzyShow();
                if (Berserker.frenzy)
                {
                    if (__instance.IsDead() || !Berserker.Has(Stat.FrenzyUnbound) || Rage.Max <= 0f)
                        Berserker.EndFrenzy(false);
                }
                // A nonzero temperUntil marks a pending expiry; zeroing it makes the hide and
                // recompute run once.
                if (Berserker.temperUntil > 0f && Time.time > Berserker.temperUntil)
                {
                    Berserker.temperUntil = 0f;
                    TimedStatus.Hide(TemperKey);
                    Progress.Current?.RecomputeStats();
                }
                BerserkerFx.Local(__instance);
            }
            catch (System.Exception e) { Guard.Report("берсерк: такт", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawn
    {
        static bool Prepare() => true;
        /// <summary>
        /// Spawn resets after setup, and death resets before it is handled.
        /// </summary>
        static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Berserker.Reset(); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    private static class Death
    {
        static bool Prepare() => true;
        static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) Berserker.Reset(); }
    }

    // Выход из мира не проходит OnDeath: без этого накопитель заходов жил бы через смену мира.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class Exit
    {
        static bool Prepare() => true;
        static void Prefix() { Berserker.Reset(); }
    }
}
