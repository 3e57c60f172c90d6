/*
 * Swaps the game's first-team player table for a list of its own. After Arm hands over a grid,
 * Update searches it for the StreamedTable: every frame for the first 60 frames, then every tenth
 * frame. Take then inserts a control bar and a scrolling head-and-body list at the table's spot in
 * its parent. The original table stays in the panel, hidden by style, so Read can keep scraping
 * its rows and headers into a Data whose Sig decides whether Draw runs again. Reads come on a slow
 * 1200-frame schedule plus bursts of retries after taps, order changes or column changes. Release
 * undoes everything, and Fail, a lost panel or a missing skin all fall back to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using static CalmDark.Dossier.View;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using UIElements = UnityEngine.UIElements;

namespace CalmDark
{
    public partial class Squad : MonoBehaviour
    {
        /// <summary>
        /// Latches the whole feature off through On; only Fail sets it, and nothing shown here
        /// clears it.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// The overlay root given to Arm; arming with a different grid releases the side panel
        /// first.
        /// </summary>
        private static UIElements.VisualElement _grid;
        private static StreamedTable _table;
        private static UIElements.VisualElement _frame;
        /// <summary>
        /// Holds the converted delegate so Release can unregister the exact callback instance that
        /// was registered.
        /// </summary>
        private static UIElements.EventCallback<UIElements.PointerUpEvent> _onTap;
        private static UIElements.VisualElement _bar, _list, _head, _body;
        private static UIElements.ScrollView _scroll;
        /// <summary>
        /// Counts fetch signals that pulled the next read forward; Update stops honouring them
        /// after 20 per taken table.
        /// </summary>
        private static int _fetchReads;
        private static bool _displayLearned;
        private static UIElements.VisualElement _probe;
        /// <summary>
        /// _sig is the Sig of the last drawn Data; _watch is the source name, column list and item
        /// count seen on every tenth frame, and a change to it starts a burst.
        /// </summary>
        private static string _sig, _watch;
        /// <summary>
        /// Frame on which the next scheduled read falls due; Update pushes it 1200 frames out on
        /// every read.
        /// </summary>
        private static int _nextRead;
        /// <summary>
        /// Last frame of the current burst window, 120 frames after Burst was called.
        /// </summary>
        private static int _burstUntil;
        /// <summary>
        /// True while the user has chosen the original table over the list.
        /// </summary>
        private static bool _showFM;
        /// <summary>
        /// Turns true once the probe resolves as absolutely positioned, the sign that the skin's
        /// stylesheet is in force.
        /// </summary>
        private static bool _checked;
        private static bool _cellClick;
        public static int Order; // 0 by line 1 XI first 2 FM's order

        private const float MeterW = 76f;
        private static float _meterExtra;
        private static bool _moraleLogged;

        private static UIElements.VisualElement _band, _bandBtns, _nextMatch, _bandCard;
        private static string _bandSig;
        private static bool _mismatchLogged, _coverageLogged;
        private static int _fetchStart;
        private static bool _fetched;

        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> _mem, _base;
        private static string _club, _baseDate, _today;
        private static bool _memDirty;
        private static UIElements.VisualElement _since;
        private static bool _sinceOpen;
        private static string _sinceSig;

        private static bool NeedApps;
        private static bool _keysWired;
        private static int _keyMove;
        private static bool _keyOpen, _keyHome, _keyEnd, _keyEsc;
        private static string _focusWho;

        private static string _arm;
        private static UIElements.VisualElement _armStrip;
        private static UIElements.VisualElement _pickPop;
        private static UIElements.VisualElement _slotSel;
        private static Data _lastData;
        private static string _slotSigSeen;
        private static DragAndDropSubsystem _dnd;
        private static bool _dragWired;
        private static string _dragSlot;
        private static string _pressSlot;
        private static Vector3 _pressAt;
        private static UIElements.VisualElement _dragOver;
        private static Vector3 _lastMove;
        private static int _moveLogs;
        private static bool _dndHooked;
        private static bool _sawFmDrag;
        private static bool _releasePending;
        private static bool _reconDone;
        private static bool _reconWired;
        private static int _reconRootCount;
        private static bool _reconXi;
        private static bool _reconOther;
        private static bool _reconTiles;
        private static string _selAnchor;
        private static UIElements.VisualElement _selBar;
        private static UIElements.VisualElement _side;
        private static UIElements.VisualElement _sideBody;
        private static UIElements.VisualElement _content;
        private static string _sideSig;
        private static UIElements.VisualElement _block;
        private static Data _lastSide;
        private static bool _tipLogged;
        private static UIElements.VisualElement _quick;
        private static ExpandingList _statusList;
        private static UIElements.VisualElement _statusAnchor;
        private static UIElements.VisualElement _statusCell;
        private static bool _statusShown;
        private static string _rowColSig;
        private static int _rowsReused;
        private static int _rowsBuilt;
        private static bool _slotAmbLogged;
        private static bool _maskLogged;
        private static Vector2 _menuPos;
        private static bool _alignLogged;

        /// <summary>
        /// Records the grid and the frame it came on; Update gives up the search 600 frames after
        /// _armedAt.
        /// </summary>
        public static void Arm(UIElements.VisualElement grid)
        {
            if (!ReferenceEquals(_grid, grid)) ReleaseSide();
            _grid = grid;
            _armedAt = Time.frameCount;
        }
        /// <summary>
        /// Pointer constructor through which the IL2CPP runtime wraps a native instance of this
        /// component.
        /// </summary>
        public Squad(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// False when Enabled is off or after any Fail.
        /// </summary>
        public static bool On => Enabled && !_failed;

        /// <summary>
        /// Makes a read due this frame and opens a 120-frame window; e.g. at frame 5000, reads also
        /// fall on each frame 5000+k for k in BurstAt, until frame 5120.
        /// </summary>
        private static void Burst()
        {
            _burstStart = Time.frameCount;
            _burstUntil = _burstStart + 120;
            _nextRead = _burstStart;
        }

        public static void Fail(string where, Exception ex)
        {
            // Once set, On stays false, so Update does nothing more.
            _failed = true;
            Plugin.L.LogWarning($"squad list off ({where}): {ex.Message}\n{ex.StackTrace}");
            // Teardown is wrapped so that a second exception can't escape Fail, which itself runs
            // inside Update's catch.
            try { Release(); } catch { }
        }

        /// <summary>
        /// Puts the original table's styles back before dropping references, detaches bar and list,
        /// and clears the frame's clip and tap callback. It then resets _sig, _watch, _checked and
        /// the size cache so the next Take starts fresh.
        /// </summary>
        private static void Release()
        {
            // Must run while _table is still set; the reference is nulled only further down.
            if (_table != null) Show(_table, true);
            Left(); Unfetch(); _fetchReads = 0;
            ReleaseSide();
            _since?.RemoveFromHierarchy(); _since = null;
            _rowEls.Clear(); _scroll = null; _quick = null; ReleasePick(); ReleaseSel(); CloseStatuses();
            _bar?.RemoveFromHierarchy();
            _list?.RemoveFromHierarchy();
            if (_frame != null) _frame.style.overflow = StyleKeyword.Null;
            // Unregisters in the same TrickleDown phase it was registered with, so the callback
            // really comes off.
            if (_frame != null && _onTap != null) _frame.UnregisterCallback(_onTap, UIElements.TrickleDown.TrickleDown);
            _table = null; _frame = null; _probe = null; _body = _head = _list = _bar = null;
            _sig = _watch = null; _checked = false; _lastCount = -1; _lastWidth = -1f;
        }

        // Move whatever draws the table, never set display.
        private static void Show(StreamedTable t, bool visible)
        {
            // StyleKeyword.Null drops each inline value, so the table's stylesheet governs it
            // again.
            if (visible)
            {
                t.style.visibility = StyleKeyword.Null;
                t.style.opacity = StyleKeyword.Null;
                t.style.position = StyleKeyword.Null; t.style.left = StyleKeyword.Null; t.style.top = StyleKeyword.Null;
                t.style.width = StyleKeyword.Null; t.style.height = StyleKeyword.Null;
                t.style.minHeight = StyleKeyword.Null; t.style.maxHeight = StyleKeyword.Null;
                _lastCount = -1; _lastWidth = -1f;    // give the draw its size back once
            }
            else
            {
                // Hiding this way keeps the table in the panel and laid out, so its rows keep
                // layout sizes that Read can use. Absolute placement at the frame's corner takes
                // it out of the flow, and Size gives it a fixed box.
                t.style.visibility = Visibility.Hidden;
                t.style.opacity = 0f;
                t.style.position = Position.Absolute; t.style.left = 0f; t.style.top = 0f;
                Size(t);
            }
        }

        /// <summary>
        /// Fixes the hidden table's height at two rows more than its item count at 40 px each; e.g.
        /// 25 players give (25+2)*40 = 1080, and an empty table gives 120. The width follows the
        /// frame's content width once that exceeds 100 px.
        /// </summary>
        private static void Size(StreamedTable t)
        {
            int n = Math.Max(t.ItemCount, 1);
            float cw = _frame != null ? _frame.contentRect.width : float.NaN;
            // The cached count means height styles are written only on a change; setting
            // _lastCount to -1 forces one rewrite.
            if (n != _lastCount)
            {
                _lastCount = n;
                float h = (n + 2) * 40f;
                t.style.height = h; t.style.minHeight = h; t.style.maxHeight = h;
            }
            if (!float.IsNaN(cw) && cw > 100f && Math.Abs(cw - _lastWidth) > 1f)
            {
                _lastWidth = cw;
                t.style.width = cw;
            }
        }

        private void Update()
        {
            if (!On) return;
            try
            {
                // A table or list that has left the panel is retired: let go, and find the new one.
                if (_table != null
                    && (_table.panel == null || _list == null || _list.panel == null))
                    Release();

                if (_table == null)
                {
                    if (_grid == null || _armedAt < 0) return;  // Squad is off, not armed, or done
                    // Frames elapsed since Arm decide both the 600-frame give-up and how often the
                    // search runs.
                    int since = Time.frameCount - _armedAt;
                    // The overlay is gone: let go, the next arm starts us again with a new table.
                    if (_grid.panel == null || since > 600) { _armedAt = -1; ReleaseSide(); return; }
                    EarlyHide();
                    // Searches every frame for the first 60 frames, then only on every tenth
                    // frame.
                    if (since > 60 && since % 10 != 0) return;
                    var live = FindTable(_grid);
                    if (live == null) return;
                    // Disarming before Take means a Take that finds no parent is not retried until
                    // the next Arm.
                    _armedAt = -1;
                    Take(live);
                    return;
                }

                // Until the probe reports the skin's style, FM's table stays up.
                if (!_checked && _probe != null && _probe.resolvedStyle.width >= 0)
                {
                    // A probe that is not absolutely positioned means the skin's rule hasn't
                    // applied; once 30 frames pass beyond _nextRead, the list is given up.
                    if (_probe.resolvedStyle.position != Position.Absolute)
                    {
                        if (Time.frameCount - _nextRead > 30)
                        {
                            Plugin.L.LogInfo("squad: the Calm Dark skin is not selected, FM's own table shows");
                            Release();
                        }
                        return;
                    }
                    _checked = true;
                    // Only now do the bar and list show and the original table hide, so a missing
                    // skin never leaves an unstyled list on screen.
                    _bar.style.visibility = StyleKeyword.Null;
                    _list.style.visibility = StyleKeyword.Null;
                    if (!_showFM) Show(_table, false);
                    _table.EnableOverprovisioning();
                }
                if (!_checked) return;

                int f = Time.frameCount;
                // Every 30 frames the probe is checked again, so a later skin switch hands the
                // screen back.
                if (f % 30 == 0 && _probe != null && _probe.resolvedStyle.position != Position.Absolute)
                {
                    Plugin.L.LogInfo("squad: the skin changed, FM's own table shows");
                    Release(); return;
                }
                WireDrag();
                PollDrag();
                if (f % 10 == 0) ReadSlots();
                if (f % 30 == 0) Place();
                AlignHead();                   // keeps the head over the body
                // Each fetch signal brings the next read to within 30 frames, up to 20 times per
                // taken table.
                if (_fetched)
                {
                    _fetched = false;
                    if (_fetchReads < 20) { _fetchReads++; _nextRead = Math.Min(_nextRead, f + 30); }
                }
                if (f % 60 == 0) LogCoverage();
                Recon();
                TickStatuses();
                TickMenu();
                // With the original table chosen, keys, sizing and reads stop here, so the hidden
                // list isn't rebuilt.
                if (_showFM) return;
                WireKeys();
                Keys();
                Size(_table);

                // A changed data source, column set or row count is a change, and needs the burst's retries.
                if (f % 10 == 0)
                {
                    var s = _table.m_streamedTableView;
                    var cols = _table.m_columnIDs;
                    var b = new StringBuilder();
                    for (int i = 0; cols != null && i < cols.Count; i++) b.Append(cols[i]).Append(',');
                    // The watch string joins source name, column IDs and item count, e.g.
                    // "name|a,b,|25".
                    string w = $"{s?._SerialisedName_k__BackingField}|{b}|{_table.ItemCount}";
                    // The first watch after a Take only records; later differences start a burst.
                    if (w != _watch) { if (_watch != null) Burst(); _watch = w; }
                }
                // A read is due when the slow schedule comes up or, inside the burst window, when
                // this frame's offset from _burstStart appears in BurstAt.
                bool due = f >= _nextRead || (f <= _burstUntil && Array.IndexOf(BurstAt, f - _burstStart) >= 0);
                if (!due) return;
                // Moves the slow schedule 1200 frames out before reading; the lines below may pull
                // it closer.
                _nextRead = f + 1200;

                var cost = Cost.Start();
                var d = Read(_table);
                // Mid-burst, a read with fewer rows than the table holds waits for the rows to come back.
                bool settling = d.Rows.Count < _table.ItemCount && (f < _burstUntil || d.Rows.Count == 0);
                // An empty read from a non-empty table retries within 15 frames.
                if (d.Rows.Count == 0 && _table.ItemCount > 0) _nextRead = Math.Min(_nextRead, f + 15);
                // An unchanged signature costs a read but no rebuild.
                if (d.Sig != _sig && !settling)
                {
                    Draw(d);
                    _sig = d.Sig;
                    if (Plugin.Debug) Plugin.L.LogInfo(
                        $"squad: {d.Rows.Count} of {_table.ItemCount} rows, {d.Cols.Count} columns, drawn ({cost.Elapsed.TotalMilliseconds:0.0}ms)");
                }
                // Remember, LogDateColumns and DrawSide run after every settled read, even when
                // nothing redrew, and are timed together.
                if (!settling) { var rs = Cost.Start(); Remember(d); LogDateColumns(d); DrawSide(d); Cost.Add("squad side", rs); }
                Cost.Add("squad read", cost);
            }
            catch (Exception ex) { Fail("update", ex); }
        }

        /// <summary>
        /// Both searches pass a limit of 30 to PitchStore.Find; a null at either step simply means
        /// try again on a later frame.
        /// </summary>
        private static StreamedTable FindTable(UIElements.VisualElement grid)
        {
            var overview = PitchStore.Find(grid, e => e.name == "FirstTeamOverview", 30);
            if (overview == null) return null;
            return PitchStore.Find(overview, e => e.name == "playertable", 30)?.TryCast<StreamedTable>();
        }

        private static void Take(StreamedTable t)
        {
            _table = t; _frame = t.hierarchy.parent;
            if (_frame == null) { _table = null; return; }
            // Inserting the list and then the bar at this same index leaves bar, list and table in
            // that order, all in the table's old spot.
            int at = _frame.hierarchy.IndexOf(t);

            _bar = Box(null, "calmdark-squad__bar");
            // The bar takes pointer events itself, so its chips respond.
            _bar.pickingMode = PickingMode.Position;
            _quick = Box(_bar, "calmdark-squad__quick");
            Box(_bar, "calmdark-squad__grow");
            var menu = Box(_bar, "calmdark-squad__seg");
            // Each order chip clears _sig so the next read redraws, and starts a burst so that
            // read comes at once.
            Chip(menu, "By line", () => { Order = 0; _sig = null; Burst(); }).name = "squad-byline";
            Chip(menu, "XI first", () => { Order = 1; _sig = null; Burst(); }).name = "squad-xifirst";
            Chip(menu, "FM's order", () => { Order = 2; _sig = null; Burst(); }).name = "squad-fmorder";
            var mode = Box(_bar, "calmdark-squad__seg");
            Chip(mode, "Calm list", () => Swap(false)).name = "squad-ours";
            Chip(mode, "FM table", () => Swap(true)).name = "squad-fm";
            // The probe is a box in the bar; when the skin is active its class makes it absolutely
            // positioned, and Update reads that.
            _probe = Box(_bar, "calmdark-squad__probe");
            _bar.style.alignSelf = Align.Stretch;

            // Our list is the one surface: a head over a scrolling body.
            _list = Box(null, "calmdark-squad");
            _list.style.alignSelf = Align.Stretch;
            _list.name = "calmdark-squad";
            _head = Box(_list, "calmdark-squad__head");
            var scroll = new UIElements.ScrollView(UIElements.ScrollViewMode.VerticalAndHorizontal);
            _scroll = scroll;
            scroll.AddToClassList("calmdark-squad__scroll");
            SlimScroller(scroll, true);
            _list.style.overflow = Overflow.Hidden;
            _list.Add(scroll);  // the ScrollView's own content is where rows go
            _body = scroll.contentContainer;

            _frame.hierarchy.Insert(at, _list);
            _frame.hierarchy.Insert(at, _bar);
            _frame.style.overflow = Overflow.Hidden;  // so FM's table behind never runs past our bar
            // A tap on the frame may change FM's table: read again.
            Action<UIElements.PointerUpEvent> up = (_) => Burst();
            // The managed lambda becomes an IL2CPP delegate. Both objects go into Keep so neither
            // is collected while the native side can still call it.
            UIElements.EventCallback<UIElements.PointerUpEvent> onTap = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UIElements.EventCallback<UIElements.PointerUpEvent>>(up);
            Keep.Add(up);
            Keep.Add(onTap);
            _frame.RegisterCallback<UIElements.PointerUpEvent>(onTap, UIElements.TrickleDown.TrickleDown);
            _onTap = onTap;   // unregistered in Release, so a frame taken again taps once

            _list.style.display = _showFM ? DisplayStyle.None : DisplayStyle.Flex;
            // Visibility stays hidden until the probe confirms the skin, while display already
            // follows the chosen mode.
            _bar.style.visibility = Visibility.Hidden;
            _list.style.visibility = Visibility.Hidden;
            if (!_showFM) { Show(t, false); t.EnableOverprovisioning(); }
            Marks();
            _sig = null;
            _checked = false;  // the skin may land a frame later; FM shows until it does
            _nextRead = Time.frameCount;
            Burst();
            Plugin.L.LogInfo($"squad: list in place of FM's table ({t.ItemCount} players)");
        }

        /// <summary>
        /// Does nothing when no table is taken or the asked mode is already on. Going back to the
        /// list clears _sig and bursts, so the list redraws from a fresh read.
        /// </summary>
        private static void Swap(bool fm)
        {
            if (_table == null || fm == _showFM) return;
            _showFM = fm;
            Show(_table, fm);
            _list.style.display = fm ? DisplayStyle.None : DisplayStyle.Flex;
            if (!fm) { _sig = null; Burst(); }
            Place();
            Marks();
            Plugin.L.LogInfo($"squad: {(fm ? "FM's table" : "the Calm list")}");
        }

        /// <summary>
        /// Lights the chips matching Order and the mode. While the original table shows, it hides
        /// the order segment, found as the parent of the by-line chip, since ordering applies only
        /// to the list.
        /// </summary>
        private static void Marks()
        {
            if (_bar == null) return;
            SetChipOn("squad-byline", Order == 0);
            SetChipOn("squad-xifirst", Order == 1);
            SetChipOn("squad-fmorder", Order == 2);
            SetChipOn("squad-ours", !_showFM);
            SetChipOn("squad-fm", _showFM);
            var seg = PitchStore.Find(_bar, x => x.name == "squad-byline", 4)?.hierarchy.parent;
            if (seg != null) seg.style.display = _showFM ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Scrapes the live table into Data. Columns follow m_columnIDs minus Skip, and src records
        /// each kept column's cell index: IDs [a, skipped, b] give Cols [a, b] with src [0, 2].
        /// Rows are kept only when visible and laid out, then sorted by y and trimmed to ItemCount.
        /// Sig folds in the column shape, every bit of every cell, Order, _show and _arm.
        /// </summary>
        private static Data Read(StreamedTable t)
        {
            var d = new Data();
            var sb = new StringBuilder();

            var order = t.m_columnIDs;
            var src = new List<int>();

            if (order != null)
            {
                for (int c = 0; c < order.Count; c++)
                {
                    var id = order[c];
                    if (Skip.Contains(id)) continue;
                    string title = "";
                    StreamedTable.Header h = null;
                    if (t.m_headerLookup != null && t.m_headerLookup.TryGetValue(id, out h)
                        && h?.TextLabel != null)
                    {
                        title = Faces.Plain(h.TextLabel.text);
                        Fonts.Learn(h.TextLabel, display: false);
                    }
                    // Each column starts 60 wide until a real row supplies its width.
                    d.Cols.Add(new Col { Id = id, Title = title, W = 60, Sort = SortOf(h) });
                    src.Add(c);
                }
            }
            LearnDisplay();

            var rows = t.m_rows;
            if (rows != null)
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    var root = rows[r].Item1;
                    // Rows with no root, display none or no layout yet are left out of this read
                    // entirely.
                    if (root == null || root.resolvedStyle.display == DisplayStyle.None) continue;

                    var lay = root.layout;
                    if (float.IsNaN(lay.height) || lay.height < 1f) continue;  // not arranged yet

                    var cells = new List<VisualElement>();
                    Cells(root, cells);
                    if (cells.Count == 0) continue;
                    var row = new Row { Y = lay.y, Root = root };

                    for (int c = 0; c < src.Count; c++)
                    {
                        int i = src[c];
                        // Columns whose ID contains "progress" mark their cells as charts.
                        var cell = new Cell { Chart = d.Cols[c].Id.Contains("progress") };

                        // A row with fewer cells than this index keeps an empty Cell, so every
                        // row's Cells stays aligned with Cols.
                        if (i < cells.Count)
                        {
                            Bits(cells[i], cell, 0);
                            // The first real row gives each column its width.
                            float cw = cells[i].layout.width;
                            if (d.Rows.Count == 0 && !float.IsNaN(cw) && cw > 1f) d.Cols[c].W = cw;
                        }

                        row.Cells.Add(cell);
                    }

                    d.Rows.Add(row);
                }
            }

            d.Rows.Sort((a, b) => a.Y.CompareTo(b.Y));
            // After sorting by y, rows beyond ItemCount are dropped.
            if (d.Rows.Count > t.ItemCount)
                d.Rows.RemoveRange(t.ItemCount, d.Rows.Count - t.ItemCount);

            // Decide the numbers' side once, from a real player's row (the header is text, so it would
            // always say left).
            if (d.Rows.Count > 0)
                for (int c = 0; c < d.Cols.Count && c < d.Rows[0].Cells.Count; c++)
                {
                    var bs = d.Rows[0].Cells[c].Bits;
                    // A column is centred only when the first row's cell has bits and all of them
                    // are leaves or gauges; an empty cell gives false.
                    d.Cols[c].Centre = bs.Count > 0 && bs.TrueForAll(b => b.K == Kind.Leaf || b.K == Kind.Gauge);
                }

            foreach (var col in d.Cols)
                sb.Append(col.Sort).Append(col.Id).Append('=').Append(col.Title).Append(':').Append((int)col.W).Append('|');

            // Which line each player plays: from the position column, else from the mask under the
            // player's name.
            int pos = d.Cols.FindIndex(c => c.Id == "position");
            // Falls back to the assistant's best-position column when no position column is
            // present.
            if (pos < 0) pos = d.Cols.FindIndex(c => c.Id == "assistant-opinion-best-position");
            foreach (var r in d.Rows)
            {
                if (pos >= 0) r.Line = Line(First(r.Cells[pos]));
                if (r.Line == 4 || !Tr.English)
                {
                    int l = LineOfMask(WhoOfName(r, d));
                    if (l >= 0) r.Line = l;
                }

                sb.Append('\n');  // shape marker, so a grown set of columns redraws
                foreach (var cell in r.Cells)
                {
                    foreach (var b in cell.Bits)
                        sb.Append((int)b.K).Append(b.Text).Append(b.Key).Append(b.Classes)
                          .Append(b.Tone).Append(b.Bg).Append((int)b.W).Append('x').Append((int)b.H).Append(b.Cur).Append(b.Bg)
                          .Append(b.Points == null ? "" : string.Join(";", b.Points)).Append(',');
                    sb.Append('|');
                }
            }

            // Order, _show and _arm also enter the signature, so changing any of them redraws even
            // with identical rows.
            sb.Append(Order).Append(_show).Append(_arm);
            d.Sig = sb.ToString();
            return d;
        }

        // Teaches the fonts the display face, once, from a title on the frame.
        private static void LearnDisplay()
        {
            // Searches the frame only 8 deep; until such a title appears it tries again on each
            // read.
            if (_displayLearned || _frame == null) return;
            var head = PitchStore.Find(_frame, e => e.ClassListContains("title-link-primary-text"), 8);
            if (head == null) return;
            Fonts.Learn(head, display: true);
            _displayLearned = true;
        }

        /// <summary>
        /// Collects streamed-table__cell elements in tree order without descending into a found
        /// cell, so cells nested inside one stay part of it. It also stops below depth 12.
        /// </summary>
        private static void Cells(VisualElement e, List<VisualElement> into, int depth = 0)
        {
            if (depth > 12) return;
            int n = e.hierarchy.childCount;
            for (int i = 0; i < n; i++)
            {
                var k = e.hierarchy.ElementAt(i);
                if (k.ClassListContains("streamed-table__cell")) into.Add(k);
                else Cells(k, into, depth + 1);
            }
        }
    }
}
