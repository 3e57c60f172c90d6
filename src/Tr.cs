using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace CalmDark;

/// <summary>
/// The dossier speaks the player's language, or not. Knowing which comes from the game itself: FM
/// already renders every label of the pages in that language, so the first render tells us. A word is
/// translated only when it is one of those headings, in its own case; a value it does not know about
/// is left exactly as it was.
/// </summary>
internal static class Tr
{
    /// <summary>FM's own language name when it is not English (the game's display names), else null.</summary>
    public static string Lang;

    /// <summary>English to the display name, for this language; null when the game is in English.</summary>
    private static Dictionary<string, string> _w;

    /// <summary>Set when the detected language changes.</summary>
    public static bool Changed;

    public static bool English => _w == null;

    public static string Key(string s) => Regex.Replace((s ?? "").Replace('İ', 'i'), "\\s+", " ").Trim().ToLowerInvariant().Replace("̇", "");

    /// <summary>
    /// Which language FM renders, from the headings and section names it puts on a dossier. The
    /// winner is the dictionary that recognises the most of them; a tie goes to English.
    /// </summary>
    public static bool Detect(IEnumerable<string> seen)
    {
        var strs = seen.Where(s => !string.IsNullOrEmpty(s)).Select(Key).Distinct().ToList();
        // At least two distinct non-empty strings are needed before any guess is made.
        if (strs.Count < 2) return false;
        string best = null; int bestN = 0;
        foreach (var kv in DossierText.Anchors)
        {
            int n = strs.Count(kv.Value.Contains);
            // English takes a tie only when it recognises at least one heading. A later language
            // replaces an earlier one only by scoring strictly higher.
            if (n > bestN || (n == bestN && n > 0 && kv.Key == "English")) { best = kv.Key; bestN = n; }
        }
        // A winner with fewer than two matches is treated as too little evidence, and the current
        // language is kept.
        if (best == null || bestN < 2) return false;
        string lang = best == "English" ? null : best;
        if (lang == Lang) return false;
        Lang = lang; Changed = true;
        // If a detected language has no word table, _w stays null, and translation behaves as it
        // does for English.
        _w = lang == null ? null : (DossierText.Words.TryGetValue(lang, out var d) ? d : null);
        Plugin.L.LogInfo($"dossier: FM's language is {best} ({bestN} of {strs.Count} headings)");
        return true;
    }

    /// <summary>The display form of a known heading or label; anything else unchanged.</summary>
    public static string T(string display, string src = null)
        => _w != null && display != null && _w.TryGetValue(src ?? display, out var t) ? (IsUpper(display) ? Up(t) : t) : display;

    /// <summary>A label FM itself authors (a Name field, etc.), in the player's language.</summary>
    public static string Fm(string english, string fm)
        => _w != null && !string.IsNullOrEmpty(fm) ? (IsUpper(english) ? Up(fm) : fm) : english;

    /// <summary>
    /// Turkish needs dotted i to become dotted capital I, which invariant uppercasing would not
    /// produce.
    /// </summary>
    public static string Up(string s) => Lang == "Türkçe" ? s.Replace('i', 'İ').ToUpperInvariant() : s.ToUpperInvariant();

    /// <summary>
    /// Strings without letters never count as uppercase, so digits and symbols keep the case of
    /// their translation.
    /// </summary>
    private static bool IsUpper(string s) => s.Any(char.IsLetter) && s == s.ToUpperInvariant();

    /// <summary>An age (or a tenure) in the game's own units, as FM is showing it: e.g. 33y 9m.</summary>
    public static string Ym(int y, int mo)
    {
        string ys = "y", ms = "m";
        if (_w != null)
        {
            // The unit letter is the first letter of the translated word, lowercased. For example,
            // in Deutsch (Jahr, Monat) 33 years and 9 months gives "33j 9m".
            if (_w.TryGetValue("Year", out var yk) && yk.Length > 0) ys = yk.Substring(0, 1).ToLowerInvariant();
            if (_w.TryGetValue("Month", out var mk) && mk.Length > 0) ms = mk.Substring(0, 1).ToLowerInvariant();
        }
        // A zero year shows only months, such as "5m". A zero month shows only years, and 0 years
        // 0 months gives "0m".
        return y != 0 ? (mo != 0 ? $"{y}{ys} {mo}{ms}" : $"{y}{ys}") : $"{mo}{ms}";
    }

    /// <summary>"3/10" as a phrase: in English "3 of 10 yellows", otherwise the tally and the translated heading.</summary>
    public static string Yellows(string tally)
    {
        var p = tally.Split('/');
        // The English branch needs a "/" in tally, otherwise p[1] is out of range.
        return _w != null ? tally + " " + T("Yellow Cards") : p[0] + " of " + p[1] + " yellows";
    }
}
