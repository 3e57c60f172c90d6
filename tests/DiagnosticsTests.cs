/*
 * Checks the plugin's diagnostics through a simulated game host: the squad probe that Ctrl+F8 and
 * Ctrl+Shift+F8 drive, and the periodic cost line, both gated by the Diagnostics Log setting. Each
 * test builds its game through Game, which resets the cost clock and, for a fresh folder, the cost
 * totals, because both live in statics that outlast one game in the test process. Log lines are
 * read back from Said by their prefix.
 */
using System.Reflection;
using CalmDark;
using SI.Bindable;
using UnityEngine;
using Xunit;
using static Fresh;

public class DiagnosticsTests
{
    /// <summary>A fresh game with Log set: the cost clock starts again with the game's clock, and
    /// no totals are left from an earlier game in this process.</summary>
    static Host Game(bool log, string? folder = null)
    {
        var host = folder == null ? Fresh.Game() : new Host(folder);
        host.Setting("Diagnostics", "Log", log ? "true" : "false");
        var cost = typeof(Plugin).Assembly.GetType("CalmDark.Cost")!;
        // With _next at 0 the first cost line is due at once, so one frame after the first Show a
        // line is already there.
        cost.GetField("_next", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0f);
        // When a folder is given the totals are left in place, so a test reusing a folder sees
        // only what the game itself clears.
        if (folder == null) ((System.Collections.IDictionary)cost.GetField("Acc", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        return host;
    }

    static List<string> Lines(string start) => Said.Where(l => l.StartsWith(start)).ToList();

    [Fact]
    public void CtrlF8LogsEachTableAndCtrlShiftF8ExpandsTheLargestAndReadsItBack30FramesLater()
    {
        var host = Game(log: true);
        host.Load();
        Assert.Contains(Frames.All, c => c is SquadProbe);
        host.Show("probe.xml");
        host.RunFrames(1);
        host.Key("Ctrl+F8");
        host.RunFrames(40);

        foreach (var line in new[] {
            "squad probe: 2 StreamedTables",
            "squad probe: table 'playertable' 1920x280 ItemCount 3, rows built 3, view  custom=False",
            "squad probe:   columns (3): portrait-name='Name', position='Pos', condition='Con'",
            "squad probe:   cells portrait-name (3): Joe Bloggs / img:person_1 | Sam Smith | Al Jones",
            "squad probe:   cells condition (3): 98% | 87% | 91%",
            "squad probe: table 'stafftable' 1920x20 ItemCount 1, rows built 1, view  custom=False",
            "squad probe:   row 0 Person.Name = Joe Bloggs (Boxed)",
            "squad probe:   row 1 Player.Age = 31 (Boxed)",
            "squad probe:   row 0 Person.Name = Ann Coach (Boxed)" })
            Assert.Contains(line, Said);
        // Thirty row lines in all; the three listed above are only a sample of them.
        Assert.Equal(2 * 10 + 10, Lines("squad probe:   row ").Count);

        host.Key("Ctrl+Shift+F8");
        Assert.Contains("squad probe: expanding 'playertable': ItemCount 3, rows built 3", Said);
        var table = (StreamedTable)host.Find("#playertable");
        Assert.True(table.Overprovisioned);
        // The read-back comes on the thirtieth frame after the key: none after 29 frames, exactly
        // one after 30.
        host.RunFrames(29);
        Assert.Empty(Lines("squad probe: after"));
        host.RunFrames(1);
        // The read-back reports a height of 160, while the element's resolved height stays at the
        // 280 it had before the expand.
        Assert.Equal(new[] { "squad probe: after the expand, playertable: ItemCount 3, rows built 3, height 160" }, Lines("squad probe: after"));
        Assert.Equal(280, table.resolvedStyle.height);
    }

    [Fact]
    public void WithLogOnACostLineComesAtMostEvery5sWithTheCountsSinceTheLast()
    {
        var host = Game(log: true);
        host.Load();
        host.Show("look.xml");
        host.RunFrames(1);
        Assert.Single(Lines("cost 5s: "));
        Assert.Matches(@"^cost 5s: caps 4x \d+\.\dms$", Lines("cost 5s: ")[0]);

        // A second Show within the same 5 seconds adds no line; only after Wait(5) does the next
        // frame give the second one.
        host.Show("look.xml");
        host.RunFrames(1);
        Assert.Single(Lines("cost 5s: "));
        host.Wait(5);
        host.RunFrames(1);
        Assert.Matches(@"^cost 5s: caps 4x \d+\.\dms$", Lines("cost 5s: ")[1]);
    }

    [Fact]
    public void WithLogOffNoProbeAndNoCostLinesAndTheTotalsAreClearedEvenWithTheDossierOff()
    {
        var host = Game(log: false);
        host.Setting("Dossier", "Enabled", "false");
        host.Load();
        host.Show("look.xml");
        host.RunFrames(1);
        host.Wait(5);
        host.RunFrames(1);
        Assert.DoesNotContain(Frames.All, c => c is SquadProbe);
        Assert.Empty(Lines("cost"));

        // The next start with Log on hears only what came after it.
        host = Game(log: true, Environment.CurrentDirectory);
        host.Load();
        host.RunFrames(1);
        Assert.Empty(Lines("cost"));
        host.Show("look.xml");
        host.Wait(5);
        host.RunFrames(1);
        Assert.Matches(@"^cost 5s: caps 4x ", Lines("cost 5s: ").Single());
        // The setting above turned this static off; setting it back keeps later tests from
        // starting with the dossier off.
        Dossier.Enabled = true;
    }
}
