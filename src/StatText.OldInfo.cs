/*
 * Holds formatting settings for stat values and builds tooltip rows, where ScaleTip.Add appends
 * each nonzero source to From as a name with signed text, in call order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class StatText
{
    class Info
    {
        public string Fmt;
        public string Less;
        public bool Pct;
        public bool Flag;
        public bool Invert;

        /// <summary>
        /// Less is left unset here, so it stays null unless assigned later.
        /// </summary>
        public Info(string f, bool p, bool fl = false, bool inv = false)
        {
            Fmt = f;
            Pct = p;
            Flag = fl;
            Invert = inv;
        }
    }

    /// <summary>
    /// Подсказка к значению: заголовок, итог, база и список источников со
    /// знаком. Нулевые источники не попадают в список.
    /// </summary>
    public sealed class ScaleTip
    {
        public string Title;
        public string Value;
        public string Base;

        public void Add(string name, float v, bool pct)
        {
            if (Mathf.Approximately(v, 0f))
                return;
            // The sign is chosen separately from the magnitude, and a negative uses the
            // typographic minus rather than a hyphen, so -5 becomes "−" followed by Num(5, pct).
            From.Add(new KeyValuePair<string, string>(name, (v >= 0f ? "+" : "−") + Num(Mathf.Abs(v), pct)));
        }

        public readonly List<KeyValuePair<string, string>> From = new();
    }
}
