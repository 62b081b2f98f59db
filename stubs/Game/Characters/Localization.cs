// Stand-in for the game (not the real game): translation of $tokens (Localization). Each $token in
// a text is replaced by the word registered for it; unknown tokens are left as they are.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization s_instance;
    private static readonly object s_lock = new object();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly string m_language = "English";

    public static Localization instance
    {
        get
        {
            lock (s_lock)
            {
                if (s_instance == null) s_instance = new Localization();
                return s_instance;
            }
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    // Registers the word for a token (given with or without its $).
    internal void AddWord(string key, string text)
    {
        lock (s_lock) m_translations[key.TrimStart('$')] = text;
    }

    internal void Clear()
    {
        lock (s_lock) m_translations.Clear();
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c != '$')
            {
                sb.Append(c);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            string word;
            bool known;
            lock (s_lock) known = m_translations.TryGetValue(key, out word);
            sb.Append(known ? word : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }
}
