// Stand-in for the game's Localization class (host): the selected language and a table that replaces $tokens in text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    static Localization s_instance;
    static readonly Regex s_token = new Regex(@"\$[\w.]+");
    public static Localization instance => s_instance ??= new Localization();

    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) { m_language = language; }
    public void AddWord(string key, string text) { m_translations[key.TrimStart('$')] = text; }

    // Each known $token is replaced by its text; unknown tokens stay as written.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}
