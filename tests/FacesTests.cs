using System.Reflection;
using CalmDark;
using UnityEngine.UIElements;
using Xunit;

public class FacesTests
{
    static readonly Type Faces = typeof(Plugin).Assembly.GetType("CalmDark.Faces")!;

    // The learnt faces are kept per process, as in the game: forgetting them is a new run.
    static void NewRun() => Faces.GetField("_byName", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

    static void AssertPitch(Host host)
    {
        var face = (SI.UI.Image)host.Find("#calmdark-face");
        Assert.Equal(("person_9", 44f, 44f, Position.Absolute), (face.m_imageAddressableID, face.resolvedStyle.width, face.resolvedStyle.height, face.resolvedStyle.position));
        Assert.Equal("Smith", Screens.TextOf(face.hierarchy.parent!.hierarchy.parent!));
        Assert.Throws<InvalidOperationException>(() => host.Find("#calmdark-face", 1));
        // Smith: kit hidden, no number; Jones (two keys) and White (unknown) keep both.
        Assert.Equal(new[] { Visibility.Hidden, Visibility.Visible, Visibility.Visible }, Enumerable.Range(0, 3).Select(i => host.Find("#fm-tactics-shirt-kit-image", i).resolvedStyle.visibility));
        Assert.Equal(new[] { DisplayStyle.None, DisplayStyle.Flex, DisplayStyle.Flex }, Enumerable.Range(0, 3).Select(i => host.Find("#fm-tactics-shirt-number", i).resolvedStyle.display));
    }

    [Fact]
    public void PortraitsTeachNamesThatTheTacticsPitchDrawsAsFaces()
    {
        var host = Fresh.Game();
        host.Load();
        FaceWork.Queue.Clear();
        NewRun();
        var file = (string)Faces.GetField("File", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        File.Delete(file);

        host.Show("faces.xml");
        host.RunFrames(5);
        Assert.False(File.Exists(file));
        host.Wait(2.1f);
        host.RunFrames(1);
        // Learnt: the profile's and the scout report's names; not "Pele", a "ClubImage" or a "club_" key.
        Assert.Equal(new[] { "Adam Jones=person_7", "Bob Jones=person_8", "John Smith=person_9" }, File.ReadAllLines(file).Order());

        host.Hide(); host.Show("tactics.xml"); host.RunFrames(5);
        AssertPitch(host);

        NewRun();
        host = Fresh.Game();
        host.Load();
        host.Show("tactics.xml"); host.RunFrames(5);
        AssertPitch(host);
    }
}
