using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;
using FM.UI;
using HarmonyLib;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark
{
    // The position picked on a player's profile pitch, remembered per player in a file in
    // BepInEx's config folder, one line per player: id=index.
    internal static class PitchStore
    {
        static readonly string File = Path.Combine(Paths.ConfigPath, "CalmDark.positions.txt");
        static Dictionary<string, string> _map;

        public static Dictionary<string, string> Map => _map ??= Load();

        static Dictionary<string, string> Load()
        {
            var m = new Dictionary<string, string>();
            try
            {
                if (System.IO.File.Exists(File))
                    foreach (var line in System.IO.File.ReadAllLines(File))
                    {
                        var i = line.IndexOf('=');
                        // Split at the first '=', so a value may itself hold '='; lines with no
                        // key are skipped and a later line for the same id wins.
                        if (i > 0) m[line[..i]] = line[(i + 1)..];
                    }
            }
            catch { }
            return m;
        }

        public static void Set(string uid, string pos)
        {
            // An unchanged pick skips the rewrite of the whole file.
            if (Map.TryGetValue(uid, out var cur) && cur == pos) return;
            Map[uid] = pos;
            try
            {
                var lines = new List<string>();
                foreach (var kv in Map) lines.Add(kv.Key + "=" + kv.Value);
                // The whole map is written each time; a failed write leaves the pick in memory
                // only.
                System.IO.File.WriteAllLines(File, lines);
            }
            catch (Exception e) { Plugin.L.LogWarning($"positions not saved: {e.Message}"); }
        }

        // The player is read from the PersonImage inside the PlayerReport that holds the
        // pitch; its addressable id ("person_...") is the key.
        public const string PitchName = "position-selector-pitch";

        public static string PlayerOf(VisualElement pitch)
        {
            VisualElement pr = pitch;
            while (pr != null && pr.name != "PlayerReport") pr = pr.hierarchy.parent;
            if (pr == null) return null;
            var img = Find(pr, e => e.name == "PersonImage", 80)?.TryCast<SI.UI.Image>();
            var uid = img?.m_imageAddressableID;
            // Only ids starting with "person_" count; any other image id yields null.
            return uid != null && uid.StartsWith("person_") ? uid : null;
        }

        public static VisualElement Find(VisualElement el, Func<VisualElement, bool> match, int depth)
        {
            if (el == null) return null;
            if (match(el)) return el;
            // The element at depth 0 is still matched, only its children are not searched.
            if (depth <= 0) return null;
            int n = el.hierarchy.childCount;
            for (int i = 0; i < n; i++)
            {
                var f = Find(el.hierarchy.ElementAt(i), match, depth - 1);
                if (f != null) return f;
            }
            return null;
        }

        // Held while a remembered pick is replayed, so the click it causes is not stored again.
        public static bool Restoring;
    }

    [HarmonyPatch]
    internal static class PitchMemory
    {
        // A pitch that opens with no selected position is marked; its first click is FM's
        // own initial pick, which is handed to PitchRestore instead of being remembered.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FMTacticsPanel), "TrySetInitialSelection")]
        static void Initial(FMTacticsPanel __instance)
        {
            try
            {
                if (__instance.name != PitchStore.PitchName) return;
                // A pitch that already shows a selected position is not marked, so its first click
                // is remembered like any other.
                if (PitchStore.Find(__instance, e => e.ClassListContains("position--filled--selected"), 12) == null)
                    Opening.Add(__instance.Pointer);
            }
            catch { }
        }
        static readonly HashSet<IntPtr> Opening = new();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(FMTacticsPanel), "HandleClick")]
        static void Click(FMTacticsPanel __instance, int __0)
        {
            try {
                // Clicks replayed by Select are ignored here, so a restore never rewrites the
                // store or consumes an opening mark.
                if (__instance.name != PitchStore.PitchName || PitchStore.Restoring) return;
                var uid = PitchStore.PlayerOf(__instance);
                // The mark is removed on the first click whether or not a player id is found, so
                // later clicks are remembered.
                if (Opening.Remove(__instance.Pointer))
                {
                    // uid here is the player shown at the open; PitchRestore waits for it to
                    // change.
                    PitchRestore.Pending = (__instance, uid, __0);
                    return;
                }
                if (uid == null) { Plugin.L.LogWarning("position not remembered: no player id"); return; }
                PitchStore.Set(uid, __0.ToString());
                if (Plugin.Debug) Plugin.L.LogInfo($"position remembered: {uid} -> {__0}");
            }
            catch (Exception e) { Plugin.L.LogWarning($"position memory: {e.Message}"); }
        }

        // The restore goes through the panel's own HandleClick, so FM updates the whole
        // selection state as for a user's click.
        static System.Reflection.MethodInfo _handleClick;

        public static void Select(FMTacticsPanel panel, int idx)
        {
            _handleClick ??= AccessTools.Method(typeof(FMTacticsPanel), "HandleClick");
            PitchStore.Restoring = true;
            // Invoking through reflection runs the Harmony postfix too; Restoring keeps it from
            // storing, and finally clears it even if the call throws.
            try { _handleClick.Invoke(panel, new object[] { idx }); }
            finally { PitchStore.Restoring = false; }
        }
    }

    // Waits until the pitch shows a player other than the one known at the open (or up to
    // 30 frames), then selects that player's remembered position if it differs from FM's.
    public class PitchRestore : MonoBehaviour
    {
        public static (FMTacticsPanel panel, string uid, int pressed)? Pending;
        int _frames;

        public PitchRestore(IntPtr ptr) : base(ptr) { }

        void Update()
        {
            // The frame count resets only while nothing is pending, so each pending restore gets
            // its own 30 frames.
            if (Pending == null) { _frames = 0; return; }
            var (panel, open, idx) = Pending.Value;
            try
            {
                // A panel that was destroyed or detached drops the pending restore.
                if (panel == null || panel.panel == null) { Pending = null; return; }
                var uid = PitchStore.PlayerOf(panel);
                _frames++;
                // After 30 frames the player then shown is used even if it equals the one at the
                // open.
                if ((uid == null || uid == open) && _frames < 30) return; // hold for FM's pass
                Pending = null;
                if (uid == null) { Plugin.L.LogInfo("position restore: no player id"); return; }
                // A stored value that is not an integer is skipped without a message.
                if (!PitchStore.Map.TryGetValue(uid, out var pos) || !int.TryParse(pos, out var want)) return;
                // FM already picked the remembered position, so no click is replayed.
                if (want == idx) return;
                PitchMemory.Select(panel, want);
                if (Plugin.Debug)
                    Plugin.L.LogInfo($"position restored: {uid} -> {want} (FM default {idx}, header was {open ?? "none"}, {_frames} frames)");
            }
            catch (Exception e) { Pending = null; Plugin.L.LogWarning($"position restore: {e.InnerException?.Message ?? e.Message}"); }
        }
    }

    // Section headings (title-link-primary-text, thematic-sm, thematic-md) are switched to
    // upper case after binding, and their current text is written again so the case applies.
    [HarmonyPatch(typeof(SIText), nameof(SIText.BindToData))]
    internal static class HeadingCaps
    {
        static bool _failed;

        static void Postfix(SIText __instance)
        {
            if (_failed) return;
            var t = Cost.Start();
            try
            {
                if (!__instance.ClassListContains("title-link-primary-text")
                    && !__instance.ClassListContains("thematic-sm")
                    && !__instance.ClassListContains("thematic-md"))
                    return;
                // Headings already upper case are left alone, so the text is not written again on
                // each bind.
                if (__instance.TextCase == SIText.TextCaseType.ToUpper) return;
                __instance.TextCase = SIText.TextCaseType.ToUpper;
                var cur = __instance.text;
                // Writing the same text back makes the new case apply; empty text is skipped.
                if (!string.IsNullOrEmpty(cur)) __instance.text = cur;
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.L.LogWarning($"heading caps off: {e.Message}");
            }
            finally { Cost.Add("caps", t); }
        }
    }
}
