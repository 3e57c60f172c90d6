// Stand-in for the game's screens (its assets): reads a screen from an XML file into elements,
// shows it in a document the way the game binds a screen, and prints a tree. The tag is the
// element's type; attributes give name, class, text, rect ("x,y,w,h" within the parent), style
// (inline USS) and the type's own fields; <Bind path=".." value=".."/> children give the
// values that the game's bindings answer for the enclosing BindingRoot (<Field name=..> children
// make a record, <Item> children a list).
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

public static class Screens
{
    static readonly Type[] Known = typeof(Screens).Assembly.GetTypes().Where(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
    static readonly string[] Prefer = { "SI.", "FM.UI.", "UnityEngine.UIElements" };

    static Type TypeOf(string tag) =>
        Known.FirstOrDefault(t => t.FullName == tag || t.FullName?.Replace('+', '.') == tag)
        ?? Prefer.Select(p => Known.FirstOrDefault(t => t.Name == tag && (t.FullName ?? "").StartsWith(p))).FirstOrDefault(t => t != null)
        ?? throw new InvalidDataException($"no element type {tag}");

    /// <summary>Reads a screen file: the root element's children are the screen's top elements.</summary>
    public static List<VisualElement> Load(string path)
    {
        var doc = XDocument.Load(path);
        var binds = new List<(BindingRoot Root, string Path, TypedValue Value)>();
        var top = doc.Root!.Elements().Where(x => x.Name.LocalName != "Bind").Select(x => Build(x, null, binds)).ToList();
        foreach (var (root, p, v) in binds) Bindings.Game.Set(root.Key, p, v);
        return top;
    }

    static VisualElement Build(XElement x, BindingRoot? scope, List<(BindingRoot, string, TypedValue)> binds)
    {
        var e = (VisualElement)Activator.CreateInstance(TypeOf(x.Name.LocalName))!;
        if (e is BindingRoot br) scope = br;
        foreach (var a in x.Attributes())
        {
            var n = a.Name.LocalName; var v = a.Value;
            switch (n)
            {
                case "name": e.name = v; break;
                case "class": foreach (var c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                case "text": if (e is TextElement t) t.text = v; break;
                case "header": e.userData = "header:" + v; break;
                case "columns": if (e is StreamedTable st0) foreach (var c in v.Split(',')) st0.m_columnIDs.Add(c.Trim()); break;
                case "rect": var r = v.Split(',').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray(); e.FixedRect = new Rect(r[0], r[1], r[2], r[3]); break;
                case "style":
                    foreach (var d in v.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int i = d.IndexOf(':'); var prop = d[..i].Trim();
                        var val = StyleSheet.Value(prop, d[(i + 1)..].Trim()) ?? throw new InvalidDataException($"style {d}");
                        e.style.SetRaw(prop, val);
                    }
                    break;
                default: SetMember(e, n, v); break;
            }
        }
        foreach (var c in x.Elements())
        {
            if (c.Name.LocalName == "Bind") binds.Add((scope ?? throw new InvalidDataException("Bind outside a BindingRoot"), (string)c.Attribute("path")!, Value(c)));
            else e.hierarchy.Add(Build(c, scope, binds));
        }
        if (e is StreamedTable st) Wire(st);
        return e;
    }

    static TypedValue Value(XElement x)
    {
        if (x.Attribute("value") is { } v) return new TypedValue(v.Value);
        if (x.Elements("Field").Any())
        {
            var rec = new Record();
            foreach (var f in x.Elements("Field")) rec.Add((string)f.Attribute("name")!, Value(f));
            return new TypedValue(rec);
        }
        if (x.Elements("Item").Any()) return new TypedValue(new Il2CppSystem.Collections.Generic.List<TypedValue>(x.Elements("Item").Select(Value)));
        return new TypedValue(x.Value.Length > 0 ? x.Value : null);
    }

    static void SetMember(object o, string n, string v)
    {
        var t = o.GetType();
        var f = t.GetField(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var p = f == null ? t.GetProperty(n, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) : null;
        var type = f?.FieldType ?? p?.PropertyType ?? throw new InvalidDataException($"{t.Name} has no field {n}");
        object val = type == typeof(Color) ? (ColorUtility.TryParseHtmlString(v, out var col) ? col : throw new InvalidDataException(v))
            : type.IsEnum ? Enum.Parse(type, v) : Convert.ChangeType(v, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        if (f != null) f.SetValue(o, val); else p!.SetValue(o, val);
    }

    /// <summary>A table's columns (attribute m_columnIDs "a,b,c"), headers (elements with attribute header="id" hold
    /// an SIText and a "sort-icon"), rows (its BindingRoots) and the cells of each column.</summary>
    static void Wire(StreamedTable t)
    {
        foreach (var e in Descendants(t))
        {
            if (e is BindingRoot r) t.m_rows.Add(new StreamedTable.RowEntry { Item1 = r, Item2 = t.m_rows.Count });
            if (e.userData is string id && id.StartsWith("header:"))
                t.m_headerLookup[id[7..]] = new StreamedTable.Header { Root = e, TextLabel = Descendants(e).OfType<SIText>().FirstOrDefault(), m_sortIcon = Descendants(e).FirstOrDefault(d => d.ClassListContains("sort-icon")) };
        }
        for (int c = 0; c < t.m_columnIDs.Count; c++)
        {
            var col = new StreamedTable.Column { ColumnID = t.m_columnIDs[c] };
            foreach (var r in t.m_rows) if (Game.Cells(r.Item1!).ElementAtOrDefault(c) is { } cell) col.Cells.Add(cell);
            t.m_columns.Add(col);
        }
    }

    /// <summary>Shows screens in the document as the game does: attach, then bind texts, images, shirts and pitches.</summary>
    public static void Show(UIDocument doc, IEnumerable<VisualElement> screen)
    {
        var root = doc.rootVisualElement;
        foreach (var e in screen) root.Add(e);
        Game.Drag ??= new SI.UI.DragAndDropSubsystem();
        GameSubsystems.s_typeToSubsystem[Il2CppType.Of<SI.UI.DragAndDropSubsystem>()] = Game.Drag;
        foreach (var e in screen.SelectMany(Descendants).ToList())
        {
            switch (e)
            {
                case SIText t: t.BindToData(); break;
                case SI.UI.Image i when i.m_imageAddressableID.Length > 0: i.SetImage(i.m_imageAddressableID, null); break;
                case FMTacticsShirt s: s.BindToData(); s.TrySetupShirt(); break;
                case FMTacticsPanel p when !Descendants(p).Any(d => d.ClassListContains("position--filled--selected")):
                    p.TrySetInitialSelection(); p.HandleClick(p.DefaultIndex); break;
            }
        }
    }

    /// <summary>Takes a screen away (the game moving to another one).</summary>
    public static void Hide(UIDocument doc) => doc.rootVisualElement.hierarchy.Clear();

    public static IEnumerable<VisualElement> Descendants(VisualElement e)
    {
        yield return e;
        foreach (var c in e.hierarchy.Children()) foreach (var d in Descendants(c)) yield return d;
    }

    /// <summary>The plain text of the first SIText or Label in the element.</summary>
    public static string TextOf(VisualElement e) => Descendants(e).OfType<TextElement>().Select(t => System.Text.RegularExpressions.Regex.Replace(t.text, "<[^>]*>", "")).FirstOrDefault(s => s.Length > 0) ?? "";

    /// <summary>Finds an element by "#name", ".class", "'text'" or a type name; the first in tree order.</summary>
    public static VisualElement? Find(VisualElement root, string what, int nth = 0) =>
        Descendants(root).Where(e => what.StartsWith("#") ? e.name == what[1..]
            : what.StartsWith(".") ? e.ClassListContains(what[1..])
            : what.StartsWith("'") ? e is TextElement t && (t.text == what.Trim('\'') || e.ShownText == what.Trim('\''))
            : e.GetType().Name == what).Skip(nth).FirstOrDefault();

    /// <summary>The tree as text: type, name, classes, shown text and inline styles, indented.</summary>
    public static string Print(VisualElement e, int depth = 0)
    {
        var sb = new StringBuilder();
        sb.Append(' ', depth * 2).Append(e.GetType().Name);
        if (e.name.Length > 0) sb.Append(" #").Append(e.name);
        foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
        if (!string.IsNullOrEmpty(e.ShownText)) sb.Append(" '").Append(e.ShownText).Append('\'');
        var st = e.style.ToString();
        if (st.Length > 0) sb.Append(" {").Append(st).Append('}');
        sb.Append('\n');
        foreach (var c in e.hierarchy.Children()) sb.Append(Print(c, depth + 1));
        return sb.ToString();
    }
}
