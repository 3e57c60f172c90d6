// Stand-in for the game's squad screen, part two (input): a table cell carries its context menu,
// the statuses list floats itself a frame after it is expanded, and a lineup slot dropped on a
// row's drop target gives that row's player the slot (the slot's player label and filled class,
// and the row's pick, change; whoever held the slot leaves the XI, a slot he held is freed).
using System.Text.RegularExpressions;
using SI.Bindable;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public partial class StreamedTable
    {
        public partial class Cell { public Cell() { ContextMenuManipulator = new(); } }
    }

    public partial class ExpandingList
    {
        /// <summary>The game measures, then shows its floating list on the next frame.</summary>
        void ShowSoon()
        {
            var f = m_floatingElement ??= new SI.UI.FloatingElement { name = name + "-float" };
            void Once() { UnityEngine.Frames.BeforeFrame -= Once; if (panel != null) f.Show(this, false, false, true); }
            UnityEngine.Frames.BeforeFrame += Once;
        }
    }
}

namespace FM.UI
{
    public partial class FMDropTarget
    {
        public FMDropTarget() { Accepted = TakeSlot; }

        const string Filled = "tactic-position-overview-widget-item__filled";

        static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");
        static IEnumerable<VisualElement> Up(VisualElement e) { for (var a = e.hierarchy.parent; a != null; a = a.hierarchy.parent) yield return a; }

        void TakeSlot(VisualElement dragged)
        {
            var button = Screens.Descendants(dragged).OfType<SIButton>().FirstOrDefault();
            var row = Up(this).OfType<BindingRoot>().FirstOrDefault();
            var table = row == null ? null : Up(row).OfType<StreamedTable>().FirstOrDefault();
            if (button == null || table == null) return;
            string slot = Label(button, 0);
            int pc = table.m_columnIDs.IndexOf("position-dropdown"), nc = table.m_columnIDs.IndexOf("portrait-name");
            SIText? Pick(VisualElement r) => Game.Cells(r).ElementAtOrDefault(pc) is { } c ? Screens.Descendants(c).OfType<SIText>().FirstOrDefault() : null;
            var selector = Up(button).FirstOrDefault(e => e.ClassListContains("first-team-position-selector"));
            var slots = selector == null ? new List<SIButton>() : Screens.Descendants(selector).OfType<SIButton>().ToList();

            foreach (var r in table.m_rows)
                if (r.Item1 != row && Pick(r.Item1!) is { } other && Plain(other.text) == slot) other.text = "-";
            var mine = Pick(row!);
            if (mine != null && slots.FirstOrDefault(b => b != button && Label(b, 0) == Plain(mine.text)) is { } old) Fill(old, null);
            if (mine != null) mine.text = slot;
            var who = Game.Cells(row!).ElementAtOrDefault(nc) is { } n ? Screens.TextOf(n) : "";
            Fill(button, who.Split(' ')[^1]);
        }

        static string Label(VisualElement b, int i) => Screens.Descendants(b).OfType<SIText>().Select(t => Plain(t.text)).ElementAtOrDefault(i) ?? "";

        /// <summary>The slot shows its player under its position, and is marked filled while it has one.</summary>
        static void Fill(SIButton b, string? who)
        {
            b.EnableInClassList(Filled, who != null);
            var texts = Screens.Descendants(b).OfType<SIText>().ToList();
            var label = texts.ElementAtOrDefault(1);
            if (label == null) { label = new SIText(); label.AddToClassList("sitext"); b.Add(label); }
            label.text = who ?? "";
        }
    }
}
