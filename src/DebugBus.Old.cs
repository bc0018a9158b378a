/*
 * Routes debug text through channels that can each be switched on. Text and values are passed as
 * functions and built only when their channel is on or Record is set.
 */
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    public static class DebugBus
    {
        public enum Channel { Damage = 0, Ailments = 1, Gather = 2, Series = 3, Tree = 4 }

        /// <summary>
        /// Indexed by the enum value, so the channels must stay numbered from 0 without gaps.
        /// </summary>
        private static readonly bool[] on = new bool[Enum.GetValues(typeof(Channel)).Length];
        public static bool Record;
        public static readonly Dictionary<string, string> Live = new Dictionary<string, string>();
        public static readonly Dictionary<string, Channel> LiveChannel = new Dictionary<string, Channel>();

        public static bool Enabled(Channel c) { return on[(int)c]; }
        public static void Enable(Channel c, bool value) { on[(int)c] = value; }
        public static event Action<Channel, string> Event;

        public static void Emit(Channel c, Func<string> text)
        {
            // Nothing is built when no one listens, and errors from building the text or from
            // handlers are logged instead of thrown.
            if (!on[(int)c] && !Record) return;
            if (Event == null) return;
            try { Event(c, text()); } catch (Exception e) { Plugin.Log?.LogWarning("[DebugBus] " + e.Message); }
        }

        public static void Set(Channel c, string key, Func<string> value)
        {
            if (!on[(int)c] && !Record) return;
            // Failures while building a live value are ignored silently.
            try { Live[key] = value(); LiveChannel[key] = c; } catch { }
        }
    }
}
