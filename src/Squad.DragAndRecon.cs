/*
 * Handles the pointer side of dragging a slot bubble onto a player row, keeps the position
 * dropdown's close and selection events wired, and tears down all picking state. It also checks a
 * player's position text against a slot code and logs debug probes of the surrounding UI. DragMove
 * and DragUp act only while _pressSlot holds a press recorded elsewhere. DragMove tracks _dragSlot
 * and the highlighted row under the pointer. DragUp clears that state, assigns the slot through
 * the running drag's drop target or directly, then arms the next empty slot. Recon and ReconTiles
 * run only in debug mode and use one-shot flags so each dump appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using FM.UI;
using HarmonyLib;
using SI.Bindable;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark;

public partial class Squad : MonoBehaviour
{
    // --- dragging a bubble ----------------------------------------------------
    // We pick up on the press, track the pointer ourselves, and decide where it
    // landed at release.
    static void DragMove(Vector3 pos, int pressed)
    {
        // Every drag step keys off _pressSlot, so pointer moves without a recorded press do not
        // mark slots or highlight rows.
        if (_pressSlot == null) return;                       // nothing held
        // The post-increment lets the first six moves through (counter 0 to 5), keeping the debug
        // log short.
        if (Plugin.Debug && _moveLogs++ < 6)
            Plugin.L.LogInfo($"squad drag: move {pos}, buttons {pressed}, FM dragging {Dnd()?.IsDragging}, row {RowAt(pos).id ?? "none"}");
        _lastMove = pos;

        // Mark is called only when the dragged slot changes, not on every move.
        string now = DraggedSlot(pos);
        if (now != _dragSlot)
        {
            _dragSlot = now;
            Mark(now);
        }

        // A row is looked up only while a slot is being dragged; with now null, over is null and
        // any existing highlight is removed below.
        var (over, _) = now == null ? (null, null) : RowAt(pos);
        // The old row loses the drop class before the new one gains it, so at most one row is
        // highlighted at a time.
        if (!ReferenceEquals(over, _dragOver))
        {
            _dragOver?.RemoveFromClassList("calmdark-squad__row--drop");
            _dragOver = over;
            _dragOver?.AddToClassList("calmdark-squad__row--drop");
        }
    }

    static void DragUp(Vector3 pos)
    {
        if (_pressSlot == null) return;
        // Read before the drag fields are cleared below; a null result is later treated as a plain
        // click.
        string slot = DraggedSlot(pos);

        if (Plugin.Debug && _pressSlot != null)
            Plugin.L.LogInfo($"squad drag: release at {pos}, slot {slot ?? "(not moved)"}, row {RowAt(pos).id ?? "none"}, rows {_rowEls.Count}");

        // All drag state is reset before any early return, so every release ends the drag, even
        // one off the grid or with no slot.
        _pressSlot = null;
        _dragOver?.RemoveFromClassList("calmdark-squad__row--drop");
        _dragOver = null;
        if (_dragSlot != null)
        {
            _dragSlot = null;
            Mark(null);
        }
        if (slot == null) return;                          // a click, not a drag

        string pid = RowAt(pos).id;
        if (pid == null) return;                           // let go off the grid

        // If FM's own drag is running, hand the drop to the row's drop target;
        // otherwise assign the slot to that player directly.
        var dnd = Dnd();
        // A null drag manager counts as not dragging, so the slot goes straight to PickSlot.
        bool dragging = dnd != null && dnd.IsDragging;
        if (Plugin.Debug)
            Plugin.L.LogInfo($"squad: {slot} dragged onto {pid} (FM's drag {(dragging ? "running" : "ended")})");
        bool assigned;
        if (dragging)
        {
            FMDropTarget dst = RowDrop(pid);
            // With no drop target for the row, assigned stays false and nothing is armed next.
            assigned = dst != null && DropOn(dnd, dst, pid, slot);
        }
        else
            assigned = PickSlot(pid, slot);
        // Moving on to the next slot happens only when the drop took effect and the dropped slot
        // was the armed one, or none was armed.
        if (!assigned || (_arm != null && _arm != slot)) return;

        // The armed slot is filled now, so arm the next empty one.
        string next = EmptySlots().FirstOrDefault(x => x != slot);
        // For example, if the empty slots are DL and ST and DL was just dropped, ST is armed. When
        // no other empty slot remains, FirstOrDefault gives null and that null is passed on.
        ArmSlot(next);
    }

    // --- watch the FM position dropdown ------------------------------------

    static void OpenPick(string who, VisualElement anchor)
    {
        // Without a dropdown for this player, the miss is logged and no menu opens.
        var dd = DropdownOf(who);
        if (dd == null) { Plugin.L.LogInfo($"squad: no FM dropdown for {who}"); return; }
        // Hooked before opening, so the close and selection callbacks are in place while the menu
        // is up.
        Hook(dd);

        // An exception from opening the menu is logged rather than passed to the caller.
        try { dd.ShowDropdown(); }
        catch (Exception x) { Plugin.L.LogInfo($"squad: FM's menu did not open: {x.Message}"); }
    }

    static void Hook(SIDropdown dd)
    {
        // Keyed by the native pointer; HashSet.Add returns false on a repeat, so reopening the
        // same dropdown does not stack handlers.
        if (!_ddHooked.Add(dd.Pointer)) return;      // once per dropdown, ever

        // Both handlers do the same work: clear _sig and _sideSig and call Burst. The selected
        // value is ignored.
        System.Action off = () => { _sig = null; _sideSig = null; Burst(); };
        System.Action<TypedValue> on = _ => { _sig = null; _sideSig = null; Burst(); };
        // ConvertDelegate wraps the managed delegates as Il2Cpp delegates so they can be attached
        // to the native events.
        var cOff = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<SIDropdown.DropdownClosed>(off);
        var cOn = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<TypedValue>>(on);
        // Keep holds the managed and converted delegates so they are not garbage-collected while
        // the dropdown can still call them.
        Keep.Add(off); Keep.Add(on); Keep.Add(cOff); Keep.Add(cOn);
        // Each event is attached in its own try, so a failure on one still lets the other attach.
        // Failures are dropped silently.
        try
        {
            dd.OnDropdownClosed += cOff;
        }
        catch { }
        try
        {
            dd.SelectionChanged += cOn;
        }
        catch { }
    }

    // --- the wandering bubble and its pop ----------------------------------

    static void ClosePick()
    {
        _pickPop?.RemoveFromHierarchy();
        _pickPop = null;
    }

    /// <summary>
    /// Returns picking to its idle state: closes the pop, disarms, removes the arm strip, and
    /// clears the slot selection, cached state and all drag fields.
    /// </summary>
    static void ReleasePick()
    {
        ClosePick();
        _arm = null;
        _armStrip?.RemoveFromHierarchy();
        _armStrip = null;
        _slotSel = null;
        _slotState.Clear();
        _lastData = null;
        _slotSigSeen = null;
        _dragSlot = null;
        _pressSlot = null;
        _dragOver = null;
    }

    /// <summary>
    /// Example: positions "D (RC), DM" with slot "DR" gives role D, side R. The entry "D (RC)"
    /// lists D with sides RC, so the result is true. Slot "DML" gives role DM, side L. The entry
    /// "DM" has no sides, so it defaults to C and the result is false.
    /// </summary>
    static bool Fits(string positions, string slot)
    {
        if (string.IsNullOrEmpty(positions) || string.IsNullOrEmpty(slot)
            || Regex.IsMatch(slot, @"^S\d+$")) return false;
        var (role, side) = SlotRole(slot);
        if (role == null) return false;

        foreach (var raw in positions.Split(','))
        {
            // Each entry is uppercase roles joined by slashes, optionally followed by side letters
            // in parentheses; entries of any other shape are skipped.
            var m = Regex.Match(raw.Trim(), @"^([A-Z/]+)\s*(?:\(([RLC]+)\))?$");
            if (!m.Success) continue;
            var roles = m.Groups[1].Value.Split('/');
            // An entry with no side letters counts as centre only.
            var sides = m.Groups[2].Success ? m.Groups[2].Value : "C";
            if (!roles.Contains(role)) continue;
            // A goalkeeper entry matches whatever side the slot has.
            if (role == "GK" || sides.Contains(side)) return true;
        }
        return false;
    }

    // The role words the two data sources share, and the side in the slot.
    static (string role, char side) SlotRole(string slot)
    {
        // Two-letter roles are tried before D and M. If D came first, "DMC" would be read as role
        // D with rest "MC".
        foreach (var role in new[] { "GK", "DM", "AM", "WB", "ST", "D", "M" })
        {
            if (!slot.StartsWith(role)) continue;
            var rest = slot[role.Length..];
            // The side is the first character after the role. An empty rest or any character other
            // than R or L gives C, so "AM" is centre.
            char side = rest.Length == 0 || rest[0] == 'C' ? 'C'
                      : rest[0] == 'R' ? 'R' : rest[0] == 'L' ? 'L' : 'C';
            return (role, side);
        }
        // An unknown slot gives a null role, which makes Fits return false.
        return (null, 'C');
    }

    // --- recon (debug) ---------------------------------------------------------

    static void Recon()
    {
        // ReconTiles is checked on every call and guards itself; the dumps below wait for the
        // table.
        if (!Plugin.Debug || _table == null) return;
        ReconTiles();

        // Once per life: dump a picked position cell for a starter and for
        // anyone else, and the slot selector's buttons.
        if (!_reconDone)
        {
            _reconDone = true;
            try
            {
                var cols = _table.m_columnIDs;
                // IndexOf gives -1 when the column is absent, and that skips the row scan.
                int col = cols == null ? -1 : cols.IndexOf("position-dropdown");
                var rows = _table.m_rows;
                if (col >= 0 && rows != null)
                {
                    // At most 40 rows are scanned. The loop stops once one starter cell and one
                    // other cell have been dumped.
                    for (int r = 0; r < rows.Count && r < 40; r++)
                    {
                        var cells = new List<VisualElement>();
                        Cells(rows[r].Item1, cells, 0);
                        if (col >= cells.Count) continue;
                        var texts = new List<string>();
                        AllText(cells[col], texts, 0);
                        // A row is classed by the first text in its position cell; a cell with no
                        // text counts as other.
                        bool xi = texts.Count > 0 && InXI(texts[0]);
                        if (xi ? _reconXi : _reconOther) continue;
                        if (xi) _reconXi = true; else _reconOther = true;
                        Plugin.L.LogInfo($"squad recon: Picked cell ({(xi ? "XI" : "other")}):\n{Dump(cells[col], 0, 14)}");
                        if (_reconXi && _reconOther) break;
                    }
                }

                var selector = PitchStore.Find(_frame, e => e.ClassListContains("first-team-position-selector"), 10);
                if (selector != null)
                {
                    var buttons = new List<VisualElement>();
                    All(selector, e => e.TryCast<SIButton>() != null, buttons, 30);
                    Plugin.L.LogInfo($"squad recon: slot selector parent chain: {Chain(selector, 4)}");
                    if (buttons.Count > 0)
                        Plugin.L.LogInfo($"squad recon: first slot button:\n{Dump(buttons[0], 0, 10)}");
                    if (buttons.Count > 2)
                        Plugin.L.LogInfo($"squad recon: third slot button:\n{Dump(buttons[2], 0, 10)}");
                }
            }
            catch (Exception x)
            {
                // _reconDone is already set, so a failed dump is not retried.
                Plugin.L.LogInfo($"squad recon failed: {x.Message}");
            }
        }

        // Log presses near the card, and look at the panel root shortly after.
        if (!_reconWired && _frame?.panel != null)
        {
            // The flag is set first, so the pointer callback is registered only once.
            _reconWired = true;
            var root = _frame.panel.visualTree;
            System.Action<PointerDownEvent> press = ev =>
            {
                try
                {
                    var target = ev.target?.TryCast<VisualElement>();
                    // Only presses inside the frame's grandparent are logged, or inside the frame
                    // itself when it has no grandparent.
                    if (target == null || _frame == null
                        || !Within(target, _frame.hierarchy.parent?.hierarchy.parent ?? _frame)) return;
                    Plugin.L.LogInfo($"squad recon: press on {Chain(target, 10)}");
                    // Stores the root's child count and schedules a comparison 20 frames later, to
                    // spot a popup added after the press.
                    _reconRootCount = root.hierarchy.childCount;
                    _reconDiffAt = Time.frameCount + 20;
                }
                catch { }
            };
            var cb = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(press);
            Keep.Add(press); Keep.Add(cb);
            // Registered on the trickle-down phase, so the root sees each press before the
            // target's own handlers run.
            root.RegisterCallback(cb, TrickleDown.TrickleDown);
        }

        if (_reconDiffAt > 0 && Time.frameCount >= _reconDiffAt && _frame?.panel != null)
        {
            // Setting -1 disarms the check until the next logged press schedules another.
            _reconDiffAt = -1;
            var root = _frame.panel.visualTree;
            int count = root.hierarchy.childCount;
            Plugin.L.LogInfo($"squad recon: panel root children {_reconRootCount} -> {count}");
            // Only the last three root children are searched; Math.Max keeps the start at zero
            // when there are fewer.
            for (int i = Math.Max(0, count - 3); i < count; i++)
            {
                var found = new List<VisualElement>();
                // Matches visible, laid-out elements whose classes or names mention a dropdown or
                // popup.
                All(root.hierarchy.ElementAt(i), e =>
                    (e.ClassListContains("dropdown") || e.name.Contains("ropdown") || e.name.Contains("opup")
                     || Classes(e).Contains("popup") || Classes(e).Contains("dropdown"))
                    && e.layout.height > 1f && e.resolvedStyle.display != DisplayStyle.None, found, 25);
                // The first match taller than 20 is taken as the open popup.
                var pop = found.FirstOrDefault(y => y.layout.height > 20f);
                if (pop != null)
                    Plugin.L.LogInfo($"squad recon: popup in root[{i}]:\n{Dump(pop, 0, 9)}");
            }
        }
    }

    // Debug, once per life: the tiles sharing the grid with our card, those
    // above it in full, and whatever sits in the frame header above the card.
    static void ReconTiles()
    {
        if (!Plugin.Debug || _reconTiles || _block == null || _block.panel == null || _frame == null) return;
        // Before layout, the width is NaN or zero. The flag is set only after these checks, so
        // later calls retry until the card is laid out.
        if (_block.hierarchy.parent == null || float.IsNaN(_block.layout.width) || _block.layout.width < 1) return;
        _reconTiles = true;
        try
        {
            var grid = _block.hierarchy.parent;
            Plugin.L.LogInfo($"squad recon tiles: grid {Desc(grid)} {Geo(grid)}; parent {Chain(grid.hierarchy.parent, 3)}");
            Plugin.L.LogInfo($"squad recon tiles: card {Desc(_block)} {Geo(_block)}");
            for (int i = 0; i < grid.hierarchy.childCount; i++)
            {
                var c = grid.hierarchy.ElementAt(i);
                if (ReferenceEquals(c, _block)) continue;              // Ours, already known.
                Plugin.L.LogInfo($"squad recon tiles: grid child {i} {Desc(c)} {Geo(c)}");
                // A tile counts as above the card when its bottom lies at or above the card's top,
                // with one unit of slack.
                if (c.layout.yMax <= _block.layout.yMin + 1f)          // A tile above us: dump it.
                    Plugin.L.LogInfo($"squad recon tiles: band tile {i}:\n{Dump(c, 0, 9)}");
            }
            // Anything in the frame header above the card.
            for (int i = 0; i < _frame.hierarchy.childCount; i++)
            {
                var c = _frame.hierarchy.ElementAt(i);
                // Header children are those before the first of _bar or _list; the walk stops
                // there.
                if (ReferenceEquals(c, _bar) || ReferenceEquals(c, _list)) break;
                Plugin.L.LogInfo($"squad recon tiles: header child {i} {Geo(c)}:\n{Dump(c, 0, 7)}");
            }
        }
        catch (Exception e)
        {
            Plugin.L.LogInfo($"squad recon tiles failed: {e.Message}");
        }

        static string Geo(VisualElement v) =>
            $"layout {v.layout} inline pos={v.style.position.value} top={v.style.top.value.value} left={v.style.left.value.value} w={v.style.width.value.value} h={v.style.height.value.value} resolved h={v.resolvedStyle.height}";
    }

    // Whether anc is the element itself or one of its ancestors.
    static bool Within(VisualElement e, VisualElement anc)
    {
        // Walks up from e itself, so passing the same element as anc also gives true.
        for (var n = e; n != null; n = n.hierarchy.parent)
            if (ReferenceEquals(n, anc)) return true;
        return false;
    }

    static string Chain(VisualElement e, int up)
    {
        var s = new StringBuilder();
        // up caps how many elements are listed, innermost first. With up = 2 the result is " <
        // child < parent".
        for (var n = e; n != null && up-- > 0; n = n.hierarchy.parent)
            s.Append(" < ").Append(Desc(n));
        return s.ToString();
    }

    // A short description of one element: type, name, classes, and text.
    static string Desc(VisualElement e)
    {
        // The type lookup can throw, so a failure shows "?" in place of the type name.
        string type; try { type = e.GetIl2CppType().Name; } catch { type = "?"; }
        var s = type;
        if (!string.IsNullOrEmpty(e.name)) s += "#" + e.name;
        var cls = Classes(e);
        // Space-separated classes become dot form: "a b" gives " .a.b".
        if (cls.Length > 0) s += " ." + cls.Replace(' ', '.');
        var t = e.TryCast<SIText>();
        if (t != null && !string.IsNullOrEmpty(t.text)) s += " '" + Faces.Plain(t.text) + "'";
        if (e.pickingMode == PickingMode.Ignore) s += " [noPick]";
        return s;
    }

    static string Dump(VisualElement e, int depth, int max)
    {
        var sb = new StringBuilder();
        // The overload taking a StringBuilder does the recursive walk; this one just supplies the
        // builder and returns its text.
        Dump(e, depth, max, sb, 0);
        return sb.ToString();
    }
}
