/*
 * A Harmony prefix on MessageHud.ShowMessage swaps each center message's text for the result of
 * Lines, which re-joins space-separated words with newlines once a line's tag-free character count
 * would pass MaxLine.
 */
using System.Text;
using HarmonyLib;

namespace PassiveTree.UI
{
    // Wraps long center-screen messages into several lines so they stay
    // readable. Short single-line messages and messages that already
    // contain a line break pass through unchanged.
    public static class CenterMessageWrap
    {
        public const int MaxLine = 52;

        // Greedy word wrap: text that is empty, no longer than maxLine or
        // already multi-line is returned unchanged; otherwise words are
        // joined until the visible line would exceed maxLine, and a word
        // that alone is too long is emitted on its own line, unbroken.
        // Rich-text tags do not count towards the visible length.
        public static string Lines(string text, int maxLine = MaxLine)
        {
            // The length check uses raw length including tags, so a tagged message over 52
            // characters still goes through the loop and may come back as one line.
            if (string.IsNullOrEmpty(text) || text.Length <= maxLine
                || text.IndexOf('\n') >= 0) return text;
            var outp = new StringBuilder(text.Length + 8);
            int cur = 0;
            foreach (var word in text.Split(' '))
            {
                // visible chars ≈ total − markup length
                int vis = 0; bool inTag = false;
                foreach (var ch in word)
                {
                    if (ch == '<') inTag = true;
                    else if (ch == '>') inTag = false;
                    else if (!inTag) vis++;
                }
                // The cur > 0 guard stops a leading newline before the first word; for example,
                // cur 50 plus a space plus a 3-character word gives 54, so a break is inserted.
                if (cur > 0 && cur + 1 + vis > maxLine)
                { outp.Append('\n'); cur = 0; }
                else if (cur > 0) { outp.Append(' '); cur++; }
                outp.Append(word); cur += vis;
            }
            return outp.ToString();
        }

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
        private static class Wrap
        {
            // Only center messages are wrapped; everything else flows
            // through unchanged.
            private static void Prefix(MessageHud.MessageType type, ref string text)
            {
                if (type != MessageHud.MessageType.Center) return;
                // Assigning through ref replaces the text that the original ShowMessage then
                // displays.
                text = Lines(text, MaxLine);
            }
        }
    }
}
