/*
 * Reads live player data for an open player report from the game's binding system into a cached
 * `Values` object. `Read` finds a dropdown to get the binding subsystem and the report's
 * `BindingRoot` for the key, then binds callbacks on many property paths. The game answers those
 * callbacks later, filling fields as values arrive and calling `Dossier.LiveDirty` after each one.
 * The cache and bindings belong to one player at a time: asking for a different player first
 * unbinds everything. `Unlink` strips embedded encoded blobs from text before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark;

internal static class Live
{
    /// <summary>
    /// Player whose bindings are current; `Read` returns `_cache` while the same player is asked
    /// for, and null here forces a fresh bind.
    /// </summary>
    private static string? _for;
    /// <summary>
    /// Shared by both catch sites in `Read`, so only the first failure of either kind is logged.
    /// </summary>
    private static bool _warned;
    /// <summary>
    /// Last player for whom a debug "answering" line was logged, so that line appears once per
    /// player.
    /// </summary>
    private static string? _logged;
    private static Values _cache = new();
    /// <summary>
    /// Holds managed callbacks, their converted delegates and owner objects so they stay referenced
    /// while the game may still call them; `Read` trims the oldest half once it passes 2000.
    /// </summary>
    private static readonly List<object> Keep = [];
    /// <summary>
    /// Everything `Release` needs to unbind: subsystem, returned binding key and callback.
    /// </summary>
    private static readonly List<(Bindings b, Bindings.Key k, Bindings.ValueChangedCallback cb)> _bound = [];
    /// <summary>
    /// Marks where an encoded blob begins inside a text value; `Unlink` cuts from each match
    /// onward.
    /// </summary>
    private static readonly Regex LinkStart = new("[A-Za-z0-9+/]{2}AAACAxMTE");

    /// <summary>
    /// Returns immediately with an object whose fields start empty and are filled later by
    /// callbacks. Null for a null player, when the dropdown or `BindingRoot` is not found, or on
    /// any exception.
    /// </summary>
    public static Values? Read(VisualElement safe, string player)
    {
        if (player == null) return null;
        if (player == _for) return _cache;
        // Unbinds the previous player's callbacks before binding new ones, so late answers cannot
        // write into a Values object that is no longer current; his cache is forgotten with them.
        Release();
        // Cleared so that a failed lookup below leaves no player marked current and the next call
        // retries.
        _for = null;
        try
        {
            // The binding subsystem comes from the first `SIDropdown` found under `safe`; the
            // `PlayerReport`'s `BindingRoot` supplies the key every path is resolved against.
            var dropdown = PitchStore.Find(safe, e => e.TryCast<SIDropdown>() != null, 60)?.TryCast<SIDropdown>();
            Bindings? sb = dropdown?.m_bindingSubsystem;
            var report = Faces.Up(safe, e => e.name == "PlayerReport", 20);
            var root = report == null ? null : PitchStore.Find(report, e => e.name == "BindingRoot", 3)?.TryCast<BindingRoot>();
            if (sb == null || root == null) return null;

            // `_for` is set before any binding because the debug log in `Ask` reads it when
            // answers arrive.
            var v = new Values { Read = true };
            _for = player;
            _cache = v;
            if (Keep.Count > 2000) Keep.RemoveRange(0, 1000);
            var key = root.Key;
            // A range is stored only when both `MinValue` and `MaxValue` are present; otherwise
            // the -1 defaults and false answered flag remain.
            Ask(sb, key, "Player.ScoutCurrentAbilityStarRange", f =>
            {
                if (f.TryGetValue("MinValue", out var lo) && f.TryGetValue("MaxValue", out var hi))
                    (v.CaMin, v.CaMax, v.CaAnswered) = (lo, hi, true);
            });
            Ask(sb, key, "Player.ScoutPotentialAbilityStarRange", f =>
            {
                if (f.TryGetValue("MinValue", out var lo) && f.TryGetValue("MaxValue", out var hi))
                    (v.PaMin, v.PaMax, v.PaAnswered) = (lo, hi, true);
            });
            // Each name becomes a path, e.g. "Goals" binds "Player.GoalsPer90", and its
            // `PropertyValue` is stored under "Goals".
            foreach (var name in Per90Names)
            {
                Ask(sb, key, "Player." + name + "Per90", f =>
                {
                    if (f.TryGetValue("PropertyValue", out var pv)) v.Per90[name] = pv;
                });
            }
            AskRaw(sb, key, "Player.Personality", false, tv =>
            {
                var t = tv?.AsString();
                // Kept only if readable, not starting with "FM." or "SI.", and not a bare integer.
                if (Readable(t) && !t.StartsWith("FM.") && !t.StartsWith("SI.") && !int.TryParse(t, out _)) v.Personality = t;
            });
            // An integer answer over 100 becomes e.g. "183 cm"; integers of 100 or less are
            // dropped, and non-numeric text is kept only if readable and containing "cm".
            AskRaw(sb, key, "Player.Height", false, tv => { var t = tv?.AsString(); if (!int.TryParse(t, out var cm)) { if (Readable(t) && t.Contains("cm")) v.Height = t; } else if (cm > 100) v.Height = cm + " cm"; });
            // The trait list is cleared and rebuilt on each answer, with the same prefix and
            // readability filter as personality.
            AskRaw(sb, key, "Player.PlayerTraits", false, tv =>
            {
                var l = tv?.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                if (l == null) return;
                v.Traits.Clear();
                for (var i = 0; i < l.Count; i++)
                {
                    var id = l[i]?.AsString();
                    if (Readable(id) && !id.StartsWith("FM.") && !id.StartsWith("SI.")) v.Traits.Add(id);
                }
                if (Plugin.Debug) Plugin.L.LogInfo($"dossier: traits by binding: {l.Count} ({string.Join(", ", v.Traits)})");
            });
            // Each attribute record is keyed by its resolved name and yields a `PropertyValue`
            // score and a `DisplayValue`. Entries without a parsable score are skipped, and the
            // display falls back to the name. `SpiderAnswered` is set even when nothing was kept.
            AskRaw(sb, key, "Player.SpiderChartAttributes", false, tv =>
            {
                var rec = tv?.Get()?.TryCast<Record>();
                if (rec == null) return;
                v.Spider.Clear();
                foreach (var kv in rec)
                {
                    var n = Name(kv.Key);
                    var attr = kv.Value?.Get()?.TryCast<Record>();
                    if (n == null || attr == null) continue;
                    var score = float.NaN;
                    string? display = null;
                    foreach (var axis in attr)
                    {
                        var an = Name(axis.Key);
                        var s = axis.Value?.AsString();
                        if (an == "PropertyValue") score = F(s);
                        else if (an == "DisplayValue") display = s;
                    }
                    if (!float.IsNaN(score)) v.Spider[n] = (display ?? n, score);
                }
                v.SpiderAnswered = true;
            });
            AskCoach(sb, key, v.Coach);
            // Scouted is true only for a non-null value whose text is exactly "True"; any answer
            // marks it answered.
            AskRaw(sb, key, "Player.PlayerReportForContextTeam.HasScoutedInfo", false, tv => { v.Scouted = tv is { IsNull: false } && tv.AsString() == "True"; v.ScoutedAnswered = true; });
            // Separate try so a failure in the radar setup still returns `v` with the other
            // bindings in place.
            try
            {
                // Creates a child key "calmdark" under the report key and aliases
                // "teamrequestingreport" there to "human.Team". The two lowercase paths below are
                // then bound within that child's scope.
                var teamPath = Il2CppSystem.MemoryExtensions.AsSpan("human.Team");
                var team = Bindings.MakeKey(ref teamPath);
                var childName = Il2CppSystem.MemoryExtensions.AsSpan("calmdark");
                var childKey = BindingUtils.CreateUniqueChild(sb, key, childName, default);
                var alias = Il2CppSystem.MemoryExtensions.AsSpan("teamrequestingreport");
                sb.SetAlias(ref childKey, ref alias, team, default);
                // Each answer replaces the radar list with at most one radar; `RadarAnswered` is
                // set even when `ReadRadar` returned null.
                AskRaw(sb, childKey, "player.AnalysisVisualisations.DefaultObservation", true, tv => { var r = ReadRadar(tv?.Get()?.TryCast<Record>(), v); v.Radars.Clear(); if (r != null) v.Radars.Add(r); v.RadarAnswered = true; });
                AskRaw(sb, childKey, "player.AnalysisVisualisations.DefaultObservation.Competition.Name", true, tv => { var c = tv?.AsString(); if (Readable(c)) v.Competition = c; });
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Plugin.L.LogWarning($"dossier: FM radar not read: {e.Message}"); }
            }
            return v;
        }
        catch (Exception e)
        {
            if (!_warned) { _warned = true; Plugin.L.LogWarning($"dossier: FM data not read: {e.Message}"); }
            return null;
        }
    }

    /// <summary>
    /// Binds one path whose value is expected to be a `Record`, and hands the sink its numeric
    /// fields via `Fields`. Non-record answers are ignored, and exceptions inside the callback are
    /// swallowed.
    /// </summary>
    private static void Ask(Bindings b, Bindings.Key key, string path, Action<Dictionary<string, float>> sink)
    {
        Action<Bindings.Key, TypedValue> callback = (_, tv) =>
        {
            try
            {
                var rec = tv?.Get()?.TryCast<Record>();
                if (rec != null)
                {
                    sink(Fields(rec));
                    Dossier.LiveDirty();
                    if (Plugin.Debug && _logged != _for) { _logged = _for; Plugin.L.LogInfo($"dossier: FM data answering for {_for} ({path})"); }
                }
            }
            catch { }
        };
        // The managed delegate is converted to the game's callback type; both are kept in `Keep`
        // along with the owner passed to `Bind`.
        var cb = DelegateSupport.ConvertDelegate<Bindings.ValueChangedCallback>(callback);
        Keep.Add(callback);
        Keep.Add(cb);
        var aKey = key;
        var aPath = Il2CppSystem.MemoryExtensions.AsSpan(path);
        Il2CppSystem.Object owner = new(); Keep.Add(owner);
        // The key returned by `Bind`, not the input key, is what `Release` later passes to
        // `Unbind`.
        var k = b.Bind(ref aKey, ref aPath, owner, cb);
        _bound.Add((b, k, cb));
    }

    /// <summary>
    /// Unbinds every recorded callback and ignores individual failures. `Keep` is not cleared here,
    /// only trimmed in `Read`.
    /// </summary>
    private static void Release()
    {
        foreach (var (b, k, cb) in _bound)
            try { var kk = k; b.Unbind(ref kk, cb); } catch { }
        _bound.Clear();
    }

    /// <summary>
    /// Like `Ask` but passes the raw `TypedValue` to the sink. With `within` it binds through
    /// `TryBindWithinScope` and records the binding only when that succeeds.
    /// </summary>
    private static void AskRaw(Bindings b, Bindings.Key key, string path, bool within, Action<TypedValue?> sink)
    {
        Action<Bindings.Key, TypedValue> callback = (_, tv) => { try { sink(tv); Dossier.LiveDirty(); } catch { } };
        var cb = DelegateSupport.ConvertDelegate<Bindings.ValueChangedCallback>(callback);
        Keep.Add(callback);
        Keep.Add(cb);
        var aKey = key;
        var aPath = Il2CppSystem.MemoryExtensions.AsSpan(path);
        Il2CppSystem.Object owner = new(); Keep.Add(owner);
        Bindings.Key scKey = default;
        if (within)
        {
            if (BindingUtils.TryBindWithinScope(b, ref aKey, ref aPath, owner, cb, ref scKey))
                _bound.Add((b, scKey, cb));
        }
        else _bound.Add((b, b.Bind(ref aKey, ref aPath, owner, cb), cb));
    }

    /// <summary>
    /// Rejects null or empty text, text of 60 or more characters, and any run of 16+
    /// base64-alphabet characters; e.g. "Internationalisation" (20 letters, no spaces) is rejected.
    /// </summary>
    internal static bool Readable(string? t) =>
        !string.IsNullOrEmpty(t) && t.Length < 60 && !Regex.IsMatch(t, "[A-Za-z0-9+/=]{16,}");

    /// <summary>
    /// Resolves a record key to its property name; any exception yields null, which callers treat
    /// as "skip".
    /// </summary>
    private static string? Name(uint key)
    {
        try { return IdentifierUtils.GetName<PropertyID>(new PropertyID(key)); }
        catch { return null; }
    }

    /// <summary>
    /// Invariant culture, so "12.5" gives 12.5 while "1,5" fails and gives NaN.
    /// </summary>
    private static float F(string? s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN;

    /// <summary>
    /// Maps `GraphType` to the title, `TimeFrame` and `PerformanceSummary` to `v` (first value
    /// wins), and `DataPointList` entries to points. `RadarTime` and `RadarNote` are written to `v`
    /// even if the radar is then discarded for having fewer than 3 points.
    /// </summary>
    private static Radar? ReadRadar(Record? rec, Values v)
    {
        if (rec == null) return null;
        var radar = new Radar();
        foreach (var kv in rec)
        {
            var n = Name(kv.Key);
            if (n == "GraphType")
            {
                radar.Title = kv.Value?.AsString();
            }
            else if (n == "TimeFrame")
            {
                var t = kv.Value?.AsString();
                if (Readable(t)) v.RadarTime ??= t;
            }
            else if (n == "PerformanceSummary")
            {
                var t = kv.Value?.AsString();
                // A summary is accepted only if it contains a space.
                if (t != null && t.Contains(" ")) v.RadarNote ??= t;
            }
            else if (n == "DataPointList")
            {
                var list = kv.Value?.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                if (list == null) continue;
                for (var i = 0; i < list.Count; i++)
                {
                    var pr = list[i]?.Get()?.TryCast<Record>();
                    if (pr == null) continue;
                    var point = new Point();
                    // In debug mode every field of each point is logged, with unresolved keys
                    // shown as "#" plus the number.
                    var dump = Plugin.Debug ? new StringBuilder() : null;
                    foreach (var field in pr)
                    {
                        var s = field.Value?.AsString();
                        dump?.Append(Name(field.Key) ?? $"#{field.Key}").Append('=').Append(s).Append("; ");
                        switch (Name(field.Key))
                        {
                            case "StatNameLabel": point.Label = s; break;
                            case "StatNameLabelShort": point.Short = s; break;
                            case "IsNegativeVariableType": point.Negative = s == "True"; break;
                            case "SubjectStatValue": point.Value = F(s); break;
                            case "MinStatValue": point.Min = F(s); break;
                            case "MaxStatValue": point.Max = F(s); break;
                            case "ComparisonStatValue": point.Average = F(s); break;
                        }
                    }
                    if (dump != null) Plugin.L.LogInfo($"pizza point: {dump}");
                    // Points without a label are dropped, and they count against the 3-point
                    // minimum.
                    if (point.Label != null) radar.Points.Add(point);
                }
            }
        }
        return radar.Points.Count < 3 ? null : radar;
    }

    /// <summary>
    /// Reads radars from the `ObservationData` field of each record in a list, adding only radars
    /// whose title is not already present.
    /// </summary>
    private static void ReadList(TypedValue? tv, Values v)
    {
        var list = tv?.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
        if (list == null) return;
        for (var i = 0; i < list.Count; i++)
        {
            var rec = list[i]?.Get()?.TryCast<Record>();
            if (rec == null) continue;
            foreach (var kv in rec)
            {
                if (Name(kv.Key) != "ObservationData") continue;
                var r = ReadRadar(kv.Value?.Get()?.TryCast<Record>(), v);
                if (r != null && !v.Radars.Exists(x => x.Title == r.Title)) v.Radars.Add(r);
            }
        }
    }

    /// <summary>
    /// Binds the coach report paths under "Player.ClubCoachReport" into `r`, using the local
    /// helpers `Text` and `Items` for string and list fields.
    /// </summary>
    private static void AskCoach(Bindings b, Bindings.Key key, Report r)
    {
        AskRaw(b, key, "Player.ClubCoachReport.HasScoutedInfo", false, tv => { r.Scouted = tv is { IsNull: false } && tv.AsString() == "True"; r.Answered = true; });
        Text("ScoutedReportBasicInfo.ReportProvider.Name", t => r.Author = t);
        Text("ScoutedReportBasicInfo.ReportProvider.JobString", t => r.Job = t);
        // The exact string "1/1/1900" is stored as null rather than as a date.
        Text("ScoutedReportBasicInfo.DateCreated", t => r.Date = t == "1/1/1900" ? null : t);
        Text("ScoutedGradeInfo.GradeString", t => r.Grade = t);
        Text("ScoutedCurrentAbilityInfo.ShortString", t => r.Ability = t);
        Text("ScoutedPotentialAbilityInfo.ShortString", t => r.Potential = t);
        Text("BestRoleForPosition", t => r.BestRole = t);
        // Position comes from the record's `DisplayValue`; blank text gives null, and if several
        // keys resolve to that name the last wins.
        AskRaw(b, key, "Player.ClubCoachReport.ReportSelectedPosition", false, tv =>
        {
            var rec = tv?.Get()?.TryCast<Record>();
            if (rec == null) return;
            foreach (var kv in rec)
            {
                if (Name(kv.Key) != "DisplayValue") continue;
                var d = kv.Value?.AsString();
                r.Position = string.IsNullOrWhiteSpace(d) ? null : d;
            }
        });
        Items("ScoutedProConsList.ProsList", r.Pros);
        Items("ScoutedProConsList.ConsList", r.Cons);

        // Strips blobs with `Unlink`, then stores null for blank results.
        void Text(string path, Action<string?> set) =>
            AskRaw(b, key, "Player.ClubCoachReport." + path, false, tv =>
            {
                var t = Unlink(tv?.AsString());
                set(string.IsNullOrWhiteSpace(t) ? null : t);
            });

        // Clears and refills the list on each answer. `Id` stays -1 when missing or non-numeric,
        // and an item is kept if either its short or long text is non-blank.
        void Items(string path, List<Item> into) =>
            AskRaw(b, key, "Player.ClubCoachReport." + path, false, tv =>
            {
                var list = tv?.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                if (list == null) return;
                into.Clear();
                for (var i = 0; i < list.Count; i++)
                {
                    var rec = list[i]?.Get()?.TryCast<Record>();
                    if (rec == null) continue;
                    var item = new Item { Id = -1 };
                    foreach (var kv in rec)
                    {
                        var n = Name(kv.Key);
                        var s = kv.Value?.AsString();
                        if (n == "ProConsID" && int.TryParse(s, out var id)) item.Id = id;
                        else if (n == "ProConsShortString") item.Short = Unlink(s);
                        else if (n == "ProConsLongString") item.Long = Unlink(s);
                    }
                    if (!string.IsNullOrWhiteSpace(item.Short) || !string.IsNullOrWhiteSpace(item.Long)) into.Add(item);
                }
            });
    }

    /// <summary>
    /// Removes up to 8 blobs, one per pass, each starting at a `LinkStart` match, then collapses
    /// whitespace runs to one space and trims. Returns null or empty input unchanged.
    /// </summary>
    internal static string? Unlink(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        for (var pass = 0; pass < 8; pass++)
        {
            var m = LinkStart.Match(s);
            if (!m.Success) break;
            var start = m.Index;
            var end = -1;
            // The candidate grows in 4-character steps from 8 characters, matching base64 groups,
            // and stops at the first character outside the base64 alphabet.
            for (var e = start + 8; e <= s.Length; e += 4)
            {
                var chunk = s.Substring(start, e - start);
                if (!Regex.IsMatch(chunk, "^[A-Za-z0-9+/]*={0,2}$")) break;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(chunk); }
                catch { continue; }
                // The end is accepted when a byte equal to 26 is followed by an Int32 length that
                // reaches exactly the end. E.g. with 20 decoded bytes, a marker at index 10
                // holding length 5 gives 10+5+5=20.
                for (var h = bytes.Length - 6; h >= 0; h--)
                {
                    if (bytes[h] == 26 && h + 5 <= bytes.Length && h + 5 + BitConverter.ToInt32(bytes, h + 1) == bytes.Length)
                    {
                        end = e;
                        break;
                    }
                }
                if (end > 0) break;
            }
            // Without a decoded end, the cut runs to the first '=' run after the start; with no
            // '=' at all, the loop stops and the text is left as it is.
            if (end < 0)
            {
                var eq = s.IndexOf('=', start);
                end = eq > 0 ? eq + 1 : start;
                if (end == start) break;
                while (end < s.Length && s[end] == '=') end++;
            }
            s = s.Remove(start, end - start);
        }
        return Regex.Replace(s, "\\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Maps resolved property names to numbers, skipping unresolvable keys and non-numeric values;
    /// a repeated name keeps the last value.
    /// </summary>
    private static Dictionary<string, float> Fields(Record rec)
    {
        var result = new Dictionary<string, float>();
        foreach (var kv in rec)
        {
            string? n;
            try { n = IdentifierUtils.GetName<PropertyID>(new PropertyID(kv.Key)); }
            catch { continue; }
            if (n != null && kv.Value != null && float.TryParse(kv.Value.AsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                result[n] = f;
        }
        return result;
    }

    /// <summary>
    /// Stat names used to build the per-90 paths in `Read`; they are also the keys of
    /// `Values.Per90`.
    /// </summary>
    public static readonly string[]
            Per90Names = ["Goals", "ExpectedGoals", "Shots", "ShotsOnTarget", "DribblesMade",
                              "Assists", "ExpectedAssists", "KeyPasses", "ChancesCreated",
                              "ProgressivePasses", "PassCompleted", "CrossesCompleted",
                              "PossessionWon", "Interceptions", "PressuresCompleted",
                              "KeyHeaders", "HeadersCompleted", "Blocks", "Clearances",
                              "PossessionLost", "DistanceRan", "Sprints", "TotalSaves", "Conceded"];

    /// <summary>
    /// Filled incrementally by callbacks. Ability ranges stay -1 until answered, and the
    /// `...Answered` flags separate "no answer yet" from an empty answer.
    /// </summary>
    internal sealed class Values
    {
        public bool Read;
        public float CaMin = -1, CaMax = -1, PaMin = -1, PaMax = -1;
        public bool CaAnswered, PaAnswered, Scouted, ScoutedAnswered, RadarAnswered;
        public string? RadarTime, RadarNote;
        public string? Competition;
        public readonly List<Radar> Radars = [];
        public readonly Dictionary<string, float> Per90 = [];
        public string? Personality, Height;
        public readonly List<string> Traits = [];
        public bool SpiderAnswered;
        public readonly Dictionary<string, (string Display, float Score)> Spider = [];
        public readonly Report Coach = new();
    }

    /// <summary>
    /// `Id` is -1 when the record had no parsable ID.
    /// </summary>
    internal sealed class Item { public int Id; public string? Short, Long; }

    /// <summary>
    /// Coach report fields; `Answered` is set by the `HasScoutedInfo` answer only.
    /// </summary>
    internal sealed class Report
    {
        public bool Answered, Scouted;
        public string? Author, Job, Date, Grade, Ability, Potential, BestRole, Position;
        public readonly List<Item> Pros = [], Cons = [];
    }

    /// <summary>
    /// `ReadRadar` returns a radar only when it has at least 3 points.
    /// </summary>
    internal sealed class Radar
    {
        public string? Title;
        public readonly List<Point> Points = [];
    }

    /// <summary>
    /// `Negative` is true only for the text "True"; numeric fields are NaN when their text failed
    /// to parse.
    /// </summary>
    internal sealed class Point
    {
        public string? Label, Short;
        public bool Negative;
        public float Value, Min, Max, Average;
    }
}
