/*
 * Drives the Calm Dark dossier through a simulated host and checks it against FM's profile card:
 * the card is hidden but kept laid out, and the dossier is built beside it from the values the
 * card shows, with controls that press FM's own buttons. Other tests cover Ctrl+F7's switch to
 * FM's card, backing out without the skin stylesheet or when switched off, another language,
 * narrow windows and turning off after an exception. The dossier keeps session state in statics,
 * so every test starts through NewGame, which resets them; the language and exception tests also
 * restore what they change in finally.
 */
using System.Reflection;
using CalmDark;
using HarmonyLib;
using UnityEngine.UIElements;
using Xunit;

public class DossierTests
{
    /// <summary>A fresh game. The dossier keeps its session in statics (off after a failure, Ctrl+F7's
    /// choice, the skin message said once, the performance view, the language, the position picks): a
    /// new game starts them over.</summary>
    static Host NewGame(bool skin = true)
    {
        // Back to false: the dossier is on again, shows itself rather than FM's card, and will
        // give the skin message once more.
        foreach (var f in new[] { "_failed", "_showFM", "_skinOffLogged" })
            typeof(Dossier).GetField(f, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        foreach (var f in new[] { "_armed", "_burstUntil" })   // frame numbers of the last game's clock
            typeof(Dossier).GetField(f, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, -1);
        // P90Mode back to 0 starts the performance view over.
        AccessTools.Field(AccessTools.Inner(typeof(Dossier), "View"), "P90Mode").SetValue(null, 0);
        English();
        var host = Fresh.Game(skin);   // first: the position store takes its folder when first touched
        AccessTools.Field(AccessTools.TypeByName("CalmDark.PitchStore"), "_map").SetValue(null, new Dictionary<string, string>());   // picks of other games
        return host;
    }

    /// <summary>The language FM was last seen in is the session's: back to English.</summary>
    static void English()
    {
        var tr = AccessTools.TypeByName("CalmDark.Tr");
        // Clearing both undoes what a German profile left, which is why the language test calls
        // this in finally.
        AccessTools.Field(tr, "Lang").SetValue(null, null);
        AccessTools.Field(tr, "_w").SetValue(null, null);
    }

    /// <summary>
    /// The default of 70 frames is past frame 60, where a half-built card stops being waited on, so
    /// the dossier is up when the test looks.
    /// </summary>
    static Host Shown(string file, int frames = 70, bool skin = true)
    {
        var host = NewGame(skin);
        host.Load();
        host.Show(file);
        host.RunFrames(frames);
        return host;
    }

    /// <summary>
    /// Null when no dossier was built, as when the skin is missing, the setting is off or a failure
    /// turned it off.
    /// </summary>
    static VisualElement? Root(Host h) => Screens.Find(h.Root, ".calmdark-dossier");
    static string Text(Host h, string name) => Screens.TextOf(h.Find("#" + name));
    static string[] Texts(Host h, string cls) => Screens.Descendants(h.Root).Where(e => e.ClassListContains(cls)).Select(Screens.TextOf).ToArray();
    /// <summary>
    /// A star counts as full when its classes contain "-fullfilled-", checked before
    /// "ability-half-" for half; anything else is empty.
    /// </summary>
    static IEnumerable<string> Stars(Host h, string name) => h.Find("#" + name).Children()
        .Select(s => string.Join(" ", s.GetClasses()) is var c && c.Contains("-fullfilled-") ? "full" : c.Contains("ability-half-") ? "half" : "empty");
    /// <summary>
    /// Hidden keeps an element laid out but unseen, which is how FM's card is put away; Off,
    /// display None, is how the dossier is put away under Ctrl+F7.
    /// </summary>
    static bool Hidden(VisualElement e) => e.resolvedStyle.visibility == Visibility.Hidden;
    static bool Off(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None;

    [Fact]
    public void DrawsTheProfileAsTheDossierFromWhatTheCardShows()
    {
        var host = Shown("profile.xml");
        var card = host.Find("#GridSafeArea");
        var root = Root(host)!;
        Assert.True(Hidden(card) && card.layout.height > 0);   // hidden, still laid out
        // The dossier sits beside the card under the same parent, not inside it.
        Assert.Same(card.hierarchy.parent, root.hierarchy.parent);
        Assert.False(Hidden(root) || Off(root));
        // Every field is read from the card, and the second card below has a different value for
        // each one.
        Assert.Equal(new[] { "MARCO ROSSI", "9", "AM (C), ST (C)", "Atalanta", "Italy", "27", "£42M", "£98,020 p/w", "3y", "to 30/06/2027" },
            new[] { "name", "number", "positions", "club", "nation", "age", "value", "wage", "contract", "contract-note" }.Select(n => Text(host, "dossier-" + n)));
        Assert.Equal(new[] { "full", "full", "full", "half", "empty" }, Stars(host, "dossier-ability"));
        Assert.Equal(new[] { "full", "full", "full", "full", "empty" }, Stars(host, "dossier-potential"));
        Assert.Equal(new[] { "TECHNICAL", "MENTAL", "PHYSICAL", "TRAITS", "FOOT" }, Texts(host, "calmdark-dossier__group-title"));
        Assert.Equal(new[] { "Finishing", "Composure" }, Texts(host, "calmdark-dossier__attr--key"));
        Assert.Equal(7, Texts(host, "calmdark-dossier__bar-fill").Length);
        // Chips come as a "Best" label with three attributes, then "Weakest" with three.
        Assert.Equal(new[] { "Best", "Finishing 17", "Pace 16", "Dribbling 15", "Weakest", "Strength 8", "Decisions 11", "Passing 12" }, host.Find("#dossier-chips").Children().Select(Screens.TextOf));
        Assert.Equal(new[] { "MC", "AMC", "ST" }, Texts(host, "calmdark-dossier__dot--fit"));
        Assert.Equal(new[] { "ST" }, Texts(host, "calmdark-dossier__dot--on"));
        Assert.Equal("#2FB457FF", "#" + UnityEngine.ColorUtility.ToHtmlStringRGBA(host.Find(".calmdark-dossier__dot--on").resolvedStyle.backgroundColor));
        Assert.Equal(new[] { "4.5 / 5", "3 / 5" }, Texts(host, "calmdark-dossier__role-stars"));
        Assert.Equal(new[] { "7.12", "12 (3) apps", "Match Fit", "Content", "6.85", "3 of 5 yellows", "Key Player" }, Texts(host, "calmdark-dossier__cond-value"));
        // FM's action and status widgets are moved into the dossier in this order; Ctrl+F7 moves
        // them back into ReportHeader.
        Assert.Equal(new[] { "FrameActions", "StatusFlagsWidget" }, host.Find("#dossier-acts").Children().Select(c => c.name));

        // Another player's card: everything comes from it.
        host.Hide();
        host.Show("profile2.xml");
        host.RunFrames(70);
        Assert.Equal(new[] { "JONAS BERG", "4", "D (C)", "Malmö FF", "Sweden", "31", "£3.1M", "£12,500 p/w", "6m", "to 31/12/2024" },
            new[] { "name", "number", "positions", "club", "nation", "age", "value", "wage", "contract", "contract-note" }.Select(n => Text(host, "dossier-" + n)));
        Assert.Equal(new[] { "Heading", "Marking", "Positioning" }, Texts(host, "calmdark-dossier__attr--key"));
        Assert.Equal(new[] { "DC" }, Texts(host, "calmdark-dossier__dot--on"));
        Assert.Equal(new[] { "6.90", "20 apps", "Tired", "Very Happy", "7.01", "No bans close", "Important Player" }, Texts(host, "calmdark-dossier__cond-value"));
    }

    [Fact]
    public void AHalfBuiltCardWaitsUntilFrame60ThenShowsWhatThereIs()
    {
        // At 59 frames the dossier is still hidden and the club field empty; one more frame shows
        // it with what the card had, and a dash for the missing name.
        var host = Shown("profile-half.xml", 59);
        var root = Root(host)!;
        Assert.True(Hidden(root));
        Assert.Equal("", Text(host, "dossier-club"));
        host.RunFrames(1);
        Assert.False(Hidden(root));
        Assert.Equal("Atalanta", Text(host, "dossier-club"));
        Assert.Equal("–", Text(host, "dossier-name"));
    }

    [Fact]
    public void CtrlF7ShowsFMsCardWithItsWidgetsAndBackAndTheChoiceHoldsForTheNextProfile()
    {
        var host = Shown("profile.xml");
        var card = host.Find("#GridSafeArea");
        var root = Root(host)!;
        host.Key("Ctrl+F7");
        Assert.False(Hidden(card));
        Assert.True(Off(root));
        // With FM's view chosen, its two widgets go back to ReportHeader as its last two children.
        Assert.Equal("ReportHeader", host.Find("#FrameActions").hierarchy.parent!.name);
        Assert.Equal("ReportHeader", host.Find("#StatusFlagsWidget").hierarchy.parent!.name);
        Assert.Equal(new[] { "FrameActions", "StatusFlagsWidget" }, host.Find("#ReportHeader").Children().Select(c => c.name).TakeLast(2));
        Assert.Contains("[Info   :Calm Dark] dossier: Ctrl+F7, FM's view", Host.Log);

        host.Key("Ctrl+F7");
        Assert.True(Hidden(card));
        Assert.False(Off(root));
        Assert.Equal("dossier-acts", host.Find("#FrameActions").hierarchy.parent!.name);
        Assert.Contains("[Info   :Calm Dark] dossier: Ctrl+F7, the dossier", Host.Log);

        // The third press leaves FM's view chosen, and the choice holds when the next profile is
        // shown; only NewGame resets it.
        host.Key("Ctrl+F7");
        host.Hide();
        host.Show("profile2.xml");
        host.RunFrames(70);
        Assert.False(Hidden(host.Find("#GridSafeArea")));
        Assert.True(Off(Root(host)!));
    }

    [Fact]
    public void WithoutTheSkinsStylesheetTheDossierBacksOut()
    {
        // Five frames are enough: without the stylesheet the dossier logs why, leaves the card
        // visible and builds nothing.
        var host = Shown("profile.xml", 5, skin: false);
        Assert.Contains("[Info   :Calm Dark] dossier: the Calm Dark skin is not selected, FM's own Overview shows", Host.Log);
        Assert.False(Hidden(host.Find("#GridSafeArea")));
        Assert.Null(Root(host));
    }

    [Fact]
    public void HeadingsInAnotherLanguageTurnTheLabelsToIt()
    {
        // The language lives in statics, so it goes back to English in finally even when an
        // assertion fails.
        try
        {
            // The German headings in the card make the dossier report Deutsch and turn its own
            // labels, group titles, foot names and legend to German.
            var host = Shown("profile-de.xml", 5);
            Assert.Contains(Host.Log, l => l.Contains("dossier: FM's language is Deutsch"));
            Assert.Equal(new[] { "BESTE ROLLE", "SCOUTBERICHT", "ALTER", "WERT", "GEHALT", "VERTRAG" },
                new[] { "ability", "potential", "age", "value", "wage", "contract" }.Select(n => Text(host, $"dossier-{n}-label")));
            Assert.Equal(new[] { "TECHNIK", "MENTAL", "PHYSIS" }, Texts(host, "calmdark-dossier__group-title").Take(3));
            // The first three attribute names are skipped; the last two are the foot labels.
            Assert.Equal(new[] { "Linker Fuß", "Rechter Fuß" }, Texts(host, "calmdark-dossier__attr-name").Skip(3));
            Assert.Equal(new[] { "Abschluss", "Chancen kreiert", "Passspiel", "Defensive", "Durchschnittlich" }, Texts(host, "calmdark-dossier__legend-text"));
        }
        finally { English(); }
    }

    [Fact]
    public void ANarrowWindowNarrowsTheDossier()
    {
        var host = NewGame();
        host.Load();
        // At 1400 wide the dossier takes the narrow class; 20 frames after widening to 1920 the
        // class is gone, so the width is checked again while the dossier stays on screen.
        UIDocument.ScreenWidth = 1400;
        host.Show("profile.xml");
        host.RunFrames(5);
        var root = Root(host)!;
        Assert.True(root.ClassListContains("calmdark-dossier--narrow"));
        UIDocument.ScreenWidth = 1920;   // widened while shown
        host.RunFrames(20);
        Assert.False(root.ClassListContains("calmdark-dossier--narrow"));

        // Height alone narrows it too: 1920 wide but 700 high gives the next profile the narrow
        // class.
        UIDocument.ScreenHeight = 700;
        host.Hide();
        host.Show("profile2.xml");
        host.RunFrames(5);
        Assert.True(Root(host)!.ClassListContains("calmdark-dossier--narrow"));
    }

    [Fact]
    public void SwitchedOffInTheSettingsFileFMsCardStays()
    {
        var host = NewGame();
        host.Setting("Dossier", "Enabled", "false");
        host.Load();
        host.Show("profile.xml");
        host.RunFrames(70);
        // Switched off, no dossier is built, FM's card stays visible and no log line mentions the
        // dossier.
        Assert.Null(Root(host));
        Assert.False(Hidden(host.Find("#GridSafeArea")));
        Assert.DoesNotContain(Host.Log, l => l.Contains("dossier"));
    }

    /// <summary>
    /// As a Harmony prefix, this makes the patched method throw before its body runs.
    /// </summary>
    static void Boom() => throw new InvalidOperationException("boom");

    [Fact]
    public void AnExceptionTurnsTheDossierOffOnceAndGivesFMsCardBack()
    {
        var h = new Harmony("tests.dossier-fail");
        try
        {
            h.Patch(AccessTools.Method(AccessTools.Inner(typeof(Dossier), "View"), "Fill"), prefix: new HarmonyMethod(typeof(DossierTests), nameof(Boom)));
            var host = Shown("profile.xml", 5);
            host.Hide();
            host.Show("profile2.xml");
            host.RunFrames(70);
            var warnings = Host.Log.Where(l => l.StartsWith("[Warning")).ToList();
            // Two profiles are shown, yet only one warning comes: after the first failure the
            // dossier stays off and FM's card is shown again.
            Assert.Single(warnings);
            Assert.StartsWith("[Warning:Calm Dark] dossier off (update): boom", warnings[0]);
            Assert.False(Hidden(host.Find("#GridSafeArea")));
            Assert.Null(Root(host));
        }
        finally
        {
            h.UnpatchAll("tests.dossier-fail");
            // _failed is static, so it is reset along with the unpatch, giving later tests a
            // working dossier.
            typeof(Dossier).GetField("_failed", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
    }

    [Fact]
    public void TheDossiersControlsPressFMsAndTheReactionIsReadBack()
    {
        var host = NewGame();
        host.Setting("Diagnostics", "Log", "true");
        host.Load();
        host.Show("profile.xml");
        host.RunFrames(130);   // past the last scheduled read: only a click's burst reads now
        foreach (var id in new[] { "club", "nation", "tab-oop", "tab-ip" })
            host.Click(host.Find("#dossier-" + id));
        // Each dossier button presses FM's matching button through SimulateButtonClick(false), and
        // the presses are printed in click order.
        Assert.Equal(new[] { "ClubButton", "NationButton", "oop-tab-button", "ip-tab-button" },
            Game.Printed.Where(p => p.StartsWith("SIButton.SimulateButtonClick(false) ")).Select(p => p.Split(' ')[1]));

        // Clicking the AMC dot moves the on-dot there and remembers the pick for this person.
        host.Click(host.Find("'AMC'"));
        host.RunFrames(1);
        Assert.Equal(new[] { "AMC" }, Texts(host, "calmdark-dossier__dot--on"));
        Assert.Contains("[Info   :Calm Dark] position remembered: person_1001 -> 3", Host.Log);

        host.Click(host.Find("'3 / 5'"));
        host.RunFrames(1);
        Assert.Equal(new[] { "Advanced Forward", "Deep-Lying Forward" }, Texts(host, "calmdark-dossier__role--picked"));

        // Each tab shows exactly one of the four views, and tab names differ from view names: attr
        // opens the spider, list opens p90.
        foreach (var (tab, view) in new[] { ("attr", "spider"), ("report", "report"), ("list", "p90"), ("pizza", "pizza") })
        {
            host.Click(host.Find("#dossier-tab-" + tab));
            host.RunFrames(1);
            Assert.Equal(new[] { view }, new[] { "pizza", "spider", "report", "p90" }.Where(v => !Off(host.Find("#dossier-" + v))));
        }

        // With FM's possession tab removed, the dossier's tab has nothing to press and logs that
        // it is missing.
        host.Find("#oop-tab-button").RemoveFromHierarchy();
        host.Click(host.Find("#dossier-tab-oop"));
        Assert.Contains("[Info   :Calm Dark] dossier: no possession tab", Host.Log);
    }
}
