/*
 * A Harmony prefix on FixedAspectGridLayoutElement's panel-attach callback arms the squad face on
 * elements that Faces.Up, given a limit of 12, finds under an element named SquadScreen.
 */
using System;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using SI.UI;

namespace CalmDark;

// Arms the squad face on grid elements attached under the squad screen
[HarmonyPatch]
internal static class SquadHook
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(FixedAspectGridLayoutElement), "AttachToPanelCallback")]
    private static void Attach(FixedAspectGridLayoutElement __instance)
    {
        if (!Squad.On)
        {
            return;
        }
        // Exceptions go to Squad.Fail so that they never propagate into the game's attach
        // callback.
        try
        {
            if (Faces.Up(__instance, e => e.name == "SquadScreen", 12) != null)
            {
                Squad.Arm(__instance);
            }
        }
        catch (Exception e)
        {
            Squad.Fail("attach", e);
        }
    }
}
