/*
 * Loads the plug-in into a fresh host and checks the start screen: the card takes the banner's
 * place, carries its fonts and opens an address when clicked, and it is absent when the main menu
 * panel is not visible. A separate key test shows keys.xml, records every SIButton press and
 * checks that page keys and Ctrl+arrows press only the visible quick-flick buttons. Log lines are
 * read through the statically imported Said.
 */
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Fresh;

public class StartScreenTests
{

    [Fact]
    public void TheStartScreenGetsTheDirectorCardInTheBannersPlaceAndAClickOpensItsAddress()
    {
        var host = Fresh.Game();
        host.Load();
        host.Show("start.xml");
        host.RunFrames(40);

        var card = host.Find("#calmdark-start-card");
        // The card goes under #container, and the banner it replaces has display none.
        Assert.Same(host.Find("#container"), card.hierarchy.parent);
        Assert.Equal(DisplayStyle.None, host.Find("#ClickableBannerButton").resolvedStyle.display);
        Assert.Contains("start screen: Director card in the banner's place", Said);
        // Neither failure message may be logged.
        Assert.DoesNotContain(Said, l => l.Contains("did not load") || l.Contains("start card off"));
        Assert.NotNull(Screens.Find(card, ".ui-concepts-chevron-right_small"));
        Assert.Contains("background-image", Screens.Find(card, ".calmdark-start-card__mark")!.hierarchy.ElementAt(0).style.ToString());

        // Reads the inline style text, so the fonts and sizes checked here are the ones set on the
        // element itself.
        string Style(string label) => Screens.Find(card, "." + label)!.style.ToString();
        Assert.Contains("-unity-font-definition: Fonts/Thematic; font-size: 22px", Style("calmdark-start-card__title"));
        Assert.Contains("-unity-font-definition: Fonts/Body; font-size: 18px", Style("calmdark-start-card__body"));
        Assert.Contains("-unity-font-definition: Fonts/BodyStrong; font-size: 15px", Style("calmdark-start-card__cta"));
        Assert.Contains("-unity-font-definition: Fonts/Body; font-size: 13px", Style("calmdark-start-card__by"));

        // The stub Application records the opened address instead of opening it.
        host.Click(card);
        Assert.Equal(new[] { "https://www.patreon.com/torverex" }, Application.Opened);
        Assert.Contains("start card: opening Patreon", Said);
    }

    [Fact]
    public void AMainMenuThatIsNotVisibleGetsNoCard()
    {
        var host = Fresh.Game();
        host.Load();
        host.Show("start.xml");
        // The class comes off before any frame runs, so the plug-in's first look finds the menu
        // hidden.
        host.Find("#MainMenu").RemoveFromClassList("panel--visible");
        host.RunFrames(40);

        // Screens.Find returns null where host.Find would throw, so it can assert that the card is
        // absent.
        Assert.Null(Screens.Find(host.Root, "#calmdark-start-card"));
        Assert.Equal(DisplayStyle.Flex, host.Find("#ClickableBannerButton").resolvedStyle.display);
    }

    [Fact]
    public void PageKeysAndCtrlArrowsPressTheVisibleQuickFlickButtonsOnly()
    {
        var host = Fresh.Game();
        host.Load();
        host.Show("keys.xml");
        host.RunFrames(1);
        var pressed = new List<string>();
        foreach (var b in Screens.Descendants(host.Root).OfType<SIButton>())
            b.Pressed = x => pressed.Add(x.hierarchy.parent.name + "/" + x.name);

        foreach (var k in new[] { "PageDown", "Ctrl+Down", "PageUp", "Ctrl+Up", "Down", "Up" }) host.Key(k);

        // Only the Profile pair is recorded, once per page key or Ctrl+arrow, and the plain Down
        // and Up add nothing.
        Assert.Equal(new[] { "Profile/QuickFlickDown", "Profile/QuickFlickDown", "Profile/QuickFlickUp", "Profile/QuickFlickUp" }, pressed);
    }
}
