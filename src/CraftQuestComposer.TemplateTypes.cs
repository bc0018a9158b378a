/*
 * Holds the data that describes quest templates. A Template groups its Targets and Rules with
 * plain public fields. A Target matches a subject by any of its aliases. A Rule checks its weight
 * once, in its constructor.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace PassiveTree
{
    public static partial class CraftQuestComposer
    {
        public sealed class Target
        {
            public readonly string Label, English;
            public readonly string[] Aliases;
            public readonly int Boss;

            public Target(string label, string[] aliases, int boss, string english = null)
            {
                Label = label;
                Aliases = aliases;
                Boss = boss;
                // When no English text is passed, the first alias is used, so aliases must then be
                // non-null and non-empty or this line throws.
                English = english ?? aliases[0];
            }

            /// <summary>
            /// Both sides are run through CraftWorkRuntime.Normalize, so what counts as a match
            /// depends entirely on that method.
            /// </summary>
            public bool Is(string subject) => Aliases.Any(a => CraftWorkRuntime.Normalize(a) == CraftWorkRuntime.Normalize(subject));
        }

        public sealed class Rule
        {
            public readonly string Id, Group;
            public readonly double Multiplier, Weight;

            public Rule(string id, string group, double multiplier, double weight = 1)
            {
                // NaN fails every comparison, so it is rejected on its own. The accepted range is
                // 0 to 1000 inclusive. Multiplier gets no check.
                if (double.IsNaN(weight) || double.IsInfinity(weight) || weight < 0 || weight > 1000) throw new ArgumentOutOfRangeException(nameof(weight));
                Id = id;
                Group = group;
                Multiplier = multiplier;
                Weight = weight;
            }
        }

        public sealed class Template
        {
            public string Id, Profession, Action, English, Russian;
            public int Base;
            public bool Enabled;
            public Target[] Targets;
            public Rule[] Rules;
            public string[] Facts, Units;
        }
    }
}
