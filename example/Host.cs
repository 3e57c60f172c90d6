// The host's part: as the loader, creates the plug-in and calls Load(); as the game, shows
// screens read from files in a document whose root is "MainUIDocument-container" (with the
// skin's stylesheet, as when the skin is selected), runs frames and applies scripted input.
using System.Reflection;
using BepInEx.Logging;
using CalmDark;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class Host
{
    public static string Here => AppContext.BaseDirectory;
    public UIDocument Doc { get; }
    public VisualElement Root => Doc.rootVisualElement;
    public Plugin? Plugin { get; private set; }
    public static List<string> Log => ManualLogSource.Lines;

    /// <summary>A fresh game in the given folder (where BepInEx/ goes): no documents, components or patches from before.</summary>
    public Host(string folder, bool skin = true)
    {
        Directory.CreateDirectory(folder);
        Environment.CurrentDirectory = folder;
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        UIDocument.CloseAll();
        UnityEngine.Frames.Reset();
        ManualLogSource.Lines.Clear();
        Game.Printed.Clear();
        Application.Opened.Clear();
        UIDocument.ScreenWidth = 1920; UIDocument.ScreenHeight = 1080;
        var root = new VisualElement { name = "MainUIDocument-container" };
        foreach (var uss in new[] { Path.Combine(Here, "screens", "game.uss"), skin ? Path.Combine(Here, "calmdark.uss") : "" })
            if (File.Exists(uss)) root.styleSheets.Add(StyleSheet.Parse(File.ReadAllText(uss)));
        Doc = new UIDocument(root);
    }

    /// <summary>Writes a setting into the loader's settings file before the plug-in is loaded.</summary>
    public void Setting(string section, string key, string value)
    {
        var path = Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        int at = lines.FindIndex(l => l.Trim() == $"[{section}]");
        if (at < 0) { lines.Add($"[{section}]"); at = lines.Count - 1; }
        int end = lines.FindIndex(at + 1, l => l.StartsWith("["));
        if (end < 0) end = lines.Count;
        int k = lines.FindIndex(at + 1, end - at - 1, l => l.Split('=')[0].Trim() == key);
        if (k >= 0) lines[k] = $"{key} = {value}"; else lines.Insert(end, $"{key} = {value}");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllLines(path, lines);
    }

    /// <summary>As the loader: creates the plug-in and calls Load().</summary>
    public Plugin Load() { Plugin = new Plugin(); Plugin.Load(); return Plugin; }

    public List<VisualElement> Show(string file)
    {
        var screen = Screens.Load(File.Exists(file) ? file : Path.Combine(Here, "screens", file));
        Screens.Show(Doc, screen);
        return screen;
    }

    public void Hide() => Screens.Hide(Doc);
    public void RunFrames(int n) => UnityEngine.Frames.Run(n);
    public void Wait(float seconds) => UnityEngine.Frames.Wait(seconds);
    public void Key(string chord) { Keyboard.current!.Press(chord); UnityEngine.Frames.Run(1); }
    public int Repaint() => MeshGenerationContext.Repaint(Root);

    public VisualElement Find(string what, int nth = 0) => Screens.Find(Root, what, nth) ?? throw new InvalidOperationException($"nothing matches {what}");

    /// <summary>A pointer press and release on the element, then its click, as the engine sends them.</summary>
    public void Click(VisualElement e, int button = 0, EventModifiers mods = EventModifiers.None)
    {
        var at = (Vector3)e.worldBound.center;
        e.SendEvent(PointerDownEvent.GetPooled(EventType.MouseDown, at, Vector2.zero, button, 1, mods, 0));
        e.SendEvent(PointerUpEvent.GetPooled(EventType.MouseUp, at, Vector2.zero, button, 1, mods, 0));
        if (button == 0) e.SendEvent(ClickEvent.GetPooled(EventType.MouseUp, at, Vector2.zero, button, 1, mods, 0));
    }

    /// <summary>The pointer comes over the element: it and each ancestor get an enter, as the engine sends them.</summary>
    public void Hover(VisualElement e) { for (var a = e; a != null; a = a.hierarchy.parent) a.SendEvent(PointerEnterEvent.GetPooled(EventType.MouseDown, e.worldBound.center, Vector2.zero, 0, 0, EventModifiers.None, 0)); }
    /// <summary>The pointer leaves the element and its ancestors.</summary>
    public void Leave(VisualElement e) { for (var a = e; a != null; a = a.hierarchy.parent) a.SendEvent(PointerLeaveEvent.GetPooled(EventType.MouseUp, e.worldBound.center, Vector2.zero, 0, 0, EventModifiers.None, 0)); }

    /// <summary>A press on one element, the pointer moved onto another (held), then released there unless told not to.</summary>
    public void Drag(VisualElement from, VisualElement to, bool release = true)
    {
        from.SendEvent(PointerDownEvent.GetPooled(EventType.MouseDown, from.worldBound.center, Vector2.zero, 0, 1, EventModifiers.None, 0));
        to.SendEvent(new PointerMoveEvent { position = to.worldBound.center, pressedButtons = 1 });
        if (release) Release(to);
    }
    public void Release(VisualElement at) => at.SendEvent(PointerUpEvent.GetPooled(EventType.MouseUp, at.worldBound.center, Vector2.zero, 0, 1, EventModifiers.None, 0));

    public string Tree() => Screens.Print(Root);

    /// <summary>Runs a script: one step a line (the steps are listed in the project's README).</summary>
    public void Run(IEnumerable<string> script)
    {
        foreach (var raw in script)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine($"> {line}");
            var sp = line.IndexOf(' ');
            var cmd = sp < 0 ? line : line[..sp]; var arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
            switch (cmd)
            {
                case "setting": var kv = arg.Split('=', 2); var sk = kv[0].Trim().Split('.'); Setting(sk[0], sk[1], kv[1].Trim()); break;
                case "load": Load(); break;
                case "show": Show(arg); break;
                case "hide": Hide(); break;
                case "frames": RunFrames(int.Parse(arg)); break;
                case "wait": Wait(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
                case "key": Key(arg); break;
                case "size": var wh = arg.Split(' '); UIDocument.ScreenWidth = float.Parse(wh[0]); UIDocument.ScreenHeight = float.Parse(wh[1]); break;
                case "repaint": Repaint(); break;
                case "click": Click(Find(arg)); break;
                case "rightclick": Click(Find(arg), 1); break;
                case "ctrlclick": Click(Find(arg), 0, EventModifiers.Control); break;
                case "shiftclick": Click(Find(arg), 0, EventModifiers.Shift); break;
                case "hover": Hover(Find(arg)); break;
                case "leave": Leave(Find(arg)); break;
                case "drag": var ft = arg.Split(" > "); Drag(Find(ft[0].Trim()), Find(ft[1].Trim())); break;
                case "file": var fa = arg.Split(' ', 2); var to = Path.Combine(BepInEx.Paths.PluginPath, fa[0]); Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(Path.Combine(Here, "screens", fa[1]), to, true); break;
                case "tree": Console.Write(Tree()); break;
                default: throw new InvalidDataException($"unknown step: {line}");
            }
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: Host <script>"); return 2; }
        var script = File.Exists(args[0]) ? args[0] : Path.Combine(Here, "scripts", args[0]);
        var host = new Host(Path.Combine(Directory.GetCurrentDirectory(), "run"));
        ManualLogSource.LineWritten += Console.WriteLine;
        host.Run(File.ReadAllLines(script));
        Console.WriteLine("==== log");
        foreach (var l in Log) Console.WriteLine(l);
        Console.WriteLine("==== tree");
        Console.Write(host.Tree());
        return 0;
    }
}
