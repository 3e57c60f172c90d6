/*
 * Exercises the calm squad list over squad-lineup.xml: header and name clicks, keys, Ctrl and
 * Shift selection, right-click menus, status-chip hover, and dragging lineup slots onto rows.
 * Results are read from row classes, from the selection and arm strips, from the host log, and
 * from Game.Printed, which records the calls passed on to the game's own table, menus and lists.
 * Squad resets the plug-in's static wiring flag and Order, loads the screen and switches to the
 * calm "All 12" view. Row, Names and Strip read what each test checks.
 */
using CalmDark;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The calm squad list's clicks, menus, keys and selection (issue 11) and its lineup slot
/// picking (issue 12), on the squad with a lineup selector.</summary>
public class SquadInputTests
{
    static Host Squad()
    {
        var host = Fresh.Game();
        // The plug-in wires the game's one panel once; each test's game has a panel of its own.
        typeof(Squad).GetField("_dragWired", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        // Order is static as well and is reset so that every test starts from the same value.
        CalmDark.Squad.Order = 0;
        host.Load();
        host.Show("squad-lineup.xml");
        host.RunFrames(40);
        // Quoted text finds an element by its text, here the calm list's tab and its all-players
        // view.
        host.Click(host.Find("#squad-ours")); host.Click(host.Find("'All 12'"));
        host.RunFrames(15);
        return host;
    }

    static VisualElement Row(Host h, string who)
    {
        var e = h.Find($"'{who}'");
        while (!e.ClassListContains("calmdark-squad__row")) e = e.hierarchy.parent!;
        return e;
    }

    /// <summary>
    /// Takes each row's link text in list order. Passing a modifier class, such as --focus or
    /// --selected, returns only the rows that carry it.
    /// </summary>
    static string[] Names(Host h, string rowClass = "calmdark-squad__row") =>
        Screens.Descendants(h.Find("#calmdark-squad")).Where(e => e.ClassListContains(rowClass))
            .Select(r => Screens.Descendants(r).OfType<Label>().First(l => l.ClassListContains("calmdark-squad__link")).text).ToArray();

    /// <summary>
    /// Returns null when the strip is absent, which is how tests check that a selection or an armed
    /// slot was cleared.
    /// </summary>
    static string? Strip(Host h, string cls) => Screens.Find(h.Root, "." + cls) is { } s ? string.Join(" ", Screens.Descendants(s).OfType<Label>().Select(l => l.text)) : null;

    [Fact]
    public void HeaderClicksSortThroughFmAndNamesAndChipsDriveFms()
    {
        var host = Squad();
        host.Click(host.Find("'Av Rat'"));
        host.RunFrames(15);
        Assert.Contains("StreamedTable.OnHeaderClicked(average-rating, 0): ascending", Game.Printed);
        // The slice skips the first two rows and compares the four rows whose order the sort
        // changes.
        Assert.Equal(new[] { "Dan Wall", "Finn Cross", "Eli Back", "Carl Stone" }, Names(host)[2..6]);
        host.Click(host.Find("'Av Rat ▲'"));
        host.RunFrames(15);
        Assert.Equal(new[] { "Carl Stone", "Eli Back", "Finn Cross", "Dan Wall" }, Names(host)[2..6]);

        // Button 1 is a right click. On a header it opens the column menu instead of sorting.
        host.Click(host.Find("'Av Rat ▼'"), 1);
        host.Click(host.Find("'Kai Strike'"));
        host.Click(host.Find("'Lst'"));
        Assert.Equal(new[] { "column menu for header-average-rating", "SIText.InvokeLink(0) person_111", "SIButton.SimulateButtonClick(false) " },
            Game.Printed.Skip(Game.Printed.Count - 3));
    }

    [Fact]
    public void KeysMoveTheFocusAndEnterOpensHimButNotWhileTypingOrOnFmsTable()
    {
        var host = Squad();
        string[] Focused() => Names(host, "calmdark-squad__row--focus");
        // Home then Down focuses the second row. PageDown then Up lands on the row above the page
        // jump, and End then Enter opens the last row's player.
        host.Key("Home"); host.Key("Down");
        Assert.Equal(new[] { "Ben Gloves" }, Focused());
        host.Key("PageDown"); host.Key("Up");
        Assert.Equal(new[] { "Jon Goal" }, Focused());
        host.Key("Home"); host.Key("End");
        host.Key("Enter");
        Assert.Equal("SIText.InvokeLink(0) person_111", Game.Printed[^1]);

        // Home pressed while a text field has focus, and again while the game's own table is
        // shown, must not move the focus. That is why it is still on the last row afterwards.
        var field = new TextField();
        host.Root.Add(field);
        field.Focus();
        host.Key("Home");
        field.Blur();
        host.Click(host.Find("#squad-fm"));
        host.Key("Home");
        host.Click(host.Find("#squad-ours"));
        host.RunFrames(15);
        Assert.Equal(new[] { "Kai Strike" }, Focused());
    }

    [Fact]
    public void CtrlAndShiftClicksSelectRightClicksOpenFmsMenusAndEscOrAClickElsewhereClears()
    {
        var host = Squad();
        // Ctrl-click starts the selection and Shift-click extends it across the range. Each row is
        // passed to the game as UpdateSelection with its index, 2 to 5.
        host.Click(Row(host, "Carl Stone"), 0, EventModifiers.Control);
        host.Click(Row(host, "Finn Cross"), 0, EventModifiers.Shift);
        Assert.Equal(new[] { "Carl Stone", "Dan Wall", "Eli Back", "Finn Cross" }, Names(host, "calmdark-squad__row--selected"));
        Assert.StartsWith("4 selected Clear", Strip(host, "calmdark-squad__sel"));
        // A second Ctrl-click on a selected row drops it, sending index 3 again and leaving three
        // selected.
        host.Click(Row(host, "Dan Wall"), 0, EventModifiers.Control);
        Assert.Equal(new[] { "StreamedTable.UpdateSelection(true, false, 2)", "StreamedTable.UpdateSelection(true, false, 3)",
            "StreamedTable.UpdateSelection(true, false, 4)", "StreamedTable.UpdateSelection(true, false, 5)", "StreamedTable.UpdateSelection(true, false, 3)" },
            Game.Printed.Where(p => p.StartsWith("StreamedTable.UpdateSelection")));
        Assert.StartsWith("3 selected", Strip(host, "calmdark-squad__sel"));

        // A right click on a selected row opens the cell menu. Esc then clears the strip and every
        // selected row.
        host.Click(Row(host, "Eli Back"), 1);
        Assert.Equal("cell menu opened", Game.Printed[^1]);
        host.Key("Esc");
        Assert.Null(Strip(host, "calmdark-squad__sel"));
        Assert.Empty(Names(host, "calmdark-squad__row--selected"));

        host.Click(Row(host, "Carl Stone"), 0, EventModifiers.Control);
        // A right click on an unselected row clears the selection first, then opens that player's
        // name menu.
        host.Click(Row(host, "Ian Craft"), 1);
        Assert.Equal(new[] { "StreamedTable.ClearSelection", "name menu for person_109" }, Game.Printed.Skip(Game.Printed.Count - 2));
        host.Click(Row(host, "Carl Stone"), 0, EventModifiers.Control);
        host.Click(host.Find("'THIS WEEK'"));
        Assert.Null(Strip(host, "calmdark-squad__sel"));
    }

    [Fact]
    public void HoveringAStatusChipOpensFmsListOverTheRowUntilThePointerHasLeft()
    {
        var host = Squad();
        var chip = host.Find("'Inj'");
        var cell = chip.hierarchy.parent!;
        // Hovering expands the game's status list over the row. Leaving for 10 frames and hovering
        // again keeps it open, but 16 frames after leaving it closes.
        host.Hover(chip);
        host.RunFrames(2);
        Assert.Equal(new[] { "ExpandingList.Expand statuses-111", "floating list shown at statuses-111", "floating list shown at " }, Game.Printed.Skip(Game.Printed.Count - 3));
        Assert.True(cell.ClassListContains("calmdark-squad__cell--open"));
        host.Leave(chip);
        host.RunFrames(10);
        host.Hover(chip);
        host.RunFrames(20);
        Assert.True(cell.ClassListContains("calmdark-squad__cell--open"));
        host.Leave(chip);
        host.RunFrames(16);
        Assert.Equal("floating list closed", Game.Printed[^1]);
        Assert.False(cell.ClassListContains("calmdark-squad__cell--open"));
    }

    [Fact]
    public void DraggingAnOpenSlotOntoARowPicksHimThenTheNextOpenSlotIsArmedForAClick()
    {
        var host = Squad();
        // Only the slot whose player is injured carries the injured class.
        Assert.Equal(new[] { "STCL" }, Screens.Descendants(host.Find(".first-team-position-selector"))
            .Where(e => e.ClassListContains("calmdark-slot--injured")).Select(Screens.TextOf));
        // Held over a row without release, the drag marks the rows that fit the slot and the row
        // under the pointer.
        host.Drag(host.Find("'DL'"), Row(host, "Finn Cross"), release: false);
        Assert.Equal(new[] { "Finn Cross" }, Names(host, "calmdark-squad__row--fits"));
        Assert.Equal(new[] { "Finn Cross" }, Names(host, "calmdark-squad__row--drop"));
        host.Release(Row(host, "Finn Cross"));
        host.RunFrames(15);
        Assert.Equal("dropped slot-DL on drop-106", Game.Printed[^1]);
        Assert.Equal("Cross", Screens.TextOf(host.Find("#slot-DL").hierarchy[0].hierarchy[1]));
        Assert.Contains(Screens.Descendants(Row(host, "Finn Cross")), e => e is Label { text: "DL" });
        // After the drop the next open slot is armed, and only the player who fits it is marked.
        Assert.StartsWith("PICKING MR", Strip(host, "calmdark-squad__arm"));
        Assert.Equal(new[] { "Leo Young" }, Names(host, "calmdark-squad__row--fits"));
        ((TextElement)Screens.Find(host.Find("#playertable"), "'<link=person_101>Alan Keeper</link>'")!).text = "";   // a row FM has not named yet
        host.RunFrames(15);
        Assert.DoesNotContain(Host.Log, l => l.Contains("squad list off"));

        // A plain click on a fitting row picks him for the armed slot and then disarms it.
        host.Click(Row(host, "Leo Young"));
        host.RunFrames(15);
        Assert.Equal("dropped slot-MR on drop-112", Game.Printed[^1]);
        Assert.True(host.Find("#slot-MR").hierarchy[0].ClassListContains("tactic-position-overview-widget-item__filled"));
        Assert.Null(Strip(host, "calmdark-squad__arm"));
    }

    [Fact]
    public void AShortDragOrOneOffTheRowsPicksNobodyAndEscDisarms()
    {
        var host = Squad();
        // A drag onto its own label is too short, and one onto a label outside the rows misses
        // every row. Neither drops anything.
        host.Drag(host.Find("'DL'"), host.Find("'DL'"));
        host.Drag(host.Find("'DL'"), host.Find("'THIS WEEK'"));
        Assert.DoesNotContain(Game.Printed, p => p.StartsWith("dropped"));
        host.Drag(host.Find("'DL'"), Row(host, "Finn Cross"));
        host.RunFrames(15);
        Assert.NotNull(Strip(host, "calmdark-squad__arm"));
        // Esc disarms and clears the fit marks, so the later click on Leo Young drops nothing. The
        // last drop is still the DL one.
        host.Key("Esc");
        host.RunFrames(15);
        Assert.Null(Strip(host, "calmdark-squad__arm"));
        Assert.Empty(Names(host, "calmdark-squad__row--fits"));
        host.Click(Row(host, "Leo Young"));
        Assert.Equal("dropped slot-DL on drop-106", Game.Printed.Last(p => p.StartsWith("dropped")));
    }
}
