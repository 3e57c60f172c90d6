/*
 * Turns a club colour into a readable accent hex, brightness raised to at least 0.85 and
 * saturation capped at 0.75, and keeps it in Hex.
 */
using UnityEngine;

namespace CalmDark;

internal static class Accent {
    public static string? Hex;

    public static void Set(Color c) {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        if (v < 0.85f) v = 0.85f;   // dark colours vanish on the dark theme
        if (s > 0.75f) s = 0.75f;   // and neons glare
        var adj = Color.HSVToRGB(h, s, v);
        string hex = "#" + ColorUtility.ToHtmlStringRGB(adj);
        // Logs only when the adjusted hex differs from the stored one, so repeated calls with the
        // same colour stay quiet.
        if (hex != Hex) Plugin.L.LogInfo($"accent: club colour #{ColorUtility.ToHtmlStringRGB(c)} -> {hex}");
        Hex = hex;
    }
}
