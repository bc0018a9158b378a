using System.Text;

namespace PassiveTree
{
    /// <summary>
    /// The tree's own wording (node categories and the words of the search text): each English
    /// text has a translation key "cat.&lt;slug&gt;.u", its words lower-cased and joined by dashes.
    /// </summary>
    public static class TreeWords
    {
        /// <summary>"Triggered Skills" gives "cat.triggered-skills.u".</summary>
        public static string Key(string text)
        {
            var sb = new StringBuilder("cat.");
            bool dash = false;
            foreach (char ch in text.Trim())
            {
                if (char.IsLetterOrDigit(ch)) { if (dash && sb.Length > 4) sb.Append('-'); sb.Append(char.ToLowerInvariant(ch)); dash = false; }
                else dash = true;
            }
            return sb.Append(".u").ToString();
        }

        /// <summary>The text as the current language says it; the English text when no translation is known.</summary>
        public static string Say(string text) => string.IsNullOrEmpty(text) ? text : L.Id(Key(text), text);
    }
}
