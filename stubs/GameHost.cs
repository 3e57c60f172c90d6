// Stand-in for the game itself: what it prints, its drag system, and its table sort. The
// screens it shows are read from files by Screens.cs.
using SI.Bindable;
using UnityEngine.UIElements;

public static class Game
{
    /// <summary>Every line the game printed, for the host and tests to read back.</summary>
    public static readonly List<string> Printed = new();
    public static void Print(string line) { Printed.Add(line); Console.WriteLine("[game] " + line); }

    public static SI.UI.DragAndDropSubsystem? Drag;

    /// <summary>Sorts the table's rows by the column's text, ascending first, then descending.</summary>
    public static void SortTable(StreamedTable t, string id)
    {
        int col = t.m_columnIDs.IndexOf(id);
        if (col < 0) return;
        t.m_headerLookup.TryGetValue(id, out var h);
        bool asc = h?.m_sortIcon == null || !h.m_sortIcon.ClassListContains("sort-icon--asc");
        foreach (var other in t.m_headerLookup.Values) if (other.m_sortIcon != null) { other.m_sortIcon.RemoveFromClassList("sort-icon--asc"); other.m_sortIcon.RemoveFromClassList("sort-icon--desc"); other.m_sortIcon.AddToClassList("sort-icon--hidden"); }
        if (h?.m_sortIcon != null) { h.m_sortIcon.RemoveFromClassList("sort-icon--hidden"); h.m_sortIcon.AddToClassList(asc ? "sort-icon--asc" : "sort-icon--desc"); }
        Print($"StreamedTable.OnHeaderClicked({id}, 0): {(asc ? "ascending" : "descending")}");
        var body = t.m_rows.Count > 0 ? t.m_rows[0].Item1?.hierarchy.parent : null;
        if (body == null) return;
        string Key(BindingRoot r) => Cells(r).ElementAtOrDefault(col) is { } c ? Screens.TextOf(c) : "";
        var sorted = t.m_rows.Select(e => e.Item1!).OrderBy(r => Key(r), Comparer<string>.Create(Compare)).ToList();
        if (!asc) sorted.Reverse();
        foreach (var r in sorted) body.hierarchy.Add(r);
    }

    static int Compare(string a, string b) =>
        double.TryParse(a.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
        && double.TryParse(b.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y) : string.CompareOrdinal(a, b);

    public static IEnumerable<VisualElement> Cells(VisualElement row)
    {
        foreach (var c in row.hierarchy.Children())
        {
            if (c.ClassListContains("streamed-table__cell")) yield return c;
            else foreach (var d in Cells(c)) yield return d;
        }
    }
}
