/*
 * Learns which portrait key belongs to which player name and draws those faces over tactics pitch
 * shirts. Harmony postfixes put portraits and shirts on one queue, and FaceWork.Update handles
 * each entry a few frames later: a portrait's key is paired with the full name shown beside it,
 * and a shirt's name is resolved to a learnt key that is then shown in a head image. Learnt pairs
 * live in ByName, are loaded once from a name=key config file and are written back about two
 * seconds after the last queue activity. Faces.Ours stops FaceLearn from learning from the
 * SetImage calls this code makes itself.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using VE = UnityEngine.UIElements.VisualElement;
using SI.UI;
using SI.Bindable;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Pred = System.Func<UnityEngine.UIElements.VisualElement, bool>;

namespace CalmDark;

internal static class Faces {
    private static Dictionary<string, string>? _byName;

    /// <summary>
    /// Loads on first use and splits each line on its last '=', so a name may contain '=' but a key
    /// may not, and lines without a name part are skipped. A later line for the same name
    /// overwrites an earlier one. If the read fails, the map stays empty.
    /// </summary>
    public static Dictionary<string, string> ByName {
        get {
            if (_byName != null) return _byName;
            _byName = new Dictionary<string, string>();
            try {
                if (System.IO.File.Exists(File)) {
                    foreach (var line in System.IO.File.ReadAllLines(File)) {
                        int i = line.LastIndexOf('=');
                        if (i > 0) _byName[line[..i]] = line[(i + 1)..];
                    }
                }
            } catch { }
            return _byName;
        }
    }

    private static readonly string File = System.IO.Path.Combine(
        BepInEx.Paths.ConfigPath, "CalmDark.faces.txt");

    public static bool Ours;  // set around our own SetImage calls

    private static bool _dirty;
    public static void Learn(string name, string key) {
        // An unchanged pair does not mark the map dirty, so the file is not rewritten for it.
        if (ByName.TryGetValue(name, out var cur) && cur == key) return;
        ByName[name] = key;
        _dirty = true;
    }

    public static void Save() {
        // The flag is cleared before writing, so a failed write is not retried until Learn changes
        // something again.
        if (!_dirty) return;
        _dirty = false;
        try {
            var lines = new List<string>();
            foreach (var kv in ByName) lines.Add(kv.Key + "=" + kv.Value);
            System.IO.File.WriteAllLines(File, lines);
        } catch (Exception e) { Plugin.L.LogWarning($"faces not saved: {e.Message}"); }
    }

    /// <summary>
    /// "&lt;b&gt;Smith&lt;/b&gt; " becomes "Smith"; text with no '&lt;' is only trimmed.
    /// </summary>
    public static string Plain(string? rich) {
        if (string.IsNullOrEmpty(rich)) return "";
        if (rich!.IndexOf('<') < 0) return rich.Trim();
        return Regex.Replace(rich, "<[^>]+>", "").Trim();
    }

    /// <summary>
    /// "Smith" matches "Smith" or "John Smith", but not "Goldsmith". Two matching names with the
    /// same key still resolve; different keys make the surname ambiguous and give null.
    /// </summary>
    public static string? Resolve(string surname) {
        if (string.IsNullOrEmpty(surname)) return null;
        string? found = null;
        foreach (var kv in ByName) {
            if (kv.Key != surname && !kv.Key.EndsWith(" " + surname, StringComparison.Ordinal)) continue;
            if (found != null && found != kv.Value) return null;
            found = kv.Value;
        }
        return found;
    }

    /// <summary>
    /// Checks at most max ancestors, starting at the parent, so el itself is never matched.
    /// </summary>
    public static VE? Up(VE? el, Pred match, int max) {
        var p = el?.hierarchy.parent;
        while (p != null && max-- > 0) { if (match(p)) return p; p = p.hierarchy.parent; }
        return null;
    }
}

/// Every player-portrait SetImage the game makes: queue it so the name the
/// screen shows next to it can be learnt along with the key.
[HarmonyPatch(typeof(SI.UI.Image), nameof(SI.UI.Image.SetImage))]
internal static class FaceLearn {
    /// <summary>
    /// Only keys starting with "person_" on elements named PersonImage are queued; a non-null key
    /// marks the entry for learning rather than drawing.
    /// </summary>
    private static void Postfix(SI.UI.Image __instance, string __0) {
        if (Faces.Ours || __0 == null || !__0.StartsWith("person_")) return;
        if (__instance.name != "PersonImage") return;
        FaceWork.Queue.Add((__instance, __0, 0));
    }
}

/// The pitch shirt: whenever it is rebound, queue it so a known face can be
/// drawn over it.
[HarmonyPatch]
internal static class ShirtFace {
    [HarmonyPostfix, HarmonyPatch(typeof(FMTacticsShirt), nameof(FMTacticsShirt.BindToData))]
    private static void Bind(FM.UI.FMTacticsShirt __instance) => FaceWork.Queue.Add((__instance, null, 0));

    [HarmonyPostfix, HarmonyPatch(typeof(FMTacticsShirt), nameof(FMTacticsShirt.OnPlayerIndexChanged))]
    private static void Index(FM.UI.FMTacticsShirt __instance) => FaceWork.Queue.Add((__instance, null, 0));

    [HarmonyPostfix, HarmonyPatch(typeof(FMTacticsShirt), nameof(FMTacticsShirt.TrySetupShirt))]
    private static void Setup(FM.UI.FMTacticsShirt __instance) => FaceWork.Queue.Add((__instance, null, 0));

    /// <summary>
    /// The kit changed, so the shown key is dropped and the face is set again even if the player is
    /// the same.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(FMTacticsShirt), nameof(FMTacticsShirt.OnOutfieldKitDataChanged))]
    private static void Kit(FM.UI.FMTacticsShirt __instance) { FaceWork.Forget(__instance); FaceWork.Queue.Add((__instance, null, 0)); }

    [HarmonyPostfix, HarmonyPatch(typeof(FMTacticsShirt), nameof(FMTacticsShirt.OnGoalKeeperDataChanged))]
    private static void GkKit(FM.UI.FMTacticsShirt __instance) { FaceWork.Forget(__instance); FaceWork.Queue.Add((__instance, null, 0)); }
}

/// Works through the queued elements a few frames after they were queued.
public class FaceWork : MonoBehaviour {
    /// <summary>
    /// Il2CppInterop builds the managed wrapper through this pointer constructor.
    /// </summary>
    public FaceWork(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Static and never reset, so one exception turns face handling off for the rest of the
    /// session.
    /// </summary>
    private static bool _failed;
    private float _saveAt;

    public static readonly List<(VE el, string? key, int age)> Queue = new();

    /// <summary>
    /// The save check runs only on frames with an empty queue, and _saveAt moves forward on every
    /// busy frame, so the write happens two seconds after the last busy frame.
    /// </summary>
    private void Update() {
        if (Queue.Count == 0 || _failed) {
            Queue.Clear();   // once off, what the patches keep queuing is dropped
            // Quiet between bursts and only writes when something changed
            if (_saveAt > 0 && Time.unscaledTime > _saveAt) { _saveAt = 0; Faces.Save(); }
            return;
        }
        try {
            // Iterates backwards so RemoveAt does not shift entries not yet visited. An entry
            // queued at age 0 ages to 1, 2 and 3 over three updates and is handled on the fourth.
            for (int i = Queue.Count - 1; i >= 0; i--) {
                var (el, key, age) = Queue[i];
                if (age < 3) { Queue[i] = (el, key, age + 1); continue; }
                Queue.RemoveAt(i);
                if (el == null) continue;
                if (key != null) LearnFrom(el, key); else Apply(el.TryCast<FMTacticsShirt>());
            }
            // A screen we don't recognise can't grow this without bound
            if (Queue.Count > 2000) Queue.Clear();
            // Pushes the save deadline back while entries keep arriving.
            _saveAt = Time.unscaledTime + 2f;
        } catch (Exception e) { _failed = true; Plugin.L.LogWarning($"faces off: {e.Message}"); }
    }

    /// <summary>
    /// Reads the name from a ShowPerson panel, taking the first text found there whose plain form
    /// is longer than two characters, or from a scout report header. It learns only names of three
    /// or more characters that contain a space, because Resolve matches surnames as " surname"
    /// endings.
    /// </summary>
    private static void LearnFrom(VE img, string key) {
        var show = Faces.Up(img, e => e.name == "ShowPerson", 14);
        SIText? text = null;
        if (show != null) {
            text = PitchStore.Find(show, e =>
                e.TryCast<SIText>() != null && Faces.Plain(e.TryCast<SIText>()!.text).Length > 2, 20)?.TryCast<SIText>();
        } else {
            // Scout reports: the name is the "fm-universe-20px" text in the header
            var r = Faces.Up(img, e => e.name == "report-player-full-header-max", 14);
            if (r != null)
                text = PitchStore.Find(r, e => e.ClassListContains("fm-universe-20px"), 30)?.TryCast<SIText>();
        }
        string name = Faces.Plain(text?.text);
        if (name.Length < 3 || !name.Contains(' ')) return;
        Faces.Learn(name, key);
    }

    /// <summary>
    /// Removal errors are swallowed, so a shirt whose pointer cannot be read is simply left in
    /// Shown.
    /// </summary>
    public static void Forget(FM.UI.FMTacticsShirt shirt) {
        try { Shown.Remove(shirt.Pointer); } catch { }
    }

    /// The face key each shirt currently shows.
    private static readonly Dictionary<IntPtr, string> Shown = new();

    /// <summary>
    /// Resolves the name text in the shirt's position layout as a surname. With a known key it
    /// shows a head image in place of the kit and number; without one it restores them.
    /// </summary>
    private static void Apply(FMTacticsShirt? shirt) {
        if (shirt == null || shirt.panel == null) return;
        var pos = Faces.Up(shirt, e => e.ClassListContains("tactics-position-layout"), 12);
        if (pos == null) return;
        string name = Faces.Plain(PitchStore.Find(pos, e => e.name == "PlayerNameText", 30)?.TryCast<SIText>()?.text);
        string? key = Faces.Resolve(name);

        var kit = PitchStore.Find(shirt, e => e.name == "fm-tactics-shirt-kit-image", 3);
        var num = PitchStore.Find(shirt, e => e.name == "fm-tactics-shirt-number", 3);
        // Depth 1 looks only among the shirt's direct children, where an earlier call added the
        // face.
        var face = PitchStore.Find(shirt, e => e.name == "calmdark-face", 1)?.TryCast<SI.UI.Image>();

        if (key == null) {
            if (face != null) face.style.display = DisplayStyle.None;
            // The kit and number were hidden for the head, so put them back —
            // otherwise one unknown name blanks the whole shirt
            if (kit is { }) kit.style.visibility = Visibility.Visible;
            if (num is { }) num.style.display = DisplayStyle.Flex;
            // Forgetting the key makes a later match set the image again.
            Shown.Remove(shirt.Pointer);
            return;
        }

        // A plain image sized to the head
        if (face == null) {
            face = new SI.UI.Image();
            face.name = "calmdark-face";
            face.pickingMode = PickingMode.Ignore;
            face.style.position = Position.Absolute;
            face.style.width = 44; face.style.height = 44;
            face.style.left = -5; face.style.top = -12;
            // Added once and reused, then only shown or hidden on later calls.
            shirt.hierarchy.Add(face);
        }
        face.style.display = DisplayStyle.Flex;
        if (kit is { }) kit.style.visibility = Visibility.Hidden;
        if (num is { }) num.style.display = DisplayStyle.None;

        // BindToData fires on every redraw. Repointing the image at a player
        // already showing queues a fresh image job each time, so skip it.
        if (Shown.TryGetValue(shirt.Pointer, out string? cur) && cur == key) return;
        // Raising Ours makes FaceLearn ignore this call, and finally lowers it again even if
        // SetImage throws.
        Faces.Ours = true;
        try { face.SetImage(key, null); }
        finally { Faces.Ours = false; }
        Shown[shirt.Pointer] = key;
    }

}
