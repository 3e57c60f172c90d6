using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Charts;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CalmDark;

public partial class Squad : MonoBehaviour
{
    /// <summary>The elements underneath that are text or fall along it, in
    /// reading order: EVERYTHING in a chip, so they lay out the same in ours.</summary>
    private static void Bits(VisualElement e, Cell cell, int depth)
    {
        // The depth cap of 40 bounds the walk on a deeply nested or cyclic hierarchy. Anything
        // deeper is simply left out of the cell.
        if (e == null || depth > 40) return;
        var box = e.layout;
        // A box under one pixel either way, or with no layout yet (NaN width), is not drawn, so
        // neither it nor anything under it becomes a piece.
        if (float.IsNaN(box.width) || box.width < 1f || box.height < 1f) return;
        // Padded with a space each side so Has can match a whole class name at either end of the
        // list.
        var cls = " " + Classes(e) + " ";

        // A hover popup is FM's, not content: skipping the subtree's too means
        // none of its pieces get matched, painted or stolen from their bind.
        // It pops up over our rows and takes the gesture the row needs.
        if (Has(cls, "sitooltip") || Has(cls, "object-preview-hover-hotspot")) return;

        // One of a player's chips (preferred foot, form, unavailability...) or
        // a piece inside one: a pill in ours, painted with FM's own colours.
        // Going in whole keeps the spacing FM drew it with, and the tooltip
        // stays attached to the element FM wired it to.
        if (Has(cls, "player-status"))
        {
            var strings = new List<string>();
            AllText(e, strings, 0);
            if (strings.Count > 0)
            {
                var (back, fore) = ChipColours(e);
                var text = string.Join(" ", strings);

                // Only a chip with a painted background is remembered by its text. A later chip
                // with the same text overwrites the earlier entry.
                if (back.HasValue) _chipColours[text] = (back.Value, fore);
                cell.Bits.Add(new Bit { K = Kind.Chip, Text = text,
                    // FM's colour by name: red is low, blue is high. They live
                    // in the stylesheet, not on the element, so they are read
                    // from the class rather than the painted colour.
                    Tone = Has(cls, "advisory-high") ? "high" : "low", El = e,
                    Bg = back, Fg = fore });
            }
            // Returns even when no text was found, so an empty chip's pieces never fall through to
            // the leaf or bar matches below.
            return;
        }

        // TryCast is only tried when the class says it is a gauge, which saves an interop cast on
        // every other element.
        var gauge = Has(cls, "siradialgauge") ? e.TryCast<SIRadialGauge>() : null;
        if (gauge != null)
        {
            cell.Bits.Add(new Bit { K = Kind.Gauge, Classes = cls.Trim(),
                W = box.width, H = box.height,
                Seg = gauge.m_numberOfSegments, Min = gauge.m_radialMinValue,
                Max = gauge.m_radialMaxValue, Cur = gauge.m_current,
                Prev = gauge.m_previous, ShowPrev = gauge.m_showPrevious,
                // The meter's own colour, by its current setting's name,
                // where it has one: good green, warning amber, poor red.
                // Plain until the first value lands.
                Tone = gauge.m_currentStyle });
            return;
        }

        // Must stay BEFORE the chart: a line chart IS a text element, and the
        // chart branch below used to consume it and drop its own character
        // (FM's INF shows its numbers through one and lost the second count).
        var siText = Has(cls, "sitext") ? e.TryCast<SIText>() : null;
        if (siText != null)
        {
            // Our own label for a clickable name is better than FM's inline
            // anchor: no underline, no floating panel. So take the name as the
            // cell's link, to drive instead of the element we draw.
            var txt = siText.text;
            // Plain strips the markup, so a text element that holds only anchors and tags yields
            // nothing and adds no piece.
            var plain = Faces.Plain(txt);
            // Only the first link in a cell is kept. Later anchors in the same cell still add
            // their text but do not replace the link.
            if (cell.Link == null && txt != null && txt.Contains("<link="))
                cell.Link = siText;

            // The visible part between the anchors (the name itself).
            if (plain.Length > 0)
            {
                cell.Bits.Add(new Bit { K = Kind.Text, Text = plain });
                Dossier.View.Fonts.Learn(e, display: false);
            }
            return;
        }

        // Before the table: on stock records the portrait is a table cell
        // whose own content is the image, and matching the cell kept the
        // picture but none of its bind. This catches the image wherever it is.
        var image = Has(cls, "unity-image") ? e.TryCast<SI.UI.Image>() : null;
        // An image with no addressable ID falls through and is walked like any other element, so
        // its children can still be matched.
        if (image != null && !string.IsNullOrEmpty(image.m_imageAddressableID))
        {
            cell.Bits.Add(new Bit { K = Kind.Image, Key = image.m_imageAddressableID,
                W = box.width, H = box.height });
            return;
        }

        // Before the generic bar fallback below: a chart is made of plain
        // elements with no text and FM's theme colour painted on the chart
        // itself, so the generic match kept the grey and dropped the numbers.
        // The series are read off the chart and redrawn. Only for the
        // performance chart, which has no form-guide tooltip to lose; a hover
        // element rightly stays in the flat route, which cleans it up.
        if (cell.Chart)
        {
            var chart = e.TryCast<SILineChart>();
            if (chart != null)
            {
                var points = ChartPoints(chart);
                // A chart whose points cannot be read adds nothing, but it still returns, so its
                // plain parts are never matched as bars.
                if (points != null)
                    cell.Bits.Add(new Bit { K = Kind.Chart, Points = points,
                        W = box.width, H = box.height });
                return;
            }
        }

        var childCount = e.hierarchy.childCount;

        // Several bars laid side by side are ONE graph, not a row of soft
        // buttons. Drawn whole, and before the generic leaf fallback below,
        // which was indenting a bar chart the width of its biggest column.
        if (childCount > 0 && Has(cls, "data_display-graphs-bar_chart-bar"))
        {
            var bg = e.resolvedStyle.backgroundColor;
            cell.Bits.Add(new Bit { K = Kind.Leaf, Classes = cls.Trim(),
                W = box.width, H = box.height,
                Bg = bg.a > 0.05f ? bg : null });
            cell.Bars = true;
            return;
        }

        // A leaf with classes on it is a bar, a dot or a swatch of FM's.
        if (childCount == 0)
        {
            var leafCls = cls.Trim();
            if (leafCls.Length > 0)
            {
                cell.Bits.Add(new Bit { K = Kind.Leaf, Classes = leafCls, W = box.width, H = box.height });
                // Marks the cell so the row draws its leaves inside a stacked bars box.
                if (leafCls.Contains("bar_chart-bar")) cell.Bars = true; // FM's one theme colour on them
            }
            return;
        }

        // Children are walked in hierarchy order, which keeps the pieces in reading order.
        for (var i = 0; i < childCount; i++) Bits(e.hierarchy.ElementAt(i), cell, depth + 1);
    }

    /// <summary>Has the class as its own piece. Note <c>Contains("sitext")</c>
    /// would also match <c>sitextfield</c>, which is FM's dropdowns.</summary>
    private static bool Has(string padded, string cls) => padded.Contains(" " + cls + " ", StringComparison.Ordinal);

    /// <summary>All the rendered text under an element, in order, minus the
    /// anchors wrapped around it: a player's name is one link wrapping his
    /// first name and his surname, which are two text elements.</summary>
    private static void AllText(VisualElement e, List<string> into, int depth)
    {
        if (e == null || depth > 12) return;
        var t = e.TryCast<SIText>();
        if (t != null)
        {
            var s = Faces.Plain(t.text);
            if (s.Length > 0) into.Add(s);
            return;
        }
        var count = e.hierarchy.childCount;
        for (var i = 0; i < count; i++) AllText(e.hierarchy.ElementAt(i), into, depth + 1);
    }

    /// <summary>An element's class names, space separated.</summary>
    private static string Classes(VisualElement e)
    {
        var list = e.m_ClassList;
        if (list == null || list.Count == 0) return "";
        var sb = new StringBuilder();
        // Through the indexer: un-Il2Cpp-ing the whole list just to count away
        // the one we already have was the rebuild's biggest cost.
        for (var i = 0; i < list.Count && i < 16; i++)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(list[i]);
        }
        return sb.ToString();
    }

    /// <summary>A cell's first piece of text: the sort key, the filter needle
    /// and the click target (a chip is none of these).</summary>
    private static string First(Cell c)
    {
        // Returns null for a cell with no text piece, so callers must cope with a missing key.
        foreach (var b in c.Bits) if (b.K == Kind.Text) return b.Text;
        return null;
    }

    /// <summary>Who a row is: the name it shows, which is the key the memory,
    /// the links and the selection know him by. Null without a name column.</summary>
    private static string WhoOf(Row r, Data d)
    {
        var c = d.Cols.FindIndex(x => x.Id == "portrait-name");
        return c >= 0 && c < r.Cells.Count ? First(r.Cells[c]) : null;
    }

    /// <summary>What the row's position picker shows ("GK", "S3", "-"); a
    /// view without the picker column falls back on the one remembered.</summary>
    private static string PickedOf(Row r, Data d, string who)
    {
        var c = d.Cols.FindIndex(x => x.Id == "position-dropdown");
        if (c >= 0 && c < r.Cells.Count) return First(r.Cells[c]);
        return who == null ? null : Mem(who, "position-dropdown");
    }

    /// <summary>The pitch line a position's first section belongs on.</summary>
    internal static int Line(string pos)
    {
        // Line 4 is the "others" bucket, the last of the five header groups drawn in Draw.
        if (string.IsNullOrEmpty(pos)) return 4; // no position at all: others
        // 'D (L)' and 'AML' read the same as 'D' and 'AM'.
        var s = pos.TrimStart();
        var cut = s.IndexOfAny(new[] { ' ', ',', '(', '/' });
        var p = (cut < 0 ? s : s[..cut]).ToUpperInvariant().TrimEnd('L', 'R', 'C');
        return p switch
        {
            "GK" => 0,
            "D" or "WB" or "SW" => 1,
            "DM" or "M" or "AM" => 2,
            "ST" => 3,
            _ => 4, // anything unrecognised: others
        };
    }
    /// <summary>Paints the data on top of the native shell and shade.</summary>
    private static void Draw(Data d)
    {
        Marks();
        _lastData = d;
        DrawQuick(d);
        DrawArm();

        _head.Clear();
        _meterExtra = 0;
        foreach (var c in d.Cols)
            if (IsMeter(c.Id)) _meterExtra += Math.Max(0, MeterW - c.W);
        for (var i = 0; i < d.Cols.Count; i++)
        {
            var c = d.Cols[i];
            var h = Box(_head, "calmdark-squad__hcell"); Width(h, c);
            // The arrow is the only sign of which way the rows lead, once FM
            // often leaves its icons (the coach colours) empty.
            var label = (c.Id == "playing-time-happiness" ? Tr.T("Playing Time") : c.Title)
                + (c.Sort == 1 ? " ▲" : c.Sort == 2 ? " ▼" : "");
            var lbl = L(h, "calmdark-squad__htext", label);
            if (c.Sort != 0) lbl.AddToClassList("calmdark-squad__htext--sorted");
            var id = c.Id;
            Click(h, () =>
            {
                // The selection is dropped before the sort, so it never points at rows that have
                // moved.
                if (_selected.Count > 0) ClearSel(); // sorting the table first
                _table?.OnHeaderClicked(id, 0);
                Burst();
            });
            // The columns worth either of these are the ones that stay on
            // screen, so they live in the header itself.
            RightClick(h, () => HeaderMenu(id));
        }

        _body.Clear();
        _rowEls.Clear();
        // Last frame's rows are kept for reuse, so this frame builds from
        // parts already made rather than making new ones every rebuild.
        RowCacheStart(d);
        var shown = d.Rows.FindAll(r => Shown(r, d));
        if (Order == 1)
        {
            var xi = shown.FindAll(r => XI(d, r));
            // List.Sort is not stable, so the XI's order within a line is not kept.
            xi.Sort((a, b) => a.Line.CompareTo(b.Line));
            Header("XI", xi); Header(Tr.T("SUBSTITUTES", "Substitutes"), shown.FindAll(r => Subs(d, r))); Header(Tr.T("OTHERS", "Others"), shown.FindAll(r => Others(d, r)));
        }
        else if (Order == 0 && shown.Exists(r => r.Line < 4))
        {
            for (var line = 0; line <= 4; line++)
                Header(Tr.T(Lines[line], Title(Lines[line])), shown.FindAll(r => r.Line == line));
        }
        else
        {
            foreach (var r in shown) DrawRow(r, d);
        }
        RowCacheEnd();
        // Runs after RowCacheEnd, so the empty note is never treated as a row to cache.
        if (shown.Count == 0) L(_body, "calmdark-squad-side__muted calmdark-squad__empty", "No players match this filter");
        // After the header has its width: focus row centred in view.
        if (_focusWho != null) Focus(_focusWho);
        // The display face's bold variant may have arrived with this data;
        // the family did at build, so a per-frame sweep would never run.
        if (Dossier.View.Fonts.NeedsSweep) { Dossier.View.Fonts.Apply(_list); Dossier.View.Fonts.Apply(_bar); }
    }

    /// <summary>The three groups of "XI first", by what the picker shows:
    /// a slot, a bench number, or nothing.</summary>
    private static bool XI(Data d, Row r) => InXI(PickedOf(r, d, WhoOf(r, d)));
    private static bool Subs(Data d, Row r) => Sub(PickedOf(r, d, WhoOf(r, d)));
    private static bool Others(Data d, Row r) => !XI(d, r) && !Subs(d, r);

    /// <summary>One group of the list: a heading line with the group's note,
    /// then its rows. A group with no rows draws nothing, not even its heading.</summary>
    private static void Header(string title, List<Row> rows)
    {
        if (rows.Count == 0) return;
        var h = Box(_body, "calmdark-squad__group");
        L(h, "calmdark-squad__group-title calmdark-dossier--display", title);
        L(h, "calmdark-squad__group-note", GroupNote(rows, _lastData));
        foreach (var r in rows) DrawRow(r, _lastData);
    }

    /// <summary>
    /// Expects at least one character. An empty string throws here.
    /// </summary>
    private static string Title(string s) => s[..1] + s[1..].ToLowerInvariant();
    /// <summary>One row. Its pieces are kept by kind between rebuilds: the
    /// same player on the same column is the same texture load and the same
    /// layout, so only one made fresh gets added.</summary>
    private static void DrawRow(Row r, Data d)
    {
        var who = WhoOf(r, d); // its cells are built below either way
        var key = RowKey(r, d, who);
        // A row already parked: re-add it whole, the pieces came with it.
        if (ReuseRow(key, who)) return;
        var el = Box(_body, "calmdark-squad__row");
        KeepRow(key, el);
        el.pickingMode = PickingMode.Position;
        if (InXI(PickedOf(r, d, who))) el.AddToClassList("calmdark-squad__row--xi");
        if (who != null && _selected.Contains(who)) el.AddToClassList("calmdark-squad__row--selected");
        if (_arm != null && who != null && Fits(Val(who, "positions", "position"), _arm)) el.AddToClassList("calmdark-squad__row--fits");
        if (who != null)
        {
            _rowEls.Add((el, who));
            RowClick(el, (ctrl, shift) =>
            {
                // The column handler got this one first.
                if (_cellClick) { _cellClick = false; return; }
                // Ctrl and Shift select only while nothing is armed. With an arm set, a click goes
                // to the armed action instead.
                if (SelectClick(who, ctrl && _arm == null, shift && _arm == null))
                {
                    Focus(who); // the dossier shows the most recent of a group
                    return;
                }
                if (!ArmedClick(who)) Focus(who);
            });
            // FM's own context menu (add to shortlist, better or similar
            // players, start match report): replay the right click on the
            // cell's name link, which FM binds to exactly that. Anchored at
            // the point of the click, since it opens under the cursor and
            // ours used to sit wherever it had been hovered.
            var nameIdx = d.Cols.FindIndex(c => c.Id == "portrait-name");
            // Bounds-checked because a row can have fewer cells than there are columns.
            var link = nameIdx >= 0 && nameIdx < r.Cells.Count ? r.Cells[nameIdx].Link : null;
            RightClick(el, () =>
            {
                // Over an unselected row the menu is about that player alone.
                if (_selected.Count > 0 && !_selected.Contains(who)) ClearSel();
                Focus(who);
                Menu(who, link);
            });
        }
        // Cells beyond either count are skipped, so a short row leaves the rest of its columns
        // undrawn.
        for (var i = 0; i < d.Cols.Count && i < r.Cells.Count; i++)
        {
            var c = d.Cols[i]; var cell = r.Cells[i];
            var ce = Box(el, "calmdark-squad__cell"); Width(ce, c);
            // Graphic parts stack in a column in their own box, so the group
            // can centre on the cell while each bar keeps FM's own width.
            var bars = cell.Bars ? Box(ce, "calmdark-squad__bars") : null;
            var name = c.Id == "portrait-name";
            if (name) ce.AddToClassList("calmdark-squad__cell--name");

            if (c.Id == "position-dropdown")
            {
                // FM's own picker, anchored to the cell so the panel opens
                // where the field sits. Whatever the control shows is shown.
                var s = PickedOf(r, d, who);
                ce.AddToClassList("calmdark-squad__cell--pick");
                Click(ce, () => { _cellClick = true; if (!ArmedClick(who)) OpenPick(who, ce); });
                // The "Sub" label keeps the picked value minus its first character, so s must be
                // at least one character long here.
                if (Sub(s)) L(ce, "calmdark-squad__text calmdark-squad__pick--sub", "Sub " + s[1..]);
                else if (InXI(s)) L(ce, "calmdark-squad__text calmdark-squad__pick--xi", s);
                continue;
            }
            if (DrawMeter(ce, c, cell, who)) continue;

            var first = true;
            foreach (var b in cell.Bits)
            {
                switch (b.K)
                {
                    case Kind.Text:
                    {
                        var t = L(ce, first ? "calmdark-squad__text" : "calmdark-squad__text calmdark-squad__text--sub", b.Text);
                        first = false;
                        if (name && cell.Link != null)
                        {
                            // Ours, unstyled: FM's anchor is blue and
                            // underlined and opens in its own panel. ClickEvent
                            // rather than NavigableLinkLeftClickActionEvent:
                            // that one is created for a record that is not
                            // loaded, and constructing it fails.
                            var link = cell.Link;
                            t.AddToClassList("calmdark-squad__link");
                            // The panel check skips links whose element has since left the tree.
                            Click(t, () => { if (link.panel != null) link.InvokeLink(0); });
                        }
                        break;
                    }
                    case Kind.Chip:
                    {
                        var chip = L(ce, "calmdark-squad__chip-flag calmdark-squad__chip-flag--" + b.Tone, b.Text);
                        Paint(chip, b.Bg, b.Fg);
                        // FM's own toggle, looked up by its text at click
                        // time (the grid re-binds its players, so an old one
                        // may belong to someone else now).
                        Click(chip, () => PressChip(b.El, b.Text));
                        Tip(chip, b.El);
                        break;
                    }
                    case Kind.Image:
                    {
                        var img = new SI.UI.Image();
                        img.AddToClassList(name ? "calmdark-squad__face" : "calmdark-squad__img");
                        img.pickingMode = PickingMode.Ignore;
                        img.style.width = b.W;
                        img.style.height = b.H;
                        ce.Add(img);
                        // The flag is cleared in finally, so a load that throws cannot leave later
                        // loads marked as ours.
                        Faces.Ours = true; // the load we start here is ours (see Faces)
                        try { img.SetImage(b.Key); }
                        finally { Faces.Ours = false; }
                        break;
                    }
                    case Kind.Gauge:
                    {
                        var gauge = new SIRadialGauge();
                        // The clones added to this element are plain
                        // VisualElements, where SIRadialGauge items are their
                        // own components: the bind's Init before Enable is a
                        // no-op on them (a null draw task) and the _OnInit
                        // finishing work never runs. _OnInit reads nothing
                        // from its VE but the class list, so it goes there.
                        foreach (var cls in b.Classes.Split(' ')) gauge.AddToClassList(cls);
                        gauge.pickingMode = PickingMode.Ignore;
                        gauge.style.width = b.W;
                        gauge.style.height = b.H;
                        // A flex box shrinks children below their width; a
                        // circle that got squashed this way drew as a sliver.
                        gauge.style.flexShrink = 0;
                        ce.Add(gauge);
                        // The AUGMENTED _OnInit opens by resetting the shown
                        // value to zero, which undoes every value setter the
                        // bind may have run on this object while it sat in the
                        // bind's cache (in a ticket row, the collection's slot 0).
                        gauge.RadialGaugeInit(b.Seg, b.Min, b.Max);
                        // The CURRENT colour is what drew the arc (previous is
                        // a faint tick beyond it): its by-name setter swaps
                        // m_currentStyle and recolours in one go.
                        if (!string.IsNullOrEmpty(b.Tone))
                            gauge.SetCurrentColourStyle(b.Tone);
                        gauge.SetPreviousValue(b.Prev);
                        gauge.SetShowPrevious(b.ShowPrev);
                        // The current value goes last, after its colour and the previous tick, so
                        // the arc draws once with both in place.
                        gauge.SetCurrentValue(b.Cur);
                        break;
                    }
                    case Kind.Leaf:
                    {
                        var v = new VisualElement();
                        foreach (var cls in b.Classes.Split(' ')) v.AddToClassList(cls);
                        v.pickingMode = PickingMode.Ignore;
                        v.style.width = b.W;
                        v.style.height = b.H;
                        v.style.flexShrink = 0;
                        if (b.Bg.HasValue) // the colour FM gave it (a player's chips)
                        {
                            v.style.backgroundColor = b.Bg.Value;
                            v.style.marginRight = 2;
                            // A cell aligns its items by stretch unless said
                            // otherwise, which is what made the coach icons
                            // fill their columns.
                            v.style.alignSelf = Align.FlexEnd;
                        }
                        (bars ?? ce).Add(v);
                        break;
                    }
                    case Kind.Chart:
                        DrawChart(ce, b, who);
                        break;
                }
            }
            ToneCell(ce, c, who);
            if (c.Id == "inf-team") WireStatuses(ce, cell); // fitness pill: their popup, ours
        }
    }

    /// <summary>The column's width, for the header and every row alike.</summary>
    private static void Width(VisualElement e, Col c)
    {
        // Meters share ONE width wherever they sit: FM gives "Load" 38 px and
        // "Current Ability" 52, and on the same data the tables came out at
        // different widths once one of the name columns had to give.
        // Meters never flex: a flex of 1 on one ate the whole table, the
        // name columns and the meters with it.
        if (IsMeter(c.Id))
        {
            // A meter is never narrower than MeterW and may be wider if the game gave it more.
            e.style.width = Math.Max(c.W, MeterW);
            e.style.flexShrink = 0; // the header's padding would shave it back under
            return;
        }
        if (c.Centre) e.AddToClassList("calmdark-squad--centre");
        // The name column takes the table's spare width, so the names column
        // and the meters do not bunch to the left on a wide window.
        if (c.Id == "portrait-name")
        {
            // On a narrow window the meters are given up rather than the
            // name, which otherwise ate 175 px of FM's cell for 126 px of
            // text (the faces pack the field).
            e.style.minWidth = Math.Max(140, c.W - _meterExtra);
            e.style.flexGrow = 1; e.style.flexShrink = 1;
        }
        else { e.style.width = c.W; e.style.flexShrink = 0; }
    }

    private static Label L(VisualElement parent, string cls, string text)
    {
        var l = new Label(text);
        foreach (var c in cls.Split(' ')) l.AddToClassList(c);
        // Leaf text takes no picking events anyway; this only stops the
        // hit-test walking them (a full squad is ~4000 little labels).
        l.pickingMode = PickingMode.Ignore;
        // A class list containing "--display" selects the display face.
        Dossier.View.Fonts.Set(l, cls.Contains("--display"));
        parent.Add(l);
        return l;
    }

    private static VisualElement Box(VisualElement parent, string cls)
    {
        var e = new VisualElement();
        foreach (var c in cls.Split(' ')) e.AddToClassList(c);
        e.pickingMode = PickingMode.Ignore;
        // A null parent is allowed: the box is made but left detached.
        parent?.Add(e);
        return e;
    }

    private static Label Chip(VisualElement parent, string text, Action act)
    {
        var l = L(parent, "calmdark-squad__chip", text);
        Click(l, act);
        return l;
    }

    /// <summary>Left click on a row, with the keyboard's Ctrl: FM's own event
    /// can carry no flags at all (reaching it through three layers of
    /// delegates), and its observed pointer state does, so both are watched.</summary>
    private static void RowClick(VisualElement el, Action<bool, bool> act)
    {
        el.pickingMode = PickingMode.Position;
        void Handle(ClickEvent ev)
        {
            if (ev.button != 0) return;
            // Ctrl counts when either the event or the polled keyboard reports it. Command counts
            // as Ctrl as well.
            var kb = Keyboard.current; // null if the platform has none: plain click
            var ctrl = ev.ctrlKey || ev.commandKey
                || (kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed));
            var shift = ev.shiftKey
                || (kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed));
            // What FM did and the keyboard's readings differ here: when they
            // agree the worry drops, when they do not the one carrying Ctrl
            // is the one that works.
            if (Plugin.Debug && ctrl != (ev.ctrlKey || ev.commandKey))
                Plugin.L.LogInfo("squad: Ctrl from the keyboard (the click's flags had none)");
            // Exceptions from the action are logged, not rethrown, so one bad handler does not
            // break the event dispatch.
            try { act(ctrl, shift); }
            catch (Exception ex) { Plugin.L.LogWarning($"squad: click failed: {ex.Message}"); }
        }
        // The managed delegate and its converted callback are both held in Keep, so neither is
        // collected while the element still refers to them.
        var del = (Action<ClickEvent>)Handle;
        var cb = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(del);
        Keep.Add(del); Keep.Add(cb);
        el.RegisterCallback(cb);
    }

    /// <summary>Right click when FM's own menu is not where to go: it opened
    /// under the cursor and left the screen, so this one anchors to the point
    /// the click came down on.</summary>
    private static void RightClick(VisualElement el, Action act)
    {
        el.pickingMode = PickingMode.Position;
        void Handle(PointerUpEvent ev)
        {
            if (ev.button != 1) return;
            // The pointer-up position and frame are stored before the action runs, so the menu it
            // opens can anchor and time itself from them.
            _menuPos = ev.position;
            // Which frame the gesture was on.
            _menuAt = Time.frameCount;
            try { act(); }
            catch (Exception ex) { Plugin.L.LogWarning($"squad: right click failed: {ex.Message}"); }
        }
        var del = (Action<PointerUpEvent>)Handle;
        var cb = DelegateSupport.ConvertDelegate<EventCallback<PointerUpEvent>>(del);
        Keep.Add(del); Keep.Add(cb);
        el.RegisterCallback(cb);
    }

    /// <summary>FM's own context menu for the player these rows are about,
    /// anchored under the point of the right click (the link's stock menu
    /// opens under the cursor, wherever that had been hovered).</summary>
    private static void Menu(string who, SIText link)
    {
        // With a group selected, the player under the menu is a member of it
        // and the menu (ours below, or FM's, which ignores another row) speaks
        // for the group.
        if (Plugin.Debug && _selected.Count > 0)
            Plugin.L.LogInfo($"squad: right click on {who}, {_selected.Count} selected{(_selected.Contains(who) ? "" : " (not him)")}");
        // The group menu is offered only for a selection of two or more that includes this player.
        // If SelectionMenu declines, FM's single-player menu opens instead.
        if (_selected.Count > 1 && _selected.Contains(who) && SelectionMenu(who)) return;
        // A detached link cannot place a menu, so nothing opens and the reason is logged.
        if (link == null || link.panel == null) // a filtered-out row, or no record link
        {
            Plugin.L.LogInfo($"squad: no FM name link for {who}");
            return;
        }
        // FM's own entry point, the one the link's IOnNavigableLinkRightClicked
        // implementation uses (a synthesised PointerUpEvent on displayText
        // drew Unity's "Cannot get position in panel" errors, and only some
        // of them, apparently keyed to where the link's text lands on the
        // popup). With a null event it reads the panel measurements the hover
        // set at Enter, which are current, because hovering the name was the
        // way to get here.
        link.OnNavigableLinkRightClickAction(null);
        if (Plugin.Debug) Plugin.L.LogInfo($"squad: FM's menu for {who}");
    }

    private static void Click(VisualElement el, Action act)
    {
        el.pickingMode = PickingMode.Position;
        void Handle(ClickEvent ev)
        {
            // Only the primary button counts: right and middle clicks leave the action alone.
            if (ev.button != 0) return;
            try { act(); }
            catch (Exception ex) { Plugin.L.LogWarning($"squad: click failed: {ex.Message}"); }
        }
        var del = (Action<ClickEvent>)Handle;
        var cb = DelegateSupport.ConvertDelegate<EventCallback<ClickEvent>>(del);
        Keep.Add(del); Keep.Add(cb);
        el.RegisterCallback(cb);
    }
}
