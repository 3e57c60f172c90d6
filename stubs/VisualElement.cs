// Stand-in for the engine's UI Toolkit (UnityEngine.UIElements), part two: the element tree, its
// layout, events, panels, the built-in controls and painting. Called members only.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>IL2CPP exposes the interface as a class; every element is one.</summary>
    public class IEventHandler : Il2CppSystem.Object { }

    public class CallbackEventHandler : IEventHandler
    {
        internal readonly List<(Type Type, Delegate Callback, TrickleDown Phase)> Callbacks = new();
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase
        { if (!Callbacks.Any(c => c.Callback == (Delegate)callback && c.Phase == useTrickleDown)) Callbacks.Add((typeof(T), callback, useTrickleDown)); }
        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase
            => Callbacks.RemoveAll(c => c.Callback == (Delegate)callback && c.Phase == useTrickleDown);
        internal void Handle(EventBase e, TrickleDown phase)
        {
            foreach (var c in Callbacks.ToArray())
            {
                if (e.isImmediatePropagationStopped) return;
                if (c.Phase == phase && c.Type.IsInstanceOfType(e)) c.Callback.DynamicInvoke(e);
            }
        }
    }

    public class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        /// <summary>
        /// In this stub the element takes focus even when focusable is false, and no focus or blur
        /// events are sent. UI Toolkit refuses focus to an element that cannot take it and
        /// dispatches FocusOut/FocusIn events.
        /// </summary>
        public void Focus() { if (this is VisualElement v && v.panel is Panel p) p.focusController.focusedElement = this; }
        public void Blur() { if (this is VisualElement v && v.panel is Panel p && p.focusController.focusedElement == this) p.focusController.focusedElement = null; }
    }

    public class FocusController { public Focusable? focusedElement { get; internal set; } }

    public interface IPanel { VisualElement visualTree { get; } FocusController focusController { get; } }

    public class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new();
        public Panel(VisualElement root) { visualTree = root; }
    }

    public class VisualElement : Focusable
    {
        static int _version;
        /// <summary>Any change to the tree, classes or styles: cached layouts are recomputed.</summary>
        internal static void Changed() => _version++;

        internal VisualElement? _parent;
        internal readonly List<VisualElement> _children = new();
        internal IPanel? _panel;
        public string name { get; set; } = "";
        /// <summary>IL2CPP's view of the class list field.</summary>
        public Il2CppSystem.Collections.Generic.List<string> m_ClassList { get; } = new();
        public IStyle style { get; }
        public IResolvedStyle resolvedStyle { get; }
        public VisualElementStyleSheetSet styleSheets { get; } = new();
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public string tooltip { get; set; } = "";
        public object? userData { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_parent?.enabledInHierarchy ?? true);
        public Il2CppSystem.Action<MeshGenerationContext>? generateVisualContent;
        /// <summary>A rect given by the screen file (relative to the parent); else the plain layout.</summary>
        public Rect? FixedRect { get; set; }

        public VisualElement() { style = new IStyle(this); resolvedStyle = new IResolvedStyle(this); }

        public Hierarchy hierarchy => new(this);
        public virtual VisualElement contentContainer => this;
        public VisualElement? parent => _parent;
        public IPanel? panel => _panel;
        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
        public VisualElement this[int i] => contentContainer == this ? _children[i] : contentContainer[i];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToArray() : contentContainer.Children();
        public void Add(VisualElement child) { if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child); }
        public void Insert(int i, VisualElement child) { if (contentContainer == this) hierarchy.Insert(i, child); else contentContainer.Insert(i, child); }
        public void Remove(VisualElement child) => child._parent?.hierarchy.Remove(child);
        public int IndexOf(VisualElement child) => contentContainer == this ? _children.IndexOf(child) : contentContainer.IndexOf(child);
        public void Clear() { foreach (var c in (contentContainer == this ? this : contentContainer)._children.ToArray()) c.RemoveFromHierarchy(); }
        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);
        public void BringToFront() { var p = _parent; if (p == null) return; p._children.Remove(this); p._children.Add(this); Changed(); }
        public void SetEnabled(bool on) { enabledSelf = on; Changed(); }

        public bool ClassListContains(string c) => m_ClassList.Contains(c);
        public void AddToClassList(string c) { if (!string.IsNullOrEmpty(c) && !m_ClassList.Contains(c)) { m_ClassList.Add(c); Changed(); } }
        public void RemoveFromClassList(string c) { if (m_ClassList.Remove(c)) Changed(); }
        public void EnableInClassList(string c, bool on) { if (on) AddToClassList(c); else RemoveFromClassList(c); }
        public IEnumerable<string> GetClasses() => m_ClassList.ToArray();
        public void ClearClassList() { m_ClassList.Clear(); Changed(); }

        /// <summary>Nothing is cached between repaints: every repaint generates every element again.</summary>
        public void MarkDirtyRepaint() { }
        public void SendEvent(EventBase e) { e.target ??= this; EventDispatch.Dispatch(e); }

        internal void Attach(IPanel? p)
        {
            if (_panel == p) return;
            bool was = _panel != null;
            _panel = p;
            if (p != null) AttachToPanel(new AttachToPanelEvent { target = this });
            else if (was) DetachFromPanel();
            foreach (var c in _children.ToArray()) c.Attach(p);
        }
        /// <summary>What the engine does when the element joins a panel; game elements hook here.</summary>
        protected virtual void AttachToPanel(AttachToPanelEvent e) => Handle(e, TrickleDown.NoTrickleDown);
        /// <summary>
        /// No DetachFromPanelEvent is sent in this stub. UI Toolkit dispatches one when an element
        /// leaves its panel.
        /// </summary>
        protected virtual void DetachFromPanel() { }

        // ---- layout ------------------------------------------------------------------------
        int _layoutFor = -1; internal Rect _layout;
        public Rect layout { get { if (_layoutFor != _version) { _layoutFor = _version; _layout = Layout.Of(this); } return _layout; } }
        public Rect worldBound
        {
            get
            {
                var l = layout;
                if (_parent == null) return l;
                var p = _parent.worldBound;
                var off = _parent is ScrollViewContent c ? c.Offset : Vector2.zero;
                return new Rect(p.x + l.x - off.x, p.y + l.y - off.y, l.width, l.height);
            }
        }
        public Rect contentRect => new(0, 0, layout.width, layout.height);

        public bool ContainsPoint(Vector2 local) => contentRect.Contains(local);

        public struct Hierarchy
        {
            readonly VisualElement _e;
            internal Hierarchy(VisualElement e) { _e = e; }
            public VisualElement? parent => _e._parent;
            public int childCount => _e._children.Count;
            public VisualElement this[int i] => _e._children[i];
            public VisualElement ElementAt(int i) => _e._children[i];
            public int IndexOf(VisualElement c) => _e._children.IndexOf(c);
            public IEnumerable<VisualElement> Children() => _e._children.ToArray();
            public void Add(VisualElement c) => Insert(_e._children.Count, c);
            public void Insert(int i, VisualElement c)
            {
                if (c._parent == _e && _e._children.IndexOf(c) < i) i--;
                c._parent?.hierarchy.Remove(c);
                // An out-of-range index is clamped here, so it inserts at either end. UI Toolkit's
                // Insert throws for an index outside the child list.
                _e._children.Insert(Math.Clamp(i, 0, _e._children.Count), c);
                c._parent = _e;
                Changed();
                c.Attach(_e._panel);
            }
            public void Remove(VisualElement c) { if (_e._children.Remove(c)) { c._parent = null; Changed(); c.Attach(null); } }
            public void RemoveAt(int i) => Remove(_e._children[i]);
            public void Clear() { foreach (var c in _e._children.ToArray()) Remove(c); }
        }

        /// <summary>The element's text, for the printed tree; controls that show text override it.</summary>
        internal virtual string? Shown => null;
        public string? ShownText => Shown;
        public override string ToString() => $"{GetType().Name} {name}";
    }

    /// <summary>A plain layout: rects from the screen file, else inline sizes, children stacked.</summary>
    static class Layout
    {
        public const float Leaf = 20f, LeafWidth = 100f;
        static float Px(IResolvedStyle r, string n, float of, float d) => r.Raw(n) switch { Length l => l.unit == LengthUnit.Percent ? l.value * of / 100f : l.value, float f => f, _ => d };

        internal static Rect Of(VisualElement e)
        {
            if (e.FixedRect is Rect fixedRect) return e.resolvedStyle.display == DisplayStyle.None ? new Rect(fixedRect.x, fixedRect.y, 0, 0) : fixedRect;
            var p = e.hierarchy.parent;
            if (p == null) return new Rect(0, 0, UIDocument.ScreenWidth, UIDocument.ScreenHeight);
            if (e.resolvedStyle.display == DisplayStyle.None) return new Rect(0, 0, 0, 0);
            var pr = p.layout;
            var r = e.resolvedStyle;
            bool row = p.resolvedStyle.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
            bool abs = r.position == Position.Absolute;
            float w = Px(r, "width", pr.width, float.NaN), h = Px(r, "height", pr.height, float.NaN);
            float x = 0, y = 0;
            if (abs)
            {
                x = Px(r, "left", pr.width, 0); y = Px(r, "top", pr.height, 0);
                if (float.IsNaN(w) && r.Raw("right") != null) w = pr.width - x - Px(r, "right", pr.width, 0);
                if (float.IsNaN(h) && r.Raw("bottom") != null) h = pr.height - y - Px(r, "bottom", pr.height, 0);
            }
            else
            {
                foreach (var s in p._children)
                {
                    if (s == e) break;
                    if (s.resolvedStyle.display == DisplayStyle.None || s.resolvedStyle.position == Position.Absolute) continue;
                    var sl = s.layout;
                    if (row) x = Math.Max(x, sl.xMax); else y = Math.Max(y, sl.yMax);
                }
                x += Px(r, "margin-left", pr.width, 0); y += Px(r, "margin-top", pr.height, 0);
            }
            if (float.IsNaN(w)) w = row || abs ? Natural(e, true) : Math.Max(0, pr.width - x);
            w = Math.Max(w, Px(r, "min-width", pr.width, 0));
            if (r.Raw("max-width") != null) w = Math.Min(w, Px(r, "max-width", pr.width, w));
            // While the children are measured for the height, they read this element's place and width.
            e._layout = new Rect(x, y, w, 0);
            if (float.IsNaN(h)) h = Natural(e, false, w);
            h = Math.Max(h, Px(r, "min-height", pr.height, 0));
            return new Rect(x, y, w, h);
        }

        /// <summary>The size the children need: stacked along the element's direction; a leaf has a line's size.</summary>
        static float Natural(VisualElement e, bool width, float ownWidth = 0)
        {
            var kids = e._children.Where(c => c.resolvedStyle.display != DisplayStyle.None && c.resolvedStyle.position != Position.Absolute).ToList();
            // A childless element gets 100 by 20 whatever text it holds. UI Toolkit measures a
            // text element's text.
            if (kids.Count == 0) return width ? LeafWidth : Leaf;
            bool row = e.resolvedStyle.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
            float sum = 0, max = 0;
            foreach (var c in kids)
            {
                if (width && c.FixedRect is Rect fr) { sum = Math.Max(sum, fr.xMax); max = Math.Max(max, fr.xMax); continue; }
                if (!width && c.FixedRect is Rect fr2) { sum = Math.Max(sum, fr2.yMax); max = Math.Max(max, fr2.yMax); continue; }
                float v = width ? Natural(c, true) : c.layout.height;
                var px = width ? c.resolvedStyle.Raw("width") : null;
                if (px is Length l && l.unit == LengthUnit.Pixel) v = l.value;
                sum += v; max = Math.Max(max, v);
            }
            return width == row ? sum : max;
        }
    }

    // ---- events --------------------------------------------------------------------------
    public abstract class EventBase : Il2CppSystem.Object
    {
        public IEventHandler? target { get; set; }
        public IEventHandler? currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Nothing is pooled in this stub: each call makes a new event, and Dispose does nothing.
        /// UI Toolkit reuses released events.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public class AttachToPanelEvent : EventBase<AttachToPanelEvent> { public AttachToPanelEvent() { bubbles = false; } }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public int clickCount { get; set; } = 1;
        public EventModifiers modifiers { get; set; }
        public int pointerId { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool actionKey => ctrlKey || commandKey;

        /// <summary>
        /// The EventType argument is ignored, and localPosition stays zero through dispatch. UI
        /// Toolkit sets localPosition relative to each currentTarget.
        /// </summary>
        public static T GetPooled(EventType type, Vector3 position, Vector2 delta, int button, int clickCount, EventModifiers modifiers, int id) =>
            new T { position = position, deltaPosition = delta, button = button, clickCount = clickCount, modifiers = modifiers, pointerId = id };
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }
    public class ClickEvent : PointerEventBase<ClickEvent> { }

    /// <summary>Trickle-down from the root to the target, then the target, then bubbling up.</summary>
    public static class EventDispatch
    {
        public static void Dispatch(EventBase e)
        {
            if (e.target is not VisualElement t) return;
            var path = new List<VisualElement>();
            for (var a = t.hierarchy.parent; a != null; a = a.hierarchy.parent) path.Add(a);
            e.propagationPhase = PropagationPhase.TrickleDown;
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) { e.currentTarget = path[i]; path[i].Handle(e, TrickleDown.TrickleDown); }
            if (e.isPropagationStopped) return;
            e.propagationPhase = PropagationPhase.AtTarget; e.currentTarget = t;
            t.Handle(e, TrickleDown.TrickleDown);
            if (!e.isImmediatePropagationStopped) t.Handle(e, TrickleDown.NoTrickleDown);
            if (!e.bubbles) return;
            e.propagationPhase = PropagationPhase.BubbleUp;
            foreach (var a in path) { if (e.isPropagationStopped) break; e.currentTarget = a; a.Handle(e, TrickleDown.NoTrickleDown); }
        }
    }

    // ---- controls ------------------------------------------------------------------------
    public class TextElement : VisualElement
    {
        string _text = "";
        public virtual string text { get => _text; set { _text = value ?? ""; Changed(); } }
        internal override string? Shown => text;
    }

    public class Label : TextElement { public Label() { } public Label(string text) { this.text = text; } }
    /// <summary>
    /// A bare text element in this stub, with no clicked event or Clickable manipulator. A
    /// ClickEvent reaches only callbacks registered for it.
    /// </summary>
    public class Button : TextElement { public Button() { } }

    public class BaseField<T> : VisualElement
    {
        T _value = default!;
        public string label { get; set; } = "";
        /// <summary>
        /// Setting a different value here sends no ChangeEvent. UI Toolkit's fields dispatch
        /// ChangeEvent&lt;T&gt; when value changes.
        /// </summary>
        public virtual T value { get => _value; set { _value = value; Changed(); } }
        public void SetValueWithoutNotify(T v) => _value = v;
        internal override string? Shown => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class Toggle : BaseField<bool> { public Toggle() { } public Toggle(string label) { this.label = label; } }
    public class TextField : BaseField<string> { public TextField() { value = ""; } }

    /// <summary>
    /// An empty element in this stub, with no value, range or dragger. UI Toolkit's Slider is a
    /// float field.
    /// </summary>
    public class Slider : VisualElement { }
    public class RepeatButton : VisualElement { }
    public class Scroller : VisualElement
    {
        public RepeatButton lowButton { get; } = new() { name = "unity-low-button" };
        public RepeatButton highButton { get; } = new() { name = "unity-high-button" };
        public Slider slider { get; } = new() { name = "unity-slider" };
        public Scroller() { hierarchy.Add(lowButton); hierarchy.Add(slider); hierarchy.Add(highButton); }
    }

    /// <summary>The content of a ScrollView: its children are shifted by the scroll offset.</summary>
    public class ScrollViewContent : VisualElement { internal Vector2 Offset; }

    public class ScrollView : VisualElement
    {
        readonly ScrollViewContent _content = new() { name = "unity-content-container" };
        public VisualElement contentViewport { get; } = new() { name = "unity-content-viewport" };
        public Scroller verticalScroller { get; } = new() { name = "unity-vertical-scroller" };
        public Scroller horizontalScroller { get; } = new() { name = "unity-horizontal-scroller" };
        public ScrollViewMode mode { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public override VisualElement contentContainer => _content;
        /// <summary>
        /// Any offset is stored unclamped in this stub. UI Toolkit limits scrollOffset to the
        /// scrollable range of the content.
        /// </summary>
        public Vector2 scrollOffset { get => _content.Offset; set { _content.Offset = value; Changed(); } }
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode)
        {
            this.mode = mode;
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(_content);
            verticalScroller.style.position = Position.Absolute; horizontalScroller.style.position = Position.Absolute;
            hierarchy.Add(verticalScroller); hierarchy.Add(horizontalScroller);
        }
        /// <summary>Scrolls so that the child is inside the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            var view = contentViewport.worldBound; var b = child.worldBound;
            var o = scrollOffset;
            // Only the vertical offset is adjusted, and only the lower bound of zero is enforced.
            // UI Toolkit's ScrollTo also scrolls horizontally.
            if (b.yMin < view.yMin) o.y -= view.yMin - b.yMin;
            else if (b.yMax > view.yMax) o.y += b.yMax - view.yMax;
            scrollOffset = new Vector2(o.x, Math.Max(0, o.y));
        }
    }

    // ---- documents and painting --------------------------------------------------------
    public class UIDocument : MonoBehaviour
    {
        static float _w = 1920, _h = 1080;
        /// <summary>The window's size; a resize lays every element out again.</summary>
        public static float ScreenWidth { get => _w; set { _w = value; VisualElement.Changed(); } }
        public static float ScreenHeight { get => _h; set { _h = value; VisualElement.Changed(); } }
        internal static readonly List<UIDocument> Open = new();
        public VisualElement rootVisualElement { get; }
        public UIDocument(VisualElement root) { rootVisualElement = root; Open.Add(this); root.Attach(new Panel(root)); }
        public void Close() { Open.Remove(this); rootVisualElement.Attach(null); }
        public static void CloseAll() { foreach (var d in Open.ToArray()) d.Close(); }
    }

    public class Painter2D
    {
        /// <summary>What was drawn, for the host to count.</summary>
        public readonly List<string> Commands = new();
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public void BeginPath() => Commands.Add("begin");
        public void ClosePath() => Commands.Add("close");
        public void MoveTo(Vector2 p) => Commands.Add($"move {p}");
        public void LineTo(Vector2 p) => Commands.Add($"line {p}");
        /// <summary>
        /// Only the centre and radius are recorded in this stub, and the angles and direction are
        /// ignored. No geometry is built, unlike UI Toolkit's Painter2D.
        /// </summary>
        public void Arc(Vector2 c, float r, Angle a0, Angle a1, ArcDirection d = ArcDirection.Clockwise) => Commands.Add($"arc {c} {r}");
        public void Fill() => Commands.Add("fill");
        public void Stroke() => Commands.Add("stroke");
    }

    public struct Angle
    {
        public float value;
        public static Angle Degrees(float d) => new() { value = d };
    }

    public class MeshGenerationContext
    {
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new();
        public MeshGenerationContext(VisualElement e) { visualElement = e; }

        /// <summary>The engine's repaint: every element of the tree generates its content.</summary>
        public static int Repaint(VisualElement root)
        {
            int drawn = 0;
            foreach (var e in Walk(root))
            {
                if (e.resolvedStyle.display == DisplayStyle.None) continue;
                var ctx = new MeshGenerationContext(e);
                e.generateVisualContent?.Invoke(ctx);
                drawn += ctx.painter2D.Commands.Count;
            }
            return drawn;
        }
        static IEnumerable<VisualElement> Walk(VisualElement e) { yield return e; foreach (var c in e.hierarchy.Children()) foreach (var d in Walk(c)) yield return d; }
    }
}

namespace UnityEngine.UIElements.Experimental { }
