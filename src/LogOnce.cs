using System.Collections.Generic;
using System.Diagnostics;

namespace PassiveTree
{
    /// <summary>
    /// Keeps a line that repeats at a cadence from filling the log.
    ///
    /// LogOnce.Say(tag, text) - writes the text, and then repeats it no more often than once per hour for as long as
    /// the text stays the same (a line that carries a changing number has a new text each time, so it is never
    /// suppressed by this).
    /// </summary>
    public static class LogOnce
    {
        private class Entry { public string Text; public int Repeats; public float At; }
        private static readonly Dictionary<string, Entry> seen = new Dictionary<string, Entry>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>How long an unchanged line stays quiet.</summary>
        private const float RemindSeconds = 3600f;

        /// <summary>Writes the line unless an identical one was already written for this tag less than
        /// RemindSeconds ago.</summary>
        public static void Say(string tag, string message, bool warning = false)
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            // A new tag starts with a null Text, so its first message is never treated as a
            // repeat.
            if (!seen.TryGetValue(tag, out var e)) seen[tag] = e = new Entry { At = now };
            if (e.Text == message)
            {
                // Once the reminder is due, the repeated line says how many times it was suppressed.
                e.Repeats++;
                // Repeats go up even for suppressed lines, so the reminder reports every repeat
                // since the last write.
                if (now - e.At < RemindSeconds) return;
                message += $" (повторяется, раз: {e.Repeats})";
            }
            else e.Repeats = 0;
            // The annotated reminder text is never stored, so the next identical raw message still
            // counts as a repeat.
            e.Text = message.Contains("(повторяется") ? e.Text : message;
            // Every write restarts the quiet period.
            e.At = now;
            string line = tag + " " + message;
            if (warning) Plugin.Log?.LogWarning(line); else Plugin.Log?.LogInfo(line);
        }

        /// <summary>
        /// After Forget, the next Say for the tag is written as if it were new.
        /// </summary>
        public static void Forget(string tag) => seen.Remove(tag);
    }
}
