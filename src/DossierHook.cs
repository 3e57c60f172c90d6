/*
 * Runs before each grid layout element's panel-attach callback and, while Dossier is on, starts
 * Dossier with the "GridSafeArea" element found from it, but only if "content-container" and
 * "PlayerReport" are found too.
 */
using System;
using HarmonyLib;
using SI.UI;
using UnityEngine.UIElements;

namespace CalmDark;

[HarmonyPatch]
internal static class DossierHook
{
  [HarmonyPrefix]
  [HarmonyPatch(typeof(FixedAspectGridLayoutElement), "AttachToPanelCallback")]
  private static void Attach(FixedAspectGridLayoutElement __instance)
  {
    if (!Dossier.On) return;
    // Errors go to Dossier.Fail so none escapes the prefix into the game's attach call.
    try
    {
      var tree = Faces.Up(__instance, static e => e.name == "content-container", 4);
      if (tree == null) return;
      var report = Faces.Up(__instance, static e => e.name == "PlayerReport", 40);
      if (report == null) return;
      var grid = Faces.Up(__instance, static e => e.name == "GridSafeArea", 8);
      if (grid != null) Dossier.Begin(grid);
    }
    catch (Exception ex) { Dossier.Fail("attach", ex); }
  }
}
