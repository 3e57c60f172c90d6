/*
 * Drives the live player dossier through a headless Host and checks the labels, classes and
 * display of what it draws. Each test calls Profile, which starts a fresh game and writes the
 * verdicts and panel JSON files with Write. Profile then shows a copy of profile-live.xml
 * rewritten for a player id no other test has used. Any "UID" in the file texts becomes that id,
 * so the files match the shown player. The verdict files are read only on a draw, so tests that
 * rewrite them call Redraw before asserting. Bindings.Game is a static store, so bound counts and
 * late values are set and checked through it.
 */
using SI.Bindable;
using UnityEngine.UIElements;
using Xunit;

public class LiveTests
{
    // Live keeps the shown player's values per process, so each test shows a player of its own.
    static int _uid = 5000;

    /// <summary>profile-live.xml for a new player (edited as asked), with these verdict files, drawn.</summary>
    static (Host host, string uid) Profile(Func<string, string>? edit = null, string? verdicts = null, string? panel = null)
    {
        // Pre-incrementing gives the first call 5001 and every later call a new id. Live keeps
        // values per player, so a reused id could show a value left by an earlier test.
        var uid = (++_uid).ToString();
        var host = Fresh.Game();
        host.Load();
        // Passing null deletes the file, so a test that gives no verdicts or panel never sees one
        // written by an earlier test.
        Write("verdicts.json", verdicts?.Replace("UID", uid));
        Write("panel.json", panel?.Replace("UID", uid));
        // The screen names player person_2002. Replacing that id makes the shown portrait carry
        // the new uid, which is the key the verdict and panel entries are written under.
        var xml = File.ReadAllText(Path.Combine(Host.Here, "screens", "profile-live.xml")).Replace("person_2002", "person_" + uid);
        // The edited copy goes to the working directory and is shown by its full path, so the
        // shared screens folder is never changed. Every call overwrites the same profile.xml.
        var file = Path.Combine(Environment.CurrentDirectory, "profile.xml");
        File.WriteAllText(file, edit == null ? xml : edit(xml));
        host.Show(file);
        host.RunFrames(25);
        return (host, uid);
    }

    /// <summary>
    /// Counts calls to Write. Each write sets its file's time one minute later than the previous
    /// write, so two writes made within the same clock tick still get different modification times.
    /// </summary>
    static int _stamp;
    /// <summary>Writes (or with null deletes) a Director file with a modification time of its own.</summary>
    static void Write(string name, string? text)
    {
        // The files live in an FMDofProbe folder under the plug-in path. That folder is created
        // first because a fresh test folder may not have it.
        var path = Path.Combine(BepInEx.Paths.PluginPath, "FMDofProbe", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Delete does not throw when the file is missing, so deleting a file that was never
        // written is harmless.
        if (text == null) { File.Delete(path); return; }
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(++_stamp));
    }

    static string Text(Host h, string name) => ((Label)h.Find("#" + name)).text;
    /// <summary>
    /// Joins the text of every Label under the element with "|" in descendant order. This lets
    /// asserts match runs of neighbouring texts, such as "xG|0.38".
    /// </summary>
    static string Texts(Host h, string name) => string.Join("|", Screens.Descendants(h.Find("#" + name)).OfType<Label>().Select(l => l.text));
    /// <summary>
    /// Anything whose resolved display is not None counts as shown, including elements that are
    /// hidden by visibility or opacity.
    /// </summary>
    static bool Shown(Host h, string name) => h.Find("#" + name).resolvedStyle.display != DisplayStyle.None;
    static void Tab(Host h, string tab) { h.Click(h.Find("#dossier-tab-" + tab)); h.RunFrames(2); }
    /// <summary>A draw for certain: the verdict files are read on a draw, and a tab that changes draws.</summary>
    static void Redraw(Host h) { Tab(h, "pizza"); Tab(h, "list"); }

    /// <summary>
    /// One listed verdict with the "UID" placeholder. Rank 2 and label "SIGN" are drawn as "#2 for
    /// Creative 10" and as the pill class ending in --sign.
    /// </summary>
    const string Listed = """{ "ours": {}, "players": { "UID": { "label": "SIGN", "profile": "Creative 10", "reason": "fits", "fee": "€19M", "rank": 2 } } }""";

    [Fact]
    public void TheGamesDataFillsTheRangesTheLineThePizzaTheListTheSpiderAndTheCoachReport()
    {
        var (host, _) = Profile();
        Assert.Equal("Ambitious  ·  181 cm", Text(host, "dossier-line"));
        // Unscouted: CA 13-15 and PA 15-18 as stars, the unsure part shaded.
        Assert.Equal(5, host.Find("#dossier-ability").hierarchy.childCount);
        Assert.Equal(0.4f, host.Find("#dossier-potential").hierarchy.ElementAt(3).style.opacity.value);
        Assert.Contains("Tries killer balls often|Runs with ball through centre", Texts(host, "dossier-cols"));

        Tab(host, "list");
        // The paint count on the list tab is the baseline that the pizza tab's count is compared
        // against.
        int plain = host.Repaint();
        Assert.Contains("xG|0.38", Texts(host, "dossier-p90"));
        Tab(host, "pizza");
        Assert.True(host.Repaint() > plain + 8 * 4);   // eight wedges, each a plate, a value and an average
        Assert.Equal("vs attacking midfielders · Serie A · last season", Text(host, "dossier-p90-sub"));
        Assert.Contains("0.42|Goals", Texts(host, "dossier-pizza"));
        Assert.True(Shown(host, "dossier-legend") && !Shown(host, "dossier-p90"));
        Assert.Equal("MORE PER 90|Possession won|3.40|Interceptions|0.90|Pressures|5.10|Distance (km)|11.2|Sprints|18.0", Texts(host, "dossier-p90-more"));

        Tab(host, "attr");
        Assert.StartsWith("9|Defending|12|Physical", Texts(host, "dossier-spider"));
        Tab(host, "report");
        Assert.Equal("Paolo Neri · Assistant Manager · 10/06/2024", Text(host, "dossier-p90-sub"));
        var report = Texts(host, "dossier-report");
        foreach (var s in new[] { "B+", "Advanced Playmaker  ·  AM (C)", "STRENGTHS|Excellent vision", "CONCERNS|Weak in the air", "TRAINING ADVICE|Work on strength" })
            Assert.Contains(s, report);
        Assert.DoesNotContain("Good first-team player|He would", report);   // pros 0 and 1 are no strengths
    }

    [Fact]
    public void AValueThatArrivesLateIsDrawnOnTheNextFrame()
    {
        const string grade = "Player.ClubCoachReport.ScoutedGradeInfo.GradeString";
        // Dropping this Bind leaves the grade without a value when the screen loads, so it can
        // only arrive later through Bindings.Game.Set.
        var (host, _) = Profile(x => x.Replace($"""<Bind path="{grade}" value="B+"/>""", ""));
        Tab(host, "report");
        host.RunFrames(20);   // past the reads after the chip's burst: only the new value can draw now
        Assert.DoesNotContain("B+", Texts(host, "dossier-report"));
        // Sets the grade under the binding root's key, as the game would, once the dossier has
        // stopped its own reads. One frame must then be enough to draw it.
        Bindings.Game.Set(((BindingRoot)host.Find("#BindingRoot")).Key, grade, new TypedValue("B+"));
        host.RunFrames(1);
        Assert.StartsWith("B+|", Texts(host, "dossier-report"));
    }

    [Fact]
    public void AnotherPlayerDropsTheFirstPlayersBindingsBeforeBindingHisOwn()
    {
        var (host, _) = Profile();
        // If the second player's bindings were added on top of the first player's, the count would
        // grow. Equality shows the first player's bindings were dropped.
        var bound = Bindings.Game.BoundCount;
        host.Hide();
        // The unedited file keeps person_2002, so this player differs from the uid that Profile
        // made up.
        host.Show(Path.Combine(Host.Here, "screens", "profile-live.xml"));   // person_2002
        host.RunFrames(25);
        Assert.Equal(bound, Bindings.Game.BoundCount);
        Assert.Equal("LUCA BIANCHI", Text(host, "dossier-name"));
        Assert.Equal("Ambitious  ·  181 cm", Text(host, "dossier-line"));
    }

    [Fact]
    public void WithNoBindingsThePer90ListFallsBack()
    {
        // Without the view dropdown the per-90 list has no bindings. It must show its fallback
        // text and hide its tabs without logging a failure.
        var (host, _) = Profile(x => x.Replace("""<SIDropdown name="ViewDropdown"/>""", ""));
        Assert.Equal("PER 90", Text(host, "dossier-p90-title"));
        Assert.Equal("No stats this season.", Texts(host, "dossier-p90"));
        Assert.False(Shown(host, "dossier-p90-tabs"));
        Assert.DoesNotContain(Host.Log, l => l.Contains("dossier off") || l.Contains("not read"));
    }

    [Fact]
    public void AListedPlayerShowsTheDirectorsPillAndRank()
    {
        var (host, _) = Profile(verdicts: Listed);
        Assert.Equal("#2 for Creative 10", Text(host, "dossier-v-head"));
        Assert.Equal("Clears every rule", Text(host, "dossier-v-why"));
        var pill = host.Find("#dossier-v-pill");
        Assert.True(pill.ClassListContains("calmdark-dossier__v-pill--sign") && Shown(host, "dossier-v-pill"));
        Assert.True(Text(host, "dossier-v-fee") == "€19M" && Shown(host, "dossier-v-fee"));
    }

    [Fact]
    public void OneOfOursShowsHisRotationLineAndNotes()
    {
        const string panel = """
            { "depth": [ { "pos": "AMC", "players": [ { "uid": "FIRST", "name": "Marco Rossi", "share": 72 }, { "uid": "SECOND", "name": "Luca Bianchi", "share": 20 } ],
                           "notes": [ "Marco Rossi's contract ends; Luca Bianchi is injured" ] } ],
              "sections": [ { "entries": [ { "row": { "kind": "squad", "uid": "UID" }, "market": "Loan him out" } ] } ] }
            """;
        // Here the shown player is the second entry, with a share of 20. He gets the "Behind … ·
        // 20%" line, and only the injured part of the shared note applies to him.
        var (host, _) = Profile(verdicts: """{ "ours": { "UID": {} } }""", panel: panel.Replace("FIRST", "1").Replace("SECOND", "UID"));
        Assert.Equal("Behind Rossi at AMC · 20%", Text(host, "dossier-v-head"));
        Assert.Equal("Injured · Loan him out", Text(host, "dossier-v-why"));
        Assert.False(Shown(host, "dossier-v-pill"));

        (host, _) = Profile(verdicts: """{ "ours": { "UID": {} } }""", panel: panel.Replace("FIRST", "UID").Replace("SECOND", "2"));
        // As first choice he gets the minutes share, and only the contract part of the note
        // applies to him.
        Assert.Equal("First choice at AMC · 72% of minutes", Text(host, "dossier-v-head"));
        Assert.Equal("His contract ends · Loan him out", Text(host, "dossier-v-why"));
    }

    [Fact]
    public void APlayerOnNoListIsSaidSoAndWithNoVerdictsFileTheBoxIsOff()
    {
        // The verdicts file lists another of our players and no players at all, so this player is
        // on no list. The box still stays on.
        var (host, _) = Profile(verdicts: """{ "ours": { "1": {} }, "players": {} }""");
        Assert.Equal("Not on my lists yet", Text(host, "dossier-v-head"));
        Assert.False(host.Find("#dossier-verdict").ClassListContains("calmdark-dossier__verdict--off"));
        // Deleting the file and forcing a draw must turn the box off, which shows the file is
        // checked again on each draw.
        Write("verdicts.json", null);
        Redraw(host);
        Assert.True(host.Find("#dossier-verdict").ClassListContains("calmdark-dossier__verdict--off"));
    }

    [Fact]
    public void ARewrittenVerdictsFileIsReadAgainAndAMalformedOneKeepsTheLastGoodDataWarningOnce()
    {
        var (host, uid) = Profile(verdicts: Listed);
        // Rank 1 and the label "Scout First" must appear after a redraw. The label turns into the
        // pill class suffix scout-first.
        Write("verdicts.json", Listed.Replace("UID", uid).Replace("\"rank\": 2", "\"rank\": 1").Replace("SIGN", "Scout First"));
        Redraw(host);
        Assert.Equal("#1 for Creative 10", Text(host, "dossier-v-head"));
        Assert.True(host.Find("#dossier-v-pill").ClassListContains("calmdark-dossier__v-pill--scout-first"));

        // Each malformed write gets a new modification time, so it is read again. The last good
        // head must stay, and only one warning is logged across both reads.
        for (int i = 0; i < 2; i++)
        {
            Write("verdicts.json", "{ \"players\": ");
            Redraw(host);
            Assert.Equal("#1 for Creative 10", Text(host, "dossier-v-head"));
        }
        Assert.Single(Host.Log, l => l.Contains("dossier: verdicts.json not read"));
    }

    [Fact]
    public void TheDirectorsChipNamesHimAndAskPressesItsButton()
    {
        var (host, _) = Profile(verdicts: Listed);
        Assert.Equal("SAM VIDAL, DIRECTOR OF FOOTBALL", Text(host, "dossier-v-who"));
        Assert.Equal("Ask Sam Vidal", Text(host, "dossier-v-ask"));
        // The director's own chip stays hidden while the dossier shows his name. Clicking Ask
        // forwards to the chip's button, which the game prints.
        Assert.False(Shown(host, "fmdof-profile-chip"));
        host.Click(host.Find("#dossier-v-ask"));
        Assert.Contains("Director chip: Ask clicked", Game.Printed);
    }
}
