using Xunit;

// The plug-in keeps static state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh game in a folder of the test's own.</summary>
public static class Fresh
{
    public static Host Game(bool skin = true) =>
        new(Path.Combine(Path.GetTempPath(), "calmdark-tests", Guid.NewGuid().ToString("N")), skin);

    /// <summary>What the plug-in logged, without the loader's "[Level:Source] " prefix.</summary>
    public static List<string> Said => Host.Log.Select(l => l[(l.IndexOf("] ") + 2)..]).ToList();
}
