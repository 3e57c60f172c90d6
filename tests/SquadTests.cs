/*
 * Drives the squad screen through a fresh game host and checks the rendered UI tree, where the
 * plug-in puts its own list, bar, side panel and change strip over FM's player table. Each test
 * builds its host through Shown, which writes the settings, loads, shows squad.xml, lets the
 * caller edit the screen and then runs frames, so the plug-in builds its list before anything is
 * asserted. The plug-in's statics outlive a test, so the constructor resets them by reflection.
 * The helpers read labels by USS class in tree order, which is why the assertions can compare
 * whole sequences.
 */
using System.Reflection;
using CalmDark;
using SI.Bindable;
using UnityEngine.UIElements;
using Xunit;

/// <summary>The squad screen (example/screens/squad.xml): FM's table drawn as the calm list (issue 10),
/// its side panel, band and memory file (issue 13).</summary>
public class SquadTests
{
    // The club's memory, the order, the filter and the mode are the plug-in's statics: each test
    // starts from a game where the squad screen was never seen.
    public SquadTests()
    {
        var t = typeof(Squad);
        // Set writes a private static field by name; the null-forgiving operator means a renamed
        // field throws here, so the test fails at once instead of inheriting another test's state.
        void Set(string f, object? v) => t.GetField(f, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, v);
        // These five fields are set to null and the flags below are reset, so no test sees a visit
        // or a mode left behind by an earlier one.
        foreach (var f in new[] { "_mem", "_base", "_club", "_baseDate", "_today" }) Set(f, null);
        // The filter goes back to "all", which matches the All pill that the tests expect to be on
        // first.
        Set("_memDirty", false); Set("_failed", false); Set("_showFM", false); Set("_sinceOpen", false); Set("_show", "all");
        // Order is public, so it is set directly; 0 gives the position grouping that the first
        // test asserts.
        Squad.Order = 0;
        // Release is private and static, so it is reached by reflection and called with no
        // arguments, after the fields above have been cleared.
        t.GetMethod("Release", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
    }

    /// <summary>
    /// Passes a no-op callback, so both overloads take one path.
    /// </summary>
    static Host Shown(bool skin = true, params (string Key, string Value)[] settings) => Shown(skin, _ => { }, settings);
    static Host Shown(bool skin, Action<Host> before, params (string Key, string Value)[] settings)
    {
        var host = Fresh.Game(skin);
        // Settings are written before Load because Load is where they are read, as StartTests
        // shows with an edited file.
        foreach (var (k, v) in settings) host.Setting("Squad", k, v);
        host.Load();
        host.Show("squad.xml");
        // The callback runs after Show but before any frame, so its edits to FM's table are in
        // place for the plug-in's first build.
        before(host);
        // The plug-in works frame by frame, so the frames have to run before the tree is read.
        host.RunFrames(130);
        return host;
    }

    static IEnumerable<VisualElement> All(VisualElement e) => Screens.Descendants(e);
    /// <summary>
    /// Labels come back in descendant order, so an assertion on a sequence also checks the
    /// on-screen order.
    /// </summary>
    static List<string> Texts(VisualElement under, string cls) =>
        All(under).OfType<Label>().Where(l => l.ClassListContains(cls)).Select(l => l.text).ToList();
    static List<string> Names(Host h) => Texts(h.Find("#calmdark-squad"), "calmdark-squad__link");
    static StreamedTable Table(Host h) => (StreamedTable)h.Find("#playertable");
    /// <summary>
    /// Matches a table row by its player image ID, "person_" plus the id; First throws when no row
    /// carries that image.
    /// </summary>
    static BindingRoot Row(Host h, string id) => All(Table(h)).OfType<BindingRoot>().First(r => All(r).OfType<SI.UI.Image>().Any(i => i.m_imageAddressableID == "person_" + id));
    /// <summary>
    /// Finds the element by its text and then runs frames so the plug-in can react to the click.
    /// </summary>
    static void Click(Host h, string text) { h.Click(h.Find($"'{text}'")); h.RunFrames(20); }
    /// <summary>
    /// The list counts as shown only while FM's table is hidden by visibility rather than display,
    /// so the table keeps its layout.
    /// </summary>
    static bool ListShown(Host h) => h.Find("#calmdark-squad").resolvedStyle.display == DisplayStyle.Flex && Table(h).resolvedStyle.visibility == Visibility.Hidden;

    [Fact]
    public void TheSquadTableIsDrawnAsTheCalmList()
    {
        // Leo Young's 'M (R)' written 'MR' still reads as midfield.
        var h = Shown(true, h => ((TextElement)h.Find("'M (R)'")).text = "MR");

        // FM's table stays, hidden but laid out; the bar and the list stand in its frame.
        var table = Table(h);
        Assert.True(ListShown(h));
        // A hidden table that is still laid out keeps its height, which is the frame the list
        // stands in.
        Assert.True(table.layout.height > 100);
        // The pill counts come from the fixture's 12 players: 9 in the XI, 1 injured so 11
        // available, and 2 flagged.
        Assert.Equal(new[] { "All 12", "XI 9", "Available 11", "Injured 1", "Flagged 2" }, Texts(h.Find(".calmdark-squad__quick"), "calmdark-squad__pill"));
        Assert.Equal(new[] { "Name", "Position", "Selection", "Inf", "Condition", "Match Sharpness", "Av Rat", "Morale", "Progress" }, Texts(h.Find(".calmdark-squad__head"), "calmdark-squad__htext"));
        // The groups follow position; the callback's "MR" text still puts that player among the
        // midfielders.
        Assert.Equal(new[] { "GOALKEEPERS", "DEFENDERS", "MIDFIELDERS", "FORWARDS" }, Texts(h.Root, "calmdark-squad__group-title"));
        Assert.Equal("Alan Keeper", Names(h)[0]);

        // Chips in FM's colours, meters amber below the thresholds, the rating tinted, the pick
        // column and the sparkline.
        var inj = All(h.Root).OfType<Label>().First(l => l.text == "Inj");
        Assert.Contains("calmdark-squad__chip-flag", inj.GetClasses());
        // The expected colour is given as hex bytes divided by 255, the 0–1 range that Unity
        // colours use.
        Assert.Equal(new UnityEngine.Color(0xc0 / 255f, 0x39 / 255f, 0x2b / 255f), inj.resolvedStyle.backgroundColor);
        // With the default thresholds (condition below 75, sharpness below 70) these five meter
        // texts take the warn class; 71% is amber only because it is a condition value under 75.
        Assert.Equal(new[] { "40%", "71%", "66%", "60%", "55%" }, Warned(h));
        Assert.Contains("3 wks", Texts(h.Root, "calmdark-squad__meter-text"));
        // The rating tint sits on the label's parent cell, so the class is read there.
        Assert.Contains("calmdark-squad__cell--good", h.Find("'7.60'").hierarchy.parent!.GetClasses());
        Assert.Contains("calmdark-squad__cell--poor", h.Find("'6.40'").hierarchy.parent!.GetClasses());
        Assert.Equal(new[] { "Sub 1", "Sub 2" }, Texts(h.Root, "calmdark-squad__pick--sub"));
        Assert.Contains("STCL", Texts(h.Root, "calmdark-squad__pick--xi"));
        // There is one sparkline for each of the 12 players.
        Assert.Equal(12, All(h.Root).Count(e => e.ClassListContains("calmdark-squad__spark")));
    }

    /// <summary>
    /// Only meters inside the list are read, and only those carrying the warn class.
    /// </summary>
    static List<string> Warned(Host h) => All(h.Find("#calmdark-squad")).Where(e => e.ClassListContains("calmdark-squad__meter--warn"))
        .SelectMany(m => Texts(m, "calmdark-squad__meter-text")).ToList();

    [Fact]
    public void XiFirstGroupsByThePickAndFmsOrderIsFlat()
    {
        var h = Shown();
        Click(h, "XI first");
        // XI first regroups by pick: the XI, then the substitutes, then everyone else.
        Assert.Equal(new[] { "XI", "SUBSTITUTES", "OTHERS" }, Texts(h.Root, "calmdark-squad__group-title"));
        // There is one note per group; the leading counts 9, 2 and 1 add up to the 12 players.
        Assert.Equal(new[] { "9 · 9 in XI · avg 27.4 · 1 injured", "2 · avg 21.0", "1 · avg 19.0" }, Texts(h.Root, "calmdark-squad__group-note"));
        // Skipping the 9 XI names leaves the two substitutes, then the one remaining player.
        Assert.Equal(new[] { "Ben Gloves", "Finn Cross", "Leo Young" }, Names(h).Skip(9));
        Assert.Contains("calmdark-squad__chip--on", h.Find("#squad-xifirst").GetClasses());

        Click(h, "FM's order");
        // FM's order has no groups, so there are no group titles.
        Assert.Empty(Texts(h.Root, "calmdark-squad__group-title"));
        Assert.Equal(new[] { "Alan Keeper", "Ben Gloves", "Carl Stone" }, Names(h).Take(3));
        Assert.Contains("calmdark-squad__chip--on", h.Find("#squad-fmorder").GetClasses());
        // The order chips exclude each other, so switching order turns the previous one off.
        Assert.DoesNotContain("calmdark-squad__chip--on", h.Find("#squad-xifirst").GetClasses());
    }

    [Fact]
    public void EachQuickFilterShowsOnlyItsRowsAndAnEmptyOneSaysSo()
    {
        var h = Shown();
        // Each pill click replaces the previous filter instead of narrowing it.
        Click(h, "XI 9");
        Assert.Equal(9, Names(h).Count);
        Assert.DoesNotContain("Ben Gloves", Names(h));
        Click(h, "Available 11");
        Assert.DoesNotContain("Kai Strike", Names(h));
        Assert.Equal(11, Names(h).Count);
        Click(h, "Injured 1");
        Assert.Equal(new[] { "Kai Strike" }, Names(h));
        Click(h, "Flagged 2");
        Assert.Equal(new[] { "Leo Young", "Kai Strike" }, Names(h));
        Assert.Contains("calmdark-squad__pill--on", h.Find("'Flagged 2'").GetClasses());

        // The flagged players leave FM's table: the filter now matches nobody.
        Row(h, "111").style.display = DisplayStyle.None;
        Row(h, "112").style.display = DisplayStyle.None;
        // The list picks up the table change only after frames run.
        h.RunFrames(40);
        Assert.Empty(Names(h));
        // An empty result shows a message in place of the rows.
        Assert.Equal("No players match this filter", ((Label)h.Find(".calmdark-squad__empty")).text);
    }

    [Fact]
    public void FmTableGivesFmsTableBackAndCalmListReturns()
    {
        var h = Shown();
        // The card is captured first so its top offset can be compared across both modes.
        var card = h.Find("#FirstTeamOverview");
        Click(h, "FM table");
        Assert.Equal(DisplayStyle.None, h.Find("#calmdark-squad").resolvedStyle.display);
        Assert.Equal(Visibility.Visible, Table(h).resolvedStyle.visibility);
        Assert.Equal(1f, Table(h).resolvedStyle.opacity);
        Assert.Equal(DisplayStyle.None, h.Find("#calmdark-squad-side").resolvedStyle.display);
        Assert.Equal(Visibility.Visible, h.Find("#CohesionTile").resolvedStyle.visibility);
        Assert.Equal(DisplayStyle.Flex, h.Find("#HumanActionsControlPanelBlock").resolvedStyle.display);
        Assert.Equal(120f, card.style.top.value.value);
        // The plug-in's band tiles are removed in table mode, so Find throws.
        Assert.Throws<InvalidOperationException>(() => h.Find(".calmdark-squad__fmtiles"));

        Click(h, "Calm list");
        Assert.True(ListShown(h));
        // Going back to the calm list rebuilds all 12 rows.
        Assert.Equal(12, Names(h).Count);
        Assert.Equal(0f, card.style.top.value.value);
    }

    [Fact]
    public void TheSettingsMoveTheAmberMarksAndDisabledLeavesFmsTableAlone()
    {
        // Raising the condition mark to 90 makes 88%, 85% and 89% amber; lowering the sharpness
        // mark to 50 clears 66%, 60% and 55%.
        var h = Shown(true, ("ConditionWarnBelow", "90"), ("SharpnessWarnBelow", "50"));
        Assert.Equal(new[] { "40%", "88%", "71%", "85%", "89%" }, Warned(h));

        // Shown builds a fresh host; with Enabled false, FM's table stays visible and neither the
        // bar nor the side panel is added.
        h = Shown(true, ("Enabled", "false"));
        Assert.Equal(Visibility.Visible, Table(h).resolvedStyle.visibility);
        Assert.Throws<InvalidOperationException>(() => h.Find(".calmdark-squad__bar"));
        Assert.Throws<InvalidOperationException>(() => h.Find("#calmdark-squad-side"));
    }

    [Fact]
    public void WithoutTheSkinFmsTableStays()
    {
        var h = Shown(skin: false);
        // Without the skin the plug-in logs why and adds no list.
        Assert.Contains(Host.Log, l => l.Contains("squad: the Calm Dark skin is not selected, FM's own table shows"));
        Assert.Equal(Visibility.Visible, Table(h).resolvedStyle.visibility);
        Assert.Throws<InvalidOperationException>(() => h.Find("#calmdark-squad"));
    }

    [Fact]
    public void AChangedTableIsRedrawnAndLeavingTheScreenGivesItBack()
    {
        var h = Shown();
        // Hiding one row gives the list a new count to pick up.
        Row(h, "101").style.display = DisplayStyle.None;   // another count
        h.RunFrames(40);
        Assert.Equal(11, Names(h).Count);
        Assert.Contains("All 11", Texts(h.Root, "calmdark-squad__pill"));

        // Switching the table to a view with four columns changes which headers the list copies.
        Table(h).ChangeView("Tactics", "portrait-name", "position", "position-dropdown", "average-rating");   // another view, other columns
        h.RunFrames(40);
        Assert.Equal(new[] { "Name", "Position", "Selection", "Av Rat" }, Texts(h.Find(".calmdark-squad__head"), "calmdark-squad__htext"));
        Assert.Equal(11, Names(h).Count);

        // The table and its frame are captured before Hide, so what is left behind can still be
        // inspected afterwards.
        var table = Table(h); var frame = table.hierarchy.parent!;
        h.Hide();
        h.RunFrames(2);
        Assert.Equal(Visibility.Visible, table.resolvedStyle.visibility);
        // Unnamed children are filtered out, and only ViewRow and playertable remain, so none of
        // the plug-in's named elements stay in the frame.
        Assert.Equal(new[] { "ViewRow", "playertable" }, frame.Children().Select(e => e.name).Where(n => n.Length > 0));
    }

    [Fact]
    public void TheSidePanelCoversTheTilesAndTheBandTurnsIntoButtons()
    {
        var h = Shown();
        var side = h.Find("#calmdark-squad-side");
        // The side panel sits on a fixed rectangle over the tiles, and the depth tile underneath
        // it is hidden.
        Assert.Equal(new UnityEngine.Rect(1300, 160, 600, 620), side.worldBound);
        Assert.Equal(Visibility.Hidden, h.Find("#DepthTile").resolvedStyle.visibility);
        Assert.Equal(new[] { "XI", "CONDITION", "SHARPNESS", "INJURED" }, Texts(side, "calmdark-squad-side__stat-label"));
        Assert.Equal(new[] { "9/11", "88%", "84%", "1" }, Texts(side, "calmdark-squad-side__stat-value"));
        Assert.Equal(new[] { "In your XI: Strike" }, Texts(side, "calmdark-squad-side__note").Take(1));
        Assert.Equal(new[] { "THIS WEEK", "Team Cohesion", "Squad Depth" }, Texts(side, "calmdark-squad-side__title"));
        Assert.Equal(new[] { "Next: Rovers (H) Sat", "Good" }, Texts(side, "calmdark-squad-side__muted"));
        Assert.Equal(new[] { "Goalkeepers", "Defenders" }, Texts(side, "calmdark-squad-side__pair-label"));

        // The band is folded away; its first two tiles press FM's buttons from the View row.
        Assert.Equal(DisplayStyle.None, h.Find("#HumanActionsControlPanelBlock").resolvedStyle.display);
        // The plug-in's tiles are placed in FM's View row.
        Assert.Equal("ViewRow", h.Find(".calmdark-squad__fmtiles").hierarchy.parent!.name);
        // Clicking the tile at index 1 makes the game's team talk button simulate a click, which
        // the stub game records in Printed.
        h.Click(h.Find(".calmdark-squad__fmtile", 1));
        Assert.Contains("SIButton.SimulateButtonClick(false) TeamTalkButton", Game.Printed);
    }

    [Fact]
    public void TheMemoryFileKeepsTheVisitAndTheNextVisitListsWhatChanged()
    {
        // Leo's row answers for someone else (a recycled row): his fetched values are not kept.
        var h = Shown(true, h => Bindings.Game.Set(Row(h, "112").Key, "binding.surname", new TypedValue("Someone")));
        // Leaving the screen writes the memory file, which is named after the club and placed
        // under the config path.
        h.Hide();
        h.RunFrames(2);
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "CalmDark.squad", "Calm Athletic.txt");
        var lines = File.ReadAllLines(file);
        Assert.Equal("#date\t2026-12-15", lines[0]);
        // Thirteen lines: the date header plus one line for each of the 12 players.
        Assert.Equal(13, lines.Length);
        // Player lines are tab-separated, and entries that start with '@' hold the fetched values.
        Assert.Contains(lines, l => l.StartsWith("Kai Strike\t") && l.Contains("\tinf-team=Inj") && l.Contains("\t@condition=40") && l.Contains("\t@injury=3 wks"));
        Assert.Contains(lines, l => l.StartsWith("Leo Young\t") && !l.Contains("@"));

        // The second visit: six more chips. The worst come first, five at a time.
        h.Show("squad.xml");
        // The second visit adds status chips to six rows, one Inj and five Wnt, so the comparison
        // with the saved file finds six changes.
        foreach (var p in new[] { "101", "102", "103", "104", "105", "106" })
        {
            var inf = Row(h, p).Children().ElementAt(4);
            // The chip is built as an SIButton with the player-status class that holds an SIText
            // with the sitext class.
            var chip = new SI.Bindable.SIButton(); chip.AddToClassList("player-status");
            var t = new SIText { text = p == "103" ? "Inj" : "Wnt" }; t.AddToClassList("sitext");
            chip.Add(t); inf.Add(chip);
        }
        h.RunFrames(130);
        var strip = h.Find(".calmdark-squad__since");
        Assert.Equal(DisplayStyle.Flex, strip.resolvedStyle.display);
        // The strip's title names the date stored in the file's header.
        Assert.Equal(new[] { "SINCE 15/12" }, Texts(strip, "calmdark-squad__since-title"));
        // The injury comes first, and only five of the six changes are listed.
        Assert.Equal(new[] { "Stone", "Keeper", "Gloves", "Wall", "Back" }, Texts(strip, "calmdark-squad__since-who"));
        Assert.Equal(new[] { "now Inj", "now Wnt" }, Texts(strip, "calmdark-squad__since-what").Take(2));
        // The sixth change sits behind the "+1 more" chip.
        Assert.Contains("+1 more ▾", Texts(strip, "calmdark-squad__chip"));

        // Seen hides the strip; the file still holds player lines afterwards.
        Click(h, "Seen");
        Assert.Equal(DisplayStyle.None, strip.resolvedStyle.display);
        Assert.Contains("Carl Stone\t", File.ReadAllText(file));
    }
}
