// Stand-in for the engine's core (UnityEngine): value types, Mathf, ColorUtility, Time, the frame
// loop that calls each component's Update, MonoBehaviour, Object, Application, Debug, Texture2D.
// Called members only; plain real work, no rendering.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new(0, 0, 0, 0);
        public static Color white => new(1, 1, 1, 1);
        public static Color black => new(0, 0, 0, 1);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object? o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");

        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            v = max; s = max <= 0 ? 0 : d / max;
            if (d <= 0) { h = 0; return; }
            if (max == c.r) h = (c.g - c.b) / d / 6f;
            else if (max == c.g) h = (2f + (c.b - c.r) / d) / 6f;
            else h = (4f + (c.r - c.g) / d) / 6f;
            if (h < 0) h += 1f;
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            h = (h % 1f + 1f) % 1f * 6f;
            int i = (int)Math.Floor(h); float f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            return (i % 6) switch { 0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t), 3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q) };
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float k) => new(a.x * k, a.y * k);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x; public float yMin => y;
        public float xMax => x + width; public float yMax => y + height;
        public Vector2 position => new(x, y);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
        public bool Overlaps(Rect o) => o.xMax > x && o.x < xMax && o.yMax > y && o.y < yMax;
        public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
    }

    public static class ColorUtility
    {
        static string B(float f) => ((int)Math.Round(Mathf.Clamp01(f) * 255)).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => B(c.r) + B(c.g) + B(c.b);
        public static string ToHtmlStringRGBA(Color c) => B(c.r) + B(c.g) + B(c.b) + B(c.a);
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = default; s = s.TrimStart('#');
            // Only six or eight hex digits are accepted here, with or without a leading '#'.
            // UnityEngine also parses the short #RGB and #RGBA forms and colour names such as
            // "red", which give false in this stub.
            if (s.Length is not (6 or 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var u)) return false;
            if (s.Length == 6) u = u << 8 | 0xFF;
            c = new((u >> 24 & 255) / 255f, (u >> 16 & 255) / 255f, (u >> 8 & 255) / 255f, (u & 255) / 255f);
            return true;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// A constant 1/60 second in this stub. In Unity, deltaTime is the measured length of the
        /// last frame.
        /// </summary>
        public static float deltaTime => Frames.Step;
    }

    /// <summary>The host's frame loop: input, then each component's Update, as the engine runs them.</summary>
    public static class Frames
    {
        public const float Step = 1f / 60f;
        static readonly List<MonoBehaviour> Components = new();
        /// <summary>Called at the start of each frame, before input and Update (the game's own work).</summary>
        public static event Action? BeforeFrame;
        public static IReadOnlyList<MonoBehaviour> All => Components;
        public static void Add(MonoBehaviour c) => Components.Add(c);

        public static void Run(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += Step;
                BeforeFrame?.Invoke();
                UnityEngine.InputSystem.InputSystem.Update();
                foreach (var c in Components.ToArray())
                    c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
                UnityEngine.InputSystem.Keyboard.EndFrame();
            }
        }

        /// <summary>Lets unscaled time pass with no frame run (the game busy elsewhere).</summary>
        public static void Wait(float seconds) => Time.unscaledTime += seconds;

        /// <summary>Forgets the components and the clock (a fresh game).</summary>
        public static void Reset() { Components.Clear(); Time.frameCount = 0; Time.unscaledTime = 0; }
    }

    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public string name { get; set; } = "";

        /// <summary>
        /// This stub searches only the open UIDocuments and the components added to Frames. Unity
        /// searches every loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            UnityEngine.UIElements.UIDocument.Open.OfType<T>().Concat(Frames.All.OfType<T>()).ToArray();
    }

    public class Component : Object { public Component() { } public Component(IntPtr p) : base(p) { } }
    public class Behaviour : Component { public Behaviour() { } public Behaviour(IntPtr p) : base(p) { } public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { public MonoBehaviour() { } public MonoBehaviour(IntPtr p) : base(p) { } }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5 }

    public static class Application
    {
        public static event Il2CppSystem.Action? quitting;
        public static readonly List<string> Opened = new();
        /// <summary>Prints the address; opens nothing.</summary>
        public static void OpenURL(string url) { Opened.Add(url); Console.WriteLine($"[game] Application.OpenURL {url}"); }
        /// <summary>
        /// This stub only raises quitting and keeps running. Unity's player raises quitting and
        /// then exits.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
    }

    public class Texture : Object { public virtual int width { get; protected set; } public virtual int height { get; protected set; } }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub, and no pixel storage is
        /// made. Unity allocates the texture in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) { this.width = width; this.height = height; }
        public HideFlags hideFlags { get; set; }
        internal void Resize(int w, int h) { width = w; height = h; }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; false for anything that is not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the first four PNG signature bytes are checked, so JPG data gives false here.
            // Unity's LoadImage decodes JPG as well as PNG.
            if (data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int W(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
            tex.Resize(W(16), W(20));
            return true;
        }
    }

    public class Font : Object { }
}
