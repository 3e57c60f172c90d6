using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace CalmDark;

/// <summary>
/// The key to the squad view. ctrl+F8 prints what each StreamedTable is built from and what its cells
/// bind to. ctrl+shift+F8 forces a table's rows to build.
/// </summary>
public class SquadProbe : MonoBehaviour
{
    /// <summary>
    /// IL2CPP creates the managed wrapper through this pointer constructor, so it has to stay even
    /// though nothing here calls it.
    /// </summary>
    public SquadProbe(IntPtr ptr) : base(ptr) { }

    private static bool _wired;
    // Latched here, run in Update.
    private static bool _log;
    private static bool _expand;

    private void Update()
    {
        // Hooking up from Update keeps the subscription on a live object, and the latch makes the
        // hook attach only once however many probes exist.
        Wire();
        try
        {
            if (_log) { _log = false; LogTables(); }
            if (_expand) { _expand = false; Expand(); }
            // A zero or negative _checkAt means no check is pending. The check fires on the first
            // frame at or past the target and then clears itself.
            if (_checkAt > 0 && Time.frameCount >= _checkAt)
            {
                _checkAt = -1;
                if (_expanded != null)
                {
                    Plugin.L.LogInfo(
                        $"squad probe: after the expand, {_expanded.name}: ItemCount {_expanded.ItemCount}, " +
                        $"rows built {_expanded.m_rows?.Count ?? -1}, height {_expanded.resolvedStyle.height:0}");
                    // Clearing the forced sizes after the check hands layout back to the table's
                    // own stylesheet.
                    _expanded.style.height = StyleKeyword.Null;
                    _expanded.style.minHeight = StyleKeyword.Null;
                }
            }
        }
        catch (Exception e)
        {
            // One failed report is logged, and the next frame's Update runs again as usual.
            Plugin.L.LogWarning($"squad probe: {e.Message}\n{e.StackTrace}");
        }
    }

    private static void Wire()
    {
        if (_wired) return;
        _wired = true;
        // Input System events arrive on this thread. Never touch the UI here: the hotkey only reads
        // the Input System's hardware state, which is safe here, and the UI happens in Update.
        Action act = () =>
        {
            var kb = Keyboard.current;
            // onAfterUpdate can fire more than once per frame, but wasPressedThisFrame makes each
            // F8 press count only once.
            if (kb == null || !kb.f8Key.wasPressedThisFrame) return;
            if (!kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed) return;
            // Shift chooses expand over log. Either key combination only sets a flag, and the flag
            // is handled on the next Update.
            if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) _expand = true;
            else _log = true;
        };
        // The managed lambda is wrapped for IL2CPP, and both the lambda and the wrapper go into
        // Keep so the callback stays alive while it is subscribed.
        var cb = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(act);
        Keep.Add(act); Keep.Add(cb);
        InputSystem.onAfterUpdate += cb;
    }

    // ---- finding the tables -------------------------------------------------

    private static List<StreamedTable> Tables()
    {
        var found = new List<StreamedTable>();
        foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            var root = doc != null ? doc.rootVisualElement : null;
            if (root != null) Walk(root, found, 0);
        }
        return found;
    }

    private static void Walk(VisualElement e, List<StreamedTable> found, int depth)
    {
        // The depth cap stops runaway recursion. Tables nested deeper than 120 levels are not
        // found.
        if (depth > 120) return; // the tree is deep and this is a rabbit hole
        var st = e.TryCast<StreamedTable>();
        if (st != null) found.Add(st);
        // Walking hierarchy instead of contentContainer children also reaches elements that a
        // content container would hide.
        int n = e.hierarchy.childCount;
        for (int i = 0; i < n; i++) Walk(e.hierarchy.ElementAt(i), found, depth + 1);
    }

    // ---- report --------------------------------------------------------------

    /// <summary>What a template renders: its label texts and any images, in order.</summary>
    private static string Text(VisualElement e)
    {
        var parts = new List<string>();
        Texts(e, parts, 0);
        return string.Join(" / ", parts);
    }

    private static void Texts(VisualElement e, List<string> parts, int depth)
    {
        // Only the first four or five parts are kept, because the check runs before adding and one
        // element can add both a text and an image.
        if (e == null || depth > 20 || parts.Count > 4) return;
        var t = e.TryCast<SIText>();
        if (t != null && !string.IsNullOrWhiteSpace(t.text)) parts.Add(Faces.Plain(t.text));
        var img = e.TryCast<SI.UI.Image>();
        if (img != null && !string.IsNullOrEmpty(img.m_imageAddressableID)) parts.Add("img:" + img.m_imageAddressableID);
        int n = e.hierarchy.childCount;
        for (int i = 0; i < n; i++) Texts(e.hierarchy.ElementAt(i), parts, depth + 1);
    }

    private static void LogTables()
    {
        var tables = Tables();
        Plugin.L.LogInfo($"squad probe: {tables.Count} StreamedTables");

        foreach (var st in tables)
        {
            var r = st.worldBound;
            // A NaN or sub-pixel width means the element is not laid out, so it is skipped here
            // and in Expand.
            if (float.IsNaN(r.width) || r.width < 1f) continue;   // template copies and shrunk-to-nothing ones are noise

            var view = st.m_streamedTableView;
            string viewInfo = view == null ? "?" : $"{view._SerialisedName_k__BackingField} custom={view._IsCustomView_k__BackingField}";
            Plugin.L.LogInfo(
                $"squad probe: table '{st.name}' {r.width:0}x{r.height:0} " +
                $"ItemCount {st.ItemCount}, rows built {st.m_rows?.Count ?? -1}, view {viewInfo}");

            // The column set. m_columnIDs exists only for custom-view tables.
            var ids = st.m_columnIDs;
            if (ids != null)
            {
                var names = new List<string>();
                for (int i = 0; i < ids.Count; i++)
                {
                    string id = ids[i];
                    string head = "";
                    if (st.m_headerLookup != null && st.m_headerLookup.TryGetValue(id, out var h))
                    {
                        if (h?.TextLabel != null) head = Faces.Plain(h.TextLabel.text);
                    }
                    names.Add($"{id}='{head}'");
                }
                Plugin.L.LogInfo($"squad probe:   columns ({ids.Count}): {string.Join(", ", names)}");
            }

            // What each column actually renders, for its first few cells.
            var cols = st.m_columns;
            if (cols != null)
            {
                // The report is limited to 30 columns and 3 cells per column to keep the log
                // readable.
                for (int c = 0; c < cols.Count && c < 30; c++)
                {
                    var col = cols[c];
                    var cells = col?.Cells;
                    if (cells == null) continue;
                    var shown = new List<string>();
                    for (int k = 0; k < cells.Count && k < 3; k++) shown.Add(Text(cells[k]));
                    Plugin.L.LogInfo($"squad probe:   cells {col.ColumnID} ({cells.Count}): {string.Join(" | ", shown)}");
                }
            }

            // What the rows are: the object a cell binding is given.
            for (int r0 = 0; r0 < 2 && r0 < st.ItemCount; r0++)
            {
                // This logs the row object the table hands to its cells, by its IL2CPP type name
                // and its string form.
                var item0 = st.GetItemFromView(r0);
                Plugin.L.LogInfo($"squad probe:   item {r0}: {item0?.GetIl2CppType()?.FullName} {item0}");
            }

            // The bindings: a cell does not hold its data, the table's BindingRoots do.
            var rows = st.m_rows;
            var bs = st.RequireBindings();
            if (rows != null && bs != null)
            {
                // The first two rows, one-shot bindings: only the first value comes through.
                for (int ri = 0; ri < rows.Count && ri < 2; ri++)
                {
                    var node = rows[ri];
                    var root = node.Item1;
                    // Item1 of a row node is its binding root. Rows without one cannot be bound
                    // and are skipped.
                    if (root == null) continue;
                    // The loop index is copied so each callback keeps its own row number.
                    int row = ri;
                    foreach (var path in Paths)
                    {
                        Action<Bindings.Key, TypedValue> act = (k, tv) =>
                        {
                            // Callbacks run inside the game's binding code, so an exception here
                            // is swallowed rather than allowed to propagate into that code.
                            try { Plugin.L.LogInfo($"squad probe:   row {row} {path} = {tv?.AsString()} ({tv?.Get()?.GetIl2CppType()?.Name})"); }
                            catch { }
                        };
                        var cb = DelegateSupport.ConvertDelegate<Bindings.ValueChangedCallback>(act);
                        Keep.Add(act); Keep.Add(cb);
                        var key = root.Key;
                        Il2CppSystem.ReadOnlySpan<char> p = Il2CppSystem.MemoryExtensions.AsSpan(path);
                        // This object is handed to BindOneShot and added to Keep, which holds it
                        // for as long as the delegates.
                        var dummy = new Il2CppSystem.Object();
                        Keep.Add(dummy);
                        bs.BindOneShot(ref key, ref p, dummy, cb);
                    }
                }
            }
        }
    }

    /// <summary>The binding paths tried on each row.</summary>
    private static readonly string[] Paths =
    {
        "Person.Name", "Player.Name", "Player.IsGoalkeeper", "Player.ConditionString", "Player.MoraleString",
        "Player.Age", "Person.Age", "Player.BestPosition", "Player.PositionsShortString", "Player.SquadStatus",
    };

    // ---- expand ---------------------------------------------------------------
    // The table with the most items gets a row pool that fits them all and a height to show them.

    private static int _checkAt = -1;
    private static StreamedTable _expanded;

    private static void Expand()
    {
        StreamedTable target = null;
        foreach (var st in Tables())
        {
            var r = st.worldBound;
            if (float.IsNaN(r.width) || r.width < 1f) continue;
            // When two tables have the same ItemCount, the first one found is kept.
            if (target == null || st.ItemCount > target.ItemCount) target = st;
        }
        if (target == null) { Plugin.L.LogInfo("squad probe: no table to expand"); return; }
        Plugin.L.LogInfo($"squad probe: expanding '{target.name}': ItemCount {target.ItemCount}, rows built {target.m_rows?.Count ?? -1}");

        // Overprovisioning is turned on before the height is raised.
        target.EnableOverprovisioning();
        // 32px rows, a little over the item count.
        target.style.minHeight = (target.ItemCount + 2) * 32;
        target.style.height = (target.ItemCount + 2) * 32;
        _expanded = target;
        // The result is read 30 frames later, which gives layout and row building time to catch
        // up.
        _checkAt = Time.frameCount + 30;
    }

    /// <summary>Our own delegates and objects stay referenced so they are not collected.</summary>
    private static readonly List<object> Keep = new();
}
