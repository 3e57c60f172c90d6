/*
 * Checks how repaints restyle look.xml. Known gradients turn graphite, an accent is derived from
 * the club colour and logged, and the top bar's nav-on-light class becomes nav-on-dark. Later
 * repaints must not log again unless something changed. Bound headings show in upper case while
 * body text keeps its own case.
 */
using SI.Bindable;
using UnityEngine;
using Xunit;
using static Fresh;

public class LookTests
{
    static string Shown(Host host, string what) => host.Find(what).ShownText!;

    [Fact]
    public void ARepaintTurnsTheClubGradientsGraphiteSetsTheAccentAndDarkensTheTopBar()
    {
        var host = Fresh.Game();
        host.Load();
        host.Show("look.xml");
        host.Repaint();

        Assert.Equal("#181818FF -> #18181880", Shown(host, "#Club"));
        Assert.Equal("#181818CC -> #18181800", Shown(host, "#PlayerGradient"));
        Assert.Equal("#181818FF -> #181818FF", Shown(host, "#PlayerReportHeaderGradient"));
        Assert.Equal("#181818FF -> #18181880", Shown(host, ".frame-tactics-nav-menu"));
        Assert.Equal("#FF8000FF -> #804000FF", Shown(host, "#Other"));
        Assert.Contains("accent: club colour #7A1020 -> #D9364F", Said);
        Assert.Contains("top bar: FM's nav-on-light replaced by nav-on-dark (the bar is charcoal)", Said);
        Assert.Equal(new[] { "nav-bar", "nav-on-dark" }, host.Find("#MainNav").GetClasses());

        // A second repaint over unchanged gradients must add no log lines.
        var lines = Said.Count;
        host.Repaint();
        Assert.Equal(lines, Said.Count);

        // Past 2000 gradients the map is emptied; the Club, calmed again, keeps its accent.
        for (var i = 0; i < 2001; i++) host.Find("#MainNav").Add(new SIGradient { name = "PlayerGradient" });
        host.Repaint();
        host.Repaint();
        Assert.Equal("#181818FF -> #18181880", Shown(host, "#Club"));
        // An accent taken from the already calmed Club would log #181818. Its absence shows the
        // first club colour was kept when the map was emptied.
        Assert.DoesNotContain(Said, l => l.StartsWith("accent: club colour #181818"));
    }

    [Fact]
    public void ANewClubColourIsCalmedAgainButANearlyTransparentOneLeavesTheAccentAndTopBarAlone()
    {
        var host = Fresh.Game();
        host.Load();
        host.Show("look.xml");
        host.Repaint();
        var club = (SIGradient)host.Find("#Club");

        // A new opaque green start colour is calmed again and gives a new accent, logged as
        // #0A7828 -> #36D963.
        club.m_startColour = new Color32(10, 120, 40, 255);
        host.Repaint();
        Assert.Equal("#181818FF -> #18181880", club.ShownText);
        Assert.Contains("accent: club colour #0A7828 -> #36D963", Said);

        var lines = Said.Count;
        // With alpha 10 the calmed start keeps that alpha (0A). No accent is logged and the
        // re-added nav-on-light class is left in place.
        club.m_startColour = new Color32(200, 200, 0, 10);
        host.Find("#MainNav").AddToClassList("nav-on-light");
        host.Repaint();
        Assert.Equal("#1818180A -> #18181880", club.ShownText);
        Assert.Equal(lines, Said.Count);
        Assert.Contains("nav-on-light", host.Find("#MainNav").GetClasses());
    }

    [Fact]
    public void BoundHeadingsShowUpperCaseAndOtherTextsAsWritten()
    {
        var host = Fresh.Game();
        host.Load();
        host.Show("look.xml");

        Assert.Equal("SQUAD", Shown(host, ".title-link-primary-text"));
        Assert.Equal("OVERVIEW", Shown(host, ".thematic-sm"));
        Assert.Equal("BLOGGS TOWN", Shown(host, ".thematic-md"));
        Assert.Equal("Joe Bloggs", Shown(host, ".body-md"));
        // Only the headings change case. The body text's TextCase stays None.
        Assert.Equal(SIText.TextCaseType.None, ((SIText)host.Find(".body-md")).TextCase);
    }
}
