using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;
using SI.Bindable.Charts;

namespace CalmDark;

/// <summary>
/// The squad screen: quick filters with their counts, group notes, condition
/// and sharpness meters, rating and morale tints, the This week panel,
/// form sparklines, the XI line of a player, and FM's own statuses list
/// opened over the row under the cursor.
/// </summary>
public partial class Squad : MonoBehaviour
{
    private static bool Flagged(Row r) => r.Cells.Exists(c => c.Bits.Exists(b => b.K == Kind.Chip));
    // injured when FM's "Inj" chip is among the team chips remembered for him
    private static bool Injured(string? who) => who != null && (Mem(who, "inf-team") ?? "").Split(' ').Contains("Inj");
    private static bool Shown(Row r, Data d) // "all" is applied by the caller
    {
        string? who = WhoOf(r, d);
        return _show switch
        {
            "xi" => InXI(PickedOf(r, d, who)),
            "available" => !Injured(who),
            "injured" => Injured(who),
            "flagged" => Flagged(r),
            _ => true,
        };
    }
    private static void DrawQuick(Data d)
    {
        if (_quick == null) return;
        _quick.Clear();
        int all = d.Rows.Count, xi = 0, avail = 0, inj = 0, flag = 0;
        foreach (Row r in d.Rows)
        {
            string? who = WhoOf(r, d);
            if (InXI(PickedOf(r, d, who))) xi++;
            // Every row is counted either injured or available, so those two counts always add up
            // to all.
            if (Injured(who)) inj++; else avail++;
            if (Flagged(r)) flag++;
        }
        foreach ((string key, string label, int n) in new[]
            { ("all", "All", all), ("xi", "XI", xi), ("available", "Available", avail), ("injured", "Injured", inj), ("flagged", "Flagged", flag) })
        {
            VisualElement pill = Chip(_quick, $"{Tr.T(label)} {n}", () => { _show = key; _sig = null; Burst(); });
            pill.AddToClassList("calmdark-squad__pill");
            if (_show == key) pill.AddToClassList("calmdark-squad__pill--on");
        }
    }

    private static string GroupNote(List<Row> group, Data d)
    {
        int xi = 0, inj = 0, n = 0; double age = 0;
        foreach (Row r in group)
        {
            string? who = WhoOf(r, d);
            if (InXI(PickedOf(r, d, who))) xi++;
            if (Injured(who)) inj++;
            // Rows without an age are left out of the average's divisor, so "avg" covers only
            // known ages.
            int? a = who == null ? null : Int(Val(who, "age", "age"));
            if (a != null) { age += a.Value; n++; }
        }
        List<string> p = new() { group.Count.ToString() };
        if (xi > 0) p.Add($"{xi} in XI");
        // The invariant culture keeps the point, as in "27.5", whatever the game's locale.
        if (n > 0) p.Add("avg " + (age / n).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        if (inj > 0) p.Add($"{inj} injured");
        return string.Join(" · ", p);
    }

    // Sort state of a header, read off the classes of its sort icon:
    // 1 asc, 2 desc, 0 none
    private static int SortOf(StreamedTable.Header? h)
    {
        VisualElement? icon = h?.m_sortIcon;
        if (icon == null) return 0;
        string c = Classes(icon);
        // A hidden icon, or one with no classes, means unsorted.
        if (c.Contains("sort-icon--hidden") || c.Length == 0) return 0;
        if (Plugin.Debug && _sortLogged.Add(c)) Plugin.L.LogInfo($"squad: sort icon '{c}'");
        string cl = c.ToLowerInvariant();
        // Any other visible icon counts as descending unless its classes mention asc or up.
        return cl.Contains("asc") || cl.Contains("up") ? 1 : 2;
    }

    private static bool IsCond(string id) => id == "condition-icon" || id == "condition";
    private static bool IsShp(string id) => id == "match-sharpness" || id == "sharpness";
    private static bool IsMeter(string id) => IsCond(id) || IsShp(id);
    // condition and sharpness as a label + bar; an injured player's condition shows the injury
    private static bool DrawMeter(VisualElement ce, Col col, Cell cell, string? who)
    {
        if (who == null) return false;
        if (IsMeter(col.Id))
        {
            bool cond = IsCond(col.Id);
            // Only condition swaps to the injury. Sharpness keeps its bar for an injured player.
            if (cond && Injured(who))
            {
                VisualElement miv = Box(ce, "calmdark-squad__meter calmdark-squad__meter--bad");
                L(miv, "calmdark-squad__meter-glyph", "✚");
                L(miv, "calmdark-squad__meter-text", Val(who, "injury") ?? "Inj");
                return true;
            }
            int? v = Int(Val(who, cond ? "condition" : "sharpness"));
            // A negative figure counts as unknown, and FM's own text is left in place.
            if (v == null || v < 0) return false; // unknown: text
            VisualElement mv = Box(ce, "calmdark-squad__meter" + (v < (cond ? ConWarn : ShpWarn) ? " calmdark-squad__meter--warn" : ""));
            VisualElement mh = Box(mv, "calmdark-squad__meter-top");
            L(mh, "calmdark-squad__meter-glyph", v < (cond ? ConWarn : ShpWarn) ? "▼" : "");
            L(mh, "calmdark-squad__meter-text", v + "%");
            // The fill is clamped to 0–100 so it never overruns the track, while the label still
            // shows the raw figure.
            Box(Box(mv, "calmdark-squad__meter-track"), "calmdark-squad__meter-fill").style.width = Length.Percent(Math.Clamp(v.Value, 0, 100));
            return true;
        }
        return false;
    }

    // tint by what the figure means: the average rating by its value, morale
    // and happiness by FM's own icon classes
    private static void ToneCell(VisualElement ce, Col col, string? who)
    {
        if (col.Id == "average-rating")
        {
            Label? label = null;
            for (int i = 0; i < ce.hierarchy.childCount && label == null; i++) label = ce.hierarchy.ElementAt(i).TryCast<Label>();
            double? v = label == null ? null : Rating(label.text);
            // A null rating compares false and gets no tint. Values from 6.5 up to but not
            // including 7 stay untinted, so 6.8 gets no tint.
            if (v >= 7) ce.AddToClassList("calmdark-squad__cell--good");
            else if (v > 0 && v < 6.5) ce.AddToClassList("calmdark-squad__cell--poor");
            return;
        }
        if (col.Id.StartsWith("morale") || col.Id.Contains("happiness") || col.Id.Contains("playing-time"))
        {
            // FM marks the poor icons with -happiness-1- / -happiness-2-: those
            // get the warning tint, every other icon the quiet one. Happiness
            // and playing time also warn on a playing-time figure of -15 or
            // less (above -100)
            bool fineKnown = col.Id.Contains("happiness") || col.Id.Contains("playing-time");
            // -15 warns and -14 does not. -100 and below never warn. A missing or unparsable
            // figure never warns.
            bool warn = fineKnown && int.TryParse(Val(who ?? "", "pt-happy"), out int ptParsed) && ptParsed <= -15 && ptParsed > -100;
            foreach (VisualElement sv in Leaves(ce))
            {
                string cl = " " + Classes(sv) + " ";
                bool low = cl.Contains("-happiness-1-") || cl.Contains("-happiness-2-");
                if (low) LogMorale(cl); // the classes behind the warning, once per session
                sv.AddToClassList((low || warn) ? "calmdark-squad__icon--warn" : "calmdark-squad__icon--quiet");
            }
            if (warn) ce.AddToClassList("calmdark-squad__cell--warn");
        }
    }

    // verbose only, once per session: the classes of a morale icon marked low
    private static void LogMorale(string cl)
    {
        if (!Plugin.Debug || _moraleLogged) return;
        _moraleLogged = true;
        Plugin.L.LogInfo($"squad: morale icon marked low: '{cl.Trim()}' (check the level runs 1 = worst)");
    }
    // FM's icon leaves under a cell (labels are text)
    private static IEnumerable<VisualElement> Leaves(VisualElement ce)
    {
        for (int i = 0; i < ce.hierarchy.childCount; i++)
        {
            VisualElement vv = ce.hierarchy.ElementAt(i);
            if (vv.TryCast<Label>() == null) yield return vv;
        }
    }

    private static double? Rating(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Commas become points so a "6,8" reads as 6.8 under the invariant culture.
        return double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    // one section of the side panel: a title in the display face and an
    // optional quiet note beside it; the caller fills in the rest
    private static VisualElement Panel(string title, string? note)
    {
        VisualElement p = Box(_sideBody, "calmdark-squad-side__panel");
        VisualElement h = Box(p, "calmdark-squad-side__head");
        L(h, "calmdark-squad-side__title calmdark-dossier--display", title);
        if (note != null) L(h, "calmdark-squad-side__muted", note);
        return p;
    }

    private static void DrawHeadline(List<(Row row, string who, string name)> xi, List<string> names, string? next)
    {
        VisualElement panel = Panel(Tr.T("THIS WEEK", "This Week"), next);
        VisualElement grid = Box(panel, "calmdark-squad-side__stats");
        // Injured XI players are left out of both averages. Null figures fail v >= 0, so the
        // null-forgiving Value only sees set values.
        List<int> conds = xi.Where(x => !Injured(x.who)).Select(x => Int(Val(x.who, "condition"))).Where(v => v >= 0).Select(v => v!.Value).ToList();
        List<int> shps = xi.Where(x => !Injured(x.who)).Select(x => Int(Val(x.who, "sharpness"))).Where(v => v >= 0).Select(v => v!.Value).ToList();
        // inj counts every listed player, while hurt counts only those in the XI. Hurt alone
        // decides the bad tone and the note.
        int inj = names.Count(Injured), hurt = xi.Count(x => Injured(x.who));
        void Stat(string label, string value, string? tone)
        {
            VisualElement st = Box(grid, "calmdark-squad-side__stat");
            L(st, "calmdark-squad-side__stat-label", label);
            L(st, "calmdark-squad-side__stat-value calmdark-dossier--display" + (tone != null ? " calmdark-squad-side__v--" + tone : ""), value);
        }
        // The stat warns whenever fewer than 11 are picked.
        Stat("XI", $"{xi.Count}/11", xi.Count < 11 ? "warn" : null);
        if (conds.Count > 0)
        {
            int avg = (int)Math.Round(conds.Average());
            Stat(Tr.T("CONDITION", "Condition"), avg + "%", avg < ConWarn ? "warn" : null);
        }
        if (shps.Count > 0)
        {
            int avg = (int)Math.Round(shps.Average());
            Stat(Tr.T("SHARPNESS", "Sharpness"), avg + "%", avg < ShpWarn ? "warn" : null);
        }
        Stat(Tr.T("INJURED", "Injured"), inj.ToString(), hurt > 0 ? "bad" : null);
        if (hurt > 0) L(panel, "calmdark-squad-side__note calmdark-squad-side__v--bad", "In your XI: " + string.Join(", ", xi.Where(x => Injured(x.who)).Select(x => Surname(x.who))));
    }

    // the colours behind an FM chip: walk its hierarchy for the painted
    // background and the text colour
    private static (Color? bg, Color? fg) ChipColours(VisualElement chip)
    {
        Color? bg = null, fg = null;
        void Walk(VisualElement? e, int depth)
        {
            // The walk stops four levels down, and the first match in depth-first order wins for
            // each colour.
            if (e == null || depth > 4) return;
            var rs = e.resolvedStyle;
            // Nearly transparent backgrounds are skipped so a real painted layer is found.
            if (bg == null && rs.backgroundColor.a > 0.2f) bg = rs.backgroundColor;
            if (fg == null && e.ClassListContains("sitext")) fg = rs.color;
            for (int i = 0; i < e.hierarchy.childCount; i++) Walk(e.hierarchy.ElementAt(i), depth + 1);
        }
        // Any failure mid-walk keeps whatever colours were already found.
        try { Walk(chip, 0); } catch { }
        return (bg, fg);
    }

    private static void Paint(VisualElement chip, Color? bg, Color? fg)
    {
        // Without a background nothing is painted, and a found text colour alone is ignored.
        if (bg == null) return;
        chip.style.backgroundColor = bg.Value;
        if (fg != null) chip.style.color = fg.Value;
    }

    private static void PaintKnown(VisualElement chip, string text)
    {
        if (_chipColours.TryGetValue(text, out var c)) Paint(chip, c.Item1, c.Item2);
    }

    private static void PressChip(VisualElement fmChip, string text)
    {
        // This is set before the checks, so a failed press still counts as a click.
        _cellClick = true; // a real click
        SIButton? b = fmChip?.TryCast<SIButton>();
        // A chip detached from any panel is not pressed.
        if (b == null || b.panel == null) { Plugin.L.LogInfo($"squad: no FM chip to press for {text}"); return; }
        b.SimulateButtonClick(false);
        if (Plugin.Debug) Plugin.L.LogInfo($"squad: pressed FM's {text} chip");
        Burst();
    }

    // FM's hover text for a chip goes on ours: the tooltip of the element FM
    // wired it to, or of the first piece under it carrying one; a chip with
    // none is logged once
    private static void Tip(Label chip, VisualElement fmChip)
    {
        List<VisualElement> found = new();
        All(fmChip, e => !string.IsNullOrEmpty(e.tooltip), found, 6);
        if (found.Count > 0) { chip.tooltip = found[0].tooltip; return; }
        if (Plugin.Debug && !_tipLogged) { _tipLogged = true; Plugin.L.LogInfo($"squad: no tooltip on FM's chip {Desc(fmChip)}"); }
    }

    // the statuses ride under FM's chip: hovering the cell expands FM's own
    // statuses list at our anchor, leaving the cell closes it a few frames later
    private static void WireStatuses(VisualElement ce, Cell cell)
    {
        Bit? chipBit = cell.Bits.Find(b => b.K == Kind.Chip && b.El != null);
        bool has = cell.Bits.Exists(b => b.K == Kind.Leaf && b.Classes != null && b.Classes.Contains("player-status-preview"));
        if (chipBit == null || !has) return;
        // Position picking lets the cell itself receive the enter and leave events.
        ce.pickingMode = PickingMode.Position;
        VisualElement fmChip = chipBit.El!;
        VisualElement? flag = null;
        for (int i = 0; i < ce.hierarchy.childCount && flag == null; i++)
        {
            VisualElement vv = ce.hierarchy.ElementAt(i);
            if (vv.ClassListContains("calmdark-squad__chip-flag")) flag = vv;
        }
        VisualElement? anchor = ce;
        if (flag != null) // under the flag: a strip over it, reaching just past its right edge
        {
            anchor = new VisualElement { pickingMode = PickingMode.Ignore };
            anchor.style.position = Position.Absolute;
            anchor.style.left = 0; anchor.style.top = 0; anchor.style.bottom = 0;
            anchor.style.right = -4; // a few px past the flag's edge
            flag.Add(anchor);
        }
        Action<PointerEnterEvent> open = _ => { try { OpenStatuses(fmChip, ce, anchor!); } catch (Exception e) { Plugin.L.LogWarning("squad: statuses failed: " + e.Message); } };
        // Leaving does not close at once. It schedules a close 15 frames on, and only if this cell
        // owns the open list. TickStatuses performs the close, and re-entering the cell clears the
        // pending time in OpenStatuses.
        Action<PointerLeaveEvent> leave = _ => { if (ReferenceEquals(_statusCell, ce)) _statusCloseAt = UnityEngine.Time.frameCount + 15; };
        var cbIn = DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(open);
        var cbOut = DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>(leave);
        // The managed lambdas and their converted IL2CPP callbacks are held in Keep so they stay
        // reachable while the cell still calls them.
        Keep.Add(open); Keep.Add(leave); Keep.Add(cbIn); Keep.Add(cbOut);
        ce.RegisterCallback(cbIn);
        ce.RegisterCallback(cbOut);
    }

    // The statuses list above the chip: expand FM's own list - it floats,
    // colours and dismisses it itself; we only choose where it shows
    private static void OpenStatuses(VisualElement fmChip, VisualElement cell, VisualElement anchor)
    {
        ExpandingList? el = Faces.Up(fmChip, e => e.TryCast<ExpandingList>() != null, 10)?.TryCast<ExpandingList>();
        if (el == null) { Plugin.L.LogInfo("squad: no FM status list above the chip"); return; }
        // Same list at the same anchor means the cursor came back before the close fired, so the
        // list stays as it is.
        if (_statusList != null && _statusList.Pointer == el.Pointer && ReferenceEquals(_statusAnchor, anchor))
        {
            _statusCloseAt = -1; // back on the cell, still showing: keep it
            return;
        }
        // Any previous list is closed before its state is overwritten, and FM's tooltip is hidden
        // so it does not sit over the list.
        CloseStatuses();
        try { SI.Bindable.Tooltip.s_visuals?.Hide(); } catch { }
        // _statusShown starts false so TickStatuses waits for FM's deferred show before moving the
        // float.
        _statusList = el; _statusAnchor = anchor; _statusCell = cell; _statusOpenAt = UnityEngine.Time.frameCount; _statusCloseAt = -1; _statusShown = false;
        el.Expand(); // FM measures and shows the list itself (deferred a frame)
    }

    // two-phase, as FM's show is deferred: the frame the list appears it is
    // moved onto our anchor without a full-screen blocker; afterwards it
    // closes once the cursor has left the cell and is not over the list
    private static void TickStatuses()
    {
        if (_statusList == null) return;
        int now = UnityEngine.Time.frameCount;
        // The row was rebuilt or the list detached, so the list is closed and the state cleared.
        if (_statusAnchor == null || _statusAnchor.panel == null || _statusList.panel == null) { CloseStatuses(); return; }
        SI.UI.FloatingElement? f = _statusList.m_floatingElement;
        if (!_statusShown)
        {
            if (f != null && f.IsVisible)
            {
                f.Show(_statusAnchor, false, false, true); // show FM's float at our anchor
                try { f.ConfigureFullScreenFloatingBlock(false); } catch { } // the statuses path must not steal the cursor: no blocker
                _statusCell?.AddToClassList("calmdark-squad__cell--open");
                _statusShown = true;
                if (Plugin.Debug) Plugin.L.LogInfo($"squad: FM's statuses shown at our row (+{now - _statusOpenAt}f)");
            }
            else if (now - _statusOpenAt > 30)
            {
                // After 30 frames with no visible float, the open is abandoned rather than polled
                // forever.
                Plugin.L.LogInfo($"squad: FM's statuses did not open (floating {(f != null ? "made" : "none")})");
                CloseStatuses();
            }
            return;
        }
        // FM dismissed the list itself, so only our state and the cell class are cleared, without
        // calling Close again.
        if (f == null || !f.IsVisible) { _statusCell?.RemoveFromClassList("calmdark-squad__cell--open"); _statusList = null; _statusAnchor = null; _statusCell = null; return; }
        // -1 means no close is pending, so only a scheduled time that has been reached closes the
        // list.
        if (_statusCloseAt > 0 && now >= _statusCloseAt)
        {
            // A cursor over the list itself keeps it open and cancels the pending close.
            if (_statusList.m_mouseOverFloatingElement) { _statusCloseAt = -1; return; }
            CloseStatuses();
        }
    }
    private static void CloseStatuses()
    {
        try { _statusList?.Close(); } catch { }
        _statusCell?.RemoveFromClassList("calmdark-squad__cell--open");
        _statusList = null; _statusAnchor = null; _statusCell = null; _statusShown = false; _statusCloseAt = -1;
    }

    // every point off the first series of an FM line chart; null when
    // fewer than two points are set
    private static List<double>? ChartPoints(SILineChart lc)
    {
        try
        {
            var series = lc.m_series;
            if (series == null || series.Count == 0) return null;
            var pts = series[0].DataPoints;
            if (pts == null) return null;
            var vals = new List<double>();
            // Null or unset points are dropped, so gaps shorten the series instead of plotting
            // zeros.
            for (int i = 0; i < pts.Count; i++) if (pts[i] != null && pts[i].HasValue) vals.Add(pts[i].Value);
            return vals.Count >= 2 ? vals : null;
        }
        catch { return null; }
    }

    // thin bars normalised over the series; the last one shows whether the
    // last outing beat the one before it
    private static void DrawChart(VisualElement ce, Bit b, string? who)
    {
        List<double> vals = b.Points;
        // This needs at least two points, because prev reads the second to last value. ChartPoints
        // returns null below two.
        double min = vals.Min(), max = vals.Max(), last = vals[vals.Count - 1], prev = vals[vals.Count - 2];
        string prog = last > prev ? "up" : last < prev ? "down" : "flat";
        if (who != null && _mem != null)
        {
            Dictionary<string, string>? me;
            if (!_mem.TryGetValue(who, out me)) _mem[who] = me = new();
            // The direction is written only when it changes, so _memDirty marks real changes only.
            if (!me.TryGetValue("@progress", out string? dir) || dir != prog) { me["@progress"] = prog; _memDirty = true; }
        }
        VisualElement spark = Box(ce, "calmdark-squad__spark");
        for (int i = 0; i < vals.Count; i++)
            Box(spark, "calmdark-squad__spark-bar" + (i == vals.Count - 1 ? " calmdark-squad__spark-bar--" + prog : "")).style.height = 3 + (float)(max > min ? (vals[i] - min) / (max - min) : 0.5) * 15;
    }

    // the line read out of a player's position bitmask: 0 goalkeeper (1),
    // 1 defence (124), 2 midfield (16256), 3 attack (114688),
    // -1 when on the bench or unknown
    private static int LineOfMask(string? who)
    {
        // An unparsable or zero mask reads as no line.
        if (who == null || !uint.TryParse(Val(who, "bpmask"), out uint m) || m == 0) return -1;
        // The first matching line wins, so a mask with several lines set counts as its lowest one.
        if ((m & 1) != 0) return 0; // goalkeeper
        if ((m & 124) != 0) return 1; // defence
        if ((m & 16256) != 0) return 2; // midfield
        if ((m & 114688) != 0) return 3; // attack
        return -1; // unclassified mask: its pips read as on the bench
    }

    private static string? WhoOfName(Row r, Data d) => WhoOf(r, d);
}
