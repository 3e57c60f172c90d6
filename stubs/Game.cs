// Stand-in for the game's own UI and data layer (the SI.* and FM.* types that the plug-in calls):
// plain elements and objects with the fields the code reads, and plain reactions where the code
// relies on one. Called members only.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    using SI.Core;

    public partial class SIText : TextElement
    {
        public enum TextCaseType { None, ToUpper, ToLower }
        string _shown = "";
        public TextCaseType TextCase { get; set; }
        /// <summary>The text is shown in the case that was in force when it was written.</summary>
        public override string text { get => base.text; set { base.text = value; _shown = TextCase switch { TextCaseType.ToUpper => base.text.ToUpperInvariant(), TextCaseType.ToLower => base.text.ToLowerInvariant(), _ => base.text }; } }
        internal override string? Shown => _shown;
        /// <summary>The game binds the text to its data when a screen is shown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void BindToData() { }
        /// <summary>Follows the text's link number i (prints it).</summary>
        public void InvokeLink(int i) => Game.Print($"SIText.InvokeLink({i}) {Link}");
        public void OnNavigableLinkRightClickAction(Il2CppSystem.Object? e) => Game.Print($"name menu for {Link}");
        string Link => System.Text.RegularExpressions.Regex.Match(text, "<link=\"?([^\">]*)").Groups[1].Value;
    }

    public partial class SIButton : VisualElement
    {
        /// <summary>Presses the button: prints which, then raises its click.</summary>
        public void SimulateButtonClick(bool playSound)
        {
            Game.Print($"SIButton.SimulateButtonClick({playSound.ToString().ToLowerInvariant()}) {name}");
            Pressed?.Invoke(this);
            SendEvent(ClickEvent.GetPooled());
        }
        /// <summary>The game's own reaction to a press.</summary>
        public Action<SIButton>? Pressed;
    }

    public partial class SIGradient : VisualElement
    {
        public Color m_startColour, m_endColour;
        public SIGradient() { generateVisualContent += OnGenerateVisualContent; }
        [MethodImpl(MethodImplOptions.NoInlining)] protected void OnGenerateVisualContent(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D; p.fillColor = m_startColour; p.BeginPath(); p.Fill(); p.fillColor = m_endColour; p.Fill();
        }
        internal override string? Shown => $"#{ColorUtility.ToHtmlStringRGBA(m_startColour)} -> #{ColorUtility.ToHtmlStringRGBA(m_endColour)}";
    }

    public partial class SIDropdown : VisualElement
    {
        public delegate void DropdownClosed();
        public Bindings? m_bindingSubsystem = Bindings.Game;
        public DropdownClosed? OnDropdownClosed;
        public Il2CppSystem.Action<TypedValue>? SelectionChanged;
        public void ShowDropdown() => Game.Print($"SIDropdown.ShowDropdown {name}");
    }

    /// <summary>A value of the game's data layer: text, a record, a list, or null.</summary>
    public partial class TypedValue : Il2CppSystem.Object
    {
        readonly Il2CppSystem.Object? _obj; readonly string? _text;
        public TypedValue(string? text) { _text = text; }
        public TypedValue(Il2CppSystem.Object? obj) { _obj = obj; }
        public bool IsNull => _obj == null && _text == null;
        public string? AsString() => _text ?? _obj?.ToString();
        public Il2CppSystem.Object? Get() => _obj ?? (_text == null ? null : new Boxed(_text));
        public override string ToString() => AsString() ?? "null";
        sealed class Boxed : Il2CppSystem.Object { readonly string _t; public Boxed(string t) { _t = t; } public override string ToString() => _t; }
    }

    public partial class BindingSubsystem : Il2CppSystem.Object
    {
        /// <summary>Binds, hears the value once, and unbinds.</summary>
        public void BindOneShot(ref Bindings.Key root, ref Il2CppSystem.ReadOnlySpan<char> path, Il2CppSystem.Object owner, Bindings.ValueChangedCallback cb)
        {
            var b = (Bindings)this; Bindings.Key k = default;
            Bindings.ValueChangedCallback once = (key, v) => { b.Unbind(ref k, cb); cb(key, v); };
            k = b.Bind(ref root, ref path, owner, once);
        }
    }

    /// <summary>The game's bindings: paths under a key answer from the values the screen files give.</summary>
    public partial class Bindings : BindingSubsystem
    {
        public delegate void ValueChangedCallback(Key key, TypedValue value);
        public struct Key
        {
            public uint Id;
            public Key(uint id) { Id = id; }
            public override string ToString() => $"key {Id}";
        }

        /// <summary>The one bindings system of the game.</summary>
        public static readonly Bindings Game = new();
        static uint _next = 1000;
        readonly Dictionary<uint, Dictionary<string, TypedValue>> _values = new();
        readonly Dictionary<uint, uint> _parent = new();
        readonly Dictionary<uint, (uint Scope, string Path, ValueChangedCallback Cb)> _bound = new();
        readonly List<uint> _due = new();
        int _markedAt = -1;
        /// <summary>Frames before an answer arrives (the game answers later, not at once).</summary>
        public static int AnswerDelay = 1;

        public Bindings() { UnityEngine.Frames.BeforeFrame += Answer; }
        public static Key NewKey() => new(++_next);

        /// <summary>Gives a path under a key its value (the screen file's data); bound callbacks hear it.</summary>
        public void Set(Key root, string path, TypedValue v)
        {
            if (!_values.TryGetValue(root.Id, out var m)) _values[root.Id] = m = new(StringComparer.OrdinalIgnoreCase);
            m[path] = v;
            foreach (var kv in _bound.ToArray()) if (kv.Value.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && Resolve(kv.Value.Scope, path) == v) _due.Add(kv.Key);
        }

        TypedValue? Resolve(uint scope, string path)
        {
            for (uint k = scope; ; k = _parent[k])
            {
                if (_values.TryGetValue(k, out var m) && m.TryGetValue(path, out var v)) return v;
                if (!_parent.ContainsKey(k)) return null;
            }
        }

        public static Key MakeKey(ref Il2CppSystem.ReadOnlySpan<char> path) => new(StableId(path.Text));
        static uint StableId(string s) { uint h = 2166136261; foreach (var c in s) h = (h ^ c) * 16777619; return h | 0x80000000; }

        public Key Bind(ref Key root, ref Il2CppSystem.ReadOnlySpan<char> path, Il2CppSystem.Object owner, ValueChangedCallback cb)
        {
            var k = NewKey();
            _bound[k.Id] = (root.Id, path.Text, cb);
            // All the binds of one frame are answered together, AnswerDelay frames later.
            if (_markedAt != UnityEngine.Time.frameCount) { _markedAt = UnityEngine.Time.frameCount; for (int i = 0; i < AnswerDelay; i++) _due.Add(uint.MaxValue); }
            _due.Add(k.Id);
            return k;
        }

        public void Unbind(ref Key key, ValueChangedCallback cb) => _bound.Remove(key.Id);
        public bool IsBound(Key key) => _bound.ContainsKey(key.Id);
        public int BoundCount => _bound.Count;

        public void SetAlias(ref Key scope, ref Il2CppSystem.ReadOnlySpan<char> alias, Key target, Il2CppSystem.Object? context) { }

        internal Key Child(Key parent) { var k = NewKey(); _parent[k.Id] = parent.Id; return k; }

        /// <summary>Start of a frame: the binds that are due hear their values.</summary>
        void Answer()
        {
            if (_due.Count == 0) return;
            var due = new List<uint>();
            int i = 0;
            for (; i < _due.Count && _due[i] != uint.MaxValue; i++) due.Add(_due[i]);
            _due.RemoveRange(0, Math.Min(_due.Count, i + 1));
            foreach (var id in due)
                if (_bound.TryGetValue(id, out var b)) b.Cb(new Key(id), Resolve(b.Scope, b.Path) ?? new TypedValue((string?)null));
        }
    }

    public partial class BindingRoot : VisualElement
    {
        Bindings.Key? _key;
        public Bindings.Key Key => _key ??= Bindings.NewKey();
    }

    public partial class StreamedListView : VisualElement
    {
        public BindingSubsystem RequireBindings() => Bindings.Game;
    }

    public partial class StreamedTable : StreamedListView
    {
        public partial class Cell : VisualElement { public ContextMenuManipulator? ContextMenuManipulator; }
        public partial class Header : Il2CppSystem.Object
        {
            public SIText? TextLabel; public VisualElement? m_sortIcon; public VisualElement? Root;
        }
        public partial class Column : Il2CppSystem.Object
        {
            public string ColumnID = ""; public Il2CppSystem.Collections.Generic.List<VisualElement> Cells = new();
        }
        public partial class View : Il2CppSystem.Object
        {
            public string _SerialisedName_k__BackingField = ""; public bool _IsCustomView_k__BackingField;
        }
        public partial class RowEntry : Il2CppSystem.Object { public BindingRoot? Item1; public int Item2; }
        public partial class Virtualisation : Il2CppSystem.Object
        {
            public readonly StreamedTable Table;
            public Virtualisation(StreamedTable t) { Table = t; }
            public void UpdateSelection(bool select, bool range, int index) => Game.Print($"StreamedTable.UpdateSelection({select.ToString().ToLowerInvariant()}, {range.ToString().ToLowerInvariant()}, {index})");
            public int GetActiveElementIndex(VisualElement e) { var r = Table.m_rows; for (int i = 0; i < r.Count; i++) if (r[i].Item1 == e) return r[i].Item2; return -1; }
        }
        public partial class ListView : Il2CppSystem.Object { public void ClearSelection() => Game.Print("StreamedTable.ClearSelection"); }

        /// <summary>The players the table holds: its rows less the pooled ones it hides.</summary>
        public int ItemCount => m_rows.Count(r => r.Item1?.resolvedStyle.display != DisplayStyle.None);
        public Il2CppSystem.Collections.Generic.List<string> m_columnIDs = new();
        public Il2CppSystem.Collections.Generic.Dictionary<string, Header> m_headerLookup = new();
        public Il2CppSystem.Collections.Generic.List<RowEntry> m_rows = new();
        public Il2CppSystem.Collections.Generic.List<Column> m_columns = new();
        public View? m_streamedTableView = new();
        public Virtualisation VirtualisationController { get; }
        public ListView ListElement { get; } = new();
        public bool Overprovisioned { get; private set; }
        public StreamedTable() { VirtualisationController = new(this); }
        public void EnableOverprovisioning() => Overprovisioned = true;
        public Il2CppSystem.Object? GetItemFromView(int i) => i < m_rows.Count ? m_rows[i].Item1 : null;
        /// <summary>Sorts the rows by the column's text, turning the sort icon (asc, then desc).</summary>
        public void OnHeaderClicked(string id, int button) => Game.SortTable(this, id);
    }

    public partial class ExpandingList : VisualElement
    {
        public SI.UI.FloatingElement? m_floatingElement;
        public bool m_mouseOverFloatingElement;
        public void Expand() { Game.Print($"ExpandingList.Expand {name}"); ShowSoon(); }
        public void Close() { Game.Print($"ExpandingList.Close {name}"); m_floatingElement?.Hide(); }
    }

    public partial class Tooltip : VisualElement
    {
        public static Tooltip? s_visuals;
        public void Hide() { }
    }

    public partial class ContextMenuManipulator : Il2CppSystem.Object
    {
        public void OpenOnShortcutEvent(EventBase e) => Game.Print("cell menu opened");
    }
}

namespace SI.Bindable.Charts
{
    public partial class SILineChart : VisualElement
    {
        public partial class Series : Il2CppSystem.Object { public Il2CppSystem.Collections.Generic.List<double?> DataPoints = new(); }
        public Il2CppSystem.Collections.Generic.List<Series> m_series = new();
    }

    public partial class SIRadialGauge : VisualElement
    {
        public float m_current, m_previous;
        public int m_radialMinValue, m_radialMaxValue = 100;
        public int m_numberOfSegments;
        public bool m_showPrevious;
        public string m_currentStyle = "";
        public void RadialGaugeInit(int segments, int min, int max) { m_numberOfSegments = segments; m_radialMinValue = min; m_radialMaxValue = max; m_current = 0; }
        public void SetCurrentValue(float v) => m_current = v;
        public void SetPreviousValue(float v) => m_previous = v;
        public void SetShowPrevious(bool on) => m_showPrevious = on;
        public void SetCurrentColourStyle(string s) => m_currentStyle = s;
    }
}

namespace SI.Bindable.Reference.Core { }

namespace SI.Core
{
    using SI.Bindable;

    /// <summary>A record of the data layer: fields keyed by property id.</summary>
    public partial class Record : Il2CppSystem.Object, IEnumerable<KeyValuePair<uint, TypedValue>>
    {
        readonly List<KeyValuePair<uint, TypedValue>> _fields = new();
        public void Add(string name, TypedValue v) => _fields.Add(new(PropertyID.Of(name).Id, v));
        public IEnumerator<KeyValuePair<uint, TypedValue>> GetEnumerator() => _fields.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _fields.GetEnumerator();
    }

    public struct PropertyID
    {
        static readonly Dictionary<string, uint> Ids = new();
        static readonly Dictionary<uint, string> Names = new();
        public uint Id;
        public PropertyID(uint id) { Id = id; }
        public static PropertyID Of(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out var id)) { Ids[name] = id = (uint)Ids.Count + 1; Names[id] = name; } return new(id); }
        }
        internal string? Name { get { lock (Ids) return Names.TryGetValue(Id, out var n) ? n : null; } }
    }

    public static partial class IdentifierUtils
    {
        public static string? GetName<T>(PropertyID id) => id.Name;
    }

    public static partial class BindingUtils
    {
        public static Bindings.Key CreateUniqueChild(Bindings b, Bindings.Key parent, Il2CppSystem.ReadOnlySpan<char> name, Il2CppSystem.Object? context) => b.Child(parent);
        public static bool TryBindWithinScope(Bindings b, ref Bindings.Key scope, ref Il2CppSystem.ReadOnlySpan<char> path, Il2CppSystem.Object owner, Bindings.ValueChangedCallback cb, ref Bindings.Key bound)
        { bound = b.Bind(ref scope, ref path, owner, cb); return true; }
    }

    public static partial class GameSubsystems
    {
        public static Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, Il2CppSystem.Object> s_typeToSubsystem = new();
    }
}

namespace SI.UI
{
    public partial class Image : VisualElement
    {
        public string m_imageAddressableID = "";
        /// <summary>Shows the image with this addressable key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetImage(string key, Il2CppSystem.Object? context = null) { m_imageAddressableID = key ?? ""; }
        internal override string? Shown => m_imageAddressableID;
    }

    /// <summary>The game's grid cell; it hooks its own attach to the panel.</summary>
    public partial class FixedAspectGridLayoutElement : VisualElement
    {
        public FixedAspectGridLayoutElement() { RegisterCallback<AttachToPanelEvent>(AttachToPanelCallback); }
        [MethodImpl(MethodImplOptions.NoInlining)] void AttachToPanelCallback(AttachToPanelEvent e) { }
    }

    public partial class DragAndDropSubsystem : Il2CppSystem.Object
    {
        public delegate void DragStateChanged(DragAndDropSubsystem sys);
        public partial class DragState : Il2CppSystem.Object { public VisualElement? Dragged; public IDropTarget? Target; }
        /// <summary>The game has one drag system; wrappers over its pointer share its state.</summary>
        static readonly DragState Shared = new();
        static DragStateChanged? _changed;
        static Vector2 _pos;
        public DragAndDropSubsystem() { }
        public DragAndDropSubsystem(IntPtr p) : base(p) { }
        public bool IsDragging => Shared.Dragged != null;
        public DragState State => Shared;
        public Vector2 DragPosition => _pos;
        public event DragStateChanged StateChanged { add => _changed += value; remove => _changed -= value; }
        public void StartDrag(VisualElement e) { Shared.Dragged = e; _changed?.Invoke(this); }
        public void CancelDrag() { if (Shared.Dragged == null) return; Shared.Dragged = null; Shared.Target = null; _changed?.Invoke(this); }
        public void SetDragPosition(VisualElement over) => _pos = over.worldBound.center;
        public void SetDragPosition(Vector2 p) => _pos = p;
        public void SetDropTarget(IDropTarget t) => Shared.Target = t;
        public void Drop(IDropTarget t)
        {
            var d = Shared.Dragged; Shared.Dragged = null;
            if (d != null && t.TryCast<FM.UI.FMDropTarget>() is { } dst) dst.Accept(d);
            _changed?.Invoke(this);
        }
    }

    public partial class IDropTarget : Il2CppSystem.Object
    {
        public IDropTarget() { }
        public IDropTarget(IntPtr p) : base(p) { }
    }

    public partial class FloatingElement : VisualElement
    {
        public enum Anchor { TopLeft, BottomLeft, TopRight, BottomRight }
        public bool IsVisible { get; private set; }
        public void Show(VisualElement? anchor, bool a, bool b, bool c) { IsVisible = true; Game.Print($"floating list shown at {anchor?.name}"); }
        public void Hide() { if (IsVisible) Game.Print("floating list closed"); IsVisible = false; }
        public void ConfigureFullScreenFloatingBlock(bool on) { }
    }

    public static partial class ContextMenuDescriptionManipulator
    {
        public static void PopulateEvent(EventBase e, VisualElement? header, FloatingElement.Anchor anchor, CascadingMenu.CascadeDirection dir, bool b)
            => Game.Print($"column menu for {header?.name}");
    }

    public partial class CascadingMenu : VisualElement
    {
        public enum CascadeDirection { Left, Right }
    }
}

namespace FM.UI
{
    using SI.Bindable;

    public partial class FMTacticsPanel : VisualElement
    {
        /// <summary>The position the game picks by itself when the player has none selected.</summary>
        public int DefaultIndex { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void TrySetInitialSelection() { }
        /// <summary>Selects marker i (a direct child) and deselects the others.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void HandleClick(int i)
        {
            for (int k = 0; k < hierarchy.childCount; k++) hierarchy.ElementAt(k).EnableInClassList("position--filled--selected", k == i);
        }
    }

    public partial class FMTacticsShirt : VisualElement
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void BindToData() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnPlayerIndexChanged() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool TrySetupShirt() => true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnOutfieldKitDataChanged() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnGoalKeeperDataChanged() { }
    }

    public partial class FMDropTarget : VisualElement
    {
        /// <summary>The slot dropped here takes this row's player.</summary>
        public Action<VisualElement>? Accepted;
        public void DraggableEnter(SI.UI.DragAndDropSubsystem.DragState s) { }
        public void UpdateDropSide(SI.UI.DragAndDropSubsystem.DragState s) { }
        public bool CanDrop(SI.UI.DragAndDropSubsystem.DragState s) => s.Dragged != null;
        internal void Accept(VisualElement dragged) { Game.Print($"dropped {dragged.name} on {name}"); Accepted?.Invoke(dragged); }
    }

    public partial class FMDraggableObject : VisualElement
    {
        public void OnStartDrag() => Game.Drag?.StartDrag(this);
    }

    public partial class FMPitchIndicator : VisualElement { }
    public partial class FMPitchPositionIcon : VisualElement { public uint m_mask; }
}

namespace FM.UI.Elements
{
    public partial class Toggle : UnityEngine.UIElements.Toggle { }
    public partial class UIElementCache { }
}

namespace FM.UI.Kit { }
