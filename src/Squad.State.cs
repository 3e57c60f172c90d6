/*
 * Keeps the shared static state of the Squad behaviour: its settings, caches, lookup tables and
 * the small data types it builds rows from. Data holds the columns and rows, each Row holds its
 * Cells in column order, and each Cell holds a list of Bit pieces tagged with a Kind. AlignHead
 * keeps a separate header lined up with a scrolling list of rows by reading their layout and
 * copying the sizes and scroll offset onto the header. HeaderMenu opens the game's own column menu
 * by sending a synthetic pointer-up event to that column's header element. Wanted lists, for each
 * field name, the binding paths to try, in order of preference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using FM.UI;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark;

public partial class Squad : MonoBehaviour
{
    public static bool Enabled = true;

    /// <summary>
    /// Returns early until the header and scroll exist and the header is attached to a panel. Each
    /// write is guarded by a 0.5px tolerance, so a style is only set when its resolved value has
    /// drifted.
    /// </summary>
    static void AlignHead()
    {
        if (_head == null || _scroll == null || _head.panel == null) return;

        // The rows can carry a scrollbar the header does not share. Its width is the scroll's
        // width less its viewport's, and the head reserves that much padding on the right in
        // the slot the scrollbar would fill. Read per frame, since the scroller appears and
        // goes as the long list loads.
        var bar = _scroll.worldBound.width - _scroll.contentViewport.worldBound.width;
        // The width is NaN before layout resolves, so the method stops there and tries again on a
        // later call.
        if (float.IsNaN(bar) || bar < 0) return;
        // Eight pixels of base padding plus the scrollbar; for example, a 12px bar gives 20px of
        // padding.
        var want = 8 + bar;
        if (Math.Abs(_head.resolvedStyle.paddingRight - want) > 0.5f)
            _head.style.paddingRight = want;

        // The body is at least as wide as the scroll's viewport.
        var width = _scroll.contentViewport.layout.width;
        // Layout widths of 1px or less are treated as not yet laid out and left alone.
        if (width > 1 && Math.Abs(_body.resolvedStyle.minWidth.value - width) > 0.5f)
            _body.style.minWidth = width;

        // The header follows the scroll: the body's width plus the scrollbar's, shifted by the
        // horizontal scroll offset.
        var lw = _body.layout.width;
        if (lw > 1)
        {
            // For example, a 900px body with a 12px bar gives a 912px header; flexShrink 0 stops
            // the parent from squeezing it back.
            var target = lw + bar;
            if (Math.Abs(_head.resolvedStyle.width - target) > 0.5f)
            {
                _head.style.width = target;
                _head.style.flexShrink = 0;
            }
            // The offset is negated so the header moves with the content; after scrolling 150px
            // right it is translated by -150.
            var x = -_scroll.scrollOffset.x;
            if (Math.Abs(_head.resolvedStyle.translate.x - x) > 0.5f)
                _head.style.translate = new Translate(x, 0);
        }

        // Debug: log once how far each column of the first row sits from the header's.
        if (!Plugin.Debug || _alignLogged || _rowEls.Count == 0) return;
        var a = _rowEls[0].row;
        var n = Math.Min(a.hierarchy.childCount, _head.hierarchy.childCount);
        if (n == 0 || a.layout.width < 1) return;
        // The flag is set only after a row with children and a width exists, so logging keeps
        // retrying until the first row is laid out.
        _alignLogged = true;
        var sb = new StringBuilder();
        // Each entry is the column index and the gap in world x between the row's child and the
        // header's child; 0 means the two line up.
        for (var i = 0; i < n; i++)
            sb.Append(i + ":" + (a.hierarchy.ElementAt(i).worldBound.x - _head.hierarchy.ElementAt(i).worldBound.x).ToString("0.#") + " ");
        Plugin.L.LogInfo($"squad: column offsets row-head (bar {bar:0.#}px): {sb}");
    }

    /// <summary>
    /// Finds the game's header for the column id in _table.m_headerLookup, and logs and returns if
    /// there is none or it has no root element.
    /// </summary>
    static void HeaderMenu(string id)
    {
        // Failures from the interop calls are logged with their message and not rethrown.
        try
        {
            var head = _table?.m_headerLookup;
            if (head == null || !head.ContainsKey(id))
            {
                Plugin.L.LogInfo("squad: no FM header for " + id);
                return;
            }
            var h = head[id]?.Root;
            if (h == null)
            {
                Plugin.L.LogInfo("squad: FM's header for " + id + " has no element");
                return;
            }
            // Builds a pooled pointer-up at _menuPos with button 1 and a single click, then
            // targets it at the header so PopulateEvent builds that header's menu, anchored
            // bottom-left and cascading right.
            var press = PointerUpEvent.GetPooled(UnityEngine.EventType.MouseUp, _menuPos, Vector2.zero, 1, 1, EventModifiers.None, 0);
            press.target = h.Cast<IEventHandler>();
            ContextMenuDescriptionManipulator.PopulateEvent(press, h, FloatingElement.Anchor.BottomLeft, CascadingMenu.CascadeDirection.Right, true);
            // The event came from a pool, so it is disposed once the menu has been populated.
            press.Dispose();
            // Records the frame on which the menu was opened.
            _menuFix = Time.frameCount;
            Burst();
            if (Plugin.Debug) Plugin.L.LogInfo("squad: FM's column menu for " + id);
        }
        catch (Exception ex) { Plugin.L.LogInfo("squad: column menu failed: " + ex.Message); }
    }

    private static readonly int[] BurstAt = { 0, 12, 30, 60, 120 };
    private static int _burstStart = -1000;

    private static int _armedAt = -1, _lastCount = -1; private static float _lastWidth = -1f;
    private static readonly List<object> Keep = new();
    static readonly HashSet<string> Skip = new() { "default-selection-column" };

    /// <summary>
    /// Group names by index; Row.Line defaults to 4, which is OTHERS here.
    /// </summary>
    static readonly string[] Lines = { "GOALKEEPERS", "DEFENDERS", "MIDFIELDERS", "FORWARDS", "OTHERS" };

    /// <summary>
    /// NaN compares false with every number, so any check against these must use float.IsNaN.
    /// </summary>
    static float _fmTop = float.NaN, _fmH = float.NaN;

    static float _setTop = float.NaN;

    /// The binding paths each field is read from, in order of preference.
    private static readonly (string, string)[] Wanted =
    {
        ("surname", "binding.surname"), ("surname", "binding.Person.Surname"), ("surname", "binding.Name"),
        ("age", "binding.age"), ("age", "binding.Person.Age"), ("age", "binding.Age"),
        ("wage", "binding.ContextTeamContract.Wage.DisplayValue"), ("wage", "binding.FullContract.Wage.DisplayValue"),
        ("wage", "binding.Person.FullContract.Wage.DisplayValue"),
        ("contract-end", "binding.fullcontract.enddate"), ("contract-end", "binding.FullContract.EndDateDescription"),
        ("contract-end", "binding.Person.FullContract.EndDateDescription"), ("contract-end", "binding.ContextTeamContract.EndDate"),
        ("apps", "binding.overallappearances.DisplayValue"), ("apps", "binding.overallappearances.PropertyValue"),
        ("apps", "binding.Appearances"), ("apps#", "binding.overallappearances.SortValue"),
        ("pt", "binding.contextteamcontract.agreedplayingtime.DisplayValue"), ("pt", "binding.FullContract.AgreedPlayingTime.DisplayValue"),
        ("pt", "binding.Person.FullContract.AgreedPlayingTime.DisplayValue"), ("pt#", "binding.contextteamcontract.agreedplayingtime.SortValue"),
        ("pt-happy", "binding.PlayingTimeHappinessLevel"),
        ("condition", "binding.condition"), ("sharpness", "binding.sharpness"), ("morale", "binding.morale"),
        ("yellows", "binding.yellowcards.propertyvalue"),
        ("injury", "binding.currentinjury.InjuryDurationShort"), ("injury", "binding.CurrentInjury.InjuryDuration"),
        ("bestpos", "binding.CoachBestPositionString"), ("bestpos", "binding.coachbestposition.DisplayValue"),
        ("bestpos", "binding.coachbestposition.Name"),
        ("value#", "binding.transfervaluerange.SortValue"), ("joined", "binding.fullcontract.startdate"),
        ("positions", "binding.positioncombinedstring"),
        ("bpmask", "binding.BestPositionMask"), ("bpmask", "binding.player.BestPositionMask"),
    };

    /// <summary>
    /// One piece of a cell's content; K picks one of the six Kind values.
    /// </summary>
    internal sealed class Bit
    {
        public Kind K;
        public string Text;
        public string Key;
        public string Classes;
        public string Tone;
        public float W;
        public float H;
        public VisualElement El;
        public int Seg;
        public int Min;
        public int Max;
        public float Cur;
        public float Prev;
        public bool ShowPrev;
        public Color? Bg;
        public Color? Fg;
        public List<double> Points;
    }

    internal sealed class Col
    {
        public string Id;
        public string Title;
        public float W;
        public bool Centre;
        public int Sort;
    }

    /// <summary>
    /// Bits starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    internal sealed class Cell
    {
        public SIText Link;
        public bool Bars;
        public bool Chart;
        public List<Bit> Bits = new();
    }

    /// One player's row: the y it sits at, its binding root, the cells in column order, and
    /// the group line it belongs to.
    internal sealed class Row
    {
        public float Y;
        public BindingRoot Root;
        public List<Cell> Cells = new();
        /// <summary>
        /// Rows start in group 4, OTHERS in Lines, until they are assigned another group.
        /// </summary>
        public int Line = 4;
    }

    internal sealed class Data
    {
        public string Sig;
        public List<Col> Cols = new();
        public List<Row> Rows = new();
    }

    private sealed class Change
    {
        public string Who;
        public string Mark;
        public string What;
        public string Tone;
    }

    private sealed class Health
    {
        public string Title;
        public string State;
        public string Tone;
        public string Note;
        public List<(string, string)> Pairs = new();
    }

    private static string _tab = "profile";
    /// <summary>
    /// Six kinds of cell piece, matching Bit.K.
    /// </summary>
    internal enum Kind { Text, Image, Leaf, Chip, Gauge, Chart }
    /// <summary>
    /// Keyed by native-sized integers and not by the wrapper objects.
    /// </summary>
    private static readonly Dictionary<nint, Dictionary<string, string>> _byRoot = new();
    private static readonly HashSet<nint> _boundRoots = new();
    /// <summary>
    /// Each entry holds the three parts of one value-changed registration: the bindings, the key
    /// and the callback.
    /// </summary>
    private static readonly List<(Bindings, Bindings.Key, Bindings.ValueChangedCallback)> _binds = new();
    private static readonly List<object> _fetchKeep = new();
    private static readonly HashSet<string> _calib = new();

    /// <summary>
    /// Captures the digits after "Data1 =", with any spacing around the sign; "Data1 = 12345"
    /// yields "12345".
    /// </summary>
    private static readonly Regex GameDateRx = new(@"Data1\s*=\s*(\d+)");
    private static readonly Dictionary<string, SIText> _links = new();
    private static readonly string[] Watched = { "transfer-value", "@pt", "@injury", "@morale", "@pt-happy" };
    /// <summary>
    /// Keys match without regard to case, so "star player" also finds 0.75.
    /// </summary>
    private static readonly Dictionary<string, float> Expect = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Star Player"] = 0.75f, ["Important Player"] = 0.6f,
        ["Regular Starter"] = 0.45f, ["Squad Player"] = 0.2f,
    };

    /// <summary>
    /// "12" gives group 1 = 12 and an empty group 2; "12 (3)" gives 12 and 3; any other text fails
    /// to match.
    /// </summary>
    private static readonly Regex Apps = new(@"^(\d+)(?:\s*\((\d+)\))?$");
    private static readonly HashSet<string> _dateCols = new();

    static readonly List<(VisualElement row, string who)> _rowEls = new();

    private static readonly Dictionary<string, string> _ages = new(), _wages = new();
    /// <summary>
    /// Splits a money string into parts; "£1.5M p/w" gives pre "£", num "1.5", mul "M" and post "
    /// p/w". The prefix can hold no digit, and num takes dots and commas, so "1,250" is one number.
    /// </summary>
    private static readonly Regex Money = new(@"^(?<pre>[^\d]*)(?<num>\d[\d.,]*)\s?(?<mul>[KkMm]?)(?<post>.*)$");

    private static string _show = "all";            // all | xi | available | injured | flagged
    private static readonly HashSet<string> _sortLogged = new();

    /// <summary>
    /// LowCondition flags a condition of 0 up to ConWarn - 1; with the default of 75, a condition
    /// of 74 is low and 75 is not.
    /// </summary>
    public static int ConWarn = 75, ShpWarn = 70;

    private static readonly Dictionary<string, (Color bg, Color? fg)> _chipColours = new();

    private static int _statusOpenAt = -1, _statusCloseAt = -1;

    private static Dictionary<string, VisualElement> _rowCache = new(), _rowNext = new();
    private static int _menuAt = -1, _menuFix = -1;

    private static readonly HashSet<nint> _ddHooked = new();

    private static readonly HashSet<string> _selected = new();
    private static readonly List<VisualElement> _tiles = new();
    private static int _reconDiffAt = -1;
    private static readonly List<(string slot, bool filled)> _slotState = new();

    /// <summary>
    /// Orders tones as bad 0, warn 1, good 3, and any other value, null included, as 2.
    /// </summary>
    static int ToneRank(Change c) => c.Tone == "bad" ? 0 : c.Tone == "warn" ? 1 : c.Tone == "good" ? 3 : 2;

    /// <summary>
    /// Adds or removes the on class on the element with this name found under _bar, and does
    /// nothing if none is found.
    /// </summary>
    internal static void SetChipOn(string name, bool on)
    {
        var e = PitchStore.Find(_bar, x => x.name == name, 4);
        if (e != null) { if (on) e.AddToClassList("calmdark-squad__chip--on"); else e.RemoveFromClassList("calmdark-squad__chip--on"); }
    }

    /// <summary>
    /// False for injured players; if Int gives no int the pattern fails, and negative values are
    /// excluded. For example, 60 is low and 80 is not.
    /// </summary>
    internal static bool LowCondition(string w) => !Injured(w) && Int(Val(w, "condition"))
                is int c && c >= 0 && c < ConWarn;
}
