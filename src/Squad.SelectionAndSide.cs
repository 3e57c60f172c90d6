/*
 * Keeps a multi-row selection for the squad table in step with FM's own table, and lays a sidebar
 * over FM's tiles to the right of the first-team block. SelectClick reads the modifier keys and
 * calls Toggle, which finds FM's row through RowIndex, selects it there and flips the name in the
 * static _selected set. DrawSel then marks the rows and keeps a strip in the action bar, and
 * ClearSel, SelOutside and ReleaseSel end the selection. Place measures the tiles, positions _side
 * and creates _sideBody, which DrawSide needs before it draws anything past the change strip.
 * ReadTiles parses the tiles' texts, and DrawSide redraws only when its built signature changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using SI.Bindable;
using SI.UI;
using FMUIElementCache = FM.UI.Elements.UIElementCache;
using FMUIKit = FM.UI.Kit;
using FMUIToggle = FM.UI.Elements.Toggle;
namespace CalmDark
{
    public partial class Squad : MonoBehaviour {
        /// <summary>
        /// Writes one line per element, indented two spaces per level, depth first. It stops at a
        /// null element, past max depth, or once the builder holds more than 6000 characters. count
        /// is passed down unchanged.
        /// </summary>
        private static void Dump(VisualElement e, int depth, int max, StringBuilder sb, int count) {
            if (e == null || depth > max || sb.Length > 6000) return;
            sb.Append(new string(' ', depth * 2)).Append(Desc(e)).Append('\n');
            int n = e.hierarchy.childCount;
            for (int i = 0; i < n; i++) Dump(e.hierarchy.ElementAt(i), depth + 1, max, sb, count);
        }

        // Decides what this click means for the squad table's selection and returns whether
        // it takes the click - false leaves the press to FM. Ctrl adds or removes a player,
        // Shift reaches from the anchor to him, and a plain press ends a multi-selection.
        private static bool SelectClick(string who, bool ctrl, bool shift) {
            // With no player under the press, the click is left to FM.
            if (who == null) return false;
            if (shift && _selAnchor != null) {
                // Positions are taken from _rowEls, so a range follows the order of the rows
                // there. If either name is missing (-1), control falls through to the ctrl/shift
                // branch.
                int a = _rowEls.FindIndex(r => r.Item2 == _selAnchor), b = _rowEls.FindIndex(r => r.Item2 == who);
                if (a >= 0 && b >= 0) {
                    // Anchor at 2 and click at 5 covers rows 2 to 5. Only rows not yet selected
                    // are toggled, so a range only adds players and never removes any.
                    for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
                        if (!_selected.Contains(_rowEls[i].Item2)) Toggle(_rowEls[i].Item2);
                    DrawSel();
                    return true;
                }
            }
            if (ctrl || shift) {   // Shift with no anchor reads as a ctrl-click
                Toggle(who);
                // The clicked player becomes the anchor for the next Shift-click.
                _selAnchor = who;
                DrawSel();
                return true;
            }
            if (_selected.Count > 0) {
                if (Plugin.Debug) Plugin.L.LogInfo($"squad: plain click on {who} ends the selection of {_selected.Count}");
                ClearSel();
            }
            // A plain click still moves the anchor, then returns false so FM handles the press
            // itself.
            _selAnchor = who;
            return false;
        }

        // Selects the player in FM's own table and keeps a ledger of who is selected.
        private static void Toggle(string who) {
            // Nothing changes unless FM's row index is found, so a failed lookup leaves both FM
            // and the ledger as they were.
            var view = _table?.VirtualisationController;
            int i = RowIndex(who);
            if (view == null || i < 0) {
                Plugin.L.LogInfo($"squad: select {who}: no FM row index");
                return;
            }
            // FM's selection is updated before the ledger, for a removal as well as an addition.
            view.UpdateSelection(true, false, i);
            // Remove returns false when the name is absent, so this one line flips membership.
            if (!_selected.Remove(who)) _selected.Add(who);
            if (Plugin.Debug) Plugin.L.LogInfo($"squad: select {who} (FM row {i}), {_selected.Count} selected");
        }

        // The FM row index a squad body stands for: walks up from the row's root until
        // the table knows the element.
        private static int RowIndex(string who) {
            var data = _lastData;
            var view = _table?.VirtualisationController;
            if (data == null || view == null) return -1;
            // Only the first row matching the name with a non-null root is tried. The break gives
            // up after it, even if other rows share the name.
            foreach (var row in data.Rows) {
                if (WhoOf(row, data) != who || row.Root == null) continue;
                var e = (VisualElement)row.Root;
                // Checks the row root and at most three ancestors, stopping at the table, until
                // the virtualisation controller reports an index of 0 or more.
                for (int h = 0; h < 4 && e != null && e != _table; h++, e = e.hierarchy.parent) {
                    int i = view.GetActiveElementIndex(e);
                    if (i >= 0) return i;
                }
                break;
            }
            return -1;
        }

        private static void ClearSel() {
            if (Plugin.Debug && _selected.Count > 0)
                Plugin.L.LogInfo($"squad: selection of {_selected.Count} ended by " +
                    new StackTrace(1, false).GetFrame(0)?.GetMethod()?.Name);
            // A failing ClearSelection is swallowed, so the ledger is still emptied and the marks
            // still redrawn.
            try { _table?.ListElement?.ClearSelection(); } catch { }
            _selected.Clear();
            DrawSel();
        }

        // Marks the selected rows and keeps the selection strip in the action bar.
        private static void DrawSel() {
            // Row marks are refreshed even when the frame or list is gone, so stale highlights are
            // cleared.
            foreach (var pair in _rowEls) {
                var e = pair.Item1; var who = pair.Item2;
                e.EnableInClassList("calmdark-squad__row--selected", _selected.Contains(who));
            }
            if (_frame == null || _list == null) return;
            if (_selected.Count == 0) { _selBar?.RemoveFromHierarchy(); _selBar = null; return; }
            if (_bar == null) return;
            // The strip is rebuilt when it is missing, detached from a panel, or sits under a
            // different parent than the bar.
            if (_selBar == null || _selBar.panel == null || _selBar.hierarchy.parent != _bar) {
                _selBar?.RemoveFromHierarchy();
                _selBar = Box(null, "calmdark-squad__sel");
                _selBar.pickingMode = PickingMode.Position;
                // The strip goes right after the _quick element when that sits in the bar,
                // otherwise first.
                int at = (_quick != null && _quick.hierarchy.parent == _bar) ? _bar.hierarchy.IndexOf(_quick) + 1 : 0;
                _bar.hierarchy.Insert(at, _selBar);
            }
            // Cleared and refilled on each call, so the count label always matches _selected.
            _selBar.Clear();
            L(_selBar, "calmdark-squad__sel-count",
                Tr.English ? $"{_selected.Count} selected" : $"{Tr.T("Selected")}: {_selected.Count}").tooltip =
                "Right-click one of them for FM's actions. Ctrl-click adds or removes, Shift-click takes a range.";
            Chip(_selBar, Tr.T("Clear"), ClearSel).AddToClassList("calmdark-squad__sel-clear");
            if (Dossier.View.Fonts.NeedsSweep) Dossier.View.Fonts.Apply(_selBar);
        }

        // A plain press outside the list and the action bar, but within the view, clears
        // the selection. Presses inside floating elements are left alone.
        private static void SelOutside(VisualElement target, int button, Vector2 pos) {
            // Only a left-button press (button 0) with something selected can clear it.
            if (_selected.Count == 0 || target == null || _list == null || button != 0) return;
            if (_list.worldBound.Contains(pos)) return;
            if (_bar != null && _bar.worldBound.Contains(pos)) return;
            // If any ancestor is a floating element root, the press is ignored.
            for (var e = target; e != null; e = e.hierarchy.parent)
                if (e.name == "floating-element-root") return;
            // The view is the parent of _content, falling back to _frame. Presses outside it do
            // not touch the selection.
            var bounds = _content?.hierarchy.parent ?? _frame;
            if (bounds == null || !bounds.worldBound.Contains(pos)) return;
            if (Plugin.Debug)
                Plugin.L.LogInfo("squad: press outside the list ends the selection: " + Desc(target));
            ClearSel();
        }

        // Forgets the set without poking the widget whose managed state is already gone.
        private static void ReleaseSel() {
            // Does not call DrawSel or FM, so row class marks are left as they are.
            _selected.Clear();
            _selAnchor = null;
            _selBar?.RemoveFromHierarchy();
            _selBar = null;
        }


        // Lays the sidebar over the region of the tiles beside the block, reading their
        // live bounds, and hides or shows those tiles.
        private static void Place() {
            // Re-finds the block when it is missing or no longer on a panel, with a search limit
            // of 12.
            if (_block == null || _block.panel == null) _block = _frame != null ? Faces.Up(_frame, e => e.name == "FirstTeamOverview", 12) : null;
            var block = _block;
            var content = block?.hierarchy.parent;
            if (block == null || content == null) return;
            var tile = block.layout;
            // Before layout the width is NaN. Without a real width there is no right edge to
            // measure tiles from.
            if (float.IsNaN(tile.width) || tile.width < 1) return;

            _tiles.Clear();
            Rect all = default;
            bool any = false;
            int n = content.hierarchy.childCount;
            for (int i = 0; i < n; i++) {
                var t = content.hierarchy.ElementAt(i);
                if (t == block) continue;
                var r = t.layout;
                // A tile counts only when it has size and starts at or right of the block's right
                // edge, with one pixel of slack. With the block's xMax at 400, a tile at x 399.5
                // is kept and one at 398 is skipped.
                if (float.IsNaN(r.width) || r.width < 1 || r.height < 1 || r.xMin < tile.xMax - 1) continue;
                _tiles.Add(t);
                // The first tile seeds the union. Tiles at (410,0,200,100) and (410,110,200,150)
                // give x 410, y 0, width 200 and height 260.
                if (!any) { all = r; any = true; }
                else all = Rect.MinMaxRect(Math.Min(all.xMin, r.xMin), Math.Min(all.yMin, r.yMin),
                                           Math.Max(all.xMax, r.xMax), Math.Max(all.yMax, r.yMax));
            }
            if (!any) return;

            var parent = content.hierarchy.parent;
            if (parent == null) return;
            // Tile rects are in content's space, while _side lives in content's parent. Adding
            // content's offset converts between them, for example 410 + 20 gives left 630.
            var frame = content.layout;

            // Rebuilt when absent or moved. The signature is reset so DrawSide fills the new body
            // on its next call.
            if (_side == null || _side.hierarchy.parent != parent) {
                _side?.RemoveFromHierarchy();
                _side = Box(null, "calmdark-squad-side");
                _side.name = "calmdark-squad-side";
                var scroll = new ScrollView(ScrollViewMode.Vertical);
                scroll.AddToClassList("calmdark-squad-side__scroll");
                _side.Add(scroll);
                _sideBody = scroll.contentContainer;
                parent.hierarchy.Add(_side);
                _content = content;
                _sideSig = null;
            }
            _side.style.position = Position.Absolute;
            _side.style.left = all.x + frame.x;
            _side.style.top = all.y + frame.y;
            _side.style.width = all.width;
            _side.style.height = all.height;
            // _showFM swaps between the sidebar and FM's own tiles, and the loop below applies the
            // opposite to the tiles.
            _side.style.display = _showFM ? DisplayStyle.None : DisplayStyle.Flex;

            foreach (var t in _tiles) HideTile(t, !_showFM);
            Band(block, content);
        }

        private static void EarlyHide() {
            if (_grid == null || _grid.panel == null) return;
            // A deeper search (30) from _grid finds the block early. Place then runs as usual.
            if (_block == null || _block.panel == null)
                _block = PitchStore.Find(_grid, e => e.name == "FirstTeamOverview", 30);
            if (_block != null) Place();
        }

        private static void HideTile(VisualElement t, bool hide) {
            // Showing sets both values to Null, dropping the inline style so the stylesheet
            // applies again.
            t.style.visibility = hide ? Visibility.Hidden : StyleKeyword.Null;
            t.style.opacity = hide ? StyleKeyword.Undefined : StyleKeyword.Null;
        }

        private static void ReleaseSide() {
            // Only tiles still on a panel are restored.
            foreach (var t in _tiles)
                if (t.panel != null) HideTile(t, false);
            _tiles.Clear();
            Unband();
            _side?.RemoveFromHierarchy(); _side = null; _sideBody = null; _content = null; _sideSig = null; _block = null;
        }

        // Runs on every settled read, after Remember: the strip of changes above the list, then
        // the sidebar - This Week over the XI and the next match, and FM's own tiles it covers.
        // The sidebar is rebuilt only when what it shows has changed.
        private static void DrawSide(Data d) {
            var xi = new List<(Row row, string who, string name)>();
            var names = new List<string>();
            var sb = new StringBuilder();
            foreach (var r in d.Rows) {
                var who = WhoOf(r, d);
                if (who == null) continue;
                names.Add(who);
                bool inXi = XI(d, r);
                if (inXi) xi.Add((r, who, Surname(who)));
                // One segment per player: name, XI flag, injury state, condition, sharpness and
                // injury values, ended by '|'. Any change to these forces a redraw.
                sb.Append(who).Append(inXi).Append(Injured(who)).Append(Val(who, "condition"))
                  .Append(Val(who, "sharpness")).Append(Val(who, "injury")).Append('|');
            }
            // The strip keeps its own signature, so it is asked on every read.
            DrawSince(names);
            if (_sideBody == null) return;   // no sidebar placed yet
            var next = NextMatch();
            var tiles = ReadTiles();
            // The next match, both warnings and every tile's contents join the signature, so a
            // change there also redraws.
            sb.Append(next).Append(ConWarn).Append(ShpWarn);
            foreach (var h in tiles) {
                sb.Append('#').Append(h.Title).Append(h.State).Append(h.Tone).Append(h.Note);
                foreach (var (value, title) in h.Pairs) sb.Append(value).Append('=').Append(title);
            }
            var sig = sb.ToString();
            // An unchanged signature keeps the panels already built.
            if (sig == _sideSig) return;
            _sideSig = sig;
            _sideBody.Clear();
            DrawHeadline(xi, names, next);
            // Each of FM's tiles under the sidebar, as one panel: its state beside the title,
            // toned as FM coloured it, then its note and its value/name pairs.
            foreach (var h in tiles) {
                var p = Panel(h.Title, h.State);
                if (h.Tone != null) p.AddToClassList("calmdark-squad-side__panel--" + h.Tone);
                if (h.Note != null) L(p, "calmdark-squad-side__note", h.Note);
                foreach (var (value, title) in h.Pairs) {
                    var pair = Box(p, "calmdark-squad-side__pair");
                    L(pair, "calmdark-squad-side__pair-label", title);
                    L(pair, "calmdark-squad-side__pair-value", value);
                }
            }
            if (Dossier.View.Fonts.NeedsSweep) Dossier.View.Fonts.Apply(_sideBody);
        }

        // Reads what each tile shows: its header, state, note and value/name pairs.
        private static List<Health> ReadTiles() {
            var list = new List<Health>();
            foreach (var t in _tiles) {
                var h = new Health();
                var texts = new List<VisualElement>();
                // Collected depth first up to 40 levels, so texts come in tree order. The
                // Value/Title pairing below relies on that order.
                All(t, x => x.ClassListContains("sitext"), texts, 40);
                string valuePending = null;
                foreach (var te in texts) {
                    var s = Faces.Plain(te.TryCast<SIText>()?.text);
                    if (string.IsNullOrEmpty(s)) continue;
                    switch (te.name) {
                        case "title-text": if (h.Title == null) h.Title = s; break;
                        case "state_text":
                            if (h.State == null) h.State = s;
                            // The tone is taken from the latest state text, while State keeps the
                            // first one.
                            h.Tone = te.ClassListContains("green") ? "good"
                                   : te.ClassListContains("red") ? "bad"
                                   : (te.ClassListContains("orange") || te.ClassListContains("amber") || te.ClassListContains("yellow")) ? "warn" : null;
                            break;
                        case "description": if (h.Note == null) h.Note = s; break;
                        // A value waits for the next Title. A second Value replaces it, and a
                        // Title with nothing pending is ignored.
                        case "Value": valuePending = s; break;
                        case "Title":
                            if (valuePending != null) { h.Pairs.Add((valuePending, s)); valuePending = null; }
                            break;
                    }
                }
                // A tile is kept only with a title plus either a state or at least one pair.
                if (h.Title != null && (h.State != null || h.Pairs.Count > 0)) list.Add(h);
            }
            return list;
        }

        // ---- data ------------------------------------------------------------------

        private static string NextMatch() {
            // Returns all texts of the block joined by spaces, or null when the block or its texts
            // are missing.
            var block = PitchStore.Find(_frame, e => e.name == "BindingRemapper_NextOpponent", 12);
            if (block == null) return null;
            var parts = new List<string>();
            AllText(block, parts, 0);
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        // The squad count line, FM's own text.
        private static string SquadCount() {
            // Takes the first text element found within 8 levels that carries this class.
            var e = PitchStore.Find(_frame, x => x.ClassListContains("body-regular-14px-regular") && x.TryCast<SIText>() != null, 8);
            return e == null ? null : Faces.Plain(e.TryCast<SIText>().text);
        }

        /// <summary>
        /// Pre-order walk. The depth drops by one per level, so 0 checks the element itself only.
        /// </summary>
        private static void All(VisualElement el, Func<VisualElement, bool> match, List<VisualElement> into, int depth) {
            if (el == null || depth < 0) return;
            if (match(el)) into.Add(el);
            int n = el.hierarchy.childCount;
            for (int i = 0; i < n; i++) All(el.hierarchy.ElementAt(i), match, into, depth - 1);
        }
    }
}
