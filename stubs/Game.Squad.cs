// Stand-in for the game's squad table, part two: a line chart's points given by the screen file,
// and the game's own change of a table's view (the columns it keeps, the name it reads under).
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public partial class StreamedTable
    {
        /// <summary>Another view picked in FM's view menu: only these columns stay, headers and cells alike.</summary>
        public void ChangeView(string view, params string[] keep)
        {
            for (int c = m_columnIDs.Count - 1; c >= 0; c--)
            {
                var id = m_columnIDs[c];
                if (keep.Contains(id)) continue;
                foreach (var r in m_rows) Game.Cells(r.Item1!).ElementAtOrDefault(c)?.RemoveFromHierarchy();
                if (m_headerLookup.TryGetValue(id, out var h)) h.Root?.RemoveFromHierarchy();
                m_columnIDs.Remove(id); m_columns.Remove(m_columns[c]);
            }
            m_streamedTableView!._SerialisedName_k__BackingField = view;
        }
    }
}

namespace SI.Bindable.Charts
{
    public partial class SILineChart
    {
        /// <summary>The first series' points, "6.5,7.1,…", as a screen file writes them.</summary>
        public string Points
        {
            set => m_series.Add(new Series { DataPoints = new(value.Split(',').Select(p => (double?)double.Parse(p, System.Globalization.CultureInfo.InvariantCulture))) });
        }
    }
}
