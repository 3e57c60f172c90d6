// Stand-in for the engine's Input System: a keyboard whose keys the host presses for a frame, and
// onAfterUpdate called once each frame before the components' Update. Called members only.
namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        public static Il2CppSystem.Action? onAfterUpdate;
        internal static void Update() => onAfterUpdate?.Invoke();
    }

    public class KeyControl
    {
        public string Name { get; }
        internal bool Held, Pressed;
        public KeyControl(string name) { Name = name; }
        public bool isPressed => Held;
        public bool wasPressedThisFrame => Pressed;
    }

    public class Keyboard
    {
        /// <summary>Null until the host gives the machine a keyboard.</summary>
        public static Keyboard? current { get; set; } = new();
        readonly Dictionary<string, KeyControl> _keys = new(StringComparer.OrdinalIgnoreCase);
        KeyControl K(string n) => _keys.TryGetValue(n, out var k) ? k : _keys[n] = new KeyControl(n);

        public KeyControl upArrowKey => K("UpArrow");
        public KeyControl downArrowKey => K("DownArrow");
        public KeyControl pageUpKey => K("PageUp");
        public KeyControl pageDownKey => K("PageDown");
        public KeyControl homeKey => K("Home");
        public KeyControl endKey => K("End");
        public KeyControl enterKey => K("Enter");
        public KeyControl numpadEnterKey => K("NumpadEnter");
        public KeyControl escapeKey => K("Escape");
        public KeyControl f7Key => K("F7");
        public KeyControl f8Key => K("F8");
        public KeyControl leftCtrlKey => K("LeftCtrl");
        public KeyControl rightCtrlKey => K("RightCtrl");
        public KeyControl leftShiftKey => K("LeftShift");
        public KeyControl rightShiftKey => K("RightShift");
        public KeyControl leftAltKey => K("LeftAlt");
        public KeyControl rightAltKey => K("RightAlt");

        /// <summary>Presses a chord such as "Ctrl+Shift+F8" for the next frame: the keys are held and the last one is pressed.</summary>
        public void Press(string chord)
        {
            foreach (var part in chord.Split('+'))
            {
                var n = part.Trim() switch { "Ctrl" => "LeftCtrl", "Shift" => "LeftShift", "Alt" => "LeftAlt", "Up" => "UpArrow", "Down" => "DownArrow", "Esc" => "Escape", var x => x };
                var k = K(n); k.Held = true; k.Pressed = true;
            }
        }

        /// <summary>End of frame: every key is let go.</summary>
        internal static void EndFrame() { if (current != null) foreach (var k in current._keys.Values) k.Held = k.Pressed = false; }
    }
}
