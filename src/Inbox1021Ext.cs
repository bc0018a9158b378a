using System;
namespace PassiveTree
{
    // Runs the action only when the value is not null.
    internal static class Inbox1021Ext
    {
        /// <summary>
        /// A struct type argument is never null, so for value types the action always runs.
        /// </summary>
        internal static void Let<T>(this T x, Action<T> f) { if (x != null) f(x); }
    }
}
