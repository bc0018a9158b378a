using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Shows a gate's condition as a timed status while it is actually holding,
/// and takes it away the moment it stops - or, for an event, when its window
/// (3s unless the gate says otherwise) runs out. Every row that shares a
/// condition shares one badge, whose tooltip lists what those rows give.
/// </summary>
public static class GateStatus
{
    static StatSet builtSet;
    static float nextLook;

    /// Conditions that are only true for an instant, or that the player
    /// cannot see while they hold. A badge for one of those would never be
    /// on long enough to notice, so it is not shown.
    static bool Momentary(Condition c)
    {
        switch (c)
        {
            case Condition.None: case Condition.Comfort: case Condition.Blocking:
            case Condition.Parrying: case Condition.Crafting: case Condition.Building:
            case Condition.Attacking: case Condition.Casting: case Condition.ComboFinisher:
            case Condition.NextHitAfterParry: case Condition.NextHitOnBrokenTarget:
            case Condition.NextAttackAfter: case Condition.AmmoSwitched:
            case Condition.FlightWas: case Condition.ReceiverLowHealth:
            case Condition.ReceiverFullDurability: case Condition.ReceiverNotFiring:
                return true;
        }
        return false;
    }

    /// The badge a gate belongs to, keyed by what it reads - the event or
    /// the condition - and by the subject it concerns, so the same
    /// condition over different subjects gets different badges. Gates that
    /// get no badge return false.
    static bool Identify(Gate g, out string key, out bool ev, out Trigger after, out Subject over, out float window)
    {
        // Every out value is set before any early return, as C# requires.
        over = g.Over; after = Trigger.None; window = 0f; ev = false; key = null;

        // NextAttackAfter never gets a badge, even when the gate is an event.
        if (g.When == Condition.NextAttackAfter) return false;
        if (g.IsEvent)
        {
            ev = true; after = g.After;
            // An event's window is the gate's threshold when it is positive, or 3 seconds
            // otherwise.
            window = g.Threshold > 0f ? g.Threshold : 3f;
        }
        else
        {
            Trigger trigger; float seconds;
            // A timed condition is treated as an event for its trigger, with the condition's own
            // seconds used when the threshold is not positive.
            if (Conditions.After(g.When, out trigger, out seconds))
            { ev = true; after = trigger; window = g.Threshold > 0f ? g.Threshold : seconds; }
            else if (Momentary(g.When)) return false;
        }

        // An event key holds the trigger and subject, never the threshold, so gates with different
        // windows share one badge. Example: "e.Hit.2".
        key = ev ? "e." + after + "." + (int)over
                 : "s." + g.When + "." + (int)over;
        return true;
    }

    static string Capital(string s) =>
        string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

    static int builtVersion = -1;
    static readonly List<Watch> watching = new List<Watch>();
    static readonly Dictionary<string, Watch> byKey = new Dictionary<string, Watch>();

    sealed class Watch
    {
        public string Key;                // what the gate reads, and over whom
        public string Name;
        public string Icon;
        public System.Func<Mod, bool> Source;   // whether a row is one of this badge's
        public bool Event;                // it runs out
        public Trigger After;
        public Subject Over;
        public readonly List<Row> Rows = new List<Row>();
        public ulong LastMask;
        public bool Shown;
        public string Tip = "";
    }

    static void Rebuild(StatSet set)
    {
        // Remembers the badges on screen before the rebuild so they can be carried over or taken
        // down below.
        var wasShown = new Dictionary<string, bool>();
        foreach (var w in watching) if (w.Shown) wasShown[w.Key] = true;
        watching.Clear(); byKey.Clear();
        builtSet = set;
        builtVersion = set != null ? set.Version : -1;

        if (set != null) foreach (var full in set.Rules)
        {
            if (full.Gates == null || full.Gates.Length == 0) continue;
            if (StatText.Instant(full.Key)) continue;      // rides on the number

            for (int i = 0; i < full.Gates.Length; i++)
            {
                if (!Identify(full.Gates[i], out var key, out bool ev, out var after,
                              out var over, out var window)) continue;
                // A row joins each badge once, from the first of its gates with that key.
                bool seen = false;
                for (int j = 0; j < i && !seen; j++)
                    seen = Identify(full.Gates[j], out var pk, out _, out _, out _, out _) && pk == key;
                if (seen) continue;

                Watch w;
                if (!byKey.TryGetValue(key, out w))
                {
                    // The badge's name is the gate's text with no threshold,
                    // so it reads as the condition itself.
                    var full0 = ev ? StatText.GateText(Gate.On(after, 0f, over))
                                   : StatText.ConditionText(full.Gates[i].When, 0f, over);
                    var words = full0;
                    // A gate with no readable text gets no badge, and its row is not listed under
                    // any.
                    if (string.IsNullOrEmpty(words)) continue;
                    w = new Watch { Key = key, Name = Capital(words), Icon = IconOf(full.Gates[i], ev, after),
                                    Event = ev, After = after, Over = over              };
                    { var row = full.Key; var k = key; w.Source = m => m.Key == row && m.Gates != null &&
                        System.Linq.Enumerable.Any(m.Gates, bg => Identify(bg, out var bk, out _, out _, out _, out _) && bk == k); }
                    byKey[key] = w;
                    watching.Add(w);
                }

                // A copy of the row minus this badge's gates, so its text
                // says what the condition gives.
                var rest = new List<Gate>();
                foreach (var g in full.Gates)
                    if (!Identify(g, out var k, out _, out _, out _, out _) || k != key) rest.Add(g);
                // Mod is copied by value here, so replacing Gates on shown leaves the full row's
                // gates untouched.
                var shown = full; shown.Gates = rest.Count > 0 ? rest.ToArray() : null;

                // The window is per row: rows under one badge can run out at different times.
                w.Rows.Add(new Row { Full = full, Shown = shown, Window = window });
            }
        }

        // A badge that was on screen and is still watched stays marked as
        // shown; one that is no longer watched is taken off the screen.
        foreach (var k in wasShown.Keys)
        {
            if (byKey.TryGetValue(k, out var nw)) nw.Shown = true;
            else TimedStatus.Hide("cond:" + k);
        }
    }

    /// Folds a row into one already listed with the same shape - values
    /// multiply for More and add otherwise - or lists it as a new one.
    static void Add(List<Mod> rows, Mod m)
    {
        var k = RowKey(m);
        for (int i = 0; i < rows.Count; i++)
        {
            if (RowKey(rows[i]) != k) continue;
            var a = rows[i];
            // More values multiply as factors: 0.2 and 0.5 fold to (1.2 × 1.5) − 1 = 0.8; other
            // forms simply add, 0.2 + 0.5 = 0.7.
            a.Value = m.Form == Form.More ? (1f + a.Value) * (1f + m.Value) - 1f : a.Value + m.Value;
            rows[i] = a;
            return;
        }
        rows.Add(m);
    }

    static string RowKey(Mod m)
    {
        var sb = new StringBuilder();
        // Every field other than Value goes into the key, so only rows identical apart from their
        // amount are folded together.
        sb.Append((int)m.Key).Append('|').Append((int)m.Form).Append('|').Append((int)m.Source)
          .Append('|').Append(m.Per).Append('|').Append((int)m.From).Append('|').Append(m.Count).Append('|');
        if (m.Overs != null) foreach (var x in m.Overs) sb.Append((int)x).Append(',');
        sb.Append('|');
        if (m.Gates != null) foreach (var g in m.Gates)
            sb.Append((int)g.When).Append(':').Append(g.Threshold).Append(':')
              .Append((int)g.After).Append(':').Append((int)g.Over).Append(',');
        return sb.ToString();
    }

    /// Every condition in a row, re-read against this frame.
    static bool Holds(Mod m)
    {
        // All gates must hold; a row with an empty gate list always holds.
        foreach (var g in m.Gates) if (!Conditions.Active(g)) return false;
        return true;
    }

    static string StatusKey(Watch w) => "cond:" + w.Key;      // the game's own chip key

    /// Re-reads every watched badge: hides the ones that stopped holding,
    /// and shows the rest with a tooltip of what their held rows give.
    static void Look()
    {
        foreach (var w in watching)
        {
            // One bit per row in order; past 64 rows the bits wrap and share positions, so the
            // mask can miss a change among them.
            ulong mask = 0; float window = 0f; int bit = 0;
            // held is shared across badges and refilled here, one entry per row in the same order
            // as Rows.
            held.Clear();
            foreach (var r in w.Rows)
            {
                bool on = Holds(r.Full);
                held.Add(on);
                if (on)
                {
                    mask |= 1UL << (bit & 63);
                    // An event badge lasts as long as its longest-lived held row: a 3s window with
                    // 1.2s since the trigger leaves 1.8s.
                    if (w.Event) window = Mathf.Max(window, r.Window - Events.Since(w.After, w.Over));
                }
                bit++;
            }
            // Hidden when no row holds, or when an event's window has run out even though rows
            // hold.
            if (mask == 0 || (w.Event && window <= 0f))
            {
                if (w.Shown) { TimedStatus.Hide(StatusKey(w)); w.Shown = false; w.LastMask = 0; }
                continue;
            }
            // The tooltip is rebuilt only when the set of held rows changes or the badge was
            // hidden.
            if (mask != w.LastMask || !w.Shown)
            {
                // What the condition gives while it holds: one line for
                // each held row, rows of the same shape folded together.
                var rows = new List<Mod>();
                for (int i = 0; i < w.Rows.Count; i++)
                    if (held[i]) Add(rows, w.Rows[i].Shown);
                var descs = new List<string>(rows.Count);
                foreach (var m in rows) descs.Add(Capital(StatText.DescribeMod(m).Trim()));

                w.Tip = string.Join("\n", descs);
                w.LastMask = mask;
            }
            // An event runs for what is left of its window; a state is
            // refreshed on every look.
            TimedStatus.Show(StatusKey(w), w.Name, w.Tip, w.Icon, w.Event ? window : 0.6f, false, null, !w.Event, true, w.Source);
            // The tooltip is handed over on every look, not only when it
            // was rebuilt.
            TimedStatus.Retip(StatusKey(w), w.Tip);
            w.Shown = true;
        }
    }

    static readonly List<bool> held = new List<bool>();

    internal static void Refresh()
    {
        var set = Progress.Current?.Stats;
        // Rebuilt when the stat set is replaced or its version moves on.
        if (!ReferenceEquals(set, builtSet) || (set != null && set.Version != builtVersion)) Rebuild(set);
        if (watching.Count > 0) Look();
    }

    /// The badges shown right now, with their names and tooltips.
    internal static List<KeyValuePair<string, string>> ShownNow()
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (var w in watching)
            if (w.Shown) list.Add(new KeyValuePair<string, string>(w.Name, w.Tip));
        return list;
    }

    /// Whether the status effect is one of the badges shown right now.
    internal static bool Show(StatusEffect se)
    {
        foreach (var w in watching)
            if (w.Shown && se != null && se.NameHash() == ("PassiveTree_" + StatusKey(w)).GetStableHashCode()) return true;
        return false;
    }

    /// The status key of the badge with that name.
    internal static string StatusKeyOf(string name)
    {
        foreach (var w in watching) if (w.Name == name) return StatusKey(w);
        return null;
    }

    /// The icon for what the badge reads: the event for an event, the
    /// condition (and for Near, the place) for a state.
    static string IconOf(Gate g, bool ev, Trigger after)
    {
        if (ev)
        {
            switch (after)
            {
                case Trigger.Hit: case Trigger.PrimaryAttackHit: return "v2:strikes";
                case Trigger.Crit: return "crit-recent";
                case Trigger.Stagger: return "v2:stagger";
                case Trigger.Kill: return "execute";
                case Trigger.Block: case Trigger.WasBlocked: return "v2:block";
                case Trigger.Parry: case Trigger.WasParried: return "v2:parry";
                case Trigger.Dodge: return "v2:dodge";
                case Trigger.Evade: return "v2:evasion";
                case Trigger.Ignite: return "v2:fire";
                case Trigger.Poison: return "v2:poison";
                case Trigger.Freeze: return "v2:cold";
                case Trigger.Shock: return "v2:shock";
                case Trigger.Bleed: return "v2:bleed";
                case Trigger.Gather: return "harvest";
                case Trigger.Chop: return "chop";
                case Trigger.Mine: return "mine";
                case Trigger.Catch: return "fish";
                case Trigger.Harvest: return "plant-harvest";
                case Trigger.Smelt: case Trigger.Craft: return "smith";
                case Trigger.Brew: return "alchemy";
                case Trigger.Build: return "architect";
                case Trigger.Jump: return "jump";
                case Trigger.Glancing: return "v2:glancing";
                case Trigger.Sprint: return "v2:running";
                case Trigger.ConsecutiveHits: return "v2:attack-combo";
                case Trigger.Cast: return "v2:spell";
                case Trigger.Knockback: return "v2:knockback";
                case Trigger.MeadConsumed: return "v2:mead";
                case Trigger.TrinketActivation: return "v2:trinkets";
                case Trigger.Landed: return "fall";
                case Trigger.ReloadStart: return "v2:weapon-crossbows";
                case Trigger.MinionSacrifice: return "v2:minions";
                case Trigger.WasHit: case Trigger.WasCrit: return "dmg-taken";
                case Trigger.WasStaggered: return "v2:stagger-res";
                case Trigger.WasIgnited: return "v2:fire-defence";
                case Trigger.WasPoisoned: return "v2:poison-defence";
                case Trigger.WasFrozen: return "v2:cold-defence";
                case Trigger.WasShocked: return "v2:shock-defence";
                case Trigger.WasBleeding: return "v2:bleed-defence";
                case Trigger.Died: return "undead";
                case Trigger.WasMortal: return "v2:steadfast";
                default: return "v2:general-combat";
            }
        }
        switch (g.When)
        {
            case Condition.Airborne: case Condition.Windy: return "v2:air";
            case Condition.InWater: return "swim";
            case Condition.Standing: return "v2:steadfast";
            case Condition.Fed: return "v2:fed";
            case Condition.Night: return "night";
            case Condition.Day: case Condition.ClearSky: return "plains";
            case Condition.Rested: return "v2:rested";
            case Condition.FullHealth: return "fullhp";
            case Condition.LowHealth: return "v2:health";
            case Condition.LowStamina: case Condition.FullStamina: return "v2:stamina";
            case Condition.LowEitr: case Condition.FullEitr: return "v2:eitr";
            case Condition.LowShield: case Condition.FullShield: case Condition.EmptyShield: return "v2:rune-shield";
            case Condition.Running: case Condition.Sprinting: return "v2:running";
            case Condition.OnRoad: case Condition.Moving: return "v2:movement";
            case Condition.OnTrail: return "hunt";
            case Condition.OnShip: return "sail";
            case Condition.OutOfCombat: case Condition.Sitting: return "v2:comfort";
            case Condition.ShieldUp: return "v2:block";
            case Condition.Sneaking: return "v2:stealth";
            case Condition.Raining: case Condition.Wet: return "v2:wet";
            case Condition.TorchLit: return "torch";
            case Condition.Sheltered: return "homestead";
            case Condition.OffHandFree: return "v2:onehanded";
            case Condition.Encumbered: return "carry";
            case Condition.MeadEffectActive: return "v2:mead";
            case Condition.NearFullAdrenaline: return "v2:adrenaline";
            case Condition.OnBurningGround: return "v2:fire";
            case Condition.OnChilledGround: return "v2:cold";
            case Condition.OnShockedGround: return "v2:shock";
            case Condition.OnPoisonedGround: return "v2:poison";
            case Condition.Near:
                switch (g.Over)
                {
                    case Subject.AtFire: return "fire";
                    case Subject.AtBed: return "v2:rested";
                    case Subject.AtStation: return "smith";
                    case Subject.AtHive: return "bee";
                    case Subject.AtTree: return "chop";
                    case Subject.AtOre: return "mine";
                    default: return "homestead";
                }
            default: return "v2:general-combat";
        }
    }

    struct Row { public Mod Full; public Mod Shown; public float Window; }

    // ---- The game's own gates, visible while they hold ----
    // Looked at four times a second for the local player, and torn down
    // when the option is off.

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    static class Tick
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Rebuilding with null clears every badge and hides the ones on screen; once watching
            // is empty this does nothing more.
            if (!Plugin.ShowGateStatus.Value) { if (watching.Count > 0) Rebuild(null); return; }   // tear down once, not every 0.25s
            // Looks are limited to four a second, not every physics step.
            if (Time.time < nextLook) return;
            nextLook = Time.time + 0.25f;
            Refresh();
        }
    }
}
