// Stand-in for the game's Localization (the English word table behind "$token" texts) and its
// Localize component (localizes the text it sits on when it wakes).
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>The word table: "$token" in a text becomes its word; an unknown token comes back as "[token]".</summary>
public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Null until <see cref="Initialize"/> runs.</summary>
    public static Localization instance => m_instance;

    /// <summary>Creates the instance (once), loaded with the few vanilla words the code relies on.</summary>
    public static void Initialize()
    {
        if (m_instance != null) return;
        m_instance = new Localization();
        m_instance.AddWord("KEY_Use", "E");
        m_instance.AddWord("KEY_TabLeft", "LB");
        m_instance.AddWord("KEY_TabRight", "RB");
        m_instance.AddWord("KEY_ButtonA", "A");
        m_instance.AddWord("KEY_ButtonB", "B");
        m_instance.AddWord("KEY_ButtonX", "X");
        m_instance.AddWord("KEY_ButtonY", "Y");
        m_instance.AddWord("msg_missingrequirement", "Missing requirements");
        m_instance.AddWord("msg_cantremovenow", "Can't remove this now");
        m_instance.AddWord("inventory_takeall", "Take all");
        m_instance.AddWord("inventory_stackall", "Place stacks");
        string[] biomes = { "meadows", "Meadows", "blackforest", "Black Forest", "swamp", "Swamp", "mountain", "Mountains",
            "plains", "Plains", "mistlands", "Mistlands", "ashlands", "Ashlands", "deepnorth", "Deep North" };
        for (int i = 0; i < biomes.Length; i += 2) m_instance.AddWord("biome_" + biomes[i], biomes[i + 1]);
    }

    /// <summary>Registers (or replaces) a word; the key is the token without its "$".</summary>
    public void AddWord(string key, string text)
    {
        if (string.IsNullOrEmpty(key)) return;
        m_translations[key.StartsWith("$") ? key.Substring(1) : key] = text ?? "";
    }

    /// <summary>Replaces every "$token" ("$" then letters, digits, '_') with its word, as it is (not scanned again);
    /// "$1".."$n" placeholders are kept for the caller to fill.</summary>
    public string Localize(string text) => Replace(text, null);

    /// <summary>Localizes <paramref name="text"/>, then fills its "$1".."$n" with <paramref name="words"/>.</summary>
    public string Localize(string text, params string[] words) => Replace(Replace(text, null), words ?? new string[0]);

    /// <summary>One left-to-right pass: with <paramref name="words"/> null it translates tokens, otherwise it fills
    /// the numbered ones it has a word for. Inserted text is never scanned again.</summary>
    private string Replace(string text, string[] words)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var sb = new StringBuilder(text.Length + 16);
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            while (text[i] == '$' && end < text.Length && IsWordChar(text[end])) end++;
            if (end == i + 1) { sb.Append(text[i]); i++; continue; }
            string token = text.Substring(i + 1, end - i - 1);
            bool number = int.TryParse(token, out int n);
            if (words != null) sb.Append(number && n >= 1 && n <= words.Length ? words[n - 1] : text.Substring(i, end - i));
            else if (m_translations.TryGetValue(token, out string word)) sb.Append(word);
            else sb.Append(number ? text.Substring(i, end - i) : "[" + token + "]");
            i = end;
        }
        return sb.ToString();
    }

    private static bool IsWordChar(char c) => c == '_' || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
}

/// <summary>Localizes the TMP text on its object once, when it wakes.</summary>
public class Localize : MonoBehaviour
{
    private void Awake()
    {
        var text = GetComponent<TMP_Text>();
        if (text != null && Localization.instance != null) text.text = Localization.instance.Localize(text.text);
    }
}
