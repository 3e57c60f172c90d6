/*
 * Plugin entry point: Load sets up logging, applies the Harmony patch classes one by one, adds the
 * per-frame components, and copies config values into static fields.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace CalmDark
{
    [BepInPlugin(Guid, "Calm Dark", Version)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "app.torverex.calmdark";
        public const string Version = "0.27.0";

        internal static ManualLogSource L;
        internal static bool Debug;

        public override void Load()
        {
            // Set first, because the patches and components log through Plugin.L.
            L = Log;
            var h = new Harmony(Guid);
            h.PatchAll(typeof(GradientCalm));
            h.PatchAll(typeof(PitchMemory));
            h.PatchAll(typeof(HeadingCaps));
            h.PatchAll(typeof(FaceLearn));
            h.PatchAll(typeof(ShirtFace));
            h.PatchAll(typeof(DossierHook));
            h.PatchAll(typeof(SquadHook));
            AddComponent<FaceWork>();
            AddComponent<PitchRestore>();
            AddComponent<StartCard>();
            AddComponent<PlayerKeys>();
            // Each setting's Value is read once here, so the static fields keep this load's
            // setting and later edits apply on the next start.
            Debug = Config.Bind("Diagnostics", "Log", false,
                "Log Calm Dark's diagnostics (hook costs every 5 s, the dossier's reads)").Value;
            // Set before its component is added, as is each Squad value below.
            Dossier.Enabled = Config.Bind("Dossier", "Enabled", true,
                "Draw the player profile Overview as the Calm Dark dossier (false: FM's own Overview)").Value;
            AddComponent<Dossier>();
            Squad.Enabled = Config.Bind("Squad", "Enabled", true,
                "Draw the Squad Overview's table as the Calm Dark list (false: FM's own table)").Value;
            Squad.ConWarn = Config.Bind("Squad", "ConditionWarnBelow", 75,
                "Condition (%) below which the Squad list marks a player amber").Value;
            Squad.ShpWarn = Config.Bind("Squad", "SharpnessWarnBelow", 70,
                "Match sharpness (%) below which the Squad list marks a player amber").Value;
            AddComponent<Squad>();
            // This depends on Debug having been read above; the probe is added only when
            // diagnostics logging is on.
            if (Debug) AddComponent<SquadProbe>();
            MacQuit.Arm();
            L.LogInfo($"Calm Dark v{Version}: club-coloured gradients blended into graphite; profile position picks remembered per player; faces on the tactics pitch; Director card in place of the start screen banner");
        }
    }
}
