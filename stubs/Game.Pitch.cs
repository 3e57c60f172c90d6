// Stand-in for the game's profile pitch, part two: a click on a marker (a direct child of the
// panel, or anything inside one) goes to the panel's HandleClick with the marker's index.
using UnityEngine.UIElements;

namespace FM.UI
{
    public partial class FMTacticsPanel
    {
        public FMTacticsPanel() { RegisterCallback<ClickEvent>(OnMarkerClicked); }

        void OnMarkerClicked(ClickEvent e)
        {
            for (var m = e.target as VisualElement; m != null && m != this; m = m.hierarchy.parent)
                if (m.hierarchy.parent == this) { HandleClick(hierarchy.IndexOf(m)); return; }
        }
    }
}
