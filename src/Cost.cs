/*
 * Sums call counts and elapsed milliseconds per label from stopwatches; Flush logs those sums at
 * most once per five seconds of unscaled time while debugging, then clears them, and otherwise
 * just discards them.
 */
using System.Diagnostics;
using UnityEngine;

namespace CalmDark;

internal static class Cost {
    public static Stopwatch Start() => Stopwatch.StartNew();
    public static void Add(string what, Stopwatch sw) {
        double ms = sw.Elapsed.TotalMilliseconds;
        // A missing label leaves c at its default (0, 0), so its first Add stores (1, ms).
        Acc.TryGetValue(what, out var c);
        Acc[what] = (c.n + 1, c.ms + ms);
    }

    public static void Flush() {
        if (!Plugin.Debug) { Acc.Clear(); return; }
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 5f;
        if (Acc.Count == 0) return;
        var parts = new List<string>();
        foreach (var kv in Acc) parts.Add($"{kv.Key} {kv.Value.n}x {kv.Value.ms:0.0}ms");
        Plugin.L.LogInfo("cost 5s: " + string.Join(", ", parts));
        Acc.Clear();
    }

    private static readonly Dictionary<string, (int n, double ms)> Acc = new();
    private static float _next;
}
