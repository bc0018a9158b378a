/*
 * Publishes and reads a fixed table of ailment bonuses that apply only against targets in a given
 * state, such as wet or low on life. Each row pairs a stat with an ailment and a target condition,
 * and precomputes a scope and two ZDO keys. Publish writes the increased and flat value of every
 * row into a ZDO. Read sums the rows that match an ailment and the target's state. For the local
 * player it reads live stats, and for anyone else it reads what that player published.
 */
using UnityEngine;

namespace PassiveTree
{
    public static class AilmentTargets
    {
        private static readonly Row[] rows =
        {
            new Row(Stat.AilmentBuildPct, Subject.Shock, Subject.VsWet),
            new Row(Stat.AilmentBuildPct, Subject.Chill, Subject.VsWet),
            new Row(Stat.AilmentBuildPct, Subject.None, Subject.VsSneak),
            new Row(Stat.AilmentBuildPct, Subject.Bleeding, Subject.VsLowLife),
            new Row(Stat.AilmentDamagePct, Subject.Poisoning, Subject.VsLowLife),
            new Row(Stat.AilmentDamagePct, Subject.Burning, Subject.VsLowLife),
            new Row(Stat.AilmentBuildPct, Subject.Poisoning, Subject.VsImmobilized)
        };

        private readonly struct Row
        {
            public readonly Stat Stat;
            public readonly Subject Ailment;
            public readonly Subject Target;
            public readonly Subjects Scope;
            public readonly int IncreasedKey;
            public readonly int FlatKey;

            public Row(Stat stat, Subject ailment, Subject target)
            {
                Stat = stat;
                Ailment = ailment;
                Target = target;
                // An ailment of Subject.None means the row covers every ailment, so its scope uses
                // the general Subject.Ailment.
                Scope = Subjects.Of(ailment == Subject.None ? Subject.Ailment : ailment, target)
                    .Require(target, ailment);
                // Keys are built from the enum numbers, so every client derives the same keys from
                // the same rows; renumbering an enum changes the keys and orphans values already
                // published.
                string name = "PT_AilmentTarget/" + (int)stat + "/" + (int)ailment + "/" + (int)target;
                IncreasedKey = name.GetStableHashCode();
                FlatKey = (name + "/flat").GetStableHashCode();
            }
        }

        /// <summary>
        /// AilmentBuildPct comes from Total and every other stat from Get; Read's local path uses
        /// this same choice, so local numbers agree with what Publish sends.
        /// </summary>
        private static float Increased(StatSet s, Stat stat, Subjects scope)
            => s == null ? 0f : stat == Stat.AilmentBuildPct ? s.Total(stat, scope) : s.Get(stat, scope);

        public static void Publish(ZDO zdo, StatSet stats)
        {
            if (zdo == null) return;
            foreach (Row row in rows)
            {
                float value = Increased(stats, row.Stat, row.Scope);
                // Null stats publish zeros, clearing any values set earlier.
                float flat = stats?.Flat(row.Stat, row.Scope) ?? 0f;
                // Values are written only when they differ noticeably from what is stored, so
                // unchanged numbers are not set again on every call.
                if (!Mathf.Approximately(zdo.GetFloat(row.IncreasedKey, 0f), value))
                    zdo.Set(row.IncreasedKey, value);
                if (!Mathf.Approximately(zdo.GetFloat(row.FlatKey, 0f), flat))
                    zdo.Set(row.FlatKey, flat);
            }
        }

        public static float Read(Player source, Stat stat, Subject ailment, Subjects target, bool flat = false)
        {
            if (source == null) return 0f;
            bool local = source == Player.m_localPlayer;
            StatSet s = local ? Progress.Current?.Stats : null;
            ZDO zdo = local ? null : source.m_nview?.GetZDO();
            float result = 0f;
            foreach (Row row in rows)
            {
                if (row.Stat != stat) continue;
                // Rows with Subject.None match any requested ailment.
                if (row.Ailment != Subject.None && row.Ailment != ailment) continue;
                if (!target.Fits(row.Target)) continue;
                // Example: AilmentBuildPct for Shock against a wet target adds the Shock/VsWet
                // row. The Chill/VsWet row is skipped because its ailment differs. The
                // None/VsSneak row is added only if the target also fits VsSneak.
                result += local ? flat ? s?.Flat(stat, row.Scope) ?? 0f : Increased(s, stat, row.Scope) : zdo?.GetFloat(flat ? row.FlatKey : row.IncreasedKey, 0f) ?? 0f;
            }
            return result;
        }
    }
}
