using System.Reflection;
using CalmDark;
using Xunit;

public class PitchTests
{
    // The store's file and map are fixed per process, as in the game: each test starts with none.
    static string NoStore()
    {
        var t = typeof(Plugin).Assembly.GetType("CalmDark.PitchStore")!;
        t.GetField("_map", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        var file = (string)t.GetField("File", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        File.Delete(file);
        return file;
    }

    [Fact]
    public void APickIsStoredPerPlayerAndRestoredAfterTheGamesOwnPick()
    {
        var host = Fresh.Game();
        host.Setting("Diagnostics", "Log", "true");
        host.Load();
        var file = NoStore();
        host.Show("pitch-a.xml");
        host.RunFrames(40);
        host.Click(host.Find("#ST"));
        Assert.Equal(new[] { "person_1=2" }, File.ReadAllLines(file));
        // An unchanged pick leaves the file alone.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(file, old);
        host.Click(host.Find("#ST"));
        Assert.Equal(old, File.GetLastWriteTimeUtc(file));

        // A player with nothing stored keeps the game's pick; the first one gets the stored pick back.
        host.Hide(); host.Show("pitch-b.xml"); host.RunFrames(40);
        Assert.Equal("MC", host.Find(".position--filled--selected").name);
        host.Hide(); host.Show("pitch-a.xml"); host.RunFrames(40);
        Assert.Equal("ST", Assert.Single(Screens.Descendants(host.Root), e => e.ClassListContains("position--filled--selected")).name);
        Assert.Contains(Host.Log, l => l.Contains("position restored: person_1 -> 2"));
    }

    [Fact]
    public void AClickOnAPitchWithNoPlayerIdIsNotRemembered()
    {
        var host = Fresh.Game();
        host.Load();
        var file = NoStore();
        host.Show("pitch-a.xml");
        ((SI.UI.Image)host.Find("#PersonImage")).m_imageAddressableID = "club_1";
        host.Click(host.Find("#ST"));
        Assert.Contains(Host.Log, l => l.Contains("position not remembered: no player id"));
        Assert.False(File.Exists(file));
    }
}
