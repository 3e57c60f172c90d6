using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine.UIElements;

namespace CalmDark;

/// <summary>The verdict layer. verdicts.json says which players are ours and what the
/// verdict on each player is. panel.json holds the depth chart and the curated squad
/// notes that the dossier's squad row shows. Both files are re-read only when their
/// modification time changes.</summary>
internal static class Verdict
{
    internal sealed class Entry
    {
        public string Name, Club, Label, Profile, Reason, Fee;
        public int? Rank;
    }

    private static DateTime _mtime;
    private static Dictionary<string, Entry> _players = new();
    private static HashSet<string> _ours = new();
    private static bool _warned;

    /// <summary>True once verdicts.json has been read; false while the file is missing.</summary>
    public static bool Loaded;

    /// <summary>The squad lines per uid, cleared on every reload of panel.json.</summary>
    private static readonly Dictionary<string, (string first, string also)> _squad = new();
    private static DateTime _pmtime;

    private static string FilePath =>
        Path.Combine(BepInEx.Paths.PluginPath, "FMDofProbe", "verdicts.json");

    /// <summary>Reloads verdicts.json when the file's mtime moves.</summary>
    public static void Refresh()
    {
        try
        {
            var path = FilePath;
            // A missing file clears Loaded and _mtime, so a file restored with the same write time
            // is read again.
            if (!File.Exists(path)) { Loaded = false; _mtime = default; return; }
            var m = File.GetLastWriteTimeUtc(path);
            if (m == _mtime) return;
            // The mtime is stored before parsing, so a file that fails to parse is not re-read
            // until it is written again; the last good data and Loaded stay as they were.
            _mtime = m;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // "ours": { "<uuid>": ... }: the players on our own list
            var ours = new HashSet<string>();
            if (root.TryGetProperty("ours", out var o) && o.ValueKind == JsonValueKind.Object)
                foreach (var p in o.EnumerateObject()) ours.Add(p.Name);

            // "players": { "<uuid>": { name, club, label, profile, reason, fee, rank } }
            var players = new Dictionary<string, Entry>();
            if (root.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Object)
                foreach (var p in pl.EnumerateObject())
                {
                    var e = p.Value;
                    players[p.Name] = new Entry
                    {
                        Name = Str(e, "name"), Club = Str(e, "club"), Label = Str(e, "label"),
                        Profile = Str(e, "profile"), Reason = Str(e, "reason"), Fee = Str(e, "fee"),
                        Rank = e.TryGetProperty("rank", out var rn) && rn.TryGetInt32(out var iv) ? iv : null
                    };
                }

            _ours = ours;
            _players = players;   // swapped whole, so a half-read never shows
            Loaded = true;
        }
        catch (Exception ex)
        {
            // _warned is shared with panel.json, so only the first failure of either file is
            // logged.
            if (!_warned) { _warned = true; Plugin.L.LogWarning($"dossier: verdicts.json not read: {ex.Message}"); }
        }
    }

    /// <summary>Reloads panel.json when its mtime moves. _squad is mutated in place,
    /// never reassigned.</summary>
    private static void RefreshPanel()
    {
        string S(JsonElement e, string k) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        try
        {
            var path = System.IO.Path.Combine(BepInEx.Paths.PluginPath, "FMDofProbe", "panel.json");
            // A missing panel.json empties the squad lines on every call and clears _pmtime.
            if (!System.IO.File.Exists(path)) { _squad.Clear(); _pmtime = default; return; }
            var m = System.IO.File.GetLastWriteTimeUtc(path);
            if (m == _pmtime) return;
            _pmtime = m;
            // Clearing before the parse means a malformed file leaves no squad lines, and since
            // _pmtime is already set, the same bad file is not retried until its mtime changes.
            _squad.Clear();
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            var root = doc.RootElement;
            // pass 1: per uid, the line from the position where he has the highest share,
            // plus every note of that position that begins with his name
            var names = new Dictionary<string, string>();
            var first = new Dictionary<string, (int share, string text)>();
            var also = new Dictionary<string, List<string>>();
            if (root.TryGetProperty("depth", out var dep) && dep.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var pos in dep.EnumerateArray())
                {
                    var posName = S(pos, "pos");
                    if (!pos.TryGetProperty("players", out var ps) || ps.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
                    string starterName = null; var higher = 0;
                    var here = new List<string>();
                    if (pos.TryGetProperty("notes", out var ns) && ns.ValueKind == System.Text.Json.JsonValueKind.Array)
                        foreach (var nte in ns.EnumerateArray())
                            if (nte.ValueKind == System.Text.Json.JsonValueKind.String) here.Add(nte.GetString());
                    foreach (var pl in ps.EnumerateArray())
                    {
                        var uid = S(pl, "uid"); var name = S(pl, "name");
                        var share = pl.TryGetProperty("share", out var sh2) && sh2.TryGetInt32(out var sh) ? sh : 0;
                        // A row without uid or name is skipped and does not count toward higher.
                        if (uid == null || name == null) continue;
                        names[uid] = name;
                        // Only a row reached while higher is still zero sets starterName: the
                        // first valid row of a position is the starter.
                        if (higher == 0) starterName = name;    // the first row is the starter
                        // the starter's line names the position; the others name the starter
                        var line = higher == 0
                            ? $"First choice at {posName} · {share}% of minutes"
                            : $"Behind {Surname(starterName)} at {posName} · {share}%";
                        // On equal shares the earlier position keeps the line, since only a
                        // strictly higher share replaces it. Example: 60% at one position and 60%
                        // at a later one keeps the first.
                        if (!first.TryGetValue(uid, out var hit) || share > hit.share)
                            first[uid] = (share, line);
                        // Notes are split on ';' and '→' so each clause can be matched to the
                        // player it begins with. Example: "A is injured; B's loan ends" gives
                        // "Injured" for A and "His loan ends" for B.
                        foreach (var nte in here)
                            foreach (var piece in nte.Split(new[] { ';', '→' }, System.StringSplitOptions.RemoveEmptyEntries))
                            {
                                var p = piece.Trim();
                                // A prefix test on the raw name, where the name must end at a
                                // non-letter, so "Silva" does not match a piece starting "Silvano".
                                if (!p.StartsWith(name) || (p.Length > name.Length && char.IsLetter(p[name.Length]))) continue;
                                var subject = p.Substring(name.Length).Trim();
                                // "<name>'s ..." becomes "His ...", "<name> is ..." drops the "is"
                                if (subject.StartsWith("'s ")) subject = "His " + subject.Substring(3);
                                else if (subject.StartsWith("is ")) subject = subject.Substring(3);
                                // A piece that is only the name leaves nothing to say and is
                                // dropped before indexing subject[0].
                                if (subject.Length == 0) continue;
                                subject = char.ToUpperInvariant(subject[0]) + subject.Substring(1);
                                if (!also.TryGetValue(uid, out var lst)) also[uid] = lst = new List<string>();
                                // Duplicate clauses from several positions are kept once, in
                                // first-seen order.
                                if (!lst.Contains(subject)) lst.Add(subject);
                            }
                        higher++;
                    }
                }
            // pass 2: the curated market note of every squad row
            var curated = new Dictionary<string, string>();
            if (root.TryGetProperty("sections", out var secs) && secs.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var sec in secs.EnumerateArray())
                    if (sec.TryGetProperty("entries", out var ens) && ens.ValueKind == System.Text.Json.JsonValueKind.Array)
                        foreach (var en in ens.EnumerateArray())
                            if (en.TryGetProperty("row", out var row) && S(row, "kind") == "squad")
                            {
                                var uid = S(row, "uid"); var mk = S(en, "market");
                                if (uid != null && mk != null) curated[uid] = mk;
                            }
            // every uid from either pass gets its line, its notes and the curated note
            var uids = new HashSet<string>(first.Keys); uids.UnionWith(curated.Keys);
            foreach (var uid in uids)
            {
                var sentence = new List<string>();
                if (also.TryGetValue(uid, out var nes)) foreach (var n in nes)
                {
                    var pct = System.Text.RegularExpressions.Regex.Match(n, @"\d+%").Value;
                    // A note whose first percentage already appears in the chosen line is left
                    // out. Example: line "· 72% of minutes" drops a note "Plays 72% here".
                    if (pct.Length > 0 && first.TryGetValue(uid, out var f) && f.text.Contains(pct)) continue; // the line already states this share
                    sentence.Add(n);
                }
                if (curated.TryGetValue(uid, out var mk)) sentence.Add(mk);
                // A uid with only a curated note gets a null first line; one with no notes and no
                // curated text gets an empty also string, not null.
                _squad[uid] = (first.TryGetValue(uid, out var w) ? w.text : null, string.Join(" · ", sentence));
            }
        }
        catch (Exception ex)
        {
            if (!_warned) { _warned = true; Plugin.L.LogWarning($"dossier: panel.json not read: {ex.Message}"); }
        }
    }

    // the last word of a full name
    static string Surname(string full) =>
        string.IsNullOrEmpty(full) ? "" : full.Split(' ') is var s ? s[^1] : "";

    /// <summary>The player's rotation line and extra notes from panel.json;
    /// (null, null) when no depth row or squad entry has him.</summary>
    public static (string first, string also) Squad(string playerKey)
    {
        RefreshPanel();
        // Keys must carry the "person_" prefix; the remainder is the uid used in both files.
        return playerKey != null && playerKey.StartsWith("person_")
            && _squad.TryGetValue(playerKey["person_".Length..], out var s) ? s : (null, null);
    }

    /// <summary>Whether the player is on our list, and his verdict entry if there is one.</summary>
    public static (bool ours, Entry entry) For(string playerKey)
    {
        // While verdicts.json is unread, every player reports as not ours with no entry.
        if (!Loaded || playerKey == null || !playerKey.StartsWith("person_")) return (false, null);
        var uid = playerKey["person_".Length..];
        _players.TryGetValue(uid, out var entry);
        return (_ours.Contains(uid), entry);
    }

    /// <summary>Hides the report's profile chip and returns its last child together with
    /// the text of its first label, without a trailing colon.</summary>
    public static (VisualElement, string) Chip(VisualElement report)
    {
        if (report == null) return (null, null);
        var chip = PitchStore.Find(report, e => e.name == "fmdof-profile-chip", 2);
        if (chip == null) return (null, null);
        // The style is written only when the resolved display differs, avoiding a needless style
        // change on every call.
        if (chip.resolvedStyle.display != DisplayStyle.None) chip.style.display = DisplayStyle.None;
        var count = chip.hierarchy.childCount;
        if (count == 0) return (null, null);
        // The first child must be a Label for the text to come back; otherwise the text is null
        // while the last child is still returned.
        var label = chip.hierarchy.ElementAt(0).TryCast<Label>()?.text?.TrimEnd(':');
        return (chip.hierarchy.ElementAt(count - 1), label);
    }

    /// <summary>Presses the Ask button by sending it a click.</summary>
    public static void Ask(VisualElement ask)
    {
        if (ask == null) { Plugin.L.LogInfo("dossier: no Director Ask button"); return; }
        var click = EventBase<ClickEvent>.GetPooled();
        // The target is set explicitly before dispatch so the click is delivered to the Ask button
        // itself.
        click.target = ask.Cast<IEventHandler>();
        ask.SendEvent(click);
        // The pooled event is handed back once sent.
        click.Dispose();
    }

    internal static string Str(JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
