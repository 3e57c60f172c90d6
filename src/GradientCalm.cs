using HarmonyLib;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace CalmDark
{
    // Club-coloured gradients are blended towards graphite before they are drawn: the named
    // surfaces in Keep, and any gradient carrying the tactics nav menu's frame class. The
    // value is how much of the original colour survives; alpha is always kept.
    [HarmonyPatch(typeof(SIGradient), "OnGenerateVisualContent")]
    internal static class GradientCalm
    {
        /// <summary>
        /// Keep value 0 gives pure graphite; 0.25 would give a quarter of the club colour over
        /// three quarters graphite.
        /// </summary>
        static readonly Color Graphite = new Color32(24, 24, 24, 255);
        static readonly System.Collections.Generic.Dictionary<string, float> Keep =
            new System.Collections.Generic.Dictionary<string, float>
            {
                ["Club"] = 0f,
                ["PlayerGradient"] = 0f,
                ["PlayerReportHeaderGradient"] = 0f
            };
        // Colours last written per gradient instance, keyed by native pointer, so a gradient
        // that still holds them is not blended again.
        static readonly System.Collections.Generic.Dictionary<System.IntPtr, (Color, Color)> Written = new();
        /// <summary>
        /// Set after the first exception so a broken field access does not throw and log on every
        /// redraw.
        /// </summary>
        static bool _failed;

        static void Prefix(SIGradient __instance)
        {
            if (_failed) return;
            try
            {
                float keep;
                string id = __instance.name ?? "";
                if (!Keep.TryGetValue(id, out keep))
                {
                    // Gradients not named in Keep pass only by the nav menu class, and then take keep 0.
                    if (!__instance.ClassListContains("frame-tactics-nav-menu")) return;
                    keep = 0f;
                }

                Color start = __instance.m_startColour, end = __instance.m_endColour;
                (Color, Color) last;
                // A gradient still holding the colours written last time is already calm; blending
                // again would only repeat the same result.
                if (Written.TryGetValue(__instance.Pointer, out last) && last.Item1 == start && last.Item2 == end)
                    return;

                // The accent is read before blending, while start still holds the club colour;
                // near-transparent starts are ignored, and so is a start already calm (blended
                // again after the map was emptied).
                if (__instance.name == "Club" && start.a > 0.05f && start != Calm(start, keep))
                {
                    Accent.Set(start);
                    NavOnDark(__instance);
                }

                start = Calm(start, keep);
                end = Calm(end, keep);
                __instance.m_startColour = start;
                __instance.m_endColour = end;
                Written[__instance.Pointer] = (start, end);
                // Pointers of gone elements are never removed, so the map is emptied at 2000
                // entries; cleared instances are blended once more on their next draw.
                if (Written.Count > 2000) Written.Clear();
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.L.LogWarning($"gradient calm off: {e.Message}");
            }
        }

        // The top bar is now charcoal, so the main nav is told it sits on a dark backdrop:
        // any other nav-on-* class is removed and nav-on-dark is added.
        static void NavOnDark(VisualElement from)
        {
            var root = from.panel?.visualTree;
            // Searches at most 14 levels below the panel root.
            var nav = root != null ? PitchStore.Find(root, e => e.name == "MainNav", 14) : null;
            if (nav == null) return;

            var strays = new System.Collections.Generic.List<string>();
            var cl = nav.m_ClassList;
            for (int i = 0; cl != null && i < cl.Count; i++)
            {
                var c = cl[i];
                if (c != null && c.StartsWith("nav-on-") && c != "nav-on-dark") strays.Add(c);
            }
            // Classes are gathered first and removed afterwards so the class list is not changed
            // while it is read.
            foreach (var c in strays) nav.RemoveFromClassList(c);

            // Nothing changes when no stray was found and nav-on-dark is already present, so the
            // log line appears only on a real change.
            if (strays.Count == 0 && nav.ClassListContains("nav-on-dark")) return;
            nav.AddToClassList("nav-on-dark");
            Plugin.L.LogInfo($"top bar: FM's {string.Join(", ", strays)} replaced by nav-on-dark (the bar is charcoal)");
        }
        static Color Calm(Color c, float keep) => new Color(
            Mathf.Lerp(Graphite.r, c.r, keep),
            Mathf.Lerp(Graphite.g, c.g, keep),
            Mathf.Lerp(Graphite.b, c.b, keep),
            c.a);
    }
}
