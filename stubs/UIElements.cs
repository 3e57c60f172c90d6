// Stand-in for the engine's UI Toolkit (UnityEngine.UIElements): a real element tree with class
// lists, inline styles, a minimal USS reader for resolved styles, a plain layout, events with
// trickle-down and bubbling, panels, documents and a repaint that calls generateVisualContent.
// Called members only; nothing is rendered.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { RGBA32 = 4 }
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }
}

namespace UnityEngine.TextCore.Text
{
    public class FontAsset : UnityEngine.Object { }
}

namespace UnityEngine.UIElements
{
    using UnityEngine.TextCore.Text;

    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float v) => new(v, LengthUnit.Percent);
        public static implicit operator Length(float v) => new(v);
        public override string ToString() => unit == LengthUnit.Percent ? $"{value.ToString(CultureInfo.InvariantCulture)}%" : $"{value.ToString(CultureInfo.InvariantCulture)}px";
    }

    public struct Translate
    {
        public Length x, y;
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public override string ToString() => $"{x} {y}";
    }

    /// <summary>IL2CPP wraps this struct (it holds references) as a class.</summary>
    public class FontDefinition
    {
        public Font? font { get; set; }
        public FontAsset? fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new() { font = f };
        public static FontDefinition FromSDFFont(FontAsset f, int unused) => new() { fontAsset = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new() { fontAsset = f };
        public override string ToString() => fontAsset?.name ?? font?.name ?? "none";
    }

    /// <summary>One inline style value: a value, or a keyword (Null means not set inline).</summary>
    public interface IStyleValue { StyleKeyword keyword { get; } object Boxed { get; } }

    public struct StyleLength : IStyleValue
    {
        public Length value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new(new Length(v));
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value;
    }
    public struct StyleFloat : IStyleValue
    {
        public float value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value;
    }
    public struct StyleColor : IStyleValue
    {
        public Color value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new(v);
        public static implicit operator StyleColor(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value;
    }
    public struct StyleEnum<T> : IStyleValue where T : struct, Enum
    {
        public T value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value;
    }
    public struct StyleFont : IStyleValue
    {
        public Font? value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleFont(Font? v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value!;
    }
    public struct StyleFontDefinition : IStyleValue
    {
        public FontDefinition value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = new(); keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value;
    }
    public struct StyleTranslate : IStyleValue
    {
        public Translate value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value;
    }

    public struct StyleBackground : IStyleValue
    {
        public Texture2D? value { get; set; } public StyleKeyword keyword { get; set; }
        public StyleBackground(Texture2D? v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new(k);
        object IStyleValue.Boxed => value!;
    }

    /// <summary>Inline styles: each property is kept by its USS name; unset reads as keyword Null.</summary>
    public class IStyle
    {
        readonly VisualElement _owner;
        internal readonly SortedDictionary<string, IStyleValue> Set = new();
        internal IStyle(VisualElement owner) { _owner = owner; }
        T Get<T>(string n) where T : struct, IStyleValue => Set.TryGetValue(n, out var v) ? (T)v : Null<T>();
        static T Null<T>() where T : struct, IStyleValue => (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null)!;
        void Put(string n, IStyleValue v) { if (v.keyword == StyleKeyword.Null) Set.Remove(n); else Set[n] = v; VisualElement.Changed(); }
        /// <summary>Sets a value read from a file, wrapped as its property's style type.</summary>
        public void SetRaw(string n, object v) => Put(n, v switch
        {
            Length l => new StyleLength(l), float f => new StyleFloat(f), Color c => new StyleColor(c), FontDefinition fd => new StyleFontDefinition(fd),
            Enum e => (IStyleValue)Activator.CreateInstance(typeof(StyleEnum<>).MakeGenericType(e.GetType()), e)!, _ => throw new ArgumentException(n)
        });
        internal bool Has(string n, out object value) { value = null!; if (!Set.TryGetValue(n, out var v)) return false; value = v.Boxed; return true; }

        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>("display"); set => Put("display", value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>("visibility"); set => Put("visibility", value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>("position"); set => Put("position", value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>("flex-direction"); set => Put("flex-direction", value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>("align-self"); set => Put("align-self", value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>("align-items"); set => Put("align-items", value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>("justify-content"); set => Put("justify-content", value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>("overflow"); set => Put("overflow", value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>("white-space"); set => Put("white-space", value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>("-unity-font-style"); set => Put("-unity-font-style", value); }
        public StyleLength width { get => Get<StyleLength>("width"); set => Put("width", value); }
        public StyleLength height { get => Get<StyleLength>("height"); set => Put("height", value); }
        public StyleLength minWidth { get => Get<StyleLength>("min-width"); set => Put("min-width", value); }
        public StyleLength minHeight { get => Get<StyleLength>("min-height"); set => Put("min-height", value); }
        public StyleLength maxWidth { get => Get<StyleLength>("max-width"); set => Put("max-width", value); }
        public StyleLength maxHeight { get => Get<StyleLength>("max-height"); set => Put("max-height", value); }
        public StyleLength top { get => Get<StyleLength>("top"); set => Put("top", value); }
        public StyleLength left { get => Get<StyleLength>("left"); set => Put("left", value); }
        public StyleLength right { get => Get<StyleLength>("right"); set => Put("right", value); }
        public StyleLength bottom { get => Get<StyleLength>("bottom"); set => Put("bottom", value); }
        public StyleLength marginLeft { get => Get<StyleLength>("margin-left"); set => Put("margin-left", value); }
        public StyleLength marginRight { get => Get<StyleLength>("margin-right"); set => Put("margin-right", value); }
        public StyleLength marginTop { get => Get<StyleLength>("margin-top"); set => Put("margin-top", value); }
        public StyleLength marginBottom { get => Get<StyleLength>("margin-bottom"); set => Put("margin-bottom", value); }
        public StyleLength paddingLeft { get => Get<StyleLength>("padding-left"); set => Put("padding-left", value); }
        public StyleLength paddingRight { get => Get<StyleLength>("padding-right"); set => Put("padding-right", value); }
        public StyleLength fontSize { get => Get<StyleLength>("font-size"); set => Put("font-size", value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>("border-top-width"); set => Put("border-top-width", value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>("border-right-width"); set => Put("border-right-width", value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>("border-bottom-width"); set => Put("border-bottom-width", value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>("border-left-width"); set => Put("border-left-width", value); }
        public StyleFloat opacity { get => Get<StyleFloat>("opacity"); set => Put("opacity", value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>("flex-grow"); set => Put("flex-grow", value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>("flex-shrink"); set => Put("flex-shrink", value); }
        public StyleColor color { get => Get<StyleColor>("color"); set => Put("color", value); }
        public StyleColor backgroundColor { get => Get<StyleColor>("background-color"); set => Put("background-color", value); }
        public StyleFont unityFont { get => Get<StyleFont>("-unity-font"); set => Put("-unity-font", value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>("-unity-font-definition"); set => Put("-unity-font-definition", value); }
        public StyleTranslate translate { get => Get<StyleTranslate>("translate"); set => Put("translate", value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>("background-image"); set => Put("background-image", value); }

        public override string ToString() => string.Join("; ", Set.Select(kv => kv.Key + ": " + Show(kv.Value)));
        static string Show(IStyleValue v) => v.keyword != StyleKeyword.Undefined ? v.keyword.ToString().ToLowerInvariant()
            : v.Boxed is Color c ? "#" + ColorUtility.ToHtmlStringRGBA(c) : v.Boxed is float f ? f.ToString(CultureInfo.InvariantCulture) : v.Boxed?.ToString() ?? "null";
    }

    /// <summary>Resolved styles: the inline value, else the stylesheets' (inherited ones from the parent), else the default.</summary>
    public class IResolvedStyle
    {
        static readonly HashSet<string> Inherited = new() { "color", "font-size", "-unity-font", "-unity-font-definition", "-unity-font-style", "visibility", "white-space" };
        readonly VisualElement _e;
        internal IResolvedStyle(VisualElement e) { _e = e; }

        internal object? Raw(string n)
        {
            // A keyword other than Null set inline, such as Auto, None or Initial, comes back here
            // as the style struct's default value, for example 0px for a length. UI Toolkit
            // applies the keyword's meaning instead, such as automatic size or the initial value.
            if (_e.style.Has(n, out var v)) return v;
            if (StyleSheet.Lookup(_e, n, out var s)) return s;
            return Inherited.Contains(n) ? _e.hierarchy.parent?.resolvedStyle.Raw(n) : null;
        }
        T E<T>(string n, T d) where T : struct, Enum => Raw(n) is T t ? t : d;
        /// <summary>
        /// Every caller here leaves of at 0, so a percentage margin or padding resolves to 0 in
        /// this stub. UI Toolkit resolves percentage margins and paddings to pixels against the
        /// parent's width.
        /// </summary>
        float F(string n, float d, float of = 0) => Raw(n) switch { float f => f, Length l => l.unit == LengthUnit.Percent ? l.value * of / 100f : l.value, _ => d };
        Color C(string n, Color d) => Raw(n) is Color c ? c : d;

        public DisplayStyle display => E("display", DisplayStyle.Flex);
        public Visibility visibility => E("visibility", Visibility.Visible);
        public Position position => E("position", Position.Relative);
        public FlexDirection flexDirection => E("flex-direction", FlexDirection.Column);
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public StyleFloat minWidth => F("min-width", 0);
        public float marginRight => F("margin-right", 0);
        public float marginLeft => F("margin-left", 0);
        public float paddingRight => F("padding-right", 0);
        public float paddingLeft => F("padding-left", 0);
        public float fontSize => F("font-size", 14f);
        public float opacity => F("opacity", 1f);
        public Color color => C("color", Color.black);
        public Color backgroundColor => C("background-color", Color.clear);
        public Font? unityFont => Raw("-unity-font") as Font;
        public FontDefinition unityFontDefinition => Raw("-unity-font-definition") as FontDefinition ?? new();
        public FontStyle unityFontStyleAndWeight => E("-unity-font-style", FontStyle.Normal);
        /// <summary>
        /// Percent translations are read as pixels here, so 50% gives 50. UI Toolkit resolves a
        /// percent translate against the element's own width and height.
        /// </summary>
        public Vector3 translate => Raw("translate") is Translate t ? new Vector3(t.x.value, t.y.value, 0) : Vector3.zero;
    }

    /// <summary>A minimal USS reader: rules of compound selectors (.class, #name, Type) and plain values.</summary>
    public class StyleSheet : UnityEngine.Object
    {
        readonly List<(string? Type, string? Name, string[] Classes, Dictionary<string, object> Props)> _rules = new();
        static readonly Dictionary<string, FontAsset> Fonts = new();

        public static StyleSheet Parse(string uss)
        {
            var sheet = new StyleSheet();
            uss = Regex.Replace(uss, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(uss, @"([^{}]+)\{([^}]*)\}"))
            {
                var props = new Dictionary<string, object>();
                foreach (var decl in m.Groups[2].Value.Split(';'))
                {
                    int c = decl.IndexOf(':');
                    if (c < 0) continue;
                    var v = Value(decl[..c].Trim(), decl[(c + 1)..].Trim());
                    if (v != null) props[decl[..c].Trim()] = v;
                }
                foreach (var sel in m.Groups[1].Value.Split(','))
                {
                    var s = sel.Trim();
                    if (s.Length == 0) continue;
                    // Combinators and pseudo-classes are not kept. In "A .b" both parts must match
                    // the same element, and ":hover" is read as the type name hover. USS matches A
                    // on an ancestor and applies a pseudo-class only in its state.
                    var parts = Regex.Matches(s, @"([.#]?)([A-Za-z0-9_\-]+)");
                    string? type = null, name = null; var classes = new List<string>();
                    foreach (Match p in parts)
                        if (p.Groups[1].Value == ".") classes.Add(p.Groups[2].Value);
                        else if (p.Groups[1].Value == "#") name = p.Groups[2].Value;
                        else type = p.Groups[2].Value;
                    sheet._rules.Add((type, name, classes.ToArray(), props));
                }
            }
            return sheet;
        }

        public static object? Value(string prop, string v)
        {
            var q = Regex.Match(v, @"(?:resource|url)\(\s*[""']?([^""')]+)[""']?\s*\)");
            if (prop == "-unity-font-definition" && q.Success)
            {
                // Makes an empty FontAsset named by the path, one per distinct path. UI Toolkit
                // would load the asset that resource() or url() names.
                lock (Fonts) { if (!Fonts.TryGetValue(q.Groups[1].Value, out var fa)) Fonts[q.Groups[1].Value] = fa = new FontAsset { name = q.Groups[1].Value }; return FontDefinition.FromSDFFont(fa); }
            }
            if (v.StartsWith("#") && ColorUtility.TryParseHtmlString(v, out var col)) return col;
            var rgb = Regex.Match(v, @"rgba?\(([^)]*)\)");
            if (rgb.Success)
            {
                var n = rgb.Groups[1].Value.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n.Length > 3 ? n[3] : 1f);
            }
            // Only plain numbers with px, % or no unit are read. Keywords such as auto or initial
            // give null here, though USS accepts them.
            var num = Regex.Match(v, @"^(-?[0-9.]+)(px|%)?$");
            if (num.Success)
            {
                var f = float.Parse(num.Groups[1].Value, CultureInfo.InvariantCulture);
                if (prop is "opacity" or "flex-grow" or "flex-shrink" || prop.StartsWith("border")) return f;
                return new Length(f, num.Groups[2].Value == "%" ? LengthUnit.Percent : LengthUnit.Pixel);
            }
            var word = v.Replace("-", "");
            foreach (var t in new[] { typeof(DisplayStyle), typeof(Visibility), typeof(Position), typeof(FlexDirection), typeof(Align), typeof(Overflow), typeof(WhiteSpace), typeof(FontStyle) })
                if (EnumFor(prop) == t && Enum.TryParse(t, word, true, out var e)) return e;
            return null;
        }

        static Type? EnumFor(string prop) => prop switch
        {
            "display" => typeof(DisplayStyle), "visibility" => typeof(Visibility), "position" => typeof(Position),
            "flex-direction" => typeof(FlexDirection), "align-items" or "align-self" => typeof(Align), "overflow" => typeof(Overflow),
            "white-space" => typeof(WhiteSpace), "-unity-font-style" => typeof(FontStyle), _ => null
        };

        /// <summary>The value that the stylesheets on the element and its ancestors give it, later rules winning.</summary>
        internal static bool Lookup(VisualElement e, string prop, out object value)
        {
            value = null!;
            bool found = false;
            var sheets = new List<StyleSheet>();
            for (var a = e; a != null; a = a.hierarchy.parent) sheets.InsertRange(0, a.styleSheets.Sheets);
            // Order alone decides here. Ancestors' sheets come first, and the last matching rule
            // wins whatever its selector. USS first lets the more specific selector win, a #name
            // over a .class over a type, and uses order only between equals.
            foreach (var s in sheets)
                foreach (var r in s._rules)
                    if (r.Props.TryGetValue(prop, out var v) && (r.Name == null || r.Name == e.name)
                        && (r.Type == null || r.Type == e.GetType().Name || r.Type == "*") && r.Classes.All(e.ClassListContains))
                    { value = v; found = true; }
            return found;
        }
    }

    public class VisualElementStyleSheetSet
    {
        internal readonly List<StyleSheet> Sheets = new();
        public void Add(StyleSheet s) { Sheets.Add(s); VisualElement.Changed(); }
        public void Remove(StyleSheet s) { Sheets.Remove(s); VisualElement.Changed(); }
        public int count => Sheets.Count;
    }
}
