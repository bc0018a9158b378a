using System.Linq;

namespace PassiveTree
{
    internal static class WifeCritTier
    {
        /// <summary>True when the text holds any character of the Cyrillic block, U+0400 to U+04FF; null gives false.</summary>
        public static bool Cyrillic(string s) => s != null && s.Any(c => c >= '\u0400' && c <= '\u04FF');
    }
}
