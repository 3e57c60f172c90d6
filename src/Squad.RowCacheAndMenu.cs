using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark {
  public partial class Squad : MonoBehaviour {
    static void RowCacheStart(Data d) {
      var sb = new System.Text.StringBuilder();
      // Widths are cast to int, so only whole-pixel width changes count as a different column
      // layout; the meter extra is part of the signature as well.
      foreach (var c in d.Cols) sb.Append(c.Id).Append(':').Append((int)c.W).Append(c.Centre).Append('|');
      sb.Append((int)_meterExtra);
      var sig = sb.ToString();
      // A changed signature drops every cached row, because rows built for the old columns would
      // show the wrong widths and cells.
      if (sig != _rowColSig) { _rowCache.Clear(); _rowColSig = sig; }
      // Each read fills a fresh dictionary, so a cached row that is not reused in this read is
      // gone after RowCacheEnd.
      _rowNext = new Dictionary<string, VisualElement>();
      _rowsReused = _rowsBuilt = 0;
    }
    static void RowCacheEnd() {
      // From here on the cache holds only the rows used or built in the read that just ended.
      _rowCache = _rowNext;
      if (Plugin.Debug) Plugin.L.LogInfo($"squad: rows reused {_rowsReused}, built {_rowsBuilt}");
    }
    // Everything that can differ between two reads of a row: the picked cell's chip and action
    // buttons, the selection and arm-fit states, every bar and meter in the row, and the live
    // values the stats line names (condition, sharpness, injury, pt-happy).
    static string RowKey(Row r, Data d, string who) {
      var sb = new System.Text.StringBuilder();
      var picked = PickedOf(r, d, who);
      sb.Append(who).Append('|').Append(picked).Append(InXI(picked))
        .Append(who != null && _selected.Contains(who))
        .Append(_arm != null && who != null && Fits(Val(who, "positions", "position"), _arm)).Append('|');
      foreach (var c in r.Cells) {
        // FM elements are keyed by their native pointer, so a different underlying element gives a
        // different key even when the text is the same.
        if (c.Link != null) sb.Append('L').Append(c.Link.Pointer.ToInt64());
        foreach (var b in c.Bits) {
          sb.Append((int)b.K).Append(b.Text).Append(b.Key).Append(b.Classes).Append(b.Tone)
            .Append((int)b.W).Append('x').Append((int)b.H).Append(b.Cur).Append(b.Bg)
            .Append(b.Points == null ? "" : string.Join(";", b.Points));
          if (b.El != null) sb.Append('E').Append(b.El.Pointer.ToInt64());
        }
        sb.Append('|');
      }
      if (who != null) sb.Append(Val(who, "condition")).Append(Val(who, "sharpness"))
                        .Append(Val(who, "injury")).Append(Val(who, "pt-happy"));
      return sb.ToString();
    }
    // A cached row for this exact content, back into the new cache and the body; false means
    // this row is new (or was built for another content) and gets built as always.
    static bool ReuseRow(string key, string who) {
      // A key already taken in this read is refused, so two rows with identical content never
      // share one element; the second one is built anew.
      if (_rowNext.ContainsKey(key) || !_rowCache.TryGetValue(key, out var row) || row == null) return false;
      _body.Add(row);
      _rowNext[key] = row;
      if (who != null) _rowEls.Add((row, who));
      _rowsReused++;
      return true;
    }
    // A first-time row goes into the new cache too; reused rows are added where they were found.
    static void KeepRow(string key, VisualElement row) {
      // Of several identical rows built in one read, only the first is cached; the rest still
      // count as built.
      if (!_rowNext.ContainsKey(key)) _rowNext[key] = row;
      _rowsBuilt++;
    }
    // Rings the pitch's slot buttons that an injured XI pick stands in: by the slot his own
    // position mask names where there is one, else by his pick's slot key, when the injured
    // picks at that key are at least as many as the buttons carrying it. Without a table read
    // (or with FM's columns on) every ring is cleared.
    static void MarkInjuredSlots(List<VisualElement> buttons) {
      var d = _lastData;
      // How many XI picks each slot key has, and how many of them are injured.
      var forced = new Dictionary<string, (int all, int injured)>();
      var ownSlots = new HashSet<string>();   // slots the position masks of injured picks name
      if (d != null && !_showFM)
        foreach (var r in d.Rows)
        {
          var who = WhoOf(r, d); var picked = PickedOf(r, d, who);
          if (!InXI(picked)) continue;
          // A pick label that does not match the pattern gets no key and is left out of the
          // counts.
          var key = PickKey(picked); if (key == null) continue;
          var f = forced.GetValueOrDefault(key); var inj = Injured(who);
          forced[key] = (f.all + 1, f.injured + (inj ? 1 : 0));
          // An injured pick whose mask names a slot is also counted under his key; the ownSlots check
          // below skips that key so he is not ringed twice.
          if (inj) { var slot = SlotOfMask(MaskOf(r)); if (slot != null) ownSlots.Add(slot); }
        }
      var labels = new List<(VisualElement fm, string key)>();
      foreach (var b in buttons)
      {
        var texts = new List<string>(); AllText(b, texts, 0);
        var (role, wing) = texts.Count > 0 ? SlotRole(texts[0]) : (null, 'C');
        labels.Add((b, role == null ? null : role + wing));
      }
      foreach (var (fm, key) in labels)
      {
        var mark = false;
        // the button's own label is a slot an injured pick's position mask names
        var own = ButtonLabel(fm);
        if (own != null && ownSlots.Contains(own)) mark = true;
        else if (key != null && forced.TryGetValue(key, out var f) && f.injured > 0
                 && !ownSlots.Any(x => SlotRoleKey(x) == key))
        {
          // an injured pick holds this key and no mask placed him: mark unless more buttons
          // share the key than there are injured picks at it; say so once
          var others = labels.Count(s => s.key == key);
          // With two MCC buttons and one injured MCC pick, others is 2 and injured is 1, so
          // neither is ringed; with two injured picks, both are.
          mark = others == 1 || f.injured >= others;
          if (!mark && Plugin.Debug && !_slotAmbLogged)
            { _slotAmbLogged = true; Plugin.L.LogInfo($"squad: an injured pick at {key} shares the position with another slot: not marked"); }
        }
        fm.EnableInClassList("calmdark-slot--injured", mark);
      }
    }
    // "CD (R)" -> "CDR", "MC" -> "MCC": the label's initials plus the wing letter, C when none.
    static string PickKey(string picked) {
      var m = Regex.Match(picked.Trim(), @"^([A-Z]+)\s*(?:\(([RLC])\))?$");
      if (!m.Success) return null;
      return m.Groups[1].Value + (m.Groups[2].Success ? m.Groups[2].Value : "C");
    }

    // The position bitmask of FM's position icon inside the row, 0 when there is none.
    static uint MaskOf(Row r) => r.Root == null ? 0 :
      PitchStore.Find(r.Root, e => e.TryCast<FMPitchPositionIcon>() != null, 24) is VisualElement pe &&
      pe.TryCast<FMPitchPositionIcon>() is FMPitchPositionIcon fp ? fp.m_mask : 0;

    // The slot a bitmask value stands for, the central ones with their wing letter; the first
    // mask read is logged once.
    static string SlotOfMask(uint m) {
      if (m == 0) return null;
      // The wing bits are read first, but they are appended only to the central slots; side slots
      // such as DR ignore them.
      var wing = (m & 0x200000) != 0 ? "R" : (m & 0x100000) != 0 ? "L" : "";
      // The lowest matching bit wins, so a mask with several position bits set yields the first
      // slot in this chain.
      var slot =
        (m & 1) != 0 ? "GK" : (m & 4) != 0 ? "DR" : (m & 8) != 0 ? "DL"
        : (m & 16) != 0 ? "DC" + wing
        : (m & 32) != 0 ? "WBR" : (m & 64) != 0 ? "WBL"
        : (m & 128) != 0 ? "DMC" + wing
        : (m & 256) != 0 ? "MR" : (m & 512) != 0 ? "ML"
        : (m & 1024) != 0 ? "MC" + wing
        : (m & 2048) != 0 ? "AMR" : (m & 4096) != 0 ? "AML"
        : (m & 8192) != 0 ? "AMC" + wing
        : (m & 16384) != 0 ? "STC" + wing
        : (m & 32768) != 0 ? "STR" : (m & 65536) != 0 ? "STL" : null;
      if (Plugin.Debug && !_maskLogged)
        { _maskLogged = true; Plugin.L.LogInfo($"squad: FM's position mask 0x{m:X} = slot {slot ?? "?"}"); }
      return slot;
    }
    // A slot name as role plus wing letter, the form the slot buttons are keyed by, so the two
    // compare directly.
    static string SlotRoleKey(string slot)
    {
      var (role, wing) = SlotRole(slot);
      return role == null ? null : role + wing;
    }
    // The first text inside a button, or null.
    static string ButtonLabel(VisualElement b) { var t = new List<string>(); AllText(b, t, 0); return t.Count > 0 ? t[0] : null; }
    // Show the table's scrollbars as slim 6px tracks without their minus and plus buttons; the
    // horizontal one only when the table scrolls sideways.
    internal static void SlimScroller(ScrollView sv, bool sideways = false)
    {
      try
      {
        sv.horizontalScrollerVisibility = sideways ? ScrollerVisibility.Auto : ScrollerVisibility.Hidden;
        var h = sideways ? sv.horizontalScroller : null;
        if (h != null)
        {
          // Height, min and max are all set to the same value so the layout cannot stretch the
          // track.
          h.style.height = h.style.minHeight = h.style.maxHeight = 6;
          h.style.borderLeftWidth = h.style.borderRightWidth = h.style.borderTopWidth = h.style.borderBottomWidth = 0;
          // Fully transparent, so only the slider shows over the table.
          h.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
          h.lowButton.style.display = DisplayStyle.None; h.highButton.style.display = DisplayStyle.None;
          h.slider.style.marginLeft = h.slider.style.marginRight = 0;
          h.slider.style.marginTop = h.slider.style.marginBottom = 0;
          h.slider.style.height = h.slider.style.minHeight = 6;
        }
        var s = sv.verticalScroller;
        // Without a vertical scroller there is nothing more to style; the horizontal one has
        // already been handled.
        if (s == null) return;
        s.style.width = s.style.minWidth = s.style.maxWidth = 6;
        s.style.borderLeftWidth = s.style.borderRightWidth = s.style.borderTopWidth = s.style.borderBottomWidth = 0;
        s.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
        s.lowButton.style.display = DisplayStyle.None; s.highButton.style.display = DisplayStyle.None;
        s.slider.style.marginLeft = s.slider.style.marginRight = 0;
        s.slider.style.marginTop = s.slider.style.marginBottom = 0;
        s.slider.style.width = s.slider.style.minWidth = 6;
      }
      catch (Exception e) { Plugin.L.LogInfo($"squad: scroller style failed: {e.Message}"); }
    }
    // Open FM's own table menu for the pointer's row (or else a selected one): the first FM
    // cell in those rows that has a context menu manipulator is handed a pooled pointer-up
    // event at the right-click's position.
    static bool SelectionMenu(string who)
    {
      try {
        var d = _lastData; if (d == null) { Plugin.L.LogInfo("squad: selection menu: no table read"); return false; }
        SI.Bindable.StreamedTable.Cell mine = null;
        // The pointer's row first, then the selected ones (order preserved).
        var targets = new List<Row>();
        var mr = d.Rows.Find(x => WhoOf(x, d) == who);
        if (mr != null) targets.Add(mr);
        // Excluding mr keeps the pointer's row from being tried twice when it is also selected.
        targets.AddRange(d.Rows.FindAll(x => x != mr && _selected.Contains(WhoOf(x, d))));
        foreach (var t in targets) { if (t.Root == null) continue;
          var cells = new List<VisualElement>();
          All(t.Root, e => e.TryCast<SI.Bindable.StreamedTable.Cell>() != null, cells, 12);
          // This break only leaves the cell loop; the check on the next line leaves the row loop.
          foreach (var ve in cells) { var c = ve.TryCast<SI.Bindable.StreamedTable.Cell>(); if (c?.ContextMenuManipulator != null) { mine = c; break; } }
          if (mine != null) break; }
        if (mine == null) { Plugin.L.LogInfo($"squad: no FM cell menu for {who} ({targets.Count} rows tried, {targets.FindAll(x => x.Root != null).Count} with an FM row)"); return false; }
        // The event is placed at the stored right-click position so the menu opens where the user
        // clicked.
        var copy = PointerEventBase<PointerUpEvent>.GetPooled(EventType.MouseUp, _menuPos, Vector2.zero, 1, 1, EventModifiers.None, 0);
        copy.target = mine.Cast<IEventHandler>();
        mine.ContextMenuManipulator.OpenOnShortcutEvent(copy);
        // The event is disposed once the call returns, handing the pooled event back.
        copy.Dispose();
        // Storing the frame lets TickMenu wait at least one frame before it looks for the menu.
        _menuFix = Time.frameCount;
        if (Plugin.Debug) Plugin.L.LogInfo($"squad: FM's table menu for {_selected.Count} selected (from {who})");
        return true; }
      catch (Exception e) { Plugin.L.LogInfo($"squad: selection menu failed: {e.Message}"); return false; }
    }
    // Once FM's menu has laid itself out (given up after 20 frames), move its box so it starts
    // at the right-click position, kept inside the panel, unless it is already within 40px of it.
    static void TickMenu()
    {
      if (_menuFix < 0 || _frame?.panel == null) return;
      var age = Time.frameCount - _menuFix;
      // Age 0 is the frame in which the menu was opened; its layout is not there yet.
      if (age < 1) return;                                            // the open event has not landed yet
      if (age > 20) { if (Plugin.Debug) Plugin.L.LogInfo("squad: FM's menu not found to place"); _menuFix = -1; return; }
      var floating = Find(_frame.panel.visualTree, e => e.name == "floating-element-root", 6);
      if (floating == null) return;
      var kids = new List<VisualElement>();
      All(floating, e => {
        // A type-name lookup that throws counts as no match instead of ending the search.
        string tn; try { tn = e.GetIl2CppType().Name; } catch { tn = ""; }
        return tn.Contains("CascadingMenu") && e.layout.height > 20 && e.resolvedStyle.display != DisplayStyle.None;
      }, kids, 8);
      if (kids.Count == 0) return;
      // This is cleared before any move, so the menu is placed once even if the code below returns
      // early.
      _menuFix = -1;
      var box = kids[0];
      var r = box.worldBound;
      // The outermost ancestor below the floating root that is not much larger than the menu.
      var mod = box;
      for (var p = box.hierarchy.parent; p != null && p.name != "floating-element-root"; p = p.hierarchy.parent)
      {
        var pr = p.worldBound;
        // The climb stops at the first ancestor more than 60px wider or taller than the menu, so a
        // full-screen container is never moved.
        if (pr.width > r.width + 60 || pr.height > r.height + 60) break;
        mod = p;
      }
      var dx = _menuPos.x - r.xMin; var dy = _menuPos.y - r.yMin;
      if (Plugin.Debug) Plugin.L.LogInfo($"squad: FM's menu {Desc(box)} at {r}, pointer {_menuPos}");
      if (Math.Abs(dx) < 40 && Math.Abs(dy) < 40) return;             // already clearly under the pointer
      var tr = _frame.panel.visualTree.worldBound;
      // For example, with a panel right edge of 1920, a menu width of 300 and a pointer x of 1800,
      // x is min(1800, 1612) = 1612, which keeps an 8px margin.
      var x = Math.Min(_menuPos.x, tr.xMax - r.width - 8);
      var y = Math.Min(_menuPos.y, tr.yMax - r.height - 8);
      var t = mod.resolvedStyle.translate;
      // The offset is added to the box's current translate, so any shift FM already applied is
      // kept.
      mod.style.translate = new StyleTranslate(new Translate(t.x + (x - r.xMin), t.y + (y - r.yMin)));
      if (Plugin.Debug) Plugin.L.LogInfo($"squad: FM's menu box {Desc(mod)} moved to {x},{y}");
    }
  }
}
