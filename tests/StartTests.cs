/*
 * Loads the plug-in into a fresh host and checks three things: which classes own its Harmony
 * patches, the frame components in order, and the default settings file. A second host started in
 * the same directory then shows that edited settings are read on the next load.
 */
using CalmDark;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadAppliesThePatchesAddsTheComponentsAndReadsTheSettingsFile()
    {
        var host = Fresh.Game();
        host.Load();

        // Gathers the prefixes and postfixes on every patched method, keeps those owned by the
        // plug-in's Guid, and returns the distinct declaring type names sorted.
        var owners = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i!.Prefixes.Concat(i.Postfixes)).Where(p => p.owner == Plugin.Guid)
            .Select(p => p.PatchMethod.DeclaringType!.Name).Distinct().OrderBy(n => n);
        Assert.Equal(new[] { "DossierHook", "FaceLearn", "GradientCalm", "HeadingCaps", "PitchMemory", "ShirtFace", "SquadHook" }, owners);
        // Assert.Equal compares sequences, so the order of the components matters as well.
        Assert.Equal(new[] { "FaceWork", "PitchRestore", "StartCard", "PlayerKeys", "Dossier", "Squad" }, Frames.All.Select(c => c.GetType().Name));

        var cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "app.torverex.calmdark.cfg"));
        foreach (var s in new[] { "[Diagnostics]", "Log = false", "[Dossier]", "Enabled = true", "[Squad]", "ConditionWarnBelow = 75", "SharpnessWarnBelow = 70" })
            Assert.Contains(s, cfg);

        // A user's edit in the file is what the next start reads.
        host = new Host(Environment.CurrentDirectory);
        host.Setting("Squad", "ConditionWarnBelow", "60");
        host.Setting("Dossier", "Enabled", "false");
        host.Load();
        Assert.Equal(60, Squad.ConWarn);
        Assert.False(Dossier.Enabled);
        // Enabled is static, so it is restored here for the tests that follow.
        Dossier.Enabled = true;
    }
}
