using System.Collections.Generic;
using System;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;
using SI.UI;
using SI.Core;
using FM.UI;
using static CalmDark.Dossier.View;

namespace CalmDark;

// Lineup with each player's eligible positions inline, so filling a slot doesn't mean opening anyone's
// record: pick a gap, then click a player who fits, and FM's own shift logic does the swap.
public partial class Squad : MonoBehaviour
{
    private static void Keys()
    {
        if (_keyEsc)
        {
            _keyEsc = false;
            if (_arm != null || _pickPop != null)
            {
                ClosePick();
                ArmSlot(null);
            }
            else
            {
                ClearSel();
            }
        }
        if (_keyMove == 0 && !_keyOpen && !_keyHome && !_keyEnd) return;

        var d = _keyMove;
        var open = _keyOpen;
        var home = _keyHome;
        var end = _keyEnd;
        _keyMove = 0;
        // All key flags are consumed before the empty-list check, so a press made while there are
        // no rows is dropped rather than replayed once rows appear.
        _keyHome = _keyEnd = _keyOpen = false;
        if (_rowEls.Count == 0) return;

        // The index is -1 when the focused player is no longer listed.
        int i = _rowEls.FindIndex(r => r.who == _focusWho);
        if (home) i = 0;
        else if (end) i = _rowEls.Count - 1;
        else if (d != 0) i = i < 0 ? (d > 0 ? 0 : _rowEls.Count - 1) : Math.Clamp(i + d, 0, _rowEls.Count - 1);
        if (i < 0) return;

        Focus(_rowEls[i].who);
        // Armed mode owns the open key as it does a click, so the player's record opens only when
        // no slot is armed.
        if (open && !ArmedClick(_rowEls[i].who)) Open(_rowEls[i].who);
    }

    private static void Focus(string? who)
    {
        _focusWho = who;
        foreach (var (el, r) in _rowEls)
            if (r == who)
            {
                el.AddToClassList("calmdark-squad__row--focus");
                _scroll?.ScrollTo(el);
            }
            else el.RemoveFromClassList("calmdark-squad__row--focus");
    }

    // Which squad slots are filled. The widget redraws when FM re-lays-out; reading it again changes nothing.
    private static void ReadSlots()
    {
        if (_frame == null) return;
        if (_slotSel == null || _slotSel.panel == null)
            _slotSel = PitchStore.Find(_frame, e => e.ClassListContains("first-team-position-selector"), 10);
        // The state is cleared before the selector check, so a lost selector leaves no filled
        // slots behind rather than stale ones.
        _slotState.Clear();
        if (_slotSel == null) return;
        var buttons = new List<VisualElement>();
        All(_slotSel, e => e.TryCast<SIButton>() != null, buttons, 30);
        foreach (var b in buttons)
        {
            var texts = new List<string>();
            AllText(b, texts, 0);
            if (texts.Count > 0)
                _slotState.Add((texts[0], b.ClassListContains("tactic-position-overview-widget-item__filled")));
        }
        MarkInjuredSlots(buttons);
        SlotsChanged();
    }

    // A change to who is in which slot makes every player's fit different, so the rows and the arm
    // strip rebuild from it. Slot rectangles don't move, so the pitch overlay doesn't.
    private static void SlotsChanged()
    {
        var sig = SlotSig();
        if (sig == _slotSigSeen) return;
        // The first reading only proves the FM panel is awake: don't warm the caches for a lineup
        // the user may never reach honestly.
        bool first = _slotSigSeen == null && _slotState.Count == 0;
        _slotSigSeen = sig;
        if (first) return;
        _sig = null;
        _sideSig = null;
        Burst();
    }

    /// <summary>
    /// The result looks like "GK+,DL-" and follows pitch order, so a reorder counts as a change
    /// too.
    /// </summary>
    private static string SlotSig() => string.Join(",",
        _slotState.Select(s => s.slot + (s.filled ? "+" : "-")));

    // Slots still open, in pitch order.
    private static List<string> EmptySlots() =>
        _slotState.Where(s => !s.filled).Select(s => s.slot).ToList();

    // Arming a slot turns the list into pick-from-list: click a player and FM's own drag runs onto
    // the slot's button, which is the swap FM already ships. The list stays, only the prompt differs.
    private static void ArmSlot(string? slot)
    {
        _arm = slot;
        ClosePick();
        DrawArm();
        // Fit badges name this slot now; the arm strip shows it.
        _sig = null;
        Burst();
    }

    // The arm strip sits above the list inside the panel, built with the panel's own styling so it
    // passes as ours, the same shape the dossier's status strips take.
    private static void DrawArm()
    {
        if (_frame == null || _list == null) return;
        if (_arm == null)
        {
            _armStrip?.RemoveFromHierarchy();
            _armStrip = null;
            return;
        }
        if (_armStrip == null || _armStrip.panel == null)
        {
            _armStrip = Box(null, "calmdark-squad__arm");
            _armStrip.pickingMode = PickingMode.Position;
            // The strip goes in just before the list. If the list is not a direct child, IndexOf
            // gives -1, and the Max puts the strip at the top instead.
            _frame.hierarchy.Insert(Math.Max(0, _frame.hierarchy.IndexOf(_list)), _armStrip);
        }
        _armStrip.Clear();
        L(_armStrip, "calmdark-squad__arm-title calmdark-dossier--display", "PICKING " + _arm);
        L(_armStrip, "calmdark-squad__arm-note", "Click a player to pick them here. Marked players can play this position.");
        Box(_armStrip, "calmdark-squad__grow");
        foreach (var s in EmptySlots())
            if (s != _arm) Chip(_armStrip, s, () => ArmSlot(s)).AddToClassList("calmdark-squad__pill");
        Chip(_armStrip, "Done", () => ArmSlot(null)).AddToClassList("calmdark-squad__arm-done");
        if (Fonts.NeedsSweep) Fonts.Apply(_armStrip);
    }

    // A row click while a slot is armed: ride FM's drag over, drop on the slot, then arm the next
    // empty slot so successive taps fill the lineup in line. Armed mode always owns the row click.
    private static bool ArmedClick(string? who)
    {
        if (_arm == null || who == null) return false;
        var slot = _arm;
        // The slot just filled is excluded because the slot state may not have been re-read yet.
        // When no other gap remains, FirstOrDefault gives null and arming ends.
        if (PickSlot(who, slot)) ArmSlot(EmptySlots().Where(s => s != slot).FirstOrDefault());
        // The result is true even when the pick fails, so a click on a row in armed mode never
        // falls through to opening the player.
        return true;
    }

    // FM's per-row position dropdown, found by its column so it survives the crown moving. Picking an
    // entry there is likeliest to pass FM's own checks, so it is the second way picking tries, and the
    // one to fall back on if the drag is refused.
    private static SIDropdown? DropdownOf(string? who)
    {
        var d = _lastData;
        if (d == null || _table == null || who == null) return null;
        var cols = _table.m_columnIDs;
        int pc = cols == null ? -1 : cols.IndexOf("position-dropdown");
        if (pc < 0) return null;
        foreach (var row in d.Rows)
        {
            if (WhoOf(row, d) != who || row.Root == null) continue;
            var tds = new List<VisualElement>();
            Cells(row.Root, tds, 0);
            // The column index comes from the table header. A row with fewer cells than that has
            // no dropdown to offer.
            if (pc >= tds.Count) return null;
            var found = new List<VisualElement>();
            All(tds[pc], e => e.TryCast<SIDropdown>() != null, found, 20);
            return found.Count > 0 ? found[0].TryCast<SIDropdown>() : null;
        }
        return null;
    }

    private static DragAndDropSubsystem? Dnd()
    {
        if (_dnd != null) return _dnd;
        try
        {
            var m = GameSubsystems.s_typeToSubsystem;
            if (m != null && m.TryGetValue(Il2CppType.Of<DragAndDropSubsystem>(), out var ss) && ss != null)
                _dnd = new DragAndDropSubsystem(ss.Cast<Il2CppSystem.Object>().Pointer);
        }
        catch (Exception e) { Plugin.L.LogInfo($"squad: FM's drag system not found: {e.Message}"); }
        return _dnd;
    }

    // The slot's drag source: the FMDraggableObject the pitch wraps around its buttons, found by
    // walking out of the button rather than assuming the structure stands still.
    private static FMDraggableObject? SlotDrag(string? slot)
    {
        if (_slotSel == null) return null;
        var buttons = new List<VisualElement>();
        All(_slotSel, e => e.TryCast<SIButton>() != null, buttons, 30);
        foreach (var b in buttons)
        {
            var texts = new List<string>();
            AllText(b, texts, 0);
            if (texts.Count == 0 || texts[0] != slot) continue;
            for (var p = b.hierarchy.parent; p != null && p != _slotSel; p = p.hierarchy.parent)
            {
                var d = p.TryCast<FMDraggableObject>();
                if (d != null) return d;
            }
        }
        return null;
    }

    // The drop target for a player's row: the squad table row itself, which is where FM shows its
    // highlight when a slot is dragged onto someone.
    private static FMDropTarget? RowDrop(string? who)
    {
        var d = _lastData;
        if (d == null) return null;
        foreach (var row in d.Rows)
        {
            if (WhoOf(row, d) != who || row.Root == null) continue;
            // The search looks upward first, stopping at the table. Failing that, it searches
            // breadth-first below the row, skipping the root itself because the upward walk has
            // already tested it.
            for (var p = (VisualElement)row.Root; p != null && p != _table; p = p.hierarchy.parent)
            {
                var t = p.TryCast<FMDropTarget>();
                if (t != null) return t;
            }
            var q = new Queue<VisualElement>();
            q.Enqueue(row.Root);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                var t = c.TryCast<FMDropTarget>();
                if (t != null && c != row.Root) return t;
                for (int i = 0; i < c.hierarchy.childCount; i++) q.Enqueue(c.hierarchy.ElementAt(i));
            }
            // Only the first row matching the player is searched.
            return null;
        }
        return null;
    }

    // Put a player into a slot by handing FM the same drag its own pitch performs: take the slot,
    // drop it on the row, and FM's SquadOverview.OnDragFinished does the rest, the shift, the sounds,
    // the validation. It is synchronous, so the squad is rebuilt by the time this returns.
    private static bool PickSlot(string who, string slot)
    {
        var src = SlotDrag(slot);
        var dst = RowDrop(who);
        var dnd = Dnd();
        if (src == null || dst == null || dnd == null)
        {
            Plugin.L.LogInfo($"squad: pick {slot} for {who}: slot drag {src != null}, row drop {dst != null}, drag system {dnd != null}");
            return false;
        }
        try
        {
            // Drive FM's own drag: start it on the slot, set where the drop lands, ask whether the
            // target will take it, then drop. Every step is FM's, none are faked.
            src.OnStartDrag();
            if (!dnd.IsDragging) { Plugin.L.LogInfo($"squad: pick {slot} for {who}: FM's drag did not start"); return false; }
            return DropOn(dnd, dst, who, slot);
        }
        catch (Exception e)
        {
            Plugin.L.LogInfo($"squad: pick {slot} for {who} failed: {e.Message}");
            try { if (dnd.IsDragging) dnd.CancelDrag(); } catch { }
            return false;
        }
    }

    private static bool DropOn(DragAndDropSubsystem dnd, FMDropTarget dst, string who, string slot)
    {
        var wrapped = new IDropTarget(dst.Pointer);
        // Positioning and enter/side updates are best effort. CanDrop is what decides whether the
        // drop goes ahead.
        try { dnd.SetDragPosition(dst); } catch { }
        try { dst.DraggableEnter(dnd.State); dst.UpdateDropSide(dnd.State); } catch { }
        bool can = dst.CanDrop(dnd.State);
        if (Plugin.Debug) Plugin.L.LogInfo($"squad: pick {slot} for {who}: drop on {Desc(dst)}, can drop {can}");
        // A refused drop is cancelled so no drag is left hanging on FM's side.
        if (!can) { dnd.CancelDrag(); return false; }
        dnd.SetDropTarget(wrapped);
        dnd.Drop(wrapped);
        // Any drag FM leaves running after the drop is cancelled.
        if (dnd.IsDragging) dnd.CancelDrag();
        // All signatures are reset so the next pass re-reads the slots and rebuilds the rows and
        // strip from the new lineup.
        _slotSigSeen = null;
        _sig = null;
        _sideSig = null;
        Burst();
        return true;
    }

    // Whole-panel drag, same engine: press a slot to pick it up, drag if it means it, release over a
    // row. A grab that never moves clicks as before.
    private static void WireDrag()
    {
        if (_dragWired || _frame?.panel == null) return;
        _dragWired = true;
        var vt = _frame.panel.visualTree;
        Action<PointerDownEvent> onDown = ev =>
        {
            try
            {
                var el = ev.target?.TryCast<VisualElement>();
                SelOutside(el, ev.button, ev.position);
                DragDown(el, ev.position, ev.button);
            }
            catch { }
        };
        Action<PointerMoveEvent> onMove = ev =>
        {
            try { DragMove(ev.position, ev.pressedButtons); }
            catch { }
        };
        Action<PointerUpEvent> onUp = ev => { try { DragUp(ev.position); } catch (Exception e) { Plugin.L.LogInfo($"squad: slot drop failed: {e.Message}"); } };
        var downD = DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(onDown);
        var moveD = DelegateSupport.ConvertDelegate<EventCallback<PointerMoveEvent>>(onMove);
        var upD = DelegateSupport.ConvertDelegate<EventCallback<PointerUpEvent>>(onUp);
        // The managed lambdas and their converted wrappers are held in Keep so the collector can't
        // free them while the native side still calls them.
        Keep.Add(onDown); Keep.Add(onMove); Keep.Add(onUp);
        Keep.Add(downD); Keep.Add(moveD); Keep.Add(upD);
        // Trickle-down lets the root see presses before child elements handle or stop them.
        vt.RegisterCallback(downD, TrickleDown.TrickleDown);
        vt.RegisterCallback(moveD, TrickleDown.TrickleDown);
        vt.RegisterCallback(upD, TrickleDown.TrickleDown);
    }

    private static void DragDown(VisualElement? target, Vector3 pos, int button)
    {
        // The pressed slot is reset on every press, so a press outside any slot never leaves an
        // old one live.
        _pressSlot = null;
        // Only the primary button can start a slot drag.
        if (button != 0 || target == null || _showFM || _list == null || _list.panel == null || _slotSel == null) return;
        if (!Within(target, _slotSel)) return;
        for (var p = target; p != null && p != _slotSel; p = p.hierarchy.parent)
        {
            if (p.TryCast<SIButton>() == null) continue;
            var tx = new List<string>();
            AllText(p, tx, 0);
            if (tx.Count > 0) { _pressSlot = tx[0]; _pressAt = _lastMove = pos; _moveLogs = 0; }
            if (Plugin.Debug) Plugin.L.LogInfo($"squad drag: press on slot {_pressSlot} at {pos}");
            // The walk stops at the first button even if it has no label, so an unlabelled button
            // never picks up a slot.
            return;
        }
    }

    private static string? DraggedSlot(Vector3 pos)
        => _pressSlot != null && (pos - _pressAt).sqrMagnitude > 8f * 8f ? _pressSlot : null;

    private static (VisualElement? el, string? id) RowAt(Vector3 pos)
    {
        if (_scroll == null || !_scroll.worldBound.Contains(pos)) return (null, null);
        foreach (var (el, who) in _rowEls)
            if (el.worldBound.Contains(pos)) return (el, who);
        return (null, null);
    }

    // Which rows can play the armed slot or, while dragging, the slot FM is carrying.
    private static void Mark(string? slot)
    {
        foreach (var (el, who) in _rowEls)
        {
            // A slot being dragged takes precedence over the armed slot.
            var need = slot ?? _arm;
            el.EnableInClassList("calmdark-squad__row--fits",
                need != null && Fits(Val(who, "positions", "position"), need));
        }
    }

    // Whether a drag is over and, if so, where it ended. The drag system is re-read each block in case
    // the dropdown's own wiring built it after the first look.
    private static void PollDrag()
    {
        // A release flagged by FM's state callback is handled here, on the next poll, at the last
        // pointer position seen, rather than inside FM's own notification.
        if (_releasePending)
        {
            _releasePending = false;
            DragUp(_lastMove);
        }
        // While FM's drag runs, its position drives the row highlight.
        if (_pressSlot != null && _dnd != null && _dnd.IsDragging)
        {
            var p = _dnd.DragPosition;
            DragMove(new Vector3(p.x, p.y, 0), 1);
        }
        if (_dndHooked) return;
        var dnd = Dnd();
        if (dnd == null) return;
        _dndHooked = true;
        Action<DragAndDropSubsystem> act = sys =>
        {
            try
            {
                // The drag system only ever serves one drag at a time, so FM's ending while our slot
                // was pressed means that drag is ours. FM tells us when its own drag starts too.
                if (Plugin.Debug)
                    Plugin.L.LogInfo($"squad drag: FM's drag {(sys.IsDragging ? "started" : "ended")}, slot pressed {_pressSlot ?? "none"}, last move {_lastMove}");
                if (sys.IsDragging)
                {
                    if (_pressSlot != null) _sawFmDrag = true;
                    return;
                }
                if (_pressSlot == null) return;
                // Only a drag that started while one of our slots was pressed is treated as ours
                // to finish.
                if (!_sawFmDrag) return;
                _sawFmDrag = false;
                _releasePending = true;
            }
            catch (Exception e) { Plugin.L.LogInfo($"squad: slot drop failed: {e.Message}"); }
        };
        var del = DelegateSupport.ConvertDelegate<DragAndDropSubsystem.DragStateChanged>(act);
        // The delegates are kept alive for as long as the subscription is, and the hook is
        // attached only once.
        Keep.Add(act); Keep.Add(del);
        dnd.StateChanged += del;
    }
}
