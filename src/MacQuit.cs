using System;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CalmDark;

// macOS: make quitting deterministic. On quit, this starts a short timer that
// ends the process before the loader's teardown can abort or hang it.
// _exit takes effect immediately, so it never hangs.
internal static class MacQuit
{
    /// <summary>
    /// Long enough for the quit log lines to be written before the process ends; raising it gives
    /// the loader's teardown more time to start.
    /// </summary>
    private const int DelayMs = 200;
    /// <summary>
    /// Held in a static field so the converted delegate stays referenced while it is subscribed to
    /// Application.quitting.
    /// </summary>
    private static Il2CppSystem.Action? _quitHandler;

    [DllImport("libc", EntryPoint = "_exit")]
    private static extern void libc_exit(int code);

    internal static void Arm()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        try
        {
            // IL2CPP needs the quitting event subscriber as an Il2CppSystem.Action.
            _quitHandler = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(OnQuitting));
            Application.quitting += _quitHandler;
            Plugin.L.LogInfo("Mac: quit guard armed (ends the process before the loader's teardown abort)");
        }
        catch (Exception e) { Plugin.L.LogWarning($"Mac: quit guard unavailable ({e.Message})"); }
    }

    private static void OnQuitting()
    {
        // When the Director is installed, its own quit handler ends the process.
        var plugins = BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance?.Plugins;
        // Either plugin id counts as the Director being installed.
        if (plugins != null &&
            (plugins.ContainsKey("app.immersivefm.core") ||
             plugins.ContainsKey("com.fmdof.probe")))
        {
            Plugin.L.LogInfo("Mac: the Director is installed, its quit handler ends the process");
            return;
        }
        Plugin.L.LogInfo($"Mac: FM is quitting, the process ends itself in {DelayMs} ms");
        new Thread(() =>
        {
            // Each step is wrapped on its own so a failure in one still lets the next one run.
            try { Thread.Sleep(DelayMs); } catch { }
            try { libc_exit(0); } catch { }
            // Only reached if the native _exit call throws.
            try { Environment.Exit(0); } catch { }
        }) { IsBackground = true, Name = "calmdark-mac-exit" }.Start();
    }
}
