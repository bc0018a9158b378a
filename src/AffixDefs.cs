using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    /// <summary>One condition a mod is gated behind. Several Gates on a <see cref="Mod"/> must
    /// all hold (AND). A gate is either a player condition (<see cref="When"/>) or a combat
    /// event (<see cref="After"/>), optionally restricted to a <see cref="Over"/> subject.</summary>
    public struct Gate
    {
        /// <summary>The player condition of a non-event gate (None for an event gate).</summary>
        public Condition When;
        /// <summary>
        /// For an event gate this field holds the window in seconds, not a condition threshold.
        /// </summary>
        public float    Threshold;   // condition threshold, or the event window (s) for an event gate
        /// <summary>The trigger of an event gate (None for a non-event gate).</summary>
        public Trigger  After;
        /// <summary>The subject the gate is restricted to (None for any).</summary>
        public Subject  Over;
        /// <summary>Negates the gate: it holds exactly when its condition does not.</summary>
        public bool     Not;
        public Gate(Condition when, float threshold = 0f)
        {
            // Non-event gate: the trigger is cleared so IsEvent stays false.
            When = when; Threshold = threshold;
            After = Trigger.None; Over = Subject.None;
        }
        public Gate(Condition when, float threshold, Subject over)
        {
            When = when; Threshold = threshold;
            After = Trigger.None; Over = over;
        }
        /// <summary>An event gate: fires on the combat trigger <paramref name="after"/>,
        /// optionally restricted to <paramref name="over"/>, with <paramref name="window"/>
        /// stored as its threshold.</summary>
        public static Gate On(Trigger after, float window = 0f,
                               Subject over = Subject.None)
            => new Gate { When = Condition.None, Threshold = window,
                          After = after, Over = over };
        /// <summary>True for an event gate (one with a trigger set); false for the
        /// player-state conditions.</summary>
        public bool IsEvent => After != Trigger.None;
    }

    /// <summary>One affix: <see cref="Value"/> added to the player stat <see cref="Key"/>,
    /// flat by default or <see cref="More"/> (a multiplicative "more" bonus); optionally
    /// scaled per <see cref="Source"/> / <see cref="From"/> with step <see cref="Per"/>;
    /// optionally gated behind every <see cref="Gate"/> in <see cref="Gates"/> (AND) and
    /// restricted to any one subject in <see cref="Overs"/> (OR). Authors build one with
    /// the Over_ / When / PerEach / PerSource factories.</summary>
    public struct Mod
    {
        public Stat  Key;
        public float Value;
        public Form  Form;
        /// <summary>
        /// An empty array counts the same as null: no gates.
        /// </summary>
        public Gate[] Gates;     // every condition must hold (AND), or null
        public Stat  Source;     // Stat this affix scales on, default Stat.MaxHealthFlat
        /// <summary>
        /// Per-scaled factories never leave this at zero; they clamp it to at least 0.0001.
        /// </summary>
        public float Per;        // +value per N source (0 = not scaled)
        public Subject[] Overs;  // any one subject (OR), or null for a standard mod
        public AffixSource From; // scaling source kind, None when not per-source
        /// <summary>
        /// Count, Cooldown and Cap are only initialized to zero here; nothing in these factories
        /// sets them.
        /// </summary>
        public float Count;
        public float Cooldown;
        public float Cap;

        /// <summary>
        /// Setting false turns More into Flat but leaves any other form unchanged.
        /// </summary>
        public bool More { get => Form == Form.More; set => Form = value ? Form.More : (Form == Form.More ? Form.Flat : Form); }
        /// <summary>Convenience accessor for one subject. Getting returns the first subject
        /// when present; setting replaces all subjects with that one.</summary>
        public Subject Over     { get { return Overs != null && Overs.Length > 0 ? Overs[0] : Subject.None; }
                                   // Setting None clears every subject, and any other value drops
                                   // earlier subjects.
                                   set { Overs = value == Subject.None ? null : new[] { value }; } }
        public bool     AnyOver  => Overs != null && Overs.Length > 0;
        public Mod AndOver(Subject over)
        {
            // None is ignored, so it is never appended as a subject.
            if (over == Subject.None) return this;
            // A new array is built each time, so arrays shared with earlier copies of this struct
            // are not modified.
            Subject[] tail = Overs ?? new Subject[0];
            Subject[] added = new Subject[tail.Length + 1];
            tail.CopyTo(added, 0);
            added[tail.Length] = over;
            Overs = added;
            return this;
        }
        /// <summary>Convenience accessor for the first condition, matching <see cref="Over"/>.</summary>
        public Condition Cond { get => Gates != null && Gates.Length > 0 ? Gates[0].When : Condition.None; }
        /// <summary>
        /// Reads only the first gate; further gates' thresholds need Gates directly.
        /// </summary>
        public float     Threshold { get => Gates != null && Gates.Length > 0 ? Gates[0].Threshold : 0f; }
        public bool       AnyCond   => Gates != null && Gates.Length > 0;

        /// <summary>The classification is derived, never stored:
        /// a condition => conditional; a scaling source => per-stat; otherwise standard.</summary>
        public AffixKind Kind => Cond != Condition.None ? AffixKind.Conditional
            : From == AffixSource.None ? AffixKind.Standard : AffixKind.PerStat;

        /// <summary>
        /// Legacy evasion keys and values are converted before storage, so Key and Value may differ
        /// from the arguments.
        /// </summary>
        public Mod(Stat key, float value = 1f, bool more = false)
        {
            LegacyEvasion.Convert(ref key, ref value);
            Key = key; Value = value; Form = more ? Form.More : Form.Flat; Gates = null;
            Source = Stat.MaxHealthFlat; Per = 0f; From = AffixSource.None; Overs = null;
            Count = 0f; Cooldown = 0f; Cap = 0f;
        }
        // ---- composable factories ----
        /// <summary>over — a mod restricted to any one of the given subjects.</summary>
        public static Mod Over_(Stat key, float value, params Subject[] over) => new Mod(key, value) { Overs = over };
        /// <summary>when — a mod gated behind a player condition with its threshold.</summary>
        public static Mod When(Stat key, float value, Condition cond, float threshold = 0f)
            => new Mod(key, value) { Gates = new Gate[] { new Gate(cond, threshold) } };
        /// <summary>when (chained) — AND another player condition onto this mod; threshold
        /// applies to the newly appended gate.</summary>
        public Mod AndWhen(Condition cond, float threshold = 0f)
        {
            // Copy-and-append rather than resize keeps earlier struct copies' arrays intact; the
            // returned copy carries the new gate.
            Gate[] tail = Gates ?? new Gate[0];
            Gate[] added = new Gate[tail.Length + 1];
            tail.CopyTo(added, 0);
            added[tail.Length] = new Gate(cond, threshold);
            Gates = added;
            return this;
        }

        /// <summary>per_each — a per-scaled mod: value gained per <paramref name="per"/> of <paramref name="source"/>.</summary>
        public static Mod PerEach(Stat key, float value, Stat source, float per)
            => new Mod(key, value) { Source = source, Per = Mathf.Max(0.0001f, per), From = AffixSource.Stat };
        /// <summary>
        /// Per-source scaling: value gained per <paramref name="per"/> of the given source kind.
        /// </summary>
        public static Mod PerSource(Stat key, float value, AffixSource source, float per)
            => new Mod(key, value) { From = source, Per = Mathf.Max(0.0001f, per) };

        // implicit conversion from and to the KeyValuePair shape
        public static implicit operator Mod(KeyValuePair<Stat, float> p) => new Mod(p.Key, p.Value);
        /// <summary>
        /// Narrowing: form, gates, subjects and scaling are lost in the conversion.
        /// </summary>
        public static implicit operator KeyValuePair<Stat, float>(Mod m) => new KeyValuePair<Stat, float>(m.Key, m.Value);
        public void Deconstruct(out Stat k, out float v) { k = Key; v = Value; }
    }
}
