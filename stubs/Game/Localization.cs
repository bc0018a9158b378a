// Stand-in for the host game: Localization, which turns $tokens into the words added for them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

public class Localization
{
    public class LocalizationFile
    {
        public string text = "";
    }

    public class LocalizationSettings
    {
        public List<LocalizationFile> Localizations = new List<LocalizationFile>();
    }

    public class WordCache
    {
        private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
        public void EvictAll() => m_words.Clear();
    }

    public static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    public WordCache m_cache = new WordCache();
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    private static readonly Regex s_token = new Regex(@"\$([\w\.\-]+)");

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }

    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);

    public IEnumerable<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        string line;
        while ((line = reader.ReadLine()) != null) yield return new List<string>(line.Split(','));
    }

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    /// <summary>
    /// SetupLanguage here only records the name and reports success; the game loads that language's
    /// word table.
    /// </summary>
    public bool SetupLanguage(string language) { m_language = language; return true; }
    /// <summary>
    /// Only the current language is listed here, unlike the game, which lists every language it
    /// ships.
    /// </summary>
    public List<string> GetLanguages() => new List<string> { m_language };
    public string GetBoundKeyString(string bindingName, bool emptyStringOnMissing = false) => emptyStringOnMissing ? "" : bindingName;
}
